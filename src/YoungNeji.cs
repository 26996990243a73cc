/*
 * Builds and animates the dome guard visual from bundled JSON meshes and textures.
 * RotationTorrentRC is the entry point. At Start it either hands the whole job to a variant
 * component chosen by Playtest.RotationArtVariant, or builds its own core dome, reach ring, ground
 * ring and sweep strip mesh. Each LateUpdate rewrites the dynamic strip vertices and tints from
 * the time since Start, scaled by Tuning.RotationRadius. Release starts a fade that ends by
 * destroying the game object, and OnDestroy frees whatever each component created.
 * RotationTorrentPrevious follows the same Start, LateUpdate, Release and OnDestroy cycle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace YoungNeji
{
    /// <summary>
    /// Shape of each RotationSource JSON file: every vertices entry is read as x,y,z, every uv
    /// entry as u,v and every colors entry as r,g,b,a.
    /// </summary>
    [Serializable] public class RotationSourceData
    {
        public float[][] vertices;
        public float[][] uv;
        public float[][] colors;
        public int[] triangles;
    }
	public class RotationTorrentPrevious : MonoBehaviour
	{
		public CharacterBody body;
		/// <summary>
		/// An ending of -1 means Release has not been called; born and ending are both Time.time
		/// values.
		/// </summary>
		const int Count=16,Segments=64,Rows=7; Mesh mesh;Vector3[] vertices;Color[] colors;Transform shell,ground;Material flow,sheets,groundMat;Texture2D converted;float born;float ending=-1f;
		/// <summary>
		/// Only the first call is kept, so repeated calls do not restart the fade.
		/// </summary>
		public void Release(){if(ending<0)ending=Time.time;}
		/// <summary>
		/// Each inner array is read by index, so uv and colors need one entry per vertex. Normals
		/// and bounds are recomputed because the file carries neither.
		/// </summary>
		static Mesh Source(string name){var s=new DataContractJsonSerializer(typeof(RotationSourceData));using(var f=File.OpenRead(Path.Combine(Visual.Assets,"RotationSource",name+".json"))){var d=(RotationSourceData)s.ReadObject(f);var m=new Mesh{vertices=d.vertices.Select(v=>new Vector3(v[0],v[1],v[2])).ToArray(),uv=d.uv.Select(v=>new Vector2(v[0],v[1])).ToArray(),triangles=d.triangles,colors=d.colors.Select(v=>new Color(v[0],v[1],v[2],v[3])).ToArray()};m.RecalculateNormals();m.RecalculateBounds();return m;}}
		static Texture2D Texture(string name){return Icons.Texture("RotationSource/"+name);}
		/// <summary>
		/// The child keeps a zero local transform under this object, and its mesh is recorded so
		/// OnDestroy frees it.
		/// </summary>
		Transform Part(string name,Mesh m,Material mat){var go=new GameObject(name);go.transform.SetParent(transform,false);go.AddComponent<MeshFilter>().sharedMesh=m;go.AddComponent<MeshRenderer>().sharedMaterial=mat;ownedMeshes.Add(m);return go.transform;}
		readonly List<Mesh> ownedMeshes=new List<Mesh>();
		/// <summary>
		/// Replaces the file's UVs with a wrap-around mapping: u is the angle around y scaled to
		/// 0..1, and v is height over 2.1. A triangle crossing the seam would hold u values like
		/// .98 and .02 and smear the texture. So any triangle whose u spread exceeds .5 has its low
		/// vertices raised by 1 (.02 becomes 1.02), and the Repeat wrap reads that as just past the
		/// seam.
		/// </summary>
		static Mesh CircumferentialSource(){var m=Source("1efb_ktn02");var v=m.vertices;var u=m.uv;for(int i=0;i<v.Length;i++)u[i]=new Vector2(Mathf.Atan2(v[i].z,v[i].x)/(Mathf.PI*2f)+0.5f,v[i].y/2.1f);var t=m.triangles;for(int i=0;i<t.Length;i+=3){float min=Mathf.Min(u[t[i]].x,Mathf.Min(u[t[i+1]].x,u[t[i+2]].x));if(Mathf.Max(u[t[i]].x,Mathf.Max(u[t[i+1]].x,u[t[i+2]].x))-min>.5f)for(int j=0;j<3;j++){int k=t[i+j];if(u[k].x<.5f)u[k].x+=1f;}}m.uv=u;return m;}
		/// <summary>
		/// The bundled texture supplies only its size and is destroyed afterwards. Each pixel sums
		/// four soft bands near v .12, .375, .63 and .885, each varying around u by a phase-shifted
		/// cosine. The sum k maps to a in .35..68, which drives both color and alpha. For example,
		/// k of 0 gives a .35 and alpha about .48.
		/// </summary>
		void Start(){born=Time.time;var y=Texture("1efb_ktn02_0");var pixels=new Color[y.width*y.height];for(int r=0;r<y.height;r++)for(int c=0;c<y.width;c++){float u=(float)c/y.width,v=(float)r/y.height,k=0;for(int i=0;i<4;i++){float q=(v-(.12f+i*.255f))/.13f,b=.5f+.5f*Mathf.Cos(u*Mathf.PI*2+i*2.399963f);k+=Mathf.Exp(-q*q)*b;}float a=.35f+.33f*Mathf.Clamp01(k/1.25f);pixels[r*y.width+c]=new Color(Mathf.Lerp(.12f,.87f,a),Mathf.Lerp(.4f,.96f,a),1,Mathf.Lerp(.25f,.92f,a));}converted=new Texture2D(y.width,y.height,TextureFormat.RGBA32,false);converted.SetPixels(pixels);converted.Apply();converted.wrapMode=TextureWrapMode.Repeat;Destroy(y);flow=new Material(Feedback.glow){mainTexture=converted};flow.SetInt("_DstBlend",10);flow.SetColor("_TintColor",new Color(.85f,.96f,1,.9f));shell=Part("Storm4 Rotation curved flow shell",CircumferentialSource(),flow);shell.localPosition=Vector3.down*.8f;
 // The ground scale is radius/2.5, so a radius of 5 doubles the ring. Sheets copies the flow
 // material to share its computed texture but gets its own tint, tiling and queue 3002, so
 // LateUpdate can scroll the two separately.
 groundMat=new Material(Feedback.glow){mainTexture=Texture("1efb_ktn03_0")};groundMat.SetColor("_TintColor",new Color(.3f,.7f,1,.4f));ground=Part("Storm4 Rotation ground flow",Source("1efb_ktn07"),groundMat);ground.localScale=Vector3.one*(Tuning.RotationRadius.Value/2.5f);ground.localPosition=Vector3.down*.8f;sheets=new Material(flow){renderQueue=3002};sheets.SetColor("_TintColor",new Color(.8f,.94f,1,.85f));sheets.mainTextureScale=new Vector2(1.25f,.65f);
// Strip p, column n and row s map to vertex (p*65+n)*7+s, and each cell adds two triangles. The
// hard-coded 6 equals Rows-1. Per-strip UV offsets stop strips from showing the same texture area.
// All vertices start at zero, so fixed bounds keep the mesh from being culled before LateUpdate
// moves them.
mesh=new Mesh();mesh.MarkDynamic();vertices=new Vector3[Count*65*Rows];colors=new Color[vertices.Length];var uvs=new Vector2[vertices.Length];var tri=new int[Count*Segments*6*(Rows-1)];for(int p=0;p<Count;p++)for(int n=0;n<=Segments;n++)for(int s=0;s<Rows;s++){int i=(p*65+n)*Rows+s;uvs[i]=new Vector2(n/(float)Segments+p*.37f,s/(float)(Rows-1)+p*.19f);if(n<Segments&&s<Rows-1){int t=((p*Segments+n)*6+s)*6;tri[t]=i;tri[t+1]=i+Rows;tri[t+2]=i+1;tri[t+3]=i+1;tri[t+4]=i+Rows;tri[t+5]=i+Rows+1;}}mesh.vertices=vertices;mesh.uv=uvs;mesh.triangles=tri;mesh.bounds=new Bounds(Vector3.up*.6f,Vector3.one*10);Part("Circulating broad chakra sheets and inner volume",mesh,sheets);}
		/// <summary>
		/// Intake rises over .13 s and, after Release, falls to zero over .23 s, at which point the
		/// game object is destroyed. Expansion grows from .72 to 1 in the first .16 s. Strips 0-11
		/// cover the lower latitudes and 12-15 the upper ones; for example, p=12 gives height .125
		/// and yBase about .08 rad. The ground ring shows only while a body exists and is grounded.
		/// </summary>
		void LateUpdate(){if(!mesh)return;float age=Time.time-born,intake=Mathf.SmoothStep(0,1,age/.13f)*(ending<0?1:Mathf.Clamp01(1-(Time.time-ending)/.23f));if(ending>=0&&intake<=0){Destroy(gameObject);return;}float radius=Tuning.RotationRadius.Value,expansion=Mathf.Lerp(.72f,1,Mathf.Clamp01(age/.16f));shell.localScale=Vector3.one*(radius/2.5f)*expansion;shell.localRotation=Quaternion.Euler(0,age*560,0);flow.mainTextureOffset=new Vector2(-age*1.8f,0);flow.SetColor("_TintColor",new Color(.85f,.96f,1,.9f*intake));sheets.mainTextureOffset=new Vector2(-age*1.4f,0);ground.localRotation=Quaternion.Euler(0,age*390,0);groundMat.SetColor("_TintColor",new Color(.3f,.7f,1,.42f*intake));ground.gameObject.SetActive(body&&body.characterMotor&&body.characterMotor.isGrounded);for(int p=0;p<Count;p++){bool upper=p>=12;float height=upper?(p-11.5f)/4f:(p+.5f)/12;float yBase=Mathf.Lerp(-.1f,1.36f,height);float pathScale=upper?.72f+(p%2)*.09f:.94f;float phase=-age*(8+(p%3)*.31f)+p*2.399963f;for(int n=0;n<=Segments;n++){float u=n/(float)Segments,theta=phase+u*4.8f;
 // Theta runs around the dome and rho is latitude in radians, giving a squashed dome whose top
 // sits .83 radius above -.72. Width is divided by radius, so strips keep roughly the same world
 // width at any radius. Env tapers both strip ends to zero, side tapers the edge rows, and shimmer
 // stays in .8..1.
 float env=Mathf.Pow(Mathf.Max(0,Mathf.Sin(u*Mathf.PI)),.4f);float width=(upper?.64f:.48f+(p%3)*.1f)*env;float center=yBase+Mathf.Sin(theta*2+p*1.7f+age*.6f)*.1f+Mathf.Sin(theta*5-age*2+p)*.025f;for(int r=0;r<Rows;r++){float a=r/(Rows-1f);float offset=(a*2-1)*width/radius;float rho=center+offset;float pathRadius=radius*pathScale*(1+Mathf.Sin(theta*4+a*2+age*3+p)*.018f);int i=(p*65+n)*Rows+r;vertices[i]=new Vector3(Mathf.Cos(theta)*pathRadius*Mathf.Cos(rho),-.72f+radius*.83f*Mathf.Sin(rho),Mathf.Sin(theta)*pathRadius*Mathf.Cos(rho))*expansion;float side=Mathf.Pow(Mathf.Max(0,Mathf.Sin(a*Mathf.PI)),.65f),shimmer=.8f+.2f*Mathf.Sin(theta*3+p)*Mathf.Sin(theta*3+p);colors[i]=new Color(.85f,.96f,1,intake*env*side*shimmer*(upper?.62f:.8f));}}}mesh.vertices=vertices;mesh.colors=colors;}
		public static void Intercept(Vector3 p){BurstFx.Emit(p,p,1.7f,0);}
		/// <summary>
		/// Meshes, materials and textures made at runtime are not freed with the game object, so
		/// each one Start created is destroyed here, including the ground texture held by
		/// groundMat.
		/// </summary>
		void OnDestroy(){foreach(var m in ownedMeshes)if(m)Object.Destroy(m);if(flow)Object.Destroy(flow);if(sheets)Object.Destroy(sheets);if(groundMat){Object.Destroy(groundMat.mainTexture);Object.Destroy(groundMat);}if(converted)Object.Destroy(converted);}
	}
	public class RotationTorrentRC : MonoBehaviour
	{
		public CharacterBody body;
		const int Count=28,Segments=40,Rows=7;
		Mesh mesh;Vector3[] vertices;Color[] colors;Transform core,ground,reach;Material coreMat,sweepMat,groundMat;Texture2D coreTexture,sweepTexture;float born,ending=-1;readonly List<Mesh> ownedMeshes=new List<Mesh>();
		RotationTorrentBaseline baseline;RotationTorrentPrevious previous;RotationTorrent04 approved;RotationNearCamera05 nearCamera;
		/// <summary>
		/// Forwards to whichever variant Start added, checked in the order approved, baseline,
		/// previous. With none added, it starts this component's own fade.
		/// </summary>
		public void Release(){if(approved)approved.Release();else if(baseline)baseline.Release();else if(previous)previous.Release();else if(ending<0)ending=Time.time;}
		static Mesh Source(string name){var s=new DataContractJsonSerializer(typeof(RotationSourceData));using(var f=File.OpenRead(Path.Combine(Visual.Assets,"RotationSource",name+".json"))){var d=(RotationSourceData)s.ReadObject(f);var m=new Mesh{vertices=d.vertices.Select(v=>new Vector3(v[0],v[1],v[2])).ToArray(),uv=d.uv.Select(v=>new Vector2(v[0],v[1])).ToArray(),triangles=d.triangles,colors=d.colors.Select(v=>new Color(v[0],v[1],v[2],v[3])).ToArray()};m.RecalculateNormals();m.RecalculateBounds();return m;}}
		Transform Part(string name,Mesh m,Material mat){var go=new GameObject(name);go.transform.SetParent(transform,false);go.AddComponent<MeshFilter>().sharedMesh=m;go.AddComponent<MeshRenderer>().sharedMaterial=mat;ownedMeshes.Add(m);return go.transform;}
		/// <summary>
		/// The u angle is sampled on a circle, so u of 0 and 1 give the same value and the noise is
		/// seamless around.
		/// </summary>
		static float Noise(float u,float v,float scale,float seed){float a=u*Mathf.PI*2;return Mathf.PerlinNoise(Mathf.Cos(a)*scale+seed+v*.37f,Mathf.Sin(a)*scale+v*5+seed*.71f);}
		/// <summary>
		/// The patch texture is a soft sweep mark. Its alpha fades over the bottom 22% and top 26%
		/// of v and over the first 9% and last 38% of u. A bright band near v .6 tilts by up to .07
		/// across u. Clamp keeps the faded edges from wrapping.
		/// </summary>
		static Texture2D PressureTexture(bool patch){var colors=new Color[128*64];var input=patch?null:Icons.Texture("RotationSource/1efb_ktn02_0");for(int r=0;r<64;r++)for(int c=0;c<128;c++){float u=c/127f,v=r/63f;if(patch){float skew=(u-.5f)*.14f,sides=Mathf.SmoothStep(0,1,v/.22f)*Mathf.SmoothStep(0,1,(1-v)/.26f),ends=Mathf.SmoothStep(0,1,u/.09f)*Mathf.SmoothStep(0,1,(1-u)/.38f),core=Mathf.Exp(-Mathf.Pow((v-.6f-skew)/.19f,2)),turbulence=.82f+.18f*Mathf.Sin(u*13+v*5);colors[r*128+c]=new Color(Mathf.Lerp(.035f,.38f,core),Mathf.Lerp(.43f,.91f,core),Mathf.Lerp(.83f,1,core),sides*ends*turbulence);continue;}
 // The flow texture averages green over a 3x3 bilinear neighbourhood of the source's lower 42% and
 // remaps .29..90 to 0..1; an average of .6 gives about .51. The top 14% eases toward .28, and
 // alpha stays 1.
 float sigma=0;for(int y=-1;y<=1;y++)for(int x=-1;x<=1;x++)sigma+=input.GetPixelBilinear(u+x*.01f,v*.42f+y*.015f).g;float r2=Mathf.SmoothStep(0,1,Mathf.Clamp01((sigma/9-.29f)/.61f));r2=Mathf.Lerp(r2,.28f,Mathf.SmoothStep(0,1,(v-.86f)/.14f));colors[r*128+c]=new Color(Mathf.Lerp(.012f,.065f,r2),Mathf.Lerp(.2f,.65f,r2),Mathf.Lerp(.55f,.98f,r2));}
// In the patch case input is null, so nothing is destroyed.
if(input)Destroy(input);var t=new Texture2D(128,64,TextureFormat.RGBA32,false){name=patch?"Rotation05 tangential pressure sweep":"Rotation05 source horizontal flow"};t.SetPixels(colors);t.Apply();t.wrapMode=patch?TextureWrapMode.Clamp:TextureWrapMode.Repeat;t.filterMode=FilterMode.Bilinear;return t;}
		/// <summary>
		/// Queue 3001 is used for the core and 3002 for the sweeps, so the sweeps draw after the
		/// core they lie on.
		/// </summary>
		Material Mat(Texture tex,int queue){var m=new Material(Feedback.glow){mainTexture=tex};m.SetInt("_DstBlend",10);m.SetColor("_TintColor",Color.white);m.renderQueue=queue;return m;}
		/// <summary>
		/// Each call loads a fresh mesh, stretches it slightly more vertically than horizontally,
		/// and lowers it by .72 to match the strip formula's base height. Vertices below y .01 get
		/// alpha .35.
		/// </summary>
		static Mesh CoreMesh(){var m=Source("1efb_ktn02");var v=m.vertices;var c=m.colors;for(int i=0;i<v.Length;i++){float y=v[i].y;v[i]=new Vector3(v[i].x*1.2389238f,-.72f+y*1.2543248f,v[i].z*1.2389238f);c[i]=new Color(1,1,1,y<.01f?.35f:1);}m.vertices=v;m.colors=c;m.RecalculateBounds();return m;}
		/// <summary>
		/// Builds a flat ring of 96 steps between radius 3.5 and 4 at y -.7; (i+1)%96 closes the
		/// loop. U repeats every 24 steps. Because LateUpdate scales the ring by radius/4, the
		/// outer edge lands on the radius: a radius of 5 gives scale 1.25 and an outer edge at 5.
		/// </summary>
		static Mesh ReachMesh(){var m=new Mesh();var v=new Vector3[384];var u=new Vector2[384];var c=new Color[384];var t=new int[576];for(int i=0;i<96;i++){for(int e=0;e<2;e++){float a=((i+e)%96)*Mathf.PI*2/96;for(int j=0;j<2;j++){int k=i*4+e*2+j;float r=j==0?3.5f:4;v[k]=new Vector3(Mathf.Cos(a)*r,-.7f,Mathf.Sin(a)*r);u[k]=new Vector2((i%24+e)/24f,j==0?.25f:.8f);c[k]=new Color(.1f,.65f,1,j==0?.13f:.27f);}}int q=i*6,p=i*4,n=p+2;t[q]=p;t[q+1]=n;t[q+2]=p+1;t[q+3]=p+1;t[q+4]=n;t[q+5]=n+1;}m.vertices=v;m.uv=u;m.colors=c;m.triangles=t;m.RecalculateBounds();return m;}
 void Start(){born=Time.time;
// Variants 3, 1 and 2 add their own component and return, leaving mesh null. LateUpdate then does
// nothing, and the added component draws, fades and destroys the object itself.
if(Playtest.RotationArtVariant==3){approved=gameObject.AddComponent<RotationTorrent04>();approved.body=body;return;}if(Playtest.RotationArtVariant==1){baseline=gameObject.AddComponent<RotationTorrentBaseline>();baseline.body=body;return;}if(Playtest.RotationArtVariant==2){previous=gameObject.AddComponent<RotationTorrentPrevious>();previous.body=body;return;}
// Parenting drainCore under core at .97 makes it follow core's scale each frame, just inside it.
coreTexture=PressureTexture(false);sweepTexture=PressureTexture(true);coreMat=Mat(coreTexture,3001);sweepMat=Mat(sweepTexture,3002);coreMat.SetInt("_Cull",(int)CullMode.Back);core=Part("Chakra rotating pressure interior",CoreMesh(),coreMat);core.gameObject.AddComponent<RotationPressureEdge>().Init(core.GetComponent<MeshFilter>().sharedMesh);var drainCore=Part("Inner source coverage",CoreMesh(),coreMat);drainCore.SetParent(core,false);drainCore.localScale=Vector3.one*.97f;drainCore.gameObject.AddComponent<RotationPressureEdge>().Init(drainCore.GetComponent<MeshFilter>().sharedMesh);
reach=Part("Outer pressure reach cue",ReachMesh(),sweepMat);groundMat=Mat(Icons.Texture("RotationSource/1efb_ktn03_0"),3001);ground=Part("Storm4 Rotation grounded pressure",Source("1efb_ktn07"),groundMat);ground.localPosition=Vector3.down*.8f;ground.localScale=Vector3.one*(Tuning.RotationRadius.Value/2.5f);
// Uses the same grid layout as RotationTorrentPrevious, but with 28 strips of 41 columns and no
// per-strip UV offsets. NearCamera receives the sweep material and this transform, and LateUpdate
// feeds it alpha.
mesh=new Mesh();mesh.MarkDynamic();vertices=new Vector3[Count*(Segments+1)*Rows];colors=new Color[vertices.Length];var uvs=new Vector2[vertices.Length];var tri=new int[Count*Segments*6*(Rows-1)];for(int b=0;b<Count;b++)for(int n=0;n<=Segments;n++)for(int s=0;s<Rows;s++){int i=(b*(Segments+1)+n)*Rows+s;uvs[i]=new Vector2(n/(float)Segments,s/(float)(Rows-1));if(n<Segments&&s<Rows-1){int t=((b*Segments+n)*6+s)*6;tri[t]=i;tri[t+1]=i+Rows;tri[t+2]=i+1;tri[t+3]=i+1;tri[t+4]=i+Rows;tri[t+5]=i+Rows+1;}}mesh.vertices=vertices;mesh.uv=uvs;mesh.triangles=tri;mesh.bounds=new Bounds(Vector3.up*.6f,new Vector3(6,3.2f,6));nearCamera=Part("Short-lived circumferential chakra sweeps",mesh,sweepMat).gameObject.AddComponent<RotationNearCamera05>();nearCamera.material=sweepMat;nearCamera.owner=transform;}
		/// <summary>
		/// Intake rises over .12 s. The core texture scrolls 4.6875 u and .9375 v per second. The
		/// reach and ground rings spin at 910 and 720 degrees per second.
		/// </summary>
		void LateUpdate(){if(!mesh)return;float age=Time.time-born,intake=Mathf.SmoothStep(0,1,age/.12f)*(ending<0?1:Mathf.Clamp01(1-(Time.time-ending)/.23f));if(ending>=0&&intake<=0){Destroy(gameObject);return;}float radius=Tuning.RotationRadius.Value,expansion=Mathf.Lerp(.72f,1,Mathf.Clamp01(age/.16f));core.localScale=Vector3.one*(radius/4f)*expansion;core.localRotation=Quaternion.identity;coreMat.mainTextureOffset=new Vector2(age*.25f*18.75f,age*.25f*3.75f);coreMat.SetColor("_TintColor",new Color(1,1,1,intake));sweepMat.SetColor("_TintColor",new Color(1,1,1,intake));nearCamera.alpha=intake;reach.localScale=Vector3.one*(radius/4f)*expansion;reach.localRotation=Quaternion.Euler(0,-age*910,0);ground.localRotation=Quaternion.Euler(0,-age*720,0);groundMat.SetColor("_TintColor",new Color(.3f,.75f,1,.42f*intake));ground.gameObject.SetActive(body&&body.characterMotor&&body.characterMotor.isGrounded);
 // Each strip flashes for a period of .32 to .416 s and then respawns, with p staggering the
 // starts. For example, with p=0 at age .4, raw is 1.25, cycle is 1 and t is .25, so fade is full.
 // At t .9 the fade-out gives about .2.
 for(int p=0;p<Count;p++){float period=.32f+((p%5)*.024f),raw=age/period+p*.618034f,cycle=Mathf.Floor(raw);float t=raw-cycle;float fade=Mathf.SmoothStep(0,1,t/.15f)*Mathf.SmoothStep(0,1,(1-t)/.35f);
// Each respawn shifts the strip's latitude slightly and moves its start angle by .23.
var cameraRelative=false;float pathPhase=(p%5)*.295f+.07f+.022f*Mathf.Sin(cycle+p),phase=-age*(17.5f+(p%3)*.55f)+p*2.399963f+cycle*.23f,length=cameraRelative?1.7f:2.8f+(p%4)*.18f,width=cameraRelative?.035f:.175f+(p%3)*.017f,scale=cameraRelative?1.026f:1.004f+(p%4)*.002f;
// Sigma is capped at 1.55 rad, just under a quarter turn, so no band crosses the top of the dome.
// Each strip spans 2.8 to 3.34 radians of arc.
for(int n=0;n<=Segments;n++){float u=n/(float)Segments,theta=phase+u*length,rho=pathPhase+(u-.5f)*.055f+Mathf.Sin(u*7+p+cycle)*.008f;for(int r=0;r<Rows;r++){float band=r/(Rows-1f),sigma=Mathf.Min(1.55f,rho+(band*2-1)*width),pathRadius=radius*.705f*scale*(1+.005f*Mathf.Sin(u*15+p*2.3f+band*3));int i=(p*(Segments+1)+n)*Rows+r;vertices[i]=new Vector3(Mathf.Cos(theta)*pathRadius*Mathf.Cos(sigma),-.72f+radius*.655f*Mathf.Sin(sigma)*scale,Mathf.Sin(theta)*pathRadius*Mathf.Cos(sigma))*expansion;colors[i]=new Color(cameraRelative?.8f:1,1,1,fade*(cameraRelative?.76f:.97f));}}}mesh.vertices=vertices;mesh.colors=colors;}
		public static void Intercept(Vector3 p){BurstFx.Emit(p,p,1.7f,0);}
		/// <summary>
		/// In a variant run these fields stay null and ownedMeshes stays empty, so the guards skip
		/// them.
		/// </summary>
		void OnDestroy(){foreach(var m in ownedMeshes)if(m)Object.Destroy(m);if(coreMat)Object.Destroy(coreMat);if(sweepMat)Object.Destroy(sweepMat);if(coreTexture)Object.Destroy(coreTexture);if(sweepTexture)Object.Destroy(sweepTexture);if(groundMat){Object.Destroy(groundMat.mainTexture);Object.Destroy(groundMat);}}
	}
}
