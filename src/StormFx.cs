/*
 * Builds and holds every shared mesh, texture and material for the spinning attack's effects, and
 * offers small helpers to place them. Prepare runs once: it loads the JSON mesh exports through
 * Load, normalises them with Unit or Sphere, and wraps textures in additive or blended copies of
 * Feedback.glow, keeping each queued in a fixed draw order. Warm and WarmBody call Prepare and
 * then briefly spawn each material and effect out of sight. All later effect code reads the static
 * fields directly, so Prepare must have run before any of them is used. Part, Particles, Tint and
 * View are the helpers that effect objects use to build and colour themselves each frame.
 */
using System.IO;
using RoR2;
using UnityEngine;

namespace YoungNeji
{
    /// <summary>
    /// Particle/material vocabulary for the Eight Trigrams turn, built from stock RoR2
    /// materials plus the chakra-turn source set (`Assets/RotationSource`).
    /// </summary>
    public static class StormFx
    {
        // ---------------------------------------------------------------- setup

        public static bool ready;

        // meshes from the converted exports
        public static Mesh sphere, crescent, crescentSmall, fan, disc, burst, debris, log;

        /// <summary>
        /// All these materials are filled only by Prepare; they stay null until it runs, or after
        /// it fails before reaching them.
        /// </summary>
        public static Material sphereBodyMat, sphereMat, crescentMat, smallMat, fanMat;
        public static Material coreMat;          // the small inner strike core (1efb_ktn03)
        public static Material burstMat;          // jet burst (1efb_ktn04)
        public static Material dustMat;           // dust shell (1efc_smk01)
        public static Material chipMat;           // stone fragments (1efb_ktn09)
        public static Material gougeMat;          // the dark scour it leaves behind
        public static Material smokeMat, smoke2Mat;
        public static Material hitMat;            // the palm's soft energy mark
        public static Material ringMat;
        public static Material overlayMat;
        public static Material trailMat;
        public static Material ghostMat;
        public static Material logMat, logEndMat;

        public static Texture2D gougeTex;         // procedural

        /// <summary>
        /// The source material is copied from Feedback.glow, and a null texture falls back to
        /// white. The vertex colour and alpha switches are set both as floats and as keywords, so
        /// mesh vertex colours and particle colours scale the glow. Unity draws lower render queues
        /// first, so the queue argument decides which effects layer over which.
        /// </summary>
        public static Material Additive(Texture t, int queue = 3002)
        {
            Material m = new Material(Feedback.glow)
            {
                mainTexture = t ? t : Texture2D.whiteTexture
            };
            m.SetColor("_TintColor", Color.white);
            m.renderQueue = queue;
            m.SetFloat("_VertexColorOn", 1f);
            m.SetFloat("_VertexAlphaOn", 1f);
            m.EnableKeyword("VERTEXCOLOR");
            m.EnableKeyword("VERTEXALPHA");
            return m;
        }
        /// <summary>Soft source-over — the dust and the gouges, which darken rather than bloom.</summary>
        public static Material Blend(Texture t, int queue = 3000)
        {
            // Only the destination blend factor is changed; everything else, including the source
            // factor, stays as Additive copied it from the glow material.
            Material m = Additive(t, queue);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            return m;
        }

        /// <summary>Loads a converted JSON mesh export.</summary>
        public static Mesh Load(string rel)
        {
            // The file path is Visual.Assets joined with rel and ".json", so rel is given without
            // an extension, for example "RotationSource/1efb_ktn04".
            using (FileStream s = File.OpenRead(Path.Combine(Visual.Assets, rel + ".json")))
            {
                // Each vertex and uv entry is read as a float array: indices 0 to 2 for positions,
                // 0 to 1 for uvs and 0 to 3 for colours.
                var data = (RotationSourceData)new System.Runtime.Serialization.Json.DataContractJsonSerializer(
                    typeof(RotationSourceData)).ReadObject(s);
                var m = new Mesh();
                m.vertices = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(data.vertices,
                    v => new Vector3(v[0], v[1], v[2])));
                m.uv = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(data.uv,
                    v => new Vector2(v[0], v[1])));
                m.triangles = data.triangles;
                // Colours are used only when there is exactly one per vertex; otherwise the mesh
                // is left with no vertex colours at all.
                if (data.colors != null && data.colors.Length == data.vertices.Length)
                    m.colors = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(data.colors,
                        v => new Color(v[0], v[1], v[2], v[3])));
                // Normals are rebuilt from the triangles, so any normals in the export are never
                // read.
                m.RecalculateNormals();
                m.RecalculateBounds();
                m.name = "Storm " + rel;
                Object.DontDestroyOnLoad(m);
                return m;
            }
        }
        /// <summary>
        /// Scales a mesh so its outermost reach is one unit. Horizontal meshes are measured
        /// in the XZ plane about the origin; the others about their bounding centre.
        /// </summary>
        static Mesh Unit(Mesh m, bool horizontal)
        {
            var v = m.vertices;
            // For horizontal meshes the centre stays at the origin, so a ring or fan keeps its
            // pivot where the export put it; other meshes are first moved so their bounding centre
            // is at the origin.
            Vector3 c = horizontal ? Vector3.zero : m.bounds.center;
            float r = 0f;
            foreach (var p in v) r = Mathf.Max(r, horizontal
                ? new Vector2(p.x, p.z).magnitude : (p - c).magnitude);
            // A mesh whose largest reach is almost zero is returned untouched, which avoids
            // dividing by zero.
            if (r < 0.0001f) return m;
            // The y component is divided by the same r even in horizontal mode. Example: a
            // horizontal vertex (3, 2, 4) gives r = 5, so it becomes (0.6, 0.4, 0.8). The mesh is
            // changed in place and the same instance is returned.
            for (int i = 0; i < v.Length; i++) v[i] = (v[i] - c) / r;
            m.vertices = v;
            m.RecalculateBounds();
            return m;
        }

        public static Texture2D Tex(string rel)
        {
            Texture2D t = Icons.Texture(rel);
            // Repeat wrapping is the default here; callers that need edges clamped, such as the
            // dust and smoke textures, switch the wrap mode after this call.
            t.wrapMode = TextureWrapMode.Repeat;
            t.name = "Storm " + rel;
            Object.DontDestroyOnLoad(t);
            return t;
        }

        /// <summary>
        /// A full sphere built from the dome export: the upper half is normalised and
        /// mirrored below, with reversed winding for the lower half.
        /// </summary>
        static Mesh Sphere(Mesh dome)
        {
            var v = dome.vertices;
            var uv = dome.uv;
            var tri = dome.triangles;

            // r is the widest horizontal radius and top is the highest y. Both divide every vertex
            // below, so the dome ends up one unit wide and one unit tall.
            float r = 0f, top = 0f;
            foreach (var p in v)
            {
                r = Mathf.Max(r, new Vector2(p.x, p.z).magnitude);
                top = Mathf.Max(top, p.y);
            }

            var verts = new Vector3[v.Length * 2];
            var outs = new Vector2[v.Length * 2];
            var tris = new int[tri.Length * 2];

            for (int i = 0; i < v.Length; i++)
            {
                // Any vertex below y = 0 is flattened onto the equator, so the two mirrored halves
                // meet without overlapping.
                var p = new Vector3(v[i].x / r, Mathf.Max(0f, v[i].y) / top, v[i].z / r);
                verts[i] = p;
                verts[i + v.Length] = new Vector3(p.x, -p.y, p.z);
                // the lower half samples the texture half a row further on
                outs[i] = uv[i];
                // Mirrored vertices sit at index i + v.Length, so every upper vertex i has its
                // copy at a fixed offset.
                outs[i + v.Length] = new Vector2(uv[i].x, uv[i].y + 0.5f);
            }
            for (int i = 0; i < tri.Length; i += 3)
            {
                tris[i] = tri[i];
                tris[i + 1] = tri[i + 1];
                tris[i + 2] = tri[i + 2];
                // The second and third indices are swapped for the mirrored triangles. Mirroring
                // flips the facing, and this swap turns the lower half's faces back outward.
                tris[tri.Length + i] = tri[i] + v.Length;
                tris[tri.Length + i + 1] = tri[i + 2] + v.Length;
                tris[tri.Length + i + 2] = tri[i + 1] + v.Length;
            }

            var m = new Mesh
            {
                name = "Pass01 ktn02 closed sphere",
                vertices = verts,
                uv = outs,
                triangles = tris,
                colors = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Repeat(Color.white, verts.Length))
            };
            m.RecalculateNormals();
            // The bounds are fixed as a cube 2.2 units wide around the origin, which holds the
            // unit sphere with a margin.
            m.bounds = new Bounds(Vector3.zero, Vector3.one * 2.2f);
            Object.DontDestroyOnLoad(m);
            return m;
        }

        /// <summary>
        /// The dark scour mark — a procedural soft elongated stain.
        /// </summary>
        static Texture2D Gouge()
        {
            var t = new Texture2D(128, 32, TextureFormat.RGBA32, true);
            var px = new Color[128 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 128; x++)
                {
                    // u runs from 0 up to 127/128, while v reaches exactly 1 on the last row
                    // because it is divided by 31.
                    float u = x / 128f, v = y / 31f;
                    float n = Mathf.PerlinNoise(u * 24f, v * 2.5f) * 0.7f
                        + Mathf.PerlinNoise(u * 61f, 3.3f) * 0.3f;
                    // Each edge fades out over a band: the v = 0 edge over 35% of the height, the
                    // v = 1 edge over 30%. For example, at v = 0.1 the first factor is SmoothStep
                    // of 0.286, which is about 0.198, while the second factor is already 1.
                    float soft = Mathf.SmoothStep(0f, 1f, v / 0.35f)
                        * Mathf.SmoothStep(0f, 1f, (1f - v) / 0.3f);
                    // The noise keeps alpha between 35% and 100% of the edge fade, which gives the
                    // stain its streaky look; the colour itself is a fixed dark brown.
                    float a = soft * Mathf.Lerp(0.35f, 1f, n);
                    px[y * 128 + x] = new Color(0.16f, 0.13f, 0.1f, a);
                }
            t.SetPixels(px);
            t.Apply();
            t.wrapMode = TextureWrapMode.Repeat;
            t.name = "Pass01 scour";
            Object.DontDestroyOnLoad(t);
            return t;
        }

        /// <summary>
        /// One soft round dot.
        /// </summary>
        static Texture2D Dot()
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // d is the distance from the pixel grid's centre, scaled so 1 is the edge of
                    // the inscribed circle; the corners go past 1 and become fully transparent.
                    float d = new Vector2(x - 31.5f, y - 31.5f).magnitude / 31.5f;
                    float a = Mathf.Clamp01(1f - d);
                    // The falloff is steeper than linear. At the centre a is 1; halfway out a is
                    // 0.5, which becomes 0.25 × 0.8 = 0.2.
                    a = a * a * (0.6f + 0.4f * a);
                    px[y * 64 + x] = new Color(1f, 1f, 1f, a);
                }
            t.SetPixels(px);
            t.Apply();
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = "Pass01 soft dot";
            Object.DontDestroyOnLoad(t);
            return t;
        }

        /// <summary>
        /// Replaces the field material's texture with a neutral grey copy (the brightest
        /// channel of each pixel), with alpha reduced in the lower-right region.
        /// </summary>
        static void FieldTexture()
        {
            // The field material belongs to Feedback; if it or its texture is missing, nothing is
            // changed.
            var t = Feedback.field ? Feedback.field.mainTexture as Texture2D : null;
            if (!t) return;
            try
            {
                // GetPixels throws on a texture that is not CPU-readable. The catch below then
                // logs a warning, and the material keeps its original texture.
                var px = t.GetPixels();
                int w = t.width, h = t.height;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        var c = px[y * w + x];
                        // The brightest channel becomes the grey level, so a pure red pixel (1, 0,
                        // 0) becomes white (1, 1, 1) rather than a darker average.
                        float d1 = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                        float u = (float)x / w, v = (float)y / h;
                        // GetPixels rows start at the bottom, so this region is the right-hand 45%
                        // of columns within the lowest 45% of rows; alpha there is cut to 30%.
                        bool inSilk = u > 0.55f && v < 0.45f;
                        px[y * w + x] = new Color(d1, d1, d1, c.a * (inSilk ? 0.3f : 1f));
                    }
                var clipped = new Texture2D(w, h, TextureFormat.RGBA32, true);
                clipped.SetPixels(px);
                clipped.Apply();
                clipped.wrapMode = t.wrapMode;
                clipped.name = "Pass01 neutral trigram field";
                Object.DontDestroyOnLoad(clipped);
                // A new texture is assigned instead of writing back into the old one, so the
                // source texture asset is never changed.
                Feedback.field.mainTexture = clipped;
            }
            catch (System.Exception e)
            {
                Plugin.instance.Log.LogWarning("NEJI_PASS01 field texture " + e.Message);
            }
        }

        public static void Prepare()
        {
            if (ready) return;
            ready = true;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The dome export becomes a closed sphere. The ring-like meshes are scaled about
                // the origin, while the disc and burst are scaled about their bounds.
                sphere = Sphere(Load("RotationSource/1efb_ktn02"));
                crescent = Unit(Load("RotationSource/1efb_ktn04"), true);
                crescentSmall = Unit(Load("RotationSource/1efb_ktn03"), true);
                fan = Unit(Load("RotationSource/1efb_ktn05"), true);
                disc = Unit(Load("RotationSource/1efb_ktn06"), false);
                burst = Unit(Load("RotationSource/1efb_ktn08"), false);
                debris = Load("RotationSource/1efb_ktn10");
                log = Load("Storm/1efc_log01");

                // One texture is shared by the glowing shell (queue 3001) and the blended body
                // beneath it (queue 3000).
                var ball = Tex("RotationSource/1efb_ktn02_0");
                sphereMat = Additive(ball, 3001);
                sphereBodyMat = Blend(ball, 3000);
                crescentMat = Additive(Tex("RotationSource/1efb_ktn05_0"), 3003);
                smallMat = Additive(Tex("RotationSource/1efb_ktn06_0"), 3003);
                fanMat = Additive(Tex("RotationSource/1efb_ktn08_0"), 3003);
                // the small inner strike (ktn03) and the jet (ktn04)
                coreMat = Additive(Tex("RotationSource/1efb_ktn03_0"), 3004);
                burstMat = Additive(Tex("RotationSource/1efb_ktn04_0"), 3004);

                // dust is shared by dustMat and smokeMat, so its clamp wrap mode applies to both.
                var dust = Tex("Storm/1efc_smk01_0");
                dust.wrapMode = TextureWrapMode.Clamp;
                dustMat = Blend(dust, 2999);
                chipMat = Blend(Tex("RotationSource/1efb_ktn09_0"), 2999);
                gougeTex = Gouge();
                // The queues run from 2998 for the scour, then 2999 for dust, chips and overlay,
                // 3000 for body and smoke, then the glow layers up to 3005. Stains therefore draw
                // under dust, and dust under the glows.
                gougeMat = Blend(gougeTex, 2998);
                smokeMat = Blend(dust, 3000);
                var smoke2 = Tex("Storm/1efc_smk02_0");
                smoke2.wrapMode = TextureWrapMode.Clamp;
                smoke2Mat = Blend(smoke2, 3000);

                hitMat = Additive(Dot(), 3005);
                FieldTexture();
                ringMat = Additive(Tex("Storm/1efc_ring02_0"), 3004);
                overlayMat = Additive(Texture2D.whiteTexture, 2999);
                // The overlay, trail and ghost materials use plain white, so their colour comes
                // entirely from vertex colours and tint.
                trailMat = Additive(Texture2D.whiteTexture, 3005);   // vertex-coloured only
                ghostMat = Additive(Texture2D.whiteTexture, 3004);

                // logMat is the one material that does not copy the glow material; it uses a lit
                // standard shader with a wood-brown colour multiplied over its texture.
                logMat = new Material(Shader.Find("Hopoo Games/Deferred/Standard"));
                logMat.mainTexture = Tex("Storm/1efc_log01_0");
                logMat.color = new Color(0.62f, 0.44f, 0.27f);
                Object.DontDestroyOnLoad(logMat);

                // logMat is kept across scenes above, so it is left out of this list.
                foreach (var m in new[] { sphereBodyMat, sphereMat, crescentMat, smallMat, fanMat, coreMat, burstMat, dustMat,
                    chipMat, gougeMat, smokeMat, smoke2Mat, hitMat, ringMat, overlayMat,
                    trailMat, ghostMat })
                    Object.DontDestroyOnLoad(m);

                // Fix1's preparation runs last, only after every material above was built without
                // an exception.
                Fix1.Prepare();
                Fix1.LogShader();
            }
            catch (System.Exception e)
            {
                // Any exception leaves the remaining fields null; the timing line below is logged
                // either way.
                Plugin.instance.Log.LogError("NEJI_PASS01 StormFx.Prepare failed: " + e);
            }
            Plugin.instance.Log.LogInfo("NEJI_PASS01 StormFx ready ms=" + sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Warm-up: draws every material once, invisibly and briefly, so the first real
        /// cast does not stall on building them.
        /// </summary>
        public static void Warm(UnityEngine.Vector3 at)
        {
            Prepare();
            // A null sphere means Prepare failed before building anything, so there is nothing to
            // draw.
            if (!sphere) return;
            var go = new UnityEngine.GameObject("Neji Pass01 warm-up");
            go.transform.position = at + UnityEngine.Vector3.up * 0.5f;
            foreach (var m in System.Linq.Enumerable.Concat(new[] { sphereBodyMat, sphereMat, crescentMat, smallMat, fanMat, coreMat,
                burstMat, dustMat, chipMat, gougeMat, smokeMat, smoke2Mat, hitMat, ringMat,
                overlayMat, ghostMat }, Fix1.All))
            {
                var r = Part(go.transform, "warm", sphere, m).GetComponent<UnityEngine.MeshRenderer>();
                // Each material gets its own tiny sphere with zero tint alpha, so it is drawn but
                // contributes nothing visible.
                r.transform.localScale = UnityEngine.Vector3.one * 0.05f;
                Tint(r, new UnityEngine.Color(1, 1, 1, 0));
            }
            Part(go.transform, "warm log", log, logMat).localScale = UnityEngine.Vector3.one * 0.01f;
            // The whole warm-up object is removed after a quarter second, long enough for the
            // materials to be drawn.
            UnityEngine.Object.Destroy(go, 0.25f);
            // Emitting far below the given point makes the hit effect's particle path run once
            // without it being seen.
            ChakraHit01.Emit(at + UnityEngine.Vector3.down * 800f, UnityEngine.Vector3.up, 1f);
        }

        /// <summary>
        /// Per-body warm-up: prebuilds the body's chakra visuals and briefly spawns the
        /// spin, field, blast and smoke effects out of sight.
        /// </summary>
        public static void WarmBody(CharacterBody b)
        {
            // The chakra visuals are prebuilt only when the body has a ChakraBody01.
            var chakra = ChakraBody01.For(b);
            if (chakra)
            {
                chakra.Prebuild();
                chakra.forceFrames = 6;
            }

            var spin = new GameObject("Neji Pass01 warm Kaiten");
            // Parented to the body so the spin follows it during its short life.
            spin.transform.SetParent(b.transform, false);
            spin.transform.position = b.corePosition;
            // The warm flag is set right after AddComponent, so it is in place before the
            // component's first update.
            var kaiten = spin.AddComponent<Kaiten01>();
            kaiten.warm = true;
            kaiten.body = b;
            Object.Destroy(spin, 0.15f);

            var field = new GameObject("Neji Pass01 warm field")
            {
                transform = { position = b.footPosition + Vector3.down * 0.5f }
            };
            // The field is created half a unit below the feet with no second argument, marked
            // warm, and destroyed after a quarter second.
            Field02.Create(field.transform, null).warm = true;
            Object.Destroy(field, 0.25f);

            // The blast and smoke are emitted 600 units below the body; the blast's second point
            // is one unit lower.
            Vector3 below = b.corePosition + Vector3.down * 600f;
            Object.Destroy(new GameObject("Neji Pass01 warm blast") { transform = { position = below } }, 0.1f);
            FinalBlast01.Emit(below, b.corePosition + Vector3.down * 601f, 1f);
            Smoke01.Emit(below, 1f);
        }

        // ----------------------------------- camera

        /// <summary>The view a player is actually watching: the first camera rig with a
        /// scene camera and a local viewer, else the main camera.</summary>
        public static Camera View()
        {
            foreach (var rig in CameraRigController.readOnlyInstancesList)
            {
                // Destroyed rigs and rigs without a scene camera are skipped; among the rest, only
                // one with a local viewer is chosen.
                if (!rig || !rig.sceneCam) continue;
                if (rig.localUserViewer == null) continue;
                return rig.sceneCam;
            }
            // This can still return null if no camera is tagged as the main camera.
            return Camera.main;
        }

        /// <summary>
        /// One property block is reused for every Tint call, so no new block is created per call.
        /// </summary>
        static MaterialPropertyBlock block;
        public static void Tint(UnityEngine.Renderer r, Color c)
        {
            if (block == null) block = new MaterialPropertyBlock();
            // Cleared first so nothing set for an earlier renderer carries over; only _TintColor
            // is written, and it replaces any block already on the renderer.
            block.Clear();
            block.SetColor("_TintColor", c);
            r.SetPropertyBlock(block);
        }

        /// <summary>A mesh part with a shared material and no shadows.</summary>
        public static Transform Part(Transform parent, string name, Mesh mesh, Material mat)
        {
            var o = new GameObject(name);
            o.transform.SetParent(parent, false);
            // The mesh and material are assigned as shared, so parts draw the same assets and no
            // per-object material copy is made; per-part colour goes through Tint instead.
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = o.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return o.transform;
        }

        /// <summary>A stopped, world-space particle system with emission and shape off,
        /// optionally animated over a 5x4 flipbook.</summary>
        public static ParticleSystem Particles(Transform parent, string name, Material mat,
            int max, bool flipbook = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared right after it is added, so nothing plays before
            // the settings below are applied.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            // With emission and shape off, the system produces nothing by itself; particles appear
            // only when code emits them.
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;

            // Adding a ParticleSystem also adds its renderer, so this fetches it rather than
            // adding one.
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            if (flipbook)
            {
                var tsa = ps.textureSheetAnimation;
                tsa.enabled = true;
                // 5 × 4 gives 20 frames. The linear curve from 0 to 1 steps each particle through
                // all 20 frames once over its lifetime.
                tsa.numTilesX = 5;
                tsa.numTilesY = 4;
                tsa.animation = ParticleSystemAnimationType.WholeSheet;
                tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0, 1, 1));
            }
            return ps;
        }
    }
}
