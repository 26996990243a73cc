/*
 * Starts the Substitution state from nine prepared setups and logs how far it moves the character
 * in the first physics step. Each case resets, builds temporary world-layer props, places the
 * feet, sets move and aim input, and records the jump count. Props are destroyed before the next
 * case.
 */
namespace YoungNeji{public static partial class Playtest{
private static System.Collections.IEnumerator SubstitutionReliability(){
var cases=new[]{"flat-down","uphill","downhill","uneven","wall","ledge","air-up","air-down","backward"};
for(int ci=0;ci<cases.Length;ci++){
string name=cases[ci];Reset();
yield return new UnityEngine.WaitForSeconds(.3f);
var props=new System.Collections.Generic.List<UnityEngine.GameObject>();var origin=home;
// The 8x1x38 ramp is tilted 15 degrees about X, with the sign set by the case. A ray cast down
// from 20 units above home finds its surface, and the feet are placed 0.12 above the hit.
if(name=="uphill"||name=="downhill"||name=="uneven"){var r=UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Cube);r.layer=RoR2.LayerIndex.world.intVal;r.transform.localScale=new UnityEngine.Vector3(8,1,38);r.transform.rotation=UnityEngine.Quaternion.Euler(name=="downhill"?15:-15,0,0);r.transform.position=home+new UnityEngine.Vector3(0,6,14);props.Add(r);UnityEngine.Physics.SyncTransforms();UnityEngine.RaycastHit hit;UnityEngine.Physics.Raycast(home+UnityEngine.Vector3.up*20,UnityEngine.Vector3.down,out hit,30,RoR2.LayerIndex.world.mask);origin=hit.point+UnityEngine.Vector3.up*.12f;SetFoot(b,origin);
yield return new UnityEngine.WaitForSeconds(.4f);
// Origin is read again after the 0.4 s settle, so the logged delta covers only the ability. Uneven
// adds three flattened spheres at z 6, 10 and 14, at heights 5, 5.25 and 5.5.
origin=b.footPosition;if(name=="uneven")for(int f=0;f<3;f++){var g=UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Sphere);g.layer=RoR2.LayerIndex.world.intVal;g.transform.position=home+new UnityEngine.Vector3(0,5+f*.25f,6+f*4);g.transform.localScale=new UnityEngine.Vector3(5,1,5);props.Add(g);}}
// The wall stands 6 units ahead of home and is 12 wide by 9 tall.
if(name=="wall"){var w=UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Cube);w.layer=RoR2.LayerIndex.world.intVal;w.transform.position=home+new UnityEngine.Vector3(0,4,6);w.transform.localScale=new UnityEngine.Vector3(12,9,.5f);props.Add(w);UnityEngine.Physics.SyncTransforms();}
if(name=="ledge"){origin=home+UnityEngine.Vector3.forward*65;SetFoot(b,origin);
yield return new UnityEngine.WaitForSeconds(.2f);}
// ForceUnground keeps the motor from snapping back to ground, so the air cases start airborne 12
// units up.
if(name.StartsWith("air")){origin=home+UnityEngine.Vector3.up*12;SetFoot(b,origin);b.characterMotor.Motor.ForceUnground(.1f);}
// Backward keeps move at zero. Aim tilts up for air-up, down for air-down, and slightly down
// (0,-0.1,1) for every other case.
d.move=name=="backward"?UnityEngine.Vector3.zero:UnityEngine.Vector3.forward;d.aim=name=="air-up"?new UnityEngine.Vector3(0,.7f,1).normalized:name=="air-down"?new UnityEngine.Vector3(0,-.3f,1).normalized:new UnityEngine.Vector3(0,-.1f,1).normalized;d.Apply(true);
// Jumps is read before the state starts, so the log shows any change that Substitution makes.
phase="sub-"+name;int jumps=b.characterMotor.jumpCount;weapon.SetNextState(new Substitution());
// A single fixed update means the result reflects only the first physics step.
yield return new UnityEngine.WaitForFixedUpdate();
Log("SUB_RESULT "+name+" delta="+(b.footPosition-origin).ToString("F3")+" distance="+UnityEngine.Vector3.Distance(origin,b.footPosition)+" velocity="+b.characterMotor.velocity+" jumps="+jumps+"->"+b.characterMotor.jumpCount);
yield return new UnityEngine.WaitForSeconds(.2f);
foreach(var p in props)UnityEngine.Object.Destroy(p);}}}}
