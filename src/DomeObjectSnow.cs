/*
 * Gives networked world objects a snowy, dry or unchanged look depending on the dome biome that
 * covers them. Attach adds a DomeObjectSnow to objects of interest, and each one computes a mode:
 * 1 for snow, -1 for dry, 0 for untouched. It binds its own renderers through DomeSnowRenderHook
 * and applies that mode to them. DomeObjectSnowLoop drives everything each frame: Update refreshes
 * instances round-robin within about 1 ms, and LateUpdate re-refreshes any instance whose
 * hierarchy is dirty or whose mode has changed. Restore undoes every binding when the mode drops
 * to 0 or the component is destroyed.
 */
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator;

internal sealed class DomeObjectSnow : MonoBehaviour
{
    /// <summary>
    /// Registry of live instances, added in Awake and removed in OnDestroy. RefreshAll walks it
    /// with the static discoveryCursor.
    /// </summary>
    private static readonly List<DomeObjectSnow> All = new();
    private static readonly int LocationKey = "biomegen_location_dome".GetStableHashCode();
    private static readonly int LocationBiome = "biomegen_location_biome".GetStableHashCode();
    private static readonly int SnowLevel = Shader.PropertyToID("_SnowLevel");
    private readonly Dictionary<Renderer, DomeSnowRenderer> Renderers = new();
    private readonly List<Renderer> rendererBuffer = new();
    private readonly List<WearNTear> pieces = new();
    private ZNetView cachedView;
    private bool viewSearched;
    /// <summary>
    /// Starts true, so the first ApplyFrame forces a full renderer scan.
    /// </summary>
    private bool dirty = true;
    /// <summary>
    /// Current applied mode: 1 snow, -1 dry, 0 nothing bound.
    /// </summary>
    private int mode;
    /// <summary>
    /// Earliest time Refresh will run again. Setting it to 0 bypasses the throttle.
    /// </summary>
    private float next;

    internal int RenderMode => mode;

    internal void InvalidateHierarchy() { dirty = true; next = 0; }

    internal void ReleaseRenderer(Renderer renderer) { Renderers.Remove(renderer); }

    private static int discoveryCursor;

    /// <summary>
    /// An object that already has the component is only refreshed. Any DomeObjectSnow above it is
    /// marked dirty so it rescans and can claim newly added child renderers. The &amp;&amp; binds
    /// tighter than ||: networked non-characters qualify, and so does anything carrying one of the
    /// listed world components.
    /// </summary>
    internal static void Attach(GameObject go)
    {
        if (go == null) return;
        DomeObjectSnow existing = go.GetComponent<DomeObjectSnow>();
        if (existing != null) { existing.Refresh(); return; }
        DomeObjectSnow parent = go.transform.parent
            ? go.transform.parent.GetComponentInParent<DomeObjectSnow>() : null;
        if (parent != null) { parent.dirty = true; parent.next = 0; }
        bool interesting = go.GetComponent<ZNetView>() != null
                           && go.GetComponent<Character>() == null
            || go.GetComponent<TreeBase>() != null
            || go.GetComponent<MineRock>() != null
            || go.GetComponent<MineRock5>() != null
            || go.GetComponent<Destructible>() != null
            || go.GetComponent<WearNTear>() != null
            || go.GetComponent<Location>() != null
            || go.GetComponent<LocationProxy>() != null
            || go.GetComponent<DungeonGenerator>() != null;
        if (interesting) go.AddComponent<DomeObjectSnow>().Refresh();
    }

    private void Awake() { All.Add(this); }

    private void Refresh()
    {
        // Throttled to once every 0.5 s. The invalidation paths reset next to 0 to force an
        // immediate run.
        if (Time.time < next) return;
        next = Time.time + 0.5f;
        int value = Mode(this);
        dirty = false;
        if (value == 0)
        {
            if (mode != 0) Restore();
            return;
        }
        bool modeChanged = mode != value;
        // Inactive children are included, so renderers that switch on later are already bound.
        GetComponentsInChildren(true, rendererBuffer);
        foreach (Renderer renderer in rendererBuffer)
        {
            // A renderer whose nearest DomeObjectSnow is a nested instance belongs to that
            // instance, so each renderer is driven by exactly one owner.
            if (renderer is ParticleSystemRenderer
                || renderer.GetComponentInParent<DomeObjectSnow>() != this) continue;
            // A new renderer is bound and applied at once. A known one is re-applied only when the
            // mode flips between snow and dry.
            if (!Renderers.TryGetValue(renderer, out DomeSnowRenderer record))
            {
                record = DomeSnowRenderHook.Bind(renderer, this, out _);
                Renderers[renderer] = record;
                record.Apply(value > 0);
            }
            else if (modeChanged) record.Apply(value > 0);
        }
        mode = value;
        if (!modeChanged) return;
        GetComponentsInChildren(true, pieces);
        // After a mode change, the structure snow layers are hidden again for dry mode, leaving
        // the material value alone.
        foreach (WearNTear piece in pieces) SuppressLayer(piece, false);
    }

    private void OnTransformChildrenChanged()
    {
        dirty = true;
        next = 0;
    }

    private void OnTransformParentChanged()
    {
        cachedView = null;
        viewSearched = false;
        dirty = true;
        next = 0;
    }

    private void ApplyFrame()
    {
        // Mode is recomputed every frame. A change, or a dirty hierarchy, forces a refresh past
        // the 0.5 s throttle.
        if (dirty || Mode(this) != mode) { next = 0; Refresh(); }
    }

    internal static void RefreshAll()
    {
        long start = Stopwatch.GetTimestamp();
        // remaining is fixed at entry, so no instance is visited twice in one call. The cursor
        // carries over between frames, and the loop stops once 1 ms of Stopwatch ticks has passed.
        for (int i = 0, remaining = All.Count; i < remaining && All.Count > 0; i++)
        {
            if (discoveryCursor >= All.Count) discoveryCursor = 0;
            DomeObjectSnow item = All[discoveryCursor++];
            if (item) if (item.isActiveAndEnabled) item.Refresh();
            if (Stopwatch.GetTimestamp() - start >= Stopwatch.Frequency * 0.001)
                break;
        }
    }

    internal static void ApplyAll()
    {
        for (int i = 0; i < All.Count; i++)
        {
            DomeObjectSnow item = All[i];
            if (item && item.isActiveAndEnabled) item.ApplyFrame();
        }
    }

    internal static string Diagnostics()
    {
        int active = 0, renderers = 0;
        foreach (DomeObjectSnow item in All)
        {
            if (item == null || item.mode == 0) continue;
            active++;
            renderers += item.Renderers.Count;
        }
        return Loc.Format("bg_msg_056", active, All.Count, renderers);
    }

    private void Restore()
    {
        foreach (KeyValuePair<Renderer, DomeSnowRenderer> pair in Renderers)
        {
            pair.Value.Restore();
            DomeSnowRenderHook.Unbind(pair.Key, this);
        }
        Renderers.Clear();
        mode = 0;
        GetComponentsInChildren(true, pieces);
        foreach (WearNTear piece in pieces) piece.UpdateSnowVisual();
    }

    internal static bool IsDry(Component obj) => Mode(obj) < 0;

    /// <summary>
    /// The nearest ZNetView is cached per instance and searched again after a reparent or when the
    /// cached view has been destroyed.
    /// </summary>
    private static int Mode(Component obj)
    {
        ZNetView net;
        if (obj is DomeObjectSnow owner && owner)
        {
            if (!owner.viewSearched || owner.cachedView == null)
            {
                owner.cachedView = obj.GetComponentInParent<ZNetView>();
                owner.viewSearched = true;
            }
            net = owner.cachedView;
        }
        else net = obj.GetComponentInParent<ZNetView>();
        ZDO z = net ? net.GetZDO() : null;
        bool inDomeLocation = z != null && z.GetLong(LocationKey, 0L) != 0L;
        // Interiors of dome-tagged locations are always dry, checked before any live biome
        // override.
        if (inDomeLocation && Character.InInterior(obj.transform.position)) return -1;
        if (ShieldGeneratorBiomeChanger.TryOverrideBiome(obj.transform.position, out Heightmap.Biome live))
            return live == Heightmap.Biome.DeepNorth || live == Heightmap.Biome.Mountain ? 1 : -1;
        if (!inDomeLocation)
            return 0;
        long key = z.GetLong(LocationKey, 0L);
        Heightmap.Biome selected = (Heightmap.Biome)z.GetInt(LocationBiome, 0);
        // The biome stored on the ZDO is a fallback. A dome with the matching key supplies its
        // current selection instead. For example, a location stored as Mountain whose dome now
        // selects Swamp yields -1.
        foreach (ShieldGeneratorBiomeChanger dome in ShieldGeneratorBiomeChanger.All)
        {
            if (dome == null || dome.DomeKey != key) continue;
            selected = dome.SelectedBiome;
            break;
        }
        return selected switch
        {
            Heightmap.Biome.DeepNorth or Heightmap.Biome.Mountain => 1,
            Heightmap.Biome.None => 0,
            _ => -1
        };
    }

    /// <summary>
    /// Acts only on dry objects. It hides all three snow child objects and, if asked, sets the
    /// piece's snow shader level to 0.
    /// </summary>
    internal static void SuppressLayer(WearNTear piece, bool updateMaterial = true)
    {
        if (!IsDry(piece)) return;
        if (piece.m_snow) piece.m_snow.gameObject.SetActive(false);
        if (piece.m_snowWorn) piece.m_snowWorn.gameObject.SetActive(false);
        if (piece.m_snowBroken) piece.m_snowBroken.gameObject.SetActive(false);
        if (updateMaterial && MaterialMan.instance)
            MaterialMan.instance.SetValue(piece.gameObject, SnowLevel, 0f, false);
    }

    private void OnDestroy()
    {
        // Restore also refreshes structure snow visuals, so pieces get their normal snow back
        // before the instance leaves the registry.
        Restore();
        All.Remove(this);
    }

    internal static void Shutdown()
    {
        foreach (DomeObjectSnow item in All) if (item) item.Restore();
        DomeSnowRenderer.Shutdown();
    }
}

/// <summary>
/// The very late execution order runs these passes after most other scripts in the same frame.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class DomeObjectSnowLoop : MonoBehaviour
{
    private void Update()
    {
        long start = Stopwatch.GetTimestamp();
        DomeObjectSnow.RefreshAll();
        DomePerformance.Discovery(start);
    }

    private void LateUpdate()
    {
        long start = Stopwatch.GetTimestamp();
        DomeObjectSnow.ApplyAll();
        DomePerformance.Snow(start);
        DomePerformance.Frame();
    }
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateSnowVisual))]
internal static class DomeStructureSnowLayerPatch
{
    private static void Postfix(WearNTear __instance)
    {
        // Runs after the game's own snow update, so dry pieces lose the snow it has just shown.
        DomeObjectSnow.SuppressLayer(__instance, true);
    }
}
