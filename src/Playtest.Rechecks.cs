/*
 * Runs scripted playtest scenarios as coroutines that share static state (b, v, d, weapon, home,
 * phase, hits03 and the 053 counters). Each scenario calls Reset, spawns enemies at offsets from
 * home, waits three seconds before waking them, then sets inputs on d and queues abilities on
 * weapon. It records footage and writes the results through Log before removing what it spawned.
 * Capture takes still frames either as a plain screenshot or through a temporary camera. Track053
 * fills the palm-strike counters and Clear053 empties them. Pre03 and Recheck04 destroy d and quit
 * the application, so each has to be the last scenario that runs.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace YoungNeji
{
    public static partial class Playtest
    {
        /// <summary>
        /// A path containing "Gameplay" becomes a plain screenshot; any other path gets an
        /// off-screen 640x540 render saved as PNG. side picks the offset (4, 0.5, 0) over (3, 2,
        /// -5), measured from one unit above b.footPosition. Paths containing 64Palms or Rotation
        /// scale that offset by 2.2, so a side shot sits at (8.8, 1.1, 0) from that point.
        /// </summary>
        static void Capture(string path, bool side)
        {
            if (path.Contains("Gameplay")) { ScreenCapture.CaptureScreenshot(path); return; }
            // The observer object stays inactive so Unity never runs the rig's own update. It only
            // has to be passed to UpdateForCamera, with its target team written through the
            // auto-property backing field.
            var obs = new GameObject("Test observer"); obs.SetActive(false);
            var rig = obs.AddComponent<CameraRigController>();
            var f = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public;
            typeof(CameraRigController).GetField("<targetTeamIndex>k__BackingField", f).SetValue(rig, TeamIndex.Player);
            // Every CharacterModel in the scene gets disableFade set and is updated against the
            // Player-team rig before the render.
            foreach (var model in Object.FindObjectsOfType<CharacterModel>()) { typeof(CharacterModel).GetField("disableFade", f).SetValue(model, true); typeof(CharacterModel).GetMethod("UpdateForCamera", f).Invoke(model, new object[] { rig }); }
            // Only the rig's effect on the models is needed, so it is destroyed before the fixture
            // camera is built.
            Object.Destroy(obs);
            var go = new GameObject("Neji fixture camera"); var cam = go.AddComponent<Camera>();
            Vector3 at = b.footPosition + Vector3.up; bool tight = path.Contains("64Palms") || path.Contains("Rotation");
            cam.transform.position = at + (side ? new Vector3(4f, 0.5f, 0f) : new Vector3(3f, 2f, -5f)) * (tight ? 2.2f : 1f);
            // Eye shots replace both target and position: the camera aims at the bone named "head"
            // from 0.65 units in front of it, and EyesSide adds 0.45 units to the right. First
            // throws if no bone has that name.
            if (path.Contains("Eyes")) { at = v.bones.First(x => x.name == "head").position; cam.transform.position = at + b.characterDirection.forward * 0.65f + Vector3.up * 0.02f; if (path.Contains("EyesSide")) cam.transform.position += b.characterDirection.transform.right * 0.45f; }
            cam.transform.LookAt(at); cam.fieldOfView = 45f; cam.renderingPath = RenderingPath.DeferredShading;
            // The directional fill light points the same way as the camera, so the subject is lit
            // from the viewpoint.
            var fill = new GameObject("Test fill").AddComponent<Light>(); fill.type = LightType.Directional; fill.transform.rotation = cam.transform.rotation; fill.intensity = .8f;
            var rt = new RenderTexture(640,540,24); cam.targetTexture = rt; cam.Render();
            // ReadPixels reads from RenderTexture.active, so active is switched to rt and restored
            // afterwards.
            var old = RenderTexture.active; RenderTexture.active = rt; var tex = new Texture2D(640,540,TextureFormat.RGB24,false);
            tex.ReadPixels(new Rect(0,0,640,540),0,0); tex.Apply(); System.IO.File.WriteAllBytes(path, tex.EncodeToPNG());
            // Destroying every temporary keeps repeated captures from piling cameras, lights and
            // textures into the scene.
            RenderTexture.active = old; Object.Destroy(tex); Object.Destroy(rt); Object.Destroy(go); Object.Destroy(fill.gameObject);
        }
        static System.Collections.IEnumerator Pre03()
        {
            // With both regen values at zero, health changes logged later come only from damage.
            b.levelRegen = b.baseRegen = 0f; b.RecalculateStats();
            foreach (var clip in new[] { "Relaxed_Idle", "Combat_Idle", "Selection_Idle" })
            {
                v.reviewOverride = true; v.Play(clip, 1f, 0f, true, 0f); yield return new WaitForSeconds(.2f);
                // The ray starts 0.3 above the foot and reaches 3 units down on the world layer.
                // On a miss, h.point stays at the zero vector, so footAboveSurface then equals the
                // raw foot height.
                RaycastHit h; Physics.Raycast(b.footPosition + Vector3.up * .3f, Vector3.down, out h, 3f, LayerIndex.world.mask);
                Log("GROUND03 clip=" + clip + " soleRelativeFoot=" + SoleHeight() + " footAboveSurface=" + (b.footPosition.y - h.point.y) + " modelToFoot=" + (v.transform.position - b.footPosition) + " parent=" + v.transform.parent.localPosition);
                yield return Record("BeforeGround-" + clip, .3f, true);
            }
            v.reviewOverride = false;
            // The crowd run is repeated twice, once with aimed true and once with aimed false, so
            // both snapshots can be compared.
            foreach (var aimed in new[] { true, false })
            {
                Reset();
                var e1 = Spawn("LemurianMaster", home + new Vector3(0f,0f,4f), 20f, true);
                var e2 = Spawn("LemurianMaster", home + new Vector3(0f,0f,8f), 10000f, true);
                var flyer = Spawn("WispMaster", home + new Vector3(3f,5f,9f), 10000f, true);
                yield return new WaitForSeconds(3f); Wake(e1); Wake(e2); Wake(flyer); yield return new WaitForSeconds(.2f);
                // The enemies sit at positive z, so aimed true faces Vector3.forward toward them
                // and false faces away.
                d.aim = aimed ? Vector3.forward : Vector3.back; phase = "before-crowd-aimed=" + aimed;
                var before = Combat.Targets(b, b.corePosition, true); Log(phase + " snapshot=" + before.Count + " names=" + string.Join(",", before.Select(x => x.body.name)));
                weapon.SetNextState(new SixtyFourPalms());
                yield return Record("Before64Palms-" + aimed, 6f, false);
                Log(phase + " secondHP=" + e2.healthComponent.health + " flyerHP=" + flyer.healthComponent.health);
                // The checks use Unity's overloaded bool, which is false for destroyed objects.
                // The master is removed as well as the body.
                foreach (var x in new[] { e1, e2, flyer }) { if (x && x.master) Object.Destroy(x.master.gameObject); if (x) Object.Destroy(x.gameObject); }
            }
            // Nothing may follow this line because d is destroyed and the application quits.
            Log("PRE03_DONE"); Object.Destroy(d); Application.Quit();
        }
        /// <summary>
        /// For each Visual after Selection02, finds the lowest vertex of its baked skinned meshes
        /// in world space. It then casts down from 0.5 above that point against all layers,
        /// ignoring triggers, and logs every hit with the gap to it.
        /// </summary>
        static System.Collections.IEnumerator SelectionGround03()
        {
            yield return Selection02();
            foreach (var m in Object.FindObjectsOfType<Visual>())
            {
                // low starts high so the first vertex replaces it; with no skinned renderers, sole
                // stays at the model position.
                float low = 99999f; Vector3 sole = m.transform.position;
                foreach (var sk in m.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    // BakeMesh snapshots the current animated pose into a new mesh, and the mesh
                    // is destroyed after each renderer.
                    var mesh = new Mesh(); sk.BakeMesh(mesh);
                    // Baked vertices are local to the renderer's transform, hence TransformPoint
                    // before comparing heights.
                    foreach (var vtx in mesh.vertices) { var p = sk.transform.TransformPoint(vtx); if (p.y < low) { low = p.y; sole = p; } }
                    Object.Destroy(mesh);
                }
                var hits = Physics.RaycastAll(sole + Vector3.up * .5f, Vector3.down, 3f, ~0, QueryTriggerInteraction.Ignore);
                Log("SELECTION03 model=" + m.transform.position + " sole=" + sole + " floorHits=" + string.Join(";", hits.Select(h => h.collider.name + ":" + h.point + ":" + (sole.y - h.point.y))));
            }
        }
        /// <summary>
        /// Waits 5.15 s, then kills the living target nearest to b, ranked by squared distance,
        /// which orders the same as true distance. If none is alive, FirstOrDefault yields null and
        /// nothing happens.
        /// </summary>
        static System.Collections.IEnumerator KillTarget03(List<CharacterBody> targets)
        {
            yield return new WaitForSeconds(5.15f);
            var victim = targets.Where(x => x && x.healthComponent.alive).OrderBy(x => (x.corePosition - b.corePosition).sqrMagnitude).FirstOrDefault();
            if (victim) { Log("WIN D UP TARGET REMOVED " + victim.name + " strikesSoFar=" + hits03); victim.healthComponent.Suicide(null, null, DamageType.Generic); }
        }
        static System.Collections.IEnumerator Recheck04()
        {
            Diagnostics03.enabled = true;
            // Every call adds another handler, which raises hits03 for each "palms-" damage kind
            // owned by b.
            Combat.OnDamage += (kind, owner, h, amount) => { if (owner == b && kind.StartsWith("palms-")) hits03++; };
            Reset();
            var boss = Spawn("BeetleQueenMaster", home + Vector3.forward * 11f, 100000f, true);
            yield return new WaitForSeconds(3f); Wake(boss);
            // b is placed 8 units above home and forced off the ground. The fixed-update wait lets
            // physics apply this before CanExecute and Approach are queried.
            SetFoot(b, home + Vector3.up * 8f); b.characterMotor.Motor.ForceUnground(.1f);
            yield return new WaitForFixedUpdate();
            phase = "boss04-recheck"; Vector3 actual;
            Log("BOSS04 can=" + b.skillLocator.special.skillDef.CanExecute(b.skillLocator.special) + " approach=" + Combat.Approach(b, boss.healthComponent, out actual) + " foot=" + actual + " distance=" + Vector3.Distance(b.corePosition, boss.corePosition));
            // hits03 is zeroed just before the barrage, so BOSS04 counts only this run.
            hits03 = 0; weapon.SetNextState(new SixtyFourPalms()); yield return Record("64Palms04-Boss-Final", 6.4f, false);
            Log("BOSS04 hits=" + hits03 + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount); Remove03(boss);
            // Only the 14-unit pass exceeds 10, so only it gets MovingFixture04.
            foreach (var distance in new[] { 6f, 14f })
            {
                Reset();
                var pest = Spawn("FlyingVerminMaster", home + new Vector3(0f, 3f, distance), 10000f, true);
                yield return new WaitForSeconds(3f); Wake(pest);
                phase = "return04-" + distance;
                float hp = b.healthComponent.health, before = pest.healthComponent.health;
                d.secondary = true; weapon.SetNextState(new Rotation());
                // First throws if the pest has no machine named "Weapon"; RecheckRC instead falls
                // back to the first machine.
                var pestWeapon = pest.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
                // The aim is set before Spit is queued, pointing at b.corePosition.
                pest.inputBank.aimDirection = (b.corePosition - pest.inputBank.aimOrigin).normalized;
                pestWeapon.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit());
                if (distance > 10f) pest.gameObject.AddComponent<MovingFixture04>();
                // Twelve polls at 0.06 s cover about 0.72 s. ToArray copies the tracker list, so
                // projectiles spawning or dying mid-loop do not disturb the iteration.
                for (int i = 0; i < 12; i++)
                {
                    yield return new WaitForSeconds(.06f);
                    foreach (var item in InstanceTracker.GetInstancesList<RoR2.Projectile.ProjectileController>().ToArray())
                        if (item && item.owner == pest.gameObject)
                            Log("PEST_PROJECTILE name=" + item.name + " layer=" + item.gameObject.layer + " distance=" + Vector3.Distance(item.transform.position, b.corePosition) + " components=" + string.Join(",", item.GetComponents<UnityEngine.Component>().Select(x => x.GetType().Name)));
                }
                yield return Record("Rotation04-Return-" + distance, 1.4f, false);
                d.secondary = false; yield return new WaitForSeconds(.2f);
                Log(phase + " damage=" + (before - pest.healthComponent.health) + " playerLoss=" + (hp - b.healthComponent.health));
                Remove03(pest);
            }
            Reset();
            var wisp = Spawn("WispMaster", home + new Vector3(0f, 2f, 8f), 0f, true);
            yield return new WaitForSeconds(3f); Wake(wisp); yield return new WaitForSeconds(.2f);
            phase = "wisp04-regression"; float h0 = wisp.healthComponent.health, p0 = b.healthComponent.health;
            // The 0.06 s wait lets Rotation start before FireEmbers is queued.
            d.secondary = true; weapon.SetNextState(new Rotation()); yield return new WaitForSeconds(.06f);
            wisp.inputBank.aimDirection = (b.corePosition - wisp.inputBank.aimOrigin).normalized;
            wisp.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon").SetNextState(new EntityStates.Wisp1Monster.FireEmbers());
            yield return Record("Rotation04-Wisp", .8f, false);
            Log("WISP04 hp=" + h0 + "->" + wisp.healthComponent.health + " playerLoss=" + (p0 - b.healthComponent.health));
            d.secondary = false; Remove03(wisp);
            Reset();
            var small = Spawn("WispMaster", home + new Vector3(0f, 3f, 5f), 10f, true);
            // After 1.5 s the barrage value and whether the target died are read together.
            yield return new WaitForSeconds(3f); Wake(small); phase = "clear04"; weapon.SetNextState(new SixtyFourPalms()); yield return new WaitForSeconds(1.5f);
            Log("CLEAR04 barrage=" + b.GetComponent<NejiBody>().barrage + " dead=" + !small.healthComponent.alive); Remove03(small);
            Reset();
            var air = Spawn("WispMaster", home + new Vector3(0f, 6f, 5f), 10000f, true);
            yield return new WaitForSeconds(3f); Wake(air); SetFoot(b, home + Vector3.up * 5f); b.characterMotor.Motor.ForceUnground(.1f);
            yield return new WaitForFixedUpdate();
            // Skin 1 and doubled base attack speed apply only to this run; both are restored after
            // it.
            b.skinIndex = 1; b.baseAttackSpeed = 2f; b.RecalculateStats();
            hits03 = 0; phase = "air04-fast-moving-JP";
            air.gameObject.AddComponent<MovingFixture04>();
            weapon.SetNextState(new SixtyFourPalms());
            yield return Record("64Palms04-Fast-Moving-Japanese", 4.5f, false);
            Log("FAST04 hits=" + hits03 + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount);
            Remove03(air); b.baseAttackSpeed = 1f; b.skinIndex = 0; b.RecalculateStats();
            Log("RECHECK04_DONE"); Object.Destroy(d); Application.Quit();
        }
        /// <summary>
        /// Logs each button's name and its joined TMP label text. It clicks the first button whose
        /// trimmed label is "Skills" or whose name is SkillsButton, then screenshots after 0.5 s
        /// and stops. If no button matches, nothing is captured.
        /// </summary>
        static System.Collections.IEnumerator SelectionRC()
        {
            foreach (var button in Object.FindObjectsOfType<UnityEngine.UI.Button>())
            {
                var labels = string.Join(" ", button.GetComponentsInChildren<TMPro.TMP_Text>().Select(x => x.text));
                Log("RC_UI button=" + button.name + " label=" + labels);
                if (labels.Trim() == "Skills" || button.name == "SkillsButton")
                {
                    button.onClick.Invoke(); yield return new WaitForSeconds(.5f);
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(Root, "Selection-All-Icons.png"));
                    yield return new WaitForSeconds(.2f); break;
                }
            }
        }
        static System.Collections.IEnumerator RecheckRC()
        {
            Diagnostics03.enabled = true;
            b.baseRegen = 0f; b.RecalculateStats();
            foreach (var stacks in new[] { 0, 8 })
            {
                Reset();
                var golem = Spawn("GolemMaster", home + Vector3.forward * 8f, 10000f, true);
                yield return new WaitForSeconds(3f); Wake(golem);
                // With stacks 0 no point is added, and with 8 the call runs eight times against
                // the golem.
                for (int i = 0; i < stacks; i++) b.GetComponent<NejiBody>().AddPoint(golem.healthComponent);
                yield return new WaitForSeconds(.2f);
                phase = "RC-golem-recheck-" + stacks; float hp = b.healthComponent.health, before = golem.healthComponent.health;
                d.secondary = true; weapon.SetNextState(new Rotation());
                // Falls back to the first state machine when none is named "Weapon", and throws if
                // the golem has none.
                var laserMachine = golem.GetComponents<EntityStateMachine>().FirstOrDefault(x => x.customName == "Weapon") ?? golem.GetComponents<EntityStateMachine>().First();
                // Up to three laser attempts, stopping as soon as the golem's health differs from
                // the value before.
                for (int attempt = 0; attempt < 3 && golem.healthComponent.health == before; attempt++)
                {
                    // Returning the machine to its main state before FireLaser is queued lets a
                    // new laser start on every attempt.
                    laserMachine.SetNextStateToMain();
                    yield return new WaitForSeconds(.15f);
                    var aimVector = b.corePosition - golem.inputBank.aimOrigin;
                    var aimDirection = aimVector.normalized; golem.inputBank.aimDirection = aimDirection;
                    laserMachine.SetNextState(new EntityStates.GolemMonster.FireLaser { laserDirection = aimDirection });
                    yield return Record("Golem-RC-" + stacks + "-" + attempt, .65f, false);
                }
                Log(phase + " actualLoss=" + (before - golem.healthComponent.health) + " incoming=" + (hp - b.healthComponent.health));
                d.secondary = false; yield return new WaitForSeconds(.2f); Remove03(golem);
            }
            Reset();
            var target = Spawn("BeetleMaster", home + Vector3.forward * 6f, 10000f, true);
            yield return new WaitForSeconds(3f); Wake(target);
            for (int i = 0; i < 8; i++) b.GetComponent<NejiBody>().AddPoint(target.healthComponent);
            var bonusSource = new GameObject("Receiver bonus fixture");
            var receiver = bonusSource.AddComponent<PhysicalReturn04>(); receiver.enabled = false;
            // procCoefficient is zero and the inflictor carries a disabled PhysicalReturn04.
            var received = new DamageInfo { attacker = b.gameObject, inflictor = bonusSource, damage = 150f, procCoefficient = 0f };
            float receiverHp = target.healthComponent.health; target.healthComponent.TakeDamage(received);
            Log("RC_RECEIVER actual=" + (receiverHp - target.healthComponent.health) + " raw=" + received.damage);
            // Running the hook again on the same DamageInfo, then logging damage, shows whether a
            // second pass changes the raw value.
            ReturnStackRC.Apply(target.healthComponent, received);
            Log("RC_RECEIVER repeatedHookRaw=" + received.damage);
            Object.Destroy(bonusSource);
            // The cube sits on the world layer, 4 units ahead and 2 up, between home and the
            // beetle at 6. Physics.SyncTransforms pushes its transform into physics immediately.
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube); wall.layer = LayerIndex.world.intVal; wall.transform.position = home + new Vector3(0f, 2f, 4f); wall.transform.localScale = new Vector3(6f,4f,.3f);
            Physics.SyncTransforms(); yield return new WaitForSeconds(.5f);
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(Root, "Byakugan-ThroughWall.png")); yield return new WaitForSeconds(.2f);
            Object.Destroy(wall); Remove03(target);
            Reset();
            var crowd = new List<CharacterBody>();
            // i % 4 picks the type and the x-offset (-4.5, -1.5, 1.5, 4.5); wisps are raised by 4.
            // Integer division puts z at 7 for i below 4 and 12 above, so i = 5 is a wisp at
            // (-1.5, 4, 12).
            for (int i = 0; i < 8; i++) crowd.Add(Spawn(new[] { "GolemMaster", "WispMaster", "BeetleMaster", "LemurianMaster" }[i % 4], home + new Vector3((i % 4 - 1.5f) * 3f, i % 4 == 1 ? 4 : 0, 7 + i / 4 * 5), 10000f, true));
            yield return new WaitForSeconds(3f); foreach (var x in crowd) Wake(x);
            // All eight points go to crowd[0] only.
            for (int i = 0; i < 8; i++) b.GetComponent<NejiBody>().AddPoint(crowd[0].healthComponent);
            yield return new WaitForSeconds(.5f);
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(Root, "Byakugan-Markers-Final.png")); yield return new WaitForSeconds(.2f);
            foreach (var x in crowd) Remove03(x);
            Reset();
            // The three skills are emptied with stopwatches 2, 1 and 3, so the HUD shot catches
            // each at a different recharge value.
            b.skillLocator.secondary.stock = 0; b.skillLocator.secondary.rechargeStopwatch = 2f;
            b.skillLocator.utility.stock = 0; b.skillLocator.utility.rechargeStopwatch = 1f;
            b.skillLocator.special.stock = 0; b.skillLocator.special.rechargeStopwatch = 3f;
            yield return new WaitForSeconds(.2f);
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(Root, "HUD-Cooldowns.png")); yield return new WaitForSeconds(.3f);
            Log("RC_RECHECK_DONE"); Application.Quit();
        }
        /// <summary>
        /// Ignores damage not owned by b. "palms-collateral" is counted and logged on its own.
        /// Otherwise only "palms-" followed by an integer counts: for "palms-12", Substring(6) is
        /// "12". Repeated kinds raise duplicates053, and targets053 tallies strikes per victim
        /// instance id.
        /// </summary>
        static void Track053(string kind, CharacterBody owner, HealthComponent h, float amount)
        {
            if (owner != b) return;
            if (kind == "palms-collateral") { collateral053++; Log("COLLATERAL victim=" + h.GetInstanceID() + " amount=" + amount); return; }
            if (!kind.StartsWith("palms-") || !int.TryParse(kind.Substring(6), out _)) return;
            count053++; if (!indices053.Add(kind)) duplicates053++;
            int id = h.GetInstanceID(); if (!targets053.ContainsKey(id)) targets053[id] = 0; targets053[id]++;
        }
        /// <summary>
        /// Zeroes every 053 counter and empties the set and map, so a new run does not count
        /// earlier strikes as duplicates.
        /// </summary>
        static void Clear053() { collateral053 = duplicates053 = count053 = 0; indices053.Clear(); targets053.Clear(); }
    }
}
