/*
 * Coroutines that stage scripted scenarios against spawned enemies, drive entity states through d
 * and weapon, wait fixed real-time intervals, and write measurements through Log as tagged lines
 * such as COUNTER053, CLEANUP and DEATH_RESULT. They share the partial class's static fields (b,
 * d, v, weapon, home, phase), and most tests call Reset before staging each scenario.
 * ReliabilityCheck, ReliabilityCleanup and Smoke02 end with Application.Quit, so any of them must
 * be the last coroutine run. DeathReliabilitySuite rebinds b, v, d and weapon after every respawn,
 * so code after it sees the new instances.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using EntityStates.Merc;
using HG;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace YoungNeji {
public static partial class Playtest {
	/// <summary>
	/// Runs seven counter scenarios in order. The test string picks the enemy master, a spawn
	/// height of 3 for brass, wisp and pest, a distance of 8 for brass-close and pest and 14
	/// otherwise, and the attack that is forced. Combat.traceDefense stays on for the whole loop
	/// and is switched off only after the last scenario.
	/// </summary>
	static IEnumerator Counters053() {
		Combat.traceDefense = true;
		foreach (string test in new[] {"brass-close", "brass-moving", "templar", "guard", "wisp", "golem", "pest"}) {
			Reset(); yield return new WaitForSeconds(0.3f); phase = test;
			string species = test.StartsWith("brass") ? "BellMaster" : test == "templar" ? "ClayBruiserMaster" : test == "guard" ? "BeetleGuardMaster" : test == "wisp" ? "WispMaster" : test == "golem" ? "GolemMaster" : "FlyingVerminMaster";
			float distance = test == "brass-close" || test == "pest" ? 8f : 14f;
			CharacterBody enemy = Spawn(species, home + new Vector3(0f, test.StartsWith("brass") || test == "wisp" || test == "pest" ? 3f : 0f, distance), 10000f, true);
			yield return new WaitForSeconds(2f); Wake(enemy); yield return new WaitForSeconds(0.3f);
			foreach (BaseAI ai in enemy.master.GetComponents<BaseAI>()) {
				// Reflection lets AI types without a shouldMissFirstOffScreenShot field be skipped
				// silently. Where the field exists, it is set to false.
				FieldInfo f = ai.GetType().GetField("shouldMissFirstOffScreenShot"); if (f != null) f.SetValue(ai, false);
			}
			// The enemy's aim is pointed at b.corePosition immediately, before the 0.15 s wait.
			enemy.inputBank.aimDirection = (b.corePosition - enemy.inputBank.aimOrigin).normalized;
			EnemyAim053 aim = enemy.gameObject.AddComponent<EnemyAim053>(); aim.target = b; aim.fire = test == "templar";
			yield return new WaitForSeconds(0.15f);
			// Both health values are snapshotted after the wait and just before Rotation starts,
			// so the logged losses cover only the counter window.
			float hp = b.healthComponent.health, ehp = enemy.healthComponent.health; d.secondary = true;
			weapon.SetNextState(new Rotation()); yield return new WaitForSeconds(0.1f);
			// The guard's attack runs on its Body state machine and every other enemy's on its
			// Weapon machine. First throws if the named machine is missing.
			EntityStateMachine state = enemy.GetComponents<EntityStateMachine>().First(x => x.customName == (test == "guard" ? "Body" : "Weapon"));
			// The brass cases do not force an entity state. They fire the BellBall prefab through
			// ProjectileManager at three times the enemy's damage. First throws if no prefab has
			// that name.
			if (test.StartsWith("brass")) { var prefab = ProjectileCatalog.projectilePrefabs.First(x => x.name == "BellBall"); Log("BRASS prefab=" + prefab.name);
				ProjectileManager.instance.FireProjectile(prefab, enemy.corePosition + Vector3.up, Util.QuaternionSafeLookRotation(b.corePosition - enemy.corePosition), enemy.gameObject, enemy.damage * 3f, 0f, false, DamageColorIndex.Default);
				if (test == "brass-moving") enemy.gameObject.AddComponent<MovingFixture04>();
			}
			if (test == "templar") state.SetNextState(new EntityStates.ClayBruiser.Weapon.MinigunFire());
			if (test == "guard") enemy.GetComponents<EntityStateMachine>().First(x => x.customName == "Body").SetNextState(new EntityStates.BeetleGuardMonster.FireSunder());
			if (test == "wisp") state.SetNextState(new EntityStates.Wisp1Monster.FireEmbers());
			// FireLaser gets an explicit laserDirection, aimed from the enemy's aim origin toward
			// b.corePosition.
			if (test == "golem") state.SetNextState(new EntityStates.GolemMonster.FireLaser { laserDirection = (b.corePosition - enemy.inputBank.aimOrigin).normalized });
			if (test == "pest") state.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit());
			yield return Record("053-counter-" + test, 2.8f, false);
			// The pest gets up to three retries, and each runs only while its health is still at
			// or above the ehp snapshot. A retry releases d.secondary and returns weapon to main.
			// It then restarts Rotation, resets the enemy's Weapon machine and forces Spit again.
			if (test == "pest") for (int attempt = 0; attempt < 3 && enemy.healthComponent.health >= ehp; attempt++) {
					d.secondary = false; weapon.SetNextStateToMain(); yield return new WaitForSeconds(0.2f);
					d.secondary = true; weapon.SetNextState(new Rotation()); state.SetNextStateToMain(); yield return new WaitForSeconds(0.1f);
					state.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit()); yield return Record("053-pest-retry-" + attempt, 1.2f, false);
				}
			// Losses are logged twice: once while d.secondary is still held and again 0.2 s after
			// release. Damage that lands after release shows up as the difference between the two
			// lines.
			Log("COUNTER_ACTIVE053 " + test + " playerLoss=" + (hp - b.healthComponent.health) + " enemyLoss=" + (ehp - enemy.healthComponent.health));
			d.secondary = false; yield return new WaitForSeconds(0.2f);
			Log("COUNTER053 " + test + " playerLoss=" + (hp - b.healthComponent.health) + " enemyLoss=" + (ehp - enemy.healthComponent.health));
			Remove03(enemy);
		}
		Combat.traceDefense = false;
	}

	/// <summary>
	/// Spawns a VultureEggBody 1.5 units in front of home twice, hitting it first with GentleFist
	/// and then with Rotation. Each pass logs hurtbox count, Combat.Enemy eligibility, health loss,
	/// survival and the NejiBody point count.
	/// </summary>
	static IEnumerator Eggs053() {
		Reset(); yield return new WaitForSeconds(0.3f);
		GameObject prefab = BodyCatalog.FindBodyPrefab("VultureEggBody");
		foreach (bool rotation in new[] { false, true }) {
			var g = Object.Instantiate(prefab, home + Vector3.forward * 1.5f, Quaternion.identity);
			NetworkServer.Spawn(g); var egg = g.GetComponent<CharacterBody>();
			yield return new WaitForSeconds(0.5f); float before = egg.healthComponent.health;
			Log("EGG053 hp=" + before + " hurtboxes=" + TargetGeometry053.Parts(egg.healthComponent).Count() + " eligiblePalms=" + Combat.Enemy(b, egg.healthComponent));
			phase = rotation ? "egg-rotation" : "egg-primary";
			if (rotation) { d.secondary = true; weapon.SetNextState(new Rotation()); } else weapon.SetNextState(new GentleFist());
			yield return new WaitForSeconds(0.7f); d.secondary = false;
			// If the egg object is already gone, its health counts as 0, so the loss equals the
			// full starting health.
			Log("EGG053 " + phase + " loss=" + (before - (egg ? egg.healthComponent.health : 0f)) + " alive=" + (egg && egg.healthComponent.alive) + " points=" + b.GetComponent<NejiBody>().points.Count);
			// NetworkServer.Destroy pairs with the NetworkServer.Spawn call that created the egg.
			if (g) NetworkServer.Destroy(g); yield return new WaitForSeconds(0.3f);
		}
	}

	static IEnumerator ReliabilityCheck() {
		// Regen is zeroed and stats recalculated so that the health deltas logged below come from
		// damage alone.
		Diagnostics03.enabled = true; b.baseRegen = 0f; b.RecalculateStats();
		// The BASELINE_CHECK file only changes the logged baseline flag; nothing in this method
		// branches on it.
		bool baseline = File.Exists(Path.Combine(Visual.Assets, "BASELINE_CHECK"));
		Log("RELIABILITY baseline=" + baseline + " difficulty=" + RoR2.Run.instance.selectedDifficulty + " level=" + b.level + " items=" + b.inventory.GetTotalItemCountOfTier(ItemTier.Tier1) + " radius=" + Tuning.PalmsRadius.Value + " inner=" + Tuning.PalmsInnerRadius.Value);
		Reset();
		CharacterBody enemy = Spawn("WispMaster", home + new Vector3(0f, 3f, 5f), 100000f, true);
		yield return new WaitForSeconds(2f); Wake(enemy); yield return new WaitForSeconds(0.3f);
		phase = "fixed-field"; weapon.SetNextState(new SixtyFourPalms()); yield return new WaitForSeconds(0.1f);
		// Both samples fall back to Vector3.zero when there is no OwnedFx or Root. If Root exists
		// at only one of the two samples, diagramShift becomes that sample's distance from the
		// world origin.
		OwnedFx field = b.GetComponent<OwnedFx>(); Vector3 begin = field && field.Root ? field.Root.transform.position : Vector3.zero;
		yield return new WaitForSeconds(1f); Vector3 end = field && field.Root ? field.Root.transform.position : Vector3.zero;
		Log("FIELD diagramShift=" + Vector3.Distance(begin, end) + " neji=" + (b.footPosition - home));
		// The newcomer spawns at home + (14, 12, 8). The first wisp is passed to SetFoot at 40
		// units ahead, so arrivalDamage reads only the newcomer's health.
		CharacterBody newcomer = Spawn("WispMaster", home + new Vector3(14f, 12f, 8f), 100000f, true);
		yield return new WaitForSeconds(0.25f); Wake(newcomer); SetFoot(enemy, home + new Vector3(0f, 3f, 40f));
		float before = newcomer.healthComponent.health;
		yield return Record("64Palms-LiveArrival", 4.7f, false);
		Log("LIVE arrivalDamage=" + (before - newcomer.healthComponent.health) + " barrage=" + b.GetComponent<NejiBody>().barrage + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount);
		Remove03(enemy); Remove03(newcomer);
		// The aim (0, -0.1, 1) normalizes to about (0, -0.0995, 0.995), roughly 5.7 degrees below
		// horizontal.
		Reset(); yield return new WaitForSeconds(0.4f); d.move = Vector3.forward; d.aim = new Vector3(0f, -0.1f, 1f).normalized;
		phase = "slightly-down"; weapon.SetNextState(new Substitution()); yield return new WaitForSeconds(0.2f);
		Log("DOWN_AIM travel=" + Vector3.Distance(home, b.footPosition)); Reset(); yield return new WaitForSeconds(0.2f);
		// Suicide is called 0.6 s after Rotation is started, with d.secondary still held.
		d.secondary = true; weapon.SetNextState(new Rotation()); yield return new WaitForSeconds(0.6f); phase = "death-rotation"; b.healthComponent.Suicide();
		yield return new WaitForSeconds(0.5f); NejiBody body = b.GetComponent<NejiBody>();
		// The (bool) cast uses Unity's object truth test, so a destroyed corpse logs False.
		// visible counts only enabled renderers under the corpse.
		Log("DEATH corpse=" + (bool)body.corpse + " active=" + (body.corpse && body.corpse.gameObject.activeInHierarchy) + " visible=" + (body.corpse ? body.corpse.GetComponentsInChildren<Renderer>().Count(x => x.enabled) : 0) + " rotation=" + body.rotating + " fx=" + b.GetComponentsInChildren<RotationVisualRC02>().Length);
		Capture(Path.Combine(Root, "Death-Rotation.png"), false); Log("RELIABILITY_DONE"); Application.Quit();
	}

	/// <summary>
	/// The OnDamage handler is added once before the loop and counts only damage from b whose key
	/// starts with "palms-". events is zeroed per scenario instead of re-subscribing.
	/// </summary>
	static IEnumerator ReliabilityCleanup() {
		Diagnostics03.enabled = true; int events = 0; Combat.OnDamage += (k, owner, h, amount) => { if (owner == b && k.StartsWith("palms-")) events++; };
		foreach (string name in new[] { "clear", "cancel-during-gap", "unreachable" }) {
			Reset(); yield return new WaitForSeconds(0.3f); events = 0; phase = name;
			CharacterBody target = Spawn("WispMaster", home + new Vector3(0f, 3f, 5f), name == "clear" ? 20f : 10000f, true);
			yield return new WaitForSeconds(1f); Wake(target); yield return new WaitForSeconds(0.2f);
			weapon.SetNextState(new SixtyFourPalms()); yield return new WaitForSeconds(0.5f);
			GameObject cage = null;
			// In cancel-during-gap, SixtyFourPalms has run 0.5 s. The target is passed to SetFoot
			// 40 units ahead, and d.jump is set 0.1 s later.
			if (name == "cancel-during-gap") { SetFoot(target, home + Vector3.forward * 40f); yield return new WaitForSeconds(0.1f); d.jump = true; }
			// The unit cube scaled to 5×9×5 and centered at home + (8, 4, 8) spans x 5.5–10.5 and
			// y −0.5–8.5 relative to home. It encloses the target point home + (8, 3, 8).
			// Physics.SyncTransforms pushes the new transform to the physics scene before the next
			// simulation step.
			if (name == "unreachable") { cage = GameObject.CreatePrimitive(PrimitiveType.Cube); cage.layer = LayerIndex.world.intVal; cage.transform.position = home + new Vector3(8f, 4f, 8f); cage.transform.localScale = new Vector3(5f, 9f, 5f); SetFoot(target, home + new Vector3(8f, 3f, 8f)); Physics.SyncTransforms(); }
			yield return new WaitForSeconds(1f);
			NejiBody body = b.GetComponent<NejiBody>(); BarrageSuspend04 suspend = b.GetComponent<BarrageSuspend04>(); OwnedFx field = b.GetComponent<OwnedFx>();
			Log("CLEANUP " + name + " strikes=" + events + " active=" + body.barrage + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount + " paused=" + (suspend && suspend.timelinePaused) + " field=" + (field && field.Root));
			// cage is non-null only in the unreachable case, so only that pass destroys a cube.
			Remove03(target); if (cage) Object.Destroy(cage); cage = null;
		}
		// A final BeetleMaster 1.7 units ahead is spawned while d.attack is held for 2 s.
		Reset(); CharacterBody enemy = Spawn("BeetleMaster", home + Vector3.forward * 1.7f, 10000f, true); yield return new WaitForSeconds(1f); Wake(enemy); yield return new WaitForSeconds(0.2f);
		phase = "final-primary-regression"; d.attack = true; yield return new WaitForSeconds(2f); d.attack = false; Remove03(enemy);
		Log("CLEANUP_SMOKE_DONE"); Application.Quit();
	}

	/// <summary>
	/// Renders one frame from a temporary camera at center + (32, 34, -38), looking at a point 5
	/// units above center, into a 960×720 render texture, then writes it to path as a PNG.
	/// RenderTexture.active is swapped and restored around ReadPixels because ReadPixels copies
	/// from whichever target is active. The camera object, texture and render texture are destroyed
	/// afterward so repeated calls leave nothing behind.
	/// </summary>
	static void CaptureField(string path, Vector3 center) {
		GameObject g = new GameObject("Fixed field diagnostic camera"); Camera camera = g.AddComponent<Camera>();
		camera.transform.position = center + new Vector3(32f, 34f, -38f); camera.transform.LookAt(center + Vector3.up * 5f); camera.fieldOfView = 53f;
		camera.renderingPath = RenderingPath.DeferredShading; RenderTexture target = new RenderTexture(960, 720, 24); camera.targetTexture = target; camera.Render();
		RenderTexture previous = RenderTexture.active; RenderTexture.active = target; Texture2D image = new Texture2D(960, 720, TextureFormat.RGB24, false); image.ReadPixels(new Rect(0, 0, 960, 720), 0, 0); image.Apply();
		File.WriteAllBytes(path, image.EncodeToPNG()); RenderTexture.active = previous; Object.Destroy(image); Object.Destroy(target); Object.Destroy(g);
	}

	/// <summary>
	/// Repeats death eight times across four phases chosen by i % 4: 0 dies 0.025 s into Rotation,
	/// 1 at 0.6 s, 2 at 0.6 s plus one physics step after releasing d.secondary, and 3 during
	/// SixtyFourPalms against a wisp. Even repeats use a death impulse x of 90 and odd repeats 900,
	/// so the screenshot at i = 1 shows phase 1 with 900.
	/// </summary>
	static IEnumerator DeathReliabilitySuite() {
		// master is captured once because b is replaced after each respawn while the same master
		// is reused.
		var master = b.master;
		for (int i = 0; i < 8; i++) {
			Reset(); yield return new WaitForSeconds(0.2f); CharacterBody enemy = null; phase = "death-" + i;
			if (i % 4 == 3) { enemy = Spawn("WispMaster", home + new Vector3(0f, 3f, 5f), 100000f, true); yield return new WaitForSeconds(1f); Wake(enemy); yield return new WaitForSeconds(0.2f); weapon.SetNextState(new SixtyFourPalms()); yield return new WaitForSeconds(0.5f); }
			else { d.secondary = true; weapon.SetNextState(new Rotation()); yield return new WaitForSeconds(i % 4 == 0 ? 0.025f : 0.6f); if (i % 4 == 2) { d.secondary = false; yield return new WaitForFixedUpdate(); } }
			NejiBody body = b.GetComponent<NejiBody>(); body.deathImpulse = new Vector3(i % 2 == 0 ? 90f : 900f, 120f, 0f); b.healthComponent.Suicide();
			yield return new WaitForSeconds(0.25f); DeathReliability.Begin(b); yield return new WaitForSeconds(0.15f);
			Log("DEATH_RESULT phase=" + (i % 4) + " repeat=" + i + " corpse=" + (bool)body.corpse + " active=" + (body.corpse && body.corpse.gameObject.activeInHierarchy) + " renderers=" + (body.corpse ? body.corpse.GetComponentsInChildren<Renderer>().Count(x => x.enabled) : 0) + " parts=" + (body.corpse ? body.corpse.pieces.Length : 0) + " rotation=" + body.rotating + " barrage=" + body.barrage + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount + " effects=" + b.GetComponentsInChildren<RotationVisualRC02>().Length + " animation=" + v.player.enabled);
			if (i == 1) Capture(Path.Combine(Root, "Ragdoll-Rotation.png"), false);
			if (enemy) Remove03(enemy);
			// Respawn is found by reflection as the three-parameter overload whose first parameter
			// is a Vector3. It is invoked with home, the identity rotation and false, and First
			// throws if no such overload exists.
			typeof(CharacterMaster).GetMethods().First(m => m.Name == "Respawn" && m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(Vector3)).Invoke(master, new object[] { home, Quaternion.identity, false });
			// After the respawn, each shared field is rebound from master.GetBody(), and d is a
			// fresh Probe added to the new body's GameObject.
			yield return new WaitForSeconds(0.8f); b = master.GetBody(); v = b.modelLocator.modelTransform.GetComponentInChildren<Visual>();
			d = b.gameObject.AddComponent<Probe>(); d.body = b; weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
			// These stats were set on the previous body instance, so they are applied again to
			// each new one.
			b.baseMaxHealth = 100000f; b.baseRegen = 0f; b.baseCrit = 0f; b.RecalculateStats(); b.healthComponent.health = b.maxHealth;
		}
		// After the 13 s wait, the RagdollRC instances still in the scene are counted.
		yield return new WaitForSeconds(13f); Log("CORPSE_CLEANUP remaining=" + Object.FindObjectsOfType<RagdollRC>().Length + " respawnAlive=" + b.healthComponent.alive + " animation=" + v.player.enabled);
	}

	static IEnumerator Smoke02() {
		// The chained assignment zeroes both levelRegen and baseRegen, and RecalculateStats
		// applies the change to the derived regen value.
		b.levelRegen = b.baseRegen = 0f; b.RecalculateStats();
		foreach (string species in new[] { "WispMaster", "GolemMaster" }) {
			CharacterBody enemy = Spawn(species, home + new Vector3(0f, species == "WispMaster" ? 2f : 0f, 8f), 10000f, true);
			yield return new WaitForSeconds(3f); Wake(enemy); yield return new WaitForSeconds(0.2f);
			d.secondary = true; weapon.SetNextState(new Rotation()); yield return new WaitForSeconds(0.05f);
			float hp = b.healthComponent.health, ehp = enemy.healthComponent.health; phase = "final-binary-" + species;
			EntityStateMachine state = enemy.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
			Vector3 aim = (b.corePosition - enemy.inputBank.aimOrigin).normalized; enemy.inputBank.aimDirection = aim;
			if (species == "WispMaster") state.SetNextState(new EntityStates.Wisp1Monster.FireEmbers());
			else state.SetNextState(new EntityStates.GolemMonster.FireLaser() { laserDirection = aim });
			yield return new WaitForSeconds(0.3f); Log(phase + " blockedLoss=" + (hp - b.healthComponent.health) + " counter=" + (ehp - enemy.healthComponent.health));
			// Both the master and body GameObjects are destroyed directly here instead of through
			// Remove03.
			d.secondary = false; yield return new WaitForSeconds(0.15f); Object.Destroy(enemy.master.gameObject); Object.Destroy(enemy.gameObject);
		}
		Reset(); CharacterBody target = Spawn("LemurianMaster", home + Vector3.forward * 6f, 10000f, true); yield return new WaitForSeconds(3f); Wake(target); yield return new WaitForSeconds(0.2f);
		// SixtyFourPalms runs 5.8 s before the total damage, the barrage flag and weapon's current
		// state type are logged.
		phase = "final-binary-cleanup"; float health = target.healthComponent.health; weapon.SetNextState(new SixtyFourPalms()); yield return new WaitForSeconds(5.8f);
		Log("final-binary total=" + (health - target.healthComponent.health) + " flags=" + b.GetComponent<NejiBody>().barrage + " state=" + weapon.state.GetType().Name);
		Log("SMOKE02_DONE");
		Object.Destroy(d); Application.Quit();
	}
}
}
