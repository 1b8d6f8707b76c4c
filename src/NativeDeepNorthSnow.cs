/*
 * Decides where terrain inside biome domes counts as snowy and feeds that decision into terrain
 * rendering. After each Heightmap rebuilds its render mesh, Rebuild writes a per-vertex flag into
 * the z of UV channel 0. If any vertex is flagged, it swaps that heightmap's material to a shader
 * from an embedded asset bundle and records the original shader for later restoring. Update
 * re-pokes near heightmaps when the snowdrift toggle flips, and the destroy patch drops
 * per-heightmap state. A transpiler makes terrain paint clearing call IsSnowGeography instead of
 * the deep-north test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator;

internal static class NativeDeepNorthSnow
{
    private static readonly FieldInfo RenderMesh = AccessTools.Field(typeof(Heightmap), "m_renderMesh");
    private static readonly FieldInfo MaterialInstance = AccessTools.Field(typeof(Heightmap), "m_materialInstance");
    /// <summary>
    /// An entry here means the heightmap's shader is currently swapped; the stored value is what
    /// gets restored.
    /// </summary>
    private static readonly Dictionary<Heightmap, Shader> Originals = new();
    /// <summary>
    /// A shared buffer reused on every rebuild instead of allocating a new list.
    /// </summary>
    private static readonly List<Vector3> Uvs = new();
    private static AssetBundle bundle;
    private static Shader shader;
    /// <summary>
    /// attempted limits LoadShader's checks and load to one try until Shutdown resets it.
    /// previousEnabled is first set there and is then compared by Update.
    /// </summary>
    private static bool attempted, previousEnabled;

    internal static bool IsLocalSnow(Vector3 position)
    {
        return BiomeSnowdrifts.Enabled && ShieldGeneratorBiomeChanger.TryOverrideBiome(
            position, out Heightmap.Biome biome) && biome == Heightmap.Biome.Mountain;
    }

    internal static bool IsSnowGeography(float x, float z)
    {
        // The height is sampled so the override lookup tests the ground point rather than y = 0.
        Heightmap.GetHeight(new Vector3(x, 0, z), out float height);
        Vector3 position = new(x, height, z);
        // Inside a dome the override decides: an overridden Mountain is snowy only while
        // snowdrifts are enabled, and any other overridden biome is not snowy even in the deep
        // north.
        if (ShieldGeneratorBiomeChanger.TryOverrideBiome(position, out Heightmap.Biome biome))
            return biome == Heightmap.Biome.Mountain && BiomeSnowdrifts.Enabled;
        if (WorldGenerator.IsDeepnorth(x, z)) return true;
        return IsLocalSnow(position);
    }

    private static bool LoadShader()
    {
        if (attempted) return shader != null;
        attempted = true;
        // Another snow-related plugin only triggers a warning; loading continues.
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("ExampleAuthor.SnowFix"))
            Plugin.Log?.LogWarning(Loc.Text("bg_msg_072"));
        previousEnabled = BiomeSnowdrifts.Enabled;
        // Loading requires Direct3D 11 and one exact engine version. Otherwise it returns false
        // and, because attempted is already set, never retries.
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Direct3D11)
        {
            Plugin.Log?.LogWarning(Loc.Text("bg_msg_073"));
            return false;
        }
        if (Application.unityVersion != "6000.0.75f1")
        {
            Plugin.Log?.LogWarning(Loc.Text("bg_msg_074") + Application.unityVersion + Loc.Text("bg_msg_130"));
            return false;
        }
        try
        {
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream(
                       "BiomeGenerator.AssetBundle.biomegen_native_snow"))
            {
                if (stream == null)
                    throw new InvalidOperationException(Loc.Text("bg_msg_075"));
                using (var data = new MemoryStream())
                {
                    stream.CopyTo(data);
                    bundle = AssetBundle.LoadFromMemory(data.ToArray());
                }
            }
            if (bundle == null)
                throw new InvalidOperationException(Loc.Text("bg_msg_076"));
            shader = bundle.LoadAsset<Shader>("Assets/Shaders/Heightmap.shader");
            if (shader == null || !shader.isSupported)
                throw new InvalidOperationException(Loc.Text("bg_msg_077"));
            Plugin.Log?.LogInfo(Loc.Text("bg_msg_078"));
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogError("[NativeSnow] " + ex);
            // Clearing shader makes every later call return false without trying again.
            shader = null;
            return false;
        }
    }

    internal static void Rebuild(Heightmap hm)
    {
        if (hm == null || hm.IsDistantLod) return;
        var mesh = RenderMesh.GetValue(hm) as Mesh;
        var material = MaterialInstance.GetValue(hm) as Material;
        if (mesh == null || material == null) return;
        bool customized = ShieldGeneratorBiomeChanger.AnyDomeOnHeightmap(
            hm, (Heightmap.Biome)int.MaxValue);
        // A heightmap with no dome is skipped unless it still holds a swapped shader. In that case
        // it is processed so its flags drop to 0 and its original shader comes back.
        if (!customized && !Originals.ContainsKey(hm)) return;
        Uvs.Clear();
        mesh.GetUVs(0, Uvs);
        // A UV count that differs from the vertex count would misalign the flags, so the mesh is
        // left unchanged.
        if (Uvs.Count != mesh.vertexCount) return;
        Vector3[] vertices = mesh.vertices;
        bool changed = false;
        for (int i = 0; i < Uvs.Count; i++)
        {
            Vector3 uv = Uvs[i];
            uv.z = 0;
            if (customized && ShieldGeneratorBiomeChanger.TryOverrideBiome(
                    hm.transform.TransformPoint(vertices[i]), out Heightmap.Biome biome))
                uv.z = biome == Heightmap.Biome.Mountain ? (BiomeSnowdrifts.Enabled ? 1 : 0) : -1;
            changed |= uv.z != 0;
            Uvs[i] = uv;
        }
        mesh.SetUVs(0, Uvs);
        if (changed && LoadShader())
        {
            if (!Originals.ContainsKey(hm)) Originals.Add(hm, material.shader);
            material.shader = shader;
            var bounds = mesh.bounds;
            // Bounds.Expand grows the size, so the box gains 2.2 above and 2.2 below.
            bounds.Expand(new Vector3(0, 4.4f, 0));
            mesh.bounds = bounds;
        }
        else if (Originals.TryGetValue(hm, out Shader original))
        {
            material.shader = original;
            Originals.Remove(hm);
        }
    }

    internal static void Update()
    {
        bool enabled = BiomeSnowdrifts.Enabled;
        // Heightmaps are only touched when the toggle actually changes. Each near one is poked,
        // and distant LODs are skipped just as in Rebuild.
        if (enabled == previousEnabled) return;
        previousEnabled = enabled;
        foreach (IMonoUpdater updater in Heightmap.Instances)
        {
            var hm = (Heightmap)updater;
            if (hm != null && !hm.IsDistantLod) hm.Poke(0, false);
        }
    }
    internal static void Forget(Heightmap hm) => Originals.Remove(hm);
    internal static void Shutdown()
    {
        DomeSnowState.Clear();
        VanillaSnowMask.Clear();
        foreach (KeyValuePair<Heightmap, Shader> pair in Originals)
        {
            if (pair.Key == null) continue;
            var material = MaterialInstance.GetValue(pair.Key) as Material;
            if (material != null) material.shader = pair.Value;
        }
        Originals.Clear();
        if (bundle != null) bundle.Unload(true);
        // Resetting attempted lets the next LoadShader try the load again.
        bundle = null; shader = null; attempted = false;
    }
}

[HarmonyPatch(typeof(Heightmap), "RebuildRenderMesh")]
internal static class NativeSnowRenderPatch
{
    /// <summary>
    /// Runs after other postfixes on the rebuild, and its exceptions are logged rather than allowed
    /// to escape.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Heightmap __instance)
    {
        try { NativeDeepNorthSnow.Rebuild(__instance); }
        catch (Exception ex) { Plugin.Log?.LogError(Loc.Text("bg_msg_131") + ex); }
    }
}

[HarmonyPatch(typeof(Heightmap), "OnDestroy")]
internal static class NativeSnowDestroyPatch
{
    private static void Prefix(Heightmap __instance)
    {
        NativeDeepNorthSnow.Forget(__instance);
        DomeSnowState.Forget(__instance);
        VanillaSnowMask.Forget(__instance);
    }
}

[HarmonyPatch(typeof(TerrainComp), "PaintCleared")]
internal static class NativeSnowGeographyPatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo original = AccessTools.Method(typeof(WorldGenerator), nameof(WorldGenerator.IsDeepnorth));
        MethodInfo replacement = AccessTools.Method(
            typeof(NativeDeepNorthSnow), nameof(NativeDeepNorthSnow.IsSnowGeography));
        int replaced = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            // The replacement takes the same two floats and returns bool, so swapping the call
            // operand keeps the stack valid.
            if (instruction.Calls(original))
            {
                instruction.operand = replacement;
                replaced++;
            }
            yield return instruction;
        }
        // Exactly one call is expected. Any other count throws, so the patch fails visibly rather
        // than partly applying.
        if (replaced != 1)
            throw new InvalidOperationException(Loc.Text("bg_msg_079") + replaced);
    }
}
