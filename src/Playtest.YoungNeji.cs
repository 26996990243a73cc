/*
 * Runs scripted checks on the character in a live run, and every step writes a tagged line through
 * Log so the results can be read back from text. ImprovementChecks is the longest sequence. It
 * covers the two Rotation variants, voice starts during SixtyFourPalms, the sound lease count,
 * reflection of three kinds of damage, then SubLifecycle and LanternCheck, a forced stage change
 * and the checks that follow it. ImprovementRetry, ImprovementSelection and Inputs are separate,
 * shorter runs. All of them share the static fields b, d, weapon, home and phase, and those must
 * be set before any sequence starts. The three sequences that end by calling Application.Quit each
 * finish a whole process.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using EntityStates;
using EntityStates.GolemMonster;
using KinematicCharacterController;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.Networking;
using RoR2.Stats;
using UnityEngine.SceneManagement;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using TMPro;
using System.Reflection;

namespace YoungNeji
{
public static partial class Playtest
{
 static IEnumerator ImprovementChecks()
 {
  Diagnostics03.enabled = true;
  // Zero regeneration means health changes only through damage, so each later loss reading is the
  // damage alone.
  b.levelRegen = b.baseRegen = 0f;
  b.RecalculateStats();
  Log("IMPROVEMENT_LOADED damage=" + b.damage + " rotation=" + Tuning.RotationDamage.Value + " palms=" + Tuning.PalmsDamage.Value + " jump=" + b.maxJumpCount);
  AkSoundEngine.StartOutputCapture(Path.Combine(Root, "Integrated-game-output.wav"));
  Log("INTEGRATED_AUDIO_START " + Time.realtimeSinceStartup);
  d.secondary = true; weapon.SetNextState(new Rotation());
  yield return Record("Rotation-FullGround", 0.6f, false); d.secondary = false; yield return new WaitForSeconds(0.3f);
  // Lifting the feet 5 units and ungrounding for 0.2 s makes the second Rotation start in the air,
  // not on the ground.
  SetFoot(b, home + Vector3.up * 5f); b.characterMotor.Motor.ForceUnground(0.2f);
  d.secondary = true; weapon.SetNextState(new Rotation());
  yield return Record("Rotation-FullAir", 0.5f, false); d.secondary = false; Reset(); yield return new WaitForSeconds(0.3f);
  var enemy = Spawn("BeetleMaster", home + Vector3.forward * 4f, 100000f, true);
  yield return new WaitForSeconds(2f); Wake(enemy);
  for (int cast = 0; cast < 3; cast++)
  {
   // The three casts differ on purpose: cast 0 uses skin 0 with effects on, cast 1 disables effect
   // spawning, and cast 2 switches to skin 1.
   Reset(); SetFoot(enemy, home + Vector3.forward * 4f); b.skinIndex = cast == 2 ? 1u : 0u;
   var before = NejiVoice.Starts; phase = "speech-" + cast;
   EffectManager.DisableAllEffectSpawning = cast == 1;
   weapon.SetNextState(new SixtyFourPalms());
   var start = Time.time; int position = 0;
   // The loop polls every 0.1 s for 6.1 s, about 61 samples, and keeps the largest voice Position
   // it sees. The voice component is looked up again on each pass, so a missing one only skips
   // that sample.
   while (Time.time - start < 6.1f) { var voice = b.GetComponent<NejiVoice>(); if (voice) position = Mathf.Max(position, voice.Position); yield return new WaitForSeconds(0.1f); }
   EffectManager.DisableAllEffectSpawning = false;
   Log("VOICE_CHECK cast=" + cast + " starts=" + (NejiVoice.Starts - before) + " maxSourceMs=" + position + " token=" + b.GetComponent<NejiVoice>().Token + " barrage=" + b.GetComponent<NejiBody>().barrage);
  }
  Reset(); Remove03(enemy); yield return new WaitForSeconds(0.2f);
  // The enemy was removed just before this cast, so it fires with no target, and the start count
  // shows whether a voice line begins anyway.
  var invalidBefore = NejiVoice.Starts; weapon.SetNextState(new SixtyFourPalms()); yield return new WaitForSeconds(0.3f);
  Log("VOICE_INVALID starts=" + (NejiVoice.Starts - invalidBefore) + " barrage=" + b.GetComponent<NejiBody>().barrage);
  // Twelve one-shots raise LocalSound.Live. Every LocalSound object is then destroyed, and the
  // count is read again one frame later because Unity finishes Object.Destroy at the end of the
  // frame.
  for (int i = 0; i < 12; i++) LocalSound.OneShot(8, b.corePosition);
  int leased = LocalSound.Live;
  foreach (var sound in Object.FindObjectsOfType<LocalSound>()) Object.Destroy(sound.gameObject);
  yield return null; Log("SOUND_LEASE teardownBefore=" + leased + " after=" + LocalSound.Live);
  yield return SubLifecycle("before-stage");
  Reset(); enemy = Spawn("GolemMaster", home + Vector3.forward * 8f, 100000f, true); yield return new WaitForSeconds(1.5f); Wake(enemy);
  // Rotation is held for 0.15 s before damage arrives, so the reflection checks run while the
  // skill is active.
  phase = "reflection"; d.secondary = true; weapon.SetNextState(new Rotation()); yield return new WaitForSeconds(0.15f);
  var hp = b.healthComponent.health; var before03 = enemy.healthComponent.health;
  // The hitscan bullet is fired from the enemy toward the body. Its proc coefficient is zero, so
  // item procs do not add to the damage being measured.
  var bullet = new BulletAttack(); bullet.owner = enemy.gameObject; bullet.origin = enemy.corePosition; bullet.aimVector = (b.corePosition - enemy.corePosition).normalized;
  bullet.maxDistance = 20f; bullet.damage = 20f; bullet.procCoefficient = 0f; bullet.radius = .15f; bullet.smartCollision = true; bullet.Fire();
  Log("REFLECT hitscan loss=" + (hp - b.healthComponent.health) + " returned=" + (before03 - enemy.healthComponent.health));
  var beam = enemy.GetComponents<EntityStateMachine>().FirstOrDefault(x => x.customName == "Weapon");
  if (beam) beam.SetNextState(new EntityStates.GolemMonster.FireLaser());
  yield return Record("Reflection-Beam-Gameplay", 1.2f, false);
  Log("REFLECT beam totalLoss=" + (hp - b.healthComponent.health));
  // The prefab array is read by reflection from a static field of ProjectileCatalog. If no prefab
  // is named "Fireball", the projectile case is skipped.
  var fireball = ((GameObject[])typeof(ProjectileCatalog).GetField("projectilePrefabs", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null)).FirstOrDefault(x => x && x.name == "Fireball");
  if (fireball)
  {
   var projectile = Object.Instantiate(fireball, b.corePosition + Vector3.forward * 1.5f, Quaternion.identity);
   projectile.GetComponent<ProjectileController>().owner = enemy.gameObject;
   // The projectile is set as the inflictor so the damage carries a projectile source. The
   // rejected flag is logged so it shows whether the hit was turned away.
   var projectileInfo = new DamageInfo { attacker = enemy.gameObject, inflictor = projectile, damage = 20f, position = b.corePosition, procCoefficient = 0f };
   b.healthComponent.TakeDamage(projectileInfo);
   Log("REFLECT projectile-explosion-interface loss=" + (hp - b.healthComponent.health) + " rejected=" + projectileInfo.rejected);
   Object.Destroy(projectile);
  }
  // This damage has no inflictor, so it is an attack of no known kind.
  var plainInfo = new DamageInfo { attacker = enemy.gameObject, damage = 10f, position = b.corePosition, procCoefficient = 0f };
  b.healthComponent.TakeDamage(plainInfo);
  Log("REFLECT unclassified-area gapLoss=" + (hp - b.healthComponent.health));
  d.secondary = false;
  yield return new WaitForSeconds(.2f); Remove03(enemy);
  yield return LanternCheck();
  Reset(); yield return new WaitForSeconds(.2f);
  var old = SceneInfo.instance.sceneDef; Log("STAGE advance from=" + old.cachedName + " to=golemplains");
  RoR2.Run.instance.AdvanceStage(SceneCatalog.FindSceneDef("golemplains"));
  yield return new WaitForSeconds(8f);
  // After the fixed 8 s, the loop waits up to 90 more one-second steps until a new scene is loaded
  // and the local user has a body, for at most 98 s in all.
  for (int i = 0; i < 90 && (!SceneInfo.instance || SceneInfo.instance.sceneDef == old || !LocalUserManager.readOnlyLocalUsersList[0].cachedBody); i++) yield return new WaitForSeconds(1f);
  b = LocalUserManager.readOnlyLocalUsersList[0].cachedBody;
  // If no body appears, the audio capture is stopped before quitting, so the wav file is still
  // closed.
  if (!b)
  {
   Log("FAIL stage body");
   AkSoundEngine.StopOutputCapture();
   Application.Quit();
   yield break;
  }
  // The visual, the Probe and the Weapon state machine are looked up again on the body fetched
  // above, because the old references belong to the body from before the stage change.
  v = b.modelLocator.modelTransform.GetComponentInChildren<Visual>();
  d = b.gameObject.AddComponent<Probe>(); d.body = b;
  weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
  foreach (var spawn in Object.FindObjectsOfType<CombatDirector>()) spawn.enabled = false;
  // The loop runs over a copy of the body list, so destroying enemies does not change the
  // collection being iterated.
  foreach (var enemies in CharacterBody.readOnlyInstancesList.ToArray()) if (enemies != b && enemies.teamComponent.teamIndex != TeamIndex.Player) NetworkServer.Destroy(enemies.gameObject);
  // The cube is raised 300 units and scaled to 100×1×100. Its top face is 0.5 above its center, so
  // the foot offset of 0.6 at the next line sets the body 0.1 above the surface.
  var floor = GameObject.CreatePrimitive(PrimitiveType.Cube); floor.layer = LayerIndex.world.intVal; floor.transform.position = b.footPosition + Vector3.up * 300f; floor.transform.localScale = new Vector3(100f, 1f, 100f);
  SetFoot(b, floor.transform.position + Vector3.up * .6f); yield return new WaitForSeconds(.5f); home = b.footPosition;
  // A large health pool, no regen and zero crit chance keep the later damage readings free of
  // random crits and health top-ups.
  b.baseMaxHealth = 100000f; b.baseRegen = 0f; b.baseCrit = 0f; b.RecalculateStats(); b.healthComponent.health = b.maxHealth;
  Log("STAGE arrived=" + SceneInfo.instance.sceneDef.cachedName);
  yield return SubLifecycle("after-stage");
  Reset(); enemy = Spawn("BeetleMaster", home + Vector3.forward * 4f, 100000f, true); yield return new WaitForSeconds(2f); Wake(enemy);
  var starts = NejiVoice.Starts; weapon.SetNextState(new SixtyFourPalms()); yield return new WaitForSeconds(.6f);
  Log("VOICE_STAGE starts=" + (NejiVoice.Starts - starts) + " position=" + b.GetComponent<NejiVoice>().Position);
  // A jump pressed 0.6 s into the barrage tests cancelling. The token and barrage logged next show
  // the state the voice and body are left in.
  d.jump = true; yield return new WaitForSeconds(.2f); d.jump = false; yield return new WaitForSeconds(.2f);
  Log("VOICE_CANCEL token=" + b.GetComponent<NejiVoice>().Token + " barrage=" + b.GetComponent<NejiBody>().barrage);
  Remove03(enemy);
  yield return ImprovementWalls(false);
  AkSoundEngine.StopOutputCapture(); Log("INTEGRATED_AUDIO_END " + Time.realtimeSinceStartup);
  // The DONE file holds a round-trip UTC timestamp, and it is written just before quitting, so it
  // exists only after a full run.
  Log("IMPROVEMENT_DONE"); File.WriteAllText(Path.Combine(Root, "DONE"), System.DateTime.UtcNow.ToString("O")); Application.Quit();
 }

 static IEnumerator SubLifecycle(string label)
 {
  for (int i = 0; i < 4; i++)
  {
   // Each cast starts from Reset with forward movement held. Cast 1 turns off effect spawning to
   // see how Substitution behaves when effects are suppressed.
   Reset(); yield return new WaitForSeconds(.2f); d.move = Vector3.forward; EffectManager.DisableAllEffectSpawning = i == 1;
   weapon.SetNextState(new Substitution()); yield return new WaitForSeconds(.06f);
   // The move distance is taken from home only 0.06 s after the cast, together with counts of live
   // smoke objects and sounds at that moment.
   Log("SUB_CHECK " + label + " cast=" + i + " moved=" + Vector3.Distance(b.footPosition, home) + " smoke=" + Object.FindObjectsOfType<Smoke04>().Length + " sound=" + LocalSound.Live + " budgetDisabled=" + EffectManager.DisableAllEffectSpawning);
   EffectManager.DisableAllEffectSpawning = false;
   // On cast 2 time is frozen. WaitForSecondsRealtime is needed here because WaitForSeconds runs
   // on scaled time and would never finish at a time scale of zero.
   if (i == 2) { Time.timeScale = 0f; yield return new WaitForSecondsRealtime(.35f); Time.timeScale = 1f; Log("SUB_PAUSE controlled timeScale resumed"); }
   yield return new WaitForSeconds(.7f);
  }
 }

 static IEnumerator ImprovementSelection()
 {
  Diagnostics03.enabled = true;
  // The play count is read before and after a 0.5 s wait, which shows whether the selection voice
  // plays again with nothing changed.
  var user = RoR2.NetworkUser.readOnlyInstancesList.First(x => x.isLocalPlayer); var idx = BodyCatalog.FindBodyIndex("HenryYoungNejiBody"); int initial = SelectionVoice.Plays;
  yield return new WaitForSeconds(.5f); Log("SELECT initial=" + initial + " stable=" + SelectionVoice.Plays);
  // The profile loadout is copied, edited to skin 1 and written back, which tests whether a skin
  // change alone starts a voice.
  var loadout = new Loadout(); user.localUser.userProfile.CopyLoadout(loadout); loadout.bodyLoadoutManager.SetSkinIndex(idx, 1u); user.localUser.userProfile.SetLoadout(loadout);
  yield return new WaitForSeconds(.5f); Log("SELECT skinRepaint plays=" + SelectionVoice.Plays);
  // Choosing Commando and then this body again makes a fresh selection. Audio is captured from
  // just before the switch until 1.6 s after it.
  AkSoundEngine.StartOutputCapture(Path.Combine(Root, "Selection-Japanese.wav")); user.SetBodyPreference(BodyCatalog.FindBodyIndex("CommandoBody")); yield return new WaitForSeconds(.2f); user.SetBodyPreference(idx); yield return new WaitForSeconds(1.6f); AkSoundEngine.StopOutputCapture();
  Log("SELECT rechoice plays=" + SelectionVoice.Plays); ScreenCapture.CaptureScreenshot(Path.Combine(Root, "Selection-ShortSkills.png"));
 }

 static IEnumerator LanternCheck()
 {
  // Yielding the Addressables handle suspends the coroutine until the load finishes, so Result can
  // be read on the next statement.
  Reset(); var handle = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC4/sadism/common/TargetDestructible.prefab"); yield return handle; var prefab = handle.Result;
  if (!prefab) { Log("FAIL lantern prefab"); yield break; } Log("LANTERN_EXACT prefab=" + prefab.name + " catalogIndex=" + BodyCatalog.FindBodyIndex("TargetDestructible") + " deathState=" + prefab.GetComponent<CharacterDeathBehavior>().deathState.stateType.FullName);
  for (int mode = 0; mode < 4; mode++)
  {
   // Each mode spawns a new target 1.8 units ahead and 1 unit up, so every mode starts against an
   // undamaged instance.
   Reset(); var go = Object.Instantiate(prefab, home + Vector3.forward * 1.8f + Vector3.up, Quaternion.identity); NetworkServer.Spawn(go); yield return new WaitForSeconds(.3f);
   var health = go.GetComponent<HealthComponent>(); var body = go.GetComponent<CharacterBody>(); body.baseMaxHealth = 10000f; body.baseRegen = 0f; body.RecalculateStats(); health.health = body.maxHealth;
   // Making the rigidbody kinematic with no gravity holds the target where it spawned, so the
   // attacks reach it.
   var rb = go.GetComponent<Rigidbody>(); if (rb) { rb.useGravity = false; rb.isKinematic = true; }
   float hp = health.health;
   phase = "lantern-" + mode;
   Log("LANTERN_INSTANCE index=" + body.bodyIndex + " team=" + body.teamComponent.teamIndex + " allow=" + Environmental053.Lantern(health));
   // Modes 0 and 1 both use GentleFist. Mode 1 first lifts the feet 0.6 units and ungrounds, so
   // the strike starts in the air.
   if (mode < 2)
   {
    if (mode == 1) { SetFoot(b, home + Vector3.up * .6f); b.characterMotor.Motor.ForceUnground(.2f); }
    weapon.SetNextState(new GentleFist()); yield return new WaitForSeconds(.4f);
   }
   if (mode == 2) { d.secondary = true; weapon.SetNextState(new Rotation()); yield return new WaitForSeconds(.3f); d.secondary = false; }
   if (mode == 3)
   {
    var enemy = Spawn("BeetleMaster", home + new Vector3(1f, 0f, 2.5f), 10000f, true); yield return new WaitForSeconds(.8f); Wake(enemy);
    // FinalImpact053 is run against a nearby enemy with an empty dictionary, so any damage to the
    // target is collateral from that impact.
    new FinalImpact053(b, enemy.healthComponent, enemy.corePosition).Execute(new System.Collections.Generic.Dictionary<HealthComponent, float>());
    yield return new WaitForSeconds(.1f); Remove03(enemy);
   }
   Log("LANTERN_DAMAGE mode=" + mode + " loss=" + (hp - health.health));
   Capture(Path.Combine(Root, "Lantern-" + mode + ".png"), false);
   // The check passes a one-entry list holding only this target.
   Log("LANTERN cinematicEligible=" + Combat.CanBegin(b, new System.Collections.Generic.List<HealthComponent>{health}));
   NetworkServer.Destroy(go); yield return new WaitForSeconds(.2f);
  }
 }

 static IEnumerator ImprovementRetry()
 {
  Diagnostics03.enabled = true; phase = "failed-placement-retry"; Reset(); var handle = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC4/sadism/common/TargetDestructible.prefab"); yield return handle;
  var enemy = Spawn("BeetleMaster", home + Vector3.forward * 3f, 10000f, true); yield return new WaitForSeconds(2f); Wake(enemy);
  // The enemy is raised 4 units, and one physics step is awaited so its colliders are at the new
  // position before any geometry query.
  SetFoot(enemy, home + Vector3.forward * 3f + Vector3.up * 4f); yield return new WaitForFixedUpdate();
  var geometry = TargetGeometry053.Nearest(enemy.healthComponent, enemy.corePosition + Vector3.right * 5f);
  // The impact point is the surface point of the enemy nearest a spot 5 units to its right, then
  // pushed 0.02 units further right so it sits just outside that surface.
  var impact = geometry.ClosestPoint(enemy.corePosition + Vector3.right * 5f) + Vector3.right * .02f;
  var lantern = Object.Instantiate(handle.Result, impact + Vector3.right * 2f, Quaternion.identity); NetworkServer.Spawn(lantern); yield return new WaitForSeconds(.25f);
  var body04 = lantern.GetComponent<Rigidbody>(); if (body04) { body04.useGravity = false; body04.isKinematic = true; }
  // The position is set again after the rigidbody was made kinematic. Physics.SyncTransforms
  // passes the change to the physics engine so the queries below see it at once.
  lantern.transform.position = impact + Vector3.right * 2f; Physics.SyncTransforms();
  var health = lantern.GetComponent<HealthComponent>(); var body = health.body; body.baseMaxHealth = 10000f; body.RecalculateStats(); health.health = body.maxHealth; float before = health.health;
  var corrected = TargetGeometry053.Point(health, impact);
  // The overlap flag reports whether any hurtbox of the target lies within 6 units of the impact,
  // checked beside the corrected point and line-of-sight results.
  Log("LANTERN_RETRY geometry impact=" + impact + " target=" + corrected + " distance=" + Vector3.Distance(impact, corrected) + " clear=" + TargetGeometry053.Line(impact, corrected, health) + " overlap=" + Physics.OverlapSphere(impact, 6f, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide).Any(c => c.GetComponent<HurtBox>() && c.GetComponent<HurtBox>().healthComponent == health));
  new FinalImpact053(b, enemy.healthComponent, impact).Execute(new System.Collections.Generic.Dictionary<HealthComponent, float>());
  yield return new WaitForSeconds(.1f); Log("LANTERN_RETRY loss=" + (before - health.health) + " eligible=" + Combat.CanBegin(b, new System.Collections.Generic.List<HealthComponent>{health}));
  Capture(Path.Combine(Root, "Lantern-Collateral-Retry.png"), false); NetworkServer.Destroy(lantern); Remove03(enemy);
  yield return ImprovementWalls(true); Log("RETRY_DONE"); File.WriteAllText(Path.Combine(Root, "DONE"), System.DateTime.UtcNow.ToString("O")); Application.Quit();
 }

 static IEnumerator Inputs()
 {
  // Special is pressed for 0.08 s with no enemy present, so the stock and state show how the skill
  // acts without a target.
  phase = "input-no-target"; d.special = true; yield return new WaitForSeconds(.08f); d.special = false; yield return new WaitForSeconds(.2f);
  Log("empty special stock=" + b.skillLocator.special.stock + " state=" + weapon.state.GetType().Name);
  phase = "input-utility"; d.utility = true; yield return new WaitForSeconds(.08f); d.utility = false; yield return new WaitForSeconds(.3f);
  Log("utility stock=" + b.skillLocator.utility.stock + " displacement=" + (b.footPosition - home) + " state=" + weapon.state.GetType().Name);
  // The Lemurian gets 3 s to settle and 0.4 s after waking, so it is active when Special is
  // pressed.
  Reset(); var target = Spawn("LemurianMaster", home + Vector3.forward * 5f, 10000f, true); yield return new WaitForSeconds(3f); Wake(target); yield return new WaitForSeconds(.4f);
  phase = "input-special";
  Log("canExecute=" + b.skillLocator.special.skillDef.CanExecute(b.skillLocator.special));
  float hp = target.healthComponent.health;
  d.special = true; yield return new WaitForSeconds(.08f); d.special = false;
  // Three seconds of recording cover the barrage started by the real input, and the target's
  // health loss is measured across that window.
  yield return Record("Actual-Input-64Palms", 3f, false);
  Log("special stock=" + b.skillLocator.special.stock + " loss=" + (hp - target.healthComponent.health) + " active=" + b.GetComponent<NejiBody>().barrage);
  Log("INPUT_DONE"); Object.Destroy(d); Application.Quit();
 }
}
}
