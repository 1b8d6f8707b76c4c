// Plain stand-in for Unity's UI: RectTransform, Canvas, UIVertex and UnityEngine.UI (Graphic, MaskableGraphic, VertexHelper, RawImage, Text).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        /// <summary>Size from the parent's rect and the anchors plus sizeDelta; a root canvas is the screen.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height)
                    : GetComponent<Canvas>() != null ? new Vector2(Screen.width, Screen.height) : Vector2.zero;
                float width = parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float height = parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                if (!(parent is RectTransform) && GetComponent<Canvas>() != null) { width = Screen.width; height = Screen.height; }
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public partial struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Color32 color;
        public Vector4 uv0;
    }
}

namespace UnityEngine.UI
{
    /// <summary>Collects the vertices and triangles a Graphic populates.</summary>
    public partial class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> m_vertices = new List<UIVertex>();
        private readonly List<int> m_indices = new List<int>();

        public int currentVertCount => m_vertices.Count;
        public int currentIndexCount => m_indices.Count;
        /// <summary>Stand-in read-back of the populated vertices and triangle indices.</summary>
        public IReadOnlyList<UIVertex> vertices => m_vertices;
        public IReadOnlyList<int> indices => m_indices;

        public void Clear() { m_vertices.Clear(); m_indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => m_vertices.Add(new UIVertex { position = position, color = color, uv0 = new Vector4(uv0.x, uv0.y, 0f, 0f), normal = new Vector3(0f, 0f, -1f) });
        public void AddVert(UIVertex v) => m_vertices.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { m_indices.Add(idx0); m_indices.Add(idx1); m_indices.Add(idx2); }

        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = currentVertCount;
            // Adds every vertex in the array, whereas Unity's AddUIVertexQuad reads exactly the
            // first four.
            foreach (UIVertex v in verts) AddVert(v);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }

        /// <summary>
        /// Does nothing here; Unity releases the helper's pooled lists, after which the helper must
        /// not be used.
        /// </summary>
        public void Dispose() { }
    }

    public partial class Graphic : MonoBehaviour
    {
        private static readonly List<Graphic> s_graphics = new List<Graphic>();
        private Color m_color = Color.white;
        [NonSerialized] private bool m_vertsDirty = true;
        [NonSerialized] private VertexHelper m_populated;

        public Color color { get => m_color; set { if (m_color == value) return; m_color = value; SetVerticesDirty(); } }
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// With no material set, this stub gives null; Unity's Graphic falls back to its default
        /// material.
        /// </summary>
        public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        /// <summary>Stand-in read-back: the vertices of the last OnPopulateMesh.</summary>
        public VertexHelper populatedMesh => m_populated;

        public virtual void SetVerticesDirty() => m_vertsDirty = true;
        /// <summary>
        /// Empty here, so material changes queue no update; Unity registers the graphic for a
        /// material rebuild.
        /// </summary>
        public virtual void SetMaterialDirty() { }
        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); }

        internal override void OnAwakeInternal()
        {
            s_graphics.Add(this);
            base.OnAwakeInternal();
        }

        internal override void OnEnableInternal()
        {
            SetAllDirty();
            base.OnEnableInternal();
        }

        /// <summary>Default: a quad over the rect in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform != null ? rectTransform.rect : default;
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector2.zero);
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, Vector2.up);
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, Vector2.one);
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, Vector2.right);
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>Runs OnPopulateMesh now for this graphic.</summary>
        public virtual void Rebuild()
        {
            m_vertsDirty = false;
            var vh = new VertexHelper();
            try
            {
                OnPopulateMesh(vh);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            m_populated = vh;
        }

        internal static void RebuildDirty()
        {
            s_graphics.RemoveAll(g => g.m_destroyed);
            foreach (Graphic g in s_graphics.ToArray())
                if (g.m_vertsDirty && !g.m_destroyed && g.isActiveAndEnabled) g.Rebuild();
        }
    }

    public partial class MaskableGraphic : Graphic { }

    public partial class RawImage : MaskableGraphic
    {
        private Texture m_texture;
        /// <summary>
        /// With no OnPopulateMesh override, uvRect never reaches the vertices, which keep the
        /// default quad's 0 to 1 UVs; Unity maps the quad's UVs to uvRect.
        /// </summary>
        private Rect m_uvRect = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get => m_texture; set { m_texture = value; SetVerticesDirty(); } }
        public Rect uvRect { get => m_uvRect; set { m_uvRect = value; SetVerticesDirty(); } }
    }

    public partial class Text : MaskableGraphic
    {
        /// <summary>
        /// Builds no glyphs: it keeps the single quad of Graphic, where Unity's Text emits a quad
        /// per character.
        /// </summary>
        private string m_text = "";
        public string text { get => m_text; set { m_text = value ?? ""; SetVerticesDirty(); } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
    }
}
