/*
 * Runs one long coroutine that drives the fighter through scripted checks and logs each outcome,
 * then quits the application. Two event hooks installed at the start count contact effects and
 * palm strikes into shared fields. Each later phase zeroes those fields, acts, waits through a
 * recording window and reads them back. The phases run strictly in order: range by level, empty
 * and hit primary swings, a rotation stress loop, counters against five enemies, the multi-strike
 * move, retargeting, and a jump cancel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using EntityStates;
using UnityEngine;

namespace YoungNeji {
    public static partial class Playtest {
        static IEnumerator CorrectionRC02() {
            Diagnostics03.enabled=true;
            // Regeneration is zeroed so that the counter phase's health drop reflects only damage
            // taken. The feedback hook counts only emissions with key 0.
            b.levelRegen=b.baseRegen=0f; b.RecalculateStats(); Feedback.Emitted+=k=>{if(k==0)contactsRC02++;};
            // Counts only damage owned by b whose kind starts with "palms-". The text after that
            // six-character prefix is parsed as an index, so "palms-17" adds 17. The
            // post-increment compares the old count, so firstRC02 is set only on the first strike.
            Combat.OnDamage+=(kind,owner,h,amount)=>{if(owner==b&&kind.StartsWith("palms-")){if(strikesRC02++==0)firstRC02=Time.time-startRC02;lastRC02=Time.time-startRC02;indicesRC02.Add(int.Parse(kind.Substring(6)));}};
            Log("RC02_LOADED primary="+string.Join(",",Tuning.Primary.Select(x=>x.Value))+" inner="+Tuning.PalmsInnerRadius.Value+" outer="+Tuning.PalmsRadius.Value+" rotation="+Tuning.RotationDamage.Value+" palms="+Tuning.PalmsDamage.Value);
            // The 0.3 s wait comes before RecalculateStats so that the team level change has taken
            // effect when range is read.
            foreach(var e in new uint[]{1,2,13}){TeamManager.instance.SetTeamLevel(TeamIndex.Player,e);yield return new WaitForSeconds(.3f);b.RecalculateStats();Log("RC02_RANGE level="+b.level+" range="+b.GetComponent<Awareness>().DetectionRange+" inner="+Tuning.PalmsInnerRadius.Value+" outer="+Tuning.PalmsRadius.Value);}
            // Swings the primary for 1.9 s with nothing in reach, so any contact effects counted
            // here come from empty swings.
            TeamManager.instance.SetTeamLevel(TeamIndex.Player,1); yield return new WaitForSeconds(.3f); b.RecalculateStats(); Reset(); contactsRC02=0; phase="RC02-empty"; d.attack=true; yield return Record("Primary-Miss-RC02",1.9f); d.attack=false; Log("RC02_EMPTY contactEffects="+contactsRC02);
            // Repeats the hit check at attack speeds 1 and 4 against a 10000-health target 1.7
            // units ahead. The target is woken only after a 2 s settle.
            foreach(float rate in new float[]{1f,4f}){Reset();b.baseAttackSpeed=rate;b.RecalculateStats();var dummy=Spawn("BeetleMaster",home+Vector3.forward*1.7f,10000);yield return new WaitForSeconds(2f);Wake(dummy);contactsRC02=0;phase="RC02-primary-"+rate;d.attack=true;yield return Record("Primary-Hit-RC02-"+rate,2.1f);d.attack=false;Log("RC02_CONTACT speed="+rate+" effects="+contactsRC02);Remove03(dummy);}
            // Stress setup: level 13 plus stacked items raise attack and move speed before the
            // rotation loop.
            Reset();b.baseAttackSpeed=1;TeamManager.instance.SetTeamLevel(TeamIndex.Player,13);b.inventory.GiveItem(RoR2Content.Items.Syringe,20);b.inventory.GiveItem(RoR2Content.Items.Hoof,5); yield return new WaitForSeconds(.3f); b.RecalculateStats(); Log("RC02_STRESS level="+b.level+" syringes=20 hoofs=5 attackSpeed="+b.attackSpeed+" move="+b.moveSpeed);
            int samples=0,missing=0;
            // Every third pass (i = 1, 4, 7, …) lifts the body 4 units and ungrounds it, so those
            // rotations start airborne.
            for(int i=0;i<24;i++){Reset(); if(i%3==1){SetFoot(b,home+Vector3.up*4);b.characterMotor.Motor.ForceUnground(.1f);}d.secondary=true; var start=new Rotation();weapon.SetNextState(start);yield return new WaitForSeconds(.025f);
                // First pass only: starts and clears a legacy OwnedFx to log its visibility next
                // to the new rotation visual.
                if(i==0){var old=b.GetComponent<OwnedFx>()??b.gameObject.AddComponent<OwnedFx>();old.Begin(3,b.corePosition,1);var wasVisible=old.Visible;old.Clear();Log("RC02_LEGACY_CLEAR before="+wasVisible+" after="+old.Visible+" newVisible="+b.GetComponentInChildren<RotationVisualRC02>().Visible);}
                // Emits extra feedback on passes 0, 4, 8, … while rotating.
                if(i%4==0){Feedback.Owned(b,4,0f);}
                // Hold time cycles through 0.08, 0.12 and 0.16 s by i % 3. For example, i = 5
                // gives 0.08 + 2 × 0.04. Pass 22 instead holds for 3.8 s.
                float until=Time.time+(i==22?3.8f:.08f+i%3*.04f);
                // Samples every frame while rotating; missing counts frames in which no
                // RotationVisualRC02 is visible.
                while(Time.time<until){ if(b.GetComponent<NejiBody>().rotating){samples++;if(!b.GetComponentsInChildren<RotationVisualRC02>().Any(x=>x.Visible))missing++;} yield return null;}
                // Passes 2, 6, 10, … interrupt with Substitution instead of releasing the
                // secondary.
                if(i==19)yield return Record("Rotation-Air-RC02",.6f); if(i%4==2)weapon.SetNextState(new Substitution());else d.secondary=false;yield return new WaitForSeconds(.05f);}
            Reset();yield return new WaitForSeconds(.25f); Log("RC02_STRESS samples="+samples+" missing="+missing+" remainingVisuals="+b.GetComponentsInChildren<RotationVisualRC02>().Length+" rotating="+b.GetComponent<NejiBody>().rotating);
            b.inventory.RemoveItem(RoR2Content.Items.Syringe.itemIndex,20);b.inventory.RemoveItem(RoR2Content.Items.Hoof.itemIndex,5);TeamManager.instance.SetTeamLevel(TeamIndex.Player,1);yield return new WaitForSeconds(.3f);b.RecalculateStats();
            // Flyers spawn 3 units up; the Titan spawns 18 ahead and the rest 8. Up to three
            // attacks are forced, stopping once the enemy loses health. The Titan's non-public
            // lockedOnHurtBox field is set by reflection so its laser locks onto b. actualReturn
            // is the enemy's health loss and incoming is the player's.
            foreach(var name in new[]{"WispMaster","GolemMaster","FlyingVerminMaster","LemurianMaster","TitanMaster"}){Reset();var m=Spawn(name,home+new Vector3(0,name=="WispMaster"||name=="FlyingVerminMaster"?3:0,name=="TitanMaster"?18:8),10000);yield return new WaitForSeconds(2);Wake(m);var sm=m.GetComponents<EntityStateMachine>().FirstOrDefault(x=>x.customName=="Weapon")??m.GetComponents<EntityStateMachine>().First();phase="RC02-counter-"+name;d.secondary=true;weapon.SetNextState(new Rotation());yield return new WaitForSeconds(.08f);float before=b.healthComponent.health,mobHealth=m.healthComponent.health;for(int tick=0;tick<3&&m.healthComponent.health==mobHealth;tick++){sm.SetNextStateToMain();yield return new WaitForSeconds(.05f);var aim=(b.corePosition-m.inputBank.aimOrigin).normalized;m.inputBank.aimDirection=aim;if(name=="WispMaster")sm.SetNextState(new EntityStates.Wisp1Monster.FireEmbers());else if(name=="GolemMaster")sm.SetNextState(new EntityStates.GolemMonster.FireLaser{laserDirection=aim});else if(name=="FlyingVerminMaster")sm.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit());else if(name=="LemurianMaster")sm.SetNextState(new EntityStates.LemurianMonster.FireFireball());else{var t=new EntityStates.TitanMonster.FireMegaLaser();typeof(EntityStates.TitanMonster.FireMegaLaser).GetField("lockedOnHurtBox",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Public).SetValue(t,b.mainHurtBox);sm.SetNextState(t);}yield return Record("Counter-RC02-"+name+"-"+tick,name=="TitanMaster"?2f:.8f);} Log(phase+" actualReturn="+(mobHealth-m.healthComponent.health)+" incoming="+(before-b.healthComponent.health));d.secondary=false;sm.SetNextStateToMain();yield return new WaitForSeconds(.15f);Remove03(m);}
            // Four runs cover skins 0 and 1 at attack speeds 1 and 4. Each run starts airborne
            // beneath a 100000-health target.
            foreach(uint skin in new uint[]{0,1})foreach(float rate in new float[]{1,4}){Reset();b.skinIndex=skin;b.baseAttackSpeed=rate;b.RecalculateStats();var target=Spawn("WispMaster",home+new Vector3(0,3,5),100000);yield return new WaitForSeconds(2f);Wake(target);SetFoot(b,home+Vector3.up*3);b.characterMotor.Motor.ForceUnground(.1f);yield return new WaitForFixedUpdate();
                phase="RC02-palms-"+skin+"-"+rate;strikesRC02=0;indicesRC02.Clear();startRC02=Time.time;
                // Wwise writes game output to a per-run wav file under Root while the move plays.
                var capture=Path.Combine(Root,"Counts-RC02-"+skin+"-"+rate+".wav");Log("RC02_AUDIO_CAPTURE "+AkSoundEngine.StartOutputCapture(capture));
                // Logs state 0.02 s after entry, before the recording starts.
                weapon.SetNextState(new SixtyFourPalms());yield return new WaitForSeconds(.02f);Log(phase+" initialClip="+v.current+" protected="+b.GetComponent<NejiBody>().barrage);
                yield return Record("64Palms-RC02-"+skin+"-"+rate,5.85f);
                AkSoundEngine.StopOutputCapture();
                // The gravity count is read after the move to show whether its anti-gravity grants
                // were released.
                Log(phase+" strikes="+strikesRC02+" unique="+indicesRC02.Count+" first="+firstRC02+" final="+lastRC02+" gravity="+b.characterMotor.gravityParameters.channeledAntiGravityGranterCount);Remove03(target);}
            Reset();b.baseAttackSpeed=4;b.RecalculateStats();
            // The first target has only 30 health, so it dies early and the move has to switch to
            // the 100000-health second target.
            var retargetA=Spawn("WispMaster",home+new Vector3(0,3,5),30);var retargetB=Spawn("WispMaster",home+new Vector3(5,4,10),100000);yield return new WaitForSeconds(2);Wake(retargetA);Wake(retargetB);SetFoot(b,home+Vector3.up*3);b.characterMotor.Motor.ForceUnground(.1f);phase="RC02-retarget";strikesRC02=0;indicesRC02.Clear();startRC02=Time.time;
                {int originalFrameRate=Application.targetFrameRate;Application.targetFrameRate=15;weapon.SetNextState(new SixtyFourPalms());yield return Record("64Palms-RC02-Retarget-LowFPS",6f);Application.targetFrameRate=originalFrameRate;}
                // initialDead treats a destroyed object, which Unity compares as null, the same as
                // one that is not alive.
                Log(phase+" strikes="+strikesRC02+" unique="+indicesRC02.Count+" initialDead="+(retargetA==null||!retargetA.healthComponent.alive)+" survivorHealth="+retargetB.healthComponent.health+" final="+lastRC02);Remove03(retargetA);Remove03(retargetB);
                // The target sits 5 units ahead, and the counter is zeroed before the move begins.
                Reset();var cancel=Spawn("BeetleMaster",home+Vector3.forward*5f,100000);yield return new WaitForSeconds(2);Wake(cancel);strikesRC02=0;phase="RC02-cancel";weapon.SetNextState(new SixtyFourPalms());
                // Jump is pressed 1 s into the move. Comparing atCancel with the count 0.5 s later
                // shows whether strikes continued after the cancel.
                yield return new WaitForSeconds(1f);d.jump=true;yield return new WaitForSeconds(.1f);d.jump=false;int atCancel=strikesRC02;yield return new WaitForSeconds(.5f);Log("RC02_CANCEL at="+atCancel+" after="+strikesRC02+" protected="+b.GetComponent<NejiBody>().barrage+" gravity="+b.characterMotor.gravityParameters.channeledAntiGravityGranterCount);Remove03(cancel);Log("RC02_CHECK_DONE");Application.Quit();
        }
    }
}
