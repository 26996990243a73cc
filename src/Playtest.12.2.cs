/*
 * A scripted playtest coroutine drives the survivor through skin checks, each skill, a crowd
 * scene, a wall test, performance sampling and three kinds of death, and writes each result as an
 * "RC_"-prefixed or phase-named log line, image or recording under Root. Steps run strictly in
 * sequence, and nearly every segment starts with Reset. Spawned enemies get three seconds before
 * Wake and are passed to Remove03 afterwards. The shared fields b, d, v, weapon and phase carry
 * state between segments, and the death section rebinds them after a respawn.
 */
using BepInEx;
using BepInEx.Configuration;
using KinematicCharacterController;
using R2API;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
namespace YoungNeji
{
    public static partial class Playtest
    {
        static IEnumerator Run()
        {
            Diagnostics03.enabled = true;
            // Zeroing regeneration keeps later health differences, such as the counter test's
            // "incoming", from being offset by healing during the wait.
            b.levelRegen = b.baseRegen = 0; b.RecalculateStats();
            Log("RC_NAMES survivor=" + Language.GetString("NEJI_NAME") + " primary=" + Language.GetString("NEJI_SKILL_0"));
            Log("RC_LOADED primary=" + string.Join(",", Tuning.Primary.Select(x => x.Value)) + " stack=" + Tuning.StackBonus.Value + " cap=" + Tuning.StackCap.Value + " duration=" + Tuning.StackDuration.Value + " rotation=" + Tuning.RotationDamage.Value + " palms=" + Tuning.PalmsDamage.Value);
            // For skins 0 and 1, the half-second wait after ApplySkin comes before the front and
            // side captures. Each eye mesh's vertex count, render queue and CUTOUT keyword state
            // is then logged per skin.
            foreach(uint skin in new uint[] { 0, 1 }) { b.skinIndex = skin; b.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin((int)skin); yield return new WaitForSeconds(.5f); Capture(Path.Combine(Root, "Eyes-" + skin + ".png")); Capture(Path.Combine(Root, "EyesSide-" + skin + ".png"), true); foreach(var w in v.GetComponentsInChildren<SkinnedMeshRenderer>().Where(x => x.name.Contains("eye_"))) Log("RC_EYE skin=" + skin + " mesh=" + w.name + " vertices=" + w.sharedMesh.vertexCount + " queue=" + w.sharedMaterial.renderQueue + " clip=" + w.sharedMaterial.IsKeywordEnabled("CUTOUT")); }
            b.skinIndex = 0; b.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(0); Capture(Path.Combine(Root, "Model.png")); Reset();
            var target = Spawn("BeetleMaster", home + Vector3.forward * 1.7f, 1e4f); yield return new WaitForSeconds(3); Wake(target);
            // The primary input stays held for the whole 2.2-second recording and is released only
            // afterwards.
            phase = "RC-primary"; d.attack = true; d.stopAt = 4; yield return Record("Primary-RC", 2.2f); d.attack = false;
            // Runs with 0 and then 8 preloaded points on the target. The expiry is read before
            // Rotation starts, so the logged expiryDelta shows how much Rotation pushed it back.
            // With 0 hits both the previous value and the delta are forced to 0. Rotation is held
            // for 0.28 s and checked 0.1 s after release.
            foreach(var hits in new int[] { 0, 8 }) { Reset(); SetFoot(target, home + Vector3.forward * 2); var body = b.GetComponent<NejiBody>(); body.points.Clear(); for(var i = 0; i < hits; i++) body.AddPoint(target.healthComponent); var previous = hits > 0 ? body.points[target.healthComponent].expires : 0; phase = "RC-rotation-" + hits; d.secondary = true;weapon.SetNextState(new Rotation()); yield return new WaitForSeconds(.28f); d.secondary = false; yield return new WaitForSeconds(.1f); Log(phase + " points=" + (body.points.ContainsKey(target.healthComponent) ? body.points[target.healthComponent].count : 0) + " expiryDelta=" + (hits > 0 ? body.points[target.healthComponent].expires - previous : 0)); }
            Remove03(target);
            // For each point count, each of three enemy kinds is forced to attack during Rotation.
            // Reflection sets shouldMissFirstOffScreenShot to false on every BaseAI that has it;
            // GetField(string) finds only public fields. 0.06 s into Rotation the enemy's "Weapon"
            // state machine, or its first one, is pushed into an attack aimed at the player's
            // core. enemyLoss and incoming are health differences over that window.
            foreach(var counter in new int[] { 0, 8 }) foreach(var kind in new string[] { "WispMaster", "GolemMaster", "FlyingVerminMaster" }) { Reset(); var enemy = Spawn(kind, home + new Vector3(0, kind == "GolemMaster" ? 0 : 3, 8), kind == "WispMaster" ? 0 : 1e4f); yield return new WaitForSeconds(3); Wake(enemy); foreach(var ai in enemy.master.GetComponents<RoR2.CharacterAI.BaseAI>()) { var field = ai.GetType().GetField("shouldMissFirstOffScreenShot"); if(field != null) field.SetValue(ai, false); } for(var i = 0; i < counter; i++) b.GetComponent<NejiBody>().AddPoint(enemy.healthComponent); yield return new WaitForSeconds(.15f); phase = "RC-counter-" + kind + "-" + counter; var before = b.healthComponent.health; var enemyBefore = enemy.healthComponent.health; d.secondary = true; weapon.SetNextState(new Rotation()); yield return new WaitForSeconds(.06f); var ai2 = enemy.GetComponents<EntityStateMachine>().FirstOrDefault(x => x.customName == "Weapon") ?? enemy.GetComponents<EntityStateMachine>().First(); var aim = (b.corePosition - enemy.inputBank.aimOrigin).normalized; enemy.inputBank.aimDirection = aim; if(kind == "GolemMaster") ai2.SetNextState(new EntityStates.GolemMonster.FireLaser { laserDirection = aim }); else if(kind == "WispMaster") ai2.SetNextState(new EntityStates.Wisp1Monster.FireEmbers()); else ai2.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit()); yield return new WaitForSeconds(1); d.secondary = false; yield return new WaitForSeconds(.1f); Log(phase + " enemyLoss=" + (enemyBefore - enemy.healthComponent.health) + " incoming=" + (before - b.healthComponent.health)); Remove03(enemy); }
            // The player is lifted 5 units, force-ungrounded, and given one FixedUpdate so the
            // motor registers as airborne before SixtyFourPalms begins. Only the 8-stack run is
            // recorded. Both runs log damage dealt, the remaining points count and the
            // anti-gravity granter count after 6 s.
            foreach(var stacks in new int[] { 0, 8 }) { Reset(); target = Spawn("WispMaster", home + new Vector3(0, 5, 5), 1e4f); yield return new WaitForSeconds(3); Wake(target); for(var i = 0; i < stacks; i++) b.GetComponent<NejiBody>().AddPoint(target.healthComponent); SetFoot(b, home + Vector3.up * 5); b.characterMotor.Motor.ForceUnground(.1f); yield return new WaitForFixedUpdate(); phase = "RC-palms-" + stacks; var before = target.healthComponent.health; weapon.SetNextState(new SixtyFourPalms()); if(stacks == 8) yield return Record("Airborne-64Palms-RC", 6); else yield return new WaitForSeconds(6); Log(phase + " total=" + (before - target.healthComponent.health) + " remainingStacks=" + b.GetComponent<NejiBody>().points.Count + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount); Remove03(target); }
            // The screenshot is taken while Rotation is still held, just after the recording ends.
            Reset(); phase = "RC-rotation-visual"; d.secondary = true; weapon.SetNextState(new Rotation()); yield return Record("Rotation-Volume-RC", 2.6f); ScreenCapture.CaptureScreenshot(Path.Combine(Root, "Rotation-Gameplay.png")); d.secondary = false; yield return new WaitForSeconds(.5f);
            // Frame rate is frames over real elapsed time, so timeScale does not affect it. For
            // example, 72 frames in 1.2 s logs 60.
            var start = Time.realtimeSinceStartup; var frames = 0; while(Time.realtimeSinceStartup - start < 1.2f) { yield return null; frames++; } Log("RC_PERF idle=" + frames / (Time.realtimeSinceStartup - start));
            // The same measurement runs while Rotation is held, and the largest unscaledDeltaTime
            // is kept as the worst single frame.
            d.secondary = true; weapon.SetNextState(new Rotation()); start = Time.realtimeSinceStartup; frames = 0; var longest = 0f; while(Time.realtimeSinceStartup - start < 2) { yield return null; frames++; longest = Mathf.Max(longest, Time.unscaledDeltaTime); }
            Log("RC_PERF rotation=" + frames / (Time.realtimeSinceStartup - start) + " longest=" + longest); d.secondary = false; yield return new WaitForSeconds(.2f);
            // Twelve enemies cycle four kinds by i % 4. X offsets are (i % 4 - 1.5) * 3, giving
            // -4.5, -1.5, 1.5 and 4.5. Wisps (i % 4 == 1) are raised 4 units. Integer division i /
            // 4 puts the rows at z 6, 11 and 16. All 8 points go on the first body only.
            Reset(); var bodies = new List<CharacterBody>(); for(var i = 0; i < 12; i++) bodies.Add(Spawn(new string[] { "GolemMaster", "WispMaster", "BeetleMaster", "LemurianMaster" }[i % 4], home + new Vector3((i % 4 - 1.5f) * 3, i % 4 == 1 ? 4 : 0, 6 + i / 4 * 5), 1e4f)); yield return new WaitForSeconds(3); foreach(var item in bodies) Wake(item); for(var i = 0; i < 8; i++) b.GetComponent<NejiBody>().AddPoint(bodies[0].healthComponent); yield return new WaitForSeconds(.6f); ScreenCapture.CaptureScreenshot(Path.Combine(Root, "Byakugan-Crowd-Gameplay.png")); yield return new WaitForSeconds(.2f); foreach(var item in bodies) Remove03(item); Reset();
            // Physics.SyncTransforms makes the new cube collidable before Substitution starts in
            // the same frame. The first run logs the distance travelled toward the wall. The
            // second run, with an upward aim and no wall, logs the full displacement vector.
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube); wall.layer = LayerIndex.world.intVal; wall.transform.position = home + new Vector3(0, 2, 6); wall.transform.localScale = new Vector3(8, 6, .4f); Physics.SyncTransforms(); phase = "RC-sub-wall"; d.move = Vector3.forward; weapon.SetNextState(new Substitution()); yield return new WaitForSeconds(.25f); Log("RC_SUB wallTravel=" + Vector3.Distance(home, b.footPosition)); UnityEngine.Object.Destroy(wall); Reset(); d.move = Vector3.forward; d.aim = new Vector3(0, .5f, 1).normalized; weapon.SetNextState(new Substitution()); yield return new WaitForSeconds(.25f); Log("RC_SUB up=" + (b.footPosition - home));
            // Logs whether physics ignores collisions between the debris layer and the player,
            // enemy and world layers.
            Reset(); Log("RC_COLLISION debris-player=" + Physics.GetIgnoreLayerCollision(LayerIndex.debris.intVal, LayerIndex.playerBody.intVal) + " debris-enemy=" + Physics.GetIgnoreLayerCollision(LayerIndex.debris.intVal, LayerIndex.enemyBody.intVal) + " debris-world=" + Physics.GetIgnoreLayerCollision(LayerIndex.debris.intVal, LayerIndex.world.intVal));
            // Keeps the run going through the deliberate deaths below.
            var master = b.master; master.preventGameOver = true;
            // Mode 0 dies idle on the ground, mode 1 airborne during SixtyFourPalms, and mode 2
            // during Rotation. Health is set to 10 first.
            for(var mode = 0; mode < 3; mode++) { Reset(); b.healthComponent.health = 10; var killer = Spawn("BeetleMaster", home + Vector3.forward * 8, 1e4f); yield return new WaitForSeconds(3); Wake(killer); if(mode == 1) { SetFoot(b, home + Vector3.up * 5); b.characterMotor.Motor.ForceUnground(.1f); weapon.SetNextState(new SixtyFourPalms()); } else if(mode == 2) { d.secondary = true; weapon.SetNextState(new Rotation()); } yield return new WaitForSeconds(.4f);
                // Mode 1 sets deathImpulse and then calls Suicide. The other modes take 1000
                // damage with a horizontal force of 90 (mode 0) or 900 (mode 2), an upward force
                // of 120, and procCoefficient 0.
                var body = b.GetComponent<NejiBody>(); phase = "RC-death-" + mode; if(mode == 1) { body.deathImpulse = new Vector3(180, 90); b.healthComponent.Suicide();} else b.healthComponent.TakeDamage(new DamageInfo{damage=1e3f,attacker=killer.gameObject,force=new Vector3(mode==0?90:900,120),position=b.corePosition,procCoefficient=0}); yield return new WaitForSeconds(.2f);
                // The first piece's position is sampled 0.2 s after death, so the logged distance
                // is how far it moved during the 3-second recording. (bool)corpse uses Unity's
                // object truthiness, so it is false for a missing or destroyed corpse.
                var corpse = body.corpse; var corpsePosition = corpse ? corpse.pieces[0].position : Vector3.zero; yield return Record("Ragdoll-RC-" + mode, 3);
                Log("RC_DEATH mode=" + mode + " corpse=" + (bool)corpse + " distance=" + (corpse ? Vector3.Distance(corpsePosition, corpse.pieces[0].position) : 0) + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount + " barrage=" + body.barrage + " rotation=" + body.rotating + " protection=" + body.protectionUntil);
                Remove03(killer);
                // Only modes 0 and 1 respawn. The Respawn overload is picked by reflection: three
                // parameters, the first a Vector3. After 2 s, b, v, d and weapon are rebound to
                // the new body because the old references belong to the dead one. Health and regen
                // are then set up again.
                if(mode < 2) { var respawn = typeof(CharacterMaster).GetMethods().First(m => m.Name == "Respawn" && m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(Vector3)); respawn.Invoke(master, new object[] { home, Quaternion.identity, false }); yield return new WaitForSeconds(2); b = master.GetBody(); v = b.modelLocator.modelTransform.GetComponentInChildren<Visual>(); d = b.gameObject.AddComponent<Probe>(); d.body = b; weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon"); b.baseMaxHealth = 1e5f; b.baseRegen = 0; b.RecalculateStats(); b.healthComponent.health = b.maxHealth; }
            }
            yield return new WaitForSeconds(13);
            // Counts the RagdollRC objects still in the scene 13 s after the last death.
            Log("RC_CORPSES afterLifetime=" + UnityEngine.Object.FindObjectsOfType<RagdollRC>().Length);
            Log("RC_CHECK_DONE");
            // Ends the player process; in the Unity editor Application.Quit is ignored.
            Application.Quit();
        }
    }
}
