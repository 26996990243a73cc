/*
 * Scripted playtest coroutine that runs one sixty-four-palms hit scenario after another, then an
 * uneven-ground movement check, a stage combat check and the death reliability suite, and finally
 * quits the application. One damage handler, registered once, feeds the shared hit counters
 * (hitIndices, duplicates, hitTargets, lastContact), and every scenario clears them before it
 * casts. Each palms case records a WAV, numbered PNG frames and a timing CSV, then logs a
 * FINAL_RESULT line. The steps run in a fixed order, with waits in between so that spawns,
 * wake-ups and physics can settle.
 */
using BepInEx;
using RoR2;
using RoR2.CharacterAI;
using RoR2.EntitySignalScripts;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using EntityStates;

namespace YoungNeji
{
    public static partial class Playtest
    {
        static IEnumerator RunRaw()
        {
            Diagnostics03.enabled = true;
            b.baseRegen = b.baseCrit = 0;
            b.RecalculateStats();
            // Only damage from b with a "palms-" key counts. The text after those six characters
            // is parsed as the hit index, and an index seen before adds to duplicates. Hits are
            // counted per target instance ID, and lastContact keeps the time since castStart.
            Combat.OnDamage += (k, o, h, a) => { if (o != b || !k.StartsWith("palms-")) return; int i = int.Parse(k.Substring(6)); if (!hitIndices.Add(i)) duplicates++; int t = h.GetInstanceID(); if (!hitTargets.ContainsKey(t)) hitTargets[t] = 0; hitTargets[t]++; lastContact = Time.time - castStart; };
            // If a TERRAIN_ONLY marker file exists, the palms cases are skipped and only the
            // surface and stage checks run.
            string[] cases = File.Exists(Path.Combine(Visual.Assets, "TERRAIN_ONLY")) ? new string[0] : new[] { "gap-en", "late-gap-jp", "sealed-wall", "mixed-final" };
            foreach (string c in cases)
            {
                // Skin 1 is used only for the case ending in "jp", which is "late-gap-jp".
                Reset(); yield return new WaitForSeconds(.3f); phase = c; b.skinIndex = (uint)(c.EndsWith("jp") ? 1 : 0); hitIndices.Clear(); hitTargets.Clear(); duplicates = 0; lastContact = 0;
                CharacterBody f = Spawn("WispMaster", home + new Vector3(0, 3, 5), c == "mixed-final" ? 20 : 100000f, true);
                var all = new List<CharacterBody> { f }; CharacterBody wall = null; GameObject block = null;
                // Both wall cases add a second wisp at (12, 6, 3) from home, so two targets can be
                // hit.
                if (c == "sealed-wall" || c == "mixed-final") { wall = Spawn("WispMaster", home + new Vector3(12, 6, 3), 100000f, true); all.Add(wall); }
                yield return new WaitForSeconds(1.2f); foreach (var x in all) Wake(x); yield return new WaitForSeconds(.25f);
                string output = Path.Combine(Root, c + ".wav"); AkSoundEngine.StartOutputCapture(output); castStart = Time.time; weapon.SetNextState(new SixtyFourPalms()); bool gap = false, reconnected = false;
                int frame = 0; var timing = new List<string> { "frame,time" }; string dir = Path.Combine(Root, "64Palms-" + c); Directory.CreateDirectory(dir);
                yield return new WaitForSeconds(.08f);
                // The effect root's position 0.08 s after the cast becomes the reference centre.
                // Without the effect, home is used.
                var o = b.GetComponent<OwnedFx>(); Vector3 center = o && o.Root ? o.Root.transform.position : home; float drift = 0;
                while (Time.time - castStart < 6.4f)
                {
                    float t = Time.time - castStart;
                    // The gap opens at 0.8 s, or at 5.35 s in the late case, which is near the end
                    // of the 6.4 s window.
                    float gapAt = c == "late-gap-jp" ? 5.35f : .8f;
                    if (!gap && t > gapAt)
                    {
                        gap = true;
                        // The gap cases move the front target 40 units forward, out of reach.
                        if (c.StartsWith("gap") || c.StartsWith("late")) SetFoot(f, home + Vector3.forward * 40 + Vector3.up * 3);
                        // The 100×55×0.6 cube at z = 10 stands between the caster and the target,
                        // which moves to z = 15. SyncTransforms lets physics queries see the block
                        // at once.
                        if (c == "sealed-wall") { block = GameObject.CreatePrimitive(PrimitiveType.Cube); block.layer = LayerIndex.world.intVal; block.transform.position = home + new Vector3(0, 25, 10); block.transform.localScale = new Vector3(100, 55, .6f); SetFoot(f, home + new Vector3(0, 3, 15)); Physics.SyncTransforms(); }
                        if (c == "mixed-final") { var e = Spawn("BeetleMaster", home + new Vector3(-10, 0, 5), 90, true); all.Add(e); Wake(e); }
                    }
                    // The gap cases get the target back at its spawn point 0.22 s after the gap,
                    // for example at 1.02 s, or at 5.57 s in the late case.
                    if (!reconnected && gap && t > gapAt + .22f && (c.StartsWith("gap") || c.StartsWith("late"))) { reconnected = true; SetFoot(f, home + new Vector3(0, 3, 5)); }
                    // Drift is the largest distance the effect root has moved from the reference
                    // centre.
                    if (o && o.Root) drift = Mathf.Max(drift, Vector3.Distance(center, o.Root.transform.position));
                    // Waiting for the end of the frame means the capture shows the rendered frame.
                    yield return new WaitForEndOfFrame();
                    // The post-increment names the file by the old count (0000.png, 0001.png, …),
                    // so the CSV writes frame - 1 to match it.
                    string front = Path.Combine(dir, frame++.ToString("D4") + ".png"); CaptureField(front, center); timing.Add((frame - 1) + "," + (Time.time - castStart));
                    yield return new WaitForSeconds(.06f);
                }
                AkSoundEngine.StopOutputCapture(); File.WriteAllLines(Path.Combine(dir, "timing.csv"), timing);
                Log("FINAL_RESULT " + c + " count=" + hitIndices.Count + " duplicates=" + duplicates + " targets=" + hitTargets.Count + " last=" + lastContact + " drift=" + drift + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount + " protected=" + b.GetComponent<NejiBody>().barrage + " hits=" + string.Join(",", hitTargets.Select(x => x.Key + ":" + x.Value)));
                foreach (var x in all) Remove03(x); if (block) UnityEngine.Object.Destroy(block);
            }
            // Bounded uneven surface: the movable area is finite and walkable rather than an endless seam.
            Reset(); yield return new WaitForSeconds(.3f); GameObject wavy = new GameObject("Continuous walkable uneven surface"); wavy.layer = LayerIndex.world.intVal;
            var points = new List<Vector3>(); var triangles = new List<int>();
            // There are 37 rows (i = 0..36), and each has a left and a right vertex at x = ±6,
            // covering z = -3 to 33. The height follows a gentle sine plus a slight rise, so at z
            // = 0, y = 2. Each new row joins the previous pair with two triangles, for example at
            // i = 1: (0,2,1) and (1,2,3).
            for (int i = 0; i <= 36; i++) { float z = i - 3; float y = 2 + .25f * Mathf.Sin(z * .7f) + .04f * z; points.Add(home + new Vector3(-6, y, z)); points.Add(home + new Vector3(6, y, z)); if (i > 0) { int v = (i - 1) * 2; triangles.AddRange(new[] { v, v + 2, v + 1, v + 1, v + 2, v + 3 }); } }
            // The MeshCollider makes the surface solid world ground, and the renderer makes it
            // show up in captures.
            Mesh mesh = new Mesh(); mesh.vertices = points.ToArray(); mesh.triangles = triangles.ToArray(); mesh.RecalculateNormals(); wavy.AddComponent<MeshCollider>().sharedMesh = mesh; wavy.AddComponent<MeshFilter>().sharedMesh = mesh; wavy.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Hopoo Games/Deferred/Standard")); Physics.SyncTransforms();
            // A ray cast down from 10 units above home puts b 0.1 units above the surface.
            RaycastHit hit; Physics.Raycast(home + Vector3.up * 10, Vector3.down, out hit, 20f, LayerIndex.world.mask); SetFoot(b, hit.point + Vector3.up * .1f);
            // The input moves forward while aiming slightly downward, then Substitution runs.
            // Travel is measured after a single physics step.
            yield return new WaitForSeconds(.3f); Vector3 startFoot = b.footPosition; d.move = Vector3.forward; d.aim = new Vector3(0, -.1f, 1).normalized; d.Apply(true); weapon.SetNextState(new Substitution()); yield return new WaitForFixedUpdate();
            Log("WAVY_SURFACE travel=" + Vector3.Distance(startFoot, b.footPosition) + " delta=" + (b.footPosition - startFoot).ToString("F3") + " safe=" + Combat.Safe(b, b.footPosition, false));
            UnityEngine.Object.Destroy(wavy); Reset(); yield return new WaitForSeconds(.3f);
            // Stage combat: difficulty, player progress, enemy progress, spawned bodies and sampled hits.
            Vector3 spawnPoint = home;
            {
                bool found = false;
                // The search covers a 7×7 grid, 4 units apart, within ±12 of home (49 points) and
                // stops at the first good one, starting at (-12, -12).
                for (int x = -12; x <= 12 && !found; x += 4)
                    for (int z = -12; z <= 12 && !found; z += 4)
                    {
                        Vector3 origin = home + new Vector3(x, 20, z);
                        RaycastHit h;
                        // A normal.y above 0.85 accepts slopes under about 32 degrees. The point
                        // must also pass Combat.Safe 0.08 units above the hit.
                        if (Physics.Raycast(origin, Vector3.down, out h, 1000, LayerIndex.world.mask) && h.normal.y > .85f && Combat.Safe(b, h.point + Vector3.up * .08f, false)) { spawnPoint = h.point + Vector3.up * .08f; found = true; }
                    }
                if (found)
                {
                SetFoot(b, spawnPoint); yield return new WaitForSeconds(.4f);
            // home takes the settled foot position, so the enemies spawn relative to where b
            // actually landed.
            home = b.footPosition; CharacterBody boss = Spawn("BeetleQueenMaster", home + Vector3.forward * 6, 0, false);
            CharacterBody elite = Spawn("WispMaster", home + new Vector3(5, 4, 3), 0, false); CharacterBody likely = Spawn("BeetleMaster", home + new Vector3(-3, 0, 3), 0, false);
            yield return new WaitForSeconds(1.5f); Wake(boss); Wake(elite); Wake(likely); yield return new WaitForSeconds(.3f);
            phase = "stage-combat"; hitIndices.Clear(); hitTargets.Clear(); duplicates = 0; castStart = Time.time;
            Log("STAGE_COMBAT difficulty=" + Run.instance.selectedDifficulty + " player=" + b.level + " enemy=" + boss.level + " items=0 bodyDamage=" + b.damage + " bossHealth=" + boss.healthComponent.health + " stage=" + SceneInfo.instance.sceneDef.cachedName);
            // Yielding Record's enumerator runs it as a nested coroutine until it finishes.
            weapon.SetNextState(new SixtyFourPalms()); yield return Record("64Palms-Stage-Gameplay", 6.2f, false);
            // The boss check covers the case where the boss object has already been destroyed.
            Log("STAGE_RESULT count=" + hitIndices.Count + " targets=" + hitTargets.Count + " duplicate=" + duplicates + " bossHP=" + (boss ? boss.healthComponent.health : 0) + " protected=" + b.GetComponent<NejiBody>().barrage);
            Remove03(boss); Remove03(elite); Remove03(likely);
            }
            else Log("STAGE_COMBAT no suitable ground fixture; not tested");
            }
            // The death suite runs whether or not stage combat found ground. The application then
            // quits.
            yield return DeathReliabilitySuite();
            Log("RELIABILITY_FINAL_DONE"); Application.Quit();
        }
    }
}
