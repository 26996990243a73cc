/*
 * Runs as one coroutine, a fixed sequence of staged cases, each following the same pattern: call
 * Reset, build the setup, wait, force a state onto weapon or onto an enemy's Weapon state machine,
 * record a clip, log the numbers and clean up. Counts of barrage damage come from one
 * Combat.OnDamage handler that adds to hits03 and damage03, and the phase string tags each case in
 * the log. Cases run in order: enemy attacks at two monster levels, teleport geometries, fall
 * damage, barrage profiles and final animation clips, then the game quits.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

namespace YoungNeji
{
	public static partial class Playtest
	{
		private static IEnumerator Recheck03()
		{
			Diagnostics03.enabled = true;
			b.levelRegen = b.baseRegen = 0f;
			b.RecalculateStats();
			// Subscribed once, before every loop, so it counts every "palms-" hit owned by b for
			// the rest of the run; the barrage loop zeroes the counters before each profile so
			// earlier hits drop out.
			Combat.OnDamage += delegate (string kind, CharacterBody owner, HealthComponent h, float amount)
			{
				if (owner == b && kind.StartsWith("palms-"))
				{
					hits03++;
					damage03 += amount;
				}
			};
			// Two levels times two enemy kinds gives four attack cases, each logged under its own
			// phase name.
			foreach (uint level in new uint[] { 1, 15 })
			{
				TeamManager.instance.SetTeamLevel(TeamIndex.Monster, level);
				foreach (string name in new[] { "WispMaster", "GolemMaster" })
				{
					Reset();
					var enemy = Spawn(name, home + new Vector3(0, name == "WispMaster" ? 2 : 0, 8), 0, true);
					yield return new WaitForSeconds(3);
					Wake(enemy);
					// Armor and regen are set before RecalculateStats, and health is refilled
					// after it, so the level-scaled maximum is what the enemy starts from.
					enemy.baseArmor = name == "GolemMaster" ? 20 : 0;
					enemy.levelRegen = enemy.baseRegen = 0f;
					enemy.RecalculateStats();
					enemy.healthComponent.health = enemy.maxHealth;
					yield return new WaitForSeconds(0.2f);
					d.secondary = true;
					weapon.SetNextState(new Rotation());
					yield return new WaitForSeconds(0.06f);
					var enemyHealth = enemy.healthComponent;
					// Both healths are captured before the enemy fires, so the later log reports
					// only what this one attack changed.
					var owner = b.healthComponent.health;
					var before = enemyHealth.health;
					phase = "verified03-" + name + "-" + level;
					Log(phase + " level=" + enemy.level + " before=" + before + " max=" + enemyHealth.fullHealth + " armor=" + enemy.armor);
					// First throws if the enemy has no state machine named "Weapon".
					var machine = enemy.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
					// Aiming from the enemy's aim origin to b's core points the ember volley or
					// laser straight at b.
					var dir = (b.corePosition - enemy.inputBank.aimOrigin).normalized;
					enemy.inputBank.aimDirection = dir;
					if (name == "WispMaster")
						machine.SetNextState(new EntityStates.Wisp1Monster.FireEmbers());
					else
						machine.SetNextState(new EntityStates.GolemMonster.FireLaser { laserDirection = dir });
					yield return Record("Verified03-" + name + "-" + level, 0.5f);
					// A destroyed Unity object tests false, so a killed enemy counts as 0 health
					// and removed then equals the whole starting health.
					Log(phase + " after=" + (enemyHealth ? enemyHealth.health : 0) + " removed=" + (before - (enemyHealth ? enemyHealth.health : 0)) + " playerLoss=" + (owner - b.healthComponent.health));
					d.secondary = false;
					yield return new WaitForSeconds(0.1f);
					Remove03(enemy);
				}
			}
			TeamManager.instance.SetTeamLevel(TeamIndex.Monster, 1);
			foreach (var name in new[] { "up", "down", "wall", "ceiling", "failed" })
			{
				Reset();
				// Only "down" and "failed" start 10 units up; the rest start at home.
				SetFoot(b, home + Vector3.up * (name == "down" || name == "failed" ? 10 : 0));
				b.characterMotor.Motor.ForceUnground(0.1f);
				yield return new WaitForFixedUpdate();
				d.move = Vector3.forward;
				d.aim = name == "down" ? new Vector3(0, -0.7f, 1).normalized : name == "up" || name == "ceiling" ? new Vector3(0, 0.8f, 1).normalized : Vector3.forward;
				GameObject wallMarker = null;
				if (name == "wall" || name == "ceiling" || name == "failed")
				{
					wallMarker = GameObject.CreatePrimitive(PrimitiveType.Cube);
					wallMarker.layer = LayerIndex.world.intVal;
					// The ceiling is a 12 by 12 slab 4 up and 4 ahead, "failed" puts a wall 0.6
					// ahead at height 11 just above the raised start, and the other cases put it 8
					// ahead.
					wallMarker.transform.position = home + (name == "ceiling" ? new Vector3(0, 4, 4) : name == "failed" ? new Vector3(0, 11, 0.6f) : new Vector3(0, 3, 8));
					wallMarker.transform.localScale = name == "ceiling" ? new Vector3(12, 0.4f, 12) : new Vector3(12, 10, 0.2f);
					// Pushes the new cube's transform into the physics scene now, so the skill
					// started on the next lines can collide with it.
					Physics.SyncTransforms();
				}
				phase = "verified-sub03-" + name;
				// Only "failed" starts the skill while already moving down at 20 units per second.
				if (name == "failed") b.characterMotor.velocity = Vector3.down * 20f;
				var start = b.footPosition;
				weapon.SetNextState(new Substitution());
				yield return new WaitForFixedUpdate();
				// Measured after one fixed step, so delta is the first physics step of the skill.
				Log(phase + " delta=" + (b.footPosition - start) + " velocity=" + b.characterMotor.velocity);
				yield return Record("VerifiedSub03-" + name, 0.3f, true);
				if (wallMarker) Object.Destroy(wallMarker);
			}
			foreach (var barrage in new[] { false, true })
			{
				Reset();
				b.healthComponent.health = b.maxHealth;
				yield return new WaitForSeconds(0.2f);
				SetFoot(b, home + Vector3.up * 35);
				b.characterMotor.Motor.ForceUnground(0.1f);
				yield return new WaitForFixedUpdate();
				b.characterMotor.velocity = Vector3.down * 40;
				var before = b.healthComponent.health;
				var until = Time.time + 5f;
				// Waits until the feet are within 2 units of home or 5 seconds pass, so a case
				// that never lands cannot hang the run.
				while (b.footPosition.y - home.y > 2f && Time.time < until)
					yield return new WaitForFixedUpdate();
				Log("FALL03 before teleport=" + barrage + " height=" + (b.footPosition.y - home.y) + " velocity=" + b.characterMotor.velocity + " last=" + b.characterMotor.lastVelocity + " flags=" + b.bodyFlags);
				if (barrage)
				{
					d.move = Vector3.forward;
					d.aim = Vector3.forward;
					weapon.SetNextState(new Substitution());
				}
				yield return new WaitForSeconds(0.8f);
				// Damage is the health lost across the whole drop, including the 0.8 seconds after
				// the teleport choice.
				Log("FALL03 teleport=" + barrage + " damage=" + (before - b.healthComponent.health) + " ground=" + b.characterMotor.isGrounded);
			}
			foreach (var profile in new[] { "English", "Japanese", "Terrain", "Air", "Fast", "KillDuringWindup" })
			{
				Reset();
				b.healthComponent.health = b.maxHealth;
				b.skinIndex = (uint)(profile == "Japanese" ? 1 : 0);
				b.baseAttackSpeed = profile == "Fast" ? 4 : 1;
				b.RecalculateStats();
				var board = b.GetComponent<NejiBody>();
				board.points.Clear();
				GameObject terrain = null;
				var terrainCase = profile == "Terrain"; var airCase = profile == "Air";
				var targetGroup = new List<CharacterBody>();
				// Terrain targets stand at x -5 and x 5 with the 1 by 5 by 12 cube at x 0 between
				// them; air targets are wisps 6 and 9 units up.
				targetGroup.Add(Spawn(airCase ? "WispMaster" : "LemurianMaster", home + new Vector3(terrainCase ? -5 : -2, airCase ? 6 : 0, terrainCase ? 8 : 6), terrainCase || airCase ? 20 : 10000, true));
				if (terrainCase || airCase || profile == "KillDuringWindup")
					targetGroup.Add(Spawn(airCase ? "WispMaster" : "LemurianMaster", home + new Vector3(5, airCase ? 9 : 0, terrainCase ? 8 : 10), 10000, true));
				if (terrainCase)
				{
					terrain = GameObject.CreatePrimitive(PrimitiveType.Cube);
					terrain.layer = LayerIndex.world.intVal;
					terrain.transform.position = home + new Vector3(0, 2, 10);
					terrain.transform.localScale = new Vector3(1, 5, 12);
				}
				yield return new WaitForSeconds(3);
				foreach (var target in targetGroup)
					Wake(target);
				yield return new WaitForSeconds(0.2f);
				// In the air case the aim points backward, away from both targets.
				d.aim = airCase ? Vector3.back : (targetGroup[0].corePosition - b.corePosition).normalized;
				phase = "verified-barrage03-" + profile;
				hits03 = 0; damage03 = 0;
				if (profile == "Fast") { QualitySettings.vSyncCount = 0; Application.targetFrameRate = 20; }
				weapon.SetNextState(new SixtyFourPalms());
				// Started alongside the barrage, not yielded, so the kill happens while the skill
				// is still running.
				if (profile == "KillDuringWindup") Plugin.instance.StartCoroutine(KillTarget03(targetGroup));
				yield return Record("Verified64Palms03-" + profile, profile == "Fast" ? 4 : 5.9f);
				Log(phase + " hits=" + hits03 + " damage=" + damage03 + " protection=" + b.GetComponent<NejiBody>().barrage);
				Application.targetFrameRate = 60;
				foreach (var target in targetGroup)
					Remove03(target);
				if (terrain) Object.Destroy(terrain);
			}
			Reset();
			b.baseAttackSpeed = 1;
			b.RecalculateStats();
			yield return new WaitForSeconds(0.3f);
			v.reviewOverride = true;
			v.Play("Combat_Idle", 1, 0);
			yield return Record("Ground03-FinalCombatIdle", 1.2f, true);
			v.reviewOverride = false;
			// A thin 8 by 15 plank tilted 10 degrees, with b placed on it, for the slope clip.
			var slope = GameObject.CreatePrimitive(PrimitiveType.Cube);
			slope.layer = LayerIndex.world.intVal;
			slope.transform.position = home + new Vector3(0, 1, 10);
			slope.transform.localScale = new Vector3(8, 0.2f, 15);
			slope.transform.rotation = Quaternion.Euler(-10, 0, 0);
			SetFoot(b, home + new Vector3(0, 1.5f, 10));
			yield return new WaitForSeconds(0.5f);
			yield return Record("Ground03-Slope", 1f, true);
			Object.Destroy(slope);
			Reset();
			// Holding jump for 0.1 seconds gives a single hop, and the landing clip records it.
			d.jump = true;
			yield return new WaitForSeconds(0.1f);
			d.jump = false;
			yield return Record("Ground03-Landing", 1.8f, true);
			Log("RECHECK03_DONE");
			Object.Destroy(d);
			Application.Quit();
		}
	}
}
