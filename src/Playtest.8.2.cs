/*
 * Runs a scripted playtest as a coroutine and logs its measurements. It checks detection range at
 * several levels and counts contact effects on primary misses and hits. It stresses the rotation
 * skill under boosted attack and move speed to see whether its visual stays shown, then fires five
 * enemy attacks into it. Last it runs the palms barrage across skins and attack rates, at a low
 * frame rate with a retarget, and with a jump cancel. Static counters filled by the event handlers
 * subscribed at the start are reset before each phase and read by the Log line after it, and the
 * run ends by quitting the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.GolemMonster;
using EntityStates.TitanMonster;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates.FlyingVermin.Weapon;
using EntityStates.LemurianMonster;
using EntityStates.Wisp1Monster;

namespace YoungNeji
{
    public static partial class Playtest
    {
        private static IEnumerator RC02(){
            Diagnostics03.enabled=true;
            // Zeroing regeneration keeps healing from offsetting the health drop measured later in
            // the counter phase.
            b.levelRegen=b.baseRegen=0;b.RecalculateStats();
            // Only key 0 counts as a contact effect; neither handler is unsubscribed, so both stay
            // active for the whole run.
            Feedback.Emitted+=(int key)=>{if(key==0)contactsRC02++;};
            Combat.OnDamage+=(string kind,CharacterBody owner,HealthComponent h,float amount)=>{
                // The post-increment compares the old count, so the first time is stored only on
                // the first strike. Substring(6) skips the six characters of "palms-", so
                // "palms-12" adds 12; a non-numeric suffix would make int.Parse throw.
                if(owner==b&&kind.StartsWith("palms-")){if(strikesRC02++==0)firstRC02=Time.time-startRC02;lastRC02=Time.time-startRC02;indicesRC02.Add(int.Parse(kind.Substring(6)));}
            };
            Log("RC02_LOADED primary="+string.Join(",",Tuning.Primary.Select(x=>x.Value))+" inner="+Tuning.PalmsInnerRadius.Value+" outer="+Tuning.PalmsRadius.Value+" rotation="+Tuning.RotationDamage.Value+" palms="+Tuning.PalmsDamage.Value);
            uint[] levels={1,2,13};
            // Levels 1, 2 and 13 are applied in turn, with a 0.3 s wait before RecalculateStats
            // each time.
            for(int i=0;i<levels.Length;i++){uint level=levels[i];TeamManager.instance.SetTeamLevel(TeamIndex.Player,level);yield return new WaitForSeconds(.3f);b.RecalculateStats();Log("RC02_RANGE level="+b.level+" range="+b.GetComponent<Awareness>().DetectionRange+" inner="+Tuning.PalmsInnerRadius.Value+" outer="+Tuning.PalmsRadius.Value);}
            // With no enemy spawned, this attack can only miss, so the logged count is the contact
            // effects on an empty swing.
            TeamManager.instance.SetTeamLevel(TeamIndex.Player,1);yield return new WaitForSeconds(.3f);b.RecalculateStats();Reset();contactsRC02=0;phase="RC02-empty";d.attack=true;yield return Record("Primary-Miss-RC02",1.9f);d.attack=false;Log("RC02_EMPTY contactEffects="+contactsRC02);
            // The count is reset after the 2 s wake-up wait, so only effects during the recording
            // are logged for attack speeds 1 and 4.
            float[] speeds={1,4};for(int i=0;i<speeds.Length;i++){float speed=speeds[i];Reset();b.baseAttackSpeed=speed;b.RecalculateStats();CharacterBody enemy=Spawn("BeetleMaster",home+Vector3.forward*1.7f,10000,true);yield return new WaitForSeconds(2);Wake(enemy);contactsRC02=0;phase="RC02-primary-"+speed;d.attack=true;yield return Record("Primary-Hit-RC02-"+speed,2.1f);d.attack=false;Log("RC02_CONTACT speed="+speed+" effects="+contactsRC02);Remove03(enemy);}
            // At level 13 with 20 syringes and 5 hoofs, the rotation is stressed at high attack
            // and move speed.
            Reset();b.baseAttackSpeed=1;TeamManager.instance.SetTeamLevel(TeamIndex.Player,13);b.inventory.GiveItem(RoR2Content.Items.Syringe,20);b.inventory.GiveItem(RoR2Content.Items.Hoof,5);yield return new WaitForSeconds(.3f);b.RecalculateStats();Log("RC02_STRESS level="+b.level+" syringes=20 hoofs=5 attackSpeed="+b.attackSpeed+" move="+b.moveSpeed);
            int missed=0,samples=0;
            // Runs 24 cycles; when i%3==1 (1, 4, 7, …) the body is lifted 4 units and ungrounded
            // so the rotation also starts in the air.
            for(int i=0;i<24;i++){Reset();if(i%3==1){SetFoot(b,home+Vector3.up*4);b.characterMotor.Motor.ForceUnground(.1f);}d.secondary=true;weapon.SetNextState(new Rotation());yield return new WaitForSeconds(.025f);
                // Only on the first cycle, an OwnedFx component is started and cleared, and the
                // log compares its visibility before and after.
                if(i==0){OwnedFx owned=b.GetComponent<OwnedFx>()??b.gameObject.AddComponent<OwnedFx>();owned.Begin(3,b.corePosition,1f);bool before=owned.Visible;owned.Clear();Log("RC02_LEGACY_CLEAR before="+before+" after="+owned.Visible+" newVisible="+b.GetComponentInChildren<RotationVisualRC02>().Visible);}
                if(i%4==0)Feedback.Owned(b,4,0,null);
                // The hold time cycles 0.08, 0.12 and 0.16 s by i%3, except cycle 22, which holds
                // 3.8 s.
                float stop=Time.time+(i==22?3.8f:.08f+(i%3)*.04f);
                // Each frame spent rotating counts as a sample, and as missed when no rotation
                // visual under the body is visible.
                while(Time.time<stop){if(b.GetComponent<NejiBody>().rotating){samples++;if(!b.GetComponentsInChildren<RotationVisualRC02>().Any(x=>x.Visible))missed++;}yield return null;}
                if(i==19)yield return Record("Rotation-Air-RC02",.6f);
                // Cycles 2, 6, 10 and so on interrupt the rotation with Substitution; the others
                // just release the input.
                if(i%4==2)weapon.SetNextState(new Substitution());else d.secondary=false;yield return new WaitForSeconds(.05f);
            }
            Reset();yield return new WaitForSeconds(.25f);Log("RC02_STRESS samples="+samples+" missing="+missed+" remainingVisuals="+b.GetComponentsInChildren<RotationVisualRC02>().Length+" rotating="+b.GetComponent<NejiBody>().rotating);
            // The stress items and level are removed before the counter phase so it runs at base
            // stats.
            b.inventory.RemoveItem(RoR2Content.Items.Syringe.itemIndex,20);b.inventory.RemoveItem(RoR2Content.Items.Hoof.itemIndex,5);TeamManager.instance.SetTeamLevel(TeamIndex.Player,1);yield return new WaitForSeconds(.3f);b.RecalculateStats();

            string[] counters={"WispMaster","GolemMaster","FlyingVerminMaster","LemurianMaster","TitanMaster"};
            // The two fliers spawn 3 units up; the titan spawns 18 ahead, the others 8.
            for(int i=0;i<counters.Length;i++){string name=counters[i];Reset();CharacterBody enemy=Spawn(name,home+new Vector3(0,name=="WispMaster"||name=="FlyingVerminMaster"?3:0,name=="TitanMaster"?18:8),10000,true);
                // Attacks go through the state machine named "Weapon", falling back to the first
                // one.
                yield return new WaitForSeconds(2);Wake(enemy);EntityStateMachine stateMachine=enemy.GetComponents<EntityStateMachine>().FirstOrDefault(x=>x.customName=="Weapon")??enemy.GetComponents<EntityStateMachine>().First();phase="RC02-counter-"+name;d.secondary=true;weapon.SetNextState(new Rotation());yield return new WaitForSeconds(.08f);
                float incoming=b.healthComponent.health,before=enemy.healthComponent.health;
                // Up to three shots are fired, stopping as soon as the enemy's health falls below
                // its starting value. The aim is recomputed each shot from the enemy's aim origin
                // to the body's core.
                for(int shot=0;shot<3&&enemy.healthComponent.health==before;shot++){stateMachine.SetNextStateToMain();yield return new WaitForSeconds(.05f);Vector3 aim=(b.corePosition-enemy.inputBank.aimOrigin).normalized;enemy.inputBank.aimDirection=aim;
                    // The titan laser has its lockedOnHurtBox field set by reflection to the
                    // body's main hurtbox.
                    if(name=="WispMaster")stateMachine.SetNextState(new FireEmbers());else if(name=="GolemMaster")stateMachine.SetNextState(new FireLaser{laserDirection=aim});else if(name=="FlyingVerminMaster")stateMachine.SetNextState(new Spit());else if(name=="LemurianMaster")stateMachine.SetNextState(new FireFireball());
                    else{FireMegaLaser laser=new FireMegaLaser();typeof(FireMegaLaser).GetField("lockedOnHurtBox",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public).SetValue(laser,b.mainHurtBox);stateMachine.SetNextState(laser);}
                    // The titan's recording runs 2 s, the others 0.8 s.
                    yield return Record("Counter-RC02-"+name+"-"+shot,name=="TitanMaster"?2f:.8f);}
                // actualReturn is the health the enemy lost; incoming is the health the body lost.
                Log(phase+" actualReturn="+(before-enemy.healthComponent.health)+" incoming="+(incoming-b.healthComponent.health));d.secondary=false;stateMachine.SetNextStateToMain();yield return new WaitForSeconds(.15f);Remove03(enemy);}

            uint[] skins={0,1};float[] rates={1,4};
            // Two skins times two attack rates give four barrage runs against an airborne wisp.
            for(int s=0;s<skins.Length;s++)for(int r=0;r<2;r++){uint skin=skins[s];float rate=rates[r];Reset();b.skinIndex=skin;b.baseAttackSpeed=rate;b.RecalculateStats();
                // Waiting one fixed update lets the ungrounding take effect before the barrage
                // starts.
                CharacterBody enemy=Spawn("WispMaster",home+new Vector3(0,3,5),100000,true);yield return new WaitForSeconds(2);Wake(enemy);SetFoot(b,home+Vector3.up*3);b.characterMotor.Motor.ForceUnground(.1f);yield return new WaitForFixedUpdate();
                // Each combination writes its own audio capture file under Root.
                phase="RC02-palms-"+skin+"-"+rate;strikesRC02=0;indicesRC02.Clear();startRC02=Time.time;string audio=Path.Combine(Root,"Counts-RC02-"+skin+"-"+rate+".wav");Log("RC02_AUDIO_CAPTURE "+AkSoundEngine.StartOutputCapture(audio));
                weapon.SetNextState(new SixtyFourPalms());yield return new WaitForSeconds(.02f);Log(phase+" initialClip="+v.current+" protected="+b.GetComponent<NejiBody>().barrage);
                yield return Record("64Palms-RC02-"+skin+"-"+rate,5.85f);AkSoundEngine.StopOutputCapture();Log(phase+" strikes="+strikesRC02+" unique="+indicesRC02.Count+" first="+firstRC02+" final="+lastRC02+" gravity="+b.characterMotor.gravityParameters.channeledAntiGravityGranterCount);Remove03(enemy);}

            // The first wisp has only 30 health so it dies early, leaving the second, farther wisp
            // as the retarget.
            Reset();b.baseAttackSpeed=4;b.RecalculateStats();CharacterBody initial=Spawn("WispMaster",home+new Vector3(0,3,5),30,true);CharacterBody survivor=Spawn("WispMaster",home+new Vector3(5,4,10),100000,true);
            yield return new WaitForSeconds(2);Wake(initial);Wake(survivor);SetFoot(b,home+Vector3.up*3);b.characterMotor.Motor.ForceUnground(.1f);phase="RC02-retarget";strikesRC02=0;indicesRC02.Clear();startRC02=Time.time;
            // The frame rate is capped at 15 for the recording and then restored.
            int priorFps=Application.targetFrameRate;Application.targetFrameRate=15;weapon.SetNextState(new SixtyFourPalms());yield return Record("64Palms-RC02-Retarget-LowFPS",6);Application.targetFrameRate=priorFps;
            // initial==null covers the case where the dead wisp is no longer there to query.
            Log(phase+" strikes="+strikesRC02+" unique="+indicesRC02.Count+" initialDead="+(initial==null||!initial.healthComponent.alive)+" survivorHealth="+survivor.healthComponent.health+" final="+lastRC02);Remove03(initial);Remove03(survivor);

            Reset();CharacterBody cancelTarget=Spawn("BeetleMaster",home+Vector3.forward*5,100000,true);yield return new WaitForSeconds(2);Wake(cancelTarget);strikesRC02=0;phase="RC02-cancel";weapon.SetNextState(new SixtyFourPalms());
            // The strike count is captured right after a 0.1 s jump press and compared 0.5 s later
            // to show whether strikes continued past the cancel.
            yield return new WaitForSeconds(1);d.jump=true;yield return new WaitForSeconds(.1f);d.jump=false;int cancelledAt=strikesRC02;yield return new WaitForSeconds(.5f);
            Log("RC02_CANCEL at="+cancelledAt+" after="+strikesRC02+" protected="+b.GetComponent<NejiBody>().barrage+" gravity="+b.characterMotor.gravityParameters.channeledAntiGravityGranterCount);Remove03(cancelTarget);Log("RC02_CHECK_DONE");Application.Quit();
        }
    }
}
