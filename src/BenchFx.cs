/*
 * Builds and runs two short-lived visual effects. Smoke01 keeps a static pool of particle objects.
 * Emit takes an inactive one, or reuses the one expiring soonest, lifts the point above nearby
 * ground and bursts puffs; each object's Update hides it once its timer passes. Wind02Res
 * generates three band textures from layered Perlin noise, once, and wraps them in blended
 * materials. Wind02 assigns those materials to a fixed ring of 56 mesh bands, spawns bands into
 * expired slots at a jittered rate, and each frame spins, reshapes and tints every live band;
 * P2Math.SS supplies the smoothstep ramps used throughout.
 */
using System.Collections.Generic;
using System.Linq;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace YoungNeji
{
    /// <summary>Pooled kawarimi smoke: each puff enters as a thin,
    /// semi-opaque, slightly grey cloud that swells and fades within about a
    /// second.</summary>
    public class Smoke01 : MonoBehaviour
    {
        /// <summary>
        /// Shared by every puff object; destroyed entries are pruned on each Emit, and new objects
        /// are only created while the count is below 12.
        /// </summary>
        static readonly List<Smoke01> pool = new List<Smoke01>();
        ParticleSystem ps;
        /// <summary>
        /// Time at which Update hides this object; Emit sets it 1.1 s ahead, which outlasts the
        /// longest particle lifetime of 0.95 s.
        /// </summary>
        float until;

        public static void Emit(Vector3 point, float scale)
        {
            StormFx.Prepare();
            // Unity's bool conversion is false for destroyed objects, so this drops entries whose
            // GameObject no longer exists before any of them is dereferenced.
            pool.RemoveAll((Smoke01 x) => !x);
            // An inactive object has already been cleared by Update, so reusing it cuts no running
            // burst short.
            Smoke01 use = pool.FirstOrDefault((Smoke01 x) => !x.gameObject.activeSelf);
            if (!use)
            {
                // With all 12 busy, the one with the smallest until, the nearest to expiring,
                // takes the new burst, and its remaining particles keep playing because nothing
                // clears them here.
                if (pool.Count >= 12)
                    use = pool.OrderBy((Smoke01 x) => x.until).First();
                else
                {
                    GameObject g = new GameObject("Neji kawarimi smoke");
                    // Pooled objects survive scene loads, so the static list keeps pointing at
                    // live objects.
                    Object.DontDestroyOnLoad(g);
                    use = g.AddComponent<Smoke01>();
                    // Build assigns ps, which the emit loop below needs, so it must run before the
                    // first burst into a new object.
                    use.Build();
                    pool.Add(use);
                }
            }
            // Keep the cloud above the world surface under the point.
            if (Physics.Raycast(point + Vector3.up * 0.6f, Vector3.down,
                out RaycastHit wh, 1.6f, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore))
                point.y = Mathf.Max(point.y, wh.point.y + 0.35f);
            // Reactivating also restarts Update, which hides the object again after until.
            use.gameObject.SetActive(true);
            use.transform.position = point;
            use.until = Time.time + 1.1f;
            ParticleSystem.EmitParams p = new ParticleSystem.EmitParams();
            // A scale above 0.8 picks a column: 24 full-size puffs stacked by index. Otherwise 14
            // puffs at 0.85 size get random heights.
            bool col = scale > 0.8f;
            int n = col ? 24 : 14;
            float sc = col ? 1f : 0.85f;
            for (int i = 0; i < n; i++)
            {
                float a = Random.value * Mathf.PI * 2f;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                // The column spreads rise evenly: with n = 24, i = 0 gives -0.45, i = 23 gives
                // 1.35, a step of about 0.078.
                float rise = col ? Mathf.Lerp(-0.45f, 1.35f, i / (n - 1f))
                    : Random.Range(-0.3f, 0.6f);
                // Starting 0.1 to 0.45 units out along dir (times sc) makes the burst open from a
                // small ring rather than one point.
                p.position = point + dir * Random.Range(0.1f, 0.45f) * sc +
                    Vector3.up * rise;
                p.velocity = dir * Random.Range(1.4f, 3.0f) * sc +
                    Vector3.up * Random.Range(0.6f, 1.6f) * sc;
                p.startSize = Random.Range(1.25f, 1.95f) * sc;
                p.startLifetime = Random.Range(0.7f, 0.95f);
                p.rotation = Random.Range(-25f, 25f);
                float v = Random.Range(0.8f, 0.97f);   // slightly grey
                // Blue runs 3% above red and green; even at v = 0.97 that is 0.999, so it stays
                // below 1.
                p.startColor = new Color(v, v, v * 1.03f, 0.95f);
                use.ps.Emit(p, 1);
            }
        }

        void Build()
        {
            ps = StormFx.Particles(transform, "puffs", Fix1.puffSmokeMat, 64, false);
            var main = ps.main;
            // A small negative gravity lets the puffs drift slowly upward.
            main.gravityModifier = -0.06f;
            var lim = ps.limitVelocityOverLifetime;
            // Speeds above 0.7 are pulled back by 10% of the excess each step, so the 1.4 to 3.0
            // outward launch bleeds off and the puffs settle.
            lim.enabled = true;
            lim.limit = 0.7f;
            lim.dampen = 0.1f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            // Alpha ramps in by 8% of a particle's life, holds near 0.85 at 45%, and reaches 0 at
            // the end, while the colour cools from white to a blue-grey.
            grad.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0),
                    new GradientColorKey(new Color(0.82f, 0.84f, 0.88f), 1)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1.0f, 0.08f),
                    new GradientAlphaKey(0.85f, 0.45f),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = grad;
            var sizeMod = ps.sizeOverLifetime;
            sizeMod.enabled = true;
            // The size multiplier eases from 0.55 to 1.5 times the start size over the particle's
            // life, giving the swell.
            sizeMod.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0, 0.55f, 1, 1.5f));
        }

        void Update()
        {
            if (Time.time > until)
            {
                // Clearing before deactivation means a reused object starts with no leftover
                // particles.
                ps.Clear();
                gameObject.SetActive(false);
            }
        }
    }

    internal static class P2Math
    {
        /// <summary>Smoothstep from e0 to e1.</summary>
        public static float SS(float e0, float e1, float x)
        {
            // Callers pass e0 < e1; for example SS(0.78, 1, 0.89) maps x to 0.5, and 3·0.25 −
            // 2·0.125 gives 0.5.
            x = Mathf.Clamp01((x - e0) / (e1 - e0));
            return x * x * (3f - 2f * x);
        }
    }

    /// <summary>Wind mesh band textures and materials: kind 0 wind wisps,
    /// kind 1 core wisps (with a thin bright line toward the tail), kind 2
    /// dust streaks (along-stream comb).</summary>
    public static class Wind02Res
    {
        public static Texture2D windTex, coreTex, dustTex;
        public static Material windMat, coreMat, dustMat;
        /// <summary>
        /// Builds a new array on every access.
        /// </summary>
        public static Material[] All
        { get { return new[] { windMat, coreMat, dustMat }; } }
        static bool ready;

        public static void Prepare()
        {
            if (ready) return;
            // Set before the work below, so a later call returns at once.
            ready = true;
            windTex = Tex(0, "Pass02 wind wisp");
            coreTex = Tex(1, "Pass02 wind wisp core");
            dustTex = Tex(2, "Pass02 dust streak");
            windMat = StormFx.Blend(windTex, 3005);
            coreMat = StormFx.Blend(coreTex, 3005);
            dustMat = StormFx.Blend(dustTex, 3005);
            foreach (Material m in All)
            {
                // A _Cull value of 0 turns face culling off, so the bands show from both sides as
                // they wrap around the centre.
                m.SetInt("_Cull", 0);
                Object.DontDestroyOnLoad(m);
            }
        }

        /// <summary>U runs along the stream, V across.</summary>
        static Texture2D Tex(int kind, string name)
        {
            // 256 texels along the stream (u) and 48 across (v).
            const int W = 256, Hh = 48;
            Color[] px = new Color[W * Hh];
            // Each kind gets a different noise offset (3.1, 20.4, 37.7), so the three textures
            // never share a pattern.
            float seed = 3.1f + kind * 17.3f;
            for (int j = 0; j < Hh; j++)
            {
                for (int j2 = 0; j2 < W; j2++)
                {
                    float u = j2 / (W - 1f), v = j / (Hh - 1f);
                    // lead reaches 1 at u = 0.62; at u = 0.31 it is 0.5, so head is 0.25. tail
                    // then drops from 1 to 0 over u 0.78 to 1.
                    float lead = P2Math.SS(0f, 1f, u / 0.62f);
                    // Head brightness climbs quadratically.
                    float head = lead * lead;
                    float tail = 1f - P2Math.SS(0.78f, 1f, u);
                    float shape = head * tail;
                    // 0 on the centre row, 1 on both edges.
                    float across = Mathf.Abs(v - 0.5f) * 2f;
                    // Cross width narrows toward both ends of the band.
                    float pinch = Mathf.Lerp(0.3f, 1f, Mathf.Sin(u * Mathf.PI));
                    // Two noise octaves centred on zero give about ±0.11 and ±0.07, which wobble
                    // the cross width.
                    float warp = 0.22f * (Mathf.PerlinNoise(u * 7 + seed,
                        v * 1.5f) - 0.5f) + 0.14f * (Mathf.PerlinNoise(
                        u * 19 + seed * 2, v * 4 + 3) - 0.5f);
                    // Patch density from low-frequency noise.
                    float patch = P2Math.SS(0.2f, 0.62f,
                        Mathf.PerlinNoise(u * 6 + seed + 5, v * 3 + 1));
                    float a, hue;
                    float tear = warp * 0.6f;
                    // Subtracting 1.1·across bites holes mostly near the edges; at across = 1 the
                    // input is at most 0.35, so edge texels never reach full notch.
                    float notch = P2Math.SS(0.12f, 0.5f,
                        Mathf.PerlinNoise(u * 24 + seed, v * 7 + 2) * 0.9f
                        + 0.55f - across * 1.1f);
                    if (kind < 2)
                    {
                        // Gaussian cross section with noisy banding along
                        // the stream.
                        float core = Mathf.Exp(-Mathf.Pow(across / Mathf.Max(
                            0.05f, 0.62f * pinch + tear), 2f) * 1.6f);
                        float band = 0.35f + 0.65f * P2Math.SS(0.25f, 0.8f,
                            Mathf.PerlinNoise(u * 1.8f + seed, v * 14f));
                        a = shape * core * band * Mathf.Lerp(0.35f, 1f, patch) *
                            notch * 1.15f;
                        hue = 0.9f + 0.1f * Mathf.PerlinNoise(u * 11, v * 9 +
                            seed);
                        // Max keeps whichever is brighter, the wisp or the line, and hue moves
                        // toward white where the line is strong.
                        if (kind == 1)
                        {
                            // Thin bright line toward the tail.
                            float wr = Mathf.Exp(-Mathf.Pow(across / 0.07f,
                                2f)) * P2Math.SS(0.45f, 0.88f, u) * tail;
                            a = Mathf.Max(a, wr * 0.6f);
                            hue = Mathf.Lerp(hue, 1f, wr);
                        }
                    }
                    else
                    {
                        // Dust gets a wider profile (0.8 instead of 0.62) and a high-frequency
                        // comb along u for streaks.
                        float core = Mathf.Exp(-Mathf.Pow(across /
                            Mathf.Max(0.05f, 0.8f * pinch + tear), 2f) * 1.4f);
                        float comb = 0.6f * Mathf.PerlinNoise(u * 55 + seed,
                            v * 21) + 0.4f * Mathf.PerlinNoise(u * 130 + seed,
                            v * 47 + 2);
                        float grain = 0.7f + 0.3f * P2Math.SS(0.25f, 0.7f,
                            Mathf.PerlinNoise(u * 4 + seed, v * 2.5f));
                        a = shape * core * (0.5f + 0.5f * P2Math.SS(0.2f, 0.75f,
                            comb)) * grain * Mathf.Lerp(0.7f, 1f, patch) *
                            Mathf.Lerp(0.55f, 1f, notch) * 1.3f;
                        hue = 0.86f + 0.14f * comb;
                    }
                    // Row j, column j2, matching the row-major order SetPixels expects.
                    px[j * W + j2] = new Color(hue, hue, hue,
                        Mathf.Clamp01(a));
                }
            }
            // The final true builds a mip chain, which Apply(true) fills before it marks the
            // texture no longer readable.
            Texture2D tx = new Texture2D(W, Hh, TextureFormat.RGBA32, true);
            tx.SetPixels(px);
            tx.Apply(true);
            // Clamping keeps the tail's texels from bleeding into the head at the seam.
            tx.wrapMode = TextureWrapMode.Clamp;
            tx.filterMode = FilterMode.Trilinear;
            tx.anisoLevel = 4;
            tx.name = name;
            Object.DontDestroyOnLoad(tx);
            return tx;
        }
    }

    /// <summary>Wind bands: short-lived mesh strips spinning around the
    /// shuriken in their tilted plane, spawned at Rate per second. Width is
    /// angular (2-4 deg for wind, wider for dust); non-dust bands gate
    /// visibility with a view-direction fade.</summary>
    public class Wind02
    {
        /// <summary>
        /// Per-band state. born = -9 with life 0.01 makes an unused slot count as expired, so the
        /// first spawn can claim it.
        /// </summary>
        class W
        {
            public Mesh mesh;
            public Transform t;
            public MeshRenderer r;
            public Vector3[] dir, pos;
            public Color[] col;
            public float born = -9, life = 0.01f, speed, yaw, lat, halfW,
                span, r0 = 1.25f, alpha, sway, rise;
            public bool peel;
            public int kind;   // 0 wind, 1 core, 2 dust
            public Color tint;
            public Quaternion tilt;
        }
        /// <summary>
        /// 22 segments along a band and 4 across give 5 × 23 = 115 vertices; N is the number of
        /// band slots.
        /// </summary>
        const int NU = 22, NV = 4, N = 56;
        /// <summary>Largest base radius of a band; a peel slides no further
        /// than PeelReach past it.</summary>
        public const float MaxOpaqueReach = 1.1f;
        public const float PeelReach = 0.05f;
        /// <summary>HDR gain of the wind, core and dust bands, editable
        /// live.</summary>
        public static float HdrWind = 1.28f, HdrCore = 1.5f, HdrDust = 1.2f;
        public static float Rate = 175f;
        /// <summary>
        /// Carries the fractional part of the spawn count from frame to frame.
        /// </summary>
        float acc;
        readonly W[] items = new W[N];
        readonly Transform root;

        public Wind02(Transform parent)
        {
            Wind02Res.Prepare();
            root = parent;
            for (int i = 0; i < N; i++) items[i] = new W();
        }

        void Build(W w, int k)
        {
            int v = (NV + 1) * (NU + 1);
            w.dir = new Vector3[v];
            w.pos = new Vector3[v];
            w.col = new Color[v];
            // Every band has the same topology, so the UVs and triangles are built on the first
            // Build and shared by all meshes.
            if (triShared == null)
            {
                uvShared = new Vector2[v];
                triShared = new int[NU * NV * 6];
                int t = 0;
                for (int j = 0; j <= NV; j++)
                    for (int i = 0; i <= NU; i++)
                        uvShared[j * (NU + 1) + i] =
                            new Vector2(i / (float)NU, j / (float)NV);
                for (int j = 0; j < NV; j++)
                    for (int i = 0; i < NU; i++)
                    {
                        // a and b lie on row j, c and d on row j + 1; each quad becomes the two
                        // triangles a-c-b and b-c-d.
                        int a = j * (NU + 1) + i, b = a + 1, c = a + NU + 1,
                            d = c + 1;
                        triShared[t++] = a; triShared[t++] = c;
                        triShared[t++] = b; triShared[t++] = b;
                        triShared[t++] = c; triShared[t++] = d;
                    }
            }
            w.mesh = new Mesh { name = "Pass02 wind band" };
            w.mesh.MarkDynamic();
            w.mesh.vertices = w.pos;
            w.mesh.uv = uvShared;
            w.mesh.colors = w.col;
            w.mesh.triangles = triShared;
            // The bounds are fixed because the vertices change every frame; the farthest vertex,
            // 1.1 + 0.05 + 0.012 = 1.162, stays inside the 1.3 half-extent.
            w.mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2.6f);
            w.t = StormFx.Part(root, "Kaiten wind band " + k, w.mesh,
                Wind02Res.windMat);
            w.r = w.t.GetComponent<MeshRenderer>();
            // Stays hidden until Update finds the band live.
            w.r.enabled = false;
        }

        static int[] triShared;
        static Vector2[] uvShared;

        public void Destroy()
        {
            foreach (W w in items)
                if (w != null && w.mesh) Object.Destroy(w.mesh);
        }

        void Spawn(W w)
        {
            // Meshes are built only when a slot is first used; the slot index names the object.
            if (!w.r) Build(w, System.Array.IndexOf(items, w));
            float k = Random.value;
            w.born = Time.time;
            // Mix: mostly wind with a rarer core band, and the rest dust
            // streaks on the lower edge.
            w.kind = k < 0.6f ? (Random.value < 0.12f ? 1 : 0) : 2;
            bool dust = w.kind == 2;
            // Dust sits below the equator (-32 to -4 degrees); wind ranges from -18 to 62 degrees.
            w.lat = (dust ? Random.Range(-32f, -4f) : Random.Range(-18f, 62f)) *
                Mathf.Deg2Rad;
            w.rise = dust ? Random.Range(6f, 16f) * Mathf.Deg2Rad : 0f;
            w.halfW = (dust ? Random.Range(6.5f, 11f) :
                Random.Range(2.2f, 4.5f)) * Mathf.Deg2Rad;
            w.span = dust ? Random.Range(30f, 70f) : Random.Range(30f, 85f);
            w.r0 = dust ? Random.Range(1.05f, MaxOpaqueReach) :
                Random.Range(1.03f, MaxOpaqueReach);
            w.life = dust ? Random.Range(0.22f, 0.34f) : Random.Range(0.12f, 0.22f);
            // Degrees per second, negative for one spin direction; over a 0.12 to 0.22 s life a
            // band turns roughly 126 to 407 degrees.
            w.speed = -Random.Range(1050f, 1850f);
            w.yaw = Random.Range(0f, 360f);
            w.sway = Random.Range(0f, 6.28f);
            w.tilt = Quaternion.Euler(Random.Range(-10f, 10f), 0,
                Random.Range(-10f, 10f));
            // Dust always peels; other bands peel 55% of the time.
            w.peel = dust || Random.value < 0.55f;
            // Higher bands are whiter; each band gets its own small gain
            // spread so reels never sum the same.
            float wg = Mathf.InverseLerp(-30f * Mathf.Deg2Rad,
                62f * Mathf.Deg2Rad, w.lat);
            if (dust)
            {
                Color tint = new Color(0.784f, 0.667f, 0.49f) *
                    Random.Range(0.92f, 1.08f);
                w.tint = tint * HdrDust;
                w.alpha = Random.Range(0.6f, 0.75f);
            }
            else
            {
                // For example wg = 0.5 gives 0.98 × about 1 × 1.28, a gain near 1.25 for a plain
                // wind band.
                float gain = Mathf.Lerp(0.88f, 1.08f, wg) *
                    Random.Range(0.95f, 1.03f) * (w.kind == 1 ? HdrCore : HdrWind);
                Color cool = new Color(gain * 0.99f, gain * 0.96f, gain * 0.9f);
                w.tint = Color.Lerp(cool, new Color(gain, gain, gain * 1.01f),
                    wg);
                w.alpha = w.kind == 1 ? Random.Range(0.8f, 1f) :
                    Random.Range(0.6f, 0.9f);
            }
            w.r.sharedMaterial = w.kind == 0 ? Wind02Res.windMat : w.kind == 1 ? Wind02Res.coreMat : Wind02Res.dustMat;
            ++Spawned;
        }

        /// <summary>Lays the band out on a sphere of radius r0 plus the peel,
        /// widening as it peels, with each vertex faded by view
        /// direction.</summary>
        void Shape(W w, float peelK, float t, Vector3 camLocal)
        {
            bool dust = w.kind == 2;
            // Only dust has a non-zero rise, so only dust bands climb in latitude over their life.
            float lat = w.lat + w.rise * t;
            float span = w.span * Mathf.Deg2Rad;
            // A peel pushes the band out by at most PeelReach, so r1 never passes 1.15.
            float r1 = w.r0 + PeelReach * peelK;
            if (r1 > MaxReachSeen) MaxReachSeen = r1;
            for (int j = 0; j <= NV; j++)
            {
                // cs runs across the band: j = 0 gives -1, j = 2 gives 0, j = 4 gives 1.
                float cs = j / (float)NV * 2 - 1;
                for (int i = 0; i <= NU; i++)
                {
                    float lng = i / (float)NU;
                    int k = j * (NU + 1) + i;
                    float s = span * lng;
                    // At full peel the half-width grows 1.9-fold; the 0.035 rad sine adds a wave
                    // along the band.
                    float lat2 = lat + w.halfW * cs * (1 + peelK * 0.9f) +
                        0.035f * Mathf.Sin(lng * 3.1f + w.sway);
                    float cl = Mathf.Cos(lat2);
                    Vector3 d = new Vector3(cl * Mathf.Cos(s),
                        Mathf.Sin(lat2), cl * Mathf.Sin(s));
                    // The two edges sit 0.012 apart in radius, giving the strip a slight lean.
                    float r = r1 + 0.012f * cs;
                    w.dir[k] = d;
                    w.pos[k] = d * r;
                    // Direction fade toward the camera; dust uses its own
                    // narrower ramp.
                    float dot = Vector3.Dot(d, (camLocal - w.pos[k]).normalized);
                    w.col[k] = new Color(1, 1, 1, dust ?
                        P2Math.SS(0.12f, 0.45f, dot) : P2Math.SS(0f, 1f, (dot + 0.15f) / 0.45f));
                }
            }
            // Bounds are not recalculated; the fixed box set in Build covers the full reach.
            w.mesh.vertices = w.pos;
            w.mesh.colors = w.col;
        }

        /// <summary>Longest band radius reached so far.</summary>
        public static float MaxReachSeen;
        public static int Spawned;

        public void Update(Camera cam, Vector3 scale, float fade, bool spawning,
             bool warm)
        {
            // Warm-up sets the materials on the first three slots, then returns before any
            // spawning or shaping.
            if (warm)
            {
                // Build and bind the first three bands while invisible, so
                // no shader or mesh upload stutters when they first show.
                for (int i = 0; i < 3; ++i)
                    if (!items[i].r) Build(items[i], i);
                // Enabled with zero alpha, so they are drawn invisibly.
                foreach (W wp in items)
                    if (wp.r) { wp.r.enabled = true; StormFx.Tint(wp.r,
                        new Color(1, 1, 1, 0)); }
                items[0].r.sharedMaterial = Wind02Res.windMat;
                items[1].r.sharedMaterial = Wind02Res.coreMat;
                items[2].r.sharedMaterial = Wind02Res.dustMat;
                return;
            }
            if (spawning)
            {
                // The rate is jittered ±30% per frame; at 175 per second and 60 fps that is about
                // 2.9 spawns a frame.
                acc += Time.deltaTime * Rate * Random.Range(0.7f, 1.3f);
                while (acc >= 1)
                {
                    acc -= 1;
                    W w = items.FirstOrDefault((W x) =>
                        Time.time - x.born >= x.life);
                    // With no free slot the backlog is dropped, so it cannot burst out in a later
                    // frame.
                    if (w == null) { acc = 0; break; }
                    Spawn(w);
                }
            }
            // Without a camera the view point falls back to 10 units behind the root.
            Vector3 camp = cam ? cam.transform.position :
                root.position + Vector3.back * 10;
            foreach (W w in items)
            {
                if (!w.r) continue;
                float age = Time.time - w.born;
                float t = age / w.life;
                bool live = t >= 0 && t < 1;
                w.r.enabled = live;
                if (!live) continue;
                w.t.localScale = scale;
                // Spin around the local up axis under the band's tilt.
                w.t.localRotation = w.tilt *
                    Quaternion.Euler(0, w.yaw + age * w.speed, 0);
                // Fades in over the first 16% of life and out from 62% on.
                float vis = P2Math.SS(0f, 1f, t / 0.16f) * (1f - P2Math.SS(0.62f, 1f, t));
                // Peeling starts at 55% of life and is complete at the end.
                float peelK = w.peel ? P2Math.SS(0.55f, 1f, t) : 0f;
                Shape(w, peelK, t, w.t.worldToLocalMatrix.MultiplyPoint3x4(camp));
                Color c = w.tint;
                c.a = w.alpha * vis * fade;
                StormFx.Tint(w.r, c);
            }
        }
    }
}
