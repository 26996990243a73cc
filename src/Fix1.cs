/*
 * Bakes a set of procedural textures, builds sphere, open-band and quad meshes, and wraps them in
 * blend or additive materials made by the StormFx helpers; all of it is exposed as public static
 * fields. Prepare is the single entry point. It reads StormFx.ringMat's main texture as the noise
 * source for the cloud texture and for the silhouette erosion, so that material should exist
 * before it runs. Every texture and mesh passes through Keep as it is created, and Prepare ends by
 * pinning every material listed in All, including Wind02Res's, after calling Wind02Res.Prepare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace YoungNeji
{
    /// <summary>
    /// Rendering-side assets for the storm effects:
    ///   1. squashed cloud SHELLS on sphere meshes;
    ///   2. flat smear sheets that carry brightness;
    ///   3. torn streamers whose alpha thins toward their tips;
    ///   4. trigram linework taken from the shipped symbol texture;
    ///   5. soft puffs and dust;
    ///   6. star bursts and crisp lines.
    /// </summary>
    public static class Fix1
    {
        // ---------------- textures ----------------
        public static Texture2D cloudTex, smearTex, puffTex, starTex, lineTex;
        /// <summary>
        /// Marks the object with DontDestroyOnLoad so scene loads do not destroy what the static
        /// fields hold; NewTex, the mesh builders and Prepare all route their results through here.
        /// </summary>
        static void Keep(UnityEngine.Object o){ UnityEngine.Object.DontDestroyOnLoad(o); }

        static Texture2D NewTex(int w,int h,Color[] px,TextureWrapMode wrap,string name,int aniso=4)
        {
            // The third argument requests a mip chain, and px.Length must equal w*h or SetPixels
            // throws.
            var t=new Texture2D(w,h,TextureFormat.RGBA32,true);
            // Apply(true) rebuilds the mip levels from level 0 and uploads them, which the
            // trilinear filter needs because it blends between mip levels.
            t.SetPixels(px);t.Apply(true);t.wrapMode=wrap;t.filterMode=FilterMode.Trilinear;t.anisoLevel=aniso;
            t.name=name;Keep(t);return t;
        }

        /// <summary>A quad-grid sphere with vertex normals, white vertex colours and fixed bounds.
        /// Longitude -> u, latitude -> v.</summary>
        /// <param name="uT">longitude repeats</param><param name="vT">latitude repeats</param>
        public static Mesh UVSphere(int lon,int lat,float uT,float vT,string name)
        {
            var v=new List<Vector3>();var uv=new List<Vector2>();var tr=new List<int>();
            // Both loops are inclusive, giving (lon+1)*(lat+1) vertices; the duplicated seam
            // column lets u reach uT instead of wrapping back to 0.
            for(int j=0;j<=lat;j++)
                for(int i=0;i<=lon;i++)
                {
                    // th is the polar angle from +Y (0 to PI) and phi the azimuth; with lon=40,
                    // i=10 gives phi=PI/2, a point on +Z.
                    float th=Mathf.PI*j/lat,phi=2f*Mathf.PI*i/lon;
                    v.Add(new Vector3(Mathf.Sin(th)*Mathf.Cos(phi),Mathf.Cos(th),Mathf.Sin(th)*Mathf.Sin(phi)));
                    // u and v are scaled by the repeat counts, so uT=3 runs u from 0 to 3 and a
                    // Repeat-wrapped texture tiles three times around.
                    uv.Add(new Vector2((float)i/lon*uT,(float)j/lat*vT));
                }
            // Each latitude ring holds lon+1 vertices because of the seam duplicate.
            int row=lon+1;
            for(int j=0;j<lat;j++)
                for(int i=0;i<lon;i++)
                {
                    // a and b lie on ring j, and c and d directly below them on ring j+1, so each
                    // grid cell becomes two triangles.
                    int a=j*row+i,b=a+1,c=a+row,d=c+1;
                    tr.Add(a);tr.Add(b);tr.Add(c);tr.Add(b);tr.Add(d);tr.Add(c);
                }
            // On a unit sphere the outward normal equals the position, so the vertex array doubles
            // as the normals; the 2.2 bounds cube encloses the radius-1 sphere with some margin.
            var m=new Mesh{name=name,vertices=v.ToArray(),uv=uv.ToArray(),triangles=tr.ToArray(),
                normals=v.ToArray(),
                colors=Enumerable.Repeat(Color.white,v.Count).ToArray(),
                bounds=new Bounds(Vector3.zero,Vector3.one*2.2f)};
            Keep(m);return m;
        }

        /// <summary>An OPEN band: longitude spans spanDeg, latitude is clipped to +-halfLat so the
        /// ends are ragged edges rather than poles. u runs ALONG the arc, v across the band.</summary>
        static Mesh Sheet(float spanDeg,float halfLat)
        {
            var v=new List<Vector3>();var uv=new List<Vector2>();var tr=new List<int>();
            // There are 28 segments along the arc and 6 across the band.
            const int L=28,K=6;
            for(int k=0;k<=K;k++)
            {
                // halfLat is used directly in Sin and Cos, so it is in radians, while spanDeg is
                // converted at the next step; Sheet(150,0.3f) spans 150 degrees with a band of
                // about ±17 degrees.
                float lat=Mathf.Lerp(-halfLat,halfLat,k/(float)K);
                for(int l=0;l<=L;l++)
                {
                    float lon=spanDeg*Mathf.Deg2Rad*l/L;
                    // lat is measured from the equator here, so the height is Sin(lat) rather than
                    // the polar form UVSphere uses.
                    v.Add(new Vector3(Mathf.Cos(lat)*Mathf.Cos(lon),Mathf.Sin(lat),Mathf.Cos(lat)*Mathf.Sin(lon)));
                    uv.Add(new Vector2(l/(float)L,k/(float)K));
                }
            }
            int row=L+1;
            for(int k=0;k<K;k++)
                for(int l=0;l<L;l++)
                {
                    int a=k*row+l,b=a+1,c=a+row,d=c+1;
                    // The winding order is a,c,b, the reverse of UVSphere's a,b,c;
                    // RecalculateNormals below derives the normals from this winding.
                    tr.Add(a);tr.Add(c);tr.Add(b);tr.Add(b);tr.Add(c);tr.Add(d);
                }
            var m=new Mesh{name="Pass01 smear sheet",vertices=v.ToArray(),uv=uv.ToArray(),triangles=tr.ToArray()};
            // The bounds are set after the normals because assigning triangles recomputes bounds,
            // and this fixed box replaces the computed one.
            m.RecalculateNormals();m.bounds=new Bounds(Vector3.zero,Vector3.one*2.2f);
            Keep(m);return m;
        }

        // ---------------- 1. cloud shells ----------------
        public static Mesh[] shellMesh=new Mesh[3];
        public static Mesh streakSphere,smearSheet;

        // ---------------- 2/3/5. noise masses, flat sheets, tear streamers ----------------

        /// <summary>A single-sided unit quad.</summary>
        public static Mesh quad;
        static Mesh Quad()
        {
            var m=new Mesh{name="Pass01 quad"};
            // The corners run bottom-left, bottom-right, top-left, top-right, matching the UVs on
            // the next line.
            m.vertices=new[]{new Vector3(-.5f,-.5f,0),new Vector3(.5f,-.5f,0),new Vector3(-.5f,.5f,0),new Vector3(.5f,.5f,0)};
            m.uv=new[]{new Vector2(0,0),new Vector2(1,0),new Vector2(0,1),new Vector2(1,1)};
            m.triangles=new[]{0,2,1,1,2,3};
            m.colors=Enumerable.Repeat(Color.white,4).ToArray();
            // The normals come from the 0,2,1 / 1,2,3 winding, so the face points one way only.
            m.RecalculateNormals();Keep(m);return m;
        }

        /// <summary>A SOLID, roundish, multi-lobed wash centred on the texture, brighter
        /// toward its top.</summary>
        static Texture2D Puff()
        {
            var px=new Color[128*128];
            // The fixed seed makes the lobe layout identical on every run.
            var rng=new System.Random(11);
            // a handful of overlapping lobes around the centre
            var lobes=new List<Vector3>(); // x, y, radius
            // The central lobe has radius .55 in the [-1,1] texture space.
            lobes.Add(new Vector3(0,0,.55f));
            for(int i=0;i<9;i++)
            {
                // Nine lobes sit at even 2π/9 steps, each jittered by up to .35 of a step, at
                // distance .4 to .47 with radius .26 to .34.
                float a=(i+0.35f*(float)rng.NextDouble())*6.283f/9f;
                float r=0.4f+0.07f*(float)rng.NextDouble();
                lobes.Add(new Vector3(Mathf.Cos(a)*r,Mathf.Sin(a)*r,0.26f+0.08f*(float)rng.NextDouble()));
            }
            for(int j=0;j<128;j++)
                for(int i=0;i<128;i++)
                {
                    var p=new Vector2(i/127f*2-1,j/127f*2-1);
                    float occ=1f;float top=0,cavity=0;
                    foreach(var L in lobes)
                    {
                        // d is the distance in lobe radii, cov is a smoothstep falloff, and occ
                        // multiplies the uncovered fractions; two lobes at .5 coverage each give
                        // occ .25, so puff becomes .75.
                        float d=(p-new Vector2(L.x,L.y)).magnitude/L.z;
                        float cov=Mathf.Clamp01(1-d);cov=cov*cov*(3-2*cov);
                        occ*=1-cov;
                        var l=(p-new Vector2(L.x,L.y))/L.z;
                        // up-screen (+p.y) of each lobe reads brighter, side-screen (+p.x) slightly darker
                        float hue=Mathf.Clamp01(.6f+.45f*l.y-.15f*l.x);
                        // top/cavity later becomes the coverage-weighted average shade of the
                        // lobes covering the pixel.
                        top+=hue*cov;cavity+=cov;
                    }
                    float puff=1-occ;
                    // irregularity: edge noise + a broad tonal wobble
                    float wob=0.8f+0.2f*Mathf.PerlinNoise(p.x*5+11,p.y*5+3);
                    // After the wobble, coverage below .08 becomes transparent and coverage at .70
                    // or above becomes fully opaque.
                    puff=Mathf.SmoothStep(0,1,Mathf.Clamp01((puff*wob-0.08f)/0.62f));
                    // Outside every lobe cavity is 0, so the shade defaults to .6 and avoids a
                    // division by zero.
                    float h=cavity>0?top/cavity:0.6f;
                    h=Mathf.Lerp(0.58f,1,Mathf.Clamp01(h));
                    h*=0.93f+0.07f*Mathf.PerlinNoise(p.x*9,p.y*9);
                    px[j*128+i]=new Color(h,h,h*1.02f,puff);
                }
            return NewTex(128,128,px,TextureWrapMode.Clamp,"Pass01 soft billow",4);
        }

        /// <summary>A star with a bright centre, four full-length cardinal rays, four
        /// shorter diagonal rays and a soft halo, on a transparent background.</summary>
        static Texture2D Star()
        {
            var px=new Color[128*128];
            for(int j=0;j<128;j++)
                for(int i=0;i<128;i++)
                {
                    // The pixel is mapped to [-1,1], and r is its distance from the centre.
                    float x=i/127f*2-1,y=j/127f*2-1;float r=Mathf.Sqrt(x*x+y*y);
                    // This is a Gaussian core; at r≈0.11 it has fallen to about .37.
                    float core=Mathf.Exp(-r*r/0.012f);
                    // cardinal rays: full length, flaring toward the centre
                    float horiz=Mathf.Exp(-Mathf.Abs(y)*38)*Mathf.Pow(Mathf.Clamp01(1-Mathf.Abs(x)),2.2f);
                    float vert =Mathf.Exp(-Mathf.Abs(x)*38)*Mathf.Pow(Mathf.Clamp01(1-Mathf.Abs(y)),2.2f);
                    float cross=horiz+vert;
                    // diagonal rays: shorter, half as bright
                    float d1=(x+y)*0.7071f,d2=(x-y)*0.7071f;
                    float diag=0.5f*(Mathf.Exp(-Mathf.Abs(d2)*45)*Mathf.Pow(Mathf.Clamp01(1-Mathf.Abs(d1)*1.5f),2)
                                    +Mathf.Exp(-Mathf.Abs(d1)*45)*Mathf.Pow(Mathf.Clamp01(1-Mathf.Abs(d2)*1.5f),2));
                    float halo=0.45f*Mathf.Pow(Mathf.Clamp01(1-r),3);
                    float a=Mathf.Clamp01(core+cross+diag+halo);
                    // The colour is white and only the alpha carries the shape.
                    px[j*128+i]=new Color(1,1,1,a);
                }
            return NewTex(128,128,px,TextureWrapMode.Clamp,"Pass01 chakra star",4);
        }

        // The trigram linework, lifted out of the shipped symbol texture as a white
        // alpha mask.
        public static Material glyphMat,glyphGlowMat;
        static Texture2D Glyphs()
        {
            try
            {
                // GetPixels throws on a texture that is not CPU-readable, and that case lands in
                // the catch below.
                var src=StormFx.Tex("Storm/d05_10hkj01_0");
                var px=src.GetPixels();
                int W=src.width,H=src.height;
                var o=new Color[px.Length];
                for(int i=0;i<px.Length;i++)
                {
                    // Brightness is the max channel times alpha; the smoothstep maps 0.2 to
                    // transparent and 0.5 or more to opaque, and Mathf.SmoothStep clamps
                    // out-of-range inputs.
                    var c=px[i];float l=Mathf.Max(c.r,c.g,c.b)*c.a;
                    o[i]=new Color(1,1,1,Mathf.SmoothStep(0,1,(l-0.2f)/0.3f));
                }
                // aniso 16 vs. the default 4: at grazing sight the strokes still cover pixels.
                return NewTex(W,H,o,TextureWrapMode.Clamp,"Pass01 trigram linework",16);
            }
            catch(Exception e){Plugin.instance.Log.LogWarning("NEJI_FIX1 glyphs "+e.Message);return Texture2D.whiteTexture;}
        }

        /// <summary>Turns on the material's cloud cutoff, driven by the same noise texture
        /// in both cloud slots at different scales and scroll speeds.</summary>
        static void Erode(Material m,Texture noise,Vector2 s1,Vector2 s2,Vector4 scroll)
        {
            // The implicit Unity bool check skips null or destroyed materials and textures without
            // error.
            if(!m||!noise)return;
            m.EnableKeyword("USE_CLOUDS");m.SetFloat("_CloudsOn",1);
            m.SetTexture("_Cloud1Tex",noise);m.SetTexture("_Cloud2Tex",noise);
            // Both slots share one texture but use different tilings, so the two cutoff layers do
            // not line up.
            m.SetTextureScale("_Cloud1Tex",s1);m.SetTextureScale("_Cloud2Tex",s2);
            m.SetVector("_CutoffScroll",scroll);
        }

        public static Material shellMat,smearMat,puffDustMat,puffSmokeMat,softDustMat;
        public static Material starMat,starTopMat,lineMat,lineGlowMat;
        /// <summary>
        /// All builds a new array on every access and includes Wind02Res's materials, so those are
        /// only set once Wind02Res.Prepare has run.
        /// </summary>
        public static Material[] All=>new[]{shellMat,smearMat,puffDustMat,softDustMat,puffSmokeMat,starMat,starTopMat,lineMat,lineGlowMat,glyphMat,glyphGlowMat,overlayBlendMat,armMat,airMat,Wind02Res.windMat,Wind02Res.coreMat,Wind02Res.dustMat};

        /// <summary>Logs the property names of the core glow shader.</summary>
        public static void LogShader()
        {
            try
            {
                // Any failure here, such as Feedback.glow not being set, is logged at info level
                // and never rethrown.
                var sh=Feedback.glow.shader;
                var names=new List<string>();
                for(int i=0;i<sh.GetPropertyCount();i++) names.Add(sh.GetPropertyName(i));
                Plugin.instance.Log.LogInfo("NEJI_FIX1 shader="+sh.name+" props="+string.Join(",",names));
            }
            catch(Exception e){Plugin.instance.Log.LogInfo("NEJI_FIX1 shader log "+e.Message);}
        }
        public static void Prepare()
        {
            // When ringMat is missing, Cloud receives null; its GetPixels call then throws inside
            // the try and the Perlin fallback is used.
            var donorCloudTex=StormFx.ringMat?StormFx.ringMat.mainTexture as Texture2D:null;
            cloudTex=Cloud(donorCloudTex);smearTex=Smear();puffTex=Puff();
            starTex=Star();lineTex=Line();
            // The three shells use different tilings (2×1.5, 3×2, 2×2.5) so their cloud patterns
            // differ.
            float[] lon={2f,3f,2f},lat={1.5f,2f,2.5f};
            for(int i=0;i<3;i++) shellMesh[i]=UVSphere(40,22,lon[i],lat[i],"Pass01 chakra shell "+i);
            streakSphere=UVSphere(40,22,1f,1.15f,"Pass01 fat streak sphere");
            smearSheet=Sheet(150,0.3f);quad=Quad();
            shellMat   =StormFx.Blend(cloudTex,3000);
            // In Unity's CullMode enum, 2 is Back, so the shell draws front faces only.
            shellMat.SetInt("_Cull",2);
            smearMat   =StormFx.Additive(smearTex,3003);
            // Dust (queue 2999) and smoke (queue 3000) share the puff texture; the lower queue
            // draws first.
            puffDustMat=StormFx.Blend(puffTex,2999);
            puffSmokeMat=StormFx.Blend(puffTex,3000);
            softDustMat=StormFx.Blend(Dust(),2999);
            // the silhouette pass: the ring texture erodes the outlines of the crescent, small and fan materials.
            var ring=StormFx.ringMat?StormFx.ringMat.mainTexture:null;
            // Each material gets its own tilings and scroll vector, so the eroded outlines do not
            // move in step.
            Erode(StormFx.crescentMat,ring,new Vector2(2,1),new Vector2(3.3f,.7f),new Vector4(2.5f,.15f,-1.8f,.35f));
            Erode(StormFx.smallMat,ring,new Vector2(2,1),new Vector2(3,.8f),new Vector4(-2.2f,.2f,1.6f,-.3f));
            Erode(StormFx.fanMat,ring,new Vector2(1.5f,1),new Vector2(2.5f,.6f),new Vector4(1.8f,.1f,-2.4f,.25f));
            starMat    =StormFx.Additive(starTex,3005);
            // the top star draws OVER the symbol geometry (ZTest Always).
            starTopMat =StormFx.Additive(starTex,3006);starTopMat.SetInt("_ZTest",(int)CompareFunction.Always);
            lineMat    =StormFx.Blend(lineTex,2990);
            lineGlowMat=StormFx.Additive(lineTex,2991);
            var linen=Glyphs();
            glyphMat   =StormFx.Blend(linen,2990);
            glyphGlowMat=StormFx.Additive(linen,2991);

            // The overlay material uses the built-in white texture, so it carries no pattern of
            // its own.
            overlayBlendMat = StormFx.Blend(Texture2D.whiteTexture, 2999);
            armMat = StormFx.Additive(StormFx.Tex("Storm/d05_10gst05_0"), 3004);
            airMat = StormFx.Additive(StormFx.Tex("Storm/d05_10air01_0"), 3004);
            // This must run before the loop below, because All reads Wind02Res's materials.
            Wind02Res.Prepare();
            foreach(var m in All) Keep(m);
        }

        /// <summary>Bilinear, wrapping lookup of a texel's max channel times its alpha.</summary>
        static float Sample(Color[] px,int w,int h,float u,float v)
        {
            float Lum(Color k){return Mathf.Max(k.r,Mathf.Max(k.g,k.b))*k.a;}
            // Wrapping u and v into [0,1) makes the lookup tile.
            u-=Mathf.Floor(u);v-=Mathf.Floor(v);
            float x=u*w,y=v*h;
            // The modulo catches float rounding that would make x equal w, and x1/y1 wrap to the
            // opposite edge; with w=256 and u=.999, x=255.7, x0=255, x1=0 and fx=.7.
            int x0=(int)x%w,y0=(int)y%h,x1=(x0+1)%w,y1=(y0+1)%h;
            float fx=x-Mathf.Floor(x),fy=y-Mathf.Floor(y);
            return Mathf.Lerp(Mathf.Lerp(Lum(px[y0*w+x0]),Lum(px[y0*w+x1]),fx),
                              Mathf.Lerp(Lum(px[y1*w+x0]),Lum(px[y1*w+x1]),fx),fy);
        }

        /// <summary>Two normalized noise fields: one drives the indigo/blue/cyan colour,
        /// the other the alpha.</summary>
        static Texture2D Cloud(Texture2D src)
        {
            // fallback if the source is somehow unreadable: PerlinNoise fbm
            Color[] s=null;int sw=1,sh=1;
            // A null or unreadable source leaves s null, and the swallowed exception switches N to
            // Perlin noise.
            try{s=src.GetPixels();sw=src.width;sh=src.height;}catch{}
            // The offset q shifts the sample position so the octaves and the two fields
            // decorrelate.
            float N(float u,float v,float q){return s!=null?Sample(s,sw,sh,u+q,v+q*0.7f):Mathf.PerlinNoise(u*4+q*9,v*4+q*5);}
            var fa=new float[65536];var fb=new float[65536];
            for(int j=0;j<256;j++)
                for(int i=0;i<256;i++)
                {
                    float u=i/256f,v=j/256f;
                    fa[j*256+i]=0.6f*N(u,v,0)+0.4f*N(u*2,v*2,0.37f);
                    fb[j*256+i]=0.6f*N(u,v,.5f)+0.4f*N(u*3,v*3,.81f);
                }
            // Each field is stretched to span 0..1; the 1e-4 floor keeps a flat field from
            // dividing by zero and turns it into all zeros.
            Action<float[]> norm=r=>{float lo=r.Min(),hi=r.Max();for(int k=0;k<r.Length;k++)r[k]=(r[k]-lo)/Mathf.Max(1e-4f,hi-lo);};
            norm(fa);norm(fb);
            var px=new Color[65536];
            var indigo=new Color(0.020f,0.100f,0.38f);
            var blue  =new Color(0.040f,0.500f,0.95f);
            var cyan  =new Color(0.420f,0.880f,1.00f);
            for(int k=0;k<px.Length;k++)
            {
                // low values -> indigo, middle -> blue, the highest -> cyan
                var c=Color.Lerp(indigo,blue,Mathf.SmoothStep(.28f,.66f,fb[k]));
                // fb below .28 stays indigo and reaches full blue by .66; cyan only blends in
                // above .84 and is complete at .99.
                c=Color.Lerp(c,cyan,Mathf.SmoothStep(.84f,.99f,fb[k]));
                // Alpha comes from the other field: transparent at fa=.18 and opaque at .60.
                c.a=Mathf.SmoothStep(0,1,(fa[k]-.18f)/.42f);
                px[k]=c;
            }
            // Repeat wrap lets the shell spheres' UV scales above 1 tile this texture.
            return NewTex(256,256,px,TextureWrapMode.Repeat,"Pass01 chakra cloud",4);
        }

        /// <summary>One tear streamer: a tail envelope along its length, a ragged side profile,
        /// longitudinal tatter and a bright core toward the head.</summary>
        static Texture2D Smear()
        {
            var px=new Color[256*64];
            for(int j=0;j<64;j++)
                for(int i=0;i<256;i++)
                {
                    // Dividing by 255 and 63 makes the last column and row land exactly on 1.
                    float u=i/255f,v=j/63f;                 // u along, v across
                    // 1) the pointed tail / blunt trailing end
                    float tail=Mathf.Pow(u,1.5f)*(1-Mathf.SmoothStep(.92f,1,u));
                    // 2) side profile: centre held, half-width wanders along u, shoulders ragged
                    //    (two noise FREQUENCIES so it is never the same bend in the same place)
                    float c=Mathf.Abs(v-.5f)*2;             // 0 center .. 1 edge
                    float wob=.18f*(Mathf.PerlinNoise(u*9+1.3f,v*2)-.5f)+.12f*(Mathf.PerlinNoise(u*23,v*5+7)-.5f);
                    // Half-width is held to about c=.45 and fades out by .9, with both edges
                    // shifted by wob; for example, wob=.05 moves the fade to .50–.95.
                    float side=1-Mathf.SmoothStep(.45f+wob,.9f+wob,c);
                    // 3) LONGITUDINAL tatter — the structure a plain fade never has
                    float tatter=Mathf.SmoothStep(.32f,.7f,Mathf.PerlinNoise(u*2.2f+4,v*19))
                                *(.55f+.45f*Mathf.PerlinNoise(u*5,v*41+3));
                    // 4) a pale core along the centre line, growing in toward the head
                    float spar=(1-Mathf.SmoothStep(0,.14f,c))*Mathf.SmoothStep(.6f,.95f,u);
                    // The core lerps the colour from pale blue to white.
                    var col=Color.Lerp(new Color(.30f,.74f,1f),Color.white,spar);
                    // tail and side gate everything, the tatter is further gated by one more noise
                    // and boosted 1.3×, and the core adds up to .6 alpha on its own.
                    float a=Mathf.Clamp01(tail*side*(tatter*Mathf.SmoothStep(.25f,.55f,Mathf.PerlinNoise(u*7+9,v*3.5f))*1.3f+spar*.6f));
                    px[j*256+i]=new Color(col.r,col.g,col.b,a);
                }
            return NewTex(256,64,px,TextureWrapMode.Clamp,"Pass01 torn chakra smear",4);
        }

        /// <summary>A soft Gaussian blob with a faint low-frequency tonal wobble, lighter
        /// toward its top.</summary>
        static Texture2D Dust()
        {
            var px=new Color[64*64];
            for(int j=0;j<64;j++)
                for(int i=0;i<64;i++)
                {
                    var p=new Vector2(i/63f*2-1,j/63f*2-1);
                    // This is a Gaussian with exp(-r²/.2); at |p|=.45 it is about .36, and noise
                    // scales it between .85 and 1.
                    float fall=Mathf.Exp(-p.sqrMagnitude/.2f)*(.85f+.15f*Mathf.PerlinNoise(p.x*3+5,p.y*3+2));
                    fall=Mathf.Clamp01((fall-.03f)/.97f); // any sub-0.03 sliver is a visible hard ovoid edge; zero it
                    // The shade runs from .7 at the bottom to 1 wherever p.y reaches .9, plus a
                    // faint noise term.
                    float t=Mathf.Lerp(.7f,1,Mathf.Clamp01(.55f+.5f*p.y))*(.92f+.08f*Mathf.PerlinNoise(p.x*6,p.y*6));
                    px[j*64+i]=new Color(t,t,t,fall);
                }
            return NewTex(64,64,px,TextureWrapMode.Clamp,"Pass01 soft dust",4);
        }

        // ---------------- 6. crossing codes + stars ----------------

        static Texture2D Line()
        {
            // 4 px wide so anisotropic filtering keeps the alpha mask
            var px=new Color[4*32];
            for(int j=0;j<32;j++)
            {
                // c is 0 on the centre row and 1 on the edge rows.
                float c=Mathf.Abs(j/31f-.5f)*2;
                // The line is solid for c<.45, then fades linearly to zero at the edge and is
                // squared; c=.725 gives .5 before squaring and .25 after.
                float sol=c<.45f?1:Mathf.Clamp01(1-(c-.45f)/.55f);
                sol=sol*sol;
                // All four columns in a row are identical, so the profile only varies across j.
                for(int i=0;i<4;i++) px[j*4+i]=new Color(1,1,1,sol);
            }
            return NewTex(4,32,px,TextureWrapMode.Repeat,"Pass01 crisp line",4);
        }

        /// <summary>
        /// These three are assigned in Prepare and are listed in All, so they are pinned with the
        /// rest.
        /// </summary>
        public static Material overlayBlendMat,armMat,airMat;
    }
}
