// Stand-in for the Unity engine (plain, for running the plugin outside the game): rendering types.
// Camera.onPostRender is how a host sees each draw.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On = 1, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum LightType { Point = 2 }
    public enum CameraClearFlags { Skybox = 1, Depth = 3 }
    public enum PrimitiveType { Cube = 3, Quad = 5 }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private List<int[]> _triangles = new List<int[]> { new int[0] };

        public Vector3[] vertices => (Vector3[])_vertices.Clone();
        public Vector3[] normals => (Vector3[])_normals.Clone();
        public Vector2[] uv => (Vector2[])_uv.Clone();
        public Bounds bounds { get; private set; }

        public int subMeshCount
        {
            get => _triangles.Count;
            set
            {
                while (_triangles.Count < value) _triangles.Add(new int[0]);
                _triangles.RemoveRange(value, _triangles.Count - value);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();

        // Only channel 0 is kept.
        public void SetUVs(int channel, List<Vector2> uvs) => _uv = channel == 0 ? uvs.ToArray() : _uv;

        public void SetTriangles(List<int> triangles, int submesh)
        {
            _triangles[submesh] = triangles.ToArray();
            RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => (int[])_triangles[submesh].Clone();

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = _vertices[0], hi = lo;
            foreach (Vector3 v in _vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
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
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> BuiltIn = new Dictionary<string, Shader>();
        internal readonly string[] properties;

        private Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        public static Shader Find(string name)
        {
            if (BuiltIn.Count == 0)
            {
                foreach (Shader s in new[]
                {
                    new Shader("Standard", "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor"),
                    new Shader("Unlit/Color", "_Color"),
                    new Shader("Unlit/Texture", "_MainTex"),
                    new Shader("Sprites/Default", "_Color", "_MainTex"),
                }) BuiltIn[s.name] = s;
            }
            return BuiltIn.TryGetValue(name, out Shader found) ? found : null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        private readonly Shader _shader;

        public Material(Shader shader)
        {
            _shader = shader;
            if (HasProperty("_Color")) SetColor("_Color", Color.white);
        }

        public bool HasProperty(string name) => _shader != null && _shader.properties.Contains(name);
        public void SetColor(string name, Color value) => _properties[name] = value;
        public Color GetColor(string name) => Get<Color>(name);
        public void SetFloat(string name, float value) => _properties[name] = value;
        public void SetTexture(string name, Texture value) => _properties[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => Get<Vector2>("_MainTex_Offset"); set => _properties["_MainTex_Offset"] = value; }

        private T Get<T>(string name) => _properties.TryGetValue(name, out object v) && v is T t ? t : default;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;

        /// <summary>
        /// The format and mip-chain arguments are ignored; every texture here is just a color array
        /// of width * height.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true) => Reinitialize(width, height);

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
            return true;
        }

        public void SetPixels(Color[] colors) => colors.CopyTo(_pixels, 0);

        /// <summary>
        /// Apply does nothing here, while in Unity it uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class ImageConversion
    {
        // Decodes PNG or JPEG into the texture, resized to the image; rows are stored bottom-up as in Unity.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var pixels = new Color[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int i = ((img.Height - 1 - y) * img.Width + x) * 4;
                    pixels[y * img.Width + x] = new Color(img.Data[i] / 255f, img.Data[i + 1] / 255f, img.Data[i + 2] / 255f, img.Data[i + 3] / 255f);
                }
            tex.Reinitialize(img.Width, img.Height);
            tex.SetPixels(pixels);
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// Depth and format are ignored here, Create always reports success and Release frees
        /// nothing, since no GPU surface exists.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }

        public bool Create() => true;
        public void Release() { }
    }

    public static class GL
    {
        // The stand-in draws no pixels, so there is nothing to clear.
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        // Raised after each Render call; the host reads the camera's pose, rect, fov and target.
        public static CameraCallback onPostRender;

        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        /// <summary>
        /// main is the first enabled camera of any kind here; Unity picks the first enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);

        /// <summary>
        /// Unlike Unity, Render draws nothing into targetTexture; it only raises onPostRender.
        /// </summary>
        public void Render() => onPostRender?.Invoke(this);
    }

    public struct LayerMask
    {
        /// <summary>
        /// Only the built-in layer names resolve here; Unity also resolves layer names defined in
        /// the project, and unknown names give -1 in both.
        /// </summary>
        public static int NameToLayer(string layerName) =>
            Array.IndexOf(new[] { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" }, layerName) is int i && i != 3 ? i : -1;
    }

    public partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            bool cube = type == PrimitiveType.Cube;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var norms = new List<Vector3>();
            var tris = new List<int>();
            // Each face: corners n/2 +- a/2 +- b/2 with a x b = -n, so the triangles wind clockwise from outside.
            Vector3[] faces = cube
                ? new[] { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left }
                : new[] { Vector3.back };
            foreach (Vector3 n in faces)
            {
                Vector3 b = n.y != 0f ? Vector3.forward : Vector3.up, a = Vector3.Cross(n, b);
                Vector3 c = cube ? n * 0.5f : Vector3.zero;
                int o = verts.Count;
                for (int i = 0; i < 4; i++)
                {
                    float u = i & 1, v = i >> 1;
                    verts.Add(c + a * (u - 0.5f) + b * (v - 0.5f));
                    uvs.Add(new Vector2(u, v));
                    norms.Add(n);
                }
                tris.AddRange(new[] { o, o + 3, o + 1, o + 3, o, o + 2 });
            }
            var mesh = new Mesh { name = cube ? "Cube" : "Quad" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetNormals(norms);
            mesh.SetTriangles(tris, 0);

            var go = new GameObject(cube ? "Cube" : "Quad");
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            // Unity's quad primitive carries a MeshCollider; this stub gives it a BoxCollider with
            // zero depth instead.
            go.AddComponent<BoxCollider>().size = cube ? Vector3.one : new Vector3(1f, 1f, 0f);
            return go;
        }
    }
}
