// Stand-in for Unity's renderers, meshes, materials, shaders and textures: plain holders, nothing is drawn; only what the game calls.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2 }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = Array.Empty<Material>();
        public bool forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        // Property blocks are runtime state, as in Unity: not copied by Instantiate. Key -1 is the whole renderer.
        [NonSerialized] Dictionary<int, MaterialPropertyBlock> blocks;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new[] { value }; else m_Materials[0] = value; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public virtual Bounds localBounds => new Bounds(Vector3.zero, Vector3.zero);
        public virtual Bounds bounds => WorldBounds(localBounds, transform.localToWorldMatrix);

        internal static Bounds WorldBounds(Bounds local, Matrix4x4 toWorld)
        {
            var result = new Bounds(toWorld.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                        result.Encapsulate(toWorld.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3(x, y, z))));
            return result;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetBlock(-1, properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetBlock(materialIndex, properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetBlock(-1, dest);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetBlock(materialIndex, dest);

        void SetBlock(int key, MaterialPropertyBlock properties)
        {
            blocks ??= new Dictionary<int, MaterialPropertyBlock>();
            if (properties == null || properties.isEmpty) { blocks.Remove(key); return; }
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            blocks[key] = copy;
        }
        void GetBlock(int key, MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (blocks != null && blocks.TryGetValue(key, out var stored)) dest.CopyFrom(stored);
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds localBounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh != null ? mesh.bounds : base.localBounds;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh m_Mesh;
        public bool updateWhenOffscreen;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public override Bounds localBounds => m_Mesh != null ? m_Mesh.bounds : base.localBounds;

        // The pose is not animated here, so the baked mesh is the shared mesh as it stands.
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (m_Mesh != null) mesh.CopyFrom(m_Mesh);
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public sealed class Mesh : Object
    {
        [NonSerialized] Vector3[] vertexData = Array.Empty<Vector3>();
        [NonSerialized] List<int[]> submeshes = new() { Array.Empty<int>() };
        [NonSerialized] Vector3[] normalData = Array.Empty<Vector3>();
        [NonSerialized] Bounds meshBounds;

        public Mesh() { }

        public Bounds bounds { get => meshBounds; set => meshBounds = value; }
        public int subMeshCount => submeshes.Count;
        /// <summary>
        /// Shrinking the vertex array is not checked against the existing triangles here. Unity
        /// reports an error when the triangles reference vertices past the new count.
        /// </summary>
        public Vector3[] vertices { get => (Vector3[])vertexData.Clone(); set => vertexData = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in submeshes) all.AddRange(s); return all.ToArray(); }
            set { submeshes = new List<int[]> { CheckedIndices(value ?? Array.Empty<int>()) }; RecalculateBounds(); }
        }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        /// <summary>
        /// A submesh index past the count grows the list with empty submeshes here. Unity rejects
        /// an index not below subMeshCount, which must be raised first.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            while (submeshes.Count <= submesh) submeshes.Add(Array.Empty<int>());
            submeshes[submesh] = CheckedIndices(inTriangles?.ToArray() ?? Array.Empty<int>());
            RecalculateBounds();
        }

        int[] CheckedIndices(int[] indices)
        {
            if (indices.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            foreach (int i in indices)
                if (i < 0 || i >= vertexData.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            return indices;
        }

        public void RecalculateBounds()
        {
            if (vertexData.Length == 0) { meshBounds = default; return; }
            var b = new Bounds(vertexData[0], Vector3.zero);
            foreach (var v in vertexData) b.Encapsulate(v);
            meshBounds = b;
        }

        public void RecalculateNormals()
        {
            var sums = new Vector3[vertexData.Length];
            foreach (var s in submeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = vertexData[s[i]], b = vertexData[s[i + 1]], c = vertexData[s[i + 2]];
                    var n = Vector3.Cross(b - a, c - a);
                    sums[s[i]] += n; sums[s[i + 1]] += n; sums[s[i + 2]] += n;
                }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            normalData = sums;
        }

        internal void CopyFrom(Mesh source)
        {
            vertexData = (Vector3[])source.vertexData.Clone();
            normalData = (Vector3[])source.normalData.Clone();
            submeshes = source.submeshes.ConvertAll(s => (int[])s.Clone());
            meshBounds = source.meshBounds;
        }

        // Blank primitive meshes carrying the unit bounds of Unity's built-in primitives, shared as Unity shares them.
        static readonly Dictionary<PrimitiveType, Mesh> primitives = new();
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out var cached) && cached != null) return cached;
            var size = type switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1, 2, 1),
                PrimitiveType.Plane => new Vector3(10, 0, 10),
                PrimitiveType.Quad => new Vector3(1, 1, 0),
                _ => Vector3.one
            };
            var mesh = new Mesh { name = type.ToString(), meshBounds = new Bounds(Vector3.zero, size) };
            return primitives[type] = mesh;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new();
        static readonly Dictionary<string, int> propertyIds = new();

        Shader(string name) { this.name = name; }

        // Every shader name resolves to a blank placeholder, made once per name.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (found.TryGetValue(name, out var shader) && shader != null) return shader;
            return found[name] = new Shader(name);
        }

        public static int PropertyToID(string name)
        {
            lock (propertyIds)
            {
                if (!propertyIds.TryGetValue(name, out int id)) propertyIds[name] = id = propertyIds.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        [NonSerialized] Dictionary<int, object> values = new();
        [NonSerialized] Dictionary<int, Vector2> scales = new(), offsets = new();
        [NonSerialized] HashSet<string> keywords = new();
        [NonSerialized] Shader shaderValue;

        public Material(Shader shader) { shaderValue = shader; }
        public Material(Material source)
        {
            shaderValue = source.shaderValue;
            name = source.name;
            values = new Dictionary<int, object>(source.values);
            scales = new Dictionary<int, Vector2>(source.scales);
            offsets = new Dictionary<int, Vector2>(source.offsets);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get => shaderValue; set => shaderValue = value; }

        /// <summary>
        /// The main colour and texture go to _BaseColor or _BaseMap only once those already hold a
        /// value, and to _Color or _MainTex otherwise. Unity picks the shader's main property, so
        /// on a URP Lit material the first colour set writes _BaseColor, not _Color as here.
        /// </summary>
        int MainColor => values.ContainsKey(Shader.PropertyToID("_BaseColor")) ? Shader.PropertyToID("_BaseColor") : Shader.PropertyToID("_Color");
        int MainTexture => values.ContainsKey(Shader.PropertyToID("_BaseMap")) ? Shader.PropertyToID("_BaseMap") : Shader.PropertyToID("_MainTex");
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Texture mainTexture { get => GetTexture(MainTexture); set => SetTexture(MainTexture, value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// HasProperty is true here only for properties already given a value. Unity answers from
        /// the shader, so a property the shader declares counts even before it is set.
        /// </summary>
        public bool HasProperty(int nameID) => values.ContainsKey(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        /// <summary>
        /// An unset colour reads as default, with all channels zero, here. Unity returns the
        /// default value the shader declares for that property.
        /// </summary>
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => values.TryGetValue(nameID, out var v) ? v as Texture : null;
        public void SetTextureScale(string name, Vector2 value) => scales[Shader.PropertyToID(name)] = value;
        public Vector2 GetTextureScale(string name) => scales.TryGetValue(Shader.PropertyToID(name), out var v) ? v : Vector2.one;
        public void SetTextureOffset(string name, Vector2 value) => offsets[Shader.PropertyToID(name)] = value;
        public Vector2 GetTextureOffset(string name) => offsets.TryGetValue(Shader.PropertyToID(name), out var v) ? v : Vector2.zero;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new();

        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => values[nameID] = value;
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var pair in other.values) values[pair.Key] = pair.Value; }
    }

    public class Texture : Object
    {
        [NonSerialized] internal int widthValue, heightValue;
        public int width => widthValue;
        public int height => heightValue;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        [NonSerialized] Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            widthValue = width; heightValue = height; format = textureFormat;
            pixels = new Color[width * height];
        }

        public TextureFormat format { get; }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4) { name = "UnityWhite" };
                Array.Fill(white.pixels, Color.white);
                return white;
            }
        }

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp) { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
            else { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            return y * width + x;
        }
        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }
        /// <summary>
        /// Apply does nothing here, as there is no GPU copy; in Unity it uploads the pixel changes
        /// to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            widthValue = width; heightValue = height; this.depth = depth; this.format = format;
        }
        public int depth { get; }
        public RenderTextureFormat format { get; }
        /// <summary>
        /// Create reports success without allocating anything here, where Unity allocates the
        /// texture on the GPU.
        /// </summary>
        public bool Create() => true;
        public void Release() { }

        static RenderTexture activeTexture;
        public static RenderTexture active { get => activeTexture; set => activeTexture = value; }
        static RenderTexture() { PlayerLoop.Resetting += () => activeTexture = null; }
    }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows = LightShadows.None;
    }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] List<Vector3> m_Positions = new() { Vector3.zero, new Vector3(0, 0, 1) };
        public bool useWorldSpace = true;
        public float startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int numCapVertices;

        public int positionCount
        {
            get => m_Positions.Count;
            set
            {
                value = Math.Max(0, value);
                if (value < m_Positions.Count) m_Positions.RemoveRange(value, m_Positions.Count - value);
                while (m_Positions.Count < value) m_Positions.Add(Vector3.zero);
            }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Count) throw new ArgumentOutOfRangeException(nameof(index), "LineRenderer.SetPosition index out of bounds!");
            m_Positions[index] = position;
        }

        public override Bounds localBounds
        {
            get
            {
                if (m_Positions.Count == 0) return base.localBounds;
                var toLocal = transform.worldToLocalMatrix;
                Vector3 Local(Vector3 p) => useWorldSpace ? toLocal.MultiplyPoint3x4(p) : p;
                var b = new Bounds(Local(m_Positions[0]), Vector3.zero);
                foreach (var p in m_Positions) b.Encapsulate(Local(p));
                return b;
            }
        }
    }

    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public float characterSize = 1f;
        public TextAnchor anchor = TextAnchor.UpperLeft;
        public TextAlignment alignment = TextAlignment.Left;
        public Color color = Color.white;
    }

    public static class SystemInfo
    {
        // A real device is reported so the game's presentation code runs against the plain holders.
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
        public static bool graphicsUVStartsAtTop => true;
    }

    public static class Graphics
    {
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { if (buffer == null) throw new ArgumentNullException(nameof(buffer)); }
        /// <summary>
        /// Blit does nothing here. In Unity it draws the source into the destination through the
        /// material, so the destination's contents change.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }

    public static class GL
    {
        // Vulkan convention: reversed depth in [0, 1], and y flipped when drawing into a texture.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            var m = proj;
            for (int c = 0; c < 4; c++)
            {
                if (renderIntoTexture) m[1, c] = -proj[1, c];
                m[2, c] = -0.5f * proj[2, c] + 0.5f * proj[3, c];
            }
            return m;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }

    // Records nothing: commands are accepted and dropped, as there is no GPU.
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        public void Clear() { }
        public void Release() { }
        public void Dispose() { }
        public void SetRenderTarget(RenderTexture rt) { }
        public void SetViewport(Rect pixelRect) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) { }
    }
}
