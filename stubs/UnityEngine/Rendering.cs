// Stand-in for the Unity engine's rendering types (meshes, materials, renderers): the engine cannot be had
// here, and nothing is drawn. Each keeps the values it is given, so the mod's models and effects can be
// built and read back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public Bounds bounds;
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public IndexFormat indexFormat;
        public int subMeshCount = 1;
        public int vertexCount => vertices.Length;
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>Each vertex's normal: the area-weighted sum of its triangles' normals (clockwise front faces).</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        /// <summary>The game's shaders are not rebuilt: each name gives one shader that lists no properties.</summary>
        public static Shader Find(string name)
        {
            // Unity returns null for a name that matches no shader, but this stub makes and caches
            // a shader for any name. The same name always gives back the same instance.
            if (!found.TryGetValue(name, out var s)) found[name] = s = new Shader { name = name };
            return s;
        }
        /// <summary>
        /// Unity gives the number of properties the shader declares; this stub always gives 0. So
        /// GetPropertyName below throws for every index.
        /// </summary>
        public int GetPropertyCount() => 0;
        public string GetPropertyName(int index) => throw new ArgumentOutOfRangeException(nameof(index));
    }

    public class Material : Object
    {
        /// <summary>One named property; a copy of the material gets its own copy of each.</summary>
        [Serializable] internal class Property { public string name; public Vector4 value; public Texture texture; public Vector2 scale = Vector2.one, offset; }

        public Shader shader;
        public int renderQueue = 2000;
        [SerializeField] internal List<Property> properties = new List<Property>();
        [SerializeField] List<string> keywords = new List<string>(), tags = new List<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { Clone.CopyFields(source, this, new Dictionary<object, object>()); name = source.name; }
        Material() { }

        Property Get(string name, bool add)
        {
            var p = properties.FirstOrDefault(x => x.name == name);
            if (p == null && add) properties.Add(p = new Property { name = name });
            return p;
        }
        /// <summary>
        /// Unity answers from the properties the material's shader declares. Here it is true only
        /// once a value, texture, scale or offset has been set under that name on this material or
        /// the one it was copied from.
        /// </summary>
        public bool HasProperty(string name) => Get(name, false) != null;
        public void SetFloat(string name, float v) => Get(name, true).value = new Vector4(v, 0, 0, 0);
        public void SetInt(string name, int v) => SetFloat(name, v);
        public void SetColor(string name, Color c) => Get(name, true).value = c;
        public void SetVector(string name, Vector4 v) => Get(name, true).value = v;
        public void SetTexture(string name, Texture t) => Get(name, true).texture = t;
        public void SetTextureScale(string name, Vector2 s) => Get(name, true).scale = s;
        public void SetTextureOffset(string name, Vector2 o) => Get(name, true).offset = o;
        public Color GetColor(string name) => Get(name, false)?.value ?? Vector4.zero;
        public Texture GetTexture(string name) => Get(name, false)?.texture;
        public Vector2 GetTextureScale(string name) => Get(name, false)?.scale ?? Vector2.one;
        public Vector2 GetTextureOffset(string name) => Get(name, false)?.offset ?? Vector2.zero;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public void EnableKeyword(string k) { if (!keywords.Contains(k)) keywords.Add(k); }
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) { tags.RemoveAll(t => t.StartsWith(tag + "=")); tags.Add(tag + "=" + value); }
    }

    /// <summary>Per-renderer property overrides; kept, not drawn.</summary>
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Vector4> values = new Dictionary<string, Vector4>();
        public void Clear() => values.Clear();
        public void SetFloat(string name, float v) => values[name] = new Vector4(v, 0, 0, 0);
        public void SetColor(string name, Color c) => values[name] = c;
        internal void CopyTo(MaterialPropertyBlock other) { other.values.Clear(); foreach (var p in values) other.values[p.Key] = p.Value; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        [SerializeField] bool enabled_ = true;
        [SerializeField] Material[] materials_ = new Material[1];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true, forceRenderingOff;
        Material instance;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public bool enabled { get => enabled_; set => enabled_ = value; }
        public Material sharedMaterial { get => materials_.Length > 0 ? materials_[0] : null; set { if (materials_.Length == 0) materials_ = new Material[1]; materials_[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])materials_.Clone(); set => materials_ = (Material[])(value ?? new Material[0]).Clone(); }
        /// <summary>This renderer's own copy of its material, made on first use (a default material when it has none).</summary>
        public Material material
        {
            get
            {
                if (instance && sharedMaterial == instance) return instance;
                instance = sharedMaterial ? new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" } : new Material(Shader.Find("Standard")) { name = "Default-Material (Instance)" };
                return sharedMaterial = instance;
            }
            set => sharedMaterial = instance = value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyTo(block);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => block.CopyTo(dest);
        /// <summary>The world-space box around what the renderer draws.</summary>
        public Bounds bounds => WorldBox(LocalBounds(), transform.localToWorldMatrix);
        internal virtual Bounds LocalBounds() { var m = GetComponent<MeshFilter>(); return m && m.sharedMesh ? m.sharedMesh.bounds : new Bounds(); }
        internal static Bounds WorldBox(Bounds local, Matrix4x4 m)
        {
            var b = new Bounds(m.MultiplyPoint3x4(local.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? local.max.x : local.min.x, (i & 2) != 0 ? local.max.y : local.min.y, (i & 4) != 0 ? local.max.z : local.min.z)));
            return b;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
        internal override Bounds LocalBounds() => localBounds;
        /// <summary>Writes the mesh as the bones pose it now, in this renderer's local space.</summary>
        public void BakeMesh(Mesh mesh)
        {
            if (!sharedMesh) return;
            Vector3[] src = sharedMesh.vertices, baked = (Vector3[])src.Clone();
            var w = sharedMesh.boneWeights; var bind = sharedMesh.bindposes;
            if (w.Length == src.Length && bind.Length > 0 && bones.Length >= bind.Length)
            {
                Matrix4x4 toLocal = transform.worldToLocalMatrix;
                var skin = new Matrix4x4[bind.Length];
                for (int i = 0; i < bind.Length; i++) skin[i] = bones[i] ? toLocal * bones[i].localToWorldMatrix * bind[i] : Matrix4x4.identity;
                for (int v = 0; v < src.Length; v++)
                {
                    BoneWeight b = w[v];
                    baked[v] = skin[b.boneIndex0].MultiplyPoint3x4(src[v]) * b.weight0 + skin[b.boneIndex1].MultiplyPoint3x4(src[v]) * b.weight1
                        + skin[b.boneIndex2].MultiplyPoint3x4(src[v]) * b.weight2 + skin[b.boneIndex3].MultiplyPoint3x4(src[v]) * b.weight3;
                }
            }
            mesh.vertices = baked; mesh.triangles = (int[])sharedMesh.triangles.Clone(); mesh.uv = (Vector2[])sharedMesh.uv.Clone();
            // The normals are copied unposed from the shared mesh. Unity's BakeMesh skins the
            // normals with the bones as it does the vertices. If the bone weights or bind poses
            // don't fit the vertex count, the vertices are also left unposed here.
            mesh.normals = (Vector3[])sharedMesh.normals.Clone(); mesh.colors = (Color[])sharedMesh.colors.Clone(); mesh.subMeshCount = sharedMesh.subMeshCount;
            mesh.RecalculateBounds();
        }
    }

    public enum LineAlignment { View, TransformZ }

    public class LineRenderer : Renderer
    {
        public bool useWorldSpace = true, loop;
        public LineAlignment alignment;
        public int positionCount;
        public float startWidth, endWidth, widthMultiplier = 1f;
        public Color startColor, endColor;
        [SerializeField] List<Vector3> positions = new List<Vector3>();
        /// <summary>
        /// Unity logs an error for an index at or past positionCount and ignores it. This stub
        /// grows its list with zero points up to the index and leaves positionCount unchanged.
        /// </summary>
        public void SetPosition(int i, Vector3 p) { while (positions.Count <= i) positions.Add(Vector3.zero); positions[i] = p; }
        public void SetPositions(Vector3[] ps) { positions = ps.ToList(); positionCount = ps.Length; }
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f, minVertexDistance = .1f, widthMultiplier = 1f;
        public AnimationCurve widthCurve = new AnimationCurve();
        public Gradient colorGradient = new Gradient();
    }

    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
    public enum LightType { Spot, Directional, Point }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = .3f;
        public RenderTexture targetTexture;
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        /// <summary>The enabled camera tagged MainCamera.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        /// <summary>The camera rendering right now: none, since nothing renders.</summary>
        public static Camera current => null;
        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        /// <summary>
        /// Unity renders the camera's view here, into targetTexture when it has one. This stub
        /// draws nothing, so a target texture stays as it was.
        /// </summary>
        public void Render() { }
        /// <summary>Perspective projection: pixels from the bottom left, z the distance along the view.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad) * l.z, aspect = pixelWidth / (float)pixelHeight;
            if (Mathf.Abs(h) < 1E-6f) h = 1E-6f;
            return new Vector3((l.x / (h * aspect) + 1f) * .5f * pixelWidth, (l.y / h + 1f) * .5f * pixelHeight, l.z);
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f;
    }

    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows) { }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum IndexFormat { UInt16, UInt32 }
}
