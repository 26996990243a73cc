/*
 * Runs one scripted coroutine that puts the character through a fixed series of combat and
 * movement checks. Each check writes its result as a log line labelled by the shared phase string.
 * Enemies come from Spawn at offsets from home and are activated with Wake after a pause. Between
 * segments, Reset is called and finished enemies are moved far aside with SetFoot, so they stay
 * out of later checks. Record captures a clip of the given length. The run ends with a screenshot
 * and quits the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace YoungNeji {
    public static partial class Playtest {
        static IEnumerator Advanced() {
            var bigFoe = Spawn("LemurianMaster", home + Vector3.forward * 1.8f, 10000f, true);
            yield return new WaitForSeconds(2f);
            Wake(bigFoe);
            yield return new WaitForSeconds(1f);
            // The primary attack is tested at two base attack speeds, 1 and 2, against the same
            // enemy returned to the same spot.
            var speeds = new float[] { 1f, 2f };
            for (var i = 0; i < speeds.Length; i++) {
                var speed = speeds[i];
                Reset();
                SetFoot(bigFoe, home + Vector3.forward * 1.8f);
                b.baseAttackSpeed = speed;
                // RecalculateStats comes right after the base speed change, so the new value
                // applies before the attack starts.
                b.RecalculateStats();
                yield return new WaitForSeconds(.3f);
                phase = "mature-primary-" + speed;
                var before = bigFoe.healthComponent.health;
                d.attack = true;
                // The clip length shrinks with speed: at 1 it is 2.1 + .2 = 2.3 s, at 2 it is 1.05
                // + .2 = 1.25 s.
                yield return Record("Final-Primary-" + speed, 2.1f / speed + .2f, false);
                d.attack = false;
                yield return new WaitForSeconds(.3f);
                // Logs the enemy's health lost over the clip plus the .3 s settle, taken as the
                // health before the attack minus the health now.
                Log(phase + " total=" + (before - bigFoe.healthComponent.health));
            }
            b.baseAttackSpeed = 1f;
            b.RecalculateStats();
            Reset();
            SetFoot(bigFoe, home + Vector3.forward * 4f);
            var bonusA = Spawn("LemurianMaster", home + new Vector3(4f, 0f, 7f), 10000f, true);
            var bonusB = Spawn("WispMaster", home + new Vector3(-3f, 4f, 6f), 10000f, true);
            yield return new WaitForSeconds(3f);
            Wake(bonusA);
            Wake(bonusB);
            yield return new WaitForSeconds(.3f);
            phase = "mature-redirect";
            // Lowers the first enemy to 8 health before the barrage, alongside the two extra
            // enemies. The snapshot logs how many targets Combat.Targets returns from b's core
            // position at that moment.
            bigFoe.healthComponent.health = 8f;
            Log("snapshot=" + Combat.Targets(b, b.corePosition, true).Count);
            weapon.SetNextState(new SixtyFourPalms());
            yield return Record("Final-64Palms-Crowd-Flyer", 3.1f, false);
            Log("redirect hp2=" + bonusA.healthComponent.health + " hp3=" + bonusB.healthComponent.health + " protection=" + b.GetComponent<NejiBody>().barrage);
            Reset();
            // Moves both extra enemies 40 and 45 units to the side, away from the boss placed 8
            // units ahead.
            SetFoot(bonusA, home + Vector3.right * 40f);
            SetFoot(bonusB, home + Vector3.right * 45f);
            var boss = Spawn("BeetleQueenMaster", home + Vector3.forward * 8f, 50000f, true);
            yield return new WaitForSeconds(4f);
            Wake(boss);
            yield return new WaitForSeconds(.3f);
            phase = "boss";
            var start = boss.healthComponent.health;
            Log("boss level=" + boss.level + " armor=" + boss.armor + " radius=" + boss.radius);
            weapon.SetNextState(new SixtyFourPalms());
            yield return Record("Final-64Palms-Boss", 3.1f, false);
            Log("boss loss=" + (start - boss.healthComponent.health));
            // The boss is moved off, and the wisp enemy is placed 4.7 units up and 8 ahead to act
            // as an airborne target.
            SetFoot(boss, home + Vector3.right * 50f);
            Reset();
            SetFoot(bonusB, home + new Vector3(0f, 4.7f, 8f));
            yield return new WaitForSeconds(.4f);
            phase = "flying-engagement";
            // An 8 ms jump pulse is followed by a forward move aimed slightly upward while
            // Substitution starts, bringing b close to the flyer.
            d.jump = true;
            yield return new WaitForSeconds(.08f);
            d.jump = false;
            yield return new WaitForSeconds(.12f);
            d.move = Vector3.forward;
            d.aim = new Vector3(0f, .25f, 1f).normalized;
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(.16f);
            d.move = Vector3.zero;
            // The aim direction is computed once, toward the flyer's core, and is then held for
            // the whole 2 s attack clip.
            d.aim = (bonusB.corePosition - b.corePosition).normalized;
            var flyingStart = bonusB.healthComponent.health;
            d.attack = true;
            yield return Record("Final-Flyer-Primary", 2f, false);
            d.attack = false;
            Log("flying-engagement damage=" + (flyingStart - bonusB.healthComponent.health));
            SetFoot(bonusB, home + Vector3.right * 45f);
            Reset();
            SetFoot(bonusA, home + Vector3.forward * 8f);
            yield return new WaitForSeconds(.4f);
            phase = "rotation-stream";
            // The secondary is held for .4 s before any fire, so incoming hits arrive while its
            // effect is already running.
            d.secondary = true;
            yield return new WaitForSeconds(.4f);
            var naturalStart = b.healthComponent.health;
            var supportStart = bonusA.healthComponent.health;
            // Fires 20 bullets of 10 damage, .02 s apart, for about .4 s in total. Each starts 6
            // units ahead and points back, and its 10-unit range reaches b. The log compares b's
            // health loss with the shooter's health loss.
            for (var i = 0; i < 20; i++) {
                new BulletAttack {
                    owner = bonusA.gameObject,
                    origin = b.corePosition + Vector3.forward * 6f,
                    aimVector = Vector3.back,
                    maxDistance = 10f,
                    damage = 10f,
                    procCoefficient = 0f,
                    radius = .2f,
                    smartCollision = true
                }.Fire();
                yield return new WaitForSeconds(.02f);
            }
            Log("bullet-stream incoming=" + (naturalStart - b.healthComponent.health) + " retaliation=" + (supportStart - bonusA.healthComponent.health));
            var projectile = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/LemurianFireball");
            // Falls back to a second projectile prefab name when the first fails to load.
            if (!projectile) projectile = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/Fireball");
            Log("projectile prefab=" + (projectile ? projectile.name : "missing"));
            if (projectile) {
                // Launches one projectile 5 units ahead, facing b, with the extra enemy as its
                // owner. After .1 s, every live projectile is logged with its layer, whether it
                // has a rigidbody, and its owner.
                ProjectileManager.instance.FireProjectile(projectile, b.corePosition + Vector3.forward * 5f, Quaternion.LookRotation(Vector3.back), bonusA.gameObject, 10f, 0f, false);
                yield return new WaitForSeconds(.1f);
                foreach (var candidate in UnityEngine.Object.FindObjectsOfType<ProjectileController>())
                    Log("projectile live=" + candidate.name + " layer=" + candidate.gameObject.layer + " rb=" + (bool)candidate.GetComponent<Rigidbody>() +
                        " owner=" + (candidate.owner ? candidate.owner.name : "null"));
            }
            yield return Record("Final-Rotation", 1.1f, false);
            d.secondary = false;
            yield return new WaitForSeconds(.3f);
            // The rotating flag, recharge stopwatch and stock are read .3 s after the secondary is
            // released.
            Log("rotation exit=" + b.GetComponent<NejiBody>().rotating +
                " cooldown=" + b.skillLocator.secondary.rechargeStopwatch + " stock=" + b.skillLocator.secondary.stock);
            Reset();
            phase = "blocked-ultimate";
            SetFoot(bonusA, home + Vector3.forward * 8f);
            // Builds a wall on the world layer, 10 wide, 5 tall and .3 thick, 3 units ahead
            // between b and the target 8 ahead. Physics.SyncTransforms makes it visible to physics
            // queries without waiting for the next physics step.
            var blocker = GameObject.CreatePrimitive(PrimitiveType.Cube);
            blocker.layer = LayerIndex.world.intVal;
            blocker.transform.position = home + new Vector3(0f, 2.5f, 3f);
            blocker.transform.localScale = new Vector3(10f, 5f, .3f);
            Physics.SyncTransforms();
            yield return new WaitForSeconds(.2f);
            Log("blocked eligible=" + Combat.Targets(b, b.corePosition, true).Count);
            UnityEngine.Object.Destroy(blocker);
            yield return new WaitForSeconds(.2f);
            Reset();
            phase = "stack-owner-expiry";
            var body = b.GetComponent<NejiBody>();
            // Starts from no marks and adds ten to one target, so the logged count shows where
            // stacking stops.
            body.points.Clear();
            for (var i = 0; i < 10; i++) body.AddPoint(bonusA.healthComponent);
            Log("stack cap=" + body.points[bonusA.healthComponent].count);
            // After 6.3 s with no new marks, the remaining number of marked targets is logged.
            yield return new WaitForSeconds(6.3f);
            Log("stack expired=" + body.points.Count);
            phase = "palms-cancel-death";
            // The barrage is interrupted by Substitution after .4 s. The cleanup check then needs
            // barrage and rotating both false and protectionUntil already passed.
            weapon.SetNextState(new SixtyFourPalms());
            yield return new WaitForSeconds(.4f);
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(.3f);
            Log("cancel clean=" + (!body.barrage && !body.rotating && Time.time >= body.protectionUntil));
            Reset();
            phase = "voice-check";
            Log("audio capture=" + AkSoundEngine.StartOutputCapture(Path.Combine(Root, "Voice-output.wav")));
            foreach (var skin in new uint[] { 0u, 1u }) {
                b.skinIndex = skin;
                NejiAudio.Send(b, 0);
                yield return new WaitForSeconds(4f);
                NejiAudio.Send(b, 1);
                yield return new WaitForSeconds(2f);
            }
            AkSoundEngine.StopOutputCapture();
            Reset();
            SetFoot(bonusA, home + Vector3.right * 40f);
            phase = "final-visual";
            d.move = Vector3.forward;
            yield return Record("Final-Run", 2.5f, true);
            // d.move is still forward from the run clip, so the sprint clip keeps moving.
            d.sprint = true;
            yield return Record("Final-Sprint", 2.5f, true);
            Reset();
            // Two jump pulses .3 s apart, the second while still airborne, exercise the extra
            // jump.
            d.jump = true;
            yield return new WaitForSeconds(.08f);
            d.jump = false;
            yield return new WaitForSeconds(.3f);
            d.jump = true;
            yield return new WaitForSeconds(.08f);
            d.jump = false;
            yield return Record("Final-ExtraJump", 2f, true);
            Reset();
            yield return new WaitForSeconds(.3f);
            ScreenCapture.CaptureScreenshot(Path.Combine(Root, "HUD.png"));
            Log("ADVANCED_DONE");
            // d is destroyed before Quit.
            UnityEngine.Object.Destroy(d);
            Application.Quit();
        }
    }
}
