/*
 * Builds a flat field under the caster from two generated meshes: one of ring and spoke strips,
 * one of textured glyph quads. Each mesh is drawn twice, once with a base material and once with a
 * glow material lifted slightly above it. Create parents the object and runs Build, which ends
 * with one Update call. Each frame Update grows the field in, fades the glyphs in by sequence
 * number and sets brightness from Field01.Stage, flashing whenever the stage rises. BreakUp leaves
 * the field in world space and switches Update to a 0.45 s expand-and-fade that ends in
 * destruction.
 */
using RoR2;
using UnityEngine;

namespace YoungNeji;

// 施術者中心の水平円形フィールド（線画と字）。
//  -- 大陣（r=4.3〜8.6）: 陰陽と八卦 8 字を環状に。
//  -- 中陣（r=9〜13.4）: 16 字と 8 本の筋。
//  -- 陣の縁は Tuning.PalmsRadius に従う。

public class Field02 : MonoBehaviour
{
    /// <summary>
    /// Read through Field01.Stage on every intact frame and never null-checked here, so it must be
    /// set before the first Update.
    /// </summary>
    public CharacterBody body;
    /// <summary>
    /// When true, Update tints everything fully transparent and destroys the object once 0.2 s have
    /// passed since Build.
    /// </summary>
    public bool warm;

    MeshRenderer lines, linesGlow, glyphs, glyphsGlow;
    Mesh lineMesh, glyphMesh;
    Color[] glyphCols;
    /// <summary>
    /// Parallel to glyphCols, with one entry per vertex; all four vertices of a glyph share its
    /// sequence number.
    /// </summary>
    int[] glyphOrder; // 出現順
    float born;
    /// <summary>
    /// Eight UV rectangles in the glyph texture, placed one every 45° at radius 6.45 in Build; each
    /// rectangle's width/height sets its quad's aspect.
    /// </summary>
    static readonly Rect[] trigrams = { R(.516f, .777f, .613f, .848f), R(.641f, .777f, .738f, .848f), R(.766f, .777f, .863f, .848f), R(.887f, .777f, .984f, .848f), R(.516f, .902f, .613f, .973f), R(.641f, .902f, .738f, .973f), R(.766f, .902f, .863f, .973f), R(.891f, .902f, .988f, .973f) };
    /// <summary>
    /// Sixteen UV rectangles, placed every 22.5° at radius 11.2 in Build.
    /// </summary>
    static readonly Rect[] kanji =
    {
        R(.254f,.516f,.371f,.613f),
        R(.387f,.512f,.492f,.613f),
        R(.516f,.516f,.617f,.621f),
        R(.656f,.520f,.738f,.613f),
        R(.762f,.520f,.871f,.617f),
        R(.887f,.520f,.992f,.617f),
        R(.258f,.637f,.363f,.742f),
        R(.383f,.641f,.496f,.742f),
        R(.516f,.645f,.613f,.742f),
        R(.641f,.645f,.742f,.742f),
        R(.766f,.645f,.863f,.742f),
        R(.887f,.645f,.992f,.742f),
        R(.262f,.266f,.363f,.363f),
        R(.383f,.266f,.492f,.363f),
        R(.262f,.391f,.363f,.484f),
        R(.383f,.391f,.492f,.492f),
    };
    static readonly Rect yinyang = R(.527f, .027f, .973f, .473f);
    static Rect R(float u0, float v0, float u1, float v1) => Rect.MinMaxRect(u0, v0, u1, v1);

    /// <summary>
    /// Never returns null in the code shown.
    /// </summary>
    public static Field02? Create(Transform parent, CharacterBody b)
    {
        var go = new GameObject("Neji Field of Divination (linework)");
        go.transform.SetParent(parent, false);
        var f = go.AddComponent<Field02>();
        f.body = b;
        f.Build();
        return f;
    }

    /// <summary>
    /// Wraps StormFx.Part under this transform and returns the renderer so Tint can recolour it
    /// later.
    /// </summary>
    MeshRenderer R2(string n, Mesh m, Material mat) =>
        StormFx.Part(transform, n, m, mat).GetComponent<MeshRenderer>();

    void Build()
    {
        StormFx.Prepare();
        born = Time.time;
        // Read once, so a later change to the setting does not resize a field that already exists.
        float h = Tuning.PalmsRadius.Value;

        // ---------- linework ----------
        var v = new System.Collections.Generic.List<Vector3>();
        var uv = new System.Collections.Generic.List<Vector2>();
        var t = new System.Collections.Generic.List<int>();
        // Appends a closed annulus of 160 segments. It uses 161 vertex pairs so the last pair
        // repeats the first at 2π, and u runs 0..160 without wrapping. The edges lie at r±w/2, so
        // Ring(4.3, 0.16) spans radius 4.22 to 4.38.
        void Ring(float r, float w)
        {
            int b = v.Count;
            for (int j = 0; j <= 160; j++)
            {
                float a = j * Mathf.PI * 2f / 160;
                var o = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                v.Add(o * (r - w * 0.5f)); v.Add(o * (r + w * 0.5f));
                uv.Add(new Vector2(j, 0)); uv.Add(new Vector2(j, 1));
            }
            for (int j = 0; j < 160; j++)
            {
                int q = b + j * 2;
                // Two triangles per segment, from the inner and outer vertices of the current pair
                // and the next pair.
                t.Add(q); t.Add(q + 1); t.Add(q + 2); t.Add(q + 2); t.Add(q + 1); t.Add(q + 3);
            }
        }
        // A straight radial strip from r0 to r1 of width w; n is the in-plane perpendicular scaled
        // to half the width.
        void Spoke(float ang, float r0, float r1, float w)
        {
            var d = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
            var n = new Vector3(-d.z, 0, d.x) * w * 0.5f;
            int b = v.Count;
            v.Add(d * r0 - n); v.Add(d * r0 + n); v.Add(d * r1 - n); v.Add(d * r1 + n);
            uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(1, 1));
            t.Add(b); t.Add(b + 2); t.Add(b + 1); t.Add(b + 1); t.Add(b + 2); t.Add(b + 3);
        }
        // 大陣 4.3〜8.6
        Ring(1.35f, 0.07f); Ring(2.6f, 0.11f); Ring(4.3f, 0.16f); Ring(8.6f, 0.16f);
        Ring(9f, 0.07f); Ring(13.4f, 0.12f);
        // 陣の縁
        Ring(h, 0.30f); Ring(h - 0.7f, 0.1f);
        for (int k = 0; k < 8; k++)
        {
            // Offset by half a step to 22.5°, 67.5° and so on, so spokes fall between the trigrams
            // at whole multiples of 45°. The kanji at 11.25° + 22.5°·k also never land on a spoke.
            float ang = (k + 0.5f) * Mathf.PI / 4;
            Spoke(ang, 4.3f, 8.6f, 0.09f);
            Spoke(ang, 9f, 13.4f, 0.06f);
        }
        lineMesh = new Mesh { name = "Field linework" };
        lineMesh.vertices = v.ToArray(); lineMesh.uv = uv.ToArray(); lineMesh.triangles = t.ToArray();
        lineMesh.RecalculateNormals(); lineMesh.RecalculateBounds();

        // ---------- glyphs ----------
        // order: 0 YinYang / 1-8 Trigrams / 9-24 Kanji
        var gv = new System.Collections.Generic.List<Vector3>();
        var guv = new System.Collections.Generic.List<Vector2>();
        var gt = new System.Collections.Generic.List<int>();
        var gc = new System.Collections.Generic.List<Color>();
        var order = new System.Collections.Generic.List<int>();
        // Places a quad centred at distance rad along angle ang, with its height running radially
        // along d and its width along n. U runs from xMax to xMin across n. Base alpha goes into
        // the vertex colour and seq into order for every vertex.
        void Glyph(Rect r, float ang, float rad, float size, float aspect, float alpha, int seq)
        {
            var d = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
            var n = new Vector3(-d.z, 0, d.x);
            var c = d * rad;
            float hw = size * aspect * 0.5f, hh = size * 0.5f;
            int b = gv.Count;
            gv.Add(c - n * hw - d * hh); gv.Add(c + n * hw - d * hh); gv.Add(c - n * hw + d * hh); gv.Add(c + n * hw + d * hh);
            guv.Add(new Vector2(r.xMax, r.yMin)); guv.Add(new Vector2(r.xMin, r.yMin));
            guv.Add(new Vector2(r.xMax, r.yMax)); guv.Add(new Vector2(r.xMin, r.yMax));
            for (int q = 0; q < 4; q++) { gc.Add(new Color(1, 1, 1, alpha)); order.Add(seq); }
            gt.Add(b); gt.Add(b + 2); gt.Add(b + 1); gt.Add(b + 1); gt.Add(b + 2); gt.Add(b + 3);
        }
        // The centre glyph, at radius 0, is faint (alpha 0.16) and has sequence 0, so it appears
        // first.
        Glyph(yinyang, Mathf.PI / 2, 0, 2.3f, 1.0f, 0.16f, 0);
        for (int k = 0; k < 8; k++)
        {
            var r = trigrams[k];
            Glyph(r, k * Mathf.PI / 4, 6.45f, 2.5f, r.width / r.height, 1, 1 + k);
        }
        for (int k = 0; k < 16; k++)
        {
            var r = kanji[k];
            // The kanji take sequence numbers 9 to 24, after the trigrams' 1 to 8.
            Glyph(r, k * Mathf.PI / 8 + Mathf.PI / 16, 11.2f, 1.9f, r.width / r.height, 0.85f, 9 + k);
        }
        glyphMesh = new Mesh { name = "Field glyphs" };
        glyphMesh.vertices = gv.ToArray(); glyphMesh.uv = guv.ToArray(); glyphMesh.triangles = gt.ToArray();
        // glyphCols is kept so Update can rewrite alpha every frame and reassign it to the mesh.
        glyphCols = gc.ToArray(); glyphOrder = order.ToArray();
        glyphMesh.colors = glyphCols;
        glyphMesh.RecalculateNormals(); glyphMesh.RecalculateBounds();

        lines = R2("lines", lineMesh, Fix1.lineMat);
        linesGlow = R2("lines glow", lineMesh, Fix1.lineGlowMat);
        glyphs = R2("glyphs", glyphMesh, Fix1.glyphMat);
        glyphsGlow = R2("glyphs glow", glyphMesh, Fix1.glyphGlowMat);
        // Both glow copies share a mesh with their base copies; the 0.01 lift keeps them from
        // competing for the same depth.
        linesGlow.transform.localPosition = glyphsGlow.transform.localPosition = Vector3.up * 0.01f;
        // Called at once so the very first rendered frame already has the start scale and tints.
        Update();
    }

    /// <summary>
    /// A value of -1 means intact; otherwise it holds the time BreakUp was first called.
    /// </summary>
    float broke = -1;
    public void BreakUp()
    {
        // Repeated calls keep the first break time, so the fade-out does not restart.
        if (broke < 0) broke = Time.time;
        // Keeps the world position, so the shattering field stays put while the caster moves.
        transform.SetParent(null, true);  // 施術者の子から離す
    }

    void Update()
    {
        // Skips frames before Build has created the renderers.
        if (!lines) return;
        float t = Time.time - born;
        if (warm) { Tint(0, 0, 1); if (t > 0.2f) Destroy(gameObject); return; }
        if (broke < 0)
        {
            int stage = Field01.Stage(body);
            if (stage > lastStage) { lastStage = stage; stageFlash = 1f; }
            stageFlash = Mathf.Max(0, stageFlash - Time.deltaTime * 3.5f);
            // Ease-out cubic over 0.25 s: at t = 0.125, 1 − 0.5³ = 0.875, so the scale is about
            // 0.88.
            float ease = 1 - Mathf.Pow(1 - Mathf.Clamp01(t / 0.25f), 3);
            transform.localScale = new Vector3(Mathf.Lerp(0.05f, 1f, ease), 1, Mathf.Lerp(0.05f, 1f, ease));
            // Captured only once, because the loop below overwrites the alpha in glyphCols.
            if (baseAlpha == null) baseAlpha = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(glyphCols, c => c.a));
            for (int k = 0; k < glyphCols.Length; k++)
            {
                // Each glyph starts at 0.12 + 0.012·seq and fades in over 0.12 s. The centre glyph
                // starts at 0.12 s, and the last kanji (seq 24) starts at 0.408 s and is full by
                // 0.528 s.
                float st = 0.12f + glyphOrder[k] * 0.012f;
                var c = glyphCols[k]; c.a = baseAlpha[k] * Mathf.Clamp01((t - st) / 0.12f);
                glyphCols[k] = c;
            }
            glyphMesh.colors = glyphCols;
            // 陣の強度（≥ 4 で脈動）
            float k2 = Mathf.Lerp(0.5f, 1.05f, Mathf.Clamp01((lastStage - 1) / 4f)) * (lastStage >= 4 ? 1 + 0.12f * Mathf.Sin(t * 5.5f) : 1);
            // Stage 3 with no flash gives 0.6 + 0.24 = 0.84. A flash adds up to 0.3, capped at 1.
            float lineA = Mathf.Clamp01(t / 0.1f) * Mathf.Min(1f, 0.6f + 0.08f * lastStage + 0.3f * stageFlash);
            // Stage 3 gives 0.08 + 0.33 = 0.41, and a fresh flash adds 0.5. The flash decays at
            // 3.5 per second, so it lasts about 0.29 s.
            float glow = Mathf.Clamp01(t / 0.1f) * (0.08f + 0.11f * lastStage + 0.5f * stageFlash);
            Tint(lineA, glow, k2 + 0.5f * stageFlash);
        }
        else
        {
            float u = (Time.time - broke) / 0.45f;
            if (u >= 1) { Destroy(gameObject); return; }
            // Scale grows quadratically to 1.22 by the end of the fade.
            float s = 1 + 0.22f * u * u;
            transform.localScale = new Vector3(s, 1, s);
            // Alpha holds at 1 for the first 15% (about 0.07 s) with a strong 1.4 glow, then falls
            // linearly to 0.
            float a = u < 0.15f ? 1 : 1 - (u - 0.15f) / 0.85f;
            Tint(a, u < 0.15f ? 1.4f : a * 0.9f, 1.2f);
        }
    }
    /// <summary>
    /// lastStage starts at 0, so the first stage of 1 or more already triggers a flash.
    /// </summary>
    int lastStage; float stageFlash;
    float[]? baseAlpha;

    /// <summary>
    /// k scales the RGB of the base line and glyph colours, which can exceed 1; the glow colours
    /// change only in alpha, clamped to 0..1.
    /// </summary>
    void Tint(float a, float glow, float k = 1)
    {
        var line = new Color(0.62f * k, 0.85f * k, 1f * k, a);
        StormFx.Tint(lines, line);
        StormFx.Tint(linesGlow, new Color(0.45f, 0.85f, 1f, Mathf.Clamp01(glow)));
        StormFx.Tint(glyphs, new Color(0.42f * k, 0.74f * k, 0.92f * k, a * 0.75f));
        StormFx.Tint(glyphsGlow, new Color(0.30f, 0.65f, 1f, Mathf.Clamp01(glow) * 0.45f));
    }

    void OnDestroy()
    {
        // Both meshes were created in Build and belong only to this component.
        if (lineMesh) Destroy(lineMesh);
        if (glyphMesh) Destroy(glyphMesh);
    }
}
