/*
 * Runs scripted coroutine scenarios on the local player's body, spawning enemies, starting weapon
 * states directly or setting fields on the attached Probe, then logging tallies that damage
 * handlers subscribed to Combat.OnDamage collect. Static fields hold the state the scenarios and
 * handlers share: the current body, its weapon state machine, the home position, the phase label
 * and per-case hit and damage counters that each case zeroes before it starts. AudioStage053
 * advances the stage partway through and rebuilds b, d, v, weapon and home for the new body before
 * going on. Each coroutine calls Application.Quit when it finishes.
 */
using BepInEx;
using BepInEx.Configuration;
using HG;
using RoR2;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace YoungNeji
{
    public static partial class Playtest
    {
        /// <summary>
        /// Hit and damage totals for Candidate02, raised by its handler for any damage dealt by b.
        /// Each case zeroes them before its cast.
        /// </summary>
        static int strikes02;
        static float damage02;
        /// <summary>
        /// Totals for AudioFinal03, raised only by damage from b whose key starts with "palms-".
        /// </summary>
        static int hits03;
        static float damage03;
        static Texture2D shirtOrigP2;
        static Texture2D shirtNewP2;
        static string evA;
        static Vector3 fwA;
        static Vector3 rtA;
        static Vector3 witnessPos;
        static Vector3 witnessLook;
        static Vector3 logAt;
        static Camera camA;
        static RenderTexture rtTexA;
        static Texture2D texA;
        /// <summary>
        /// Label of the running case, used as the log prefix and, in AudioStage053, as the capture
        /// file name.
        /// </summary>
        static string phase;
        static CharacterBody b;
        static Probe d;
        static Visual v;
        /// <summary>
        /// Foot position that spawns and displacement readings are offset from. AudioStage053 sets
        /// it again after arriving on the new stage.
        /// </summary>
        static Vector3 home;
        /// <summary>
        /// The body's state machine named Weapon. Setting its next state starts a skill without any
        /// input.
        /// </summary>
        static EntityStateMachine weapon;
        static int contactsRC02;
        static int strikesRC02;
        static float firstRC02;
        static float lastRC02;
        static float startRC02;
        /// <summary>
        /// Per-cast figures printed in the AUDIO053_RESULT line.
        /// </summary>
        static int count053;
        static int duplicates053;
        static int collateral053;
        static int duplicates;
        static float castStart;
        static float lastContact;
        static string resultEnd;
        public static bool RotationArtBaseline;
        public static int RotationArtVariant;

        /// <summary>
        /// Puts every state machine named Body on the enemy into its main state. It is called after
        /// each spawn's settle delay.
        /// </summary>
        static void Wake(CharacterBody e) {
            foreach (var f in e.GetComponents<EntityStateMachine>())
                if (f.customName == "Body") f.SetNextStateToMain();
        }

        /// <summary>
        /// Casts SixtyFourPalms once for each skin index, 0 and 1, against a fresh 10000-health
        /// Lemurian, capturing Wwise output to one wav per skin alongside the recording. It then
        /// captures one forward Substitution cast and quits. The lambda handler cannot be
        /// unsubscribed, so the totals are zeroed just before each cast to keep earlier hits out.
        /// </summary>
        static IEnumerator AudioFinal03() {
            Diagnostics03.enabled = true;
            Combat.OnDamage += (k, o, h, d) => { if (o == b && k.StartsWith("palms-")) { hits03++; damage03 += d; } };
            // The skin number goes into the phase label and every file name, so the two passes
            // write separate outputs.
            foreach (uint skin in new uint[] { 0, 1 }) {
                Reset();
                b.skinIndex = skin;
                // Empties NejiBody.points so that nothing from the previous pass carries over.
                b.GetComponent<NejiBody>().points.Clear();
                var enemy = Spawn("LemurianMaster", home + Vector3.forward * 5, 10000, true);
                yield return new WaitForSeconds(3f);
                Wake(enemy);
                yield return new WaitForSeconds(.2f);
                phase = "delivered03-" + skin;
                hits03 = 0;
                damage03 = 0f;
                // Capture starts before the state is set and stops after Record returns, so the
                // wav spans the whole recorded cast.
                AkSoundEngine.StartOutputCapture(System.IO.Path.Combine(Root, "Delivered03-" + skin + ".wav"));
                weapon.SetNextState(new SixtyFourPalms());
                yield return Record("Delivered64Palms03-" + skin, 5.9f);
                AkSoundEngine.StopOutputCapture();
                // barrage is read after the 5.9 s window, which shows whether the flag is still
                // set once the cast time has passed.
                Log(phase + " hits=" + hits03 + " damage=" + damage03 + " protection=" + b.GetComponent<NejiBody>().barrage);
                Remove03(enemy);
            }
            Reset();
            yield return new WaitForSeconds(.2f);
            AkSoundEngine.StartOutputCapture(System.IO.Path.Combine(Root, "Substitution03.wav"));
            d.move = Vector3.forward;
            weapon.SetNextState(new Substitution());
            yield return Record("DeliveredSub03", 1f);
            AkSoundEngine.StopOutputCapture();
            Log("AUDIOFINAL03_DONE");
            UnityEngine.Object.Destroy(d);
            Application.Quit();
        }

        /// <summary>
        /// Runs five SixtyFourPalms casts for each of two skin indices on each of two stages, 20 in
        /// all. Each cast logs the counters, the highest voice playback position, the last playing
        /// id and how many VictoryPlayed events fired during it. Between the two stage passes it
        /// advances the run and rebuilds the shared fields around the new body on a raised
        /// platform. Three follow-up coroutines run afterwards.
        /// </summary>
        static IEnumerator AudioStage053() {
            Diagnostics03.enabled = true;
            Combat.OnDamage += Track053;
            int victories = 0;
            // Victories are counted across the whole run. Each cast notes the count before it
            // starts and logs the difference as endings.
            NejiVoice.VictoryPlayed += (skin, index, id) => {
                victories++;
                Log("AUDIO053 ending language=" + skin + " index=" + index + " id=" + id);
            };
            for (int stage = 0; stage < 2; stage++) {
                if (stage == 1) {
                    Reset();
                    yield return new WaitForSeconds(.2f);
                    // The old scene definition is kept so the wait loop can tell when the scene
                    // has really changed.
                    var old = SceneInfo.instance.sceneDef;
                    Log("STAGE053 advancing from=" + old.cachedName);
                    RoR2.Run.instance.AdvanceStage(RoR2.Run.instance.nextStageScene);
                    yield return new WaitForSeconds(8f);
                    // After the fixed 8 s, polls once a second for up to 90 s until a SceneInfo
                    // exists with a different sceneDef and the first local user has a body. If it
                    // times out with a body but the same scene, the run carries on.
                    for (int t = 0; t < 90 && (!SceneInfo.instance || SceneInfo.instance.sceneDef == old || !LocalUserManager.readOnlyLocalUsersList[0].cachedBody); t++)
                        yield return new WaitForSeconds(1f);
                    // b, v, d and weapon still refer to the previous stage's body, so each is
                    // rebuilt here, including a fresh Probe.
                    b = LocalUserManager.readOnlyLocalUsersList[0].cachedBody;
                    if (!b) {
                        Log("FAIL053 stage body missing");
                        Application.Quit();
                        yield break;
                    }
                    v = b.modelLocator.modelTransform.GetComponentInChildren<Visual>();
                    d = b.gameObject.AddComponent<Probe>();
                    d.body = b;
                    weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
                    // Disabling every CombatDirector and destroying all non-player bodies leaves
                    // only the enemies this script spawns.
                    foreach (var x in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) x.enabled = false;
                    foreach (var x in CharacterBody.readOnlyInstancesList.ToArray())
                        if (x != b && x.teamComponent.teamIndex != TeamIndex.Player) NetworkServer.Destroy(x.gameObject);
                    // A 100 x 1 x 100 world-layer cube placed 300 units above the player. The foot
                    // goes 0.6 above its centre, just over the top face at 0.5.
                    var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    floor.layer = LayerIndex.world.intVal;
                    floor.transform.position = b.footPosition + Vector3.up * 300f;
                    floor.transform.localScale = new Vector3(100f, 1f, 100f);
                    SetFoot(b, floor.transform.position + Vector3.up * .6f);
                    yield return new WaitForSeconds(.5f);
                    // home is taken after the half-second wait, once the body has settled on the
                    // cube.
                    home = b.footPosition;
                    // Very high health, zero crit and zero regen keep the body alive for all the
                    // casts and the damage numbers repeatable.
                    b.baseMaxHealth = 100000f;
                    b.baseCrit = 0f;
                    b.baseRegen = 0f;
                    b.RecalculateStats();
                    b.healthComponent.health = b.maxHealth;
                    Log("STAGE053 arrived=" + SceneInfo.instance.sceneDef.cachedName + " stageCount=" + RoR2.Run.instance.stageClearCount + " body=" + b.GetInstanceID());
                }
                // The cast index selects the mode. Cast 1 uses a 20-health wisp and a 2.6 s window
                // (clear). Cast 3 jumps 0.85 s in with a 2.6 s window (cancel). Casts 0, 2 and 4
                // run 6.2 s against a 100000-health wisp (full). Each stage therefore runs 6 full,
                // 2 clear and 2 cancel, which over two stages gives the 12, 4 and 4 in the final
                // summary.
                for (uint language = 0; language < 2; language++) for (int cast = 0; cast < 5; cast++) {
                    Reset();
                    yield return new WaitForSeconds(.25f);
                    b.skinIndex = language;
                    Clear053();
                    phase = "audio053-s" + stage + "-l" + language + "-c" + cast;
                    var enemy = Spawn("WispMaster", home + new Vector3(0f, 3f, 5f), cast == 1 ? 20 : 100000, true);
                    yield return new WaitForSeconds(.65f);
                    Wake(enemy);
                    yield return new WaitForSeconds(.2f);
                    int beforeVictory = victories;
                    AkSoundEngine.StartOutputCapture(System.IO.Path.Combine(Root, phase + ".wav"));
                    float start = Time.time;
                    weapon.SetNextState(new SixtyFourPalms());
                    // Sampled every 0.05 s: maxPosition keeps the largest Position seen while
                    // Token is non-zero, and playing keeps the last non-zero Playing id.
                    int maxPosition = 0; uint playing = 0;
                    bool cancel = false;
                    float duration = cast == 1 || cast == 3 ? 2.6f : 6.2f;
                    while (Time.time - start < duration) {
                        // Only cast 3 sets jump, once, after 0.85 s. The loop does not clear it
                        // again.
                        if (cast == 3 && !cancel && Time.time - start > .85f) {
                            cancel = true;
                            d.jump = true;
                        }
                        var voice = b.GetComponent<NejiVoice>();
                        if (voice) {
                            if (voice.Token != 0) maxPosition = Mathf.Max(maxPosition, voice.Position);
                            if (voice.Playing != 0) playing = voice.Playing;
                        }
                        yield return new WaitForSeconds(.05f);
                    }
                    AkSoundEngine.StopOutputCapture();
                    Log("AUDIO053_RESULT stage=" + stage + " language=" + language + " cast=" + cast + " mode=" + (cast == 1 ? "clear" : cast == 3 ? "cancel" : "full") + " count=" + count053 + " duplicate=" + duplicates053 + " sourceMaxMs=" + maxPosition + " lastID=" + playing + " endings=" + (victories - beforeVictory) + " protected=" + b.GetComponent<NejiBody>().barrage);
                    Remove03(enemy);
                }
            }
            Log("AUDIO_STAGE053_DONE totalActivations=20 languages=2 full=12 clear=4 cancel=4 stages=2");
            // The three follow-up coroutines run in this order before the application quits.
            yield return Counters053();
            yield return Eggs053();
            yield return Edge053();
            Log("FINAL053_DONE");
            Application.Quit();
        }

        /// <summary>
        /// Works through walking and strafing, double-jump flips, Substitution displacement (open,
        /// without a new move, into a wall and airborne), primary combos at two attack speeds,
        /// Rotation contact, SixtyFourPalms input variants and cancels, stored points, target
        /// redirect, exhaustion and finally a normally spawned enemy. Each step is logged, with an
        /// expected figure where one is given.
        /// </summary>
        static IEnumerator Candidate02() {
            b.baseRegen = 0f;
            b.levelRegen = 0f;
            b.RecalculateStats();
            // Counts every damage event from b whatever its key, unlike the palms-only handler in
            // AudioFinal03.
            Combat.OnDamage += (k, o, h, d) => { if (o == b) { strikes02++; damage02 += d; } };
            Log("LOADED primary=" + string.Join(",", Tuning.Primary.Select(x => x.Value)) + " rotation=" + Tuning.RotationDamage.Value + " palms=" + Tuning.PalmsDamage.Value + " duration=" + Tuning.PalmsDuration.Value + " sub=" + Tuning.SubDistance.Value);

            phase = "walk";
            d.move = Vector3.forward;
            yield return Record("Walk-Side", 3.8f, true);
            yield return Record("Gameplay-Walk", 2.5f);
            d.move = Vector3.left;
            yield return Record("Strafe-Left", 1.4f);
            d.move = Vector3.right;
            yield return Record("Strafe-Right", 1.4f);
            d.move = Vector3.back;
            yield return Record("Backward", 1.4f, true);

            Reset();
            // Each mode taps jump twice for 0.08 s each. NearLanding waits 1 s instead of 0.3 s
            // before the second tap, and Steering turns the move to the right after it.
            foreach (string mode in new[] { "Stationary", "Moving", "Steering", "NearLanding" }) {
                phase = "flip-" + mode;
                Reset();
                yield return new WaitForSeconds(.3f);
                d.move = mode == "Stationary" ? Vector3.zero : Vector3.forward;
                d.jump = true;
                yield return new WaitForSeconds(.08f);
                d.jump = false;
                yield return new WaitForSeconds(mode == "NearLanding" ? 1f : .3f);
                d.jump = true;
                yield return new WaitForSeconds(.08f);
                d.jump = false;
                if (mode == "Steering") d.move = Vector3.right;
                yield return Record("Flip-" + mode, 1.7f, true);
                Log(phase + " endclip=" + v.current + " grounded=" + b.characterMotor.isGrounded + " jumps=" + b.characterMotor.jumpCount);
            }

            Reset();
            yield return new WaitForSeconds(.3f);
            phase = "sub24-open";
            d.move = Vector3.forward;
            weapon.SetNextState(new Substitution());
            yield return Record("Substitution-24m", .6f);
            // Displacement is foot position minus home, logged as a vector.
            Log("sub24-open displacement=" + (b.footPosition - home));
            Reset();
            yield return new WaitForSeconds(.2f);
            phase = "sub24-back";
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(.2f);
            Log("sub24-back displacement=" + (b.footPosition - home));
            Reset();
            // A 10 x 8 x 0.4 world-layer slab 10 units ahead. SyncTransforms lets physics queries
            // see it before the forward Substitution cast.
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.layer = LayerIndex.world.intVal;
            wall.transform.position = home + new Vector3(0f, 3f, 10f);
            wall.transform.localScale = new Vector3(10f, 8f, .4f);
            Physics.SyncTransforms();
            d.move = Vector3.forward;
            phase = "sub24-wall";
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(.2f);
            Log("sub24-wall displacement=" + (b.footPosition - home));
            UnityEngine.Object.Destroy(wall);

            Reset();
            yield return new WaitForSeconds(.2f);
            // The foot is raised 8 units and the aim tilted 0.4 upward so the cast starts in the
            // air. The log shows jumpCount before and after.
            SetFoot(b, home + Vector3.up * 8f);
            d.move = Vector3.forward;
            d.aim = new Vector3(0f, .4f, 1f).normalized;
            int oldJumps = b.characterMotor.jumpCount;
            phase = "sub24-air";
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(.2f);
            Log("sub24-air displacement=" + (b.footPosition - home) + " jumps=" + oldJumps + "->" + b.characterMotor.jumpCount);

            Reset();
            var target = Spawn("LemurianMaster", home + Vector3.forward * 1.8f, 10000f, true);
            yield return new WaitForSeconds(3f);
            Wake(target);
            yield return new WaitForSeconds(.3f);
            // Speeds 1 and 2 give windows of 2.1/1 + 0.2 = 2.3 s and 2.1/2 + 0.2 = 1.25 s. Both
            // runs are compared with the same expected total of 468.
            foreach (float speed in new[] { 1f, 2f }) {
                Reset();
                // Putting the target back 1.8 units ahead on each pass keeps the distance the same
                // for both speeds.
                SetFoot(target, home + Vector3.forward * 1.8f);
                b.baseAttackSpeed = speed;
                b.RecalculateStats();
                strikes02 = 0;
                damage02 = 0f;
                phase = "primary02-" + speed;
                d.attack = true;
                yield return Record("Primary02-" + speed, (2.1f / speed) + .2f);
                d.attack = false;
                yield return new WaitForSeconds(.2f);
                Log(phase + " hits=" + strikes02 + " total=" + damage02 + " expected=468");
            }
            b.baseAttackSpeed = 1f;
            b.RecalculateStats();
            Reset();
            SetFoot(target, home + Vector3.forward * 2f);
            phase = "rotation-contact02";
            strikes02 = 0;
            damage02 = 0f;
            d.secondary = true;
            weapon.SetNextState(new Rotation());
            yield return Record("Rotation02", 1.05f);
            d.secondary = false;
            yield return new WaitForSeconds(.1f);
            Log("rotation-contact02 pulses=" + strikes02 + " total=" + damage02 + " perPulseExpected=39 protected=" + b.GetComponent<NejiBody>().rotating);

            // Held-Japanese keeps special held and uses skin 1. Fast-LowFPS uses attack speed 4, a
            // 20 fps cap and a 4.1 s window. Preheld holds jump and sprint for 0.12 s before the
            // press. The Cancel modes press jump, sprint or utility 0.8 s in and, 0.12 s later,
            // log barrage, vertical velocity, sprinting and the weapon state.
            foreach (string mode in new[] { "Tap-English", "Held-Japanese", "Fast-LowFPS", "Preheld-Jump-Sprint", "Cancel-Jump", "Cancel-Sprint", "Cancel-Substitution" }) {
                Reset();
                SetFoot(target, home + Vector3.forward * 6f);
                target.healthComponent.health = target.maxHealth;
                b.GetComponent<NejiBody>().points.Clear();
                yield return new WaitForSeconds(.25f);
                b.skinIndex = mode == "Held-Japanese" ? 1u : 0u;
                b.baseAttackSpeed = mode == "Fast-LowFPS" ? 4 : 1;
                b.RecalculateStats();
                if (mode == "Fast-LowFPS") Application.targetFrameRate = 20;
                if (mode == "Preheld-Jump-Sprint") {
                    d.jump = d.sprint = true;
                    yield return new WaitForSeconds(.12f);
                }
                // Special stock is set to 1 for every mode so each press has a charge available.
                b.skillLocator.special.stock = 1;
                strikes02 = 0;
                damage02 = 0f;
                phase = "palms02-" + mode;
                AkSoundEngine.StartOutputCapture(System.IO.Path.Combine(Root, mode + ".wav"));
                d.special = true;
                yield return new WaitForSeconds(.08f);
                if (mode != "Held-Japanese") d.special = false;
                if (mode.StartsWith("Cancel")) {
                    yield return new WaitForSeconds(.8f);
                    if (mode == "Cancel-Jump") d.jump = true;
                    else if (mode == "Cancel-Sprint") d.sprint = true;
                    else { d.utility = true; b.skillLocator.utility.stock = 1; }
                    yield return new WaitForSeconds(.12f);
                    Log(mode + " active=" + b.GetComponent<NejiBody>().barrage + " jumpVelocity=" + b.characterMotor.velocity.y + " sprint=" + b.isSprinting + " state=" + weapon.state.GetType().Name);
                    d.jump = d.sprint = d.utility = false;
                    yield return new WaitForSeconds(.5f);
                } else yield return Record("64Palms-" + mode, mode == "Fast-LowFPS" ? 4.1f : 5.8f);
                AkSoundEngine.StopOutputCapture();
                Log(phase + " strikes=" + strikes02 + " total=" + damage02 + " protection=" + b.GetComponent<NejiBody>().barrage + " stock=" + b.skillLocator.special.stock);
                d.special = false;
                // -1 returns Unity to its default frame rate after the 20 fps cap.
                Application.targetFrameRate = -1;
            }

            b.baseAttackSpeed = 1f;
            b.RecalculateStats();
            Reset();
            SetFoot(target, home + Vector3.forward * 5f);
            target.healthComponent.health = target.maxHealth;
            // Eight points are added against the target before the cast. The log compares the
            // total with 2016 and reports how many points remain.
            for (int i = 0; i < 8; i++) b.GetComponent<NejiBody>().AddPoint(target.healthComponent);
            phase = "palms02-points";
            strikes02 = 0;
            damage02 = 0f;
            weapon.SetNextState(new SixtyFourPalms());
            yield return new WaitForSeconds(5.8f);
            Log("points hits=" + strikes02 + " total=" + damage02 + " expected=2016 remaining=" + b.GetComponent<NejiBody>().points.Count);

            Reset();
            // The first target, at 30 health, stands 3 units left and a fresh 10000-health second
            // one 3 units right. The log shows whether the first died and how much the second
            // lost.
            SetFoot(target, home + new Vector3(-3f, 0f, 5f));
            target.healthComponent.health = 30f;
            var second = Spawn("LemurianMaster", home + new Vector3(3f, 0f, 5f), 10000f, true);
            yield return new WaitForSeconds(3f);
            Wake(second);
            yield return new WaitForSeconds(.3f);
            phase = "palms02-redirect";
            strikes02 = 0;
            damage02 = 0f;
            weapon.SetNextState(new SixtyFourPalms());
            yield return Record("64Palms-Redirect02", 5.8f);
            Log("redirect hits=" + strikes02 + " firstAlive=" + target.healthComponent.alive + " secondLoss=" + (second.maxHealth - second.healthComponent.health));

            Reset();
            SetFoot(second, home + Vector3.forward * 6f);
            // With the only remaining enemy at 20 health, the log after 0.9 s shows the strike
            // count, whether barrage is cleared and the weapon state.
            second.healthComponent.health = 20f;
            phase = "palms02-exhausted";
            strikes02 = 0;
            weapon.SetNextState(new SixtyFourPalms());
            yield return new WaitForSeconds(.9f);
            Log("all-dead strikes=" + strikes02 + " clean=" + !b.GetComponent<NejiBody>().barrage + " state=" + weapon.state.GetType().Name);

            Reset();
            yield return new WaitForSeconds(.5f);
            // Counts SubstitutionLog objects still in the scene after all the Substitution casts.
            Log("logs-active=" + UnityEngine.Object.FindObjectsOfType<SubstitutionLog>().Length);

            phase = "earlystage-natural-enemy";
            // Unlike the other spawns, this one passes 0 and false. The log records its level and
            // health next to the player's level, damage and Tier1 item count.
            var normal = Spawn("LemurianMaster", home + Vector3.forward * 1.8f, 0f, false);
            yield return new WaitForSeconds(3f);
            Log("earlystage difficulty=" + RoR2.Run.instance.selectedDifficulty + " playerLevel=" + b.level + " enemyLevel=" + normal.level + " enemyHealth=" + normal.maxHealth + " damage=" + b.damage + " items=" + b.inventory.GetTotalItemCountOfTier(ItemTier.Tier1));
            d.attack = true;
            d.stopAt = 99;
            yield return Record("Earlystage-Combat02", 3f);
            d.attack = false;
            Log("normal-enemy alive=" + normal.healthComponent.alive);
            Log("CANDIDATE02_DONE");
            UnityEngine.Object.Destroy(d);
            Application.Quit();
        }

        /// <summary>
        /// Destroys the master when there is one, then the body. A null or already destroyed body
        /// fails the Unity bool check and is skipped.
        /// </summary>
        static void Remove03(CharacterBody x) {
            if (x) { if (x.master) UnityEngine.Object.Destroy(x.master.gameObject); UnityEngine.Object.Destroy(x.gameObject); }
        }
    }
}
