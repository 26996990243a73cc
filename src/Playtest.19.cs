/*
 * Scripted playtest coroutines drive the player body through skills against freshly spawned
 * enemies and log what happened. Advanced waits for a usable player, installs one damage listener
 * that fills the shared counters, then runs either the execution-audio suite or a long fixed chain
 * of suites. Each scenario follows the same order: Reset, Spawn, wait, Wake, force a state on
 * weapon or pulse an input on d, then Record and Log the counters. Audio scenarios wrap the cast
 * in Wwise output capture to a wav under Root. Remove03 cleans up each enemy afterwards.
 */
using EntityStates;
using EntityStates.FlyingVermin;
using EntityStates.GolemMonster;
using EntityStates.Wisp1Monster;
using KinematicCharacterController;
using R2API;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using Object = UnityEngine.Object;

namespace YoungNeji
{
    public static partial class Playtest
    {
        /// <summary>
        /// Counters for the palms skill and the RC02 blood events; firstRC02 and lastRC02 hold the
        /// times of the first and latest blood contact or strike.
        /// </summary>
        static int strikes02, contactsRC02, strikesRC02;
        static float damage02, firstRC02, lastRC02, startRC02;
        /// <summary>
        /// count053 doubles as a gate: blood-strike events only add to it while it is already above
        /// zero, so a scenario has to start it before those strikes count.
        /// </summary>
        static int hits03, count053, duplicates053, collateral053, duplicates;
        static float damage03, castStart, lastContact;
        /// <summary>
        /// phase tags each scenario and is prefixed to most log lines, so it must be set before the
        /// counters that follow are logged.
        /// </summary>
        static string phase, resultEnd;
        /// <summary>
        /// The player body under test; the listener in Advanced ignores damage from any other
        /// owner.
        /// </summary>
        static CharacterBody b;
        /// <summary>
        /// Every suite drives input by setting move, jump, secondary and special on d; pressing
        /// secondary or special is a short true/false pulse, and several suites destroy d before
        /// quitting.
        /// </summary>
        static Probe d;
        /// <summary>
        /// v.current is compared with the "YouSpecial" clip name to tell special hits apart from
        /// reaction hits, and is logged as the clip.
        /// </summary>
        static Visual v;
        /// <summary>
        /// All spawns, obstacles and foot placements are offsets from this point, so scenarios stay
        /// comparable.
        /// </summary>
        static Vector3 home;
        /// <summary>
        /// The player's skill state machine; suites call SetNextState on it directly instead of
        /// going through the skill buttons.
        /// </summary>
        static EntityStateMachine weapon;
        /// <summary>
        /// Puts each "Body" state machine on the enemy into its main state, so a newly spawned
        /// enemy leaves its starting state and can be hit and aimed straight away.
        /// </summary>
        static void Wake(CharacterBody e) { foreach (var x in e.GetComponents<EntityStateMachine>()) if (x.customName == "Body") x.SetNextStateToMain(); }
        /// <summary>
        /// Entry coroutine; its try/finally re-enables math and stops any audio capture even if a
        /// suite throws partway.
        /// </summary>
        static IEnumerator Advanced()
        {
            while (!b || b.healthComponent.health < 100f || !RoR2Application.isInSinglePlayer) yield return null;
            // Runs at 8x time scale, so every WaitForSeconds below passes faster in real time. The
            // listener sorts events by kind. For "053", a hit outside the YouSpecial clip goes to
            // HandleReactionHit. Inside that clip, hits up to the 60th count as HIT, and any later
            // hit counts as DUPLICATE: at count053=59 a hit logs "HIT 60", and the next one logs a
            // duplicate and makes count053 61. The first Lemurian hit sets collateral053 to 1. The
            // trailing "019" log line is written for every event the player owns.
            Time.timeScale = 8f; math.enabled = false; Combat.rockPillarTest = true; Combat.traceDefense = false; Combat.OnDamage += (kind,owner,target,amount)=>{if(owner!=b)return;if(kind=="palms-primary"){strikes02++;damage02+=amount;}else if(kind=="palms-impact"){damage02+=amount;}else if(kind=="barrage"){damage03+=amount;if(castStart>0&&Time.time-castStart<6.5f)hits03++;} else if(kind=="blood-contact"){contactsRC02++;firstRC02=contactsRC02==1?Time.time:firstRC02;lastRC02=Time.time; } else if(kind=="blood-strike"){strikesRC02++;firstRC02=strikesRC02==1?Time.time:firstRC02;lastRC02=Time.time; if(count053>0&&Time.time-castStart<6.5f)count053++; Log("041:"+kind+" protected="+b.GetComponent<NejiBody>().barrage);} else if(kind=="053") {if(v.current!="YouSpecial")HandleReactionHit(owner, target, amount); else {lastContact=Time.time;if(count053>=60){count053++;duplicates053++;Log("DUPLICATE "+target.body.master.name);}else{count053++;Log("HIT "+target.body.master.name+" "+count053);if(target.body.master.name=="LemurianMaster"&&collateral053==0)collateral053++;}};Log("052:"+kind+" "+amount.ToString("F0")+" applied="+damage03);}else if(kind.Contains("duplicate"))duplicates++;Log("019:"+kind+"|"+amount.ToString("F1")+" count="+hits03);};
            // The two config flags choose the run: the execution-audio suite then
            // Application.Quit, or the full chain in the listed order. Several suites in that
            // chain call Application.Quit themselves.
            try{if(ModConfig.A040ExecutionAudio.Value){yield return ExecutionAudioSuite();Log("PLAYTEST_DONE");Application.Quit();}if(ModConfig.A01EdgeCases.Value){yield return DeliverySuite();yield return SpawnSuite();yield return Edge();yield return AppearanceSuite();yield return Edge02();yield return Edge03();yield return Delivery03();yield return Adverse03();yield return Defense();yield return Repeatability();yield return Edge04();yield return Pseudo04();yield return Units04();yield return Target04();yield return Edge053();yield return Edge052();yield return Final052();yield return Edge051();yield return Edge05();yield return AssetSuite();yield return Edge041();yield return AudioStage053();yield return AudioFinal03();yield return Defense02();yield return Recheck02();yield return Delivery053();yield return RotationOwnership053();yield return AudioSuite();yield return Diagnostic04();yield return CunningGame04();yield return ModuleGame04();yield return DeathReliabilitySuite();}}finally{math.enabled=true;AkSoundEngine.StopOutputCapture();};
        }
        /// <summary>
        /// Records the 64 Palms cast for skin 0 and skin 1, then a forward Substitution, each into
        /// its own wav.
        /// </summary>
        static IEnumerator AudioFinal03()
        {
            // This listener is added on top of the one in Advanced and is never removed, so later
            // palms events also add to hits03 and damage03.
            Diagnostics03.enabled=true;Combat.OnDamage+=(kind,owner,h,amount)=>{if(owner==b&&kind.StartsWith("palms-")){hits03++;damage03+=amount;}};
            // The counters are zeroed after the 3.2-second spawn settle, so stray hits before the
            // cast are excluded; capture starts before the state change so the cast's opening
            // sound is recorded.
            foreach(uint skin in new uint[]{0,1}){Reset();b.skinIndex=skin;b.GetComponent<NejiBody>().points.Clear();var enemy=Spawn("LemurianMaster",home+Vector3.forward*5f,10000f,true);yield return new WaitForSeconds(3f);Wake(enemy);yield return new WaitForSeconds(.2f);phase="delivered03-"+skin;hits03=0;damage03=0;AkSoundEngine.StartOutputCapture(Path.Combine(Root,"Delivered03-"+skin+".wav"));weapon.SetNextState(new SixtyFourPalms());yield return Record("Delivered64Palms03-"+skin,5.9f,false);AkSoundEngine.StopOutputCapture();Log(phase+" hits="+hits03+" damage="+damage03+" protection="+b.GetComponent<NejiBody>().barrage);Remove03(enemy);}
            // Forward movement is set before Substitution starts, so the technique has a direction
            // to read when it begins.
            Reset();yield return new WaitForSeconds(.2f);AkSoundEngine.StartOutputCapture(Path.Combine(Root,"Substitution03.wav"));d.move=Vector3.forward;weapon.SetNextState(new Substitution());yield return Record("DeliveredSub03",1f,false);AkSoundEngine.StopOutputCapture();Log("AUDIOFINAL03_DONE");Object.Destroy(d);Application.Quit();
        }
        /// <summary>
        /// Records barrage audio per skin, then a reaction case with a second target, a
        /// late-release case, and a Substitution.
        /// </summary>
        static IEnumerator AudioStage053()
        {
            // This adds another palms listener next to the one in Advanced and any others added
            // earlier.
            Diagnostics03.enabled=true;Combat.OnDamage+=(kind,owner,h,amount)=>{if(owner==b&&kind.StartsWith("palms-")){hits03++;damage03+=amount;}};
            // Each skin runs SubBarrage2 once unrecorded for 5.1 seconds, resets, and then records
            // a second cast with the 053 counters cleared, so the wav and the counts cover only
            // the second cast.
            foreach(uint skin in new uint[]{0,1}){Reset();yield return new WaitForSeconds(.25f);b.skinIndex=skin;b.GetComponent<NejiBody>().points.Clear();var enemy=Spawn("LemurianMaster",home+Vector3.forward*5f,10000f,true);yield return new WaitForSeconds(2.5f);Wake(enemy);yield return new WaitForSeconds(.2f);hits03=0;damage03=0;weapon.SetNextState(new SubBarrage2());yield return new WaitForSeconds(5.1f);Reset();yield return new WaitForSeconds(.2f);phase="delivered053-"+skin;count053=0;duplicates053=0;collateral053=0;AkSoundEngine.StartOutputCapture(Path.Combine(Root,"Delivered053-"+skin+".wav"));weapon.SetNextState(new SubBarrage2());yield return Record("Delivered64Palms053-"+skin,5.9f,false);AkSoundEngine.StopOutputCapture();Log("AUDIO053 language="+skin+" count="+count053+" duplicates="+duplicates053+" collateral="+collateral053);Remove03(enemy);}
            Reset();yield return new WaitForSeconds(.25f);
            // The Lemurian is forced into SlitherTarget04 aimed at the Wisp's position, and the
            // special is pressed 0.8 seconds later, so it lands while that reaction is in
            // progress; counters are cleared just before the press.
            var reaction=Spawn("LemurianMaster",home+Vector3.forward*5f,10000f,true);var target=Spawn("WispMaster",home+new Vector3(4f,3f,5f),10000f,true);yield return new WaitForSeconds(2.5f);Wake(reaction);Wake(target);yield return new WaitForSeconds(.2f);foreach(var machine in reaction.GetComponents<EntityStateMachine>())if(machine.customName=="Weapon")machine.SetNextState(new SlitherTarget04{point04=target.transform.position});yield return new WaitForSeconds(.8f);count053=0;duplicates053=0;collateral053=0;hits03=0;damage03=0;phase="reaction053";AkSoundEngine.StartOutputCapture(Path.Combine(Root,"Reaction053.wav"));d.special=true;yield return new WaitForSeconds(.07f);d.special=false;yield return Record("Reaction053",6.3f,false);AkSoundEngine.StopOutputCapture();Log("AUDIOREACTION053 count="+count053+" duplicates="+duplicates053+" collateral="+collateral053);Remove03(reaction);Remove03(target);
            Reset();yield return new WaitForSeconds(.25f);
            // A 64 Palms cast is cut short by Reset after 0.9 seconds, then SubBarrage2 runs once
            // unrecorded before the recorded cast, checking that the earlier cut-off cast leaves
            // nothing behind for the recorded one.
            var delayRelease=Spawn("LemurianMaster",home+Vector3.forward*5f,10000f,true);yield return new WaitForSeconds(2.5f);Wake(delayRelease);yield return new WaitForSeconds(.2f);weapon.SetNextState(new SixtyFourPalms());yield return new WaitForSeconds(.9f);Reset();yield return new WaitForSeconds(.25f);count053=0;duplicates053=0;collateral053=0;hits03=0;damage03=0;weapon.SetNextState(new SubBarrage2());yield return new WaitForSeconds(5.3f);Reset();yield return new WaitForSeconds(.25f);phase="delivered053-late-release";AkSoundEngine.StartOutputCapture(Path.Combine(Root,"Delivered053-late-release.wav"));weapon.SetNextState(new SubBarrage2());yield return Record("Delivered64Palms053-late-release",5.9f,false);AkSoundEngine.StopOutputCapture();Log("AUDIO053 language=0 lateRelease count="+count053+" duplicates="+duplicates053+" collateral="+collateral053);Remove03(delayRelease);
            Reset();yield return new WaitForSeconds(.2f);
            // Same forward Substitution capture as in AudioFinal03, under a 053 file name.
            AkSoundEngine.StartOutputCapture(Path.Combine(Root,"Substitution053.wav"));d.move=Vector3.forward;weapon.SetNextState(new Substitution());yield return Record("DeliveredSub053",1f,false);AkSoundEngine.StopOutputCapture();
            Log("AUDIOSTAGE053_DONE");Object.Destroy(d);Application.Quit();
        }
        /// <summary>
        /// The Unity null check covers destroyed bodies, and the master is destroyed first when
        /// present, so no master remains to respawn the body.
        /// </summary>
        static void Remove03(CharacterBody x){if(x){if(x.master)Object.Destroy(x.master.gameObject);Object.Destroy(x.gameObject);}}
        /// <summary>
        /// Rechecks jump-cancel, an early clear, a returned Pest spit and Rotation effect recovery,
        /// with regen off so health changes show only damage.
        /// </summary>
        static IEnumerator CorrectionRecheckRC02()
        {
            // With baseRegen at 0 and stats recalculated, the health differences logged below are
            // not offset by healing.
            Diagnostics03.enabled=true;b.baseRegen=0f;b.RecalculateStats();Combat.OnDamage+=(kind,owner,h,amount)=>{if(owner==b&&kind.StartsWith("palms-"))strikesRC02++;};
            // The player is lifted 3 units and forced off the ground for 0.1 seconds, and the wait
            // for one physics step lets the motor register the airborne state before the cast.
            Reset();var e=Spawn("WispMaster",home+new Vector3(0f,3f,5f),100000f,true);yield return new WaitForSeconds(2f);Wake(e);yield return new WaitForSeconds(.25f);SetFoot(b,home+Vector3.up*3f);((BaseCharacterController)b.characterMotor).Motor.ForceUnground(.1f);yield return new WaitForFixedUpdate();
            phase="RC02-cancel-recheck";strikesRC02=0;weapon.SetNextState(new SixtyFourPalms());yield return new WaitForSeconds(.8f);Log("RC02_CANCEL_ACTIVE strikes="+strikesRC02+" protected="+b.GetComponent<NejiBody>().barrage+" clip="+v.current);
            // at is read 0.1 seconds after the jump press; if the cancel worked, after equals at,
            // and barrage and the anti-gravity count show whether the cast's state was released.
            d.jump=true;yield return new WaitForSeconds(.1f);d.jump=false;int at=strikesRC02;yield return new WaitForSeconds(.5f);Log("RC02_CANCEL_CONFIRMED at="+at+" after="+strikesRC02+" protected="+b.GetComponent<NejiBody>().barrage+" gravity="+b.characterMotor.gravityParameters.channeledAntiGravityGranterCount);Remove03(e);
            // The Wisp is spawned with 30f instead of 100000f, so the cast can finish it early and
            // the RC02_CLEAR line shows how the cast ends when its target dies.
            Reset();e=Spawn("WispMaster",home+new Vector3(0f,3f,5f),30f,true);yield return new WaitForSeconds(2f);Wake(e);yield return new WaitForSeconds(.25f);SetFoot(b,home+Vector3.up*3f);((BaseCharacterController)b.characterMotor).Motor.ForceUnground(.1f);yield return new WaitForFixedUpdate();
            strikesRC02=0;phase="RC02-early-clear";weapon.SetNextState(new SixtyFourPalms());yield return new WaitForSeconds(2f);Log("RC02_CLEAR strikes="+strikesRC02+" dead="+(!e||!e.healthComponent.alive)+" protected="+b.GetComponent<NejiBody>().barrage+" gravity="+b.characterMotor.gravityParameters.channeledAntiGravityGranterCount);Remove03(e);
            Reset();e=Spawn("FlyingVerminMaster",home+new Vector3(0f,3f,8f),10000f,true);yield return new WaitForSeconds(2f);Wake(e);yield return new WaitForSeconds(.2f);
            // Rotation is entered first, then the Pest is aimed at the player's core and forced to
            // Spit; returned is the Pest's health loss and incoming is the player's, read 1 second
            // later.
            phase="RC02-pest-final";d.secondary=true;weapon.SetNextState(new Rotation());yield return new WaitForSeconds(.1f);float before=e.healthComponent.health,hp=b.healthComponent.health;var ew=e.GetComponents<EntityStateMachine>().First(x=>x.customName=="Weapon");e.inputBank.aimDirection=(b.corePosition-e.inputBank.aimOrigin).normalized;ew.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit());yield return Record("Pest-Return-RC02-Final",1f,false);Log("RC02_PEST_FINAL returned="+(before-e.healthComponent.health)+" incoming="+(hp-b.healthComponent.health));d.secondary=false;yield return new WaitForSeconds(.2f);Remove03(e);
            // Destroying the OwnedFx root while Rotation is still held checks that
            // RotationVisualRC02 notices the loss; visible and builds are read 0.15 seconds later.
            Reset();d.secondary=true;weapon.SetNextState(new Rotation());yield return new WaitForSeconds(.2f);var fx=b.GetComponentInChildren<RotationVisualRC02>();var owned=fx.GetComponent<OwnedFx>();Object.Destroy(owned.Root);yield return new WaitForSeconds(.15f);Log("RC02_FX_RECOVERY visible="+fx.Visible+" builds="+fx.rebuilds);yield return Record("Rotation-RC02-Final",1.3f,false);d.secondary=false;yield return new WaitForSeconds(.2f);
            // A remaining count of zero after release means no Rotation visual outlived the skill.
            Log("RC02_FX_ENDED remaining="+b.GetComponentsInChildren<RotationVisualRC02>().Length);Log("RC02_RECHECK_DONE");Application.Quit();
        }
        /// <summary>
        /// Compares player and enemy losses against Wisp embers and Golem lasers with no defense,
        /// the older rotation, the fixed rotation and after release.
        /// </summary>
        static IEnumerator Defense02()
        {
            // Turns on defense tracing for this suite; Advanced had turned it off.
            Combat.traceDefense=true;
            foreach(var species in new[]{"WispMaster","GolemMaster"})
            {
                // The Wisp is raised 2 units so its embers come from a flying height; the Golem
                // stays on the ground.
                Reset();var enemy=Spawn(species,home+new Vector3(0f,species=="WispMaster"?2f:0f,8f),10000f,true);yield return new WaitForSeconds(3f);Wake(enemy);yield return new WaitForSeconds(.3f);
                // Falls back to the first state machine when no "Weapon" machine exists;
                // enemy.damage is logged so losses can be compared with the attack strength.
                var ew=enemy.GetComponents<EntityStateMachine>().FirstOrDefault(x=>x.customName=="Weapon")??enemy.GetComponents<EntityStateMachine>().First();Log("attack-state "+species+" machine="+ew.customName+" enemyDamage="+enemy.damage);
                foreach(var mode in new[]{"unprotected","original-rotation","fixed-rotation","after-release"})
                {
                    // Combat.defense02 is false only for "original-rotation", so the other three
                    // modes use the newer path.
                    phase=species+"-"+mode;Combat.defense02=mode!="original-rotation";Reset();yield return new WaitForSeconds(.15f);
                    // Only the two rotation modes hold secondary; "after-release" runs with it up,
                    // right after the previous mode released it.
                    if(mode.Contains("rotation")){d.secondary=true;weapon.SetNextState(new Rotation());}
                    yield return new WaitForSeconds(.12f);float hp=b.healthComponent.health,ehp=enemy.healthComponent.health;
                    // Each of three shots re-aims at the player's current core and resets the
                    // weapon to main, so the same attack can fire again; one shot takes 0.45
                    // seconds.
                    for(int shot=0;shot<3;shot++){var direction=(b.corePosition-enemy.inputBank.aimOrigin).normalized;enemy.inputBank.aimDirection=direction;if(species=="GolemMaster")ew.SetNextState(new FireLaser{laserDirection=direction});else ew.SetNextState(new FireEmbers());yield return new WaitForSeconds(.35f);ew.SetNextStateToMain();yield return new WaitForSeconds(.1f);}
                    Log(phase+" playerLoss="+(hp-b.healthComponent.health)+" enemyLoss="+(ehp-enemy.healthComponent.health)+" protecting="+b.GetComponent<NejiBody>().rotating);
                    // Only the fixed-rotation mode is recorded.
                    if(mode=="fixed-rotation")yield return Record(species+"-Rotation",.7f,false);
                    d.secondary=false;yield return new WaitForSeconds(.15f);
                }
                Object.Destroy(enemy.master.gameObject);Object.Destroy(enemy.gameObject);
            }
            // Restores defense02 to true, the value most modes used, before quitting.
            Combat.defense02=true;Log("DEFENSE02_DONE");Object.Destroy(d);Application.Quit();
        }
        /// <summary>
        /// Fires Brass Contraption balls into Rotation at three distances, still and moving, then
        /// records the delivered 64 Palms per language on two Wisps.
        /// </summary>
        static IEnumerator Delivery053()
        {
            // Track053 is added to the listeners, and regen is turned off so health losses stay
            // exact.
            Diagnostics03.enabled=true;Combat.OnDamage+=Track053;b.baseRegen=0f;b.RecalculateStats();
            // Attempt 0 is at 8 units, attempts 1 and 2 at 14 and attempt 3 at 20, with attempts 1
            // to 3 moving. The enemy's weapon is held in Idle, so the only attack is the BellBall
            // fired here at the player with 30 damage and no force.
            for(int i=0;i<4;i++){Reset();yield return new WaitForSeconds(.3f);var enemy=Spawn("BellMaster",home+new Vector3(0f,5f,i==0?8f:i==3?20f:14f),10000f,true);yield return new WaitForSeconds(1.5f);Wake(enemy);enemy.GetComponents<EntityStateMachine>().First(x=>x.customName=="Weapon").SetNextState(new EntityStates.Idle());yield return new WaitForSeconds(.2f);if(i>0)enemy.gameObject.AddComponent<MovingFixture04>();float hp=b.healthComponent.health,ehp=enemy.healthComponent.health;phase="brass-final053-"+i;d.secondary=true;weapon.SetNextState(new Rotation());yield return new WaitForSeconds(.1f);var prefab=ProjectileCatalog.projectilePrefabs.First(x=>x.name=="BellBall");ProjectileManager.instance.FireProjectile(prefab,enemy.corePosition+Vector3.up,Util.QuaternionSafeLookRotation(b.corePosition-enemy.corePosition-Vector3.up),enemy.gameObject,30f,0f,false,DamageColorIndex.Default,null,-1f,default(DamageTypeCombo?));yield return Record("Brass053-Final-"+i,2.5f,false);Log("BRASS_FINAL053 attempt="+i+" moving="+(i>0)+" loss="+(ehp-enemy.healthComponent.health)+" playerLoss="+(hp-b.healthComponent.health));d.secondary=false;Remove03(enemy);}
            // Two Wisps 4 units apart let the log show whether hits spread to the second one; the
            // capture file name comes from phase.
            foreach(uint language in new uint[]{0,1}){Reset();yield return new WaitForSeconds(.3f);b.skinIndex=language;Clear053();var first=Spawn("WispMaster",home+new Vector3(0f,3f,5f),10000f,true);var second=Spawn("WispMaster",home+new Vector3(4f,3f,5f),10000f,true);yield return new WaitForSeconds(1f);Wake(first);Wake(second);yield return new WaitForSeconds(.2f);phase="delivered-final053-"+language;AkSoundEngine.StartOutputCapture(Path.Combine(Root,phase+".wav"));weapon.SetNextState(new SixtyFourPalms());yield return Record("64Palms-Delivered053-"+language,7.2f,false);AkSoundEngine.StopOutputCapture();Log("DELIVERY053 language="+language+" count="+count053+" duplicates="+duplicates053+" collateral="+collateral053+" active="+b.GetComponent<NejiBody>().barrage);Remove03(first);Remove03(second);}
            Log("DELIVERY053_DONE");Application.Quit();
        }
        /// <summary>
        /// Checks Rotation movement speed, Substitution on a slope and into a wall, cancelling a
        /// primary, repeated secondary presses, leftover effects and skin names.
        /// </summary>
        static IEnumerator Edge()
        {
            // ordinary is read before Rotation starts, and restored is read 0.3 seconds after
            // release, so both can be compared with the speed during the skill.
            phase="rotation-speed";float ordinary=b.moveSpeed;d.secondary=true;d.move=Vector3.forward;yield return new WaitForSeconds(.4f);Log("rotation speed-stat="+b.moveSpeed+" velocity="+b.characterMotor.velocity.magnitude+" ordinary="+ordinary);yield return Record("Rotation-Moving",.8f,false);d.secondary=false;d.move=Vector3.zero;yield return new WaitForSeconds(.3f);Log("rotation restored="+b.moveSpeed);
            // The cube is tilted -12 degrees on x into a ramp; Physics.SyncTransforms registers
            // its collider at once, so the next placement and movement see it without waiting a
            // physics step.
            Reset();var slope=GameObject.CreatePrimitive(PrimitiveType.Cube);slope.layer=LayerIndex.world.intVal;slope.transform.position=home+new Vector3(0f,.7f,5f);slope.transform.localScale=new Vector3(6f,.2f,8f);slope.transform.rotation=Quaternion.Euler(-12f,0f,0f);Physics.SyncTransforms();SetFoot(b,home+new Vector3(0f,.55f,2f));yield return new WaitForSeconds(.5f);
            // Forward input is held only 0.03 seconds, enough for Substitution to pick its
            // direction at start, then released, so the rest of the move comes from the skill.
            phase="slope-follow";d.move=Vector3.forward;weapon.SetNextState(new Substitution());yield return new WaitForSeconds(.03f);d.move=Vector3.zero;yield return Record("Slope-Follow",.5f,true);Log("slope end="+(b.footPosition-home));Object.Destroy(slope);
            Reset();yield return new WaitForSeconds(.3f);var wall=GameObject.CreatePrimitive(PrimitiveType.Cube);wall.layer=LayerIndex.world.intVal;wall.transform.position=home+new Vector3(0f,2f,3f);wall.transform.localScale=new Vector3(8f,5f,.4f);Physics.SyncTransforms();
            // The wall stands 3 units ahead, so the logged end offset shows where Substitution
            // stopped against it.
            phase="wall-recheck";d.move=Vector3.forward;weapon.SetNextState(new Substitution());yield return new WaitForSeconds(.03f);d.move=Vector3.zero;yield return new WaitForSeconds(.3f);Log("wall end="+(b.footPosition-home));Object.Destroy(wall);
            Reset();var enemy=Spawn("LemurianMaster",home+Vector3.forward*2f,10000f,true);yield return new WaitForSeconds(3f);Wake(enemy);yield return new WaitForSeconds(.3f);
            // Substitution is forced 0.03 seconds into GentleFist; the Lemurian's health after 0.4
            // seconds shows whether the fist still hit.
            phase="primary-cancel";weapon.SetNextState(new GentleFist());yield return new WaitForSeconds(.03f);weapon.SetNextState(new Substitution());yield return new WaitForSeconds(.4f);Log("primary-cancel hp="+enemy.healthComponent.health);
            // Three press-release cycles of secondary, each 0.4 seconds held and 0.2 seconds
            // released, test that repeated casts stay bounded.
            Reset();phase="loop-bound";for(int i=0;i<3;i++){d.secondary=true;yield return new WaitForSeconds(.4f);d.secondary=false;yield return new WaitForSeconds(.2f);}
            // After a one-second wait, any technique visual root or LocalSound still found is a
            // leftover from the casts above.
            yield return new WaitForSeconds(1f);Log("cleanup techniqueRoots="+Object.FindObjectsOfType<GameObject>().Count(x=>x.name=="Neji local technique visual")+" shortSounds="+Object.FindObjectsOfType<LocalSound>().Length);
            phase="skin-slots";foreach(var skin in b.modelLocator.modelTransform.GetComponent<ModelSkinController>().skins)Log("skin="+Language.GetString(skin.nameToken));
            Log("EDGE_DONE");Object.Destroy(d);Application.Quit();
        }
        /// <summary>
        /// Tests the special cast from on top of a Wandering Vagrant, 64 Palms ending with
        /// collateral points, and an ending blocked by a cage, then runs DeathReliabilitySuite.
        /// </summary>
        static IEnumerator Edge053()
        {
            Reset();yield return new WaitForSeconds(.3f);var boss=Spawn("VagrantMaster",home+new Vector3(0f,20f,5f),100000f,true);yield return new WaitForSeconds(2f);Wake(boss);yield return new WaitForSeconds(.2f);
            // The player's feet are placed 0.09 above the top of the boss hurtbox bounds and
            // forced off the ground, and two physics steps let the motor settle there before
            // input.
            var hull=boss.mainHurtBox.GetComponent<Collider>().bounds;SetFoot(b,new Vector3(hull.center.x,hull.max.y+.09f,hull.center.z));((BaseCharacterController)b.characterMotor).Motor.ForceUnground(.2f);yield return new WaitForFixedUpdate();yield return new WaitForFixedUpdate();
            // Stock is set to 1 so the special can be cast at once; the ready flag and the
            // distance to TargetGeometry053.Point show that before the press.
            Clear053();b.skillLocator.special.stock=1;Log("INPUT_BOSS053 ready="+b.skillLocator.special.skillDef.CanExecute(b.skillLocator.special)+" nearest="+Vector3.Distance(b.corePosition,TargetGeometry053.Point(boss.healthComponent,b.corePosition)));
            phase="input-boss053";d.special=true;yield return new WaitForSeconds(.07f);d.special=false;yield return Record("Boss053-Gameplay",6.3f,false);Log("INPUT_BOSS053 count="+count053+" duplicates="+duplicates053+" stock="+b.skillLocator.special.stock);Remove03(boss);
            foreach(bool blocked in new[]{false,true})
            {
                Reset();yield return new WaitForSeconds(.3f);Clear053();phase=blocked?"final-wall053":"final-death053";
                var first=Spawn("WispMaster",home+new Vector3(0f,3f,5f),1440f,true);var extra=Spawn("WispMaster",home+new Vector3(45f,3f,5f),10000f,true);yield return new WaitForSeconds(1f);Wake(first);Wake(extra);yield return new WaitForSeconds(.2f);
                // Eight points are put on the far Wisp, so PointMultiplier can show what is left
                // after the cast.
                for(int i=0;i<8;i++)b.GetComponent<NejiBody>().AddPoint(extra.healthComponent);
                float hp=extra.healthComponent.health;GameObject wall=null;bool moved=false;float start=Time.time;weapon.SetNextState(new SixtyFourPalms());
                // Polls every 0.02 seconds for 5.1 seconds. When count053 reaches 60, the far Wisp
                // moves from x=45 to x=4, and in the blocked run a wall appears at x=2, between it
                // and the first Wisp at x=0.
                while(Time.time-start<5.1f){if(!moved&&count053>=60){moved=true;SetFoot(extra,home+new Vector3(4f,3f,5f));if(blocked){wall=GameObject.CreatePrimitive(PrimitiveType.Cube);wall.layer=LayerIndex.world.intVal;wall.transform.position=home+new Vector3(2f,6f,5f);wall.transform.localScale=new Vector3(.4f,15f,8f);Physics.SyncTransforms();}}yield return new WaitForSeconds(.02f);}
                yield return Record(blocked?"Final053-Blocked":"Final053-Death",1.2f,false);
                // collateralLoss is the far Wisp's health drop after it moved in; directAlive
                // shows whether the 1440 first Wisp was finished.
                Log("FINAL_EDGE053 wall="+blocked+" count="+count053+" directAlive="+(first&&first.healthComponent.alive)+" collateralEvents="+collateral053+" collateralLoss="+(hp-extra.healthComponent.health)+" remainingPoints="+b.GetComponent<NejiBody>().PointMultiplier(extra.healthComponent));
                Remove03(first);Remove03(extra);if(wall)Object.Destroy(wall);
            }
            Reset();yield return new WaitForSeconds(.3f);var enemy=Spawn("WispMaster",home+new Vector3(0f,3f,5f),100000f,true);yield return new WaitForSeconds(1f);Wake(enemy);yield return new WaitForSeconds(.2f);
            // A 5-unit cube is built around the enemy's core 0.8 seconds into the cast, so the
            // rest of the barrage is obstructed; the state is logged 1.8 seconds later.
            phase="obstructed-ending053";weapon.SetNextState(new SixtyFourPalms());yield return new WaitForSeconds(.8f);var cage=GameObject.CreatePrimitive(PrimitiveType.Cube);cage.layer=LayerIndex.world.intVal;cage.transform.position=enemy.corePosition;cage.transform.localScale=Vector3.one*5f;Physics.SyncTransforms();yield return new WaitForSeconds(1.8f);
            Log("EARLY053 obstruction alive="+b.healthComponent.alive+" active="+b.GetComponent<NejiBody>().barrage+" gravity="+b.characterMotor.gravityParameters.channeledAntiGravityGranterCount);Object.Destroy(cage);Remove03(enemy);
            // Runs the death suite inside this coroutine, so the chain in Advanced goes on only
            // after it finishes.
            yield return DeathReliabilitySuite();
        }
    }
}
