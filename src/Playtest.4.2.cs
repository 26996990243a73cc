/*
 * Scripted playtests run as hand-stepped enumerators. Each MoveNext call does one step, puts a
 * wait or nested routine in the current slot, records the next state number and returns true. Step
 * helpers either loop back to an earlier case or move on to the next phase. The first sequence
 * drives the body through attack-speed, barrage, boss, flyer, bullet and projectile, wall,
 * stacking, cancel, voice and movement phases, logging health deltas and then quitting. The second
 * advances through two stages, casting the barrage five times per language while capturing audio.
 * All of them share Playtest's static fields (b, d, weapon, home, phase), so phases call
 * Playtest.Reset and reposition enemies before starting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
namespace YoungNeji
{
	public static partial class Playtest
	{
		
		private sealed partial class aa : IEnumerator<object>, IEnumerator, IDisposable
		{
			
			object IEnumerator<object>.Current
			{
				[DebuggerHidden]
				get
				{
					return ju;
				}
			}

			/// <summary>
			/// Restarting is not supported; running the script again needs a new instance.
			/// </summary>
			[DebuggerHidden]
			void IEnumerator.Reset()
			{
				throw new NotSupportedException();
			}

			object IEnumerator.Current
			{
				[DebuggerHidden]
				get
				{
					return ju;
				}
			}
			bool IEnumerator.MoveNext()
			{
				// Cases run in order except where NextSpeed, NextBullet, RecordRotation and
				// NextVoice jump back into a loop case or skip ahead. For example, the bullet loop
				// cycles case 19 through NextBullet until 20 shots have fired.
				switch (jt)
				{
				case 0:
				{
					jt = -1;
					// The target is placed 1.8 units ahead of home; NextSpeed returns it to the
					// same spot before each speed trial, so every trial starts at equal range.
					jv = Playtest.Spawn("LemurianMaster", Playtest.home + Vector3.forward * 1.8f, 10000f, true);
					ju = new WaitForSeconds(2f);
					jt = 1;
					return true;
				}
				case 1:
				{
					jt = -1;
					Playtest.Wake(jv);
					ju = new WaitForSeconds(1f);
					jt = 2;
					return true;
				}
				case 2:
				{
					jt = -1;
					// There are two trial speeds. kh indexes them, and NextSpeed re-enters case 3
					// until both are used, so cases 3 to 5 run twice.
					kg = new float[]
					{
						1f,
						2f
					};
					kh = 0;
					return NextSpeed();
				}
				case 3:
				{
					jt = -1;
					Playtest.phase = "mature-primary-" + ki.ToString();
					// Health is sampled before attacking so that case 5 can log this trial's
					// damage as kj minus the current health.
					kj = jv.healthComponent.health;
					Playtest.d.attack = true;
					// The recording length scales inversely with attack speed: at speed 1 it is
					// 2.1/1 + 0.2 = 2.3 s, and at speed 2 it is 1.05 + 0.2 = 1.25 s.
					ju = Playtest.Record("Final-Primary-" + ki.ToString(), 2.1f / ki + 0.2f, false);
					jt = 4;
					return true;
				}
				case 4:
				{
					jt = -1;
					Playtest.d.attack = false;
					ju = new WaitForSeconds(0.3f);
					jt = 5;
					return true;
				}
				case 5:
				{
					jt = -1;
					Playtest.Log(Playtest.phase + " total=" + (kj - jv.healthComponent.health).ToString());
					kh++;
					return NextSpeed();
				}
				case 6:
				{
					jt = -1;
					Playtest.Wake(jw);
					Playtest.Wake(jx);
					ju = new WaitForSeconds(0.3f);
					jt = 7;
					return true;
				}
				case 7:
				{
					jt = -1;
					Playtest.phase = "mature-redirect";
					// jv's health is set to 8 before the barrage. The snapshot logs how many
					// entries Combat.Targets returns from the body's core at that moment.
					jv.healthComponent.health = 8f;
					string text = "snapshot=";
					int num = Combat.Targets(Playtest.b, Playtest.b.corePosition, true).Count;
					Playtest.Log(text + num.ToString());
					Playtest.weapon.SetNextState(new SixtyFourPalms());
					ju = Playtest.Record("Final-64Palms-Crowd-Flyer", 3.1f, false);
					jt = 8;
					return true;
				}
				case 8:
				{
					jt = -1;
					// The barrage flag is read right after the 3.1 s recording ends, before Reset
					// runs.
					Playtest.Log("redirect hp2=" + jw.healthComponent.health.ToString() + " hp3=" + jx.healthComponent.health.ToString() + " protection=" + Playtest.b.GetComponent<NejiBody>().barrage.ToString());
					Playtest.Reset();
					// Both crowd enemies are moved 40 and 45 units to the right, and the boss is
					// spawned 8 units ahead, where the crowd stood.
					Playtest.SetFoot(jw, Playtest.home + Vector3.right * 40f);
					Playtest.SetFoot(jx, Playtest.home + Vector3.right * 45f);
					jy = Playtest.Spawn("BeetleQueenMaster", Playtest.home + Vector3.forward * 8f, 50000f, true);
					ju = new WaitForSeconds(4f);
					jt = 9;
					return true;
				}
				case 9:
				{
					jt = -1;
					Playtest.Wake(jy);
					ju = new WaitForSeconds(0.3f);
					jt = 10;
					return true;
				}
				case 10:
				{
					jt = -1;
					Playtest.phase = "boss";
					// The boss's starting health is stored so case 11 can log the total loss after
					// the barrage recording.
					jz = jy.healthComponent.health;
					Playtest.Log(string.Concat(new string[]
					{
						"boss level=",
						jy.level.ToString(),
						" armor=",
						jy.armor.ToString(),
						" radius=",
						jy.radius.ToString()
					}));
					Playtest.weapon.SetNextState(new SixtyFourPalms());
					ju = Playtest.Record("Final-64Palms-Boss", 3.1f, false);
					jt = 11;
					return true;
				}
				case 11:
				{
					jt = -1;
					Playtest.Log("boss loss=" + (jz - jy.healthComponent.health).ToString());
					Playtest.SetFoot(jy, Playtest.home + Vector3.right * 50f);
					Playtest.Reset();
					// The wisp is placed 4.7 units up and 8 forward, so the following engagement
					// takes place against a raised target.
					Playtest.SetFoot(jx, Playtest.home + new Vector3(0f, 4.7f, 8f));
					ju = new WaitForSeconds(0.4f);
					jt = 12;
					return true;
				}
				case 12:
				{
					jt = -1;
					Playtest.phase = "flying-engagement";
					// Jump is held for 0.08 s and released. After 0.12 s the body moves forward,
					// aiming 0.25 upward, while Substitution starts. After a further 0.16 s
					// movement stops.
					Playtest.d.jump = true;
					ju = new WaitForSeconds(0.08f);
					jt = 13;
					return true;
				}
				case 13:
				{
					jt = -1;
					Playtest.d.jump = false;
					ju = new WaitForSeconds(0.12f);
					jt = 14;
					return true;
				}
				case 14:
				{
					jt = -1;
					Playtest.d.move = Vector3.forward;
					Playtest.d.aim = new Vector3(0f, 0.25f, 1f).normalized;
					Playtest.weapon.SetNextState(new Substitution());
					ju = new WaitForSeconds(0.16f);
					jt = 15;
					return true;
				}
				case 15:
				{
					jt = -1;
					Playtest.d.move = Vector3.zero;
					// Aim is recomputed from the current positions, so it points at the wisp from
					// wherever the jump and Substitution left the body.
					Playtest.d.aim = (jx.corePosition - Playtest.b.corePosition).normalized;
					ka = jx.healthComponent.health;
					Playtest.d.attack = true;
					ju = Playtest.Record("Final-Flyer-Primary", 2f, false);
					jt = 16;
					return true;
				}
				case 16:
				{
					jt = -1;
					Playtest.d.attack = false;
					Playtest.Log("flying-engagement damage=" + (ka - jx.healthComponent.health).ToString());
					Playtest.SetFoot(jx, Playtest.home + Vector3.right * 45f);
					Playtest.Reset();
					// jw is put 8 units ahead because NextBullet fires from 6 units ahead of the
					// body with jw as the owner.
					Playtest.SetFoot(jw, Playtest.home + Vector3.forward * 8f);
					ju = new WaitForSeconds(0.4f);
					jt = 17;
					return true;
				}
				case 17:
				{
					jt = -1;
					Playtest.phase = "rotation-stream";
					// Secondary stays held until case 21, so the bullet stream, the projectile and
					// the rotation recording all happen while it is down.
					Playtest.d.secondary = true;
					ju = new WaitForSeconds(0.4f);
					jt = 18;
					return true;
				}
				case 18:
				{
					jt = -1;
					// NextBullet compares kb with the body's health to give damage taken, and kc
					// with jw's health to give damage returned to the bullet owner.
					kb = Playtest.b.healthComponent.health;
					kc = jw.healthComponent.health;
					kk = 0;
					return NextBullet();
				}
				case 19:
				{
					jt = -1;
					int num2 = kk;
					kk = num2 + 1;
					return NextBullet();
				}
				case 20:
				{
					jt = -1;
					// This step runs 0.1 s after the projectile is fired. It logs every live
					// ProjectileController with its layer, whether it has a Rigidbody, and its
					// owner, or "null" if it has none.
					kl = global::UnityEngine.Object.FindObjectsOfType<ProjectileController>();
					km = 0;
					for (; km < kl.Length; km++)
					{
						kn = kl[km];
						Playtest.Log(string.Concat(new string[]
						{
							"projectile live=",
							kn.name,
							" layer=",
							kn.gameObject.layer.ToString(),
							" rb=",
							(kn.GetComponent<Rigidbody>() != null).ToString(),
							" owner=",
							(kn.owner != null) ? kn.owner.name : "null"
						}));
						kn = null;
					}
					kl = null;
					return RecordRotation();
				}
				case 21:
				{
					jt = -1;
					Playtest.d.secondary = false;
					ju = new WaitForSeconds(0.3f);
					jt = 22;
					return true;
				}
				case 22:
				{
					jt = -1;
					Playtest.Log(string.Concat(new string[]
					{
						"rotation exit=",
						Playtest.b.GetComponent<NejiBody>().rotating.ToString(),
						" cooldown=",
						Playtest.b.skillLocator.secondary.rechargeStopwatch.ToString(),
						" stock=",
						Playtest.b.skillLocator.secondary.stock.ToString()
					}));
					Playtest.Reset();
					Playtest.phase = "blocked-ultimate";
					Playtest.SetFoot(jw, Playtest.home + Vector3.forward * 8f);
					// A 10×5×0.3 cube on the world layer, 3 units ahead, stands between the body
					// and jw at 8 units. Physics.SyncTransforms pushes the new transform into
					// physics at once, so queries made 0.2 s later see the wall.
					ke = GameObject.CreatePrimitive(PrimitiveType.Cube);
					ke.layer = LayerIndex.world.intVal;
					ke.transform.position = Playtest.home + new Vector3(0f, 2.5f, 3f);
					ke.transform.localScale = new Vector3(10f, 5f, 0.3f);
					Physics.SyncTransforms();
					ju = new WaitForSeconds(0.2f);
					jt = 23;
					return true;
				}
				case 23:
				{
					jt = -1;
					// The eligible-target count is taken while the wall is still in place; the
					// wall is destroyed straight after.
					Playtest.Log("blocked eligible=" + Combat.Targets(Playtest.b, Playtest.b.corePosition, true).Count.ToString());
					global::UnityEngine.Object.Destroy(ke);
					ju = new WaitForSeconds(0.2f);
					jt = 24;
					return true;
				}
				case 24:
				{
					jt = -1;
					Playtest.Reset();
					Playtest.phase = "stack-owner-expiry";
					kf = Playtest.b.GetComponent<NejiBody>();
					// Points are cleared first, so the logged count after ten AddPoint calls on jw
					// reflects only this phase.
					kf.points.Clear();
					ko = 0;
					while (ko < 10)
					{
						kf.AddPoint(jw.healthComponent);
						ko = ko + 1;
					}
					Playtest.Log("stack cap=" + kf.points[jw.healthComponent].count.ToString());
					// After 6.3 s with no further points added, the number of entries still in
					// points is logged.
					ju = new WaitForSeconds(6.3f);
					jt = 25;
					return true;
				}
				case 25:
				{
					jt = -1;
					Playtest.Log("stack expired=" + kf.points.Count.ToString());
					Playtest.phase = "palms-cancel-death";
					// Substitution is requested 0.4 s into the barrage. 0.3 s later the check is
					// true only if barrage and rotating are both false and protectionUntil has
					// passed.
					Playtest.weapon.SetNextState(new SixtyFourPalms());
					ju = new WaitForSeconds(0.4f);
					jt = 26;
					return true;
				}
				case 26:
				{
					jt = -1;
					Playtest.weapon.SetNextState(new Substitution());
					ju = new WaitForSeconds(0.3f);
					jt = 27;
					return true;
				}
				case 27:
				{
					jt = -1;
					Playtest.Log("cancel clean=" + (!kf.barrage && !kf.rotating && Time.time >= kf.protectionUntil).ToString());
					Playtest.Reset();
					Playtest.phase = "voice-check";
					// Output capture writes Voice-output.wav under Root, and its return value is
					// logged as-is.
					Playtest.Log("audio capture=" + AkSoundEngine.StartOutputCapture(Path.Combine(Playtest.Root, "Voice-output.wav")).ToString());
					// There are two skin indices. For each one, NextVoice sends 0 and waits 4 s,
					// case 28 sends 1 and waits 2 s, and case 29 advances, so each skin takes
					// about 6 s.
					kp = new uint[]
					{
						0u,
						1u
					};
					kq = 0;
					return NextVoice();
				}
				case 28:
				{
					jt = -1;
					NejiAudio.Send(Playtest.b, 1);
					ju = new WaitForSeconds(2f);
					jt = 29;
					return true;
				}
				case 29:
				{
					jt = -1;
					kq++;
					return NextVoice();
				}
				case 30:
				{
					jt = -1;
					Playtest.d.sprint = true;
					ju = Playtest.Record("Final-Sprint", 2.5f, true);
					jt = 31;
					return true;
				}
				case 31:
				{
					jt = -1;
					Playtest.Reset();
					// Two jump taps, each held 0.08 s and 0.3 s apart, come before the extra-jump
					// recording.
					Playtest.d.jump = true;
					ju = new WaitForSeconds(0.08f);
					jt = 32;
					return true;
				}
				case 32:
				{
					jt = -1;
					Playtest.d.jump = false;
					ju = new WaitForSeconds(0.3f);
					jt = 33;
					return true;
				}
				case 33:
				{
					jt = -1;
					Playtest.d.jump = true;
					ju = new WaitForSeconds(0.08f);
					jt = 34;
					return true;
				}
				case 34:
				{
					jt = -1;
					Playtest.d.jump = false;
					ju = Playtest.Record("Final-ExtraJump", 2f, true);
					jt = 35;
					return true;
				}
				case 35:
				{
					jt = -1;
					Playtest.Reset();
					ju = new WaitForSeconds(0.3f);
					jt = 36;
					return true;
				}
				case 36:
				{
					jt = -1;
					// Returning false after Application.Quit ends the sequence, so no further step
					// runs even if the quit is deferred.
					ScreenCapture.CaptureScreenshot(Path.Combine(Playtest.Root, "HUD.png"));
					Playtest.Log("ADVANCED_DONE");
					global::UnityEngine.Object.Destroy(Playtest.d);
					Application.Quit();
					return false;
				}
				default:
					return false;
				}
			}

			/// <summary>
			/// Arms the next speed trial, or once kh reaches kg.Length, restores base attack speed
			/// 1 and sets up the crowd. RecalculateStats follows each baseAttackSpeed change so the
			/// new value reaches the body's stats.
			/// </summary>
			private bool NextSpeed()
			{
				if (kh < kg.Length)
				{
					ki = kg[kh];
					Playtest.Reset();
					Playtest.SetFoot(jv, Playtest.home + Vector3.forward * 1.8f);
					Playtest.b.baseAttackSpeed = ki;
					Playtest.b.RecalculateStats();
					ju = new WaitForSeconds(0.3f);
					jt = 3;
					return true;
				}
				kg = null;
				Playtest.b.baseAttackSpeed = 1f;
				Playtest.b.RecalculateStats();
				Playtest.Reset();
				Playtest.SetFoot(jv, Playtest.home + Vector3.forward * 4f);
				// jw is spawned on the ground at (4,0,7) and jx 4 units up at (-3,4,6). Case 6
				// wakes both after a 3 s wait.
				jw = Playtest.Spawn("LemurianMaster", Playtest.home + new Vector3(4f, 0f, 7f), 10000f, true);
				jx = Playtest.Spawn("WispMaster", Playtest.home + new Vector3(-3f, 4f, 6f), 10000f, true);
				ju = new WaitForSeconds(3f);
				jt = 6;
				return true;
			}

			/// <summary>
			/// Each call fires one bullet while kk is below 20: 10 damage, zero proc coefficient, 6
			/// units ahead of the body, aimed straight back at it, owned by jw. Shots are 0.02 s
			/// apart, about 0.4 s of fire in all. Afterwards it logs both health deltas and fires
			/// one projectile along the same line.
			/// </summary>
			private bool NextBullet()
			{
				if (kk < 20)
				{
					new BulletAttack
					{
						owner = jw.gameObject,
						origin = Playtest.b.corePosition + Vector3.forward * 6f,
						aimVector = Vector3.back,
						maxDistance = 10f,
						damage = 10f,
						procCoefficient = 0f,
						radius = 0.2f,
						smartCollision = true
					}.Fire();
					ju = new WaitForSeconds(0.02f);
					jt = 19;
					return true;
				}
				Playtest.Log("bullet-stream incoming=" + (kb - Playtest.b.healthComponent.health).ToString() + " retaliation=" + (kc - jw.healthComponent.health).ToString());
				// The Lemurian fireball is tried first, then the generic fireball. If neither
				// loads, the projectile step is skipped and the rotation recording starts at once.
				kd = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/LemurianFireball");
				if (!kd)
				{
					kd = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/Fireball");
				}
				Playtest.Log("projectile prefab=" + (kd ? kd.name : "missing"));
				if (!kd)
				{
					return RecordRotation();
				}
				ProjectileManager.instance.FireProjectile(kd, Playtest.b.corePosition + Vector3.forward * 5f, Quaternion.LookRotation(Vector3.back), jw.gameObject, 10f, 0f, false, DamageColorIndex.Default, null, -1f, null);
				ju = new WaitForSeconds(0.1f);
				jt = 20;
				return true;
			}

			/// <summary>
			/// This is the shared exit from the bullet phase, reached after projectile logging or
			/// when no prefab loads. Case 21 then releases secondary.
			/// </summary>
			private bool RecordRotation()
			{
				ju = Playtest.Record("Final-Rotation", 1.1f, false);
				jt = 21;
				return true;
			}

			/// <summary>
			/// Sets the skin index and sends 0 for each entry in kp. After the last entry it stops
			/// the output capture before the run recording, so the WAV ends before movement checks
			/// begin.
			/// </summary>
			private bool NextVoice()
			{
				if (kq < kp.Length)
				{
					kr = kp[kq];
					Playtest.b.skinIndex = kr;
					NejiAudio.Send(Playtest.b, 0);
					ju = new WaitForSeconds(4f);
					jt = 28;
					return true;
				}
				kp = null;
				AkSoundEngine.StopOutputCapture();
				Playtest.Reset();
				Playtest.SetFoot(jw, Playtest.home + Vector3.right * 40f);
				Playtest.phase = "final-visual";
				Playtest.d.move = Vector3.forward;
				ju = Playtest.Record("Final-Run", 2.5f, true);
				jt = 30;
				return true;
			}
		}
		
		/// <summary>
		/// Visits two stages and casts the barrage five times per language on each. Every cast is
		/// captured to its own WAV, polls the voice component and logs one result line. The run
		/// ends with three further routines, a log line and a quit.
		/// </summary>
		private sealed class ac : IEnumerator<object>, IEnumerator, IDisposable
		{
			
			/// <summary>
			/// Stores the starting state; Dispose later sets it to -2, which makes MoveNext return
			/// false.
			/// </summary>
			[DebuggerHidden]
			public ac(int state)
			{
				this.state = state;
			}

			[DebuggerHidden]
			void IDisposable.Dispose()
			{
				this.tally = null;
				this.sceneDef = null;
				this.platform = null;
				this.directors = null;
				this.director = null;
				this.bodies = null;
				this.other = null;
				this.target = null;
				this.voice = null;
				this.state = -2;
			}

			object IEnumerator<object>.Current
			{
				[DebuggerHidden]
				get
				{
					return this.current;
				}
			}

			[DebuggerHidden]
			void IEnumerator.Reset()
			{
				throw new NotSupportedException();
			}

			object IEnumerator.Current
			{
				[DebuggerHidden]
				get
				{
					return this.current;
				}
			}
			private int state;
			private object current;
			/// <summary>
			/// endings for a cast are the change in tally.victories between case 7 and the end of
			/// Poll.
			/// </summary>
			private Playtest.i tally;
			private int stage;
			private SceneDef sceneDef;
			private GameObject platform;
			private int waited;
			private CombatDirector[] directors;
			private int directorIndex;
			private CombatDirector director;
			private CharacterBody[] bodies;
			private int bodyIndex;
			private CharacterBody other;
			private uint language;
			private int cast;
			private CharacterBody target;
			private int victoriesBefore;
			private float startTime;
			/// <summary>
			/// Holds the largest voice Position seen while Token is non-zero; lastID holds the last
			/// non-zero Playing value.
			/// </summary>
			private int sourceMaxMs;
			private uint lastID;
			private bool cancelled;
			private float duration;
			private NejiVoice voice;
			bool IEnumerator.MoveNext()
			{
				switch (this.state)
				{
				// The hooks are attached once, before the first stage: damage events go to
				// Playtest.Track053 and VictoryPlayed to the tally's jo, so the counters span
				// every cast.
				case 0:
					this.state = -1;
					this.tally = new global::YoungNeji.Playtest.i();
					Diagnostics03.enabled = true;
					global::YoungNeji.Combat.OnDamage += new Action<string, CharacterBody, HealthComponent, float>(global::YoungNeji.Playtest.Track053);
					this.tally.victories = 0;
					global::YoungNeji.NejiVoice.VictoryPlayed += new Action<int, int, uint>(this.tally.jo);
					this.stage = 0;
					return this.NextStage();
				case 1:
					this.state = -1;
					this.sceneDef = SceneInfo.instance.sceneDef;
					global::YoungNeji.Playtest.Log("STAGE053 advancing from=" + this.sceneDef.cachedName);
					// Advances to Run.instance.nextStageScene, then waits 8 s before WaitForStage
					// starts polling.
					Run.instance.AdvanceStage(Run.instance.nextStageScene);
					this.current = new WaitForSeconds(8f);
					this.state = 2;
					return true;
				case 2:
					this.state = -1;
					this.waited = 0;
					return this.WaitForStage();
				case 3:
				{
					this.state = -1;
					int num2 = this.waited;
					this.waited = num2 + 1;
					return this.WaitForStage();
				}
				case 4:
					this.state = -1;
					// RecalculateStats must run before health is copied from maxHealth, or the
					// previous maximum would be used.
					global::YoungNeji.Playtest.home = global::YoungNeji.Playtest.b.footPosition;
					global::YoungNeji.Playtest.b.baseMaxHealth = 100000f;
					global::YoungNeji.Playtest.b.baseCrit = 0f;
					global::YoungNeji.Playtest.b.baseRegen = 0f;
					global::YoungNeji.Playtest.b.RecalculateStats();
					global::YoungNeji.Playtest.b.healthComponent.health = global::YoungNeji.Playtest.b.maxHealth;
					global::YoungNeji.Playtest.Log(string.Concat(new string[]
					{
						"STAGE053 arrived=",
						SceneInfo.instance.sceneDef.cachedName,
						" stageCount=",
						Run.instance.stageClearCount.ToString(),
						" body=",
						global::YoungNeji.Playtest.b.GetInstanceID().ToString()
					}));
					this.sceneDef = null;
					this.platform = null;
					this.language = 0u;
					return this.NextLanguage();
				case 5:
					this.state = -1;
					// The language index is used directly as the skin index.
					global::YoungNeji.Playtest.b.skinIndex = this.language;
					global::YoungNeji.Playtest.Clear053();
					global::YoungNeji.Playtest.phase = string.Concat(new string[]
					{
						"audio053-s",
						this.stage.ToString(),
						"-l",
						this.language.ToString(),
						"-c",
						this.cast.ToString()
					});
					// The third argument is 20 on cast 1, which the result line labels clear, and
					// 100000 on every other cast.
					this.target = global::YoungNeji.Playtest.Spawn("WispMaster", global::YoungNeji.Playtest.home + new Vector3(0f, 3f, 5f), (this.cast == 1) ? 20 : 100000, true);
					this.current = new WaitForSeconds(0.65f);
					this.state = 6;
					return true;
				case 6:
					this.state = -1;
					global::YoungNeji.Playtest.Wake(this.target);
					this.current = new WaitForSeconds(0.2f);
					this.state = 7;
					return true;
				case 7:
					this.state = -1;
					this.victoriesBefore = this.tally.victories;
					// Each cast gets its own WAV named after phase; for example, stage 0, language
					// 1, cast 3 writes audio053-s0-l1-c3.wav.
					AkSoundEngine.StartOutputCapture(Path.Combine(global::YoungNeji.Playtest.Root, global::YoungNeji.Playtest.phase + ".wav"));
					this.startTime = Time.time;
					global::YoungNeji.Playtest.weapon.SetNextState(new global::YoungNeji.SixtyFourPalms());
					this.sourceMaxMs = 0;
					this.lastID = 0u;
					this.cancelled = false;
					// Casts 1 and 3 poll for 2.6 s; casts 0, 2 and 4 poll for 6.2 s.
					this.duration = ((this.cast == 1 || this.cast == 3) ? 2.6f : 6.2f);
					return this.Poll();
				case 8:
					this.state = -1;
					this.voice = null;
					return this.Poll();
				case 9:
					this.state = -1;
					// Counters053, Eggs053 and Edge053 run one after another through Current
					// before the final log and quit.
					this.current = global::YoungNeji.Playtest.Eggs053();
					this.state = 10;
					return true;
				case 10:
					this.state = -1;
					this.current = global::YoungNeji.Playtest.Edge053();
					this.state = 11;
					return true;
				case 11:
					this.state = -1;
					global::YoungNeji.Playtest.Log("FINAL053_DONE");
					Application.Quit();
					return false;
				default:
					return false;
				}
			}

			/// <summary>
			/// Stage 0 runs on the scene already loaded. Stage 1 resets and then advances the run
			/// in case 1. At 2 it logs the summary, whose fixed figures match the loops: 2 stages ×
			/// 2 languages × 5 casts = 20, with cast 1 clear and cast 3 cancel giving 4 each and 12
			/// full.
			/// </summary>
			private bool NextStage()
			{
				if (this.stage < 2)
				{
					if (this.stage == 1)
					{
						global::YoungNeji.Playtest.Reset();
						this.current = new WaitForSeconds(0.2f);
						this.state = 1;
						return true;
					}
					this.language = 0u;
					return this.NextLanguage();
				}
				global::YoungNeji.Playtest.Log("AUDIO_STAGE053_DONE totalActivations=20 languages=2 full=12 clear=4 cancel=4 stages=2");
				this.current = global::YoungNeji.Playtest.Counters053();
				this.state = 9;
				return true;
			}

			/// <summary>
			/// Languages 0 and 1 each start at cast 0. After both, stage is incremented and control
			/// returns to NextStage.
			/// </summary>
			private bool NextLanguage()
			{
				if (this.language < 2u)
				{
					this.cast = 0;
					return this.NextCast();
				}
				int num2 = this.stage;
				this.stage = num2 + 1;
				return this.NextStage();
			}

			/// <summary>
			/// Each cast resets and waits 0.25 s before case 5 spawns its target. After cast 4,
			/// language is incremented.
			/// </summary>
			private bool NextCast()
			{
				if (this.cast < 5)
				{
					global::YoungNeji.Playtest.Reset();
					this.current = new WaitForSeconds(0.25f);
					this.state = 5;
					return true;
				}
				uint num3 = this.language;
				this.language = num3 + 1u;
				return this.NextLanguage();
			}

			/// <summary>
			/// Polls once a second, up to 90 times after the 8 s wait, until SceneInfo reports a
			/// different sceneDef and the first local user has a cached body. After the limit it
			/// continues with whatever body is cached, and quits with FAIL053 if there is none.
			/// Needs at least one entry in readOnlyLocalUsersList.
			/// </summary>
			private bool WaitForStage()
			{
				if (this.waited < 90 && (!(SceneInfo.instance && SceneInfo.instance.sceneDef != this.sceneDef) || !LocalUserManager.readOnlyLocalUsersList[0].cachedBody))
				{
					this.current = new WaitForSeconds(1f);
					this.state = 3;
					return true;
				}
				global::YoungNeji.Playtest.b = LocalUserManager.readOnlyLocalUsersList[0].cachedBody;
				if (!global::YoungNeji.Playtest.b)
				{
					global::YoungNeji.Playtest.Log("FAIL053 stage body missing");
					Application.Quit();
					return false;
				}
				// The shared handles are rebound from the body just found. First throws if the
				// body has no EntityStateMachine named Weapon.
				global::YoungNeji.Playtest.v = global::YoungNeji.Playtest.b.modelLocator.modelTransform.GetComponentInChildren<global::YoungNeji.Visual>();
				global::YoungNeji.Playtest.d = global::YoungNeji.Playtest.b.gameObject.AddComponent<global::YoungNeji.Probe>();
				global::YoungNeji.Playtest.d.body = global::YoungNeji.Playtest.b;
				global::YoungNeji.Playtest.weapon = global::System.Linq.Enumerable.First<EntityStateMachine>(global::YoungNeji.Playtest.b.GetComponents<EntityStateMachine>(), (EntityStateMachine x) => x.customName == "Weapon");
				// Disables every CombatDirector, then destroys every body that is neither b nor on
				// the Player team.
				this.directors = global::UnityEngine.Object.FindObjectsOfType<CombatDirector>();
				this.directorIndex = 0;
				while (this.directorIndex < this.directors.Length)
				{
					this.director = this.directors[this.directorIndex];
					this.director.enabled = false;
					this.director = null;
					this.directorIndex++;
				}
				this.directors = null;
				this.bodies = global::System.Linq.Enumerable.ToArray<CharacterBody>(CharacterBody.readOnlyInstancesList);
				this.bodyIndex = 0;
				while (this.bodyIndex < this.bodies.Length)
				{
					this.other = this.bodies[this.bodyIndex];
					if (this.other != global::YoungNeji.Playtest.b && this.other.teamComponent.teamIndex != TeamIndex.Player)
					{
						global::UnityEngine.Networking.NetworkServer.Destroy(this.other.gameObject);
					}
					this.other = null;
					this.bodyIndex++;
				}
				this.bodies = null;
				// Builds a 100×1×100 world-layer cube 300 units above the body's feet. The cube is
				// 1 unit thick, so its top sits 0.5 above its centre, and the body is placed 0.6
				// above the centre, just clear of the surface.
				this.platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
				this.platform.layer = LayerIndex.world.intVal;
				this.platform.transform.position = global::YoungNeji.Playtest.b.footPosition + Vector3.up * 300f;
				this.platform.transform.localScale = new Vector3(100f, 1f, 100f);
				global::YoungNeji.Playtest.SetFoot(global::YoungNeji.Playtest.b, this.platform.transform.position + Vector3.up * 0.6f);
				this.current = new WaitForSeconds(0.5f);
				this.state = 4;
				return true;
			}

			/// <summary>
			/// Runs every 0.05 s until duration has elapsed, about 52 polls for a 2.6 s cast. On
			/// cast 3 it sets jump once, after 0.85 s. Each poll re-reads NejiVoice, because it may
			/// not be present throughout.
			/// </summary>
			private bool Poll()
			{
				if (Time.time - this.startTime < this.duration)
				{
					if (this.cast == 3 && !this.cancelled && Time.time - this.startTime > 0.85f)
					{
						this.cancelled = true;
						global::YoungNeji.Playtest.d.jump = true;
					}
					this.voice = global::YoungNeji.Playtest.b.GetComponent<NejiVoice>();
					if (this.voice)
					{
						if (this.voice.Token != 0u)
						{
							this.sourceMaxMs = Mathf.Max(this.sourceMaxMs, this.voice.Position);
						}
						if (this.voice.Playing != 0u)
						{
							this.lastID = this.voice.Playing;
						}
					}
					this.current = new WaitForSeconds(0.05f);
					this.state = 8;
					return true;
				}
				// Capture stops before logging. The mode label follows the cast number, and
				// count053 and duplicates053 are reported as they stand. Then the target is
				// removed and the next cast begins.
				AkSoundEngine.StopOutputCapture();
				global::YoungNeji.Playtest.Log(string.Concat(new string[]
				{
					"AUDIO053_RESULT stage=",
					this.stage.ToString(),
					" language=",
					this.language.ToString(),
					" cast=",
					this.cast.ToString(),
					" mode=",
					(this.cast == 1) ? "clear" : ((this.cast == 3) ? "cancel" : "full"),
					" count=",
					global::YoungNeji.Playtest.count053.ToString(),
					" duplicate=",
					global::YoungNeji.Playtest.duplicates053.ToString(),
					" sourceMaxMs=",
					this.sourceMaxMs.ToString(),
					" lastID=",
					this.lastID.ToString(),
					" endings=",
					(this.tally.victories - this.victoriesBefore).ToString(),
					" protected=",
					global::YoungNeji.Playtest.b.GetComponent<NejiBody>().barrage.ToString()
				}));
				global::YoungNeji.Playtest.Remove03(this.target);
				this.target = null;
				int num2 = this.cast;
				this.cast = num2 + 1;
				return this.NextCast();
			}
		}
		
		private sealed partial class ad : IEnumerator<object>, IEnumerator, IDisposable
		{
			
			/// <summary>
			/// Stores the starting state in lv.
			/// </summary>
			[DebuggerHidden]
			public ad(int state)
			{
				this.lv = state;
			}

			/// <summary>
			/// Clears every reference-type field and sets lv to -2.
			/// </summary>
			[DebuggerHidden]
			void IDisposable.Dispose()
			{
				this.lx = null;
				this.lz = null;
				this.ma = null;
				this.mb = null;
				this.mc = null;
				this.me = null;
				this.mf = null;
				this.mi = null;
				this.mk = null;
				this.lv = -2;
			}
			private int lv;
			private object lw;
			private GameObject lx;
			private int ly;
			private CharacterBody lz;
			private CharacterBody ma;
			private CharacterBody mb;
			private string[] mc;
			private int md;
			private string me;
			private float[] mf;
			private int mg;
			private float mh;
			private string[] mi;
			private int mj;
			private string mk;
			private int ml;
		}
	}
}
