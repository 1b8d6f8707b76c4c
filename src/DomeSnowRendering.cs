/*
 * Swaps a renderer's shared materials between dry and snow variants and can restore the originals.
 * DomeSnowRenderHook sits on each renderer's GameObject and keeps one entry per renderer with its
 * DomeObjectSnow owner. In OnWillRenderObject it calls DomeSnowRenderer.Apply at most once per
 * frame and mode: a positive RenderMode means snow, a negative one dry. Apply reuses cached clone
 * materials keyed by their source, tags each clone's name with the source instance id, and in dry
 * mode zeroes snow values in property blocks. Restore undoes the swap and the zeroed values, and
 * Shutdown destroys every cached clone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using Stopwatch = System.Diagnostics.Stopwatch;
namespace BiomeGenerator
{
    internal sealed class DomeSnowRenderer
    {
        /// <summary>
        /// Dry clones of a source material, with every snow property set to zero; one per source,
        /// shared by all renderers.
        /// </summary>
        private static readonly Dictionary<Material, Material> Dry = new Dictionary<Material, Material>();
        /// <summary>
        /// Snow clones of a source material, using the shader that NativeObjectSnowShaders.Get
        /// returns for the source shader.
        /// </summary>
        private static readonly Dictionary<Material, Material> Snow = new Dictionary<Material, Material>();
        /// <summary>
        /// Maps each clone, and each marked material already repaired, back to the material Source
        /// should return for it.
        /// </summary>
        private static readonly Dictionary<Material, Material> Original = new Dictionary<Material, Material>();
        /// <summary>
        /// Source materials by instance id, so a material found only by its name marker can still
        /// be traced to its source.
        /// </summary>
        private static readonly Dictionary<int, Material> Sources = new Dictionary<int, Material>();
        /// <summary>
        /// Repaired copies made by Source, kept so Shutdown can destroy them.
        /// </summary>
        private static readonly List<Material> Repaired = new List<Material>();
        /// <summary>
        /// Matches the suffix appended to clone names and captures the source instance id, which
        /// may be negative.
        /// </summary>
        private static readonly Regex Marker = new Regex(@" \[BiomeGenSnow (-?\d+)\]", RegexOptions.Compiled);
        /// <summary>
        /// The index order here is shared by Ids and by Layout.Has and Layout.Integer.
        /// </summary>
        private static readonly string[] Names = { "_AddSnow", "_SnowLevel", "_SnowCover" };
        private static readonly int[] Ids = Names.Select(Shader.PropertyToID).ToArray();

        /// <summary>
        /// Per-shader summary of which of the three snow properties exist and which are Int-typed;
        /// Supports is true if any exists, and SnowMesh marks the snow mesh shader.
        /// </summary>
        private sealed class Layout
        {
            internal bool Supports;
            internal bool SnowMesh;
            internal readonly bool[] Has = new bool[3];
            internal readonly bool[] Integer = new bool[3];
        }

        /// <summary>
        /// Filled once per shader and cleared only by Shutdown.
        /// </summary>
        private static readonly Dictionary<Shader, Layout> Layouts = new Dictionary<Shader, Layout>();

        /// <summary>
        /// True only when the shader declares the named property as Int, which decides between
        /// SetInteger and SetFloat.
        /// </summary>
        private static bool Integer(Material material, string name)
        {
            if (material.shader == null) return false;
            int index = material.shader.FindPropertyIndex(name);
            return index >= 0 && material.shader.GetPropertyType(index) == ShaderPropertyType.Int;
        }

        /// <summary>
        /// Returns null for a null material or shader. Otherwise it builds the layout once per
        /// shader and serves later calls from Layouts.
        /// </summary>
        private static Layout GetLayout(Material material)
        {
            Shader shader = material != null ? material.shader : null;
            if (shader == null) return null;
            if (Layouts.TryGetValue(shader, out Layout cached)) return cached;

            Layout layout = new Layout { SnowMesh = shader.name == "Valheim/Snow Mesh" };
            for (int i = 0; i < Names.Length; i++)
            {
                int index = shader.FindPropertyIndex(Names[i]);
                layout.Has[i] = index >= 0;
                layout.Integer[i] = index >= 0 && shader.GetPropertyType(index) == ShaderPropertyType.Int;
                layout.Supports |= layout.Has[i];
            }
            Layouts.Add(shader, layout);
            return layout;
        }

        private readonly Renderer renderer;
        /// <summary>
        /// Scratch list filled by GetSharedMaterials, then holding the materials the renderer is
        /// left with.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Materials and their shaders as left by the last full pass. If the renderer still shows
        /// exactly these, Apply skips the rebuild and only runs Maintain.
        /// </summary>
        private readonly List<Material> expected = new List<Material>();
        private readonly List<Shader> expectedShaders = new List<Shader>();
        /// <summary>
        /// Layout per material slot, parallel to materials; an entry is null for a null material or
        /// shader.
        /// </summary>
        private readonly List<Layout> slots = new List<Layout>();
        /// <summary>
        /// For each snow property, the first slot layout that has it; used for the renderer-wide
        /// property block.
        /// </summary>
        private readonly Layout[] whole = new Layout[3];
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// Nonzero snow values taken out of property blocks, keyed by slot (-1 for the
        /// renderer-wide block), property name and Int type, so Restore can write them back.
        /// </summary>
        private readonly Dictionary<(int Slot, string Name, bool Integer), float> properties =
            new Dictionary<(int, string, bool), float>();
        private bool hidden;
        /// <summary>
        /// Value of forceRenderingOff before this class hid the renderer.
        /// </summary>
        private bool originallyHidden;
        private bool applied;
        private bool snowMode;
        /// <summary>
        /// True only when the renderer has at least one material and every slot uses the snow mesh
        /// shader.
        /// </summary>
        private bool onlySnow;
        private bool hasSnowProperties;

        internal DomeSnowRenderer(Renderer renderer)
        {
            this.renderer = renderer;
        }

        /// <summary>
        /// Resolves a live material to the material it was cloned from. Known clones resolve
        /// through Original. A material whose name carries the marker but is not in Original is
        /// rebuilt as a repaired copy. That copy takes the source's shader, the unmarked name and
        /// the source's snow values, and is cached. Any other material is returned unchanged.
        /// </summary>
        private static Material Source(Material material)
        {
            if (material == null) return null;
            if (Original.TryGetValue(material, out Material original)) return original;

            Match sourceMatch = Marker.Match(material.name);
            if (sourceMatch.Success && int.TryParse(sourceMatch.Groups[1].Value, out int id) &&
                Sources.TryGetValue(id, out original) && original != null)
            {
                Material repaired = new Material(material)
                {
                    shader = original.shader,
                    name = Marker.Replace(material.name, "")
                };
                // The copy inherited the clone's zeroed values or snow shader, so the source's own
                // snow values are copied back.
                foreach (string name in Names)
                {
                    if (!original.HasProperty(name)) continue;
                    if (Integer(original, name)) repaired.SetInteger(name, original.GetInteger(name));
                    else repaired.SetFloat(name, original.GetFloat(name));
                }
                Repaired.Add(repaired);
                Original[material] = repaired;
                return repaired;
            }
            return material;
        }

        /// <summary>
        /// Points each slot at its dry or snow clone. For example, in dry mode a slot whose shader
        /// has _AddSnow gets a clone with _AddSnow set to 0. In snow mode it gets a clone using the
        /// native snow shader for its source shader. Slots without snow properties, and in snow
        /// mode slots with no native snow shader, are reset to their source material.
        /// </summary>
        internal void Apply(bool snow = false)
        {
            if (renderer == null) return;
            // Valheim's multipart structures often reuse a PropertyBlock as a better
            // shared slot becomes available.  Retaining integer _AddSnow=1 from such
            // paint would preempt our snow_dome lifecycle.  Under the permanent world
            // model, neutral visuals deterministically receive Valheim's base shader.
            if (applied && snowMode != snow) Restore();
            applied = true;
            snowMode = snow;
            renderer.GetSharedMaterials(materials);
            // Fast path: the same material objects and shaders, compared by reference, as after
            // the last pass.
            bool same = expected.Count == materials.Count;
            for (int i = 0; same && i < materials.Count; i++)
                same = (object)materials[i] == expected[i] &&
                       (object)(materials[i] != null ? materials[i].shader : null) == expectedShaders[i];
            if (same)
            {
                Maintain(snow);
                return;
            }

            bool changed = false;
            // Starts true only for a non-empty list; any slot that is not the snow mesh shader
            // clears it.
            onlySnow = materials.Count > 0;
            hasSnowProperties = false;
            slots.Clear();
            Array.Clear(whole, 0, whole.Length);
            for (int i = 0; i < materials.Count; i++)
            {
                Material live = materials[i];
                Material source = Source(live);
                Layout layout = GetLayout(source);
                slots.Add(layout);
                hasSnowProperties |= layout != null && layout.Supports;
                // Records, for each property still unassigned, this slot's layout if the slot has
                // that property.
                for (int j = 0; j < whole.Length; j++) if (whole[j] == null && layout != null && layout.Has[j]) whole[j] = layout;
                onlySnow &= layout != null && layout.SnowMesh;
                // A null slot gets a null layout, which still clears onlySnow.
                if (source == null) continue;

                // Vanilla shaders expose no neutral snow branch.  Starting from a native
                // shader keeps controlled wetness, fluid rendering and object geometry
                // while DomeSnow.shader supplies only a smooth alpha blend to snow_dome.
                Shader native = snow && layout != null && layout.Has[0]
                    ? NativeObjectSnowShaders.Get(source.shader) : null;
                // Such slots fall back to their source material instead of a clone.
                if (layout == null || !layout.Supports || (snow && native == null))
                {
                    if (live != source)
                    {
                        materials[i] = source;
                        changed = true;
                    }
                    continue;
                }

                Dictionary<Material, Material> dictionary = snow ? Snow : Dry;
                // Clones are made once per source and mode, then reused by every renderer.
                if (!dictionary.TryGetValue(source, out Material replacement))
                {
                    replacement = new Material(source);
                    if (snow) replacement.shader = native;
                    else foreach (string name in Names)
                        {
                            if (!source.HasProperty(name)) continue;
                            if (Integer(source, name)) replacement.SetInteger(name, 0);
                            else replacement.SetFloat(name, 0f);
                        }
                    // The marker lets Source recognise copies of this clone by name, and Sources
                    // keeps the id resolvable to its source.
                    replacement.name = source.name + " [BiomeGenSnow " + source.GetInstanceID() + "]";
                    Sources[source.GetInstanceID()] = source;
                    dictionary[source] = replacement;
                    Original[replacement] = source;
                }
                if (live != replacement)
                {
                    materials[i] = replacement;
                    changed = true;
                }
            }

            // The renderer is written only when some slot actually changed.
            if (changed) renderer.SetSharedMaterials(materials);
            expected.Clear();
            expected.AddRange(materials);
            expectedShaders.Clear();
            foreach (Material material in materials) expectedShaders.Add(material != null ? material.shader : null);
            Maintain(snow);
        }

        /// <summary>
        /// Runs after every Apply, including the fast path, so snow values written back into
        /// property blocks are zeroed again on each pass.
        /// </summary>
        private void Maintain(bool snow)
        {
            // Valheim's generic snow shader can render through deep snow even when its
            // old per-renderer amount properties remain positive. Removing only its
            // mutually exclusive scalar contributions lets DomeSnow.shader blend the
            // neutral snow_dome texture over the original shader's own textures.
            if (onlySnow && !snow)
            {
                if (!hidden)
                {
                    // Track deposits are overlay-only meshes; leave no visual fragment
                    // once the local dome removes the fallback snow that they carried.
                    originallyHidden = renderer.forceRenderingOff;
                    hidden = true;
                }
                // Set on every pass, not only when hiding first begins.
                renderer.forceRenderingOff = true;
            }
            else if (hidden)
            {
                // Puts back the flag recorded when hiding began.
                renderer.forceRenderingOff = originallyHidden;
                hidden = false;
            }

            // Snow mode leaves blocks untouched; dry mode only touches renderers that already have
            // a property block.
            if (snow || !hasSnowProperties || !renderer.HasPropertyBlock()) return;
            // Handles the renderer-wide block first, then each per-slot block.
            ApplyBlock(-1);
            for (int i = 0; i < materials.Count; i++) ApplyBlock(i);
        }

        /// <summary>
        /// Zeroes every nonzero snow value in one property block and records what it removed. For
        /// example, a block holding integer _AddSnow 1 stores the key (slot, "_AddSnow", true) with
        /// value 1 and writes 0. A zero reading is stored only if no value is stored yet, so it
        /// never replaces a remembered nonzero value.
        /// </summary>
        private void ApplyBlock(int index)
        {
            block.Clear();
            if (index < 0) renderer.GetPropertyBlock(block);
            else renderer.GetPropertyBlock(block, index);
            bool changed = false;
            for (int i = 0; i < Names.Length; i++)
            {
                string name = Names[i];
                int id = Ids[i];
                // Slot blocks use that slot's layout; the renderer-wide block uses the first
                // layout that has the property.
                Layout layout = index >= 0 ? slots[index] : whole[i];
                if (layout == null || !layout.Has[i] || !block.HasProperty(id)) continue;
                bool integer = layout.Integer[i];
                float value = integer ? block.GetInteger(id) : block.GetFloat(id);
                var key = (index, name, integer);
                if (!properties.ContainsKey(key) || value != 0f) properties[key] = value;
                if (value == 0f) continue;
                if (integer) block.SetInteger(id, 0); else block.SetFloat(id, 0f);
                changed = true;
            }
            if (changed)
            {
                if (index < 0) renderer.SetPropertyBlock(block);
                else renderer.SetPropertyBlock(block, index);
            }
        }

        /// <summary>
        /// Puts source materials back and restores each remembered block value where the block
        /// still reads zero. It then drops all per-renderer caches, so the next Apply rebuilds from
        /// scratch.
        /// </summary>
        internal void Restore()
        {
            if (renderer == null) return;

            // Rebound native materials are never serialized by us.  Their prefab carries
            // the original shader reference, so terrain modifiers on non-conquered
            // Deepnorth objects observe exactly the vanilla material layout.
            renderer.GetSharedMaterials(materials);
            bool changed = false;
            for (int i = 0; i < materials.Count; i++)
            {
                Material source = Source(materials[i]);
                if (source == materials[i]) continue;
                materials[i] = source;
                changed = true;
            }
            if (changed) renderer.SetSharedMaterials(materials);
            foreach (KeyValuePair<(int Slot, string Name, bool Integer), float> pair in properties)
            {
                int slot = pair.Key.Slot;
                int id = Shader.PropertyToID(pair.Key.Name);
                // Stored slots beyond the current material count are skipped.
                if (slot >= materials.Count) continue;
                block.Clear();
                if (slot < 0) renderer.GetPropertyBlock(block);
                else renderer.GetPropertyBlock(block, slot);
                if (!block.HasProperty(id)) continue;
                float current = pair.Key.Integer ? block.GetInteger(id) : block.GetFloat(id);
                // A nonzero value was written after zeroing and is kept as it is.
                if (current != 0f) continue;
                if (pair.Key.Integer) block.SetInteger(id, (int)pair.Value);
                else block.SetFloat(id, pair.Value);
                if (slot < 0) renderer.SetPropertyBlock(block);
                else renderer.SetPropertyBlock(block, slot);
            }
            properties.Clear();
            expected.Clear();
            expectedShaders.Clear();
            slots.Clear();
            Array.Clear(whole, 0, whole.Length);
            applied = false;
            if (hidden)
            {
                renderer.forceRenderingOff = originallyHidden;
                hidden = false;
            }
        }

        /// <summary>
        /// Destroys all cached clones and repaired copies and clears every static cache; renderers
        /// still holding those materials are not restored here.
        /// </summary>
        internal static void Shutdown()
        {
            foreach (Material material in Dry.Values) if (material != null) UnityEngine.Object.Destroy(material);
            foreach (Material material in Snow.Values) if (material != null) UnityEngine.Object.Destroy(material);
            foreach (Material material in Repaired) if (material != null) UnityEngine.Object.Destroy(material);
            Dry.Clear(); Snow.Clear(); Original.Clear(); Sources.Clear(); Repaired.Clear();
            Layouts.Clear();
        }
    }

    /// <summary>
    /// Lives on a renderer's GameObject and holds one entry per renderer bound there, with its
    /// owner, its state, and the frame and mode last applied.
    /// </summary>
    internal sealed class DomeSnowRenderHook : MonoBehaviour
    {
        private sealed class Entry
        {
            internal Renderer Renderer;
            internal DomeObjectSnow Owner;
            internal DomeSnowRenderer State;
            internal int Mode;
            internal int Frame = -1;
        }

        private readonly List<Entry> entries = new List<Entry>();

        /// <summary>
        /// Adds the hook and the entry on first use and reports this through fresh. If another
        /// owner held the renderer, that owner is told to release it. The frame is reset so the new
        /// owner's mode applies at the next render.
        /// </summary>
        internal static DomeSnowRenderer Bind(Renderer renderer, DomeObjectSnow owner, out bool fresh)
        {
            DomeSnowRenderHook hook = renderer.GetComponent<DomeSnowRenderHook>() ??
                renderer.gameObject.AddComponent<DomeSnowRenderHook>();
            Entry entry = null;
            foreach (Entry existing in hook.entries) if (existing.Renderer == renderer) { entry = existing; break; }
            fresh = entry == null;
            if (fresh)
            {
                entry = new Entry { Renderer = renderer, State = new DomeSnowRenderer(renderer) };
                hook.entries.Add(entry);
            }
            if (entry.Owner != owner)
            {
                if (entry.Owner != null) entry.Owner.ReleaseRenderer(renderer);
                entry.Owner = owner;
                entry.Frame = -1;
            }
            hook.enabled = true;
            return entry.State;
        }

        /// <summary>
        /// Removes only entries held by the given owner. When none remain, the hook disables
        /// itself.
        /// </summary>
        internal static void Unbind(Renderer renderer, DomeObjectSnow owner)
        {
            if (renderer == null) return;
            DomeSnowRenderHook hook = renderer.GetComponent<DomeSnowRenderHook>();
            if (hook == null) return;
            for (int i = hook.entries.Count - 1; i >= 0; i--)
                if (hook.entries[i].Renderer == renderer && hook.entries[i].Owner == owner)
                    hook.entries.RemoveAt(i);
            if (hook.entries.Count == 0) hook.enabled = false;
        }

        private void OnEnable()
        {
            // Forces a fresh Apply after the hook is re-enabled.
            foreach (Entry entry in entries) entry.Frame = -1;
        }

        private void OnTransformChildrenChanged()
        {
            // Changes to the children are passed on so each owner rebuilds its view of the
            // hierarchy.
            foreach (Entry entry in entries) if (entry.Owner != null) entry.Owner.InvalidateHierarchy();
        }

        private void OnTransformParentChanged()
        {
            foreach (Entry entry in entries) if (entry.Owner != null) entry.Owner.InvalidateHierarchy();
        }

        /// <summary>
        /// Can run once per camera in a frame, so the frame and mode check keeps Apply to one call
        /// per frame and mode. Mode 0 leaves the renderer as it is. The start time and the number
        /// of Apply calls go to DomePerformance.
        /// </summary>
        private void OnWillRenderObject()
        {
            long started = Stopwatch.GetTimestamp();
            int applied = 0;
            foreach (Entry entry in entries)
            {
                DomeObjectSnow owner = entry.Owner;
                if (owner == null || !owner.isActiveAndEnabled || entry.Renderer == null) continue;
                int mode = owner.RenderMode;
                if (mode == 0) continue;
                if (entry.Frame == Time.frameCount && entry.Mode == mode) continue;
                entry.State.Apply(mode > 0);
                entry.Frame = Time.frameCount;
                entry.Mode = mode;
                applied++;
            }
            DomePerformance.Render(started, applied);
        }

        private void OnDestroy()
        {
            // Lets each owner drop its reference to a renderer that is going away.
            foreach (Entry entry in entries) if (entry.Owner != null) entry.Owner.ReleaseRenderer(entry.Renderer);
            entries.Clear();
        }
    }
}
