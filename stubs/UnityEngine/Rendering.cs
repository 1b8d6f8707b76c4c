// Plain stand-in for Unity's rendering data: Shader, Material, MaterialPropertyBlock, Texture2D, Mesh, renderers, AssetBundle, Resources.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>A shader known by name. Shaders exist only once registered (Shader.Register); Find gives null for other names.</summary>
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_registry = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_propertyIds = new Dictionary<string, int>();
        private static readonly List<string> s_propertyNames = new List<string>();
        private readonly List<(string Name, ShaderPropertyType Type)> m_properties = new List<(string, ShaderPropertyType)>();

        /// <summary>Host API: registers (or returns) the shader with this name.</summary>
        public static Shader Register(string name)
        {
            if (!s_registry.TryGetValue(name, out Shader shader)) s_registry[name] = shader = new Shader { name = name };
            return shader;
        }

        /// <summary>Host API: declares a property of this shader.</summary>
        public Shader AddProperty(string propertyName, ShaderPropertyType type)
        {
            if (FindPropertyIndex(propertyName) < 0) m_properties.Add((propertyName, type));
            return this;
        }

        public static Shader Find(string name) => name != null && s_registry.TryGetValue(name, out Shader shader) ? shader : null;

        public static int PropertyToID(string name)
        {
            if (s_propertyIds.TryGetValue(name, out int id)) return id;
            s_propertyNames.Add(name);
            return s_propertyIds[name] = s_propertyNames.Count;
        }

        internal static string PropertyName(int id) => id > 0 && id <= s_propertyNames.Count ? s_propertyNames[id - 1] : null;

        /// <summary>
        /// This is always true in this stub, while Unity reports false for a shader that cannot run
        /// on the current hardware.
        /// </summary>
        public bool isSupported => true;
        public int GetPropertyCount() => m_properties.Count;
        public int FindPropertyIndex(string propertyName) => m_properties.FindIndex(p => p.Name == propertyName);
        public string GetPropertyName(int index) => m_properties[index].Name;
        public ShaderPropertyType GetPropertyType(int index) => m_properties[index].Type;
        internal override Object CloneAsset() => this;
    }

    /// <summary>Property values by id, shared by Material and MaterialPropertyBlock.</summary>
    [Serializable]
    public partial class PropertyValues
    {
        internal Dictionary<int, object> values = new Dictionary<int, object>();
        internal PropertyValues Copy() => new PropertyValues { values = new Dictionary<int, object>(values) };
        internal T Get<T>(int id, T fallback) => values.TryGetValue(id, out object v) && v is T t ? t : fallback;
    }

    public partial class Material : Object
    {
        private Shader m_shader;
        private PropertyValues m_values = new PropertyValues();
        private HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) { m_shader = shader; name = shader != null ? shader.name : ""; }

        public Material(Material source)
        {
            m_shader = source.m_shader;
            CopyPropertiesFromMaterial(source);
            name = source.name;
        }

        public Shader shader { get => m_shader; set => m_shader = value; }
        /// <summary>
        /// Unity's getter gives the shader's queue when the material sets no queue of its own,
        /// while this stub returns -1 until a value is assigned.
        /// </summary>
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public void CopyPropertiesFromMaterial(Material source)
        {
            m_values = source.m_values.Copy();
            m_keywords = new HashSet<string>(source.m_keywords);
            renderQueue = source.renderQueue;
        }

        internal override Object CloneAsset() => new Material(this);

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// Unity asks only the shader, but this stub also returns true for any id that a value was
        /// set on, even if the shader never declared that property.
        /// </summary>
        public bool HasProperty(int id) => m_values.values.ContainsKey(id) || (m_shader != null && m_shader.FindPropertyIndex(Shader.PropertyName(id)) >= 0);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => m_values.values[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => m_values.values.TryGetValue(id, out object v) ? Convert.ToSingle(v) : 0f;
        public void SetInteger(string name, int value) => SetInteger(Shader.PropertyToID(name), value);
        public void SetInteger(int id, int value) => m_values.values[id] = value;
        public int GetInteger(string name) => GetInteger(Shader.PropertyToID(name));
        public int GetInteger(int id) => m_values.values.TryGetValue(id, out object v) ? Convert.ToInt32(v) : 0;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => m_values.values[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => m_values.Get(id, Color.white);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => m_values.values[id] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => m_values.Get(id, Vector4.zero);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => m_values.values[id] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => m_values.Get<Texture>(id, null);
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal PropertyValues m_values = new PropertyValues();
        public bool isEmpty => m_values.values.Count == 0;
        public bool HasProperty(int id) => m_values.values.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void Clear() => m_values.values.Clear();
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => m_values.values[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => m_values.values.TryGetValue(id, out object v) ? Convert.ToSingle(v) : 0f;
        public void SetInteger(string name, int value) => SetInteger(Shader.PropertyToID(name), value);
        public void SetInteger(int id, int value) => m_values.values[id] = value;
        public int GetInteger(string name) => GetInteger(Shader.PropertyToID(name));
        public int GetInteger(int id) => m_values.values.TryGetValue(id, out object v) ? Convert.ToInt32(v) : 0;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => m_values.values[id] = value;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20, RGBAHalf = 17, RFloat = 18 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public partial class Texture2D : Texture
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// The mipChain and linear arguments are ignored, so the texture keeps no mip levels and no
        /// color-space flag.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            m_pixels = new Color[width * height];
        }

        public TextureFormat format { get; private set; }
        internal override Object CloneAsset() { var copy = (Texture2D)base.CloneAsset(); copy.m_pixels = (Color[])m_pixels.Clone(); return copy; }

        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge. Unity clamps or repeats them
        /// according to wrapMode, which this stub never reads.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color; }
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < colors.Length && i < m_pixels.Length; i++) m_pixels[i] = colors[i]; }
        /// <summary>
        /// Apply does nothing in this stub, where Unity uploads the pixels to the GPU; GetPixel
        /// already sees SetPixel changes at once.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public partial class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Color[] m_colors = new Color[0];
        private int[] m_triangles = new int[0];
        private Dictionary<int, Vector4[]> m_uvs = new Dictionary<int, Vector4[]>();
        private Bounds m_bounds;

        internal override Object CloneAsset()
        {
            var copy = (Mesh)base.CloneAsset();
            copy.m_uvs = new Dictionary<int, Vector4[]>(m_uvs);
            return copy;
        }

        public int vertexCount => m_vertices.Length;
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = (Color[])value.Clone(); }
        public Color32[] colors32 { get => Array.ConvertAll(m_colors, c => (Color32)c); set => m_colors = Array.ConvertAll(value, c => (Color)c); }
        public Vector2[] uv { get => Array.ConvertAll(UVs(0), v => new Vector2(v.x, v.y)); set => m_uvs[0] = Array.ConvertAll(value, v => new Vector4(v.x, v.y, 0f, 0f)); }
        /// <summary>
        /// Unity recalculates bounds when triangles are assigned, but this stub does not. Bounds
        /// stay as they were set until RecalculateBounds is called.
        /// </summary>
        public int[] triangles { get => (int[])m_triangles.Clone(); set => m_triangles = (int[])value.Clone(); }
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }

        private Vector4[] UVs(int channel) => m_uvs.TryGetValue(channel, out Vector4[] uvs) ? uvs : new Vector4[0];

        public void Clear() { m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_colors = new Color[0]; m_triangles = new int[0]; m_uvs = new Dictionary<int, Vector4[]>(); }
        public void SetVertices(List<Vector3> vertices) => m_vertices = vertices.ToArray();
        public void SetColors(List<Color> colors) => m_colors = colors.ToArray();
        public void SetColors(Color[] colors) => m_colors = (Color[])colors.Clone();
        public void SetColors(List<Color32> colors) => m_colors = colors.ConvertAll(c => (Color)c).ToArray();
        public void SetColors(Color32[] colors) => colors32 = colors;
        public void SetUVs(int channel, List<Vector2> uvs) => m_uvs[channel] = uvs.ConvertAll(v => new Vector4(v.x, v.y, 0f, 0f)).ToArray();
        public void SetUVs(int channel, List<Vector3> uvs) => m_uvs[channel] = uvs.ConvertAll(v => new Vector4(v.x, v.y, v.z, 0f)).ToArray();
        public void SetUVs(int channel, List<Vector4> uvs) => m_uvs[channel] = uvs.ToArray();
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); foreach (Vector4 v in UVs(channel)) uvs.Add(new Vector2(v.x, v.y)); }
        public void GetUVs(int channel, List<Vector3> uvs) { uvs.Clear(); foreach (Vector4 v in UVs(channel)) uvs.Add(v); }
        public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); uvs.AddRange(UVs(channel)); }
        /// <summary>
        /// The submesh argument is ignored in both overloads, which replace the single triangle
        /// list, whereas Unity sets only the named submesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => m_triangles = triangles.ToArray();
        public void SetTriangles(int[] triangles, int submesh) => m_triangles = (int[])triangles.Clone();

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            m_bounds = b;
        }

        public void RecalculateNormals()
        {
            var normals = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < m_triangles.Length; i += 3)
            {
                int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
                Vector3 n = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                normals[a] += n; normals[b] += n; normals[c] += n;
            }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
            m_normals = normals;
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unity's mesh getter returns a copy that it makes on first access and keeps for this
        /// filter. This stub returns the shared mesh itself, so edits reach every user of that
        /// mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public partial class Renderer : Component
    {
        private static readonly List<Renderer> s_all = new List<Renderer>();
        private Material[] m_materials = new Material[0];
        private Bounds? m_bounds;
        private Bounds? m_localBounds;
        private PropertyValues m_block;
        private Dictionary<int, PropertyValues> m_slotBlocks;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// Unity's isVisible means some camera renders the object. This stub checks only enabled,
        /// forceRenderingOff and whether the object is active.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;

        internal override void OnAwakeInternal() => s_all.Add(this);

        /// <summary>OnWillRenderObject on the enabled behaviours of each active object with an enabled renderer.</summary>
        internal static void SendWillRenderObject()
        {
            s_all.RemoveAll(r => r.m_destroyed);
            var sent = new HashSet<GameObject>();
            foreach (Renderer renderer in s_all.ToArray())
            {
                if (renderer.m_destroyed || !renderer.isVisible || !sent.Add(renderer.gameObject)) continue;
                foreach (MonoBehaviour b in renderer.GetComponents<MonoBehaviour>())
                    if (b.Runs) b.SendMessageInternal("OnWillRenderObject");
            }
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }

        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])value.Clone(); }

        /// <summary>This renderer's own copy of the first material (made on first use), as Unity does.</summary>
        public Material material
        {
            get { Instance(0); return sharedMaterial; }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get { for (int i = 0; i < m_materials.Length; i++) Instance(i); return sharedMaterials; }
            set => sharedMaterials = value;
        }

        [NonSerialized] private HashSet<Material> m_instances;

        private void Instance(int index)
        {
            if (index >= m_materials.Length || m_materials[index] == null) return;
            m_instances ??= new HashSet<Material>();
            if (m_instances.Contains(m_materials[index])) return;
            var copy = new Material(m_materials[index]) { name = m_materials[index].name + " (Instance)" };
            m_instances.Add(copy);
            m_materials[index] = copy;
        }

        public void GetSharedMaterials(List<Material> list) { list.Clear(); list.AddRange(m_materials); }
        public void SetSharedMaterials(List<Material> list) => m_materials = list.ToArray();

        public Bounds localBounds
        {
            get
            {
                if (m_localBounds.HasValue) return m_localBounds.Value;
                Mesh mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                return mesh != null ? mesh.bounds : default;
            }
            set => m_localBounds = value;
        }

        public Bounds bounds
        {
            get => m_bounds ?? TransformBounds(localBounds, transform.localToWorldMatrix);
            set => m_bounds = value;
        }

        internal static Bounds TransformBounds(Bounds local, Matrix4x4 matrix)
        {
            Vector3 min = local.min, max = local.max;
            var result = new Bounds(matrix.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                result.Encapsulate(matrix.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return result;
        }

        public bool HasPropertyBlock() => m_block != null || (m_slotBlocks != null && m_slotBlocks.Count > 0);
        public void GetPropertyBlock(MaterialPropertyBlock block) => block.m_values = m_block?.Copy() ?? new PropertyValues();
        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex) =>
            block.m_values = m_slotBlocks != null && m_slotBlocks.TryGetValue(materialIndex, out PropertyValues v) ? v.Copy() : new PropertyValues();
        public void SetPropertyBlock(MaterialPropertyBlock block) => m_block = block == null || block.isEmpty ? null : block.m_values.Copy();

        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            m_slotBlocks ??= new Dictionary<int, PropertyValues>();
            if (block == null || block.isEmpty) m_slotBlocks.Remove(materialIndex);
            else m_slotBlocks[materialIndex] = block.m_values.Copy();
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public partial class Sprite : Object { }

    public partial class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    /// <summary>No asset bundles exist here: loading gives null.</summary>
    public partial class AssetBundle : Object
    {
        public static AssetBundle LoadFromMemory(byte[] binary) => null;
        public static AssetBundle LoadFromFile(string path) => null;
        public static AssetBundle LoadFromStream(Stream stream) => null;
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => new AssetBundle[0];
        public T LoadAsset<T>(string name) where T : Object => null;
        public Object LoadAsset(string name) => null;
        public T[] LoadAllAssets<T>() where T : Object => new T[0];
        public void Unload(bool unloadAllLoadedObjects) { }
    }

    public static partial class Resources
    {
        /// <summary>Built-in fonts only: a Font with that name.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => typeof(T) == typeof(Font) ? (T)(Object)new Font(path) : null;
        /// <summary>
        /// This always returns null, while Unity loads the asset at that path from a Resources
        /// folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }
}
