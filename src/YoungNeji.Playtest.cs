/*
 * Drives a scripted playtest of the SixtyFourPalms state as a coroutine and reports each outcome
 * as a log line. A single damage handler fills the shared per-scenario tallies (strike indices,
 * duplicates, per-target hit counts, last contact time), and each scenario clears them before
 * spawning targets. Each scenario then queues the state, alters targets or input at fixed times,
 * samples for 6.1 seconds and logs a RESULT line. After the loop come an outer-only CanExecute
 * check and the substitution and death suites, and then the application quits.
 */
namespace YoungNeji;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using EntityStates;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using static UnityEngine.Random;

public static partial class Playtest
{
    static IEnumerator Run()
    {
        Diagnostics03.enabled=true;
        // Zero regen and crit, then recalculate so the change applies before any scenario runs.
        b.baseRegen=0f;b.baseCrit=0f;b.RecalculateStats();
        // The text after the six-character "palms-" prefix is parsed as the strike index, so
        // "palms-12" records index 12. A repeated index adds to duplicates instead of the strike
        // count.
        Combat.OnDamage+=(kind,owner,h,amount)=>{if(owner!=b||!kind.StartsWith("palms-"))return;
            var index=int.Parse(kind.Substring(6));
            if(!hitIndices.Add(index))duplicates++;
            var id=h.GetInstanceID();
            // Hits are tallied per instance id of h, and lastContact holds the seconds since
            // castStart of the most recent hit.
            if(!hitTargets.ContainsKey(id))hitTargets[id]=0;
            hitTargets[id]++;lastContact=Time.time-castStart;};
        Log($"LOADED difficulty={RoR2.Run.instance.selectedDifficulty} playerLevel={b.level} monsterLevel={TeamManager.instance.GetTeamLevel(TeamIndex.Monster)} items=0 radius={Tuning.PalmsRadius.Value} inner={Tuning.PalmsInnerRadius.Value} cylinder={Tuning.PalmsHeight.Value} lower={Tuning.PalmsLowerTolerance.Value} damage={Tuning.PalmsDamage.Value}");
        // Each name also picks spawn positions, spawn values and the timed changes made inside the
        // sampling loop.
        var cases=new[]{"single","initial-death","leaves-field","obstructed","new-arrival","high-cylinder","aim-switch","transient-gap","empty-clear","cancel","air-boss","mixed-footage"};
        foreach(var scenario in cases)
        {
            Reset();
            yield return new WaitForSeconds(.3f);
            b.skinIndex=scenario=="high-cylinder"?1u:0u;
            phase=scenario;
            hitTargets.Clear();hitIndices.Clear();duplicates=0;
            var spawned=new List<CharacterBody>();
            // The first target is a BeetleQueenMaster at home+(0,0,5) for air-boss, and otherwise
            // a WispMaster three units higher. The third argument is 20 for initial-death,
            // empty-clear and mixed-footage, and 100000 otherwise.
            var w=Spawn(scenario=="air-boss"?"BeetleQueenMaster":"WispMaster",home+(scenario=="air-boss"?Vector3.zero:Vector3.up*3)+new Vector3(0,0,5),scenario=="initial-death"||scenario=="empty-clear"||scenario=="mixed-footage"?20:100000);
            spawned.Add(w);
            CharacterBody w2=null,w3=null;
            // The listed scenarios get one target only. The rest add w2, which high-cylinder
            // raises to (21,22,8) and new-arrival pushes out to z=35.
            var second=new[]{"single","empty-clear","cancel","air-boss","transient-gap"}.Contains(scenario);
            if(!second)spawned.Add(w2=Spawn("WispMaster",home+new Vector3(scenario=="high-cylinder"?21:10,scenario=="high-cylinder"?22:5,scenario=="new-arrival"?35:8),100000));
            if(scenario=="mixed-footage")spawned.Add(w3=Spawn("BeetleMaster",home+new Vector3(-8,0,7),65));
            yield return new WaitForSeconds(1.5f);
            foreach(var s in spawned)Wake(s);yield return new WaitForSeconds(.3f);
            if(scenario=="air-boss"){SetFoot(b,home+Vector3.up*4);b.characterMotor.Motor.ForceUnground();}
            // castStart is stamped just before the state is queued, so every time below counts
            // from the cast.
            castStart=Time.time;lastContact=0;weapon.SetNextState(new SixtyFourPalms());
            yield return new WaitForSeconds(.08f);
            // The field position is sampled 0.08 s after the cast, or taken as Vector3.zero when
            // no OwnedFx root exists. fieldDrift keeps the largest distance from that sample.
            var myFx=b.GetComponent<OwnedFx>();var originalField=myFx&&myFx.Root?myFx.Root.transform.position:Vector3.zero;float fieldDrift=0f,minActiveY=0f;
            var moved=false;var grounded=false;GameObject barrier=null;var frame=0;
            var timingRows=new List<string>{"frame,time"};
            var directory=Path.Combine(Root,$"64Palms-{scenario}");
            if(scenario=="mixed-footage"||scenario=="high-cylinder")Directory.CreateDirectory(directory);
            while(Time.time-castStart<6.1f)
            {
                var t=Time.time-castStart;
                if(myFx&&myFx.Root)fieldDrift=Mathf.Max(fieldDrift,Vector3.Distance(originalField,myFx.Root.transform.position));
                // minActiveY starts at 0 and only falls while barrage is set, so it records the
                // strongest downward velocity.
                if(b.GetComponent<NejiBody>().barrage)minActiveY=Mathf.Min(minActiveY,b.characterMotor.velocity.y);
                // Runs once, at the first sample after 0.8 s.
                if(!moved&&t>.8f)
                {
                    moved=true;
                    if(scenario=="leaves-field")SetFoot(w,home+new Vector3(0,3,40));
                    if(scenario=="obstructed")
                    {
                        barrier=GameObject.CreatePrimitive(PrimitiveType.Cube);barrier.layer=LayerIndex.world.intVal;
                        barrier.transform.position=home+new Vector3(-4,5,10);barrier.transform.localScale=new Vector3(12,12,.5f);
                        SetFoot(w,home+new Vector3(-5,3,14));
                        // Syncs transforms so physics queries see the cube immediately.
                        Physics.SyncTransforms();
                    }
                    if(scenario=="new-arrival")
                    {
                        SetFoot(w2,home+new Vector3(14,12,8));
                        SetFoot(w,home+new Vector3(0,3,40));
                    }
                    if(scenario=="transient-gap")SetFoot(w,home+new Vector3(0,3,40));
                    if(scenario=="cancel")d.jump=true;
                    if(scenario=="mixed-footage")
                    {
                        var late=Spawn("WispMaster",home+new Vector3(15,13,-4),150);spawned.Add(late);Wake(late);
                    }
                }
                // Between 0.6 and 1.9 s the aim points at w2, and at all other times it points
                // backward.
                if(scenario=="aim-switch"&&t>.6f&&t<1.9f)d.aim=(w2.corePosition-b.inputBank.aimOrigin).normalized;
                else if(scenario=="aim-switch")d.aim=Vector3.back;
                // After w is moved out at 0.8 s, this moves it back next to the origin once, after
                // 1 s.
                if(scenario=="transient-gap"&moved&&!grounded&&t>1)
                {
                    grounded=true;SetFoot(w,home+new Vector3(0,3,5));
                }
                if(scenario=="mixed-footage"||scenario=="high-cylinder")
                {
                    // Waits for the end of the frame so the capture includes it. Files are named
                    // 0000.png onward, and the timing row uses frame-1 because frame was already
                    // incremented.
                    yield return new WaitForEndOfFrame();
                    CaptureField(Path.Combine(directory,$"{frame++:D4}.png"),originalField);
                    timingRows.Add($"{frame-1},{Time.time-castStart}");
                }
                yield return new WaitForSeconds(.04f);
            }
            if(frame>0)File.WriteAllLines(Path.Combine(directory,"timing.csv"),timingRows);
            // second is the instance id of w2's HealthComponent, or 0 when there was no w2.
            Log($"RESULT {scenario} strikes={hitIndices.Count} duplicates={duplicates} targets={hitTargets.Count} hits={string.Join(",",hitTargets.Select(x=>$"{x.Key}:{x.Value}"))} last={lastContact} fieldDrift={fieldDrift} minActiveY={minActiveY} gravity={b.characterMotor.gravityParameters.channeledAntiGravityGranterCount} protection={b.GetComponent<NejiBody>().barrage} second={(w2?w2.GetComponent<HealthComponent>().GetInstanceID():0)}");
            foreach(var s in spawned)Remove03(s);
            if(barrier)UnityEngine.Object.Destroy(barrier);
            yield return new WaitForSeconds(.2f);
        }
        Reset();
        // One target at home+(12,3,5) is woken, and then special's CanExecute result is logged.
        CharacterBody targetBody=Spawn("WispMaster",home+new Vector3(12,3,5),10000);
        yield return new WaitForSeconds(1);Wake(targetBody);yield return new WaitForSeconds(.2f);
        Log($"OUTER_ONLY canExecute={b.skillLocator.special.skillDef.CanExecute(b.skillLocator.special)}");
        Remove03(targetBody);yield return SubstitutionReliability();
        yield return DeathReliabilitySuite();
        // Quits only after both suites have finished.
        Log("RELIABILITY_SUITE_DONE");Application.Quit();
    }
}
