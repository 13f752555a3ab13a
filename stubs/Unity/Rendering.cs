// Stand-in for the host engine's rendering (UnityEngine meshes, renderers, materials, textures, sprites, audio clips): they hold their data; nothing is drawn or played.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private readonly List<int[]> _subMeshes = new List<int[]> { new int[0] };

        public Rendering.IndexFormat indexFormat { get; set; }
        public Il2CppStructArray<Vector3> normals { get; set; } = new Vector3[0];
        public Il2CppStructArray<BoneWeight> boneWeights { get; set; } = new BoneWeight[0];
        public Il2CppStructArray<Matrix4x4> bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        public Il2CppStructArray<Vector3> vertices
        {
            get => (Vector3[])_vertices.Clone();
            set { _vertices = value != null ? (Vector3[])((Vector3[])value).Clone() : new Vector3[0]; RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count < value) _subMeshes.Add(new int[0]); while (_subMeshes.Count > Math.Max(value, 1)) _subMeshes.RemoveAt(_subMeshes.Count - 1); }
        }

        public void SetTriangles(int[] triangles, int submesh) => _subMeshes[submesh] = (int[])triangles.Clone();
        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var tris in _subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(_vertices[tris[i + 1]] - _vertices[tris[i]], _vertices[tris[i + 2]] - _vertices[tris[i]]);
                    n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Il2CppReferenceArray<Material> sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value != null ? (Material[])((Material[])value).Clone() : new Material[0]; }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }

        protected virtual Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;

        // The mesh's box carried into the world through the transform.
        public Bounds bounds
        {
            get
            {
                Mesh m = DrawnMesh;
                Bounds local = m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero);
                Vector3 c = local.center, e = local.extents;
                var w = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    w.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return w;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        protected override Mesh DrawnMesh => sharedMesh;
    }

    public class Shader : Object
    {
        // The shaders a project built on the lit pipeline ships.
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            // Only these two names resolve, while Unity finds any shader included in the build, so
            // other names that work there give null here.
            if (name != "Universal Render Pipeline/Lit" && name != "Standard") return null;
            if (!Known.TryGetValue(name, out Shader s) || s == null) { s = new Shader { name = name }; DontDestroyOnLoad(s); Known[name] = s; }
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public Material(Shader shader) { this.shader = shader; }

        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : Color.white;
        public void SetFloat(string name, float value) => _floats[name] = value;
    }

    // The primitive meshes and the default material CreatePrimitive hands out.
    internal static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> Meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material _default;

        internal static Material DefaultMaterial
        {
            get { if (_default == null) { _default = new Material(Shader.Find("Standard")) { name = "Default-Material" }; Object.DontDestroyOnLoad(_default); } return _default; }
        }

        // A unit box for every type (a cylinder is two high), which is what bounds and colliders read.
        internal static Mesh Get(PrimitiveType type)
        {
            if (Meshes.TryGetValue(type, out Mesh m) && m != null) return m;
            // Every primitive, sphere and capsule included, gets eight vertices and twelve
            // triangles, so vertexCount, GetTriangles and normals differ from Unity's rounded
            // meshes, though the box extents match their bounds.
            Vector3 e = type == PrimitiveType.Cylinder ? new Vector3(0.5f, 1f, 0.5f) : new Vector3(0.5f, 0.5f, 0.5f);
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
            m = new Mesh { name = type.ToString(), vertices = v };
            m.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            Object.DontDestroyOnLoad(m);
            return Meshes[type] = m;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;
        public TextureFormat format { get; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            _pixels = new Color32[width * height];
        }

        public void SetPixels32(Il2CppStructArray<Color32> colors) => _pixels = (Color32[])((Color32[])colors).Clone();
        public void Apply() { }

        // Reads the active render texture, which holds nothing here: the pixels come back black.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    if (x + destX < width && y + destY < height) _pixels[(y + destY) * width + x + destX] = new Color32(0, 0, 0, 255);
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        // Nothing is rendered, so only the PNG signature comes back.
        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex) => new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            float[] d = data;
            if (d == null || offsetSamples < 0 || offsetSamples * channels + d.Length > _data.Length) return false;
            Array.Copy(d, 0, _data, offsetSamples * channels, d.Length);
            return true;
        }
    }
}
