/*
 * Runs a scripted playtest as a Unity coroutine, moving the player body `b` through one fixed
 * sequence and logging a measurement line for each scenario. The sequence is: rotation against
 * Wisp and Golem attacks at two monster levels, substitution dashes in seven poses, long falls
 * with and without substitution, sole height in idle poses, sixty-four palms with a wall in the
 * way, and staged palms modes. All scenarios share the class state `b`, `d`, `weapon`, `v`, `home`
 * and `phase`, and the `hits03` and `damage03` counters. The run ends by quitting the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EntityStates.Wisp1Monster;
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace YoungNeji {
    public static partial class Playtest {
        /// <summary>
        /// Each `yield` hands control back to Unity, so the waits set how long physics and entity
        /// states run between setup steps and the logged readings.
        /// </summary>
        static IEnumerator CheckCounterAndRotation03() {
            Diagnostics03.enabled = true;
            // Player regeneration is set to zero so the later health differences show only damage
            // taken.
            b.baseRegen = b.levelRegen = 0f;
            b.RecalculateStats();
            // Adds only events where the player owns the damage and the kind starts with "palms-".
            // The totals keep growing until they are zeroed before each palms scenario.
            Combat.OnDamage += delegate(string kind, CharacterBody owner, HealthComponent h, float amount) {
                if (owner == b && kind.StartsWith("palms-")) {
                    hits03++;
                    damage03 += amount;
                }
            };
            // Builds one line from the tuning values, so every log begins with the settings that
            // were active for the run.
            string[] obj = new string[8] { "LOADED03 radius=", null, null, null, null, null, null, null };
            float num = Tuning.PalmsRadius.Value;
            obj[1] = num.ToString();
            obj[2] = " awareness=";
            num = Tuning.Awareness.Value;
            obj[3] = num.ToString();
            obj[4] = " sub=";
            num = Tuning.SubDistance.Value;
            obj[5] = num.ToString();
            obj[6] = " damage=";
            num = Tuning.PalmsDamage.Value;
            obj[7] = num.ToString();
            Log(string.Concat(obj));
            // Runs two monster levels times two enemy kinds, so the counter test happens four
            // times.
            uint[] teamLevels = new uint[2] { 1u, 15u };
            for (int teamLevelIndex = 0; teamLevelIndex < teamLevels.Length; teamLevelIndex++) {
                uint teamLevel = teamLevels[teamLevelIndex];
                TeamManager.instance.SetTeamLevel(TeamIndex.Monster, teamLevel);
                string[] array = new string[2] { "WispMaster", "GolemMaster" };
                for (int kindIndex = 0; kindIndex < array.Length; kindIndex++) {
                    string kind = array[kindIndex];
                    Reset();
                    // The Wisp is spawned 2 units higher than the Golem. Both sit 8 units forward
                    // of `home`.
                    CharacterBody dummy = Spawn(kind, home + new Vector3(0f, (kind == "WispMaster") ? 2 : 0, 8f));
                    yield return new WaitForSeconds(3f);
                    Wake(dummy);
                    // Regeneration is cleared and health filled after `Wake`, so `before`, `after`
                    // and `removed` compare from full health with no healing.
                    dummy.baseRegen = dummy.levelRegen = 0f;
                    dummy.RecalculateStats();
                    dummy.healthComponent.health = dummy.maxHealth;
                    yield return new WaitForSeconds(0.2f);
                    // Secondary is held before entering `Rotation`. The 0.06 second wait lets the
                    // rotation start before the enemy fires.
                    d.secondary = true;
                    weapon.SetNextState(new Rotation());
                    yield return new WaitForSeconds(0.06f);
                    HealthComponent dummyH = dummy.healthComponent;
                    float playerBefore = b.healthComponent.health;
                    float before2 = dummyH.health;
                    float max = dummyH.fullHealth;
                    phase = "counter03-" + kind + "-" + teamLevel;
                    Log(phase + " level=" + dummy.level + " before=" + before2 + " max=" + max + " armor=" + dummy.armor);
                    // `First` throws if the dummy has no state machine named "Weapon".
                    EntityStateMachine machine = dummy.GetComponents<EntityStateMachine>().First((EntityStateMachine x) => x.customName == "Weapon");
                    // The enemy is aimed from its aim origin at the player's core. The Golem laser
                    // also gets this direction explicitly.
                    Vector3 direction = (b.corePosition - dummy.inputBank.aimOrigin).normalized;
                    dummy.inputBank.aimDirection = direction;
                    if (kind == "WispMaster") {
                        machine.SetNextState(new FireEmbers());
                    } else {
                        machine.SetNextState(new EntityStates.GolemMonster.FireLaser {
                            laserDirection = direction
                        });
                    }
                    yield return Record("Rotation03-" + kind + "-" + teamLevel, 0.6f, substitution: false);
                    // The dummy may have died and been destroyed, so Unity's null check on
                    // `dummyH` turns a missing component into 0 health.
                    num = (dummyH ? dummyH.health : 0f);
                    Log(phase + " after=" + num + " removed=" + (before2 - (dummyH ? dummyH.health : 0f)) + " playerLoss=" + (playerBefore - b.healthComponent.health));
                    // Secondary is released and 0.1 seconds pass before logging `rotating`, to see
                    // whether protection ends with the input.
                    d.secondary = false;
                    yield return new WaitForSeconds(0.1f);
                    Log(phase + " protection=" + b.GetComponent<NejiBody>().rotating);
                    Remove03(dummy);
                }
            }
            // The monster level goes back to 1 for every later scenario.
            TeamManager.instance.SetTeamLevel(TeamIndex.Monster, 1u);
            string[] array2 = new string[7] { "up", "diagonal-up", "down", "wall", "ceiling", "back", "strafe" };
            for (int sceneIndex = 0; sceneIndex < array2.Length; sceneIndex++) {
                string pose = array2[sceneIndex];
                Reset();
                // Only "down" starts 15 units above `home`, giving the downward dash room to
                // travel.
                SetFoot(b, home + Vector3.up * ((pose == "down") ? 15 : 0));
                yield return new WaitForSeconds(0.15f);
                // The move input depends on the pose. "back" means no input, "strafe" means right,
                // "diagonal-up" is (1,0,1) normalized to about (0.707,0,0.707), and everything
                // else is forward.
                d.move = ((pose == "back") ? Vector3.zero : ((pose == "strafe") ? Vector3.right : ((pose == "diagonal-up") ? new Vector3(1f, 0f, 1f).normalized : Vector3.forward)));
                // "diagonal-up" contains "up", so it shares the (0,0.8,1) upward aim with "up" and
                // "ceiling". "down" aims at (0,-0.7,1) normalized.
                d.aim = ((pose == "down") ? new Vector3(0f, -0.7f, 1f).normalized : ((pose.Contains("up") || pose == "ceiling") ? new Vector3(0f, 0.8f, 1f).normalized : Vector3.forward));
                GameObject obstacle = null;
                // The wall is a 12×10×0.4 slab 8 units ahead. The ceiling is a 12×0.4×12 slab 4
                // units up.
                if (pose == "wall" || pose == "ceiling") {
                    obstacle = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    obstacle.layer = LayerIndex.world.intVal;
                    obstacle.transform.position = home + ((pose == "wall") ? new Vector3(0f, 3f, 8f) : new Vector3(0f, 4f, 4f));
                    obstacle.transform.localScale = ((pose == "wall") ? new Vector3(12f, 10f, 0.4f) : new Vector3(12f, 0.4f, 12f));
                    // Syncs transforms so physics queries see the new cube before the dash runs.
                    Physics.SyncTransforms();
                }
                phase = "sub03-" + pose;
                Vector3 start = b.footPosition;
                weapon.SetNextState(new Substitution());
                // Waits a single fixed step, so the displacement shows the dash's first physics
                // step only.
                yield return new WaitForFixedUpdate();
                Log(phase + " displacement=" + (b.footPosition - start) + " velocity=" + b.characterMotor.velocity + " jumps=" + b.characterMotor.jumpCount);
                yield return Record("Sub03-" + pose, 0.35f, substitution: true);
                // The obstacle is destroyed before the next pose so it cannot affect later dashes.
                if (obstacle) {
                    UnityEngine.Object.Destroy(obstacle);
                }
                obstacle = null;
            }
            // `false` measures a plain landing, and `true` fires substitution just above the
            // ground.
            bool[] contexts = new bool[2] { false, true };
            for (int contextIndex = 0; contextIndex < contexts.Length; contextIndex++) {
                bool longFall = contexts[contextIndex];
                Reset();
                yield return new WaitForSeconds(0.2f);
                b.healthComponent.health = b.maxHealth;
                SetFoot(b, home + Vector3.up * 35f);
                // Ungrounding stops the motor from snapping back to the floor before the 40 units
                // per second downward velocity is applied.
                b.characterMotor.Motor.ForceUnground(0.1f);
                yield return new WaitForFixedUpdate();
                b.characterMotor.velocity = Vector3.down * 40f;
                yield return new WaitForSeconds(0.15f);
                float healthBefore = b.healthComponent.health;
                float deadline = Time.time + 5f;
                // Waits until the feet are within 2 units of `home` height, or 5 seconds pass if
                // the body never gets that low.
                while (b.footPosition.y - home.y > 2f && Time.time < deadline) {
                    yield return new WaitForFixedUpdate();
                }
                phase = "fall03-teleport=" + longFall;
                if (longFall) {
                    d.move = Vector3.forward;
                    d.aim = Vector3.forward;
                    weapon.SetNextState(new Substitution());
                }
                // The 0.8 second wait lets the landing, and any substitution, finish before health
                // loss and grounding are read.
                yield return new WaitForSeconds(0.8f);
                Log(phase + " healthLoss=" + (healthBefore - b.healthComponent.health) + " grounded=" + b.characterMotor.isGrounded + " lastVelocity=" + b.characterMotor.lastVelocity);
            }
            Reset();
            yield return new WaitForSeconds(0.2f);
            string[] groundPoses = new string[3] { "Relaxed_Idle", "Combat_Idle", "Selection_Idle" };
            for (int poseIndex = 0; poseIndex < groundPoses.Length; poseIndex++) {
                string pose2 = groundPoses[poseIndex];
                // `reviewOverride` is set while each pose is played, and cleared before the walk
                // recording.
                v.reviewOverride = true;
                v.Play(pose2, 1f, 0f, loop: true);
                yield return new WaitForSeconds(0.2f);
                // The ray starts 0.3 units above the feet and reaches 3 units down. On a miss,
                // `floorHit.point` is the zero vector, so the reading is measured against y = 0.
                Physics.Raycast(b.footPosition + Vector3.up * 0.3f, Vector3.down, out var floorHit, 3f, LayerIndex.world.mask);
                string[] obj2 = new string[4] { "GROUND03 after=", pose2, " soleAboveSurface=", null };
                // A positive value means the sole sits above the floor, and a negative value means
                // it sinks into it.
                num = SoleHeight() + b.footPosition.y - floorHit.point.y;
                obj2[3] = num.ToString();
                Log(string.Concat(obj2));
                yield return Record("Ground03-" + pose2, 0.4f, substitution: true);
            }
            v.reviewOverride = false;
            d.move = Vector3.forward;
            yield return Record("Ground03-Walk", 2f, substitution: true);
            Reset();
            // The legacy palms state runs first, then `SixtyFourPalms`, in the same layout.
            bool[] terrainModes = new bool[2] { true, false };
            for (int terrainIndex = 0; terrainIndex < terrainModes.Length; terrainIndex++) {
                bool legacy = terrainModes[terrainIndex];
                Reset();
                // The configured radius is saved here and restored at the end of each pass, after
                // being raised to 15 for the test.
                float radius = Tuning.PalmsRadius.Value;
                Tuning.PalmsRadius.Value = 15f;
                // A thin cube 1 wide, 5 tall and 12 deep at x = 0 stands between the lemurians at
                // x = −5 and x = 5.
                GameObject obj3 = GameObject.CreatePrimitive(PrimitiveType.Cube);
                obj3.layer = LayerIndex.world.intVal;
                obj3.transform.position = home + new Vector3(0f, 2f, 10f);
                obj3.transform.localScale = new Vector3(1f, 5f, 12f);
                CharacterBody hidden = Spawn("LemurianMaster", home + new Vector3(-5f, 0f, 8f), 20f);
                CharacterBody target = Spawn("LemurianMaster", home + new Vector3(5f, 0f, 8f), 10000f);
                yield return new WaitForSeconds(3f);
                Wake(hidden);
                Wake(target);
                yield return new WaitForSeconds(0.2f);
                // Aims at `hidden` before activation, so the logged candidate count and the hits
                // reflect that choice.
                d.aim = (hidden.corePosition - b.corePosition).normalized;
                phase = "terrain-death-legacy=" + legacy;
                // The counters are zeroed here, so hits and damage from earlier scenarios are not
                // counted.
                hits03 = 0;
                damage03 = 0f;
                Log(phase + " activationCandidates=" + Combat.Targets(b, b.corePosition, historical: false).Count);
                if (legacy) {
                    weapon.SetNextState(new LegacyPalms02());
                } else {
                    weapon.SetNextState(new SixtyFourPalms());
                }
                yield return Record("64Palms-Terrain-" + legacy, 5.9f, substitution: false);
                // `secondLoss` reads the health the target lost during the run.
                Log(phase + " hits=" + hits03 + " secondLoss=" + (target.maxHealth - target.healthComponent.health));
                Remove03(hidden);
                Remove03(target);
                UnityEngine.Object.Destroy(obj3);
                Tuning.PalmsRadius.Value = radius;
            }
            string[] modes = new string[6] { "Single-English", "Single-Japanese", "Ground-NoAim", "Air-NoAim", "FinalTargetDeath", "Fast" };
            for (int modeIndex = 0; modeIndex < modes.Length; modeIndex++) {
                string mode = modes[modeIndex];
                Reset();
                // "Single-Japanese" uses skin index 1, and every other mode uses 0.
                b.skinIndex = (mode == "Single-Japanese") ? 1u : 0u;
                // "Fast" sets base attack speed to 4 and the other modes use 1. It is reset to 1
                // after the loop.
                b.baseAttackSpeed = ((mode == "Fast") ? 4 : 1);
                b.RecalculateStats();
                // The body's `points` list is cleared so entries from the previous mode do not
                // carry over.
                b.GetComponent<NejiBody>().points.Clear();
                List<CharacterBody> spawned = new List<CharacterBody>();
                bool air = mode == "Air-NoAim";
                // Death-test modes add two more enemies. They are Wisps only in "Air-NoAim" and
                // are placed higher to match.
                bool deathTest = mode.Contains("NoAim") || mode == "FinalTargetDeath";
                spawned.Add(Spawn(air ? "WispMaster" : "LemurianMaster", home + new Vector3(-2f, air ? 6 : 0, 6f), deathTest ? 20 : 10000));
                if (deathTest) {
                    spawned.Add(Spawn(air ? "WispMaster" : "LemurianMaster", home + new Vector3(6f, air ? 9 : 0, 10f), 10000f));
                    spawned.Add(Spawn(air ? "WispMaster" : "LemurianMaster", home + new Vector3(-7f, air ? 4 : 0, 13f), 10000f));
                }
                yield return new WaitForSeconds(3f);
                foreach (CharacterBody body in spawned) {
                    Wake(body);
                }
                yield return new WaitForSeconds(0.2f);
                // "NoAim" modes aim backward, away from every spawned enemy. The others aim at the
                // first spawned enemy.
                d.aim = (mode.Contains("NoAim") ? Vector3.back : (spawned[0].corePosition - b.corePosition).normalized);
                phase = "staged03-" + mode;
                hits03 = 0;
                damage03 = 0f;
                weapon.SetNextState(new SixtyFourPalms());
                // "Fast" records for 4 seconds instead of 5.8.
                yield return Record("64Palms03-" + mode, (mode == "Fast") ? 4f : 5.8f, substitution: false);
                Log(string.Concat(phase, " hits=", hits03, " damage=", damage03, " protection=", b.GetComponent<NejiBody>().barrage));
                foreach (CharacterBody body2 in spawned) {
                    Remove03(body2);
                }
            }
            b.baseAttackSpeed = 1f;
            b.RecalculateStats();
            Reset();
            Log("CHECK03_DONE");
            // `d` is destroyed before quitting, which ends the run.
            UnityEngine.Object.Destroy(d);
            UnityEngine.Application.Quit();
        }
    }
}
