/*
 * Three scripted test coroutines stage live encounters and write their measurements through Log.
 * Counters053 spawns one enemy per case and sets d.secondary with the Rotation weapon state while
 * that enemy attacks b, then logs the health each side lost. Investigate spawns listed monsters to
 * dump body geometry, hurtboxes and state machines, then lists matching projectile and egg prefabs
 * and quits. Pre03 measures foot-to-ground offsets for idle clips, then records SixtyFourPalms
 * against a three-enemy crowd, once aimed toward it and once away, and quits. Cases are separated
 * by Reset and the removal of their spawns, and they share static fields such as home, b, d,
 * weapon and phase.
 */
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace YoungNeji {
    public static partial class Playtest {
        /// <summary>
        /// Runs seven cases in sequence; traceDefense is turned on once before the loop and turned
        /// off only after the last case.
        /// </summary>
        static IEnumerator Counters053() {
            Combat.traceDefense = true;
            foreach (var test in new[] { "brass-close", "brass-moving", "templar", "guard", "wisp", "golem", "pest" }) {
                Reset();
                yield return new WaitForSeconds(0.3f);
                phase = test;
                var master = test.StartsWith("brass") ? "BellMaster" : test == "templar" ? "ClayBruiserMaster" : test == "guard" ? "BeetleGuardMaster" : test == "wisp" ? "WispMaster" : test == "golem" ? "GolemMaster" : "FlyingVerminMaster";
                // brass-close and pest start 8 units ahead, the rest 14. Brass, wisp and pest are
                // also lifted 3 units, so brass-moving spawns at home + (0, 3, 14) and pest at
                // home + (0, 3, 8).
                float distance = test == "brass-close" || test == "pest" ? 8f : 14f;
                var enemy = Spawn(master, home + new Vector3(0f, test.StartsWith("brass") || test == "wisp" || test == "pest" ? 3f : 0f, distance), 10000f, true);
                yield return new WaitForSeconds(2f);
                Wake(enemy);
                yield return new WaitForSeconds(0.3f);
                // Clears shouldMissFirstOffScreenShot by reflection on every BaseAI of the master.
                // A null lookup means that AI type has no such field, and it is skipped.
                foreach (var brain in enemy.master.GetComponents<BaseAI>()) {
                    var miss = brain.GetType().GetField("shouldMissFirstOffScreenShot");
                    if (miss != null) miss.SetValue(brain, false);
                }
                // The enemy aim is set toward b's core before EnemyAim053 is attached, so it
                // already faces b on the first frames. fire is switched on only for templar.
                enemy.inputBank.aimDirection = (b.corePosition - enemy.inputBank.aimOrigin).normalized;
                var aim = enemy.gameObject.AddComponent<EnemyAim053>();
                aim.target = b;
                aim.fire = test == "templar";
                yield return new WaitForSeconds(0.15f);
                // Both baselines are taken after the 0.15 s settle and before Rotation starts, so
                // the logged losses cover only this case's exchange.
                float playerHealth = b.healthComponent.health;
                float enemyHealth = enemy.healthComponent.health;
                d.secondary = true;
                weapon.SetNextState(new Rotation());
                yield return new WaitForSeconds(0.1f);
                // Golem's laser runs on its Body machine and the others on Weapon. Guard fetches
                // its Body machine separately below, and brass never uses this one.
                var machine = enemy.GetComponents<EntityStateMachine>().First(x => x.customName == (test == "golem" ? "Body" : "Weapon"));
                if (test.StartsWith("brass")) {
                    var ball = ProjectileCatalog.projectilePrefabs.First(x => x.name == "BellBall");
                    Log("BRASS prefab=" + ball.name);
                    // Brass fires BellBall directly instead of driving an enemy state. It launches
                    // 1 unit above the enemy's core toward b's core, at three times the enemy's
                    // damage, with zero force and no crit.
                    ProjectileManager.instance.FireProjectile(ball, enemy.corePosition + Vector3.up * 1f, Util.QuaternionSafeLookRotation(b.corePosition - enemy.corePosition), enemy.gameObject, enemy.damage * 3f, 0f, false, DamageColorIndex.Default, null, -1f, null);
                    if (test == "brass-moving") enemy.gameObject.AddComponent<MovingFixture04>();
                }
                if (test == "templar") machine.SetNextState(new EntityStates.ClayBruiser.Weapon.MinigunFire());
                if (test == "guard") enemy.GetComponents<EntityStateMachine>().First(x => x.customName == "Body").SetNextState(new EntityStates.BeetleGuardMonster.FireSunder());
                if (test == "wisp") machine.SetNextState(new EntityStates.Wisp1Monster.FireEmbers());
                if (test == "golem") machine.SetNextState(new EntityStates.GolemMonster.FireLaser { laserDirection = (b.corePosition - enemy.inputBank.aimOrigin).normalized });
                if (test == "pest") machine.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit());
                yield return Record("053-counter-" + test, 2.8f, false);
                if (test == "pest") {
                    // Retries at most three times (retry 0, 1, 2) and stops as soon as the enemy's
                    // health falls below its baseline.
                    for (int retry = 0; retry < 3 && enemy.healthComponent.health >= enemyHealth; retry++) {
                        d.secondary = false;
                        // Clearing secondary and returning to main for 0.2 s lets Rotation start
                        // afresh, and the enemy machine is reset to main so Spit can be entered
                        // again.
                        weapon.SetNextStateToMain();
                        yield return new WaitForSeconds(0.2f);
                        d.secondary = true;
                        weapon.SetNextState(new Rotation());
                        machine.SetNextStateToMain();
                        yield return new WaitForSeconds(0.1f);
                        machine.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit());
                        yield return Record("053-pest-retry-" + retry, 1.2f, false);
                    }
                }
                // Taken while d.secondary is still set. The second log comes 0.2 s after clearing
                // it, so it also counts damage that lands during the release.
                Log("COUNTER_ACTIVE053 " + test + " playerLoss=" + (playerHealth - b.healthComponent.health) + " enemyLoss=" + (enemyHealth - enemy.healthComponent.health));
                d.secondary = false;
                yield return new WaitForSeconds(0.2f);
                Log("COUNTER053 " + test + " playerLoss=" + (playerHealth - b.healthComponent.health) + " enemyLoss=" + (enemyHealth - enemy.healthComponent.health));
                Remove03(enemy);
            }
            Combat.traceDefense = false;
        }
        static IEnumerator Investigate() {
            // Diagnostics03 is switched on for the whole run and is never switched off before the
            // application quits.
            Diagnostics03.enabled = true;
            foreach (var name in new[] { "VagrantMaster", "MagmaWormMaster", "BellMaster", "ClayBruiserMaster", "BeetleGuardMaster" }) {
                var prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + name);
                // A failed load skips the spawn and logs MISSING, so the loop goes on with the
                // next name.
                if (!prefab) {
                    Log("MISSING " + name);
                    continue;
                }
                var body = Spawn(name, home + Vector3.forward * 6f, 100000f, true);
                yield return new WaitForSeconds(2f);
                Wake(body);
                yield return new WaitForSeconds(0.3f);
                // Positions are logged relative to home. The hurtbox count is 0 when the body has
                // no HurtBoxGroup.
                Log("BODY " + name + " core=" + (body.corePosition - home) + " foot=" + (body.footPosition - home) + " bounds=" + Position04.Bounds(body) + " hurtboxes=" + (body.hurtBoxGroup ? body.hurtBoxGroup.hurtBoxes.Length : 0));
                if (body.hurtBoxGroup) {
                    foreach (var box in body.hurtBoxGroup.hurtBoxes) {
                        if (!box) continue;
                        var collider = box.GetComponent<Collider>();
                        // hp is true when the hurtbox reports this body's own health component.
                        // Without a collider, enabled is false and bounds reads none.
                        Log("HB " + box.name + " active=" + box.gameObject.activeInHierarchy + " enabled=" + (collider && collider.enabled) + " layer=" + box.gameObject.layer + " pos=" + (box.transform.position - home) + " bounds=" + (collider ? collider.bounds.ToString() : "none") + " hp=" + (box.healthComponent == body.healthComponent));
                    }
                }
                if (name == "VagrantMaster") {
                    var bounds = Position04.Bounds(body);
                    // Stands b's foot 0.1 above the top centre of the bounds. SyncTransforms makes
                    // the following CanBegin, Reach and Approach queries see the new position at
                    // once.
                    SetFoot(b, new Vector3(bounds.center.x, bounds.max.y + 0.1f, bounds.center.z));
                    Physics.SyncTransforms();
                    Log("BASELINE VAGRANT_TOP activation=" + Combat.CanBegin(b, Combat.Targets(b, b.corePosition, false)) + " reach=" + Position04.Reach(b, body.healthComponent) + " approach=" + Combat.Approach(b, body.healthComponent, out var approachPoint));
                }
                foreach (var machine in body.GetComponents<EntityStateMachine>()) Log("STATE " + name + " " + machine.customName + " " + machine.state.GetType());
                Remove03(body);
                Reset();
                yield return new WaitForSeconds(0.3f);
            }
            // Case-insensitive substring match, so names containing Bell, Sunder or BeetleGuard in
            // any casing are listed.
            foreach (var projectile in ProjectileCatalog.projectilePrefabs.Where(x => x.name.IndexOf("Bell", StringComparison.OrdinalIgnoreCase) >= 0 || x.name.IndexOf("Sunder", StringComparison.OrdinalIgnoreCase) >= 0 || x.name.IndexOf("BeetleGuard", StringComparison.OrdinalIgnoreCase) >= 0)) Log("PROJECTILE " + projectile.name + " components=" + string.Join(",", projectile.GetComponents<Component>().Select(x => x.GetType().FullName)));
            foreach (var egg in BodyCatalog.allBodyPrefabs.Where(x => x.name.IndexOf("Egg", StringComparison.OrdinalIgnoreCase) >= 0)) Log("EGG " + egg.name + " components=" + string.Join(",", egg.GetComponents<Component>().Select(x => x.GetType().FullName)) + " team=" + egg.GetComponent<TeamComponent>().teamIndex);
            Log("INVESTIGATION_DONE");
            Application.Quit();
        }
        static IEnumerator Pre03() {
            // Both regen values are zeroed, and RecalculateStats applies them to the derived stats
            // used from here on.
            b.baseRegen = b.levelRegen = 0f;
            b.RecalculateStats();
            foreach (var clip in new[] { "Relaxed_Idle", "Combat_Idle", "Selection_Idle" }) {
                // reviewOverride is set on every pass and cleared only after all three clips.
                v.reviewOverride = true;
                v.Play(clip, 1f, 0f, true, 0f);
                yield return new WaitForSeconds(0.2f);
                // Casts down from 0.3 above the foot, up to 3 units, against the world layer.
                // footAboveSurface is the foot's y minus the hit's y.
                Physics.Raycast(b.footPosition + Vector3.up * 0.3f, Vector3.down, out var ground, 3f, LayerIndex.world.mask);
                Log("GROUND03 clip=" + clip + " soleRelativeFoot=" + SoleHeight() + " footAboveSurface=" + (b.footPosition.y - ground.point.y) + " modelToFoot=" + (v.transform.position - b.footPosition) + " parent=" + v.transform.parent.localPosition);
                yield return Record("BeforeGround-" + clip, 0.3f, true);
            }
            v.reviewOverride = false;
            foreach (var aimed in new[] { true, false }) {
                Reset();
                var first = Spawn("LemurianMaster", home + new Vector3(0f, 0f, 4f), 20f, true);
                var second = Spawn("LemurianMaster", home + new Vector3(0f, 0f, 8f), 10000f, true);
                var flyer = Spawn("WispMaster", home + new Vector3(3f, 5f, 9f), 10000f, true);
                yield return new WaitForSeconds(3f);
                Wake(first);
                Wake(second);
                Wake(flyer);
                yield return new WaitForSeconds(0.2f);
                // The enemies sit on the +z side of home, so aimed=true faces Vector3.forward
                // toward them and false faces Vector3.back away from them.
                d.aim = aimed ? Vector3.forward : Vector3.back;
                phase = "before-crowd-aimed=" + aimed;
                // The target snapshot is logged before SixtyFourPalms starts, so it can be
                // compared with the recorded outcome.
                var targets = Combat.Targets(b, b.corePosition, true);
                Log(phase + " snapshot=" + targets.Count + " names=" + string.Join(",", targets.Select(x => x.body.name)));
                weapon.SetNextState(new SixtyFourPalms());
                yield return Record("Before64Palms-" + aimed, 6f, false);
                Log(phase + " secondHP=" + second.healthComponent.health + " flyerHP=" + flyer.healthComponent.health);
                foreach (var body in new[] { first, second, flyer }) {
                    // The master and the body are destroyed separately. Unity's object check skips
                    // either one if it is already gone.
                    if (body && body.master) UnityEngine.Object.Destroy(body.master.gameObject);
                    if (body) UnityEngine.Object.Destroy(body.gameObject);
                }
            }
            Log("PRE03_DONE");
            // d is destroyed only after both crowd passes have been recorded and logged.
            UnityEngine.Object.Destroy(d);
            Application.Quit();
        }
    }
}
