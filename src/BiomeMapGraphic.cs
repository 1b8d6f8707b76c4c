/*
 * Draws dome markers as an overlay on the large and small minimap images. EnsureGraphic creates or
 * reuses one overlay child per map image, stretched over it and placed last so it draws on top.
 * Each frame Update refreshes DomeRegistry while its map mode is showing and marks the mesh dirty
 * when the map pans or zooms, or on a short timer for the pulse. OnPopulateMesh turns each
 * registry entry into vertex-coloured ring bands, converting world positions through WorldToLocal
 * and scaling radii by the current zoom.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BiomeGenerator
{
    /// <summary>
    /// Draws map markers for the registered biome-changer domes on top of the large and small
    /// map: bands tinted by the replacement biome, a pulsing blue ring for active domes and a
    /// grey ring for inactive ones.
    /// </summary>
    public class BiomeMapGraphic : MaskableGraphic
    {
        /// <summary>
        /// Both instances are static; EnsureGraphic rebuilds one when it is null or its GameObject
        /// is gone.
        /// </summary>
        public static BiomeMapGraphic LargeInstance { get; private set; }
        public static BiomeMapGraphic SmallInstance { get; private set; }

        // Band colour per replacement biome.
        private static readonly Dictionary<Heightmap.Biome, Color> s_biomeTints = new Dictionary<Heightmap.Biome, Color>
        {
            { Heightmap.Biome.Meadows, new Color(0.62f, 0.78f, 0.45f) },
            { Heightmap.Biome.BlackForest, new Color(0.34f, 0.51f, 0.32f) },
            { Heightmap.Biome.Swamp, new Color(0.44f, 0.41f, 0.28f) },
            { Heightmap.Biome.Mountain, new Color(0.79f, 0.81f, 0.83f) },
            { Heightmap.Biome.Plains, new Color(0.8f, 0.73f, 0.45f) },
            { Heightmap.Biome.Mistlands, new Color(0.4f, 0.38f, 0.46f) },
            { Heightmap.Biome.AshLands, new Color(0.7f, 0.28f, 0.22f) },
            { Heightmap.Biome.DeepNorth, new Color(0.86f, 0.89f, 0.93f) },
        };

        private RawImage m_mapImage;
        private bool m_isSmall;
        /// <summary>
        /// UV rect at the last rebuild; a change means the map was panned or zoomed.
        /// </summary>
        private Rect m_lastUv;
        /// <summary>
        /// Time since the last rebuild, driving the pulse animation.
        /// </summary>
        private float m_timer;

        public static void EnsureGraphic(Minimap minimap)
        {
            if (minimap == null)
            {
                return;
            }

            if (minimap.m_mapImageLarge != null &&
                (LargeInstance == null || LargeInstance.gameObject == null))
            {
                // Reuses a child with this name when present, so repeated calls do not stack
                // duplicate overlays.
                Transform existing = minimap.m_mapImageLarge.transform.Find("BiomeGen_MapGraphic_Large");
                GameObject graphicObject = existing != null
                    ? existing.gameObject
                    : new GameObject("BiomeGen_MapGraphic_Large", typeof(RectTransform));

                graphicObject.transform.SetParent(minimap.m_mapImageLarge.transform, false);
                ResetRect(graphicObject.GetComponent<RectTransform>());

                LargeInstance = graphicObject.GetComponent<BiomeMapGraphic>() ??
                                graphicObject.AddComponent<BiomeMapGraphic>();
                LargeInstance.Init(minimap.m_mapImageLarge, false);
                // Placed last among siblings so it draws above the map image's other children.
                graphicObject.transform.SetAsLastSibling();
            }

            if (minimap.m_mapImageSmall != null &&
                (SmallInstance == null || SmallInstance.gameObject == null))
            {
                Transform existing = minimap.m_mapImageSmall.transform.Find("BiomeGen_MapGraphic_Small");
                GameObject graphicObject = existing != null
                    ? existing.gameObject
                    : new GameObject("BiomeGen_MapGraphic_Small", typeof(RectTransform));

                graphicObject.transform.SetParent(minimap.m_mapImageSmall.transform, false);
                ResetRect(graphicObject.GetComponent<RectTransform>());

                SmallInstance = graphicObject.GetComponent<BiomeMapGraphic>() ??
                                graphicObject.AddComponent<BiomeMapGraphic>();
                SmallInstance.Init(minimap.m_mapImageSmall, true);
                graphicObject.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Stretches the overlay to fill its parent exactly: full anchors, zero size delta and zero
        /// offset.
        /// </summary>
        private static void ResetRect(RectTransform rt)
        {
            if (rt == null)
            {
                return;
            }
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
        }

        private void Init(RawImage mapImage, bool isSmall)
        {
            m_mapImage = mapImage;
            m_isSmall = isSmall;
            // The overlay never takes raycasts, so map clicks reach the map beneath it.
            raycastTarget = false;
            color = Color.white;
        }

        private void Update()
        {
            if (Minimap.instance == null || m_mapImage == null)
            {
                return;
            }

            // Each overlay works only while its own map mode is showing; the other one skips both
            // the registry refresh and the rebuild.
            bool shouldBeActive = m_isSmall
                ? Minimap.instance.m_mode == Minimap.MapMode.Small
                : Minimap.instance.m_mode == Minimap.MapMode.Large;
            if (!shouldBeActive)
            {
                return;
            }

            DomeRegistry.Sync();

            m_timer += Time.unscaledDeltaTime;
            // Rebuilds at once when the view changes, otherwise at most about every 0.09 seconds
            // so the pulse keeps moving.
            if (m_mapImage.uvRect != m_lastUv || m_timer >= 0.09f)
            {
                m_timer = 0f;
                m_lastUv = m_mapImage.uvRect;
                SetVerticesDirty();
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (Minimap.instance == null || m_mapImage == null)
            {
                return;
            }

            // The mode is checked again here because a rebuild can be requested outside Update.
            if (m_isSmall && Minimap.instance.m_mode != Minimap.MapMode.Small) return;
            if (!m_isSmall && Minimap.instance.m_mode != Minimap.MapMode.Large) return;

            Rect uvR = m_mapImage.uvRect;
            Rect rr = rectTransform.rect;
            // A near-zero UV size or a rect under 4 units gives nothing sensible to draw, and the
            // tiny UV checks keep the scale division finite.
            if (uvR.width < 1e-5f || uvR.height < 1e-5f || rr.width < 4f || rr.height < 4f)
            {
                return;
            }

            // Map units per world metre at the current zoom.
            Minimap mm = Minimap.instance;
            if (mm.m_pixelSize <= 0f || mm.m_textureSize <= 0) return;
            // Local units per world metre. With a 1000-wide rect, UV width 0.1, pixel size 12 and
            // texture size 2048, scale is 1000 / 2457.6, about 0.41, so a 30 m radius draws at
            // about 12 units.
            float scale = rr.width / (uvR.width * mm.m_pixelSize * mm.m_textureSize);
            if (scale <= 0f)
            {
                return;
            }

            foreach (KeyValuePair<long, DomeRegistry.Entry> pair in DomeRegistry.Domes)
            {
                DomeRegistry.Entry dome = pair.Value;
                Vector2 c = WorldToLocal(dome.Center, uvR, rr);
                // Radius is at least 2 units so distant domes stay visible when zoomed out.
                float baseR = Mathf.Max(2f, dome.Radius * scale);

                // Domes whose widest band, at 1.2 times the radius, is fully outside the rect are
                // skipped; the 1.4 margin covers that band.
                float margin = baseR * 1.4f;
                if (c.x + margin < rr.xMin || c.x - margin > rr.xMax ||
                    c.y + margin < rr.yMin || c.y - margin > rr.yMax)
                {
                    continue;
                }

                // Per-dome phase offset so domes don't pulse in unison.
                float phase = pair.Key % 7L;
                // Pulse swings between 0.1 and 1.0.
                float pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 2.6f + phase);
                Color tinted = TintFor(dome.Biome);

                float ghostAlpha = dome.Active ? 0.30f : 0.10f;
                // The tinted disc is solid to 0.8 of the radius, then fades out by 1.06; an active
                // dome's tint is three times as opaque as an inactive one's.
                AddBand(vh, c, 0f, ghostAlpha, baseR * 0.80f, ghostAlpha, tinted, baseR);
                AddBand(vh, c, baseR * 0.80f, ghostAlpha, baseR * 1.06f, 0f, tinted, baseR);

                if (dome.Active)
                {
                    Color pingCol = new Color(0.30f, 0.75f, 1f, 1f);
                    // Three bands form a blue glow that grows from faint at the centre to
                    // brightest near 0.82 of the radius, then fades out by 1.2, all scaled by
                    // pulse.
                    AddBand(vh, c, 0f, pulse * 0.12f, baseR * 0.45f, pulse * 0.25f, pingCol, baseR);
                    AddBand(vh, c, baseR * 0.45f, pulse * 0.25f, baseR * 0.82f, pulse * 0.80f, pingCol, baseR);
                    AddBand(vh, c, baseR * 0.82f, pulse * 0.80f, baseR * 1.20f, 0f, pingCol, baseR);
                }
                else
                {
                    Color inactiveCol = new Color(0.55f, 0.60f, 0.66f, 1f);
                    // Inactive domes get a steady grey ring rising from zero at 0.6 of the radius
                    // to 0.35 alpha at 0.9, then fading out by 1.12.
                    AddBand(vh, c, baseR * 0.60f, 0f, baseR * 0.90f, 0.35f, inactiveCol, baseR);
                    AddBand(vh, c, baseR * 0.90f, 0.35f, baseR * 1.12f, 0f, inactiveCol, baseR);
                }
            }
        }

        /// <summary>Band colour for the replacement biome;
        /// neutral grey when unmapped.</summary>
        internal static Color TintFor(Heightmap.Biome biome)
        {
            Color tinted;
            return s_biomeTints.TryGetValue(biome, out tinted) ? tinted : new Color(0.6f, 0.6f, 0.6f);
        }

        /// <summary>World XZ position → local position inside the map rect.</summary>
        private Vector2 WorldToLocal(Vector3 world, Rect uvRect, Rect rect)
        {
            Minimap mm = Minimap.instance;
            int half = mm.m_textureSize / 2;
            // World metres become texture pixels with the origin at the texture centre, then 0..1
            // across the texture: x = 0 maps to 0.5.
            float wuNorm = (world.x / mm.m_pixelSize + half) / mm.m_textureSize;
            float wvNorm = (world.z / mm.m_pixelSize + half) / mm.m_textureSize;
            // Position relative to the visible UV window, where 0..1 is on screen and values
            // outside lie beyond the rect.
            float uLocal = (wuNorm - uvRect.xMin) / uvRect.width;
            float vLocal = (wvNorm - uvRect.yMin) / uvRect.height;
            return new Vector2(rect.xMin + uLocal * rect.width, rect.yMin + vLocal * rect.height);
        }

        /// <summary>Vertex-coloured ring strip from inner to outer radius.</summary>
        private static void AddBand(
            VertexHelper vh,
            Vector2 c,
            float rIn,
            float aIn,
            float rOut,
            float aOut,
            Color col,
            float refR)
        {
            // Bands with outer radius of 0.25 or less, or both alphas near zero, add nothing. &&
            // binds tighter than ||, so either case returns.
            if (rOut <= 0.25f || aIn <= 0.001f && aOut <= 0.001f)
            {
                return;
            }

            rIn = Mathf.Max(0f, rIn);

            // Segment count follows the reference radius: refR 50 gives 35 segments, clamped to
            // 20..72.
            int seg = Mathf.Clamp(Mathf.CeilToInt(refR * 0.70f), 20, 72);
            int v0 = vh.currentVertCount;

            // Inner and outer vertices are interleaved, so segment i's inner vertex is at v0 + 2i
            // and its outer one right after it. With rIn 0 every inner vertex sits at the centre
            // and the band fills as a disc.
            for (int i = 0; i < seg; i++)
            {
                float ang = i / (float)seg * Mathf.PI * 2f;
                Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                vh.AddVert(
                    c + dir * rIn,
                    new Color(col.r, col.g, col.b, aIn),
                    Vector2.zero);
                vh.AddVert(
                    c + dir * rOut,
                    new Color(col.r, col.g, col.b, aOut),
                    Vector2.zero);
            }

            for (int i = 0; i < seg; i++)
            {
                // j wraps to 0 on the last segment so the strip closes into a ring.
                int j = (i + 1) % seg;
                int bi = v0 + i * 2;
                int bj = v0 + j * 2;
                vh.AddTriangle(bi, bj, bi + 1);
                vh.AddTriangle(bi + 1, bj, bj + 1);
            }
        }
    }
}
