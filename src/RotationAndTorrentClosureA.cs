/*
 * Cosmetic and targeting helpers for a character body. RotationTorrentRC builds a fixed ribbon
 * mesh once and rewrites its vertices every frame, while RotationVisualRC02 keeps an OwnedFx alive
 * for one Rotation state until the body dies or stops rotating. Smoke04 and SubstitutionLog are
 * capped pools whose timed Update calls deactivate and recycle each object. TargetGeometry053
 * answers hurt-box questions: reach, line of sight that ignores the target's own colliders, and a
 * collision-free foot position beside a target. VictoryShuffleBag041 hands out 0 to 3 in shuffled
 * rounds.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
namespace YoungNeji{
/// <summary>
/// 22 ribbons of 12 segments, each with a bottom and top vertex per segment boundary: 22*13*2 = 572
/// vertices and 22*12*6 = 1584 triangle indices.
/// </summary>
public class RotationTorrentRC:MonoBehaviour{
 public CharacterBody body;
 const int Count=22,Segments=12;
 Mesh mesh;Vector3[] vertices;Color[] colors;
 /// <summary>
 /// Shared by every instance and built by the first Start; OnDestroy only frees the per-instance
 /// mesh.
 /// </summary>
 static Material material;static Texture2D texture;
 /// <summary>
 /// Alpha is sin(x) to the .65 times sin(y) to the 1.5, so it is zero on all four edges and peaks
 /// at the centre, giving soft ribbon ends and edges.
 /// </summary>
 void Start(){if(!material){texture=new Texture2D(64,32,TextureFormat.RGBA32,false);texture.wrapMode=TextureWrapMode.Clamp;texture.filterMode=FilterMode.Bilinear;for(int y=0;y<32;y++)for(int x=0;x<64;x++){float a=Mathf.Pow(Mathf.Sin(x/63f*Mathf.PI),.65f)*Mathf.Pow(Mathf.Sin(y/31f*Mathf.PI),1.5f);texture.SetPixel(x,y,new Color(1,1,1,a));}texture.Apply();material=new Material(Feedback.glow);material.mainTexture=texture;material.SetColor("_TintColor",new Color(.43f,.78f,1,.6f));material.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);}
   GameObject go=new GameObject("Bounded swirling chakra volume");go.transform.SetParent(transform,false);mesh=new Mesh();mesh.MarkDynamic();vertices=new Vector3[Count*(Segments+1)*2];colors=new Color[vertices.Length];var uv=new Vector2[vertices.Length];int[] tri=new int[Count*Segments*6];
   // Vertex pair i, i+1 is bottom and top at segment boundary s; for w=0, s=0 the quad is
   // triangles (0,2,1) and (1,2,3).
   for(int w=0;w<Count;w++)for(int s=0;s<=Segments;s++){int i=(w*(Segments+1)+s)*2;uv[i]=new Vector2(s/(float)Segments,0);uv[i+1]=new Vector2(s/(float)Segments,1);if(s<Segments){int t=(w*Segments+s)*6;tri[t]=i;tri[t+1]=i+2;tri[t+2]=i+1;tri[t+3]=i+1;tri[t+4]=i+2;tri[t+5]=i+3;}}
   // Bounds are fixed at a 9-unit cube because LateUpdate rewrites vertices without recalculating
   // bounds.
   mesh.vertices=vertices;mesh.uv=uv;mesh.triangles=tri;mesh.bounds=new Bounds(Vector3.zero,Vector3.one*9);go.AddComponent<MeshFilter>().sharedMesh=mesh;go.AddComponent<MeshRenderer>().sharedMaterial=material;}
 void LateUpdate(){if(!mesh)return;float t=Time.time;
  // phase = (w%7-3)/3 steps from -1 to 1 in sevenths, placing ribbons between heights -1.25 and
  // 1.25; radius shrinks by sqrt(1-.55*phase²), e.g. phase 1 gives about .67 of the base. Alpha
  // uses sin², so it stays between .25 and .49.
  for(int w=0;w<Count;w++){float phase=(w%7-3)/3f,y=phase*1.25f,r=Tuning.RotationRadius.Value*.73f*Mathf.Sqrt(1-phase*phase*.55f)*(1-.04f*(w%3));float a=t*(7+w%4)+w*2.39996f;float height=.24f+w%4*.085f;float alpha=.25f+.24f*Mathf.Sin(t*4+w)*Mathf.Sin(t*4+w);
   // Each ribbon spans 1.4 to 2.1 radians of arc, wobbling vertically by up to .13, with its two
   // vertices offset by ±height.
   for(int s=0;s<=Segments;s++){float u=s/(float)Segments;float b=a+u*(1.4f+w%3*.35f);int i=(w*(Segments+1)+s)*2;Vector3 c=new Vector3(Mathf.Cos(b)*r,y+Mathf.Sin(b*2+w)*.13f,Mathf.Sin(b)*r);vertices[i]=c-Vector3.up*height;vertices[i+1]=c+Vector3.up*height;colors[i]=colors[i+1]=new Color(.57f,.84f,1,alpha);}}
  mesh.vertices=vertices;mesh.colors=colors;}
 public static void Intercept(Vector3 p){BurstFx.Emit(p,p,1.7f,0);}void OnDestroy(){if(mesh)Destroy(mesh);}}
public class RotationVisualRC02:MonoBehaviour{
 Rotation owner;CharacterBody body;OwnedFx effect;bool ended;float retry;public int rebuilds;
 public bool Visible=>!ended&&effect&&effect.Visible;
 public static RotationVisualRC02 Begin(CharacterBody b,Rotation state){var go=new GameObject("Rotation cast-owned presentation");go.transform.SetParent(b.transform,false);var v=go.AddComponent<RotationVisualRC02>();v.body=b;v.owner=state;v.Ensure(state);return v;}
 /// <summary>
 /// Ignores calls for another Rotation state, after End, or on a dead body, and retries a vanished
 /// effect at most once per 0.1 s.
 /// </summary>
 public void Ensure(Rotation state){if(ended||owner!=state||!body||!body.healthComponent.alive)return;if(effect&&effect.Visible)return;if(Time.time<retry)return;retry=Time.time+.1f;
  // The OwnedFx component is reused across rebuilds; only a missing one is added.
  if(!effect)effect=gameObject.AddComponent<OwnedFx>();effect.Begin(3,body.corePosition,0);rebuilds++;
  Diagnostics03.Write("ROTATION_FX rebuild="+rebuilds+" cast="+GetInstanceID());}
 /// <summary>
 /// Acts once and only for the owning state; deactivating first fires OnDisable, which clears the
 /// effect before destruction.
 /// </summary>
 public void End(Rotation state){if(owner!=state||ended)return;ended=true;if(effect)effect.Clear();gameObject.SetActive(false);Destroy(gameObject);}
 /// <summary>
 /// Ends itself as soon as the body is gone or dead or its NejiBody stops rotating; otherwise it
 /// re-runs Ensure every frame.
 /// </summary>
 void LateUpdate(){if(ended)return;if(!body||!body.healthComponent.alive||!body.GetComponent<NejiBody>().rotating)End(owner);else Ensure(owner);}
 public void Shutdown(){End(owner);}void OnDisable(){if(effect)effect.Clear();}}
public class Smoke04:MonoBehaviour{
 /// <summary>
 /// made counts instances ever created, capped at 16 by Emit; pool holds the idle ones.
 /// </summary>
 static int made;static Queue<Smoke04> pool=new Queue<Smoke04>();static Material material;ParticleSystem ps;float until;bool active;
 /// <summary>
 /// d is the normalised distance from the texture centre; edge is zero from d = .98 outward, e.g. d
 /// = .9 gives .32, and alpha is scaled by Perlin noise between .55 and 1.
 /// </summary>
 static void Material(){if(material)return;Texture2D t=new Texture2D(256,256,TextureFormat.RGBA32,true);t.wrapMode=TextureWrapMode.Clamp;t.filterMode=FilterMode.Trilinear;Color[] p=new Color[256*256];for(int y=0;y<256;y++)for(int x=0;x<256;x++){float xx=(x-127.5f)/127.5f,yy=(y-127.5f)/127.5f;float d=Mathf.Sqrt(xx*xx+yy*yy),edge=Mathf.Clamp01((.98f-d)*4),n=Mathf.PerlinNoise(xx*3+4,yy*3+7)*.45f+.55f;float a=Mathf.Pow(edge,2)*Mathf.Clamp01(1-d*d)*n;p[y*256+x]=new Color(.84f,.87f,.89f,a);}t.SetPixels(p);t.Apply();material=new Material(Feedback.glow);material.mainTexture=t;material.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);material.SetColor("_TintColor",Color.white);}
 /// <summary>
 /// Emission is disabled, so particles appear only through explicit Emit calls, and world-space
 /// simulation leaves them where they were spawned.
 /// </summary>
 static Smoke04 Create(){Material();GameObject go=new GameObject("Neji pooled soft smoke");DontDestroyOnLoad(go);var s=go.AddComponent<Smoke04>();s.ps=go.AddComponent<ParticleSystem>();s.ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);var m=s.ps.main;m.loop=false;m.playOnAwake=false;m.duration=.7f;m.startLifetime=new ParticleSystem.MinMaxCurve(.3f,.65f);m.startSize=new ParticleSystem.MinMaxCurve(.38f,.8f);m.startSpeed=new ParticleSystem.MinMaxCurve(.7f,2.8f);m.startRotation=new ParticleSystem.MinMaxCurve(0,6.28f);m.maxParticles=32;m.simulationSpace=ParticleSystemSimulationSpace.World;m.startColor=new Color(.7f,.75f,.78f,.65f);var e=s.ps.emission;e.enabled=false;var sh=s.ps.shape;sh.shapeType=ParticleSystemShapeType.Sphere;sh.radius=.3f;var c=s.ps.colorOverLifetime;c.enabled=true;Gradient g=new Gradient();g.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(.1f,0),new GradientAlphaKey(1,.08f),new GradientAlphaKey(.6f,.4f),new GradientAlphaKey(0,1)});c.color=g;var z=s.ps.sizeOverLifetime;z.enabled=true;z.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,.7f,1,1.6f));s.ps.GetComponent<ParticleSystemRenderer>().sharedMaterial=material;made++;return s;}
 /// <summary>
 /// When the pool is empty and 16 exist, the request is dropped. The ray starts .4 above the point
 /// and reaches .7 below it; if it finds ground, the point is raised to at least .4 above that
 /// ground. The .75 s window outlasts the .7 s duration and the .65 s maximum lifetime.
 /// </summary>
 public static void Emit(Vector3 point){Smoke04 s=pool.Count>0?pool.Dequeue():made<16?Create():null;if(!s)return;RaycastHit hit;if(Physics.Raycast(point+Vector3.up*.4f,Vector3.down,out hit,1.1f,(int)LayerIndex.world.mask))point.y=Mathf.Max(point.y,hit.point.y+.4f);s.gameObject.SetActive(true);s.active=true;s.transform.position=point;s.until=Time.time+.75f;s.ps.Emit(26);}
 /// <summary>
 /// Stops and clears, then returns itself to the pool for Emit to reuse.
 /// </summary>
 void Update(){if(active&&Time.time>=until){active=false;ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);gameObject.SetActive(false);pool.Enqueue(this);}}}
public class SubstitutionLog:MonoBehaviour{
 /// <summary>
 /// The pool is kept in use order: a reused log moves to the end, so pool[0] is the least recently
 /// spawned.
 /// </summary>
 static List<SubstitutionLog> pool=new List<SubstitutionLog>();static Material bark,wood;
 float born;Vector3 from,to;Quaternion tilt;
 /// <summary>
 /// Destroyed entries are pruned first. If there is no inactive log and 8 already exist, the oldest
 /// is recycled. The log falls to .22 above ground within 100 units, or 4 units down if none is
 /// hit; tilt follows the ground normal, or stays upright when nothing was hit.
 /// </summary>
 public static void Spawn(Vector3 position){pool.RemoveAll(x=>!x);SubstitutionLog log=pool.Find(x=>!x.gameObject.activeSelf);if(!log&&pool.Count<8){var go=new GameObject("Neji cosmetic substitution log");log=go.AddComponent<SubstitutionLog>();log.Build();pool.Add(log);}if(!log)log=pool[0];pool.Remove(log);pool.Add(log);log.gameObject.SetActive(true);log.born=Time.time;log.from=position+Vector3.up*.3f;RaycastHit h;log.to=Physics.Raycast(position+Vector3.up,Vector3.down,out h,100,(int)LayerIndex.world.mask)?h.point+Vector3.up*.22f:position-Vector3.up*4;log.tilt=Quaternion.FromToRotation(Vector3.up,h.collider?h.normal:Vector3.up);log.transform.position=log.from;}
 void Build(){
  // Both materials are static and built once for all logs.
  if(!bark){bark=new Material(Shader.Find("Hopoo Games/Deferred/Standard"));bark.color=new Color(.24f,.12f,.055f);wood=new Material(bark);wood.color=new Color(.58f,.39f,.19f);}
  Part("Bark",PrimitiveType.Cylinder,Vector3.zero,new Vector3(.42f,.63f,.42f),bark);foreach(float y in new[]{-.635f,.635f})Part("Cut end",PrimitiveType.Cylinder,new Vector3(0,y,0),new Vector3(.40f,.014f,.40f),wood);
  for(int i=0;i<8;i++){float a=i*Mathf.PI/4;Part("Bark ridge",PrimitiveType.Cube,new Vector3(Mathf.Cos(a)*.205f,0,Mathf.Sin(a)*.205f),new Vector3(.035f,1.2f,.025f),bark);}
  transform.rotation=Quaternion.Euler(0,25,90);
 }
 /// <summary>
 /// Colliders are removed immediately so the cosmetic parts never collide.
 /// </summary>
 void Part(string name,PrimitiveType type,Vector3 p,Vector3 scale,Material m){var o=GameObject.CreatePrimitive(type);o.name=name;o.transform.SetParent(transform,false);o.transform.localPosition=p;o.transform.localScale=scale;Object.DestroyImmediate(o.GetComponent<Collider>());o.GetComponent<Renderer>().sharedMaterial=m;}
 /// <summary>
 /// For the first .45 s the log falls along grow², rolling from 70 to 90 degrees. From 9.5 s it
 /// shrinks, e.g. age 9.75 gives scale .5, and at 10 s it is deactivated for reuse.
 /// </summary>
 void Update(){float age=Time.time-born;if(age>=10f){gameObject.SetActive(false);return;}float grow=Mathf.Clamp01(age/.45f);transform.position=Vector3.Lerp(from,to,grow*grow);transform.rotation=tilt*Quaternion.Euler(0,25,Mathf.Lerp(70,90,grow));transform.localScale=Vector3.one*(age<9.5f?1:Mathf.Clamp01((10-age)*2));}}
public static class TargetGeometry053{
 /// <summary>
 /// Yields only enabled colliders of active hurt boxes owned by h; for a missing body or hurt-box
 /// group it yields nothing.
 /// </summary>
 public static IEnumerable<Collider> Parts(HealthComponent h){if(!h||!h.body||!h.body.hurtBoxGroup)yield break;foreach(var box in h.body.hurtBoxGroup.hurtBoxes){if(!box||box.healthComponent!=h||!box.gameObject.activeInHierarchy)continue;var c=box.GetComponent<Collider>();if(c&&c.enabled)yield return c;}}
 public static bool Attackable(HealthComponent h)=>h&&h.alive&&h.body&&!h.body.HasBuff(RoR2Content.Buffs.Immune)&&!h.body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)&&Parts(h).Any();
 public static Collider Nearest(HealthComponent h,Vector3 from)=>Parts(h).OrderBy(c=>(c.ClosestPoint(from)-from).sqrMagnitude).FirstOrDefault();
 public static Vector3 Point(HealthComponent h,Vector3 from){var c=Nearest(h,from);return c?c.ClosestPoint(from):(h&&h.body?h.body.corePosition:from);}
 public static bool InCylinder(HealthComponent h,Vector3 center,float radius,float above,float below){
  // Skips colliders outside the vertical slab and clamps the probe into each collider's height, so
  // the radius test is purely horizontal.
  foreach(var c in Parts(h)){var b=c.bounds;if(b.min.y>center.y+above||b.max.y<center.y-below)continue;var source=new Vector3(center.x,Mathf.Clamp(center.y,b.min.y,b.max.y),center.z);var point=c.ClosestPoint(source);var d=point-center;if(d.x*d.x+d.z*d.z<=radius*radius&&point.y<=center.y+above&&point.y>=center.y-below)return true;}
  return false;
 }
 /// <summary>
 /// &amp;&amp; binds tighter than ||: a collider belongs if its HurtBox points to h, or it sits
 /// under h's body or model transform.
 /// </summary>
 static bool Belongs(Collider c,HealthComponent h){if(!c)return false;var owner=c.GetComponent<HurtBox>();return owner&&owner.healthComponent==h||h&&h.body&&(c.transform.IsChildOf(h.body.transform)||h.body.modelLocator&&h.body.modelLocator.modelTransform&&c.transform.IsChildOf(h.body.modelLocator.modelTransform));}
 /// <summary>
 /// The segment counts as clear when every world hit along it belongs to the target.
 /// </summary>
 public static bool Line(Vector3 a,Vector3 p,HealthComponent target){return !Physics.RaycastAll(a,(p-a).normalized,Vector3.Distance(a,p),(int)LayerIndex.world.mask,QueryTriggerInteraction.Ignore).Any(hit=>!Belongs(hit.collider,target));}
 public static bool Reach(CharacterBody b,HealthComponent h){if(!Combat.Enemy(b,h)||!Attackable(h))return false;var core=b.corePosition;return Parts(h).Any(c=>{var p=c.ClosestPoint(core);return Vector3.Distance(core,p)<=Tuning.PrimaryReach.Value&&Line(core,p,h);});}
 /// <summary>
 /// Capsule centres sit radius+.035 above the foot and at height-radius, or at radius if the
 /// capsule is shorter.
 /// </summary>
 public static bool Safe(CharacterBody b,HealthComponent h,Vector3 foot,Vector3 origin){var capsule=b.characterMotor.Motor.Capsule;float radius=capsule.radius,height=capsule.height;Vector3 lower=foot+Vector3.up*(radius+.035f),upper=foot+Vector3.up*Mathf.Max(radius,height-radius);
  // The foot capsule must not overlap world geometry other than the target's.
  if(Physics.OverlapCapsule(lower,upper,radius,(int)LayerIndex.world.mask,QueryTriggerInteraction.Ignore).Any(c=>!Belongs(c,h)))return false;
  Vector3 path=foot-origin;if(path.sqrMagnitude>.001f&&Physics.CapsuleCastAll(origin+Vector3.up*(radius+.035f),origin+Vector3.up*Mathf.Max(radius,height-radius),radius,path.normalized,path.magnitude,(int)LayerIndex.world.mask,QueryTriggerInteraction.Ignore).Any(x=>!Belongs(x.collider,h)))return false;
  // Hurt boxes of any other body, the target included, also block; only b's own hurt boxes are
  // ignored.
  return !Physics.OverlapCapsule(lower,upper,radius,(int)LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide).Any(c=>{var part=c.GetComponent<HurtBox>();return part&&part.healthComponent&&part.healthComponent.body!=b;});
 }
 /// <summary>
 /// required is b's current core-above-foot offset and turns foot positions into core positions.
 /// </summary>
 public static bool Approach(CharacterBody b,HealthComponent h,Vector3 origin,out Vector3 foot){foot=origin;if(!Combat.Enemy(b,h)||!Attackable(h))return false;float required=b.corePosition.y-b.footPosition.y;var core=origin+Vector3.up*required;
  // Standing still is preferred when origin is the current foot and the target is already in
  // reach.
  if(Vector3.Distance(origin,b.footPosition)<.1f&&Reach(b,h)&&Safe(b,h,origin,origin))return true;
  // Tests the 32 nearest parts. dir points from the part toward the core, falling back to the part
  // centre, and hit is its flattened form, or b's backward direction when dir is vertical.
  foreach(var part in Parts(h).OrderBy(x=>(x.ClosestPoint(core)-core).sqrMagnitude).Take(32)){var closest=part.ClosestPoint(core);var dir=(core-closest).normalized;if(dir.sqrMagnitude<.1f)dir=(core-part.bounds.center).normalized;var hit=Vector3.ProjectOnPlane(dir,Vector3.up).normalized;if(hit.sqrMagnitude<.1f)hit=-b.characterDirection.forward;
   // Candidates: straight away, up, down, then eight horizontal rotations of hit, out to 180
   // degrees behind.
   var candidates=new List<Vector3>{dir,Vector3.up,Vector3.down};foreach(float angle in new[]{0,30,-30,60,-60,100,-100,180})candidates.Add(Quaternion.AngleAxis(angle,Vector3.up)*hit);
   // contact is the part's surface point facing d. The foot goes b.radius+.28 beyond it, plus
   // required for vertical directions; near-horizontal directions instead clamp core height into
   // the part, .1 inside its bounds. The first candidate in reach, with clear lines and Safe, is
   // returned.
   foreach(var d in candidates){if(d.sqrMagnitude<.1f)continue;var contact=part.ClosestPoint(part.bounds.center+d*(part.bounds.extents.magnitude+10));float distance=b.radius+.28f+Mathf.Abs(d.y)*required;var candidate=contact+d*distance-Vector3.up*required;if(Mathf.Abs(d.y)<.2f)candidate.y=Mathf.Clamp(core.y,part.bounds.min.y+.1f,part.bounds.max.y-.1f)-required;var predicted=part.ClosestPoint(candidate+Vector3.up*required);if(Vector3.Distance(candidate+Vector3.up*required,predicted)>Tuning.PrimaryReach.Value||!Line(core,predicted,h)||!Line(candidate+Vector3.up*required,predicted,h))continue;if(Safe(b,h,candidate,origin)){foot=candidate;return true;}}}
  return false;}}
public sealed class VictoryShuffleBag041{
 readonly int[]bag={0,1,2,3};int cursor=4,last=-1;
 /// <summary>
 /// randomRange is called with an exclusive upper bound, shuffling the bag in place. If a fresh
 /// round would start with the last value, that slot swaps with a random later one, so no value
 /// repeats across rounds. cursor starts at 4, so the first call shuffles.
 /// </summary>
 public int Next(System.Func<int,int,int>randomRange){if(cursor==bag.Length){for(int i=bag.Length-1;i>0;i--){int j=randomRange(0,i+1),x=bag[i];bag[i]=bag[j];bag[j]=x;}if(bag[0]==last){int j=randomRange(1,bag.Length),x=bag[0];bag[0]=bag[j];bag[j]=x;}cursor=0;}return last=bag[cursor++];}}
}
