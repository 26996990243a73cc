/*
 * Runs one scripted playtest as a Unity coroutine and ends by quitting the application. Each
 * scenario starts with Reset, spawns enemies with Spawn, waits three seconds, then calls Wake. It
 * then drives b through the SixtyFourPalms, Rotation and Substitution states by queuing them on
 * weapon and setting fields on d. Results are captured with Record and Log, and the targets are
 * removed before the next scenario. The shared counters hits03 and damage03 are fed by a damage
 * handler registered once at the start, and phase labels the current scenario in the logs.
 */
using BepInEx;
using EntityStates;
using EntityStates.TitanMonster;
using R2API;
using RoR2;
using RoR2.Audio;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace YoungNeji
{
    public static partial class Playtest
    {
        /// <summary>
        /// Coroutine whose yields space the scenarios out in game time. The steps depend on earlier
        /// ones finishing, so they must run in the order written.
        /// </summary>
        static IEnumerator C04()
        {
            Diagnostics03.enabled = true;
            // Zeroes both regen terms and recalculates stats so the zeroed bases take effect.
            // Later health-loss readings on b are then not offset by regeneration.
            b.levelRegen = b.baseRegen = 0f;
            b.RecalculateStats();
            // Counts only damage events owned by b whose kind starts with "palms-". The handler is
            // added once, so every later scenario shares these counters.
            Combat.OnDamage += (kind, owner, h, amount) => { if (owner == b && kind.StartsWith("palms-")) { hits03++; damage03 += amount; } };
            // Records the level, item, damage and radius settings the rest of the run is measured
            // against.
            Log("SETUP04 Rainstorm playerLevel=" + b.level + " enemyLevel=" + TeamManager.instance.GetTeamLevel(TeamIndex.Monster) + " items=" + b.inventory.GetTotalItemCountOfTier(ItemTier.Tier1) + " damage=" + b.damage + " inner=" + Tuning.PalmsInnerRadius.Value + " outer=" + Tuning.PalmsRadius.Value);
            foreach (string master in new[] { "BeetleQueenMaster", "WispMaster" })
            {
                Reset();
                // Both targets sit 5 units ahead of home. The wisp is placed 7 units higher than
                // the beetle queen.
                CharacterBody target = Spawn(master, home + new Vector3(0f, master == "WispMaster" ? 7f : 0f, 5f), 100000f);
                yield return new WaitForSeconds(3f);
                Wake(target);
                SetFoot(b, home + Vector3.up * 4f);
                // Ungrounds b so the barrage starts airborne. The fixed-update wait lets that take
                // effect before the 12-unit downward velocity is written.
                b.characterMotor.Motor.ForceUnground();
                yield return new WaitForFixedUpdate();
                b.characterMotor.velocity = Vector3.down * 12f;
                phase = "air04-" + master;
                // The counters are cleared after setup, so only hits from the recorded barrage are
                // counted.
                hits03 = 0;
                damage03 = 0f;
                Log(phase + " canExecute=" + b.skillLocator.special.skillDef.CanExecute(b.skillLocator.special) + " targetBounds=" + Position04.Bounds(target) + " targetDistance=" + Vector3.Distance(b.corePosition, target.corePosition));
                weapon.SetNextState(new SixtyFourPalms());
                yield return Record("64Palms04-" + master, 6.3f, false);
                // The anti-gravity granter count shows whether the barrage still holds b's gravity
                // after the recording ends.
                Log(phase + " hits=" + hits03 + " damage=" + damage03 + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount + " override=" + v.skillOverride);
                Remove03(target);
            }
            Reset();
            SetFoot(b, home + Vector3.up * 5f);
            b.characterMotor.Motor.ForceUnground();
            // One wisp sits 5 ahead and two sit to either side farther out. The inner one gets a
            // much smaller third Spawn argument than the outer pair.
            CharacterBody inner = Spawn("WispMaster", home + new Vector3(0f, 5f, 5f), 20f);
            CharacterBody firstOuter = Spawn("WispMaster", home + new Vector3(10f, 8f, 10f), 10000f);
            CharacterBody secondOuter = Spawn("WispMaster", home + new Vector3(-10f, 9f, 13f), 10000f);
            yield return new WaitForSeconds(3f);
            foreach (var target in new[] { inner, firstOuter, secondOuter }) Wake(target);
            // Re-placed because three seconds have passed since the first SetFoot.
            SetFoot(b, home + Vector3.up * 5f);
            b.characterMotor.Motor.ForceUnground();
            yield return new WaitForFixedUpdate();
            // All three wisps are at positive z, so aiming backward leaves none of them under the
            // aim, as the phase name records.
            d.aim = Vector3.back;
            phase = "air04-inner-outer-noaim";
            hits03 = 0;
            weapon.SetNextState(new SixtyFourPalms());
            yield return Record("64Palms04-FlyingGroup", 6.3f, false);
            // Compares whether the inner wisp survived with the remaining health of the two outer
            // ones.
            Log(phase + " hits=" + hits03 + " firstAlive=" + inner.healthComponent.alive + " outerHP=" + firstOuter.healthComponent.health + "," + secondOuter.healthComponent.health);
            foreach (var target in new[] { inner, firstOuter, secondOuter }) Remove03(target);
            Reset();
            // A lone wisp 16 ahead and 6 up. Only CanExecute is logged, and no barrage is fired.
            var outer = Spawn("WispMaster", home + new Vector3(0f, 6f, 16f), 10000f);
            yield return new WaitForSeconds(3f);
            Wake(outer);
            Log("OUTER_ONLY canExecute=" + b.skillLocator.special.skillDef.CanExecute(b.skillLocator.special));
            Remove03(outer);

            Reset();
            var touching = Spawn("WispMaster", home + new Vector3(0f, 6f, 5f), 10000f);
            yield return new WaitForSeconds(3f);
            Wake(touching);
            SetFoot(b, home + Vector3.up * 5f);
            b.characterMotor.Motor.ForceUnground();
            yield return new WaitForFixedUpdate();
            weapon.SetNextState(new SixtyFourPalms());
            // After 0.7 seconds of barrage, jump is held for 0.08 seconds. The state is read 0.5
            // seconds later to see whether the jump ended the barrage.
            yield return new WaitForSeconds(0.7f);
            d.jump = true;
            yield return new WaitForSeconds(0.08f);
            d.jump = false;
            yield return new WaitForSeconds(0.5f);
            Log("CANCEL04 barrage=" + b.GetComponent<NejiBody>().barrage + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount + " velocity=" + b.characterMotor.velocity + " clip=" + v.current);
            Remove03(touching);

            // Runs the same spit exchange at a near distance of 6 and a far distance of 14.
            foreach (float z in new[] { 6f, 14f })
            {
                Reset();
                var pest = Spawn("FlyingVerminMaster", home + new Vector3(0f, 3f, z), 10000f);
                yield return new WaitForSeconds(3f);
                Wake(pest);
                phase = "pest04-" + z;
                // Health snapshots taken before either side acts. The losses logged at the end are
                // differences from these values.
                float playerHp = b.healthComponent.health, pestHp = pest.healthComponent.health;
                d.secondary = true;
                weapon.SetNextState(new Rotation());
                // FirstOrDefault yields null when no machine is named "Weapon". The log then reads
                // "missing" and the Spit is skipped.
                var machine = pest.GetComponents<EntityStateMachine>().FirstOrDefault(x => x.customName == "Weapon");
                Log("PEST weapon=" + (machine ? machine.customName : "missing"));
                // The pest is aimed at b's core before its Spit is forced, so the projectile heads
                // at b during Rotation.
                pest.inputBank.aimDirection = (b.corePosition - pest.inputBank.aimOrigin).normalized;
                if (machine) machine.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit());
                // Only the far case (z = 14) gets MovingFixture04.
                if (z > 10f) pest.gameObject.AddComponent<MovingFixture04>();
                yield return Record("Rotation04-Pest-" + z, 2.5f, false);
                d.secondary = false;
                yield return new WaitForSeconds(0.3f);
                Log(phase + " enemyLoss=" + (pestHp - pest.healthComponent.health) + " playerLoss=" + (playerHp - b.healthComponent.health));
                Remove03(pest);
            }

            foreach (string master in new[] { "WispMaster", "GolemMaster" })
            {
                Reset();
                var target = Spawn(master, home + Vector3.forward * 8f, 0f);
                yield return new WaitForSeconds(3f);
                Wake(target);
                yield return new WaitForSeconds(0.2f);
                phase = "counter04-" + master;
                // The target's health is snapshotted so the loop below can tell when Rotation has
                // dealt damage back.
                float playerHp = b.healthComponent.health, targetHp = target.healthComponent.health;
                d.secondary = true;
                weapon.SetNextState(new Rotation());
                yield return new WaitForSeconds(0.1f);
                var machine = target.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
                // Makes at most two attacks. The loop stops early once the target is gone or its
                // health falls below the snapshot; for example, if the first FireEmbers is turned
                // back and hurts the wisp, no second attack is made.
                for (int i = 0; i < 2 && target && target.healthComponent.health >= targetHp; i++)
                {
                    target.inputBank.aimDirection = (b.corePosition - target.inputBank.aimOrigin).normalized;
                    if (master == "WispMaster") machine.SetNextState(new EntityStates.Wisp1Monster.FireEmbers());
                    else machine.SetNextState(new EntityStates.GolemMonster.FireLaser { laserDirection = target.inputBank.aimDirection });
                    yield return new WaitForSeconds(0.65f);
                    // After 0.65 seconds a surviving target is returned to its main state so the
                    // next attack can be queued.
                    if (target) machine.SetNextStateToMain();
                }
                Log(phase + " before=" + targetHp + " after=" + target.healthComponent.health + " playerLoss=" + (playerHp - b.healthComponent.health));
                d.secondary = false;
                yield return new WaitForSeconds(0.2f);
                Remove03(target);
            }

            Reset();
            phase = "rotation04-audio";
            // Starts capturing the sound engine's output to Rotation04.wav under Root. The
            // returned status is logged, and the capture is stopped after the hold ends.
            Log("audio=" + AkSoundEngine.StartOutputCapture(Path.Combine(Root, "Rotation04.wav")));
            d.secondary = true;
            weapon.SetNextState(new Rotation());
            yield return Record("Rotation04-Hold", 3f, false);
            d.secondary = false;
            yield return new WaitForSeconds(0.5f);
            AkSoundEngine.StopOutputCapture();
            // After release, logs the rotating flag and the count of leftover objects named "Neji
            // local technique visual".
            Log("rotation04-cleanup flags=" + b.GetComponent<NejiBody>().rotating + " roots=" + Object.FindObjectsOfType<GameObject>().Count(x => x.name == "Neji local technique visual"));

            foreach (float pitch in new[] { 10f, 28f })
            {
                Reset();
                var ramp = GameObject.CreatePrimitive(PrimitiveType.Cube);
                ramp.layer = LayerIndex.world.intVal;
                ramp.transform.position = home + new Vector3(0f, 5f, 0f);
                ramp.transform.localScale = new Vector3(12f, 0.2f, 65f);
                // The thin slab is tilted about the x axis by the pitch, 10 or 28 degrees.
                ramp.transform.rotation = Quaternion.Euler(-pitch, 0f, 0f);
                // Without syncing, the raycast below could miss the cube that was just moved this
                // frame.
                Physics.SyncTransforms();
                // Casts 40 units down from 30 above home, so the ray reaches below home and finds
                // the ramp surface on the world layer.
                Physics.Raycast(home + Vector3.up * 30f, Vector3.down, out var slopeHit, 40f, LayerIndex.world.mask);
                SetFoot(b, slopeHit.point + Vector3.up * 0.06f);
                yield return new WaitForSeconds(0.4f);
                var start = b.footPosition;
                d.move = Vector3.forward;
                d.aim = Vector3.forward;
                phase = "slope04-" + pitch;
                weapon.SetNextState(new Substitution());
                // Movement is held only 0.03 seconds, just enough for Substitution to read a
                // forward direction, so the logged travel comes from the technique and not from
                // walking.
                yield return new WaitForSeconds(0.03f);
                d.move = Vector3.zero;
                yield return Record("Substitution04-Slope-" + pitch, 0.9f, true);
                Log(phase + " delta=" + (b.footPosition - start) + " travel=" + Vector3.Distance(start, b.footPosition));
                Object.Destroy(ramp);
            }
            Reset();
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.layer = LayerIndex.world.intVal;
            // Wall 5 units ahead of home, 10 wide, 8 tall and 0.4 thick, in the path of the
            // forward Substitution.
            wall.transform.position = home + new Vector3(0f, 3f, 5f);
            wall.transform.localScale = new Vector3(10f, 8f, .4f);
            Physics.SyncTransforms();
            d.move = Vector3.forward;
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(0.03f);
            d.move = Vector3.zero;
            yield return new WaitForSeconds(0.2f);
            Log("WALL04 delta=" + (b.footPosition - home));
            Object.Destroy(wall);

            Reset();
            d.move = Vector3.forward;
            // Normalizes to about (0, 0.625, 0.781), aiming roughly 39 degrees above forward.
            d.aim = new Vector3(0f, 0.8f, 1f).normalized;
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(0.03f);
            d.move = Vector3.zero;
            yield return Record("Substitution04-Up-Smoke", 1f, false);
            Log("UP04 delta=" + (b.footPosition - home));

            Reset();
            // Each hand clip is played directly while reviewOverride is set. A gameplay walk then
            // follows so the two can be compared.
            v.reviewOverride = true;
            foreach (string state in new[] { "Walk", "Backward", "Strafe_Left", "Strafe_Right" })
            {
                v.Play(state, 1f, 0f);
                yield return Record("Hands04-" + state, 2.5f, true);
            }
            v.reviewOverride = false;
            Reset();
            d.move = Vector3.forward;
            yield return Record("Hands04-Gameplay-Walk", 2.8f, false);
            Reset();
            yield return new WaitForSeconds(0.3f);
            Log("CHECK04_DONE");
            // d is destroyed before quitting, after the final log.
            Object.Destroy(d);
            Application.Quit();
        }
    }
}
