/*
 * Records one Rotation cast per visual variant from two views at once, plus the game's audio, and
 * then quits the game. It spawns two enemies and sets up a side camera with its own fill light
 * that draws into an offscreen texture. Wwise output capture runs across every variant. Each
 * variant gets a fixed 3.9 s window of game time. In that window the ability is held from 0.3 s to
 * 3.15 s. Every rendered frame is saved as a full-screen PNG and an angled JPG, with one timing
 * row that both folders share.
 */
namespace YoungNeji{public static partial class Playtest{
private static System.Collections.IEnumerator RotationArtPreview(){
// Fixes the window at 1280x720 so the gameplay screenshots of every variant are the same size and
// can be compared.
phase="rotation-art-only";Log("ART_PROFILE 0.6.4; same-scene 0.6.3 / candidate / camera-radius audit; real game time; no automatic mute");UnityEngine.Screen.SetResolution(1280,720,false);
yield return new UnityEngine.WaitForSeconds(1);
// Both enemies are placed relative to home, in front of the character, so they appear in the
// captured views.
var lemurian=Spawn("LemurianMaster",home+new UnityEngine.Vector3(1,0,3.1f),100000,true);var beetle=Spawn("BeetleMaster",home+new UnityEngine.Vector3(-3,0,4.5f),100000,true);
yield return new UnityEngine.WaitForSeconds(2);
Wake(lemurian);Wake(beetle);
yield return new UnityEngine.WaitForSeconds(.3f);
// The camera is disabled so it draws only when cam.Render() is called once per captured frame.
// Focus is taken once, one unit above the feet. The offset (4,0.5,0)*2.2 puts the camera at
// focus+(8.8,1.1,0), to the character's side.
var camHolder=new UnityEngine.GameObject("Art comparison side camera");var cam=camHolder.AddComponent<UnityEngine.Camera>();cam.enabled=false;var focus=b.footPosition+UnityEngine.Vector3.up;cam.transform.position=focus+new UnityEngine.Vector3(4,0.5f,0)*2.2f;cam.transform.LookAt(focus);cam.fieldOfView=45;cam.renderingPath=UnityEngine.RenderingPath.DeferredShading;
var ap=new UnityEngine.GameObject("Art comparison fill");var fill=ap.AddComponent<UnityEngine.Light>();fill.type=UnityEngine.LightType.Directional;fill.transform.rotation=cam.transform.rotation;fill.intensity=.8f;
// The readback texture must match the 768x648 render target, because ReadPixels later copies that
// exact rectangle.
var target=new UnityEngine.RenderTexture(768,648,24);cam.targetTexture=target;var readback=new UnityEngine.Texture2D(768,648,UnityEngine.TextureFormat.RGB24,false);
// This single capture file covers all variants, in order, until StopOutputCapture after the loop.
AkSoundEngine.StartOutputCapture(System.IO.Path.Combine(Root,"Rotation-art-game-output.wav"));Log("ART_AUDIO_START "+UnityEngine.Time.realtimeSinceStartup);
// With the marker file present only variants 0 and 4 run; otherwise 3 runs first as the before
// reference.
var variants=System.IO.File.Exists(System.IO.Path.Combine(Visual.Assets,"ROTATION_ART_RETRY"))?new[]{0,4}:new[]{3,0,4};
for(int vi=0;vi<variants.Length;vi++){
// Only variant 3 switches RotationArtVariant. Variant 4 uses the same art as 0 and differs only in
// its debug outlines and camera path.
int variant=variants[vi];Reset();d.aim=UnityEngine.Vector3.forward;RotationArtVariant=variant==3?3:0;
yield return new UnityEngine.WaitForSeconds(.5f);
var label=variant==3?"Before-063":variant==4?"Camera-Radius-Audit":"After-064";var gameplayDir=System.IO.Path.Combine(Root,label+"-Gameplay");var angledDir=System.IO.Path.Combine(Root,label+"-Rotation-Angled");System.IO.Directory.CreateDirectory(gameplayDir);System.IO.Directory.CreateDirectory(angledDir);var rows=new System.Collections.Generic.List<string>{"frame,time,realtime,state"};UnityEngine.GameObject boundary=null;UnityEngine.GameObject wall=null;bool measured=false;
// Puts the camera back at the side view, because variant 4 moves it during its window.
cam.transform.position=focus+new UnityEngine.Vector3(4,.5f,0)*2.2f;cam.transform.LookAt(focus);
// Draws three 96-point circles at RotationRadius around the core position: the first in the XZ
// plane, the second remapped to XY, and the third to YZ. With world-space points they stay where
// the core was when they were drawn.
if(variant==4){boundary=new UnityEngine.GameObject("DEBUG ONLY unchanged 4m damage boundary");for(int e=0;e<3;e++){var outline=new UnityEngine.GameObject("Damage sphere outline");outline.transform.SetParent(boundary.transform);var lr=outline.AddComponent<UnityEngine.LineRenderer>();lr.sharedMaterial=Feedback.glow;lr.useWorldSpace=true;lr.loop=true;lr.positionCount=96;lr.widthMultiplier=.025f;lr.startColor=lr.endColor=new UnityEngine.Color(1,.65f,.12f,.5f);for(int h=0;h<96;h++){float th=h*UnityEngine.Mathf.PI*2/96;UnityEngine.Vector3 v=new UnityEngine.Vector3(UnityEngine.Mathf.Cos(th),0,UnityEngine.Mathf.Sin(th));if(e==1)v=new UnityEngine.Vector3(v.x,v.z,0);if(e==2)v=new UnityEngine.Vector3(0,v.x,v.z);lr.SetPosition(h,b.corePosition+v*Tuning.RotationRadius.Value);}}}
Log("ART_CAST "+label+" realtime="+UnityEngine.Time.realtimeSinceStartup+" foot="+b.footPosition);
// Timing uses Time.time, so the window follows game time rather than wall-clock time.
float start=UnityEngine.Time.time;int frame=0;bool activated=false;bool released=false;
while(UnityEngine.Time.time-start<3.9f){
// Each flag lets its step fire only once. The input is held and Rotation is forced at 0.3 s, then
// the input is released at 3.15 s, leaving about 0.75 s to record the ending.
if(!activated&&UnityEngine.Time.time-start>=.3f){activated=true;d.secondary=true;weapon.SetNextState(new Rotation());Log("ART_ACTIVE "+label+" time="+(UnityEngine.Time.time-start));}if(!released&&UnityEngine.Time.time-start>=3.15f){released=true;d.secondary=false;Log("ART_RELEASE "+label+" time="+(UnityEngine.Time.time-start));}
// Camera schedule, seen from the focus: high behind at (0,4.8,-6.8) before 1.3 s, low behind at
// (0,0.15,-7.7) until 2.1 s, then close at (0,0.75,-2.5). At that point a 10x6x0.3 world-layer
// wall is created once behind the character. SyncTransforms makes physics see it at once.
if(variant==4){float se=UnityEngine.Time.time-start;if(se<1.3f)cam.transform.position=focus+new UnityEngine.Vector3(0,4.8f,-6.8f);else if(se<2.1f)cam.transform.position=focus+new UnityEngine.Vector3(0,.15f,-7.7f);else{if(!wall){wall=UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Cube);wall.name="Temporary near-wall camera audit";wall.layer=RoR2.LayerIndex.world.intVal;wall.transform.position=home+new UnityEngine.Vector3(0,3,-3);wall.transform.localScale=new UnityEngine.Vector3(10,6,.3f);wall.GetComponent<UnityEngine.Renderer>().material.color=new UnityEngine.Color(.24f,.29f,.34f);UnityEngine.Physics.SyncTransforms();Log("ART_NEAR_WALL time="+se);}cam.transform.position=focus+new UnityEngine.Vector3(0,.75f,-2.5f);}cam.transform.LookAt(focus);}
// Runs once, after 1 s. The world bounds are built from every transformed vertex, and they start
// at the first vertex with zero size so the origin is never included.
if(!measured&&UnityEngine.Time.time-start>1){measured=true;var o=b.GetComponentInChildren<OwnedFx>();Log("ART_GEOMETRY "+label+" core="+b.corePosition+" foot="+b.footPosition+" radius="+Tuning.RotationRadius.Value);if(o&&o.Root)foreach(var r in o.Root.GetComponentsInChildren<UnityEngine.Renderer>()){var mf=r.GetComponent<UnityEngine.MeshFilter>();if(mf){var vs=mf.sharedMesh.vertices;var bounds=new UnityEngine.Bounds(r.transform.TransformPoint(vs[0]),UnityEngine.Vector3.zero);foreach(var v in vs)bounds.Encapsulate(r.transform.TransformPoint(v));Log("ART_BOUNDS "+r.name+" center="+bounds.center+" size="+bounds.size);}}}
// Waiting for the end of the frame lets the capture read the frame after it has been rendered.
yield return new UnityEngine.WaitForEndOfFrame();
// The active RenderTexture is saved and restored around ReadPixels, because ReadPixels reads from
// whatever texture is active. Files are numbered with four digits, for example 0007.
UnityEngine.ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(gameplayDir,frame.ToString("D4")+".png"));cam.Render();var sw=UnityEngine.RenderTexture.active;UnityEngine.RenderTexture.active=target;readback.ReadPixels(new UnityEngine.Rect(0,0,768,648),0,0);readback.Apply();System.IO.File.WriteAllBytes(System.IO.Path.Combine(angledDir,frame.ToString("D4")+".jpg"),UnityEngine.ImageConversion.EncodeToJPG(readback,88));UnityEngine.RenderTexture.active=sw;rows.Add(frame+","+(UnityEngine.Time.time-start)+","+UnityEngine.Time.realtimeSinceStartup+","+weapon.state.GetType().Name);frame++;}
// The same rows go to both folders, so each image set has its own copy of frame times and states.
System.IO.File.WriteAllLines(System.IO.Path.Combine(gameplayDir,"timing.csv"),rows);System.IO.File.WriteAllLines(System.IO.Path.Combine(angledDir,"timing.csv"),rows);
// Counts the torrent objects still present after the window, one count for each type.
Log("ART_CAPTURE "+label+" frames="+frame+" remainingTorrent="+UnityEngine.Object.FindObjectsOfType<RotationTorrentRC>().Length+" baseline="+UnityEngine.Object.FindObjectsOfType<RotationTorrentBaseline>().Length+" previous="+UnityEngine.Object.FindObjectsOfType<RotationTorrentPrevious>().Length+" approved="+UnityEngine.Object.FindObjectsOfType<RotationTorrent04>().Length);
UnityEngine.Object.Destroy(boundary);UnityEngine.Object.Destroy(wall);
yield return new UnityEngine.WaitForSeconds(.4f);}
// Resets the art variant to 0 before stopping the audio capture that began before the loop.
RotationArtVariant=0;AkSoundEngine.StopOutputCapture();Log("ART_AUDIO_END "+UnityEngine.Time.realtimeSinceStartup);
UnityEngine.Object.Destroy(readback);UnityEngine.Object.Destroy(target);UnityEngine.Object.Destroy(camHolder);UnityEngine.Object.Destroy(fill.gameObject);
Log("ROTATION_ART_DONE");UnityEngine.Application.Quit();}}}
