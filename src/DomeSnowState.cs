/*
 * Keeps a per-heightmap snow layer in each terrain compiler's ZDO and paints it into the green
 * channel of the heightmap's paint mask. TryPaint takes over snow clearing operations in local
 * snow outside Deepnorth. It swaps each nearby compiler's paint arrays for layer-based copies,
 * runs the game's PaintCleared, copies the result into the layer, saves it and restores the
 * arrays. Apply writes stored green values after each heightmap rebuild, Poll reloads the layer
 * when the ZDO bytes change, and ClearPaintedTracks drops layer vertices inside a normal clearing
 * brush. States caches decoded layers per heightmap.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;
namespace BiomeGenerator
{
    internal static class DomeSnowState
    {
        /// <summary>
        /// ZDO key under which the compressed layer is stored.
        /// </summary>
        private static readonly int DataKey = "biomegen_native_snow_v1".GetStableHashCode();
        private static readonly FieldInfo Paint = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
        private static readonly FieldInfo Modified = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
        private static readonly MethodInfo PaintCleared =
            AccessTools.Method(typeof(TerrainComp), "PaintCleared");
        /// <summary>
        /// Decoded layers per heightmap; an entry is reused while its Bytes reference matches the
        /// ZDO's current array.
        /// </summary>
        private static readonly Dictionary<Heightmap, State> States = new Dictionary<Heightmap, State>();
        /// <summary>
        /// Blocks re-entry while TryPaint is running PaintCleared.
        /// </summary>
        private static bool painting;

        /// <summary>
        /// Modified marks vertices the layer owns, and Green holds their green paint value clamped
        /// to 0..1. Both have (width+1)² entries; Bytes is the ZDO array they were read from.
        /// </summary>
        private sealed class State
        {
            internal byte[] Bytes;
            internal bool[] Modified;
            internal float[] Green;
        }

        /// <summary>
        /// Holds one compiler's real paint arrays while they are replaced, together with the
        /// layer-based copies that PaintCleared writes into.
        /// </summary>
        private sealed class Swap
        {
            internal Heightmap Map;
            internal TerrainComp Compiler;
            internal Color[] OriginalPaint;
            internal bool[] OriginalModified;
            internal Color[] SnowPaint;
            internal bool[] SnowModified;
        }

        private static ZDO GetZdo(TerrainComp tc)
        {
            ZNetView view = tc != null ? tc.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        /// <summary>
        /// Decodes the layer for a heightmap and caches it by reference equality of the ZDO byte
        /// array. The format is an int 1, an int vertex count, then for each vertex a bool and, if
        /// true, a float. For example, width 64 gives 65×65 = 4225 entries. A missing array, or one
        /// with a wrong header, yields an all-unmodified layer, which is cached all the same.
        /// </summary>
        private static State Read(Heightmap hm, TerrainComp tc)
        {
            byte[] bytes = GetZdo(tc)?.GetByteArray(DataKey, null);
            if (States.TryGetValue(hm, out State cached) && bytes == cached.Bytes) return cached;

            int expected = (hm.m_width + 1) * (hm.m_width + 1);
            cached = new State { Bytes = bytes, Modified = new bool[expected], Green = new float[expected] };
            if (bytes != null)
            {
                try
                {
                    ZPackage package = new ZPackage(Utils.Decompress(bytes));
                    if (package.ReadInt() != 1 || package.ReadInt() != expected)
                        throw new InvalidOperationException(Loc.Text("bg_msg_061"));
                    for (int i = 0; i < expected; i++)
                    {
                        cached.Modified[i] = package.ReadBool();
                        if (cached.Modified[i]) cached.Green[i] = Mathf.Clamp01(package.ReadSingle());
                    }
                }
                catch (Exception exception)
                {
                    Plugin.Log?.LogError(Loc.Text("bg_msg_062") + exception.Message);
                }
            }
            States[hm] = cached;
            return cached;
        }

        private static void Save(Heightmap hm, TerrainComp tc, State state)
        {
            // Only the compiler's owner writes; on other peers the state and the cache stay
            // untouched.
            if (!tc.IsOwner()) return;
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(state.Modified.Length);
            for (int i = 0; i < state.Modified.Length; i++)
            {
                package.Write(state.Modified[i]);
                if (state.Modified[i]) package.Write(state.Green[i]);
            }
            byte[] bytes = Utils.Compress(package.GetArray());
            GetZdo(tc)?.Set(DataKey, bytes);
            // Keeping the new array lets the next Read reuse this state by reference instead of
            // decoding.
            state.Bytes = bytes;
            States[hm] = state;

            // Poke invalidates the local tile's normals, collider and cached state.
            // Do not poke the whole world grid here; unrelated tiles never change.
            hm.Poke(1, true);
        }

        /// <summary>
        /// Acts only on full-detail heightmaps, with snowdrifts enabled and a Mountain dome on the
        /// heightmap. For each layer vertex whose terrain-height position is in local snow, it
        /// overwrites the mask green with the stored value. The texture is uploaded only when
        /// something was written.
        /// </summary>
        internal static void Apply(Heightmap hm)
        {
            if (hm == null || hm.IsDistantLod || !BiomeSnowdrifts.Enabled ||
                !ShieldGeneratorBiomeChanger.AnyDomeOnHeightmap(hm, Heightmap.Biome.Mountain)) return;
            TerrainComp tc = TerrainComp.FindTerrainCompiler(hm.transform.position);
            if (tc == null) return;

            // TerrainComp tiles overlap at their edges, as do Jotunn's dynamic mask
            // extensions. Rebuilding every compiler after any heightmap change lets
            // a smaller Valheim LOD, a terrain save or a freshly created Jotunn mask
            // erase a dome's snow while its centre remains assigned to another
            // compiler. The dome ZDO can be changed only by its local owner, so
            // these local textures cannot drag stale data back into the shield.
            State state = Read(hm, tc);
            Texture2D paintMask = hm.GetPaintMask();
            Color[] pixels = paintMask.GetPixels();
            bool changed = false;
            for (int i = 0; i < pixels.Length; i++)
            {
                if (!state.Modified[i]) continue;
                // The flat index is split into mask column and row, then raised to terrain height
                // for the snow check.
                Vector3 point = hm.VertexMaskToWorld(i % paintMask.width, i / paintMask.width);
                point.y += hm.GetHeight(i % paintMask.width, i / paintMask.width);
                if (!NativeDeepNorthSnow.IsLocalSnow(point)) continue;
                pixels[i].g = state.Green[i];
                changed = true;
            }
            if (changed)
            {
                paintMask.SetPixels(pixels);
                paintMask.Apply();
            }
        }

        /// <summary>
        /// Cultivate paint always counts as snow. Otherwise the settings object must be, by
        /// reference, the settings of an ObjectDB terrain op whose name starts with snow_.
        /// </summary>
        private static bool IsSnowSettings(TerrainOp.Settings settings)
        {
            if (settings.m_paintType == TerrainModifier.PaintType.Cultivate) return true;
            if (ObjectDB.instance == null) return false;
            foreach (TerrainOp operation in ObjectDB.instance.m_terrainOps)
                if (operation != null && ReferenceEquals(operation.m_settings, settings) &&
                    operation.name.StartsWith("snow_", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Returns false, leaving the operation to the game, unless all of these hold: the caller
        /// owns the compiler, the point is local snow outside Deepnorth, and the op only clears
        /// paint with snow settings. Returns true once handled here, which makes the prefix skip
        /// the original.
        /// </summary>
        internal static bool TryPaint(TerrainComp tc, Vector3 pos, Vector3 rot, TerrainOp.Settings settings)
        {
            if (painting || !tc.IsOwner() || !NativeDeepNorthSnow.IsLocalSnow(pos) ||
                WorldGenerator.IsDeepnorth(pos.x, pos.z) || !settings.m_paintCleared ||
                settings.m_level || settings.m_raise || settings.m_smooth || !IsSnowSettings(settings)) return false;

            List<Heightmap> maps = new List<Heightmap>();
            // The extra metre includes heightmaps that the brush edge only touches.
            Heightmap.FindHeightmap(pos, settings.m_paintRadius + 1f, maps);
            List<Swap> swaps = new List<Swap>();
            try
            {
                painting = true;
                foreach (Heightmap map in maps)
                {
                    TerrainComp compiler = TerrainComp.FindTerrainCompiler(map.transform.position);
                    if (compiler == null) continue;
                    Color[] pixels = map.GetPaintMask().GetPixels();
                    State snow = Read(map, compiler);

                    // Temporarily remove only other dome contributions from this
                    // still-native foreground operation. PaintCleared then sees
                    // exactly the normal terrain state.
                    for (int i = 0; i < pixels.Length; i++) if (snow.Modified[i]) pixels[i].g = snow.Green[i];
                    Swap swap = new Swap
                    {
                        Map = map,
                        Compiler = compiler,
                        OriginalPaint = (Color[])Paint.GetValue(compiler),
                        OriginalModified = (bool[])Modified.GetValue(compiler),
                        SnowPaint = pixels,
                        SnowModified = (bool[])snow.Modified.Clone()
                    };
                    swaps.Add(swap);
                    // Reflection replaces the compiler's own arrays, so PaintCleared edits the
                    // copies and not the terrain's saved paint.
                    Paint.SetValue(compiler, swap.SnowPaint);
                    Modified.SetValue(compiler, swap.SnowModified);
                }

                // Runs the game's clearing paint on the calling compiler while the swapped arrays
                // are in place.
                PaintCleared.Invoke(tc, new object[] { pos, rot, settings });

                foreach (Swap swap in swaps)
                {
                    // Takes the modified flags and green values PaintCleared produced and saves
                    // them per heightmap.
                    State snow = Read(swap.Map, swap.Compiler);
                    snow.Modified = swap.SnowModified;
                    for (int i = 0; i < snow.Green.Length; i++)
                        if (snow.Modified[i]) snow.Green[i] = swap.SnowPaint[i].g;
                    Save(swap.Map, swap.Compiler, snow);
                }
                return true;
            }
            finally
            {
                // Puts each compiler's own arrays back even if painting throws, so the terrain's
                // data never keeps the layer values.
                foreach (Swap swap in swaps)
                {
                    Paint.SetValue(swap.Compiler, swap.OriginalPaint);
                    Modified.SetValue(swap.Compiler, swap.OriginalModified);
                }
                painting = false;
            }
        }

        internal static void Poll(TerrainComp tc)
        {
            // Runs on every compiler Update. A reference check on the ZDO bytes returns early, and
            // only a change causes a decode.
            Heightmap hm = Heightmap.FindHeightmap(tc.transform.position);
            if (hm == null) return;
            byte[] bytes = GetZdo(tc)?.GetByteArray(DataKey, null);
            if (States.TryGetValue(hm, out State current) && bytes == current.Bytes) return;
            Read(hm, tc);

            // The landed host paints directly; other peers observe the ZDO change.
            // Context-free Poke(0) invalidates only land rendering, never collision.
            if (bytes != null) hm.Poke(0, true);
        }

        internal static void ClearPaintedTracks(TerrainComp tc, Vector3 pos, TerrainOp.Settings settings)
        {
            // Runs after a normal operation that TryPaint declined, and only when a layer is
            // already cached. Layer vertices within the brush radius, measured on the ground
            // plane, stop being owned. For example, radius 2 clears a vertex 1.5 m away (2.25 ≤ 4)
            // but not one 2.5 m away (6.25 > 4). The change is then saved, which pokes the
            // heightmap.
            if (!settings.m_paintCleared || settings.m_paintStrength <= 0f || !tc.IsOwner()) return;
            Heightmap hm = Heightmap.FindHeightmap(tc.transform.position);
            if (hm == null || !States.TryGetValue(hm, out State state)) return;
            float radius = settings.m_paintRadius;
            bool changed = false;
            int size = hm.m_width + 1;
            for (int i = 0; i < state.Modified.Length; i++)
            {
                if (!state.Modified[i]) continue;
                Vector3 point = hm.VertexMaskToWorld(i % size, i / size);
                float x = point.x - pos.x;
                float z = point.z - pos.z;
                if (x * x + z * z > radius * radius) continue;
                state.Modified[i] = false;
                changed = true;
            }
            if (!changed) return;
            Save(hm, tc, state);
        }

        /// <summary>
        /// Drops one heightmap's cached layer, so the next Read decodes it again.
        /// </summary>
        internal static void Forget(Heightmap hm) => States.Remove(hm);
        internal static void Clear() => States.Clear();
    }
}
