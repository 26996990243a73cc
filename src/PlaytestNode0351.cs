/*
 * Scripted playtest coroutines drive the character through fixed scenarios by toggling input flags
 * on d, forcing states onto the weapon state machine, spawning and waking enemies, and timing each
 * step with WaitForSeconds. Each scenario follows the same rhythm: Reset, position things with
 * SetFoot, set phase, trigger an action, yield to Record for a fixed duration, then Log measured
 * values such as health lost, stock or NejiBody flags. The shared fields home, phase, b, d, weapon
 * and Root carry state between steps, so later steps depend on what earlier ones left behind.
 * Every top-level routine ends by destroying d and calling Application.Quit, except
 * PestRecheckRC02, which only quits.
 */
using RoR2;
using System.IO;
using System.Linq;
using UnityEngine;

namespace YoungNeji {
    public static partial class Playtest {
        /// <summary>
        /// Runs effect, audio, gameplay, slope, stacking, voice and death checks against one
        /// Lemurian that stays alive for the whole routine and is repositioned between phases.
        /// </summary>
        private static System.Collections.IEnumerator Final() {
            // The 3 second wait before Wake gives the spawned enemy time before it is activated;
            // every spawn in this document is followed by the same pause.
            CharacterBody enemy = Spawn("LemurianMaster", home + Vector3.forward * 6f, 10000f, true);
            yield return new WaitForSeconds(3f);
            Wake(enemy);
            yield return new WaitForSeconds(0.3f);
            phase = "final-audio-fx";
            // Audio capture started here stays open through every later phase until
            // StopOutputCapture after the voice lines, so one file covers the rotation, both palms
            // runs and the voice sends.
            AkSoundEngine.StartOutputCapture(Path.Combine(Root, "Final-audio.wav"));
            // Holding secondary for 2 seconds and releasing only after Record returns keeps the
            // input down for the whole clip.
            d.secondary = true;
            yield return Record("Final-Rotation-SourceFX", 2f, false);
            d.secondary = false;
            yield return new WaitForSeconds(0.2f);
            Reset();
            weapon.SetNextState(new SixtyFourPalms());
            yield return Record("Final-64Palms-SourceFX", 3.1f, false);
            Reset();
            SetFoot(enemy, home + Vector3.forward * 5f);
            phase = "four-speed-low-fps";
            // Attack speed is raised to 4 and the frame rate dropped to 20, so the 2 second window
            // spans about 40 frames while the barrage runs four times faster, and the logged
            // health loss shows whether hits are lost at low frame rates.
            b.baseAttackSpeed = 4f;
            b.RecalculateStats();
            // The previous target frame rate is saved first so it can be restored right after the
            // measurement and does not leak into later phases.
            int oldRate = Application.targetFrameRate;
            Application.targetFrameRate = 20;
            float hp = enemy.healthComponent.health;
            weapon.SetNextState(new SixtyFourPalms());
            yield return new WaitForSeconds(2f);
            // The clean flag is the negation of the barrage field, so true means the barrage ended
            // within the 2 second window.
            Log("four-speed-low-fps loss=" + (hp - enemy.healthComponent.health) + " expected=288 clean=" + !b.GetComponent<NejiBody>().barrage);
            Application.targetFrameRate = oldRate;
            // Attack speed goes back to 1 and RecalculateStats runs again, otherwise the 4x speed
            // would carry into the primary and palms recordings below.
            b.baseAttackSpeed = 1f;
            b.RecalculateStats();
            Reset();
            SetFoot(enemy, home + Vector3.forward * 1.8f);
            phase = "gameplay-primary";
            d.attack = true;
            yield return Record("Gameplay-Primary", 2f, false);
            d.attack = false;
            yield return new WaitForSeconds(0.3f);
            Reset();
            SetFoot(enemy, home + Vector3.forward * 7f);
            phase = "gameplay-palms";
            weapon.SetNextState(new SixtyFourPalms());
            yield return Record("Gameplay-64Palms", 3.1f, false);
            Reset();
            // The enemy is moved 35 units to the right while movement goes forward, which keeps it
            // out of the run, sprint and jump path.
            SetFoot(enemy, home + Vector3.right * 35f);
            d.move = Vector3.forward;
            phase = "gameplay-move";
            yield return Record("Gameplay-Run", 1.7f, false);
            d.sprint = true;
            yield return Record("Gameplay-Sprint", 1.7f, false);
            Reset();
            // Each jump is an 0.08 second pulse, so the jump input reads as a press and release
            // rather than being held through the recording.
            d.jump = true;
            yield return new WaitForSeconds(0.08f);
            d.jump = false;
            yield return Record("Gameplay-Jump", 0.3f, false);
            // A second pulse after the first 0.3 second clip fires while the character is still
            // airborne, and the following clip covers the flip and landing.
            d.jump = true;
            yield return new WaitForSeconds(0.08f);
            d.jump = false;
            yield return Record("Gameplay-Flip-Land", 1.8f, false);
            Reset();
            GameObject slope = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Putting the cube on the world layer lets the character motor stand on it like level
            // geometry.
            slope.layer = LayerIndex.world.intVal;
            slope.transform.position = home + new Vector3(0f, 0.7f, 5f);
            slope.transform.localScale = new Vector3(6f, 0.2f, 8f);
            slope.transform.rotation = Quaternion.Euler(-12f, 0f, 0f);
            // SyncTransforms pushes the new cube transform into the physics scene at once, so the
            // SetFoot placement below sees the slope collider without waiting for a simulation
            // step.
            Physics.SyncTransforms();
            SetFoot(b, home + new Vector3(0f, 0.55f, 2f));
            yield return new WaitForSeconds(0.5f);
            phase = "slope-sub";
            d.move = Vector3.forward;
            weapon.SetNextState(new Substitution());
            yield return Record("Final-Slope-Sub", 0.5f, true);
            // Foot position relative to home shows where Substitution landed on the 12 degree
            // slope.
            Log("slope arrival=" + (b.footPosition - home));
            UnityEngine.Object.Destroy(slope);
            Reset();
            yield return new WaitForSeconds(0.3f);
            phase = "two-instance-stack";
            // A second NejiBody on its own GameObject shares body b but keeps its own points; it
            // gets one AddPoint for the enemy while neji is cleared and gets three, so the log
            // shows whether Consume on neji touches the other instance's count.
            NejiBody other = new GameObject("Stack ownership fixture").AddComponent<NejiBody>();
            other.body = b;
            other.AddPoint(enemy.healthComponent);
            // neji is kept in a local and read again in the death-cleanup log after the character
            // dies.
            NejiBody neji = b.GetComponent<NejiBody>();
            neji.points.Clear();
            for (int i = 0; i < 3; i++) neji.AddPoint(enemy.healthComponent);
            int owned = neji.Consume(enemy.healthComponent);
            Log("separate-instance own=" + owned + " other=" + other.points[enemy.healthComponent].count);
            UnityEngine.Object.Destroy(other.gameObject);
            phase = "jp-final";
            // skinIndex 1 is set before the voice sends, so the two NejiAudio lines play under
            // that skin while the capture is still running.
            b.skinIndex = 1u;
            NejiAudio.Send(b, 0);
            yield return new WaitForSeconds(4f);
            NejiAudio.Send(b, 1);
            yield return new WaitForSeconds(2f);
            AkSoundEngine.StopOutputCapture();
            phase = "death-cleanup";
            Reset();
            SetFoot(enemy, home + Vector3.forward * 5f);
            weapon.SetNextState(new SixtyFourPalms());
            yield return new WaitForSeconds(0.3f);
            // Setting health to 0 directly while the barrage is active kills the character
            // mid-skill; after 0.3 seconds the log reads rotating, barrage and protectionUntil to
            // see what death left set.
            b.healthComponent.health = 0f;
            yield return new WaitForSeconds(0.3f);
            Log("death-clean rotating=" + neji.rotating + " barrage=" + neji.barrage + " until=" + neji.protectionUntil);
            yield return Record("Final-Death", 1.8f, true);
            Log("FINAL_DONE");
            UnityEngine.Object.Destroy(d);
            Application.Quit();
        }
        /// <summary>
        /// Checks Rotation against three pest spits, then a barrage on an airborne boss with
        /// captured audio, then cancelling a barrage into Substitution while airborne near a wisp.
        /// </summary>
        private static System.Collections.IEnumerator Final04() {
            Diagnostics03.enabled = true;
            // The distances 6, 14 and 14 run three trials; only the two 14 unit trials pass the
            // distance above 10 check and get MovingFixture04, so the near shot is tested once
            // against a fixed pest and twice against a moving one.
            foreach (float distance in new float[] { 6f, 14f, 14f }) {
                Reset();
                CharacterBody pest = Spawn("FlyingVerminMaster", home + new Vector3(0f, 3f, distance), 10000f, true);
                yield return new WaitForSeconds(3f);
                Wake(pest);
                phase = "final-return04-" + distance;
                float hp = b.healthComponent.health;
                float before = pest.healthComponent.health;
                d.secondary = true;
                weapon.SetNextState(new Rotation());
                // First throws if the pest has no state machine named Weapon, so the trial stops
                // there rather than forcing Spit on the wrong machine.
                EntityStateMachine pestWeapon = pest.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
                // The pest's aim is pointed at the player's core before Spit is forced, so the
                // shot is fired toward the character during Rotation.
                pest.inputBank.aimDirection = (b.corePosition - pest.inputBank.aimOrigin).normalized;
                pestWeapon.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit());
                if (distance > 10f) pest.gameObject.AddComponent<MovingFixture04>();
                yield return Record("Rotation04-FinalReturn-" + distance, 1.6f, false);
                d.secondary = false;
                yield return new WaitForSeconds(0.2f);
                Log(phase + " damage=" + (before - pest.healthComponent.health) + " playerLoss=" + (hp - b.healthComponent.health));
                Remove03(pest);
            }
            Reset();
            CharacterBody boss = Spawn("BeetleQueenMaster", home + Vector3.forward * 11f, 100000f, true);
            yield return new WaitForSeconds(3f);
            Wake(boss);
            SetFoot(b, home + Vector3.up * 8f);
            // ForceUnground makes the motor treat the character as airborne after being placed 8
            // units up, and the fixed update wait lets one physics step pass before the barrage
            // starts in the air.
            b.characterMotor.Motor.ForceUnground(0.1f);
            yield return new WaitForFixedUpdate();
            phase = "final-boss04";
            // The return value of StartOutputCapture is logged so a failed capture shows up next
            // to the recording.
            Log("AUDIO04 " + AkSoundEngine.StartOutputCapture(Path.Combine(Root, "64Palms04-VoicedBoss.wav")));
            weapon.SetNextState(new SixtyFourPalms());
            yield return Record("64Palms04-VoicedBoss", 6f, false);
            AkSoundEngine.StopOutputCapture();
            Remove03(boss);
            Reset();
            CharacterBody wisp = Spawn("WispMaster", home + new Vector3(0f, 5f, 5f), 10000f, true);
            yield return new WaitForSeconds(3f);
            Wake(wisp);
            SetFoot(b, home + Vector3.up * 5f);
            b.characterMotor.Motor.ForceUnground(0.1f);
            yield return new WaitForFixedUpdate();
            weapon.SetNextState(new SixtyFourPalms());
            yield return new WaitForSeconds(0.6f);
            // Substitution is forced 0.6 seconds into the barrage, and 0.2 seconds later the log
            // reads the anti-gravity granter count, the barrage flag and whether Time.time is
            // still before protectionUntil, which shows what the cancel left behind.
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(0.2f);
            Log("SUB_CANCEL04 gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount
                + " barrage=" + b.GetComponent<NejiBody>().barrage
                + " protected=" + (Time.time < b.GetComponent<NejiBody>().protectionUntil));
            Remove03(wisp);
            Log("FINAL04_DONE");
            UnityEngine.Object.Destroy(d);
            Application.Quit();
        }
        /// <summary>
        /// For each local NetworkUser, copies the loadout, switches the HenryYoungNejiBody skin to
        /// 0 and then 1, pushes the loadout, and screenshots the selection screen four times per
        /// skin.
        /// </summary>
        private static System.Collections.IEnumerator Selection02() {
            foreach (NetworkUser user in UnityEngine.Object.FindObjectsOfType<NetworkUser>().Where(x => x.isLocalPlayer)) {
                Loadout load = new Loadout();
                // Working on a copy and pushing it with SetLoadout applies the skin change through
                // the network loadout instead of editing it in place.
                user.networkLoadout.CopyLoadout(load);
                foreach (uint skin in new uint[] { 0u, 1u }) {
                    load.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex("HenryYoungNejiBody"), skin);
                    user.networkLoadout.SetLoadout(load);
                    yield return new WaitForSeconds(0.8f);
                    // After the 0.8 second settle, four frames are taken 0.6 seconds apart, about
                    // 2.4 seconds per skin, named SelectionVoice plus skin and frame index.
                    for (int frame = 0; frame < 4; frame++) {
                        ScreenCapture.CaptureScreenshot(Path.Combine(Root, "SelectionVoice" + skin + "-" + frame + ".png"));
                        yield return new WaitForSeconds(0.6f);
                    }
                    // The language token is picked by skin: 0 logs the English title string and 1
                    // the Japanese one.
                    Log("selection-skin=" + skin + " title=" + Language.GetString(skin == 0u ? "HENRY_NEJI_ENGLISH" : "HENRY_NEJI_JAPANESE"));
                }
                // Skin 0 is restored and pushed once both skins are captured, so the user leaves
                // with the first skin.
                load.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex("HenryYoungNejiBody"), 0u);
                user.networkLoadout.SetLoadout(load);
            }
        }
        /// <summary>
        /// Records face clips per skin, checks Rotation against wisp embers and a golem laser, a
        /// slope Substitution, and the state left after dying mid-barrage.
        /// </summary>
        private static System.Collections.IEnumerator Finish02() {
            // Zeroing both regen values before RecalculateStats means any health change in the
            // logs comes only from combat, not regeneration.
            b.levelRegen = 0f;
            b.baseRegen = 0f;
            b.RecalculateStats();
            Combat.traceDefense = true;
            foreach (uint skin in new uint[] { 0u, 1u }) {
                b.skinIndex = skin;
                // The skin is applied to the model directly through ModelSkinController as well as
                // being set on skinIndex, with the uint cast to int for ApplySkin.
                b.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin((int)skin);
                yield return new WaitForSeconds(0.25f);
                yield return Record("Face-Eyes-" + skin, 0.4f, false);
            }
            foreach (string species in new string[] { "WispMaster", "GolemMaster" }) {
                Reset();
                CharacterBody enemy = Spawn(species, home + new Vector3(0f, species == "WispMaster" ? 2f : 0f, 8f), 10000f, true);
                yield return new WaitForSeconds(3f);
                Wake(enemy);
                yield return new WaitForSeconds(0.2f);
                // Falls back to the first state machine when none is named Weapon; First still
                // throws if the enemy has no state machines at all.
                EntityStateMachine enemyWeapon = enemy.GetComponents<EntityStateMachine>().FirstOrDefault(x => x.customName == "Weapon") ?? enemy.GetComponents<EntityStateMachine>().First();
                phase = "confirmed-" + species;
                float hp = b.healthComponent.health;
                float enemyHp = enemy.healthComponent.health;
                d.secondary = true;
                weapon.SetNextState(new Rotation());
                // The 0.04 second wait lets Rotation start before the first enemy shot is forced.
                yield return new WaitForSeconds(0.04f);
                for (int i = 0; i < 3; i++) {
                    // Aim is recomputed on each of the three shots so it follows the player's
                    // current core position.
                    Vector3 aim = (b.corePosition - enemy.inputBank.aimOrigin).normalized;
                    enemy.inputBank.aimDirection = aim;
                    if (species == "GolemMaster")
                        enemyWeapon.SetNextState(new EntityStates.GolemMonster.FireLaser { laserDirection = aim });
                    else
                        enemyWeapon.SetNextState(new EntityStates.Wisp1Monster.FireEmbers());
                    yield return Record("Confirmed-" + species + "-" + i, 0.5f, false);
                    // Returning the enemy weapon to its main state after each clip makes the next
                    // forced attack start from a fresh state.
                    enemyWeapon.SetNextStateToMain();
                }
                // playerLoss is how much health the player lost during Rotation, and retaliation
                // is how much the enemy lost over the same three shots.
                Log(phase + " playerLoss=" + (hp - b.healthComponent.health) + " retaliation=" + (enemyHp - enemy.healthComponent.health));
                d.secondary = false;
                yield return new WaitForSeconds(0.1f);
                Log("protection-after-release=" + b.GetComponent<NejiBody>().rotating);
                // The master and the body objects are destroyed separately, so the next species
                // starts with no leftover enemy.
                UnityEngine.Object.Destroy(enemy.master.gameObject);
                UnityEngine.Object.Destroy(enemy.gameObject);
            }
            Reset();
            GameObject slope = GameObject.CreatePrimitive(PrimitiveType.Cube);
            slope.layer = LayerIndex.world.intVal;
            slope.transform.position = home + new Vector3(0f, 1f, 8f);
            slope.transform.localScale = new Vector3(6f, 0.2f, 15f);
            slope.transform.rotation = Quaternion.Euler(-10f, 0f, 0f);
            Physics.SyncTransforms();
            SetFoot(b, home + new Vector3(0f, 0.65f, 3f));
            yield return new WaitForSeconds(0.3f);
            phase = "sub24-slope";
            d.move = Vector3.forward;
            weapon.SetNextState(new Substitution());
            yield return Record("Substitution-Slope", 0.5f, true);
            Log("slope destination=" + (b.footPosition - home));
            UnityEngine.Object.Destroy(slope);
            Reset();
            CharacterBody target = Spawn("LemurianMaster", home + Vector3.forward * 5f, 10000f, true);
            yield return new WaitForSeconds(3f);
            Wake(target);
            yield return new WaitForSeconds(0.2f);
            phase = "death-cleanup02";
            weapon.SetNextState(new SixtyFourPalms());
            yield return new WaitForSeconds(0.6f);
            // Death is forced 0.6 seconds into the barrage; the log after 0.3 seconds shows
            // whether barrage, rotating and protectedUntil were cleared.
            b.healthComponent.health = 0f;
            yield return new WaitForSeconds(0.3f);
            NejiBody neji = b.GetComponent<NejiBody>();
            Log("death-clear barrage=" + neji.barrage + " rotating=" + neji.rotating + " protectedUntil=" + neji.protectionUntil);
            Log("FINISH02_DONE");
            UnityEngine.Object.Destroy(d);
            Application.Quit();
        }
        /// <summary>
        /// Tests Rotation against a level 15 armored golem, counts barrage hits per voice mode,
        /// records grounded movement clips, and measures fall damage after Substitution during a
        /// fast drop.
        /// </summary>
        private static System.Collections.IEnumerator Finish03() {
            Diagnostics03.enabled = true;
            Combat.traceDefense = true;
            b.levelRegen = 0f;
            b.baseRegen = 0f;
            b.RecalculateStats();
            // The handler counts only damage whose owner is b and whose kind starts with palms-,
            // adding each amount to damage03; the counters are reset per voice mode below, so the
            // totals cover one barrage each.
            Combat.OnDamage += (string kind, CharacterBody owner, HealthComponent health, float amount) => {
                if (owner == b && kind.StartsWith("palms-")) {
                    hits03++;
                    damage03 += amount;
                }
            };
            // Monster team level is set to 15 before the spawn so the golem comes in at that
            // level, and reset to 1 once the golem is removed.
            TeamManager.instance.SetTeamLevel(TeamIndex.Monster, 15u);
            CharacterBody golem = Spawn("GolemMaster", home + new Vector3(0f, 0f, 8f), 0f, true);
            yield return new WaitForSeconds(3f);
            Wake(golem);
            golem.baseArmor = 20f;
            golem.levelRegen = 0f;
            golem.baseRegen = 0f;
            golem.RecalculateStats();
            // Health is refilled to maxHealth after the armor and regen changes are applied with
            // RecalculateStats, so before starts from a full bar.
            golem.healthComponent.health = golem.maxHealth;
            yield return new WaitForSeconds(0.2f);
            phase = "final-golem15";
            EntityStateMachine golemWeapon = golem.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
            d.secondary = true;
            weapon.SetNextState(new Rotation());
            yield return new WaitForSeconds(0.1f);
            float before = golem.healthComponent.health;
            float hp = b.healthComponent.health;
            Log("final-golem15 before=" + before + " armor=" + golem.armor + " level=" + golem.level);
            // Up to three lasers are fired, but the loop stops as soon as the golem's health drops
            // below before; if the first shot damages it, only one clip is recorded.
            for (int shot = 0; shot < 3 && golem.healthComponent.health >= before; shot++) {
                Vector3 aim = (b.corePosition - golem.inputBank.aimOrigin).normalized;
                golem.inputBank.aimDirection = aim;
                Log("laser-attempt=" + shot + " origin=" + golem.inputBank.aimOrigin + " destination=" + b.corePosition);
                golemWeapon.SetNextState(new EntityStates.GolemMonster.FireLaser { laserDirection = aim });
                yield return Record("Final03-Golem15-" + shot, 0.65f, false);
                golemWeapon.SetNextStateToMain();
            }
            Log("final-golem15 after=" + golem.healthComponent.health + " removed=" + (before - golem.healthComponent.health) + " playerLoss=" + (hp - b.healthComponent.health));
            d.secondary = false;
            yield return new WaitForSeconds(0.1f);
            Remove03(golem);
            TeamManager.instance.SetTeamLevel(TeamIndex.Monster, 1u);
            foreach (string mode in new string[] { "English", "Japanese" }) {
                Reset();
                // English runs with skin 0 and Japanese with skin 1, and points are cleared first
                // so stacks from earlier phases do not change the hit count.
                b.skinIndex = mode == "Japanese" ? 1u : 0u;
                b.baseAttackSpeed = 1f;
                b.RecalculateStats();
                b.GetComponent<NejiBody>().points.Clear();
                CharacterBody target = Spawn("LemurianMaster", home + Vector3.forward * 5f, 10000f, true);
                yield return new WaitForSeconds(3f);
                Wake(target);
                yield return new WaitForSeconds(0.3f);
                phase = "final-staged-" + mode;
                hits03 = 0;
                damage03 = 0f;
                Log("audio capture=" + AkSoundEngine.StartOutputCapture(Path.Combine(Root, "Final03-" + mode + ".wav")));
                weapon.SetNextState(new SixtyFourPalms());
                yield return Record("Final64Palms03-" + mode, 5.9f, false);
                AkSoundEngine.StopOutputCapture();
                // The logged protected value is the barrage flag read after the 5.9 second
                // recording.
                Log(phase + " hits=" + hits03 + " damage=" + damage03 + " protected=" + b.GetComponent<NejiBody>().barrage);
                Remove03(target);
            }
            Reset();
            yield return new WaitForSeconds(0.2f);
            phase = "root-only-primary";
            CharacterBody lemurian = Spawn("LemurianMaster", home + Vector3.forward * 1.8f, 10000f, true);
            yield return new WaitForSeconds(3f);
            Wake(lemurian);
            yield return new WaitForSeconds(0.2f);
            d.attack = true;
            // stopAt is set to 4 for this primary recording only; its effect lies outside this
            // routine.
            d.stopAt = 4;
            yield return Record("Ground03-Primary", 2.2f, true);
            d.attack = false;
            Remove03(lemurian);
            Reset();
            // The override is on only while Combat_Idle is forced and the idle clip plus sole
            // height are taken, then cleared before walking.
            v.reviewOverride = true;
            v.Play("Combat_Idle", 1f, 0f, true, 0f);
            yield return Record("Ground03-Idle-Final", 1f, true);
            Log("finalCombatSole=" + SoleHeight());
            v.reviewOverride = false;
            d.move = Vector3.forward;
            yield return Record("Ground03-Walk-Final", 2.6f, true);
            d.sprint = true;
            yield return Record("Ground03-Sprint-Final", 1.5f, true);
            Reset();
            yield return new WaitForSeconds(0.3f);
            d.jump = true;
            yield return new WaitForSeconds(0.1f);
            d.jump = false;
            yield return Record("Ground03-Land-Final", 1.8f, true);
            GameObject slope = GameObject.CreatePrimitive(PrimitiveType.Cube);
            slope.layer = LayerIndex.world.intVal;
            slope.transform.position = home + new Vector3(0f, 1f, 10f);
            slope.transform.localScale = new Vector3(8f, 0.2f, 15f);
            slope.transform.rotation = Quaternion.Euler(-10f, 0f, 0f);
            SetFoot(b, home + new Vector3(0f, 1.5f, 10f));
            yield return new WaitForSeconds(0.5f);
            yield return Record("Ground03-Slope-Final", 0.6f, true);
            UnityEngine.Object.Destroy(slope);
            Reset();
            // Health is set to maxHealth so the fall damage log measures from a full bar.
            b.healthComponent.health = b.maxHealth;
            SetFoot(b, home + Vector3.up * 40f);
            b.characterMotor.Motor.ForceUnground(0.1f);
            yield return new WaitForFixedUpdate();
            // After being placed 40 units up and ungrounded, the character is given a downward
            // speed of 40 and Substitution is forced; movement is cleared 0.2 seconds later so the
            // landing is not steered.
            b.characterMotor.velocity = Vector3.down * 40f;
            d.move = Vector3.forward;
            d.aim = Vector3.forward;
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(0.2f);
            d.move = Vector3.zero;
            // The 3 second window after reading old covers the remaining fall and the landing, and
            // the logged difference is the damage taken.
            float old = b.healthComponent.health;
            yield return new WaitForSeconds(3f);
            Log("NEW FALL AFTER SUB damage=" + (old - b.healthComponent.health));
            Log("FINISH03_DONE");
            UnityEngine.Object.Destroy(d);
            Application.Quit();
        }
        /// <summary>
        /// Presses special with no enemy present, then utility, then special with a Lemurian
        /// present, logging stock and the weapon state's type name after each press.
        /// </summary>
        private static System.Collections.IEnumerator Inputs() {
            phase = "input-no-target";
            // Each press is an 0.08 second pulse of the input flag, the same as a player tap.
            d.special = true;
            yield return new WaitForSeconds(0.08f);
            d.special = false;
            yield return new WaitForSeconds(0.2f);
            Log("empty special stock=" + b.skillLocator.special.stock + " state=" + weapon.state.GetType().Name);
            phase = "input-utility";
            d.utility = true;
            yield return new WaitForSeconds(0.08f);
            d.utility = false;
            yield return new WaitForSeconds(0.3f);
            Log("utility stock=" + b.skillLocator.utility.stock + " displacement=" + (b.footPosition - home) + " state=" + weapon.state.GetType().Name);
            Reset();
            CharacterBody target = Spawn("LemurianMaster", home + Vector3.forward * 5f, 10000f, true);
            yield return new WaitForSeconds(3f);
            Wake(target);
            yield return new WaitForSeconds(0.4f);
            phase = "input-special";
            // CanExecute is logged before the press, so a failed barrage can be told apart from a
            // skill that was not ready.
            Log("canExecute=" + b.skillLocator.special.skillDef.CanExecute(b.skillLocator.special));
            float hp = target.healthComponent.health;
            d.special = true;
            yield return new WaitForSeconds(0.08f);
            d.special = false;
            yield return Record("Actual-Input-64Palms", 3f, false);
            Log("special stock=" + b.skillLocator.special.stock + " loss=" + (hp - target.healthComponent.health) + " active=" + b.GetComponent<NejiBody>().barrage);
            Log("INPUT_DONE");
            UnityEngine.Object.Destroy(d);
            Application.Quit();
        }
        /// <summary>
        /// Retests Rotation against a pest spit, repeating until the pest takes damage or four
        /// attempts pass.
        /// </summary>
        private static System.Collections.IEnumerator PestRecheckRC02() {
            Diagnostics03.enabled = true;
            Reset();
            CharacterBody newPest = Spawn("FlyingVerminMaster", home + new Vector3(0f, 3f, 8f), 10000f, true);
            yield return new WaitForSeconds(3f);
            Wake(newPest);
            yield return new WaitForSeconds(0.3f);
            // Reflection looks up a public field named shouldMissFirstOffScreenShot on each AI
            // component and sets it false only where it exists; components without it are skipped.
            foreach (RoR2.CharacterAI.BaseAI item in ((UnityEngine.Component)newPest.master).GetComponents<RoR2.CharacterAI.BaseAI>()) {
                var field02 = item.GetType().GetField("shouldMissFirstOffScreenShot");
                if (field02 != null)
                    field02.SetValue(item, false);
            }
            RoR2.EntityStateMachine asWeapon = Enumerable.First(((UnityEngine.Component)newPest).GetComponents<RoR2.EntityStateMachine>(), (RoR2.EntityStateMachine x) => x.customName == "Weapon");
            phase = "RC02-pest-confirm";
            float before = newPest.healthComponent.health;
            float hp = b.healthComponent.health;
            // The loop runs while the pest's health still equals before, at most four times, so
            // the first attempt that damages it ends the retries.
            for (int attempt = 0; attempt < 4 && before == newPest.healthComponent.health; attempt++) {
                Reset();
                d.secondary = true;
                weapon.SetNextState(new Rotation());
                yield return new WaitForSeconds(0.1f);
                // The pest's weapon returns to main first, and after 0.1 seconds the aim is set
                // and Spit forced, so each attempt fires a new shot while Rotation is already
                // active.
                asWeapon.SetNextStateToMain();
                yield return new WaitForSeconds(0.1f);
                newPest.inputBank.aimDirection = (b.corePosition - newPest.inputBank.aimOrigin).normalized;
                asWeapon.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit());
                yield return Record("Pest-RC02-Confirmed-" + attempt, 1.1f, false);
                d.secondary = false;
                yield return new WaitForSeconds(0.15f);
            }
            // returned is the health the pest lost across all attempts, and incoming is the health
            // the player lost over the same span.
            Log("RC02_PEST_CONFIRMED returned=" + (before - newPest.healthComponent.health) + " incoming=" + (hp - b.healthComponent.health));
            Remove03(newPest);
            Log("RC02_PEST_DONE");
            Application.Quit();
        }
    }
}
