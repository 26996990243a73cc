/*
 * Runs a scripted series of combat scenarios around a fixed home point, logs measurements and
 * saves evidence, then quits the application. PhaseAFixture reads an evidence folder and a section
 * list, removes vehicle seats, attaches a Probe to b, then runs each selected section in turn;
 * each section clears and resets the scene, sets Probe fields on a schedule and records the result
 * through ShootA or WindowA. The fields home, fwA, rtA, b, d, v and weapon are shared by every
 * section and are rebound after a stage change. Physical04 is a separate pass that tests rotation
 * against a spitting flyer and then samples frame rates, writing rows to results.txt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using EntityStates.Neji;
using R2API.Networking;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace YoungNeji
{
    public static partial class Playtest
    {
        // ===================================================================
        // Pass01A field mode.  This fixture supplies its own witness while it
        // runs.
        // ===================================================================
        static IEnumerator PhaseAFixture()
        {
            // The trimmed contents of the RUN_NEJI_PASS01A file name the evidence directory; every
            // later log and image goes under it.
            evA = File.ReadAllText(Path.Combine(Visual.Assets, "RUN_NEJI_PASS01A")).Trim();
            Directory.CreateDirectory(evA);
            string sections = "PERF,ROT,PALMS,SUB,FIST,BYA";
            // An optional RUN_NEJI_SECTIONS file replaces the default list. For example, a file
            // holding "SUB,POSE" runs only the substitution and pose sections.
            string sf = Path.Combine(Visual.Assets, "RUN_NEJI_SECTIONS");
            if (File.Exists(sf)) sections = File.ReadAllText(sf).Trim();
            // Entries are not trimmed, so section names match exactly, including case and any
            // spaces; unknown names are simply never tested.
            var sec = new HashSet<string>(sections.Split(','));
            Diagnostics03.enabled = true;
            Combat.OnDamage = null;

            // No pod may be inadvertently used as the witness.
            foreach (var seat in UnityEngine.Object.FindObjectsOfType<VehicleSeat>())
            {
                // The whole root object of each seat is destroyed, and its offset from b's foot is
                // logged first.
                var po = seat.transform.root.gameObject;
                LogA("REMOVED pod " + po.name + " at " + (po.transform.position - b.footPosition).ToString("F1"));
                NetworkServer.Destroy(po);
            }
            // The half-second pause lets the destroyed seats go away before the home point and the
            // Probe are set up.
            yield return new WaitForSeconds(0.5f);

            home = b.footPosition;
            d = b.gameObject.AddComponent<Probe>();
            d.body = b;
            // First throws if b has no state machine named Weapon, which ends the fixture before
            // the try block begins.
            weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
            // Make the pass deterministic.
            b.baseCrit = 0; b.baseMaxHealth = 100000; b.RecalculateStats(); b.healthComponent.health = b.maxHealth;

            // The original cap and vsync are saved here so that each PERF block and the finally
            // block can restore them.
            int cap = Application.targetFrameRate;
            int vsync = QualitySettings.vSyncCount;
            LogA("START sections=" + sections + " screen=" + Screen.width + "x" + Screen.height
                + " mode=" + Screen.fullScreenMode + " targetFrameRate=" + cap + " vsync=" + vsync
                + " scene=" + RoR2.SceneInfo.instance.sceneDef.cachedName
                + " dll=" + typeof(Playtest).Assembly.Location);

            // Five ground heights are logged relative to home: at home itself and 6 m along each
            // world axis, not along the camera axes.
            var gd = new List<string>();
            foreach (var dv in new[] { Vector3.zero, Vector3.forward * 6, Vector3.back * 6, Vector3.left * 6, Vector3.right * 6 })
                gd.Add((GroundA(home + dv).y - home.y).ToString("F2"));
            LogA("GROUND dy fwd/back/left/right(6m)=" + string.Join(",", gd));

            // The finally block below restores the capture rate and frame cap on whatever path
            // leaves this block.
            try
            {
                CameraPitchA(15f);
                yield return new WaitForSeconds(0.6f);
                var rig = UnityEngine.Object.FindObjectOfType<CameraRigController>();
                // fwA is the camera's forward flattened onto the ground. rtA = Cross(up, fwA) is
                // its right-hand side; for fwA = (0,0,1) it gives (1,0,0).
                fwA = Vector3.ProjectOnPlane(rig.sceneCam.transform.forward, Vector3.up).normalized;
                rtA = Vector3.Cross(Vector3.up, fwA);
                d.aim = fwA;
                // pitchDeg is the negated arcsine of forward.y, so a camera looking down with
                // forward.y = -0.259 logs 15.0.
                LogA("CAMERA fov=" + rig.sceneCam.fieldOfView + " forward=" + rig.sceneCam.transform.forward.ToString("F3")
                    + " pitchDeg=" + (-Mathf.Asin(rig.sceneCam.transform.forward.y) * Mathf.Rad2Deg).ToString("F1")
                    + " offset=" + (rig.sceneCam.transform.position - b.corePosition).ToString("F2"));

                // ---- PERF sections at an uncapped frame rate.
                if (sec.Contains("PERFR"))
                {
                    // A target rate of -1 with vsync off removes the frame cap, so the measured
                    // rate is not clamped to the display.
                    Application.targetFrameRate = -1; QualitySettings.vSyncCount = 0;
                    ClearA(); ResetA(home); RingA(5, 3.2f, 180f);
                    yield return new WaitForSeconds(2.0f);
                    yield return WindowA("Idle", 2.0f, null);
                    // Before the second rotation window, d.secondary is lowered and the fixture
                    // waits 1.5 s, so the two rotation windows do not overlap.
                    ResetA(home); d.secondary = true;
                    yield return WindowA("Rotation", 4.4f, () => NA.rotating);
                    d.secondary = false; yield return new WaitForSeconds(1.5f);
                    ResetA(home); d.secondary = true;
                    yield return WindowA("Rotation2", 4.4f, () => NA.rotating);
                    d.secondary = false; yield return new WaitForSeconds(1.0f);
                    Application.targetFrameRate = cap; QualitySettings.vSyncCount = vsync; yield return new WaitForSeconds(1.0f);
                }
                // PERFR and PERFP are opt-in variants that split the combined PERF run into a
                // rotation-only block and a palms-only block; each one restores the cap itself.
                if (sec.Contains("PERFP"))
                {
                    Application.targetFrameRate = -1; QualitySettings.vSyncCount = 0;
                    ClearA(); ResetA(home); CrowdA();
                    yield return new WaitForSeconds(2.0f);
                    ResetA(home);
                    yield return new WaitForSeconds(0.3f);
                    LogA("PALMS canExecute=" + b.skillLocator.special.skillDef.CanExecute(b.skillLocator.special));
                    // Only the first 0.5 s of d.special is held, while the window runs 7.5 s so
                    // that the whole barrage falls inside it.
                    d.special = true; AtA(0.5f, () => { d.special = false; });
                    yield return WindowA("Palms", 7.5f, () => NA.barrage);
                    Application.targetFrameRate = cap; QualitySettings.vSyncCount = vsync; yield return new WaitForSeconds(1.0f);
                }
                // The default PERF block measures idle, then rotation against the ring, then palms
                // against a crowd, all uncapped.
                if (sec.Contains("PERF"))
                {
                    Application.targetFrameRate = -1; QualitySettings.vSyncCount = 0;
                    ClearA(); ResetA(home); RingA(5, 3.2f, 180f);
                    yield return new WaitForSeconds(2.0f);
                    yield return WindowA("Idle", 2.0f, null);
                    ResetA(home); d.secondary = true;
                    yield return WindowA("Rotation", 4.4f, () => NA.rotating);
                    d.secondary = false; yield return new WaitForSeconds(1.0f);
                    ClearA(); ResetA(home); CrowdA();
                    yield return new WaitForSeconds(2.0f);
                    ResetA(home);
                    d.special = true; AtA(0.5f, () => { d.special = false; });
                    yield return WindowA("Palms", 7.5f, () => NA.barrage);
                    Application.targetFrameRate = cap; QualitySettings.vSyncCount = vsync; yield return new WaitForSeconds(1.0f);
                }

                // ---- capture cadence for the remaining sections; videos at 30 fps
                Time.captureFramerate = 30;
                // ROT alone also runs the reflection case, because the reflection code sits
                // outside the inner ROT check; REFL alone runs only reflection.
                if (sec.Contains("ROT") || sec.Contains("REFL"))
                {
                    // ---- rotation + reflection
                    if (sec.Contains("ROT"))
                    {
                        ClearA(); ResetA(home);
                        RingSideClearA();
                        yield return new WaitForSeconds(2.0f);
                        ResetA(home);
                        AtA(0.2f, () => d.secondary = true);
                        AtA(3.2f, () => d.secondary = false);
                        yield return ShootA("R1_Stand", 5f, 99f, 1, new[] { "Side", "High", "Above", "Near" }, 3);
                        // The moving case starts 5 m to the left of home and moves right, so the
                        // rotation crosses the home point.
                        ClearA(); ResetA(home - rtA * 5); yield return new WaitForSeconds(1.0f);
                        AtA(0.2f, () => { d.secondary = true; d.move = rtA; });
                        AtA(2.8f, () => d.secondary = false); AtA(3f, () => d.move = Vector3.zero);
                        yield return ShootA("R2_Moving", 3.6f, 0, 3, null, 3);
                        // The air case resets to home and then lifts b 8 m up, so the rotation
                        // starts clear of the ground.
                        ClearA(); ResetA(home); yield return new WaitForSeconds(0.5f); SetFoot(b, home + Vector3.up * 8);
                        AtA(0.1f, () => d.secondary = true); AtA(2.4f, () => d.secondary = false);
                        yield return ShootA("R3_Air", 3f, 0, 3, new[] { "Side" }, 3);
                    }
                    ClearA(); ResetA(home);
                    var shooter = SpawnA("LemurianMaster", home + fwA * 13f, 100000, true);
                    yield return new WaitForSeconds(2.0f);
                    ResetA(home);
                    // The projectile prefab is looked up first through the legacy path and then
                    // through Addressables; if both fail, fire does nothing and the log shows
                    // NULL.
                    var fireball = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/Fireball");
                    if (!fireball) fireball = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Lemurian/Fireball.prefab").WaitForCompletion();
                    LogA("REFLECT prefab=" + (fireball ? fireball.name : "NULL"));
                    Action fire = () => {
                        if (shooter && fireball)
                        {
                            // Each fireball starts 0.3 m above the shooter's core and is aimed
                            // straight at b's core, with damage 10, no force, no crit and a speed
                            // override of -1.
                            var p = shooter.corePosition + Vector3.up * 0.3f;
                            ProjectileManager.instance.FireProjectile(fireball, p, Util.QuaternionSafeLookRotation(b.corePosition - p),
                                shooter.gameObject, 10, 0f, false, DamageColorIndex.Default, null, -1f, null);
                            LogA("REFLECT fired t=" + Time.time.ToString());
                        }
                    };
                    AtA(0.2f, () => d.secondary = true);
                    // Three shots 0.5 s apart all land between d.secondary being raised at 0.2 s
                    // and lowered at 2.6 s.
                    AtA(0.6f, fire); AtA(1.1f, fire); AtA(1.6f, fire);
                    AtA(2.6f, () => d.secondary = false);
                    yield return ShootA("R4_Reflect", 3.2f, 99f, 1, new[] { "Side" }, 3);
                    // The shooter spawned with 100000 health, so the lost health is what came back
                    // to it; "-" is logged if the shooter no longer exists.
                    LogA("REFLECT shooterHealthLost=" + (shooter ? (shooter.maxHealth - shooter.healthComponent.health).ToString("F0") : "-"));
                }

                if (sec.Contains("PALMS"))
                {
                    // ---- crowd
                    ClearA(); ResetA(home); CrowdA();
                    yield return new WaitForSeconds(2.0f);
                    ResetA(home);
                    LogA("PALMS crowd canExecute=" + b.skillLocator.special.skillDef.CanExecute(b.skillLocator.special));
                    AtA(0.2f, () => d.special = true); AtA(0.6f, () => d.special = false);
                    yield return ShootA("P1_Crowd", 7.4f, 99f, 1, new[] { "High" }, 3);

                    // ---- boss
                    ClearA(); ResetA(home);
                    // The boss stands 7 m ahead with 1000000 health, so the barrage cannot kill it
                    // before BOSS healthLost is logged.
                    var boss = SpawnA("BeetleQueenMaster", home + fwA * 7f, 1000000, false);
                    yield return new WaitForSeconds(2.5f);
                    ResetA(home);
                    AtA(0.2f, () => d.special = true); AtA(0.6f, () => d.special = false);
                    yield return ShootA("P2_Boss", 7.4f, 0, 3, new[] { "High" }, 3);
                    LogA("BOSS healthLost=" + (boss ? (boss.maxHealth - boss.healthComponent.health).ToString("F0") : "-"));
                }

                if (sec.Contains("SUB"))
                {
                    // ---- substitution
                    var cases = new[] { "S1_Back", "S2_Forward", "S3_Uphill", "S4_Air" };
                    foreach (var cs in cases)
                    {
                        // Each substitution case starts from a cleared scene, home as its start
                        // point, and movement and aim along fwA, and then changes only what that
                        // case needs.
                        ClearA();
                        GameObject ramp = null;
                        var start = home; var move = fwA; var aim = fwA;
                        // Any SubstitutionLog still active is hidden, so the SUB_LOG_AFTER
                        // readings show only logs created by this case.
                        foreach (var slg in UnityEngine.Object.FindObjectsOfType<SubstitutionLog>())
                            if (slg.isActiveAndEnabled)
                            {
                                LogA("SUB_LOG_BEFORE " + cs + " pos=" + (slg.transform.position - home).ToString("F2")
                                    + " up=" + slg.transform.up.ToString("F2") + " -> hidden for this case");
                                slg.gameObject.SetActive(false);
                            }
                        if (cs == "S1_Back")
                        { move = -fwA; witnessLook = home - fwA * 12f; witnessPos = witnessLook + rtA * 18f + Vector3.up * 9f; }
                        else if (cs == "S2_Forward")
                        { witnessLook = home + fwA * 12f; witnessPos = witnessLook + rtA * 18f + Vector3.up * 9f; }
                        else if (cs == "S3_Uphill")
                        {
                            // The temporary slope is put on the world layer so that the game's
                            // ground and collision checks treat it as terrain.
                            ramp = GameObject.CreatePrimitive(PrimitiveType.Cube);
                            ramp.name = "Pass01A slope"; ramp.layer = RoR2.LayerIndex.world.intVal;
                            // A rotation of -18 degrees about x tilts the slope's length upward
                            // along fwA. With a length of 44 it rises about 13.6 m (44 × sin 18°).
                            var r = Quaternion.LookRotation(fwA) * Quaternion.Euler(-18f, 0, 0);
                            ramp.transform.rotation = r;
                            ramp.transform.localScale = new Vector3(10, 1, 44);
                            // The centre sits 22 m up the slope and 0.5 m below the surface line,
                            // so the top face begins exactly at home and runs 44 m uphill.
                            ramp.transform.position = home + r * new Vector3(0, -0.5f, 22f);
                            // Physics.SyncTransforms makes the moved collider visible to physics
                            // queries at once, before b is placed on it.
                            Physics.SyncTransforms();
                            // The start point is 4 m along the slope, about 1.24 m above home.
                            start = home + r * new Vector3(0, 0, 4f);
                            witnessLook = home + fwA * 14f + Vector3.up * 4f;
                            witnessPos = witnessLook + rtA * 20f + Vector3.up * 6f;
                        }
                        else
                        {
                            // airborne, firing upward rather than into terrain
                            aim = (fwA + Vector3.up * 0.3f).normalized;
                            witnessLook = home + fwA * 12f + Vector3.up * 6f;
                            witnessPos = witnessLook + rtA * 18f + Vector3.up * 6f;
                        }
                        ResetA(start); d.aim = aim;
                        yield return new WaitForSeconds(1.0f);
                        // The lift for S4_Air happens after the one-second settle, so the dodge
                        // starts in the air and not from a landing.
                        if (cs == "S4_Air") SetFoot(b, home + Vector3.up * 7f);
                        logAt = b.footPosition;
                        // Movement and d.utility are held together from 0.15 s to 0.45 s, so the
                        // dodge takes the case's direction.
                        AtA(0.15f, () => { d.move = move; d.utility = true; });
                        AtA(0.45f, () => { d.utility = false; d.move = Vector3.zero; });
                        yield return ShootA(cs, 3.8f, 1.2f, 2, new[] { "Witness", "Log" }, 2);
                        // The foot position is logged relative to the case's own start point, so
                        // S3_Uphill is measured from its point on the slope.
                        LogA(cs + " foot=" + (b.footPosition - start).ToString("F2"));
                        foreach (var slg in UnityEngine.Object.FindObjectsOfType<SubstitutionLog>())
                            if (slg.isActiveAndEnabled)
                                LogA("SUB_LOG_AFTER " + cs + " pos=" + (slg.transform.position - home).ToString("F2")
                                    + " up=" + slg.transform.up.ToString("F2"));
                        // The slope is destroyed at the end of each case, so later cases and
                        // sections run on the original terrain.
                        if (ramp) UnityEngine.Object.Destroy(ramp); ramp = null;
                    }
                }

                if (sec.Contains("REL"))
                {
                    // ---- repeated combat with a rotation AND substitution in
                    //      every phase, followed by a stage transition.
                    Time.captureFramerate = 0;
                    for (int phaseIdx = 0; phaseIdx < 2; phaseIdx++)
                    {
                        ClearA(); ResetA(home); yield return new WaitForSeconds(0.5f);
                        int rotOk = 0, subOk = 0;
                        for (int i = 0; i < 15; i++)
                        {
                            ResetA(home);
                            d.secondary = true;
                            yield return new WaitForSeconds(0.35f);
                            // A rotation trial counts as a success only if, 0.35 s after
                            // d.secondary is raised, a visible Kaiten01 belonging to b exists.
                            if (Kaiten01.live.Count > 0 && Kaiten01.live.Any(k => k && k.body == b && k.Visible)) rotOk++;
                            d.secondary = false;
                            yield return new WaitForSeconds(0.12f);
                        }
                        for (int i = 0; i < 20; i++)
                        {
                            ResetA(home);
                            // Substitution trials alternate forward and back movement, so b stays
                            // near home across the 20 tries.
                            d.move = (i % 2 == 0) ? fwA : -fwA;
                            d.utility = true;
                            yield return new WaitForSeconds(0.12f);
                            d.utility = false;
                            d.move = Vector3.zero;
                            yield return new WaitForSeconds(0.10f);
                            // A substitution trial counts only when both an active Smoke01 and an
                            // active SubstitutionLog exist 0.10 s after release.
                            bool smoke = UnityEngine.Object.FindObjectsOfType<Smoke01>().Any(x => x.isActiveAndEnabled);
                            bool log = UnityEngine.Object.FindObjectsOfType<SubstitutionLog>().Any(x => x.isActiveAndEnabled);
                            if (smoke && log) subOk++;
                        }
                        LogA("RELIABILITY phase=" + phaseIdx + " scene=" + RoR2.SceneInfo.instance.sceneDef.cachedName
                            + " rotationVisible=" + rotOk + "/15 substitutionSmokeAndLog=" + subOk
                            + "/20 localSoundLive=" + LocalSound.Live + " kaitenLive=" + Kaiten01.live.Count);
                        // Only the first phase advances the stage, so the second phase repeats the
                        // same trials on the next scene.
                        if (phaseIdx == 0)
                        {
                            var oldScene = RoR2.SceneInfo.instance;
                            LogA("RELIABILITY advancing stage");
                            RoR2.Run.instance.AdvanceStage(RoR2.Run.instance.nextStageScene);
                            // The loop polls once a second, for at most 90 seconds, until a new
                            // non-null SceneInfo appears; the extra 8 s gives the new stage time
                            // to settle.
                            for (int i = 0; i < 90 && (RoR2.SceneInfo.instance == oldScene || !RoR2.SceneInfo.instance); i++)
                                yield return new WaitForSeconds(1);
                            yield return new WaitForSeconds(8);

                            // rebind after the scene change
                            var ls = UnityEngine.Object.FindObjectsOfType<NetworkUser>().FirstOrDefault(x => x.isLocalPlayer);
                            // b, d, v, weapon and home all point at objects from the old scene, so
                            // each is looked up again from the local player's master.
                            b = ls && ls.master ? ls.master.GetBody() : null;
                            // With no body the loop stops early, the second phase is skipped, and
                            // the capture rate is still set back to 30 after the loop.
                            if (!b) { LogA("RELIABILITY FAIL no body after stage change"); break; }
                            var nseat = UnityEngine.Object.FindObjectsOfType<VehicleSeat>().FirstOrDefault(x => x.currentPassengerBody == b);
                            // If b starts the stage in a seat, it is ejected and given two seconds
                            // before anything else is bound.
                            if (nseat) { nseat.EjectPassenger(); yield return new WaitForSeconds(2.0f); }
                            // Disabling every CombatDirector means no new enemies arrive to
                            // disturb the remaining sections.
                            foreach (var cdir in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) cdir.enabled = false;
                            v = b.modelLocator.modelTransform.GetComponentInChildren<Visual>();
                            d = b.gameObject.AddComponent<Probe>();
                            d.body = b;
                            weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
                            b.baseCrit = 0; b.baseMaxHealth = 100000; b.RecalculateStats(); b.healthComponent.health = b.maxHealth;
                            home = b.footPosition;
                            yield return new WaitForSeconds(1.0f);
                            ClearA(); ResetA(home); yield return new WaitForSeconds(0.5f);
                            d.secondary = true;
                            yield return ShootA("REL_AfterStage_Rotation", 1.0f, 0, 6, null, 6);
                            d.secondary = false;
                            yield return new WaitForSeconds(0.5f);
                        }
                    }
                    // This restores the 30 fps capture cadence that the sections after this one
                    // expect.
                    Time.captureFramerate = 30;
                }

                if (sec.Contains("POSE"))
                {
                    // ---- representative poses, held by seeking the animation.
                    ClearA(); ResetA(home); yield return new WaitForSeconds(0.5f);
                    var pd = Path.Combine(evA, "POSE");
                    Directory.CreateDirectory(pd);
                    v.reviewOverride = true;
                    // Each target has the form state@fraction; the fraction is multiplied by the
                    // length of the entry from v.player to give the seek time.
                    var targets = new[]
                    {
                        "Air_Rise@0", "Air_Rise@1", "Air_Apex@0",
                        "Fast_Fall@0", "Jump_Takeoff@1", "Additional_Jump@.35",
                        "Additional_Jump@.7", "Additional_Jump@1", "Land_Soft@.3",
                        "Substitution@1", "Palms_Stance_Air@1", "Primary_Air_1@.2",
                    };
                    foreach (var t in targets)
                    {
                        var sp = t.Split('@');
                        var st = v.player[sp[0]];
                        // Unknown state names are logged and skipped, so one bad entry does not
                        // end the pose loop.
                        if (!st) { LogA("POSE missing " + sp[0]); continue; }
                        // Invariant parsing makes ".35" read as 0.35 under any locale. For
                        // example, Additional_Jump@.35 seeks to 35% of its length.
                        v.Seek(sp[0], float.Parse(sp[1], System.Globalization.CultureInfo.InvariantCulture) * st.length);
                        // Waiting one frame and then until the end of frame lets the seeked pose
                        // be applied and rendered before the views are captured.
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        foreach (var pos in new[] { "Near", "NearFront" })
                            try { RenderViewA(pos, Path.Combine(pd, pos + "_" + t.Replace('@', '_').Replace('.', 'p') + ".jpg")); }
                            catch (Exception ex) { LogA("POSE fail " + ex.Message); }
                    }
                    // The override is turned off and the seek released after all poses are done,
                    // so later sections see normal animation.
                    v.reviewOverride = false;
                    v.ReleaseSeek();
                }

                if (sec.Contains("WALL"))
                    yield return WallSectionP2();

                if (sec.Contains("FIST"))
                {
                    // ---- gentle fist contact at close range
                    ClearA(); ResetA(home);
                    // At 1.9 m the beetle stands within close striking range, and d.attack is held
                    // from 0.1 s to 2.7 s.
                    SpawnA("BeetleMaster", home + fwA * 1.9f, 100000, true);
                    yield return new WaitForSeconds(2.0f);
                    ResetA(home);
                    AtA(0.1f, () => d.attack = true);
                    AtA(2.7f, () => d.attack = false);
                    yield return ShootA("F1_GentleFist", 3.2f, 0, 3, new[] { "Side" }, 3);
                }

                if (sec.Contains("BYA"))
                {
                    // ---- byakugan with enemies around
                    ClearA(); ResetA(home);
                    // The three enemies are placed far ahead, ahead and to the left, and behind,
                    // around home.
                    SpawnA("LemurianMaster", home + fwA * 22f + rtA * 6f, 100000, true);
                    SpawnA("BeetleMaster", home + fwA * 30f - rtA * 8f, 100000, true);
                    SpawnA("LemurianMaster", home - fwA * 15f + rtA * 10f, 100000, true);
                    yield return new WaitForSeconds(3.0f);
                    yield return ShootA("B1_Byakugan", 0.1f, 99f, 1, new[] { "Face" }, 1);
                }

                if (sec.Contains("SHIRT"))
                    yield return ShirtSectionP2();
            }
            finally
            {
                // Both the capture rate and the frame cap are restored even when a section throws.
                Time.captureFramerate = 0;
                Application.targetFrameRate = cap; QualitySettings.vSyncCount = vsync;
            }
            // The DONE file holds a round-trip UTC timestamp and marks the evidence folder as
            // complete.
            LogA("DONE"); File.WriteAllText(Path.Combine(evA, "DONE"), DateTime.UtcNow.ToString("O"));
            yield return new WaitForSeconds(1.0f);
            Application.Quit();
        }

        // ===================================================================
        // Rotation against a live spitting target at close and medium
        // range, then idle and rotation frame-rate measurements.
        // ===================================================================
        static string Root { get { return Path.Combine(Visual.Assets, "TestEvidence"); } }
        /// <summary>
        /// Each call rewrites results.txt with every row so far, so the file always holds the full
        /// log up to the latest entry.
        /// </summary>
        public static void Log(string s) { Plugin.instance.Log.LogInfo("NEJI_TEST " + s); rows.Add(s); Directory.CreateDirectory(Root); File.WriteAllLines(Path.Combine(Root, "results.txt"), rows); }
        /// <summary>
        /// Runs two rotation trials against a spitting flyer, then compares idle and rotation frame
        /// rates, and quits.
        /// </summary>
        static IEnumerator Physical04()
        {
            Diagnostics03.enabled = true;
            foreach (var distance in new[] { 6f, 14f })
            {
                Reset();
                // The flyer is placed 3 m up and 6 or 14 m along world z from home, with 10000
                // health.
                var pest = Spawn("FlyingVerminMaster", home + new Vector3(0f, 3f, distance), 10000, true);
                yield return new WaitForSeconds(3);
                Wake(pest);
                // GetField finds only a public field by this name; where one exists, setting it to
                // false stops the first off-screen shot from missing on purpose.
                foreach (var ai in pest.master.GetComponents<BaseAI>())
                {
                    var miss = ai.GetType().GetField("shouldMissFirstOffScreenShot");
                    if (miss != null) miss.SetValue(ai, false);
                }
                yield return new WaitForSeconds(0.2f);
                phase = "verified-return04-" + distance;
                // Both health values are recorded before the exchange, so the logged differences
                // cover only this trial.
                float hp = b.healthComponent.health, before = pest.healthComponent.health;
                d.secondary = true;
                // Rotation is forced straight into the Weapon state machine, and the flyer is
                // aimed at b's core and forced into Spit, so the shot is fired at b during the
                // rotation.
                weapon.SetNextState(new Rotation());
                var weaponM = pest.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
                pest.inputBank.aimDirection = (b.corePosition - pest.inputBank.aimOrigin).normalized;
                weaponM.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit());
                // Only the 14 m trial adds MovingFixture04 to the flyer.
                if (distance > 10f) pest.gameObject.AddComponent<MovingFixture04>();
                yield return Record("Rotation04-VerifiedReturn-" + distance, 1.5f, false);
                d.secondary = false;
                yield return new WaitForSeconds(0.2f);
                // damage is the flyer's health lost and playerLoss is b's health lost during the
                // trial.
                Log(phase + " damage=" + (before - pest.healthComponent.health) + " playerLoss=" + (hp - b.healthComponent.health));
                Remove03(pest);
            }
            Reset(); yield return new WaitForSeconds(0.3f);
            // Frame rates use real time, so the capture rate does not affect them. For example,
            // 180 frames in 1.5 s logs 120.
            float start = Time.realtimeSinceStartup; int frames = 0;
            while (Time.realtimeSinceStartup - start < 1.5f) { yield return null; frames++; }
            Log("PERF04 idleFPS=" + (frames / (Time.realtimeSinceStartup - start)));
            d.secondary = true; weapon.SetNextState(new Rotation());
            start = Time.realtimeSinceStartup; frames = 0; float maximum = 0;
            // maxFrame is the longest single unscaled frame time seen during the two-second
            // rotation.
            while (Time.realtimeSinceStartup - start < 2f) { yield return null; frames++; maximum = Mathf.Max(maximum, Time.unscaledDeltaTime); }
            Log("PERF04 rotationFPS=" + (frames / (Time.realtimeSinceStartup - start)) + " maxFrame=" + maximum);
            d.secondary = false; yield return new WaitForSeconds(0.3f);
            // The Probe is destroyed before quitting, so nothing it drives is left on b.
            Log("PHYSICAL04_DONE"); UnityEngine.Object.Destroy(d); Application.Quit();
        }
    }
}
