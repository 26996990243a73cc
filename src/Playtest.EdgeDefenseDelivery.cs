/*
 * Scripted playtest coroutines that drive the mod's skills against spawned enemies and write the
 * measured results to the log. Each routine repeats one pattern: Reset, spawn and Wake an enemy,
 * set the shared phase label, then drive a skill, either by toggling flags on d or by calling
 * weapon.SetNextState directly. It then waits or yields Record and logs the health lost, counters
 * or flags. Helpers, counters and fields shared across the partial class (b, d, weapon, home,
 * phase, the 053 counters) carry state between steps, so each section resets and re-spawns before
 * measuring. Most routines end by calling Application.Quit.
 */
using HG;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace YoungNeji
{
    public static partial class Playtest
    {
        static IEnumerator Edge053()
        {
            // The short wait after Reset lets the scene settle before the boss spawns; the boss
            // spawns 20 units above home so b can be placed on top of it.
            Reset(); yield return new WaitForSeconds(.3f);
            var boss = Spawn("VagrantMaster", home + new Vector3(0, 20, 5), 100000, true);
            yield return new WaitForSeconds(2); Wake(boss); yield return new WaitForSeconds(.2f);
            // Uses the bounds of the main hurt box collider, so the placement follows the boss's
            // real size. For example, with max.y at 30 the foot goes to 30.09, just above the top
            // face, centred on x and z.
            var bounds = boss.mainHurtBox.GetComponent<Collider>().bounds;
            SetFoot(b, new Vector3(bounds.center.x, bounds.max.y + .09f, bounds.center.z));
            // ForceUnground keeps the motor from snapping to ground on the boss for 0.2 seconds.
            // The two fixed-update waits let physics step at the new position before Clear053
            // runs, so the counters read afterwards start from the moment the special fires.
            b.characterMotor.Motor.ForceUnground(.2f); yield return new WaitForFixedUpdate(); yield return new WaitForFixedUpdate(); Clear053();
            // Stock is forced to 1 so the CanExecute check reflects the state of the skill, not an
            // empty charge. The nearest value is the distance from b's core to the boss point
            // chosen by TargetGeometry053.
            b.skillLocator.special.stock = 1; Log("INPUT_BOSS053 ready=" + b.skillLocator.special.skillDef.CanExecute(b.skillLocator.special) + " nearest=" + Vector3.Distance(b.corePosition, TargetGeometry053.Point(boss.healthComponent, b.corePosition)));
            // A 0.07 second pulse on the special flag acts as one button press rather than a held
            // input.
            phase = "input-boss053"; d.special = true; yield return new WaitForSeconds(.07f); d.special = false;
            yield return Record("Boss053-Gameplay", 6.3f, false); Log("INPUT_BOSS053 count=" + count053 + " duplicates=" + duplicates053 + " stock=" + b.skillLocator.special.stock);
            Remove03(boss);
            // Runs the same barrage twice. The first pass lets damage reach the second target
            // freely; the second pass puts a wall between the targets partway through.
            foreach (var blocked in new[] { false, true })
            {
                Reset(); yield return new WaitForSeconds(.3f); Clear053(); phase = blocked ? "final-wall053" : "final-death053";
                // The first target sits 5 units ahead. The extra target starts 45 units to the
                // side, so it takes no spill from the first hits until it is moved in.
                var first = Spawn("WispMaster", home + new Vector3(0, 3, 5), 1440, true); var extra = Spawn("WispMaster", home + new Vector3(45, 3, 5), 10000, true);
                yield return new WaitForSeconds(1); Wake(first); Wake(extra); yield return new WaitForSeconds(.2f);
                // Gives the extra target eight points before the barrage; remainingPoints in the
                // final log shows how many of them survive the run.
                for (int i = 0; i < 8; i++) b.GetComponent<NejiBody>().AddPoint(extra.healthComponent);
                float hp = extra.healthComponent.health; GameObject wall = null; bool moved = false;
                // The barrage is started through weapon.SetNextState, not through an input, and
                // its 5.1 second window is timed against Time.time.
                float start = Time.time; weapon.SetNextState(new SixtyFourPalms());
                while (Time.time - start < 5.1f)
                {
                    // The moved flag makes the relocation happen once, after 60 counted events.
                    // The extra target goes to x=4. When blocked, a slab 0.4 thick centred at x=2
                    // (spanning 1.8 to 2.2, 15 tall, 8 deep) sits between it and the first target
                    // at x=0. SyncTransforms registers the new collider before the next physics
                    // query.
                    if (!moved && count053 >= 60) { moved = true; SetFoot(extra, home + new Vector3(4, 3, 5)); if (blocked) { wall = GameObject.CreatePrimitive(PrimitiveType.Cube); wall.layer = LayerIndex.world.intVal; wall.transform.position = home + new Vector3(2, 6, 5); wall.transform.localScale = new Vector3(.4f, 15, 8); Physics.SyncTransforms(); } }
                    // Polls every 0.02 seconds so the 60-event threshold is caught soon after it
                    // is reached.
                    yield return new WaitForSeconds(.02f);
                }
                yield return Record(blocked ? "Final053-Blocked" : "Final053-Death", 1.2f, false);
                // collateralLoss is the extra target's health sampled before the barrage minus its
                // health now. directAlive checks the Unity object first, so a destroyed target
                // logs false instead of throwing.
                Log("FINAL_EDGE053 wall=" + blocked + " count=" + count053 + " directAlive=" + (first && first.healthComponent.alive) + " collateralEvents=" + collateral053 + " collateralLoss=" + (hp - extra.healthComponent.health) + " remainingPoints=" + b.GetComponent<NejiBody>().PointMultiplier(extra.healthComponent));
                // The wall is destroyed before the next pass so the unblocked run never sees it.
                Remove03(first); Remove03(extra); if (wall) UnityEngine.Object.Destroy(wall); wall = null;
            }
            Reset(); yield return new WaitForSeconds(.3f); var enemy = Spawn("WispMaster", home + new Vector3(0, 3, 5), 100000, true);
            yield return new WaitForSeconds(1); Wake(enemy); yield return new WaitForSeconds(.2f);
            phase = "obstructed-ending053"; weapon.SetNextState(new SixtyFourPalms()); yield return new WaitForSeconds(.8f);
            // A 5-unit cube centred on the enemy's core encases it mid-barrage, 0.8 seconds in.
            // The log then shows whether barrage protection and the anti-gravity count are
            // released when the target becomes obstructed.
            var cage = GameObject.CreatePrimitive(PrimitiveType.Cube); cage.layer = LayerIndex.world.intVal; cage.transform.position = enemy.corePosition; cage.transform.localScale = Vector3.one * 5; Physics.SyncTransforms();
            yield return new WaitForSeconds(1.8f); Log("EARLY053 obstruction alive=" + b.healthComponent.alive + " active=" + b.GetComponent<NejiBody>().barrage + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount); UnityEngine.Object.Destroy(cage); Remove03(enemy);
            // The suite is yielded, so Edge053 ends only after it finishes.
            yield return DeathReliabilitySuite();
        }
        static IEnumerator CorrectionRecheckRC02()
        {
            // Regeneration is set to zero so every health change in the checks below comes from
            // combat.
            Diagnostics03.enabled = true; b.baseRegen = 0; b.RecalculateStats();
            // Counts every damage event of b whose kind starts with "palms-". The counter is
            // zeroed before each section, and the sections read it to see when strikes stop.
            Combat.OnDamage += (kind, owner, h, amount) => { if (owner == b && kind.StartsWith("palms-")) strikesRC02++; };
            Reset(); var enemy = Spawn("WispMaster", home + new Vector3(0, 3, 5), 100000, true); yield return new WaitForSeconds(2); Wake(enemy); yield return new WaitForSeconds(.25f);
            // The character is lifted 3 units and ungrounded so the barrage begins airborne.
            SetFoot(b, home + Vector3.up * 3); b.characterMotor.Motor.ForceUnground(.1f); yield return new WaitForFixedUpdate(); phase = "RC02-cancel-recheck"; strikesRC02 = 0;
            weapon.SetNextState(new SixtyFourPalms()); yield return new WaitForSeconds(.8f);
            Log("RC02_CANCEL_ACTIVE strikes=" + strikesRC02 + " protected=" + b.GetComponent<NejiBody>().barrage + " clip=" + v.current);
            d.jump = true; yield return new WaitForSeconds(.1f); d.jump = false;
            // The count is taken right after the jump pulse and read again 0.5 seconds later;
            // equal values mean no strike landed after the cancel.
            int at = strikesRC02; yield return new WaitForSeconds(.5f);
            Log("RC02_CANCEL_CONFIRMED at=" + at + " after=" + strikesRC02 + " protected=" + b.GetComponent<NejiBody>().barrage + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount); Remove03(enemy); Reset();
            // The second target is spawned with 30 instead of 100000 for the third Spawn argument.
            // The early-clear check then logs whether it is dead, with the protection and gravity
            // state once the barrage has nothing left to hit.
            enemy = Spawn("WispMaster", home + new Vector3(0, 3, 5), 30, true); yield return new WaitForSeconds(2); Wake(enemy); yield return new WaitForSeconds(.25f);
            SetFoot(b, home + Vector3.up * 3); b.characterMotor.Motor.ForceUnground(.1f); yield return new WaitForFixedUpdate(); strikesRC02 = 0; phase = "RC02-early-clear";
            weapon.SetNextState(new SixtyFourPalms()); yield return new WaitForSeconds(2);
            Log("RC02_CLEAR strikes=" + strikesRC02 + " dead=" + (!enemy || !enemy.healthComponent.alive) + " protected=" + b.GetComponent<NejiBody>().barrage + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount); Remove03(enemy); Reset();
            enemy = Spawn("FlyingVerminMaster", home + new Vector3(0, 3, 8), 10000, true); yield return new WaitForSeconds(2); Wake(enemy); yield return new WaitForSeconds(.2f);
            // Secondary is held and Rotation is also forced, so the technique is active before the
            // pest fires.
            phase = "RC02-pest-final"; d.secondary = true; weapon.SetNextState(new Rotation()); yield return new WaitForSeconds(.1f);
            float before = enemy.healthComponent.health, hp = b.healthComponent.health;
            // Takes the pest's state machine named Weapon and aims its input bank straight at b.
            // Forcing Spit then fires one shot on demand toward the rotating character.
            var spy = enemy.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon"); enemy.inputBank.aimDirection = (b.corePosition - enemy.inputBank.aimOrigin).normalized;
            spy.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit()); yield return Record("Pest-Return-RC02-Final", 1, false);
            // returned is the damage the pest took and incoming is b's health loss. Both are
            // sampled against values taken 0.1 seconds after Rotation started.
            Log("RC02_PEST_FINAL returned=" + (before - enemy.healthComponent.health) + " incoming=" + (hp - b.healthComponent.health)); d.secondary = false; yield return new WaitForSeconds(.2f); Remove03(enemy); Reset(); d.secondary = true; weapon.SetNextState(new Rotation()); yield return new WaitForSeconds(.2f);
            // Destroys the root of the rotation visual's owned effect while the technique is held.
            // After 0.15 seconds the log shows whether the component reports itself visible again
            // and how many rebuilds it counted.
            var fx = b.GetComponentInChildren<RotationVisualRC02>(); UnityEngine.Object.Destroy(fx.GetComponent<OwnedFx>().Root); yield return new WaitForSeconds(.15f);
            Log("RC02_FX_RECOVERY visible=" + fx.Visible + " builds=" + fx.rebuilds); yield return Record("Rotation-RC02-Final", 1.3f, false);
            // After secondary is released, any RotationVisualRC02 still under b is counted as left
            // over.
            d.secondary = false; yield return new WaitForSeconds(.2f); Log("RC02_FX_ENDED remaining=" + b.GetComponentsInChildren<RotationVisualRC02>().Length);
            Log("RC02_RECHECK_DONE"); Application.Quit();
        }
        static IEnumerator Defense02()
        {
            // traceDefense stays on for the whole run; each species is tested in four modes
            // against one long-lived enemy.
            Combat.traceDefense = true; foreach (var species in new[] { "WispMaster", "GolemMaster" })
            {
                // The wisp is raised 2 units, and both enemies stand 8 units ahead.
                Reset(); var enemy = Spawn(species, home + new Vector3(0, species == "WispMaster" ? 2 : 0, 8), 10000, true); yield return new WaitForSeconds(3); Wake(enemy); yield return new WaitForSeconds(.3f);
                // Falls back to the first state machine when none is named Weapon, so the forced
                // attacks still have a machine to run on.
                var ew = enemy.GetComponents<EntityStateMachine>().FirstOrDefault(x => x.customName == "Weapon") ?? enemy.GetComponents<EntityStateMachine>().First(); Log("attack-state " + species + " machine=" + ew.customName + " enemyDamage=" + enemy.damage);
                foreach (var mode in new[] { "unprotected", "original-rotation", "fixed-rotation", "after-release" })
                {
                    // defense02 is turned off only in the "original-rotation" mode; every other
                    // mode runs with it on. Reset runs each mode so the health samples start
                    // fresh.
                    phase = species + "-" + mode; Combat.defense02 = mode != "original-rotation"; Reset(); yield return new WaitForSeconds(.15f);
                    // Rotation is held only in the two rotation modes. "after-release" runs with
                    // secondary already released by the previous mode.
                    if (mode.Contains("rotation")) { d.secondary = true; weapon.SetNextState(new Rotation()); }
                    yield return new WaitForSeconds(.12f); float hp = b.healthComponent.health, ehp = enemy.healthComponent.health;
                    for (int shot = 0; shot < 3; shot++)
                    {
                        // Aim is recomputed before every shot because b can move between shots.
                        // The golem laser also takes the direction explicitly.
                        Vector3 h = (b.corePosition - enemy.inputBank.aimOrigin).normalized; enemy.inputBank.aimDirection = h;
                        if (species == "GolemMaster") ew.SetNextState(new EntityStates.GolemMonster.FireLaser { laserDirection = h }); else ew.SetNextState(new EntityStates.Wisp1Monster.FireEmbers());
                        // Returning the machine to its main state after 0.35 seconds lets the next
                        // SetNextState start a fresh attack.
                        yield return new WaitForSeconds(.35f); ew.SetNextStateToMain(); yield return new WaitForSeconds(.1f);
                    }
                    Log(phase + " playerLoss=" + (hp - b.healthComponent.health) + " enemyLoss=" + (ehp - enemy.healthComponent.health) + " protecting=" + b.GetComponent<NejiBody>().rotating);
                    if (mode == "fixed-rotation") yield return Record(species + "-Rotation", .7f, false);
                    d.secondary = false; yield return new WaitForSeconds(.15f);
                }
                // Both the master and the body are destroyed, so the next species gets a fresh
                // enemy.
                UnityEngine.Object.Destroy(enemy.master.gameObject); UnityEngine.Object.Destroy(enemy.gameObject);
            }
            // defense02 is left on after the run.
            Combat.defense02 = true; Log("DEFENSE02_DONE"); UnityEngine.Object.Destroy(d); Application.Quit();
        }
        static IEnumerator Delivery053()
        {
            // Registers Track053 for damage events and removes regeneration so losses come only
            // from hits.
            Diagnostics03.enabled = true; Combat.OnDamage += Track053; b.baseRegen = 0; b.RecalculateStats();
            for (int i = 0; i < 4; i++)
            {
                // Attempt 0 spawns 8 units ahead, attempts 1 and 2 at 14, and attempt 3 at 20.
                Reset(); yield return new WaitForSeconds(.3f); var enemy = Spawn("BellMaster", home + new Vector3(0, 5, i == 0 ? 8 : (i == 3 ? 20 : 14)), 10000, true);
                // The enemy's Weapon machine is forced into Idle, so the only incoming attack is
                // the ball fired below.
                yield return new WaitForSeconds(1.5f); Wake(enemy); enemy.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon").SetNextState(new EntityStates.Idle()); yield return new WaitForSeconds(.2f);
                // Attempts 1 to 3 add MovingFixture04 to the enemy.
                if (i > 0) enemy.gameObject.AddComponent<MovingFixture04>();
                float hp = b.healthComponent.health, ehp = enemy.healthComponent.health; phase = "brass-final053-" + i; d.secondary = true; weapon.SetNextState(new Rotation()); yield return new WaitForSeconds(.1f);
                var prefab = ProjectileCatalog.projectilePrefabs.First(x => x.name == "BellBall");
                // The ball starts one unit above the enemy's core. Its rotation looks from that
                // start point to b's core, so it flies straight at b. The enemy is the owner, with
                // damage 30, force 0 and no crit. loss then measures how much returned to the
                // enemy.
                ProjectileManager.instance.FireProjectile(prefab, enemy.corePosition + Vector3.up, Util.QuaternionSafeLookRotation(b.corePosition - enemy.corePosition - Vector3.up), enemy.gameObject, 30, 0, false, DamageColorIndex.Default);
                yield return Record("Brass053-Final-" + i, 2.5f, false); Log("BRASS_FINAL053 attempt=" + i + " moving=" + (i > 0) + " loss=" + (ehp - enemy.healthComponent.health) + " playerLoss=" + (hp - b.healthComponent.health));
                d.secondary = false; Remove03(enemy);
            }
            foreach (var language in new[] { 0u, 1u })
            {
                // The loop value is written straight to b.skinIndex. A second wisp 4 units to the
                // side receives any collateral.
                Reset(); yield return new WaitForSeconds(.3f); b.skinIndex = language; Clear053(); var enemy = Spawn("WispMaster", home + new Vector3(0, 3, 5), 10000, true); var second = Spawn("WispMaster", home + new Vector3(4, 3, 5), 10000, true);
                yield return new WaitForSeconds(1); Wake(enemy); Wake(second); yield return new WaitForSeconds(.2f); phase = "delivered-final053-" + language;
                // Wwise output capture writes the audio to a wav named after the phase, so each
                // pass keeps its own file. Capture is stopped right after the recording.
                AkSoundEngine.StartOutputCapture(Path.Combine(Root, phase + ".wav")); weapon.SetNextState(new SixtyFourPalms());
                yield return Record("64Palms-Delivered053-" + language, 7.2f, false); AkSoundEngine.StopOutputCapture();
                Log("DELIVERY053 language=" + language + " count=" + count053 + " duplicates=" + duplicates053 + " collateral=" + collateral053 + " active=" + b.GetComponent<NejiBody>().barrage); Remove03(enemy); Remove03(second);
            }
            Log("DELIVERY053_DONE"); Application.Quit();
        }
        static IEnumerator Edge()
        {
            // moveSpeed is sampled before secondary is held, so the log compares the stat during
            // the technique with its ordinary value.
            phase = "rotation-speed"; float ordinary = b.moveSpeed; d.secondary = true; d.move = Vector3.forward; yield return new WaitForSeconds(.4f);
            Log("rotation speed-stat=" + b.moveSpeed + " velocity=" + b.characterMotor.velocity.magnitude + " ordinary=" + ordinary); yield return Record("Rotation-Moving", .8f, false);
            d.secondary = false; d.move = Vector3.zero; yield return new WaitForSeconds(.3f); Log("rotation restored=" + b.moveSpeed);

            Reset(); var slope = GameObject.CreatePrimitive(PrimitiveType.Cube); slope.layer = LayerIndex.world.intVal;
            // A thin cube tilted -12 degrees about x serves as a ramp ahead of home. The foot is
            // placed 2 units ahead, before it.
            slope.transform.position = home + new Vector3(0, .7f, 5); slope.transform.localScale = new Vector3(6, .2f, 8); slope.transform.rotation = Quaternion.Euler(-12, 0, 0);
            Physics.SyncTransforms(); SetFoot(b, home + new Vector3(0, .55f, 2)); yield return new WaitForSeconds(.5f);
            // Forward input is held for only 0.03 seconds, enough for Substitution to read a
            // direction.
            phase = "slope-follow"; d.move = Vector3.forward; weapon.SetNextState(new Substitution()); yield return new WaitForSeconds(.03f); d.move = Vector3.zero;
            yield return Record("Slope-Follow", .5f, true); Log("slope end=" + (b.footPosition - home)); UnityEngine.Object.Destroy(slope);

            Reset(); yield return new WaitForSeconds(.3f); var wall = GameObject.CreatePrimitive(PrimitiveType.Cube); wall.layer = LayerIndex.world.intVal;
            // The wall is 0.4 thick, centred 3 units ahead and 8 wide. The logged foot offset
            // shows where Substitution stopped in front of it.
            wall.transform.position = home + new Vector3(0, 2, 3); wall.transform.localScale = new Vector3(8, 5, .4f); Physics.SyncTransforms(); phase = "wall-recheck";
            d.move = Vector3.forward; weapon.SetNextState(new Substitution()); yield return new WaitForSeconds(.03f); d.move = Vector3.zero; yield return new WaitForSeconds(.3f);
            Log("wall end=" + (b.footPosition - home)); UnityEngine.Object.Destroy(wall);

            Reset(); var enemy = Spawn("LemurianMaster", home + Vector3.forward * 2, 10000, true); yield return new WaitForSeconds(3); Wake(enemy); yield return new WaitForSeconds(.3f);
            // GentleFist is replaced by Substitution 0.03 seconds after it starts. The enemy's
            // health afterwards shows whether the first attack still dealt damage.
            phase = "primary-cancel"; weapon.SetNextState(new GentleFist()); yield return new WaitForSeconds(.03f); weapon.SetNextState(new Substitution()); yield return new WaitForSeconds(.4f);
            Log("primary-cancel hp=" + enemy.healthComponent.health); Reset();

            // Three hold-and-release cycles (0.4 seconds on, 0.2 off) look for technique visuals
            // or short sounds that linger after repeated use.
            phase = "loop-bound"; for (int i = 0; i < 3; i++) { d.secondary = true; yield return new WaitForSeconds(.4f); d.secondary = false; yield return new WaitForSeconds(.2f); }
            // Effects are counted by object name and LocalSound type one second after the last
            // release.
            yield return new WaitForSeconds(1); Log("cleanup techniqueRoots=" + UnityEngine.Object.FindObjectsOfType<GameObject>().Count(x => x.name == "Neji local technique visual") + " shortSounds=" + UnityEngine.Object.FindObjectsOfType<LocalSound>().Length);
            phase = "skin-slots"; foreach (var skin in b.modelLocator.modelTransform.GetComponent<ModelSkinController>().skins) Log("skin=" + Language.GetString(skin.nameToken));
            Log("EDGE_DONE"); UnityEngine.Object.Destroy(d); Application.Quit();
        }
        static IEnumerator Final()
        {
            var enemy = Spawn("LemurianMaster", home + Vector3.forward * 6, 10000, true); yield return new WaitForSeconds(3); Wake(enemy); yield return new WaitForSeconds(.3f);

            // This capture runs through several sections below and is stopped only after the two
            // NejiAudio sends.
            phase = "final-audio-fx"; AkSoundEngine.StartOutputCapture(Path.Combine(Root, "Final-audio.wav"));
            d.secondary = true; yield return Record("Final-Rotation-SourceFX", 2, false); d.secondary = false; yield return new WaitForSeconds(.2f);
            Reset(); weapon.SetNextState(new SixtyFourPalms()); yield return Record("Final-64Palms-SourceFX", 3.1f, false);

            // Attack speed 4 combined with a 20 frame cap checks that the barrage's damage holds
            // when many strikes fall within a single frame. Both values are restored after the
            // log.
            Reset(); SetFoot(enemy, home + Vector3.forward * 5); phase = "four-speed-low-fps"; b.baseAttackSpeed = 4; b.RecalculateStats();
            int oldRate = Application.targetFrameRate; Application.targetFrameRate = 20; float hp = enemy.healthComponent.health; weapon.SetNextState(new SixtyFourPalms());
            // The literal after "expected=" is printed for comparison; clean is true once the
            // barrage flag has cleared.
            yield return new WaitForSeconds(2); Log("four-speed-low-fps loss=" + (hp - enemy.healthComponent.health) + " expected=288 clean=" + !b.GetComponent<NejiBody>().barrage); Application.targetFrameRate = oldRate; b.baseAttackSpeed = 1; b.RecalculateStats();

            Reset(); SetFoot(enemy, home + Vector3.forward * 1.8f); phase = "gameplay-primary"; d.attack = true; yield return Record("Gameplay-Primary", 2, false); d.attack = false; yield return new WaitForSeconds(.3f);
            Reset(); SetFoot(enemy, home + Vector3.forward * 7); phase = "gameplay-palms"; weapon.SetNextState(new SixtyFourPalms()); yield return Record("Gameplay-64Palms", 3.1f, false);
            Reset(); SetFoot(enemy, home + Vector3.right * 35); d.move = Vector3.forward; phase = "gameplay-move"; yield return Record("Gameplay-Run", 1.7f, false); d.sprint = true; yield return Record("Gameplay-Sprint", 1.7f, false);
            Reset(); d.jump = true; yield return new WaitForSeconds(.08f); d.jump = false; yield return Record("Gameplay-Jump", .3f, false); d.jump = true; yield return new WaitForSeconds(.08f); d.jump = false; yield return Record("Gameplay-Flip-Land", 1.8f, false);
            Reset(); var slope = GameObject.CreatePrimitive(PrimitiveType.Cube); slope.layer = LayerIndex.world.intVal; slope.transform.position = home + new Vector3(0, .7f, 5); slope.transform.localScale = new Vector3(6, .2f, 8); slope.transform.rotation = Quaternion.Euler(-12, 0, 0); Physics.SyncTransforms();
            SetFoot(b, home + new Vector3(0, .55f, 2)); yield return new WaitForSeconds(.5f); phase = "slope-sub"; d.move = Vector3.forward; weapon.SetNextState(new Substitution()); yield return Record("Final-Slope-Sub", .5f, true); Log("slope arrival=" + (b.footPosition - home)); UnityEngine.Object.Destroy(slope);

            // A second NejiBody on a new GameObject shares the same body. One point is added there
            // and three on b's own instance, after its points are cleared. The log checks that
            // consuming on one instance leaves the other's count alone.
            Reset(); yield return new WaitForSeconds(.3f); phase = "two-instance-stack"; var otherHolder = new GameObject("Stack ownership fixture").AddComponent<NejiBody>(); otherHolder.body = b;
            otherHolder.AddPoint(enemy.healthComponent); var own = b.GetComponent<NejiBody>(); own.points.Clear(); for (int i = 0; i < 3; i++) own.AddPoint(enemy.healthComponent);
            Log("separate-instance own=" + own.Consume(enemy.healthComponent) + " other=" + otherHolder.points[enemy.healthComponent].count); UnityEngine.Object.Destroy(otherHolder.gameObject);

            // Sends 0 and 1 through NejiAudio with skinIndex 1 and waits long enough for both to
            // finish before stopping the capture.
            phase = "jp-final"; b.skinIndex = 1; NejiAudio.Send(b, 0); yield return new WaitForSeconds(4); NejiAudio.Send(b, 1); yield return new WaitForSeconds(2); AkSoundEngine.StopOutputCapture();
            // Health is set to zero directly, 0.3 seconds into a barrage. The next log shows
            // whether rotating, barrage and protectionUntil are cleared on death.
            phase = "death-cleanup"; Reset(); SetFoot(enemy, home + Vector3.forward * 5); weapon.SetNextState(new SixtyFourPalms()); yield return new WaitForSeconds(.3f); b.healthComponent.health = 0; yield return new WaitForSeconds(.3f);
            Log("death-clean rotating=" + own.rotating + " barrage=" + own.barrage + " until=" + own.protectionUntil);
            yield return Record("Final-Death", 1.8f, true); Log("FINAL_DONE"); UnityEngine.Object.Destroy(d); Application.Quit();
        }
    }
}
