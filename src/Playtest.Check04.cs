/*
 * Drives a scripted test sequence for the character's moves and logs measurements that can be
 * checked afterwards. Each scenario resets, spawns or builds what it needs, waits for it to
 * settle, starts a move state on weapon, and records or logs the result before removing its
 * objects. The counters hits03 and damage03 are filled by a damage callback and reset before each
 * barrage run. The scenarios run in a fixed order, and the last step quits the application.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using EntityStates;
using EntityStates.FlyingVermin;
using EntityStates.FlyingVermin.Weapon;
using HG;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Experimental.PlayerLoop;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
namespace YoungNeji;
public static partial class Playtest {
/// <summary>
/// Regeneration is set to zero so that later health differences come only from damage. The callback
/// counts only damage whose kind starts with "palms-" and whose owner is b, and it stays subscribed
/// for the rest of the run.
/// </summary>
private static IEnumerator Check04(){Diagnostics03.enabled=true;b.levelRegen=b.baseRegen=0f;b.RecalculateStats();Combat.OnDamage+=(kind,owner,h,amount)=>{if(owner==b&&kind.StartsWith("palms-")){hits03++;damage03+=amount;}};
Log("SETUP04 Rainstorm playerLevel="+b.level+" enemyLevel="+TeamManager.instance.GetTeamLevel(TeamIndex.Monster)+" items="+b.inventory.GetTotalItemCountOfTier(ItemTier.Tier1)+" damage="+b.damage+" inner="+Tuning.PalmsInnerRadius.Value+" outer="+Tuning.PalmsRadius.Value);
// Two targets are tested: a grounded queen, and a wisp spawned 7 units up so the barrage also has
// to reach an airborne body.
string[] modes={"BeetleQueenMaster","WispMaster"};for(int m=0;m<modes.Length;m++){string mode=modes[m];Reset();
// Every spawned enemy is woken only after three seconds. The character is lifted, ungrounded, and
// after one physics step given a downward velocity of 12, so the barrage starts while it is
// falling. CanExecute is logged before the state is forced, so a blocked skill is visible even
// though the state still runs.
CharacterBody target=Spawn(mode,home+new Vector3(0,mode=="WispMaster"?7:0,5),100000f);yield return new WaitForSeconds(3f);Wake(target);SetFoot(b,home+Vector3.up*4f);b.characterMotor.Motor.ForceUnground();yield return new WaitForFixedUpdate();b.characterMotor.velocity=Vector3.down*12f;phase="air04-"+mode;hits03=0;damage03=0f;Log(phase+" canExecute="+b.skillLocator.special.skillDef.CanExecute(b.skillLocator.special)+" targetBounds="+Position04.Bounds(target)+" targetDistance="+Vector3.Distance(b.corePosition,target.corePosition));weapon.SetNextState(new SixtyFourPalms());yield return Record("64Palms04-"+mode,6.3f,false);
// This logs the state after the 6.3 second recording, so the gravity granter count and skill
// override can be seen after the move has finished.
Log(phase+" hits="+hits03+" damage="+damage03+" gravity="+b.characterMotor.gravityParameters.channeledAntiGravityGranterCount+" override="+v.skillOverride);
Remove03(target);}Reset();
SetFoot(b,home+Vector3.up*5f);b.characterMotor.Motor.ForceUnground();
// The wisps sit at horizontal distances of about 5, 14.1 and 16.4 units from home, so a single
// cast tests a near target against farther ones.
CharacterBody[] group={Spawn("WispMaster",home+new Vector3(0,5,5),20),Spawn("WispMaster",home+new Vector3(10,8,10),10000),Spawn("WispMaster",home+new Vector3(-10,9,13),10000)};
yield return new WaitForSeconds(3f);foreach(CharacterBody enemy in group)Wake(enemy);SetFoot(b,home+Vector3.up*5f);b.characterMotor.Motor.ForceUnground();yield return new WaitForFixedUpdate();
// The aim points backwards, away from all three wisps, so any hits they take do not come from
// aiming at them.
d.aim=Vector3.back;phase="air04-inner-outer-noaim";hits03=0;weapon.SetNextState(new SixtyFourPalms());yield return Record("64Palms04-FlyingGroup",6.3f,false);
Log(phase+" hits="+hits03+" firstAlive="+group[0].healthComponent.alive+" outerHP="+group[1].healthComponent.health+","+group[2].healthComponent.health);
// A lone wisp 16 units out is used only to log whether the special may start; the move is not
// fired.
foreach(CharacterBody enemy in group)Remove03(enemy);Reset();CharacterBody outer=Spawn("WispMaster",home+new Vector3(0,6,16),10000);yield return new WaitForSeconds(3f);Wake(outer);
Log("OUTER_ONLY canExecute="+b.skillLocator.special.skillDef.CanExecute(b.skillLocator.special));Remove03(outer);Reset();CharacterBody sword=Spawn("WispMaster",home+new Vector3(0,6,5),10000);yield return new WaitForSeconds(3f);Wake(sword);
// The jump input is pulsed 0.7 seconds into the barrage. After 0.5 more seconds the barrage flag,
// gravity count, velocity and clip show whether the jump ended the move.
SetFoot(b,home+Vector3.up*5f);b.characterMotor.Motor.ForceUnground();yield return new WaitForFixedUpdate();weapon.SetNextState(new SixtyFourPalms());yield return new WaitForSeconds(.7f);
d.jump=true;yield return new WaitForSeconds(.08f);d.jump=false;yield return new WaitForSeconds(.5f);Log("CANCEL04 barrage="+b.GetComponent<NejiBody>().barrage+" gravity="+b.characterMotor.gravityParameters.channeledAntiGravityGranterCount+" velocity="+b.characterMotor.velocity+" clip="+v.current);Remove03(sword);
foreach(float d0 in new[]{6f,14f}){string fly="FlyingVerminMaster";Reset();CharacterBody target=Spawn(fly,home+new Vector3(0,3,d0),10000f);yield return new WaitForSeconds(3f);Wake(target);phase="pest04-"+d0;
// Both health values are read before the guard starts; later losses are measured against them.
// FirstOrDefault allows the machine to be missing, and the log line reports that case.
float bt=b.healthComponent.health,ot=target.healthComponent.health;d.secondary=true;weapon.SetNextState(new Rotation());EntityStateMachine m0=target.GetComponents<EntityStateMachine>().FirstOrDefault(x=>x.customName=="Weapon");
// The target's aim is pointed at the character before Spit is queued. Only the 14 unit run gets
// MovingFixture04.
Log("PEST weapon="+(m0?m0.customName:"missing"));target.inputBank.aimDirection=(b.corePosition-target.inputBank.aimOrigin).normalized;if(m0)m0.SetNextState(new Spit());if(d0>10)target.gameObject.AddComponent<MovingFixture04>();yield return Record("Rotation04-Pest-"+d0,2.5f,false);
d.secondary=false;yield return new WaitForSeconds(.3f);Log(phase+" enemyLoss="+(ot-target.healthComponent.health)+" playerLoss="+(bt-b.healthComponent.health));Remove03(target);}
// d0 only chooses the enemy type (6 gives a wisp, 14 gives a golem). Both types spawn 8 units
// ahead.
foreach(float d0 in new[]{6f,14f}){string mode=d0==6?"WispMaster":"GolemMaster";Reset();CharacterBody target=Spawn(mode,home+Vector3.forward*8,0f);yield return new WaitForSeconds(3f);Wake(target);yield return new WaitForSeconds(.2f);
// First throws if the target has no "Weapon" machine.
phase="counter04-"+mode;float bt=b.healthComponent.health,ot=target.healthComponent.health;d.secondary=true;weapon.SetNextState(new Rotation());yield return new WaitForSeconds(.1f);EntityStateMachine m=target.GetComponents<EntityStateMachine>().First(x=>x.customName=="Weapon");
for(int i=0;i<2&&target&&target.healthComponent.health>=ot;i++){target.inputBank.aimDirection=(b.corePosition-target.inputBank.aimOrigin).normalized;if(mode=="WispMaster")m.SetNextState(new EntityStates.Wisp1Monster.FireEmbers());else m.SetNextState(new EntityStates.GolemMonster.FireLaser(){laserDirection=target.inputBank.aimDirection});yield return new WaitForSeconds(.65f);if(target)m.SetNextStateToMain();}
Log(phase+" before="+ot+" after="+target.healthComponent.health+" playerLoss="+(bt-b.healthComponent.health));d.secondary=false;yield return new WaitForSeconds(.2f);Remove03(target);}
// Sound output is captured to a wav file only for the span of the held guard plus half a second.
Reset();phase="rotation04-audio";Log("audio="+AkSoundEngine.StartOutputCapture(Path.Combine(Root,"Rotation04.wav")));d.secondary=true;weapon.SetNextState(new Rotation());yield return Record("Rotation04-Hold",3f,false);d.secondary=false;yield return new WaitForSeconds(.5f);AkSoundEngine.StopOutputCapture();
// After release, the rotating flag and the count of leftover visual objects with that name show
// whether the guard cleaned up.
Log("rotation04-cleanup flags="+b.GetComponent<NejiBody>().rotating+" roots="+UnityEngine.Object.FindObjectsOfType<GameObject>().Count(x=>x.name=="Neji local technique visual"));
// A negative pitch tilts the cube's forward axis upward, so the forward dash runs uphill.
// SyncTransforms makes the new collider visible to the raycast that follows in the same frame.
foreach(float degrees in new[]{10f,28f}){Reset();GameObject ramp=GameObject.CreatePrimitive(PrimitiveType.Cube);ramp.layer=LayerIndex.world.intVal;ramp.transform.position=home+new Vector3(0,5,0);ramp.transform.localScale=new Vector3(12,.2f,65);ramp.transform.rotation=Quaternion.Euler(-degrees,0,0);Physics.SyncTransforms();
// The raycast finds the ramp surface below home, and the foot is placed 0.06 units above it.
// Movement is held for only 0.03 seconds, so the dash starts with a forward direction and then
// runs without input.
Physics.Raycast(home+Vector3.up*30,Vector3.down,out RaycastHit hit,40f,LayerIndex.world.mask);SetFoot(b,hit.point+Vector3.up*.06f);yield return new WaitForSeconds(.4f);Vector3 start=b.footPosition;d.move=Vector3.forward;d.aim=Vector3.forward;phase="slope04-"+degrees;weapon.SetNextState(new Substitution());yield return new WaitForSeconds(.03f);d.move=Vector3.zero;
yield return Record("Substitution04-Slope-"+degrees,.9f,true);Log(phase+" delta="+(b.footPosition-start)+" travel="+Vector3.Distance(start,b.footPosition));UnityEngine.Object.Destroy(ramp);}
// A wall 0.4 units thick stands 5 units ahead, so the dash path runs into it.
Reset();GameObject wall=GameObject.CreatePrimitive(PrimitiveType.Cube);wall.layer=LayerIndex.world.intVal;wall.transform.position=home+new Vector3(0,3,5);wall.transform.localScale=new Vector3(10,8,.4f);Physics.SyncTransforms();d.move=Vector3.forward;weapon.SetNextState(new Substitution());yield return new WaitForSeconds(.03f);d.move=Vector3.zero;
// The next dash aims up along (0, 0.8, 1), which is about 38.7 degrees above horizontal.
yield return new WaitForSeconds(.2f);Log("WALL04 delta="+(b.footPosition-home));UnityEngine.Object.Destroy(wall);Reset();d.move=Vector3.forward;d.aim=new Vector3(0,.8f,1).normalized;weapon.SetNextState(new Substitution());yield return new WaitForSeconds(.03f);d.move=Vector3.zero;
// With reviewOverride set, each hand clip is played directly; afterwards normal walking is
// recorded for comparison. d is destroyed before the application quits.
yield return Record("Substitution04-Up-Smoke",1f,false);Log("UP04 delta="+(b.footPosition-home));Reset();v.reviewOverride=true;foreach(string hand in new[]{"Walk","Backward","Strafe_Left","Strafe_Right"}){v.Play(hand,1,0,true);yield return Record("Hands04-"+hand,2.5f,true);}v.reviewOverride=false;Reset();d.move=Vector3.forward;yield return Record("Hands04-Gameplay-Walk",2.8f,false);Reset();yield return new WaitForSeconds(.3f);Log("CHECK04_DONE");UnityEngine.Object.Destroy(d);Application.Quit();}}
