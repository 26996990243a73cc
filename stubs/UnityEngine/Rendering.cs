// Stand-in for the Unity engine's rendering types (meshes, materials, renderers): the engine cannot be had
// here, and nothing is drawn. Each keeps the values it is given, so the mod's models and effects can be
// built and read back.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public Bounds bounds;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Shader : Object { }

    public class Material : Object
    {
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { Clone.CopyFields(source, this, new Dictionary<object, object>()); name = source.name; }
        Material() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        [SerializeField] bool enabled_ = true;
        public Material sharedMaterial;
        public bool enabled { get => enabled_; set => enabled_ = value; }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        public bool useWorldSpace = true;
        public int positionCount;
        public float startWidth, endWidth;
        public Color startColor, endColor;
        [SerializeField] List<Vector3> positions = new List<Vector3>();
        public void SetPosition(int i, Vector3 p) { while (positions.Count <= i) positions.Add(Vector3.zero); positions[i] = p; }
        public Vector3 GetPosition(int i) => i < positions.Count ? positions[i] : Vector3.zero;
    }
}
