/*
 * Runs a scripted test coroutine for the SixtyFourPalms skill against several enemy layouts, then
 * checks a Substitution dash on rippled ground and a fight on real stage terrain, before running
 * the death suite and quitting. A damage hook fills the shared hitIndices, hitTargets, duplicates
 * and lastContact fields. Each case clears those fields and stamps castStart before casting, so
 * every count and time in the log belongs to that case alone. Each case writes frames, a timing
 * CSV and a WAV capture into its own folder.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace YoungNeji
{
    public static partial class Playtest
    {
        static IEnumerator ReliabilityFinal(){
            Diagnostics03.enabled=true;
            b.baseRegen=0;b.baseCrit=0;b.RecalculateStats();
            // Only events whose kind starts with "palms-" count. The text after those six
            // characters is the hit index, so "palms-17" records hit 17, and an index seen again
            // adds to duplicates. Targets are keyed by instance ID, and lastContact is measured
            // from castStart.
            Combat.OnDamage+=(kind,owner,h,amount)=>{
                if(owner!=b||!kind.StartsWith("palms-"))return;
                int i=int.Parse(kind.Substring(6)); if(!hitIndices.Add(i))duplicates++;
                int t=h.GetInstanceID(); if(!hitTargets.ContainsKey(t))hitTargets[t]=0; hitTargets[t]++;
                lastContact=Time.time-castStart;
            };
            // When a TERRAIN_ONLY marker file exists in the assets folder, no enemy cases run and
            // only the terrain and stage checks follow.
            string[] cases=File.Exists(Path.Combine(Visual.Assets,"TERRAIN_ONLY"))?new string[0]:new string[]{"gap-en","late-gap-jp","sealed-wall","mixed-final"};
            foreach(string c in cases){
                Reset();yield return new WaitForSeconds(.3f);
                // Cases ending in "jp" use skin index 1 and all others use 0.
                phase=c;b.skinIndex=(uint)(c.EndsWith("jp")?1:0);hitIndices.Clear();hitTargets.Clear();duplicates=0;lastContact=0;
                var enemy=Spawn("WispMaster",home+new Vector3(0,3,5),c=="mixed-final"?20:100000,true);
                var bodies=new List<CharacterBody>{enemy}; CharacterBody second=null; GameObject cover=null;
                // Only the sealed-wall and mixed-final cases add a second wisp, placed 12 units to
                // the side, so more than one target can be counted.
                if(c=="sealed-wall"||c=="mixed-final"){second=Spawn("WispMaster",home+new Vector3(12,6,3),100000,true);bodies.Add(second);}
                yield return new WaitForSeconds(1.2f); foreach(var x in bodies)Wake(x); yield return new WaitForSeconds(.25f);
                // Audio capture starts before the cast, and every elapsed time below is measured
                // from castStart.
                AkSoundEngine.StartOutputCapture(Path.Combine(Root,c+".wav")); castStart=Time.time; weapon.SetNextState(new SixtyFourPalms());
                bool moved=false, cover32=false; int fi=0;
                var fr=new List<string>{"frame,time"}; string folder=Path.Combine(Root,"64Palms-"+c); Directory.CreateDirectory(folder);
                yield return new WaitForSeconds(.08f);
                // The centre is read 0.08 s after the cast from the effect root, or from home if
                // there is none. Drift is the furthest that root later strays from this point.
                var fx=b.GetComponent<OwnedFx>(); var center=fx&&fx.Root?fx.Root.transform.position:home; float drift=0;
                while(Time.time-castStart<6.4f){
                    float e=Time.time-castStart;
                    // The disturbance fires at 0.8 s, except in late-gap-jp, where it fires at
                    // 5.35 s, near the end of the 6.4 s window.
                    float timedMove=(c=="late-gap-jp")?5.35f:.8f;
                    if(!moved&&e>timedMove){moved=true;if(c.StartsWith("gap")||c.StartsWith("late"))SetFoot(enemy,home+Vector3.forward*40+Vector3.up*3);
                        // A 100 by 55 wall on the world layer stands at z+10, with the enemy moved
                        // behind it to z+15. SyncTransforms makes the new collider visible to
                        // queries at once.
                        if(c=="sealed-wall"){cover=GameObject.CreatePrimitive(PrimitiveType.Cube);cover.layer=LayerIndex.world.intVal;cover.transform.position=home+new Vector3(0,25,10);cover.transform.localScale=new Vector3(100,55,.6f);SetFoot(enemy,home+new Vector3(0,3,15));Physics.SyncTransforms();}
                        if(c=="mixed-final"){var beetle=Spawn("BeetleMaster",home+new Vector3(-10,0,5),90,true);bodies.Add(beetle);Wake(beetle);}
                    }
                    // Gap cases bring the enemy back 0.22 s after sending it away. In gap-en it
                    // leaves at 0.8 s and returns at about 1.02 s.
                    if(!cover32&&moved&&e>timedMove+.22f&&(c.StartsWith("gap")||c.StartsWith("late"))){cover32=true;SetFoot(enemy,home+new Vector3(0,3,5));}
                    if(fx&&fx.Root)drift=Mathf.Max(drift,Vector3.Distance(center,fx.Root.transform.position));
                    yield return new WaitForEndOfFrame();
                    // The capture follows WaitForEndOfFrame so the frame is fully rendered. Frame
                    // names are zero-padded to four digits, and each row pairs a frame with its
                    // elapsed time.
                    CaptureField(Path.Combine(folder,(fi++).ToString("D4")+".png"),center);fr.Add((fi-1)+","+(Time.time-castStart));yield return new WaitForSeconds(.06f);
                }
                AkSoundEngine.StopOutputCapture();
                File.WriteAllLines(Path.Combine(folder,"timing.csv"),fr);
                Log("FINAL_RESULT "+c+" count="+hitIndices.Count+" duplicates="+duplicates+" targets="+hitTargets.Count+" last="+lastContact+" drift="+drift+" gravity="+b.characterMotor.gravityParameters.channeledAntiGravityGranterCount+" protected="+b.GetComponent<NejiBody>().barrage+" hits="+string.Join(",",hitTargets.Select(x=>x.Key+":"+x.Value)));
                foreach(var x in bodies)Remove03(x);
                if(cover)UnityEngine.Object.Destroy(cover);
            }
            Reset();
            yield return new WaitForSeconds(.3f);
            var wavy=new GameObject("Continuous walkable uneven surface");wavy.layer=LayerIndex.world.intVal;
            var verts=new List<Vector3>();var tris=new List<int>();
            // There are 37 rows of vertex pairs at x of -6 and 6, with z running from -3 to 33.
            // Height is 2 + 0.25·sin(0.7z) + 0.04z, a ripple on a gentle rise. Each row after the
            // first adds two triangles; when i is 1 these are (0,2,1) and (1,2,3).
            for(int i=0;i<=36;i++){float z=i-3;float y=2+.25f*Mathf.Sin(z*.7f)+.04f*z;verts.Add(home+new Vector3(-6,y,z));verts.Add(home+new Vector3(6,y,z));if(i>0){int j=(i-1)*2;tris.AddRange(new int[]{j,j+2,j+1,j+1,j+2,j+3});}}
            var mesh=new Mesh();mesh.vertices=verts.ToArray();mesh.triangles=tris.ToArray();mesh.RecalculateNormals();
            var mc=wavy.AddComponent<MeshCollider>();mc.sharedMesh=mesh;wavy.AddComponent<MeshFilter>().sharedMesh=mesh;
            var rend=wavy.AddComponent<MeshRenderer>();rend.sharedMaterial=new Material(Shader.Find("Hopoo Games/Deferred/Standard"));
            Physics.SyncTransforms();
            // The character is placed 0.1 above the point where a 20-unit downward ray from 10
            // above home meets the world layer.
            Physics.Raycast(home+Vector3.up*10,Vector3.down,out RaycastHit tw,20,LayerIndex.world.mask);SetFoot(b,tw.point+Vector3.up*.1f);
            yield return new WaitForSeconds(.3f);var start=b.footPosition;d.move=Vector3.forward;d.aim=new Vector3(0,-.1f,1).normalized;d.Apply(true);
            weapon.SetNextState(new Substitution());yield return new WaitForFixedUpdate();
            // Travel is read one fixed update after Substitution is queued.
            Log("WAVY_SURFACE travel="+Vector3.Distance(start,b.footPosition)+" delta="+(b.footPosition-start).ToString("F3")+" safe="+Combat.Safe(b,b.footPosition,false));UnityEngine.Object.Destroy(wavy);Reset();yield return new WaitForSeconds(.3f);
            // The search scans a 7 by 7 grid spaced 4 apart and keeps the first downward hit whose
            // normal y exceeds 0.85 and that Combat.Safe accepts.
            Vector3 pos=home; bool found=false; for(int x=-12;x<=12&&!found;x+=4)for(int z=-12;z<=12&&!found;z+=4)if(Physics.Raycast(home+new Vector3(x,20,z),Vector3.down,out RaycastHit h,1000,LayerIndex.world.mask)&&h.normal.y>.85f&&Combat.Safe(b,h.point+Vector3.up*.08f,false)){pos=h.point+Vector3.up*.08f;found=true;}
            if(!found){Log("STAGE_COMBAT no suitable ground fixture; not tested");}
            else{SetFoot(b,pos); yield return new WaitForSeconds(.4f);
                // Home moves to the real standing point so the spawns below sit around it.
                home=b.footPosition;
                var boss=Spawn("BeetleQueenMaster",home+Vector3.forward*6,0,false);
                var enemy=Spawn("WispMaster",home+new Vector3(5,4,3),0,false);
                var entry=Spawn("BeetleMaster",home+new Vector3(-3,0,3),0,false);
                yield return new WaitForSeconds(1.5f);Wake(boss);Wake(enemy);Wake(entry);yield return new WaitForSeconds(.3f);
                phase="stage-combat";hitIndices.Clear();hitTargets.Clear();duplicates=0;castStart=Time.time;
                Log("STAGE_COMBAT difficulty="+RoR2.Run.instance.selectedDifficulty+" player="+b.level+" enemy="+boss.level+" items=0 bodyDamage="+b.damage+" bossHealth="+boss.healthComponent.health+" stage="+SceneInfo.instance.sceneDef.cachedName);
                weapon.SetNextState(new SixtyFourPalms());
                yield return Record("64Palms-Stage-Gameplay",6.2f,false);
                // If the boss is already destroyed, Unity's null check logs its HP as 0.
                Log("STAGE_RESULT count="+hitIndices.Count+" targets="+hitTargets.Count+" duplicate="+duplicates+" bossHP="+(boss?boss.healthComponent.health:0)+" protected="+b.GetComponent<NejiBody>().barrage);
                Remove03(boss);Remove03(enemy);Remove03(entry);
            }
            yield return DeathReliabilitySuite();
            // Quitting ends the automated run after all suites have logged.
            Log("RELIABILITY_FINAL_DONE");Application.Quit();
        }
    }
}
