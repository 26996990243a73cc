/*
 * Scripted test coroutines for the Neji fighter. Each one repeatedly clears the scene with Reset,
 * spawns and wakes an enemy, sets input flags on d or queues a state on the weapon state machine,
 * and waits through Record or plain delays before logging numbers such as health changes. Final04,
 * Finish02, Finish03 and ImprovementPreview each end by quitting the application, so only one of
 * them can finish a run. Selection02 is the only one that returns without quitting. Audio capture
 * is started and stopped around a single recording so that each wav file covers one move.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using RoR2;

namespace YoungNeji;

public static partial class Playtest
{
    private static IEnumerator Final04()
    {
        Diagnostics03.enabled = true;
        // Each distance places a FlyingVermin that far ahead and 3 units up. For example, 6 gives
        // home + (0, 3, 6). Only distances above 10 get a MovingFixture04 component during the
        // spit.
        foreach (float distance in new[] { 6f, 14f, 14f })
        {
            Reset();
            var pest = Spawn("FlyingVerminMaster", home + new Vector3(0, 3, distance), 10000, true);
            yield return new WaitForSeconds(3);
            Wake(pest);
            phase = "final-return04-" + distance;
            float hp = b.healthComponent.health;
            float before = pest.healthComponent.health;
            // Rotation is queued before the spit so the move is already active when the projectile
            // is fired.
            d.secondary = true; weapon.SetNextState(new Rotation());
            var m = pest.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
            // The vermin's aim is pointed at b's core before Spit is queued, so the shot heads
            // straight at b.
            pest.inputBank.aimDirection = (b.corePosition - pest.inputBank.aimOrigin).normalized;
            m.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit());
            if (distance > 10f) pest.gameObject.AddComponent<MovingFixture04>();
            yield return Record("Rotation04-FinalReturn-" + distance, 1.6f);
            d.secondary = false; yield return new WaitForSeconds(.2f);
            // Both numbers are health before minus health after. A positive damage means the
            // vermin lost health, and a positive playerLoss means b did.
            Log(phase + " damage=" + (before - pest.healthComponent.health) + " playerLoss=" + (hp - b.healthComponent.health));
            Remove03(pest);
        }
        Reset();
        var boss = Spawn("BeetleQueenMaster", home + Vector3.forward * 11, 100000, true);
        yield return new WaitForSeconds(3);
        Wake(boss);
        // b is lifted 8 units and ForceUnground keeps the motor from snapping back to the floor.
        // Waiting one fixed update lets physics apply this before SixtyFourPalms starts in the
        // air.
        SetFoot(b, home + Vector3.up * 8);
        b.characterMotor.Motor.ForceUnground(.1f);
        yield return new WaitForFixedUpdate();
        phase = "final-boss04";
        // StartOutputCapture's result is logged so a failed capture shows up in the log, and the
        // wav spans exactly the 6 s recording.
        Log("AUDIO04 " + AkSoundEngine.StartOutputCapture(System.IO.Path.Combine(Root, "64Palms04-VoicedBoss.wav")));
        weapon.SetNextState(new SixtyFourPalms());
        yield return Record("64Palms04-VoicedBoss", 6f);
        AkSoundEngine.StopOutputCapture();
        Remove03(boss);
        Reset();
        var wisp = Spawn("WispMaster", home + new Vector3(0, 5, 5), 10000, true);
        yield return new WaitForSeconds(3);
        Wake(wisp);
        SetFoot(b, home + Vector3.up * 5);
        b.characterMotor.Motor.ForceUnground(.1f);
        yield return new WaitForFixedUpdate();
        weapon.SetNextState(new SixtyFourPalms());
        // About 0.6 s into the barrage, Substitution is queued over it. The log after 0.2 s then
        // shows the anti-gravity count, barrage and protection state left once the barrage is
        // cancelled.
        yield return new WaitForSeconds(.6f);
        weapon.SetNextState(new Substitution());
        yield return new WaitForSeconds(.2f);
        Log("SUB_CANCEL04 gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount + " barrage=" + b.GetComponent<NejiBody>().barrage + " protected=" + (Time.time < b.GetComponent<NejiBody>().protectionUntil));
        Remove03(wisp);
        Log("FINAL04_DONE");
        UnityEngine.Object.Destroy(d);
        // d is destroyed before quitting, which ends the scripted input for good.
        Application.Quit();
    }

    private static IEnumerator Selection02()
    {
        // Every local player's loadout is copied into a fresh Loadout, edited, and pushed back
        // with SetLoadout for each skin.
        foreach (var user in UnityEngine.Object.FindObjectsOfType<NetworkUser>().Where(x => x.isLocalPlayer))
        {
            var load = new Loadout();
            user.networkLoadout.CopyLoadout(load);
            foreach (uint skin in new uint[] { 0, 1 })
            {
                load.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex("HenryYoungNejiBody"), skin);
                user.networkLoadout.SetLoadout(load);
                // After a 0.8 s settle, four screenshots are taken 0.6 s apart per skin. For
                // example, skin 1 writes SelectionVoice1-0.png through SelectionVoice1-3.png.
                yield return new WaitForSeconds(.8f);
                for (int frame = 0; frame < 4; frame++)
                {
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(Root, "SelectionVoice" + skin + "-" + frame + ".png"));
                    yield return new WaitForSeconds(.6f);
                }
                // Skin 0 logs the English title string and skin 1 the Japanese one.
                Log("selection-skin=" + skin + " title=" + Language.GetString(skin == 0 ? "NEJI_VOICELOADOUT_EN_NAME" : "NEJI_VOICELOADOUT_JP_NAME"));
            }
            // The body's skin is set back to index 0 before leaving, so later tests start from the
            // default skin.
            load.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex("HenryYoungNejiBody"), 0);
            user.networkLoadout.SetLoadout(load);
        }
    }

    private static IEnumerator Finish02()
    {
        // Regeneration is zeroed, and RecalculateStats applies it, so the health losses logged
        // later are not hidden by healing.
        b.levelRegen = b.baseRegen = 0;
        b.RecalculateStats();
        Combat.traceDefense = true;
        foreach (uint skin in new uint[] { 0, 1 })
        {
            b.skinIndex = skin;
            b.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin((int)skin);
            yield return new WaitForSeconds(.25f);
            yield return Record("Face-Eyes-" + skin, .4f);
        }
        foreach (string species in new[] { "WispMaster", "GolemMaster" })
        {
            Reset();
            // The Wisp is raised 2 units and the Golem sits on the ground, both 8 units ahead.
            var enemy = Spawn(species, home + new Vector3(0, species == "WispMaster" ? 2 : 0, 8), 10000, true);
            yield return new WaitForSeconds(3);
            Wake(enemy);
            yield return new WaitForSeconds(.2f);
            // If the enemy has no state machine named Weapon, it falls back to the first state
            // machine.
            EntityStateMachine ew = enemy.GetComponents<EntityStateMachine>().FirstOrDefault(x => x.customName == "Weapon") ?? enemy.GetComponents<EntityStateMachine>().First();
            phase = "confirmed-" + species;
            float hp = b.healthComponent.health; float ehp = enemy.healthComponent.health;
            d.secondary = true; weapon.SetNextState(new Rotation());
            yield return new WaitForSeconds(.04f);
            for (int i = 0; i < 3; i++)
            {
                // The aim is recomputed on every shot because b may have moved since the last one.
                var dir = (b.corePosition - enemy.inputBank.aimOrigin).normalized;
                enemy.inputBank.aimDirection = dir;
                if (species == "GolemMaster")
                    ew.SetNextState(new EntityStates.GolemMonster.FireLaser { laserDirection = dir });
                else
                    ew.SetNextState(new EntityStates.Wisp1Monster.FireEmbers());
                yield return Record("Confirmed-" + species + "-" + i, .5f);
                // The enemy's weapon is returned to its main state so the next shot can be queued.
                ew.SetNextStateToMain();
            }
            Log(phase + " playerLoss=" + (hp - b.healthComponent.health) + " retaliation=" + (ehp - enemy.healthComponent.health));
            d.secondary = false; yield return new WaitForSeconds(.1f);
            Log("protection-after-release=" + b.GetComponent<NejiBody>().rotating);
            UnityEngine.Object.Destroy(enemy.master.gameObject);
            UnityEngine.Object.Destroy(enemy.gameObject);
        }
        Reset();
        // The cube is put on the world layer so b collides with it as terrain. Its scale is 6 ×
        // 0.2 × 15 and it is tilted −10° about X.
        var slope = GameObject.CreatePrimitive(PrimitiveType.Cube);
        slope.layer = RoR2.LayerIndex.world.intVal;
        slope.transform.position = home + new Vector3(0, 1, 8);
        slope.transform.localScale = new Vector3(6, .2f, 15);
        slope.transform.rotation = Quaternion.Euler(-10, 0, 0);
        // SyncTransforms makes physics see the new cube before b is placed at (0, 0.65, 3) in
        // front of it.
        Physics.SyncTransforms();
        SetFoot(b, home + new Vector3(0, .65f, 3));
        yield return new WaitForSeconds(.3f);
        phase = "sub24-slope";
        d.move = Vector3.forward;
        weapon.SetNextState(new Substitution());
        yield return Record("Substitution-Slope", .5f, true);
        // The foot offset from home shows where Substitution put b on the slope.
        Log("slope destination=" + (b.footPosition - home));
        UnityEngine.Object.Destroy(slope);
        Reset();
        var target = Spawn("LemurianMaster", home + Vector3.forward * 5, 10000, true);
        yield return new WaitForSeconds(3);
        Wake(target);
        yield return new WaitForSeconds(.2f);
        phase = "death-cleanup02";
        weapon.SetNextState(new SixtyFourPalms());
        yield return new WaitForSeconds(.6f);
        // Health is set to zero 0.6 s into SixtyFourPalms. After 0.3 s the NejiBody fields are
        // logged to see what state is left after death.
        b.healthComponent.health = 0;
        yield return new WaitForSeconds(.3f);
        Log("death-clear barrage=" + b.GetComponent<NejiBody>().barrage + " rotating=" + b.GetComponent<NejiBody>().rotating + " protectedUntil=" + b.GetComponent<NejiBody>().protectionUntil);
        Log("FINISH02_DONE");
        UnityEngine.Object.Destroy(d);
        Application.Quit();
    }

    private static IEnumerator Finish03()
    {
        Diagnostics03.enabled = true;
        Combat.traceDefense = true;
        b.levelRegen = b.baseRegen = 0;
        b.RecalculateStats();
        // The handler counts only palms- hits dealt by b. The counters are reset at the start of
        // each staged mode below.
        Combat.OnDamage += (kind, owner, h, amount) => { if (owner == b && kind.StartsWith("palms-")) { hits03++; damage03 += amount; } };
        TeamManager.instance.SetTeamLevel(TeamIndex.Monster, 15);
        var golem = Spawn("GolemMaster", home + new Vector3(0, 0, 8), 0, true);
        yield return new WaitForSeconds(3); Wake(golem);
        // Armor and regeneration are set, then stats are recalculated and health is refilled, so
        // the before value is full health under the new stats.
        golem.baseArmor = 20; golem.levelRegen = golem.baseRegen = 0; golem.RecalculateStats(); golem.healthComponent.health = golem.maxHealth;
        yield return new WaitForSeconds(.2f);
        phase = "final-golem15";
        var ew = golem.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
        d.secondary = true; weapon.SetNextState(new Rotation()); yield return new WaitForSeconds(.1f);
        float before = golem.healthComponent.health; float hp = b.healthComponent.health;
        Log("final-golem15 before=" + before + " armor=" + golem.armor + " level=" + golem.level);
        // The loop fires up to three lasers and stops early once the golem's health falls below
        // its starting value.
        for (int shot = 0; shot < 3 && golem.healthComponent.health >= before; shot++)
        {
            var dir = (b.corePosition - golem.inputBank.aimOrigin).normalized;
            golem.inputBank.aimDirection = dir; Log("laser-attempt=" + shot + " origin=" + golem.inputBank.aimOrigin + " destination=" + b.corePosition);
            ew.SetNextState(new EntityStates.GolemMonster.FireLaser { laserDirection = dir });
            yield return Record("Final03-Golem15-" + shot, .65f);
            ew.SetNextStateToMain();
        }
        Log("final-golem15 after=" + golem.healthComponent.health + " removed=" + (before - golem.healthComponent.health) + " playerLoss=" + (hp - b.healthComponent.health));
        d.secondary = false; yield return new WaitForSeconds(.1f); Remove03(golem);
        TeamManager.instance.SetTeamLevel(TeamIndex.Monster, 1);
        foreach (string mode in new[] { "English", "Japanese" })
        {
            // Japanese sets skinIndex 1 and English sets 0. Attack speed is reset to 1 and the
            // NejiBody points are cleared, so both modes start alike.
            Reset(); b.skinIndex = (uint)(mode == "Japanese" ? 1 : 0); b.baseAttackSpeed = 1; b.RecalculateStats(); b.GetComponent<NejiBody>().points.Clear();
            var target = Spawn("LemurianMaster", home + Vector3.forward * 5, 10000, true);
            yield return new WaitForSeconds(3); Wake(target); yield return new WaitForSeconds(.3f);
            phase = "final-staged-" + mode; hits03 = 0; damage03 = 0;
            Log("audio capture=" + AkSoundEngine.StartOutputCapture(System.IO.Path.Combine(Root, "Final03-" + mode + ".wav")));
            weapon.SetNextState(new SixtyFourPalms());
            yield return Record("Final64Palms03-" + mode, 5.9f);
            AkSoundEngine.StopOutputCapture();
            Log(phase + " hits=" + hits03 + " damage=" + damage03 + " protected=" + b.GetComponent<NejiBody>().barrage);
            Remove03(target);
        }
        Reset(); yield return new WaitForSeconds(.2f);
        phase = "root-only-primary";
        // The Lemurian is spawned 1.8 units ahead, close enough for primary attacks to land.
        var root = Spawn("LemurianMaster", home + Vector3.forward * 1.8f, 10000, true); yield return new WaitForSeconds(3); Wake(root); yield return new WaitForSeconds(.2f);
        d.attack = true; d.stopAt = 4; yield return Record("Ground03-Primary", 2.2f, true); d.attack = false;
        Remove03(root);
        // SoleHeight is logged while the Combat_Idle pose plays under reviewOverride.
        Reset(); v.reviewOverride = true; v.Play("Combat_Idle"); yield return Record("Ground03-Idle-Final", 1.0f, true); Log("finalCombatSole=" + SoleHeight()); v.reviewOverride = false;
        d.move = Vector3.forward; yield return Record("Ground03-Walk-Final", 2.6f, true);
        d.sprint = true; yield return Record("Ground03-Sprint-Final", 1.5f, true);
        Reset(); yield return new WaitForSeconds(.3f);
        d.jump = true; yield return new WaitForSeconds(.1f); d.jump = false;
        yield return Record("Ground03-Land-Final", 1.8f, true);
        // This ramp is 8 units wide and set 10 units ahead. b is placed on it and allowed 0.5 s to
        // settle before recording.
        var ramp = GameObject.CreatePrimitive(PrimitiveType.Cube); ramp.layer = RoR2.LayerIndex.world.intVal; ramp.transform.position = home + new Vector3(0, 1, 10); ramp.transform.localScale = new Vector3(8, .2f, 15); ramp.transform.rotation = Quaternion.Euler(-10, 0, 0);
        SetFoot(b, home + new Vector3(0, 1.5f, 10)); yield return new WaitForSeconds(.5f); yield return Record("Ground03-Slope-Final", .6f, true); UnityEngine.Object.Destroy(ramp);
        // Health is refilled and b drops from 40 units up at a speed of 40 downward. The velocity
        // is set only after a fixed update so the unground takes effect first.
        Reset(); b.healthComponent.health = b.maxHealth; SetFoot(b, home + Vector3.up * 40); b.characterMotor.Motor.ForceUnground(.1f); yield return new WaitForFixedUpdate(); b.characterMotor.velocity = Vector3.down * 40;
        d.move = Vector3.forward; d.aim = Vector3.forward; weapon.SetNextState(new Substitution());
        // Health is sampled 0.2 s after Substitution starts. The logged difference after 3 s is
        // the landing damage that follows the move.
        yield return new WaitForSeconds(.2f); d.move = Vector3.zero; float old = b.healthComponent.health;
        yield return new WaitForSeconds(3);
        Log("NEW FALL AFTER SUB damage=" + (old - b.healthComponent.health));
        Log("FINISH03_DONE"); UnityEngine.Object.Destroy(d); Application.Quit();
    }

    private static IEnumerator ImprovementPreview()
    {
        Diagnostics03.enabled = true; phase = "improvement-preview";
        Log("PROFILE 0.6.0 isolated; actual normal camera; native input automation; no automatic session mute");
        AkSoundEngine.StartOutputCapture(System.IO.Path.Combine(Root, "Rotation-game-output.wav")); Log("AUDIO_START " + Time.realtimeSinceStartup);
        var target = Spawn("LemurianMaster", home + new Vector3(1, 0, 3.1f), 10000, true);
        yield return new WaitForSeconds(.5f); d.secondary = true; yield return new WaitForSeconds(.25f);
        // The static projectilePrefabs array is read by reflection with both public and non-public
        // flags. The first live prefab named Fireball is taken.
        var proj = ((GameObject[])typeof(ProjectileCatalog).GetField("projectilePrefabs", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(null))
            .FirstOrDefault(x => x && x.name == "Fireball");
        Log("PROJECTILE selected=" + (proj ? proj.name : "missing"));
        if (proj)
            RoR2.Projectile.ProjectileManager.instance.FireProjectile(proj, b.corePosition + Vector3.forward * 8, Quaternion.LookRotation(Vector3.back), target.gameObject, 10, 0, false);
        Log("ROTATION_CAPTURE_START " + Time.realtimeSinceStartup);
        yield return Record("Rotation-Gameplay", 2.4f);
        d.secondary = false; yield return Record("Rotation-Exit-Gameplay", .5f);
        AkSoundEngine.StopOutputCapture(); Log("AUDIO_END " + Time.realtimeSinceStartup);
        var op = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/DLC4/sadism/common/TargetDestructible.prefab");
        // Yielding on the handle waits until the addressable load has finished.
        yield return op;
        if (op.Result)
        {
            var lantern = op.Result;
            Log("LANTERN candidate=" + lantern.name);
            // Inactive children are included, and each component's type, object name and layer are
            // logged.
            foreach (var c in lantern.GetComponentsInChildren<Component>(true)) if (c) Log("LANTERN component=" + c.GetType().FullName + " object=" + c.gameObject.name + " layer=" + c.gameObject.layer);
        }
        else Log("LANTERN addressable missing");
        // A DONE file stamped with the UTC time in round-trip format is written just before
        // quitting, marking the end of the run.
        Log("PREVIEW_DONE"); System.IO.File.WriteAllText(System.IO.Path.Combine(Root, "DONE"), DateTime.UtcNow.ToString("O")); Application.Quit();
    }
}
