/*
 * Runs a fixed list of scripted scenarios against the SixtyFourPalms special, and then the
 * substitution and death suites, before quitting. Each scenario resets, spawns targets at offsets
 * from home, wakes them and casts. It then samples for about 6.1 seconds while moving targets,
 * raising a wall, steering aim or cancelling at scripted times. A damage handler attached once at
 * the start fills shared state (hitIndices, hitTargets, duplicates, lastContact). Each scenario
 * clears that state before its cast and reads it for its RESULT line. Two scenarios also write
 * per-frame captures and a timing CSV.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;

namespace YoungNeji;

/// <summary>Scripted visible-contact verification.</summary>
public static partial class Playtest
{
    private static IEnumerator ReliabilitySuite()
    {
        // Zeroing regen and crit, then recalculating so the new base values take effect, keeps
        // random crits from changing damage per strike between runs.
        Diagnostics03.enabled = true;
        b.baseRegen = 0f;
        b.baseCrit = 0f;
        b.RecalculateStats();
        // This handler is never removed here, so it stays attached through the later suites too.
        // It counts only kinds that start with "palms-" and come from owner b.
        Combat.OnDamage += (kind, owner, h, amount) =>
        {
            if (owner != b || !kind.StartsWith("palms-"))
            {
                return;
            }
            // Substring(6) drops the six-character "palms-" prefix, so "palms-12" gives index 12;
            // a non-numeric suffix would make int.Parse throw.
            int index = int.Parse(kind.Substring(6));
            // An index already in hitIndices counts as a duplicate, so one index reported twice
            // raises duplicates by one, even when the second report is for a different target.
            if (!hitIndices.Add(index))
            {
                duplicates++;
            }
            // Targets are keyed by the instance ID of h. The RESULT line prints the second wisp's
            // HealthComponent ID so it can be matched against these keys.
            int target = h.GetInstanceID();
            if (!hitTargets.ContainsKey(target))
            {
                hitTargets[target] = 0;
            }
            hitTargets[target]++;
            // Seconds from castStart to the most recent hit, showing how late in the cast strikes
            // still land.
            lastContact = Time.time - castStart;
        };

        Log("LOADED difficulty=" + RoR2.Run.instance.selectedDifficulty
            + " playerLevel=" + b.level
            + " monsterLevel=" + TeamManager.instance.GetTeamLevel(TeamIndex.Monster)
            + " items=0 radius=" + Tuning.PalmsRadius.Value
            + " inner=" + Tuning.PalmsInnerRadius.Value
            + " cylinder=" + Tuning.PalmsHeight.Value
            + " lower=" + Tuning.PalmsLowerTolerance.Value
            + " damage=" + Tuning.PalmsDamage.Value);

        string[] scenarios =
        {
            "single", "initial-death", "leaves-field", "obstructed", "new-arrival", "high-cylinder",
            "aim-switch", "transient-gap", "empty-clear", "cancel", "air-boss", "mixed-footage"
        };

        for (int i = 0; i < scenarios.Length; i++)
        {
            string scenario = scenarios[i];
            Reset();
            yield return new WaitForSeconds(0.3f);

            b.skinIndex = scenario == "high-cylinder" ? 1u : 0u;
            phase = scenario;
            hitTargets.Clear();
            hitIndices.Clear();
            duplicates = 0;

            var spawned = new List<CharacterBody>();
            CharacterBody first = Spawn(
                scenario == "air-boss" ? "BeetleQueenMaster" : "WispMaster",
                home + new Vector3(0f, scenario == "air-boss" ? 0f : 3f, 5f),
                scenario == "initial-death" || scenario == "empty-clear" || scenario == "mixed-footage" ? 20f : 100000f,
                true);
            spawned.Add(first);

            CharacterBody second = null;
            // The second wisp is skipped in five scenarios. Its position is (10,5,8) by default,
            // (21,22,8) for high-cylinder and (10,5,35) for new-arrival.
            if (!new[] { "single", "empty-clear", "cancel", "air-boss", "transient-gap" }.Contains(scenario))
            {
                second = Spawn(
                    "WispMaster",
                    home + new Vector3(
                        scenario == "high-cylinder" ? 21f : 10f,
                        scenario == "high-cylinder" ? 22f : 5f,
                        scenario == "new-arrival" ? 35f : 8f),
                    100000f,
                    true);
                spawned.Add(second);
            }
            if (scenario == "mixed-footage")
            {
                CharacterBody beetle = Spawn("BeetleMaster", home + new Vector3(-8f, 0f, 7f), 65f, true);
                spawned.Add(beetle);
            }

            // Targets get 1.5 s to settle before Wake, then 0.3 s more before the cast.
            yield return new WaitForSeconds(1.5f);
            foreach (CharacterBody body in spawned)
            {
                Wake(body);
            }
            yield return new WaitForSeconds(0.3f);

            // For air-boss, b is lifted 4 units and forced off the ground for 0.1 s, so the cast
            // starts airborne.
            if (scenario == "air-boss")
            {
                SetFoot(b, home + Vector3.up * 4f);
                b.characterMotor.Motor.ForceUnground(0.1f);
            }
            // castStart is set just before the state change, so elapsed, lastContact and the
            // timing CSV are all measured from the cast.
            castStart = Time.time;
            lastContact = 0f;
            weapon.SetNextState(new SixtyFourPalms());
            yield return new WaitForSeconds(0.08f);

            OwnedFx fx = b.GetComponent<OwnedFx>();
            // If OwnedFx or its Root is missing after the 0.08 s wait, fieldStart falls back to
            // Vector3.zero and drift is measured from the origin.
            Vector3 fieldStart = fx && fx.Root ? fx.Root.transform.position : Vector3.zero;
            float drift = 0f;
            float minActiveY = 0f;
            bool moved = false;
            bool returned = false;
            GameObject wall = null;
            int frame = 0;
            var timing = new List<string> { "frame,time" };
            string folder = Path.Combine(Root, "64Palms-" + scenario);
            bool capture = scenario == "mixed-footage" || scenario == "high-cylinder";
            if (capture)
            {
                Directory.CreateDirectory(folder);
            }

            while (Time.time - castStart < 6.1f)
            {
                float elapsed = Time.time - castStart;
                if (fx && fx.Root)
                {
                    drift = Mathf.Max(drift, Vector3.Distance(fieldStart, fx.Root.transform.position));
                }
                // minActiveY starts at 0 and only takes minima while barrage is set, so a logged 0
                // means no downward speed was seen then.
                if (b.GetComponent<NejiBody>().barrage)
                {
                    minActiveY = Mathf.Min(minActiveY, b.characterMotor.velocity.y);
                }

                // The moved flag makes these scripted events fire once, on the first pass after
                // 0.8 s.
                if (!moved && elapsed > 0.8f)
                {
                    moved = true;
                    if (scenario == "leaves-field")
                    {
                        SetFoot(first, home + new Vector3(0f, 3f, 40f));
                    }
                    if (scenario == "obstructed")
                    {
                        // The 12x12x0.5 cube goes on the world layer, near first's new spot at
                        // (-5,3,14). SyncTransforms pushes the wall and the moved body into
                        // physics immediately, so queries made before the next simulation step
                        // already see them.
                        wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        wall.layer = LayerIndex.world.intVal;
                        wall.transform.position = home + new Vector3(-4f, 5f, 10f);
                        wall.transform.localScale = new Vector3(12f, 12f, 0.5f);
                        SetFoot(first, home + new Vector3(-5f, 3f, 14f));
                        Physics.SyncTransforms();
                    }
                    if (scenario == "new-arrival")
                    {
                        SetFoot(second, home + new Vector3(14f, 12f, 8f));
                        SetFoot(first, home + new Vector3(0f, 3f, 40f));
                    }
                    if (scenario == "transient-gap")
                    {
                        SetFoot(first, home + new Vector3(0f, 3f, 40f));
                    }
                    if (scenario == "cancel")
                    {
                        d.jump = true;
                    }
                    if (scenario == "mixed-footage")
                    {
                        // The late wisp is woken at once, without the settle wait the others get.
                        CharacterBody late = Spawn("WispMaster", home + new Vector3(15f, 13f, -4f), 150f, true);
                        spawned.Add(late);
                        Wake(late);
                    }
                }

                // From 0.6 s to 1.9 s aim follows second's core from aimOrigin; otherwise it
                // points backward. second is never null here because aim-switch is not in the skip
                // list.
                if (scenario == "aim-switch" && elapsed > 0.6f && elapsed < 1.9f)
                {
                    d.aim = (second.corePosition - b.inputBank.aimOrigin).normalized;
                }
                else if (scenario == "aim-switch")
                {
                    d.aim = Vector3.back;
                }

                // first was moved 40 units out at 0.8 s and returns to (0,3,5) on the first pass
                // after 1.0 s, leaving a gap of roughly 0.2 s.
                if (scenario == "transient-gap" && moved && !returned && elapsed > 1f)
                {
                    returned = true;
                    SetFoot(first, home + new Vector3(0f, 3f, 5f));
                }

                if (capture)
                {
                    // Capturing after WaitForEndOfFrame grabs the rendered frame. D4 names the
                    // files 0000.png, 0001.png and so on.
                    yield return new WaitForEndOfFrame();
                    CaptureField(Path.Combine(folder, frame.ToString("D4") + ".png"), fieldStart);
                    timing.Add(frame + "," + (Time.time - castStart));
                    frame++;
                }
                yield return new WaitForSeconds(0.04f);
            }

            // frame only advances when capture is on, so the CSV is written only for capturing
            // scenarios.
            if (frame > 0)
            {
                File.WriteAllLines(Path.Combine(folder, "timing.csv"), timing);
            }

            Log("RESULT " + scenario
                + " strikes=" + hitIndices.Count
                + " duplicates=" + duplicates
                + " targets=" + hitTargets.Count
                + " hits=" + string.Join(",", hitTargets.Select(x => x.Key + ":" + x.Value))
                + " last=" + lastContact
                + " fieldDrift=" + drift
                + " minActiveY=" + minActiveY
                + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount
                + " protection=" + b.GetComponent<NejiBody>().barrage
                + " second=" + (second ? second.GetComponent<HealthComponent>().GetInstanceID() : 0));

            // The cleanup list includes the late wisp from mixed-footage, and the wall is
            // destroyed so it does not carry into the next scenario.
            foreach (CharacterBody body in spawned)
            {
                Remove03(body);
            }
            if (wall)
            {
                Object.Destroy(wall);
            }
            yield return new WaitForSeconds(0.2f);
        }

        Reset();
        // One wisp 12 units out is the only target, and the log reports whether the special's
        // CanExecute accepts it.
        CharacterBody outer = Spawn("WispMaster", home + new Vector3(12f, 3f, 5f), 10000f, true);
        yield return new WaitForSeconds(1f);
        Wake(outer);
        yield return new WaitForSeconds(0.2f);
        Log("OUTER_ONLY canExecute=" + b.skillLocator.special.skillDef.CanExecute(b.skillLocator.special));
        Remove03(outer);
        // Yielding each suite's IEnumerator runs it to completion before the next starts, so the
        // done marker and Quit come last.
        yield return SubstitutionReliability();
        yield return DeathReliabilitySuite();
        Log("RELIABILITY_SUITE_DONE");
        Application.Quit();
    }
}
