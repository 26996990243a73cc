/*
 * Runs a scripted release check as one Unity coroutine, stepping through the character's features
 * one scenario at a time inside a running match. Each scenario calls Reset, spawns and wakes
 * enemies where needed, and queues an entity state on the weapon state machine. It then waits a
 * fixed time, logs health, stack or position differences under a phase label, and removes what it
 * spawned. The method reads and reassigns static fields declared elsewhere in the partial class,
 * so later steps depend on earlier ones leaving them consistent. It ends by quitting the
 * application.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace YoungNeji;

public static partial class Playtest
{
    private static IEnumerator ReleaseCheckRC()
    {
        Diagnostics03.enabled = true;
        // Both regeneration terms are zeroed and stats recalculated, so later health deltas show
        // damage only and not regeneration during the waits.
        b.levelRegen = 0f; b.baseRegen = 0f; b.RecalculateStats();
        Log("RC_NAMES survivor=" + Language.GetString("NEJI_NAME") + " primary=" + Language.GetString("NEJI_SKILL_0"));
        // Logs every loaded tuning value once, with the primary entries joined by commas, so the
        // output records which configuration produced the measurements below.
        Log("RC_LOADED primary=" + string.Join(",", Tuning.Primary.Select(x => x.Value)) + " stack=" + Tuning.StackBonus.Value + " cap=" + Tuning.StackCap.Value + " duration=" + Tuning.StackDuration.Value + " rotation=" + Tuning.RotationDamage.Value + " palms=" + Tuning.PalmsDamage.Value);

        // Skins 0 and 1 are applied in turn; each gets half a second to settle before two
        // captures, the second with the side flag set.
        uint[] eyeSkins = { 0, 1 };
        for (int eyeSkin = 0; eyeSkin < eyeSkins.Length; eyeSkin++)
        {
            b.skinIndex = eyeSkins[eyeSkin];
            b.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin((int)eyeSkins[eyeSkin]);
            yield return new WaitForSeconds(0.5f);
            Capture(Path.Combine(Root, "Eyes-" + eyeSkins[eyeSkin] + ".png"), false);
            Capture(Path.Combine(Root, "EyesSide-" + eyeSkins[eyeSkin] + ".png"), true);
            // Only skinned renderers whose name contains "eye_" are reported, with vertex count,
            // render queue and whether the CUTOUT keyword is on.
            foreach (var eye in v.GetComponentsInChildren<SkinnedMeshRenderer>().Where(x => x.name.Contains("eye_")))
            {
                Log("RC_EYE skin=" + eyeSkins[eyeSkin] + " mesh=" + eye.name + " vertices=" + eye.sharedMesh.vertexCount + " queue=" + eye.sharedMaterial.renderQueue + " clip=" + eye.sharedMaterial.IsKeywordEnabled("CUTOUT"));
            }
        }
        b.skinIndex = 0;
        b.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(0);
        Capture(Path.Combine(Root, "Model.png"), false);
        Reset();

        CharacterBody beetle = Spawn("BeetleMaster", home + Vector3.forward * 1.7f, 10000f, true);
        yield return new WaitForSeconds(3f);
        Wake(beetle);
        phase = "RC-primary"; d.attack = true; d.stopAt = 4;
        // Yielding the recording makes this coroutine wait out the full 2.2 seconds before the
        // attack flag is cleared.
        yield return Record("Primary-RC", 2.2f, false);
        d.attack = false;
        foreach (int count in new[] { 0, 8 })
        {
            Reset(); SetFoot(beetle, home + Vector3.forward * 2f);
            // Clearing points first makes each pass start from exactly count stacks, 0 and then 8.
            NejiBody neji = b.GetComponent<NejiBody>(); neji.points.Clear();
            for (int i = 0; i < count; i++) neji.AddPoint(beetle.GetComponent<HealthComponent>());
            // The expiry is read only when stacks were added; with count 0 the entry is not
            // touched and 0 is used.
            float before = count > 0 ? neji.points[beetle.GetComponent<HealthComponent>()].expires : 0f;
            phase = "RC-rotation-" + count; d.secondary = true; weapon.SetNextState(new Rotation());
            yield return new WaitForSeconds(0.28f); d.secondary = false;
            yield return new WaitForSeconds(0.1f);
            // ContainsKey guards the zero-stack pass, where Rotation may leave no entry;
            // expiryDelta is the new expiry minus the one read before the state ran.
            Log(phase + " points=" + (neji.points.ContainsKey(beetle.GetComponent<HealthComponent>()) ? neji.points[beetle.GetComponent<HealthComponent>()].count : 0) + " expiryDelta=" + (count > 0 ? neji.points[beetle.GetComponent<HealthComponent>()].expires - before : 0f));
        }
        Remove03(beetle);

        // Counter each enemy's attack during Rotation, with and without stacks.
        foreach (int incomingCount in new[] { 0, 8 })
        {
        // Because this sits inside the stack loop, there are six runs: each of three enemies,
        // first with 0 and then with 8 stacks on it.
        string[] enemies = { "WispMaster", "GolemMaster", "FlyingVerminMaster" };
        foreach (string enemy in enemies)
        {
            Reset(); CharacterBody target = Spawn(enemy, home + new Vector3(0, enemy == "GolemMaster" ? 0 : 3, 8), enemy == "WispMaster" ? 0 : 10000, true);
            yield return new WaitForSeconds(3f);
            Wake(target);
            // Any BaseAI on the master that has a public field of this name gets it set to false;
            // components without the field are skipped.
            foreach (var ai in target.master.GetComponents<RoR2.CharacterAI.BaseAI>()) { var f = ai.GetType().GetField("shouldMissFirstOffScreenShot"); if (f != null) f.SetValue(ai, false); }
            for (int i = 0; i < incomingCount; i++) b.GetComponent<NejiBody>().AddPoint(target.healthComponent);
            yield return new WaitForSeconds(0.15f);
            phase = "RC-counter-" + enemy + "-" + incomingCount;
            // Both health values are taken just before Rotation starts, so enemyLoss and incoming
            // are differences over this one counter window.
            float self = b.healthComponent.health, hp = target.healthComponent.health;
            d.secondary = true; weapon.SetNextState(new Rotation());
            yield return new WaitForSeconds(0.06f);
            // Uses the state machine named "Weapon" and falls back to the first one on the body.
            EntityStateMachine machine = target.GetComponents<EntityStateMachine>().FirstOrDefault(x => x.customName == "Weapon") ?? target.GetComponents<EntityStateMachine>().First();
            // The aim runs from the enemy's aim origin to this body's core, and the same vector
            // goes to the Golem laser, so that shot heads straight at the character.
            Vector3 aim = (b.corePosition - target.inputBank.aimOrigin).normalized;
            target.inputBank.aimDirection = aim;
            if (enemy == "GolemMaster") machine.SetNextState(new EntityStates.GolemMonster.FireLaser { laserDirection = aim });
            else if (enemy == "WispMaster") machine.SetNextState(new EntityStates.Wisp1Monster.FireEmbers());
            else machine.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit());
            // The attack was queued 0.06 s after Rotation, so it lands while Rotation is active;
            // this wait covers the hit before the flag is cleared.
            yield return new WaitForSeconds(1f);
            d.secondary = false; yield return new WaitForSeconds(0.1f);
            Log(phase + " enemyLoss=" + (hp - target.healthComponent.health) + " incoming=" + (self - b.healthComponent.health));
            Remove03(target);
        }
        }

        // Palms against an airborne target, with and without stacks.
        foreach (int count in new[] { 0, 8 })
        {
            Reset(); CharacterBody wisp = Spawn("WispMaster", home + new Vector3(0, 5, 5), 10000f, true);
            yield return new WaitForSeconds(3f);
            Wake(wisp);
            for (int i = 0; i < count; i++) b.GetComponent<NejiBody>().AddPoint(wisp.healthComponent);
            // The body is lifted five units and ForceUnground keeps the motor from re-grounding
            // for 0.1 s; one fixed update lets physics apply that before palms is queued.
            SetFoot(b, home + Vector3.up * 5f);
            b.characterMotor.Motor.ForceUnground(0.1f);
            yield return new WaitForFixedUpdate();
            phase = "RC-palms-" + count;
            float palmsHp = wisp.healthComponent.health;
            weapon.SetNextState(new SixtyFourPalms());
            // Only the eight-stack pass is recorded; the zero-stack pass waits the same six
            // seconds, so both measure the same span.
            if (count == 8) yield return Record("Airborne-64Palms-RC", 6f, false);
            else yield return new WaitForSeconds(6f);
            // The anti-gravity granter count shows whether palms released its hold by the end.
            Log(phase + " total=" + (palmsHp - wisp.healthComponent.health) + " remainingStacks=" + b.GetComponent<NejiBody>().points.Count + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount);
            Remove03(wisp);
        }

        Reset();
        phase = "RC-rotation-visual"; d.secondary = true; weapon.SetNextState(new Rotation());
        yield return Record("Rotation-Volume-RC", 2.6f, false);
        ScreenCapture.CaptureScreenshot(Path.Combine(Root, "Rotation-Gameplay.png"));
        d.secondary = false;
        yield return new WaitForSeconds(0.5f);
        float idleStart = Time.realtimeSinceStartup; int idleFrames = 0;
        // Counts frames over about 1.2 s of real time; for example, 72 frames over 1.2 s logs 60.
        while (Time.realtimeSinceStartup - idleStart < 1.2f) { yield return null; idleFrames++; }
        Log("RC_PERF idle=" + (idleFrames / (Time.realtimeSinceStartup - idleStart)));
        d.secondary = true; weapon.SetNextState(new Rotation());
        float rotationStart = Time.realtimeSinceStartup; idleFrames = 0; float worst = 0f;
        while (Time.realtimeSinceStartup - rotationStart < 2f) { yield return null; idleFrames++; worst = Mathf.Max(worst, Time.unscaledDeltaTime); }
        Log("RC_PERF rotation=" + (idleFrames / (Time.realtimeSinceStartup - rotationStart)) + " longest=" + worst);
        d.secondary = false; yield return new WaitForSeconds(0.2f);

        // Crowd of marked enemies for the Byakugan view.
        Reset();
        string[] crowdMasters = { "GolemMaster", "WispMaster", "BeetleMaster", "LemurianMaster" };
        List<CharacterBody> crowd = new List<CharacterBody>();
        for (int i = 0; i < 12; i++)
            crowd.Add(Spawn(crowdMasters[i % 4], home + new Vector3((i % 4 - 1.5f) * 3f, i % 4 == 1 ? 4 : 0, 6 + i / 4 * 5), 10000f, true));
        yield return new WaitForSeconds(3f);
        foreach (CharacterBody member in crowd) Wake(member);
        for (int i = 0; i < 8; i++) b.GetComponent<NejiBody>().AddPoint(crowd[0].healthComponent);
        yield return new WaitForSeconds(0.6f);
        ScreenCapture.CaptureScreenshot(Path.Combine(Root, "Byakugan-Crowd-Gameplay.png"));
        yield return new WaitForSeconds(0.2f);
        foreach (CharacterBody member in crowd) Remove03(member);

        // Substitution travel against a wall, then aimed upward.
        Reset();
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The cube is placed on the world layer 6 units ahead, and SyncTransforms pushes its
        // transform to physics at once, before Substitution moves.
        wall.layer = LayerIndex.world.intVal; wall.transform.position = home + new Vector3(0, 2, 6); wall.transform.localScale = new Vector3(8, 6, .4f); Physics.SyncTransforms();
        phase = "RC-sub-wall"; d.move = Vector3.forward; weapon.SetNextState(new Substitution());
        // wallTravel is the straight distance from home to the feet after a quarter second.
        yield return new WaitForSeconds(.25f); Log("RC_SUB wallTravel=" + Vector3.Distance(home, b.footPosition)); Object.Destroy(wall);
        // The second run tilts the aim half a unit up per unit forward and logs the full offset
        // vector instead of a distance.
        Reset(); d.move = Vector3.forward; d.aim = new Vector3(0, .5f, 1).normalized; weapon.SetNextState(new Substitution());
        yield return new WaitForSeconds(.25f); Log("RC_SUB up=" + (b.footPosition - home));
        Reset();

        Log("RC_COLLISION debris-player=" + Physics.GetIgnoreLayerCollision(LayerIndex.debris.intVal, LayerIndex.playerBody.intVal)
            + " debris-enemy=" + Physics.GetIgnoreLayerCollision(LayerIndex.debris.intVal, LayerIndex.enemyBody.intVal)
            + " debris-world=" + Physics.GetIgnoreLayerCollision(LayerIndex.debris.intVal, LayerIndex.world.intVal));

        // Death lifecycle: ground hit, airborne palms, and during rotation.
        CharacterMaster master = b.master;
        master.preventGameOver = true;
        // Mode 0 is a ground hit, mode 1 a death during airborne palms, and mode 2 a death during
        // Rotation.
        for (int mode = 0; mode < 3; mode++)
        {
            // With health at 10, the 1000-damage hit below is lethal.
            Reset(); b.healthComponent.health = 10f;
            CharacterBody killer = Spawn("BeetleMaster", home + Vector3.forward * 8f, 10000f, true);
            yield return new WaitForSeconds(3f); Wake(killer);
            if (mode == 1) { SetFoot(b, home + Vector3.up * 5f); b.characterMotor.Motor.ForceUnground(0.1f); weapon.SetNextState(new SixtyFourPalms()); }
            else if (mode == 2) { d.secondary = true; weapon.SetNextState(new Rotation()); }
            yield return new WaitForSeconds(0.4f); NejiBody neji = b.GetComponent<NejiBody>(); phase = "RC-death-" + mode;
            if (mode == 1)
            {
                // Mode 1 dies through Suicide rather than a DamageInfo, so its impulse is set on
                // NejiBody first; modes 0 and 2 pass an x force of 90 or 900 instead.
                neji.deathImpulse = new Vector3(180f, 90f, 0f);
                b.healthComponent.Suicide(null);
            }
            else b.healthComponent.TakeDamage(new DamageInfo { damage = 1000f, attacker = killer.gameObject, force = new Vector3(mode == 0 ? 90 : 900, 120, 0), position = b.corePosition, procCoefficient = 0f });
            // The first ragdoll piece is sampled 0.2 s after death, and comparing it after the
            // three-second recording gives how far the corpse moved; with no corpse, false and 0
            // are logged.
            yield return new WaitForSeconds(0.2f); RagdollRC rc = neji.corpse; Vector3 first = rc ? rc.pieces[0].position : Vector3.zero;
            yield return Record("Ragdoll-RC-" + mode, 3f, false);
            Log("RC_DEATH mode=" + mode + " corpse=" + (bool)rc + " distance=" + (rc ? Vector3.Distance(first, rc.pieces[0].position) : 0f) + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount + " barrage=" + neji.barrage + " rotation=" + neji.rotating + " protection=" + neji.protectionUntil);
            Remove03(killer);
            // Only modes 0 and 1 respawn; after the last death the body is left as it is.
            if (mode < 2)
            {
                // Reflection picks the Respawn overload that has three parameters with a Vector3
                // first, placing the master back at home.
                typeof(CharacterMaster).GetMethods().First(m => m.Name == "Respawn" && m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(Vector3)).Invoke(master, new object[] { home, Quaternion.identity, false });
                yield return new WaitForSeconds(2f);
                // Respawning yields a new body, so every cached reference is rebound to it, a
                // fresh Probe is added, and health is raised and refilled before the next mode.
                b = master.GetBody();
                v = b.modelLocator.modelTransform.GetComponentInChildren<Visual>();
                d = b.gameObject.AddComponent<Probe>();
                d.body = b;
                weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
                b.baseMaxHealth = 100000f; b.baseRegen = 0f; b.RecalculateStats();
                b.healthComponent.health = b.maxHealth;
            }
        }
        // After thirteen seconds, the count shows how many RagdollRC objects outlive that span.
        yield return new WaitForSeconds(13f);
        Log("RC_CORPSES afterLifetime=" + Object.FindObjectsOfType<RagdollRC>().Length);

        Log("RC_CHECK_DONE");
        Application.Quit();
    }
}
