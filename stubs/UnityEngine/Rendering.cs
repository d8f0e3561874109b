// Stand-in for UnityEngine's rendering assets and components (Mesh, Material, Shader, Texture2D, Sprite, Font, MeshFilter, Renderer) and UnityEngine.Rendering enums: they keep what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum CullMode { Off = 0 }
    public enum RenderQueue { Transparent = 3000 }
    public enum ShaderPropertyType { Float = 2, Texture = 4 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector2[] m_UV = new Vector2[0];
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        private Bounds m_Bounds;

        public IndexFormat indexFormat { get; set; }

        public Mesh() { }

        internal override void AfterCopy()
        {
            m_Vertices = (Vector3[])m_Vertices.Clone();
            m_Normals = (Vector3[])m_Normals.Clone();
            m_UV = (Vector2[])m_UV.Clone();
            var subs = new List<int[]>();
            foreach (int[] s in m_SubMeshes) subs.Add((int[])s.Clone());
            m_SubMeshes = subs;
        }

        public int vertexCount { get { return m_Vertices.Length; } }
        public Vector3[] vertices { get { return (Vector3[])m_Vertices.Clone(); } set { m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; } }
        public Vector3[] normals { get { return (Vector3[])m_Normals.Clone(); } set { m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; } }
        public Vector2[] uv { get { return (Vector2[])m_UV.Clone(); } set { m_UV = value != null ? (Vector2[])value.Clone() : new Vector2[0]; } }
        public Bounds bounds { get { return m_Bounds; } set { m_Bounds = value; } }

        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                if (value < 0) value = 0;
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
            }
        }

        public void SetVertices(List<Vector3> inVertices) { m_Vertices = inVertices != null ? inVertices.ToArray() : new Vector3[0]; }
        public void SetVertices(Vector3[] inVertices) { vertices = inVertices; }
        public void SetNormals(List<Vector3> inNormals) { m_Normals = inNormals != null ? inNormals.ToArray() : new Vector3[0]; }
        public void SetNormals(Vector3[] inNormals) { normals = inNormals; }
        /// <summary>
        /// In this stub, UV channels other than 0 are ignored without an error, and the array
        /// overload below does the same; Unity stores UVs for channels 0 through 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_UV = uvs != null ? uvs.ToArray() : new Vector2[0]; }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            // Unity logs these errors and leaves the mesh unchanged.
            if (submesh < 0 || submesh >= m_SubMeshes.Count) { Console.Error.WriteLine("[UnityEngine] Failed setting triangles. Submesh index is out of bounds."); return; }
            int[] copy = triangles != null ? (int[])triangles.Clone() : new int[0];
            foreach (int i in copy)
                if (i < 0 || i >= m_Vertices.Length) { Console.Error.WriteLine("[UnityEngine] Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
            m_SubMeshes[submesh] = copy;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) { SetTriangles(triangles != null ? triangles.ToArray() : null, submesh, calculateBounds); }
        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) { Console.Error.WriteLine("[UnityEngine] Failed getting triangles. Submesh index is out of bounds."); return new int[0]; }
            return (int[])m_SubMeshes[submesh].Clone();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            m_Bounds = b;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>();
        private readonly List<KeyValuePair<string, ShaderPropertyType>> m_Properties = new List<KeyValuePair<string, ShaderPropertyType>>();

        // The queue a material takes when it sets none; 2000 is Geometry.
        public int renderQueue { get; set; } = 2000;

        private Shader() { }

        // The same shader object for the same name, so the host can declare its properties once.
        public static Shader Find(string name)
        {
            // For a name not seen before, this stub creates and caches a new shader; Unity's
            // Shader.Find returns null when no shader of that name exists.
            if (name == null) return null;
            Shader s;
            if (!_byName.TryGetValue(name, out s)) { s = new Shader(); s.name = name; _byName[name] = s; }
            return s;
        }

        // Host hook: declares a property of the shader, as the game's shaders define them.
        public void AddProperty(string propertyName, ShaderPropertyType type)
        {
            for (int i = 0; i < m_Properties.Count; i++) if (m_Properties[i].Key == propertyName) return;
            m_Properties.Add(new KeyValuePair<string, ShaderPropertyType>(propertyName, type));
        }
        internal bool Declares(string propertyName)
        {
            foreach (var p in m_Properties) if (p.Key == propertyName) return true;
            return false;
        }
        internal IEnumerable<KeyValuePair<string, ShaderPropertyType>> Properties { get { return m_Properties; } }

        public int GetPropertyCount() { return m_Properties.Count; }
        public string GetPropertyName(int propertyIndex) { return m_Properties[propertyIndex].Key; }
        public ShaderPropertyType GetPropertyType(int propertyIndex) { return m_Properties[propertyIndex].Value; }
    }

    public class Material : Object
    {
        private Shader m_Shader;
        private int m_RenderQueue = -1;
        private Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        private Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        private Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        private Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        private List<string> m_Keywords = new List<string>();

        public bool enableInstancing { get; set; }

        public Material(Shader shader) { m_Shader = shader; name = ""; }
        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            name = source.name;
            m_RenderQueue = source.m_RenderQueue;
            enableInstancing = source.enableInstancing;
            m_Floats = new Dictionary<string, float>(source.m_Floats);
            m_Colors = new Dictionary<string, Color>(source.m_Colors);
            m_Textures = new Dictionary<string, Texture>(source.m_Textures);
            m_Tags = new Dictionary<string, string>(source.m_Tags);
            m_Keywords = new List<string>(source.m_Keywords);
        }

        internal override void AfterCopy()
        {
            m_Floats = new Dictionary<string, float>(m_Floats);
            m_Colors = new Dictionary<string, Color>(m_Colors);
            m_Textures = new Dictionary<string, Texture>(m_Textures);
            m_Tags = new Dictionary<string, string>(m_Tags);
            m_Keywords = new List<string>(m_Keywords);
        }

        public Shader shader { get { return m_Shader; } set { m_Shader = value; } }

        // -1 means "the shader's queue", as in Unity.
        public int renderQueue
        {
            get { return m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000); }
            set { m_RenderQueue = value; }
        }

        // A property exists when the shader declares it or a value has been set on this material.
        public bool HasProperty(string name)
        {
            if (name == null) return false;
            return (m_Shader != null && m_Shader.Declares(name)) || m_Floats.ContainsKey(name) || m_Colors.ContainsKey(name) || m_Textures.ContainsKey(name);
        }

        public void SetFloat(string name, float value) { m_Floats[name] = value; }
        public float GetFloat(string name) { float v; return m_Floats.TryGetValue(name, out v) ? v : 0f; }

        public void SetColor(string name, Color value) { m_Colors[name] = value; }
        public Color GetColor(string name) { Color v; return m_Colors.TryGetValue(name, out v) ? v : default(Color); }

        public void SetTexture(string name, Texture value) { m_Textures[name] = value; }
        public Texture GetTexture(string name) { Texture v; return m_Textures.TryGetValue(name, out v) ? v : null; }

        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            if (m_Shader != null)
                foreach (var p in m_Shader.Properties) if (p.Value == ShaderPropertyType.Texture) names.Add(p.Key);
            foreach (string k in m_Textures.Keys) if (!names.Contains(k)) names.Add(k);
            return names.ToArray();
        }

        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_Keywords.Remove(keyword); }

        public void SetOverrideTag(string tag, string val) { m_Tags[tag] = val; }
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] m_Pixels;

        public TextureFormat format { get; private set; }

        /// <summary>
        /// This stub ignores mipChain and keeps only a single level of pixels; in Unity, passing
        /// true gives the texture a full mipmap chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat; name = "";
            m_Pixels = new Color[Math.Max(0, width * height)];
        }

        internal override void AfterCopy() { m_Pixels = (Color[])m_Pixels.Clone(); }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = colors[i];
        }

        /// <summary>
        /// Both Apply overloads do nothing here; in Unity, Apply uploads the changed pixels to the
        /// GPU and can rebuild the mipmaps.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect { get { return rect; } }
        // In pixels from the rect's bottom-left corner, as in Unity.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        /// <summary>
        /// This stub always returns false; Unity returns true when the sprite has been packed into
        /// an atlas.
        /// </summary>
        public bool packed { get { return false; } }

        private Sprite() { }

        /// <summary>
        /// This stub ignores extrude and meshType and generates no sprite mesh; in Unity, these
        /// arguments shape the mesh built for the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default(Vector4))
        {
            if (texture == null) return null;
            var s = new Sprite();
            s.texture = texture;
            s.rect = rect;
            s.pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            s.pixelsPerUnit = pixelsPerUnit;
            s.border = border;
            s.name = "";
            return s;
        }
    }

    public sealed class Font : Object
    {
        public Material material { get; set; }

        public Font() { name = ""; }
        public Font(string name) { this.name = name; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set { m_Materials = new[] { value }; }
        }
        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }
    }

    public class MeshRenderer : Renderer
    {
    }
}
