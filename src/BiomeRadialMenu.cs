/*
 * Builds one screen-space overlay canvas on the first Show and reuses it afterwards. The canvas
 * holds a wheel drawn as a procedural mesh and a text label per biome, plus a title and a hint.
 * Show and Close read and write the shared BiomeMenuState, and both Wheel.Update and
 * OnPopulateMesh read the dome from it. While the root is active, Wheel.Update turns the mouse
 * offset from the screen centre into a sector each frame. Refresh then packs the biomes'
 * availability and the selected biome into one int, and rebuilds text or mesh only when that int
 * or the hovered sector changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BiomeGenerator
{
    /// <summary>
    /// The biome menu opened with Shift+Use on a generator: a screen overlay with one sector per
    /// selectable biome around the screen centre, tinted as on the map. A left click applies the
    /// sector under the mouse, a right click (or Escape, see BiomeMenuEscapeGuard) closes it.
    /// </summary>
    public static class BiomeRadialMenu
    {
        // Sectors clockwise from the top.
        private static readonly Heightmap.Biome[] s_biomes =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
        };

        /// <summary>
        /// Ring radii and dead-zone radius in canvas pixels around the screen centre; labels sit
        /// midway, at (70 + 230) / 2 = 150.
        /// </summary>
        private const float kInner = 70f;
        private const float kOuter = 230f;
        private const float kDeadZone = 50f;

        /// <summary>
        /// Created once by Build and then only toggled active, so IsOpen also depends on it
        /// existing.
        /// </summary>
        private static GameObject s_root;
        private static Wheel s_wheel;
        private static Text[] s_labels;
        private static Text s_title;
        private static Text s_hint;

        public static bool IsOpen
        {
            get { return BiomeMenuState.IsOpen && s_root != null && s_root.activeSelf; }
        }

        public static void Show(ShieldGeneratorBiomeChanger dome)
        {
            // A null dome leaves the menu and BiomeMenuState untouched.
            if (dome == null)
            {
                return;
            }

            if (s_root == null)
            {
                Build();
            }

            // The dome is stored before activation because the wheel's Update and mesh code read
            // it from BiomeMenuState; Refresh with relabel true rewrites the labels and redraws
            // even if the cached state equals the one from the last opening.
            BiomeMenuState.Dome = dome;
            BiomeMenuState.IsOpen = true;
            s_root.SetActive(true);
            s_wheel.Refresh(dome, -1, true);
        }

        public static void Close()
        {
            // Close may run before any Show, when no root exists yet; the shared state is reset
            // either way.
            if (s_root != null)
            {
                s_root.SetActive(false);
            }

            BiomeMenuState.IsOpen = false;
            BiomeMenuState.Dome = null;
            BiomeMenuState.MarkClosed();
        }

        private static void Build()
        {
            s_root = new GameObject("BiomeGen_RadialMenu", typeof(RectTransform));
            // Keeps the menu object alive across scene loads, so the lazy Build runs only once.
            Object.DontDestroyOnLoad(s_root);
            Canvas canvas = s_root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above overlay canvases with a lower sorting order.
            canvas.sortingOrder = 100;

            GameObject wheelObject = new GameObject("Wheel", typeof(RectTransform));
            wheelObject.transform.SetParent(s_root.transform, false);
            RectTransform rt = wheelObject.GetComponent<RectTransform>();
            // Stretched over the whole canvas, so its rect centre is the screen centre that Update
            // measures the mouse against.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
            s_wheel = wheelObject.AddComponent<Wheel>();
            // Neither the wheel nor the labels catch UI raycasts; clicks are read straight from
            // Input in Update.
            s_wheel.raycastTarget = false;
            s_wheel.color = Color.white;

            Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            s_labels = new Text[s_biomes.Length];
            for (int i = 0; i < s_biomes.Length; i++)
            {
                // Each label goes at radius 150 along its sector's direction; for example, label 2
                // (Swamp) has direction 0°, which places it at (150, 0), right of centre.
                s_labels[i] = AddText("Label" + i, font, Direction(i) * ((kInner + kOuter) * 0.5f), 150f, 15);
            }
            // Title and hint sit 280 pixels above and below the centre, outside the ring and its
            // hover growth.
            s_title = AddText("Title", font, new Vector2(0f, kOuter + 50f), 600f, 24);
            s_hint = AddText("Hint", font, new Vector2(0f, -kOuter - 50f), 600f, 15);
        }

        private static Text AddText(string name, Font font, Vector2 position, float width, int fontSize)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform));
            textObject.transform.SetParent(s_root.transform, false);
            Text text = textObject.AddComponent<Text>();
            text.font = font;
            text.fontSize = fontSize;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            text.raycastTarget = false;
            RectTransform rt = text.rectTransform;
            // Anchors at the centre make position an offset from the screen centre; every box is
            // 60 pixels tall.
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(width, 60f);
            rt.anchoredPosition = position;
            return text;
        }

        /// <summary>Unit direction of sector i's centre, clockwise from the top.</summary>
        private static Vector2 Direction(int i)
        {
            // With 8 biomes each step is 45°: i = 0 gives 90° (straight up), i = 1 gives 45°
            // (upper right) and i = 2 gives 0° (right), so the index runs clockwise.
            float angle = (90f - i * 360f / s_biomes.Length) * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        /// <summary>Sector at the given offset from the centre (the one whose centre direction is
        /// nearest); -1 inside the dead zone.</summary>
        private static int SectorAt(Vector2 offset)
        {
            // Within 50 pixels of the centre nothing is hovered, so a click there does nothing.
            if (offset.magnitude < kDeadZone)
            {
                return -1;
            }

            // For a fixed offset, the largest dot product with a unit direction means the smallest
            // angle. For example, offset (100, 100) scores 100 on sector 0 and about 141 on sector
            // 1, so sector 1 wins. The strict > keeps the lower index on a tie, and there is no
            // outer limit, so points beyond kOuter still select.
            int best = 0;
            for (int i = 1; i < s_biomes.Length; i++)
            {
                if (Vector2.Dot(offset, Direction(i)) > Vector2.Dot(offset, Direction(best)))
                {
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// m_hovered and m_state cache what the mesh was last built from; -1 means nothing has been
        /// built yet.
        /// </summary>
        private class Wheel : MaskableGraphic
        {
            private int m_hovered = -1;
            private int m_state = -1;

            private void Update()
            {
                ShieldGeneratorBiomeChanger dome = BiomeMenuState.Dome;
                // If the shared flag was cleared elsewhere or the dome object is gone, the wheel
                // closes the menu itself, which also deactivates it and stops these updates.
                if (!BiomeMenuState.IsOpen || dome == null)
                {
                    Close();
                    return;
                }

                Vector3 mouse = Input.mousePosition;
                // Input.mousePosition counts pixels from the bottom-left corner, so subtracting
                // half the screen size gives the offset from the centre that SectorAt expects.
                int hovered = SectorAt(new Vector2(mouse.x - Screen.width * 0.5f, mouse.y - Screen.height * 0.5f));
                Refresh(dome, hovered, false);

                // Only a left click over a sector applies it; a right click closes the menu
                // wherever the mouse is.
                if (Input.GetMouseButtonDown(0) && hovered >= 0)
                {
                    dome.ApplyBiome(s_biomes[hovered]);
                    Close();
                }
                else if (Input.GetMouseButtonDown(1))
                {
                    Close();
                }
            }

            /// <summary>Relabels and redraws when the hovered sector, the locked biomes or the
            /// dome's current biome changed.</summary>
            internal void Refresh(ShieldGeneratorBiomeChanger dome, int hovered, bool relabel)
            {
                // Bits 0–7 mark available sectors, and the bits from 16 up hold the selected
                // sector's index + 1 (0 if none). For example, with Meadows and Swamp available
                // and Swamp selected, the state is 1 | 4 | (3 << 16) = 0x30005.
                int state = 0;
                for (int i = 0; i < s_biomes.Length; i++)
                {
                    if (BiomeDiscovery.IsAvailable(s_biomes[i])) state |= 1 << i;
                    if (dome.SelectedBiome == s_biomes[i]) state |= (i + 1) << 16;
                }

                // Hovering alone never changes the text; only availability, selection or a forced
                // relabel does.
                if (relabel || state != m_state)
                {
                    s_title.text = Loc.Text("bg_msg_009");
                    s_hint.text = Loc.Text("bg_msg_012");
                    for (int i = 0; i < s_biomes.Length; i++)
                    {
                        bool locked = (state & (1 << i)) == 0;
                        s_labels[i].text = Loc.BiomeName(s_biomes[i]) +
                                           (locked ? "\n" + Loc.Text("bg_msg_010") : "") +
                                           (dome.SelectedBiome == s_biomes[i] ? "\n" + Loc.Text("bg_msg_011") : "");
                        // Locked labels are drawn translucent grey.
                        s_labels[i].color = locked ? new Color(0.7f, 0.7f, 0.7f, 0.8f) : Color.white;
                    }
                }

                // The caches are updated only here, so the next call compares against what was
                // last drawn; SetVerticesDirty makes Unity call OnPopulateMesh again.
                if (relabel || state != m_state || hovered != m_hovered)
                {
                    m_state = state;
                    m_hovered = hovered;
                    SetVerticesDirty();
                }
            }

            protected override void OnPopulateMesh(VertexHelper vh)
            {
                vh.Clear();
                ShieldGeneratorBiomeChanger dome = BiomeMenuState.Dome;
                if (dome == null)
                {
                    return;
                }

                // Centre of the stretched rect in local coordinates, which corresponds to the
                // screen centre.
                Vector2 c = rectTransform.rect.center;
                float step = 360f / s_biomes.Length;
                // Dark backing disc of radius 254, inner radius 0, drawn first so the sectors lie
                // on top; 360° gives 60 segments.
                AddWedge(vh, c, 0f, 360f, 0f, kOuter + 24f, new Color(0f, 0f, 0f, 0.45f));
                for (int i = 0; i < s_biomes.Length; i++)
                {
                    Color col = BiomeMapGraphic.TintFor(s_biomes[i]);
                    // Availability comes from the cached m_state rather than a fresh query; a
                    // locked sector becomes grey at half its average channel value.
                    if ((m_state & (1 << i)) == 0)
                    {
                        float grey = (col.r + col.g + col.b) / 3f * 0.5f;
                        col = new Color(grey, grey, grey, 0.55f);
                    }
                    else
                    {
                        col.a = 0.85f;
                    }

                    float outer = kOuter;
                    // The hovered sector is blended 30% toward white and grows 14 pixels outward,
                    // from 230 to 244.
                    if (i == m_hovered)
                    {
                        col = Color.Lerp(col, Color.white, 0.3f);
                        col.a = 0.95f;
                        outer += 14f;
                    }

                    // Each sector spans its centre angle ±22.5°, trimmed by 1.5° on each side. For
                    // example, i = 0 runs from 69° to 111°, which leaves a 3° gap between
                    // neighbours.
                    float mid = 90f - i * step;
                    float from = mid - step * 0.5f + 1.5f;
                    float to = mid + step * 0.5f - 1.5f;
                    AddWedge(vh, c, from, to, kInner, outer, col);
                    // The gold arc for the dome's current biome lies 4–10 pixels beyond the
                    // sector's outer edge, so it follows the hover growth.
                    if (dome.SelectedBiome == s_biomes[i])
                    {
                        AddWedge(vh, c, from, to, outer + 4f, outer + 10f, new Color(1f, 0.84f, 0.42f, 0.95f));
                    }
                }
            }

            /// <summary>Ring segment between two angles (degrees, counter-clockwise) and radii.</summary>
            private static void AddWedge(VertexHelper vh, Vector2 c, float from, float to, float rIn, float rOut, Color col)
            {
                // About one segment per 6°, never fewer than 2; a 42° sector gets ceil(7) = 7
                // segments.
                int seg = Mathf.Max(2, Mathf.CeilToInt((to - from) / 6f));
                // Indices are offset by the vertices that earlier wedges already added to vh.
                int v0 = vh.currentVertCount;
                for (int s = 0; s <= seg; s++)
                {
                    float ang = (from + (to - from) * s / seg) * Mathf.Deg2Rad;
                    Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                    // Vertices come in pairs, inner then outer, so vertex b is on the inner edge
                    // and b + 1 on the outer edge.
                    vh.AddVert(c + dir * rIn, col, Vector2.zero);
                    vh.AddVert(c + dir * rOut, col, Vector2.zero);
                }

                for (int s = 0; s < seg; s++)
                {
                    int b = v0 + s * 2;
                    // Each quad between neighbouring vertex pairs is split into two triangles.
                    vh.AddTriangle(b, b + 2, b + 1);
                    vh.AddTriangle(b + 1, b + 2, b + 3);
                }
            }
        }
    }
}
