/*
 * Builds and animates a shield effect as child meshes under this GameObject. RotationTorrent04
 * makes a textured dome core, a ground ring loaded from JSON mesh data and one dynamic mesh of
 * forty short sweep strips, then rewrites the strip vertices and the material tints every
 * LateUpdate. Start checks Playtest.RotationArtVariant, and the values 1 or 2 hand the whole
 * effect to RotationTorrentBaseline or RotationTorrentPrevious instead. Release starts a fade-out
 * that ends by destroying the GameObject, and OnDestroy frees what each component created.
 * RotationPressureEdge04 fades the core's vertex alpha for each camera.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using UnityEngine;
using RoR2;

namespace YoungNeji {
    /// <summary>
    /// body must be assigned before Start, which copies it into any variant component.
    /// </summary>
    public class RotationTorrent04 : MonoBehaviour {
        public CharacterBody body;
        const int Count=40,Segments=40,Rows=9;
        Mesh mesh;
        Vector3[] vertices;
        Color[] colors;
        Transform core,ground;
        Material coreMat,sweepMat,groundMat;
        Texture2D coreTexture,sweepTexture;
        float born,ending=-1f;
        readonly List<Mesh> ownedMeshes=new List<Mesh>();

        RotationTorrentBaseline baseline;
        RotationTorrentPrevious previous;

        /// <summary>
        /// Forwards to the variant created in Start, since this component then has no mesh of its
        /// own. Otherwise it records the release time only once, so repeat calls do not restart the
        /// fade.
        /// </summary>
        public void Release(){ if(baseline){ baseline.Release(); return; } if(previous){ previous.Release(); return; } if(ending<0)ending=Time.time; }

        /// <summary>
        /// Reads a JSON mesh from Visual.Assets/RotationSource and turns its float arrays into
        /// vertices, UVs, triangles and colours. Normals and bounds are computed from the loaded
        /// vertices. A missing file throws from File.OpenRead.
        /// </summary>
        static Mesh Source(string name){ using(FileStream f=File.OpenRead(Path.Combine(Visual.Assets,"RotationSource",name+".json"))){RotationSourceData d=(RotationSourceData)new DataContractJsonSerializer(typeof(RotationSourceData)).ReadObject(f);Mesh m=new Mesh{vertices=d.vertices.Select(v=>new Vector3(v[0],v[1],v[2])).ToArray(),uv=d.uv.Select(v=>new Vector2(v[0],v[1])).ToArray(),triangles=d.triangles,colors=d.colors.Select(v=>new Color(v[0],v[1],v[2],v[3])).ToArray()};m.RecalculateNormals();m.RecalculateBounds();return m;}}
        /// <summary>
        /// SetParent with false keeps the child in the parent's local space, so each part follows
        /// the character. The mesh is recorded so OnDestroy can free it.
        /// </summary>
        Transform Part(string name,Mesh m,Material mat){GameObject g=new GameObject(name);g.transform.SetParent(transform,false);g.AddComponent<MeshFilter>().sharedMesh=m;g.AddComponent<MeshRenderer>().sharedMaterial=mat;ownedMeshes.Add(m);return g.transform;}
        static float Noise(float u,float v,float scale,float seed){float a=u*Mathf.PI*2f;return Mathf.PerlinNoise(Mathf.Cos(a)*scale+seed+v*0.37f,Mathf.Sin(a)*scale+v*5f+seed*0.71f);}
        /// <summary>
        /// Builds a 128×64 texture. With patch set it is drawn procedurally as a soft band,
        /// otherwise it is a blurred recolouring of a loaded source texture.
        /// </summary>
        static Texture2D PressureTexture(bool patch){Color[] p=new Color[128*64];Texture2D src=patch?null:Icons.Texture("RotationSource/1efb_ktn02_0");
            for(int y=0;y<64;y++)for(int x=0;x<128;x++){
                float u=x/127f,v=y/63f;
                if(patch){
                    // The band centre wobbles ±0.025 around v = 0.5. filament is 1 on that line
                    // and reaches 0 about 0.49 away, with noise of ±0.08 roughening it.
                    float wave=0.5f+Mathf.Sin(u*5.4f)*0.025f;
                    float filament=Mathf.Clamp01(Mathf.Clamp01(1f-Mathf.Abs(v-wave)*2.03f)+(Mathf.PerlinNoise(u*9f+5f,v*3f+17f)-0.5f)*0.16f);
                    // Alpha ramps in over the first tenth of u and tapers by the square root of 1
                    // - u, so at u = 0.5 the taper is about 0.71.
                    float age=Mathf.SmoothStep(0f,1f,u/0.1f)*Mathf.Pow(Mathf.Clamp01(1f-u),0.5f);
                    float a=Mathf.Pow(filament,0.8f)*age;
                    float bright=Mathf.Exp(-Mathf.Pow((u-0.23f)/0.24f,2f));
                    p[y*128+x]=new Color(Mathf.Lerp(0.12f,0.7f,bright),Mathf.Lerp(0.66f,0.96f,bright),1f,a);
                } else {
                    // Averages green over a 3×3 bilinear neighbourhood to soften the source. b
                    // maps an average of 0.27 to 0 and 0.87 to 1.
                    float d=0f;for(int oy=-1;oy<=1;oy++)for(int ox=-1;ox<=1;ox++)d+=src.GetPixelBilinear(u+ox*0.014f,v+oy*0.02f).g;
                    float b=Mathf.SmoothStep(0f,1f,Mathf.Clamp01((d/9f-0.27f)/0.6f));
                    // In the top 14% of rows, which lie near the dome's pole, brightness eases
                    // toward 0.55.
                    b=Mathf.Lerp(b,0.55f,Mathf.SmoothStep(0f,1f,(v-0.86f)/0.14f));
                    p[y*128+x]=new Color(Mathf.Lerp(0.025f,0.18f,b),Mathf.Lerp(0.4f,0.84f,b),Mathf.Lerp(0.78f,1f,b),0.99f);
                }
            }
            // The sampled source is destroyed once read. The sweep texture clamps so strip ends
            // stay transparent, and the core texture repeats so its scrolling offset wraps.
            if(src)UnityEngine.Object.Destroy(src);Texture2D t=new Texture2D(128,64,TextureFormat.RGBA32,false){name=patch?"Rotation04 filled pressure sweep":"Rotation04 softened source flow"};t.SetPixels(p);t.Apply();t.wrapMode=patch?TextureWrapMode.Clamp:TextureWrapMode.Repeat;t.filterMode=FilterMode.Bilinear;return t;}
        /// <summary>
        /// Each call makes its own copy of Feedback.glow, so tint and offset changes stay per
        /// instance. The queue draws the core (3001) before the sweeps (3002).
        /// </summary>
        Material Mat(Texture tex,int queue){Material m=new Material(Feedback.glow){mainTexture=tex};m.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);m.SetColor("_TintColor",Color.white);m.renderQueue=queue;return m;}
        /// <summary>
        /// Builds a dome grid of 25 latitude rows by 81 columns. The extra column repeats the seam
        /// so UV u can run from 0 to 1.
        /// </summary>
        static Mesh CoreMesh(){const int K=24,M=80;Vector3[] v=new Vector3[(K+1)*(M+1)];Vector2[] u=new Vector2[v.Length];Color[] c=new Color[v.Length];int[] tris=new int[K*M*6];
            // Latitude runs from -0.08 rad to the pole, on an ellipsoid of radius 4 and height
            // 3.32, shifted down by 0.72. Alpha eases in over the lowest 8% of rows.
            for(int j=0;j<=K;j++)for(int i=0;i<=M;i++){int k=j*(M+1)+i;float r=j/(float)K,a=i/(float)M,ang=a*Mathf.PI*2f,th=Mathf.Lerp(-0.08f,Mathf.PI*0.5f,r);v[k]=new Vector3(4.0f*Mathf.Cos(ang)*Mathf.Cos(th),-0.72f+3.32f*Mathf.Sin(th),4.0f*Mathf.Sin(ang)*Mathf.Cos(th));u[k]=new Vector2(a,r);c[k]=new Color(1,1,1,Mathf.SmoothStep(0,1,r/0.08f));if(i<M&&j<K){int t=(j*M+i)*6;tris[t]=k;tris[t+1]=k+M+1;tris[t+2]=k+1;tris[t+3]=k+1;tris[t+4]=k+M+1;tris[t+5]=k+M+2;}}
            Mesh m=new Mesh{vertices=v,uv=u,colors=c,triangles=tris};m.RecalculateBounds();return m;}

        /// <summary>
        /// For variant 1 or 2 it returns before any mesh exists, so LateUpdate exits at once and
        /// Release only forwards.
        /// </summary>
        void Start(){born=Time.time;
            if(Playtest.RotationArtVariant==1){baseline=gameObject.AddComponent<RotationTorrentBaseline>();baseline.body=body;return;}
            if(Playtest.RotationArtVariant==2){previous=gameObject.AddComponent<RotationTorrentPrevious>();previous.body=body;return;}
            coreTexture=PressureTexture(false);sweepTexture=PressureTexture(true);
            coreMat=Mat(coreTexture,3001);sweepMat=Mat(sweepTexture,3002);coreMat.SetInt("_Cull",(int)UnityEngine.Rendering.CullMode.Back);
            core=Part("Chakra rotating pressure interior",CoreMesh(),coreMat);
            // Init receives the same mesh instance that renders, so the per-camera colour edits
            // show up.
            core.gameObject.AddComponent<RotationPressureEdge04>().Init(core.GetComponent<MeshFilter>().sharedMesh);
            // The ground ring sits 0.8 below the origin, and its scale reaches 1 when
            // RotationRadius is 2.5.
            groundMat=Mat(Icons.Texture("RotationSource/1efb_ktn03_0"),3001);ground=Part("Storm4 Rotation grounded pressure",Source("1efb_ktn07"),groundMat);ground.localPosition=Vector3.down*0.8f;ground.localScale=Vector3.one*(Tuning.RotationRadius.Value/2.5f);
            // Each of the 40 strips has 41 columns of 9 vertices. 8 row gaps × 6 indices per cell
            // sizes the triangle array.
            mesh=new Mesh();mesh.MarkDynamic();vertices=new Vector3[Count*(Segments+1)*Rows];colors=new Color[vertices.Length];Vector2[] u=new Vector2[vertices.Length];var tr=new int[Count*Segments*8*6];
            // Vertex n = (h*41 + i)*9 + k, so strip 1 starts at 369.
            for(int h=0;h<Count;h++)for(int i=0;i<=Segments;i++)for(int k=0;k<Rows;k++){int n=(h*(Segments+1)+i)*Rows+k;u[n]=new Vector2(i/(float)Segments,k/8f);if(i<Segments&&k<8){int t=((h*Segments+i)*8+k)*6;tr[t]=n;tr[t+1]=n+Rows;tr[t+2]=n+1;tr[t+3]=n+1;tr[t+4]=n+Rows;tr[t+5]=n+Rows+1;}}
            // The bounds are set once because the vertices start at zero and are rewritten each
            // frame without recalculating bounds.
            mesh.vertices=vertices;mesh.uv=u;mesh.triangles=tr;mesh.bounds=new Bounds(Vector3.up*0.5f,Vector3.one*11f);Part("Short-lived circumferential chakra sweeps",mesh,sweepMat);
        }
        /// <summary>
        /// fade rises over 0.12 s and, after Release, falls over 0.23 s. For example, 0.115 s after
        /// release it is 0.5. The GameObject is destroyed once fade reaches 0.
        /// </summary>
        void LateUpdate(){if(!mesh)return;float t=Time.time-born,fade=Mathf.SmoothStep(0,1,t/0.12f)*(ending<0?1:Mathf.Clamp01(1-(Time.time-ending)/0.23f));if(ending>=0&&fade<=0){Destroy(gameObject);return;}
            // growth eases from 0.72 to 1 over 0.16 s, giving 0.86 at 0.08 s. The scale S/4 turns
            // the radius-4 dome into radius S.
            float S=Tuning.RotationRadius.Value;float growth=Mathf.Lerp(0.72f,1.0f,Mathf.Clamp01(t/0.16f));core.localScale=Vector3.one*(S/4f)*growth;core.localRotation=Quaternion.Euler(0,-t*910f,0);
            coreMat.mainTextureOffset=new Vector2(t*0.22f,0);coreMat.SetColor("_TintColor",new Color(1,1,1,0.38f*fade));sweepMat.SetColor("_TintColor",new Color(1,1,1,fade));
            ground.localRotation=Quaternion.Euler(0,-t*720f,0);groundMat.SetColor("_TintColor",new Color(0.3f,0.75f,1f,0.42f*fade));ground.gameObject.SetActive(body&&body.characterMotor&&body.characterMotor.isGrounded);
            // Each strip repeats on its own period: 0.32 s for h = 0 and 0.416 s for h = 4. e
            // counts cycles and ph is the phase, with life fading in over the first 15% and out
            // over the last 35%. Strips 16–35 are pre and 36–39 are tail.
            for(int h=0;h<Count;h++){float period=0.32f+(h%5)*0.024f,x=t/period+h*0.618034f,e=Mathf.Floor(x),ph=x-e,life=Mathf.SmoothStep(0,1,ph/0.15f)*Mathf.SmoothStep(0,1,(1-ph)/0.35f);bool tail=h>=36,pre=h>=16&&!tail;
                // Latitude and start angle change with e, so a strip reappears elsewhere each
                // cycle. Pre strips sit inside at 0.62–0.89 of the radius. The others ride just
                // outside the core at 1.007 or 1.035.
                float lat=Mathf.Lerp(0.02f,tail?1.18f:1.43f,Mathf.Repeat(h*0.381966f+e*0.137f,1)),start=-t*(17.5f+(h%3)*0.55f)+h*2.399963f+e*0.23f,arc=tail?1.38f:2.05f+(h%4)*0.17f,band=tail?0.058f:pre?0.37f:0.25f+(h%3)*0.035f,radial=tail?1.035f:pre?0.62f+(h%4)*0.09f:1.007f,bright=tail?1:0.88f+0.12f*Mathf.Repeat(h*0.41421f,1);
                for(int i=0;i<=Segments;i++){float u=i/(float)Segments,ang=start+u*arc,li=lat+(u-0.5f)*0.07f+Mathf.Sin(u*8+h+e)*0.019f;
                    // lt is capped at 1.54 rad, just under the pole at π/2. The 0.83 height factor
                    // matches the core's 3.32/4 proportion.
                    for(int k=0;k<Rows;k++){float a=k/8f,lt=Mathf.Min(1.54f,li+(a*2-1)*band),body=S*radial*(1+0.014f*Mathf.Sin(u*15+h*2.3f+a*3));int n=(h*(Segments+1)+i)*Rows+k;vertices[n]=new Vector3(Mathf.Cos(ang)*body*Mathf.Cos(lt),-0.72f+S*0.83f*Mathf.Sin(lt)*radial,Mathf.Sin(ang)*body*Mathf.Cos(lt))*growth;colors[n]=new Color(tail?1:0.88f,1,1,life*bright);}}
            }mesh.vertices=vertices;mesh.colors=colors;
        }
        public static void Intercept(Vector3 p){BurstFx.Emit(p,p,1.7f,0);}
        /// <summary>
        /// groundMat's mainTexture comes from Icons.Texture and is destroyed along with it.
        /// </summary>
        void OnDestroy(){foreach(Mesh m in ownedMeshes)if(m)Destroy(m);if(coreMat)Destroy(coreMat);if(sweepMat)Destroy(sweepMat);if(coreTexture)Destroy(coreTexture);if(sweepTexture)Destroy(sweepTexture);if(groundMat){Destroy(groundMat.mainTexture);Destroy(groundMat);}}
    }
    /// <summary>
    /// Hides core vertices that face away from the camera or are seen edge-on.
    /// </summary>
    public class RotationPressureEdge04 : MonoBehaviour{
        Mesh mesh;Vector3[] points;Color[] colors,original;
        /// <summary>
        /// Keeps the starting colours so that alpha is recomputed from them on each render instead
        /// of compounding.
        /// </summary>
        public void Init(Mesh value){mesh=value;points=mesh.vertices;original=mesh.colors;colors=new Color[points.Length];}
        /// <summary>
        /// Runs for each camera about to render the core. The eye position is moved into the mesh's
        /// local space to match the stored vertices.
        /// </summary>
        void OnWillRenderObject(){if(!mesh||!Camera.current)return;Vector3 eye=transform.InverseTransformPoint(Camera.current.transform.position);
                // The normal is the gradient of the core ellipsoid: y is shifted by 0.72 and
                // divided by 0.6889, which is 0.83 squared. Alpha is 0 at facing ≤ 0 and full from
                // 0.42.
                for(int i=0;i<points.Length;i++){Vector3 q=points[i];float facing=Vector3.Dot(new Vector3(q.x,(q.y+0.72f)/0.6889f,q.z).normalized,(eye-q).normalized);Color c=original[i];c.a*=Mathf.SmoothStep(0,1,Mathf.Clamp01(facing/0.42f));colors[i]=c;}mesh.colors=colors;}
    }

    /// <summary>
    /// Variant 1 draws a JSON-loaded shell and 16 broad sheets, plus the same ground ring, with the
    /// same fade and release timing.
    /// </summary>
    public class RotationTorrentBaseline : MonoBehaviour {
        public CharacterBody body;
        const int Count=16,Segments=64,Rows=7;
        Mesh mesh;
        Vector3[] vertices;
        Color[] colors;
        Transform shell,ground;
        Material flow,sheets,groundMat;
        Texture2D converted;
        float born,ending=-1f;
        readonly List<Mesh> ownedMeshes=new List<Mesh>();
        public void Release(){if(ending<0)ending=Time.time;}
        static Mesh Source(string name)
        {
            using(FileStream f=File.OpenRead(Path.Combine(Visual.Assets,"RotationSource",name+".json"))){
                RotationSourceData d=(RotationSourceData)new DataContractJsonSerializer(typeof(RotationSourceData)).ReadObject(f);
                Mesh m=new Mesh{vertices=d.vertices.Select(v=>new Vector3(v[0],v[1],v[2])).ToArray(),uv=d.uv.Select(v=>new Vector2(v[0],v[1])).ToArray(),triangles=d.triangles,colors=d.colors.Select(v=>new Color(v[0],v[1],v[2],v[3])).ToArray()};
                m.RecalculateNormals();m.RecalculateBounds();return m;}
        }
        static Texture2D Texture(string name)=>Icons.Texture("RotationSource/"+name);
        Transform Part(string name,Mesh m,Material mat)
        {
            GameObject g=new GameObject(name);g.transform.SetParent(transform,false);g.AddComponent<MeshFilter>().sharedMesh=m;g.AddComponent<MeshRenderer>().sharedMaterial=mat;ownedMeshes.Add(m);return g.transform;
        }
        void Start()
        {
            born=Time.time;
            // g = 0.24 maps to 0 and 0.91 maps to 1, eased, with alpha from 0.25 to 0.92. The
            // source is destroyed after copying.
            Texture2D source=Texture("1efb_ktn02_0");Color[] values=source.GetPixels();
            for(int i=0;i<values.Length;i++){float v=Mathf.Clamp01((values[i].g-0.24f)/0.67f),e=Mathf.SmoothStep(0,1,v);values[i]=new Color(Mathf.Lerp(0.12f,0.87f,e),Mathf.Lerp(0.4f,0.96f,e),1f,Mathf.Lerp(0.25f,0.92f,e));}
            converted=new Texture2D(source.width,source.height,TextureFormat.RGBA32,false);converted.SetPixels(values);converted.Apply();converted.wrapMode=TextureWrapMode.Repeat;UnityEngine.Object.Destroy(source);
            flow=new Material(Feedback.glow){mainTexture=converted};flow.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);flow.SetColor("_TintColor",new Color(0.85f,0.96f,1f,0.9f));
            shell=Part("Storm4 Rotation curved flow shell",Source("1efb_ktn02"),flow);shell.localPosition=Vector3.down*0.8f;
            groundMat=new Material(Feedback.glow){mainTexture=Texture("1efb_ktn03_0")};groundMat.SetColor("_TintColor",new Color(0.3f,0.7f,1f,0.4f));
            ground=Part("Storm4 Rotation ground flow",Source("1efb_ktn07"),groundMat);ground.localScale=Vector3.one*(Tuning.RotationRadius.Value/2.5f);ground.localPosition=Vector3.down*0.8f;
            sheets=new Material(flow);sheets.SetColor("_TintColor",new Color(0.8f,0.94f,1f,0.85f));sheets.mainTextureScale=new Vector2(1.25f,0.65f);sheets.renderQueue=3002;
            mesh=new Mesh();mesh.MarkDynamic();vertices=new Vector3[Count*(Segments+1)*Rows];colors=new Color[vertices.Length];var u=new Vector2[vertices.Length];var tris=new int[Count*Segments*6*6];
            // Each sheet's UVs are offset by h*0.37 and h*0.19, so the sheets show different parts
            // of the texture.
            for(int h=0;h<Count;h++)for(int i=0;i<=Segments;i++)for(int k=0;k<Rows;k++){int n=(h*(Segments+1)+i)*Rows+k;u[n]=new Vector2(i/(float)Segments+h*0.37f,k/(float)(Rows-1)+h*0.19f);if(i<Segments&&k<Rows-1){int t=((h*Segments+i)*(Rows-1)+k)*6;tris[t]=n;tris[t+1]=n+Rows;tris[t+2]=n+1;tris[t+3]=n+1;tris[t+4]=n+Rows;tris[t+5]=n+Rows+1;}}
            mesh.vertices=vertices;mesh.uv=u;mesh.triangles=tris;mesh.bounds=new Bounds(Vector3.up*0.6f,Vector3.one*10f);
            Part("Circulating broad chakra sheets and inner volume",mesh,sheets);
        }
        void LateUpdate()
        {
            if(!mesh)return;
            // The fade rises over 0.13 s here. Destruction still follows 0.23 s after Release.
            float t=Time.time-born,fade=Mathf.SmoothStep(0,1,t/0.13f)*(ending<0?1:Mathf.Clamp01(1-(Time.time-ending)/0.23f));if(ending>=0&&fade<=0){Destroy(gameObject);return;}
            float S=Tuning.RotationRadius.Value;
            float growth=Mathf.Lerp(0.72f,1,Mathf.Clamp01(t/0.16f));shell.localScale=Vector3.one*(S/2.5f)*growth;shell.localRotation=Quaternion.Euler(0,t*560f,0);
            flow.mainTextureOffset=new Vector2(-t*1.8f,Mathf.Sin(t*2)*0.045f);flow.SetColor("_TintColor",new Color(0.85f,0.96f,1,0.9f*fade));
            sheets.mainTextureOffset=new Vector2(-t*1.4f,t*0.14f);ground.localRotation=Quaternion.Euler(0,t*390,0);groundMat.SetColor("_TintColor",new Color(0.3f,0.7f,1,0.42f*fade));ground.gameObject.SetActive(body&&body.characterMotor&&body.characterMotor.isGrounded);
            // Sheets 0–11 spread up the dome with lat = (h+0.5)/12. Sheets 12–15 sit at
            // 0.125–0.875 with a smaller radius of 0.72 or 0.81.
            for(int h=0;h<Count;h++){bool precession=h>=12;float lat=precession?(h-11.5f)/4f:(h+0.5f)/12f;float baseLat=Mathf.Lerp(-0.1f,1.36f,lat);float scale=precession?0.72f+(h%2)*0.09f:0.94f;float direction=-t*(8f+h%3*0.31f)+h*2.399963f;
                // Each sheet spans 4.8 rad. arch tapers width and alpha to zero at both ends, and
                // sine terms ripple the latitude over time.
                for(int i=0;i<=Segments;i++){float u=i/(float)Segments,ang=direction+u*4.8f;float arch=Mathf.Pow(Mathf.Max(0,Mathf.Sin(u*Mathf.PI)),0.4f),band=(precession?0.64f:0.48f+(h%3)*0.1f)*arch;float rippled=baseLat+Mathf.Sin(ang*2+h*1.7f+t*0.6f)*0.1f+Mathf.Sin(ang*5-t*2+h)*0.025f;
                    // band is divided by S, so sheet width stays roughly constant as the radius
                    // changes. edge zeroes alpha on the outer rows, and pulse ranges from 0.8 to
                    // 1.
                    for(int k=0;k<Rows;k++){float a=k/6f,v=(a*2-1)*band/S,above=rippled+v,r=S*scale*(1+Mathf.Sin(ang*4+a*2+t*3+h)*0.018f);int n=(h*(Segments+1)+i)*Rows+k;vertices[n]=new Vector3(Mathf.Cos(ang)*r*Mathf.Cos(above),-0.72f+S*0.83f*Mathf.Sin(above),Mathf.Sin(ang)*r*Mathf.Cos(above))*growth;float edge=Mathf.Pow(Mathf.Max(0,Mathf.Sin(a*Mathf.PI)),0.65f),pulse=0.8f+0.2f*Mathf.Sin(ang*3+h)*Mathf.Sin(ang*3+h);colors[n]=new Color(0.85f,0.96f,1,fade*arch*edge*pulse*(precession?0.62f:0.8f));}}
            }mesh.vertices=vertices;mesh.colors=colors;
        }
        public static void Intercept(Vector3 p){BurstFx.Emit(p,p,1.7f,0);}
        void OnDestroy(){foreach(Mesh m in ownedMeshes)if(m)Destroy(m);if(flow)Destroy(flow);if(sheets)Destroy(sheets);if(groundMat){Destroy(groundMat.mainTexture);Destroy(groundMat);}if(converted)Destroy(converted);}
    }
}
