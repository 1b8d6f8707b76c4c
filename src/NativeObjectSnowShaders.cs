/*
 * Maps three known object shaders to snow-capable replacements, each loaded on first request from
 * its own embedded bundle and then cached by name. A missing shader, a non-Direct3D 11 device, or
 * an unknown name yields null, and the Yggdrasil root shader is returned unchanged. Shutdown
 * unloads every loaded bundle and clears the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BiomeGenerator;

internal static class NativeObjectSnowShaders
{
    private static readonly Dictionary<string, Shader> Shaders = new();
    private static readonly List<AssetBundle> Bundles = new();

    internal static Shader Get(Shader original)
    {
        if (original == null || SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Direct3D11)
            return null;
        string name = original.name;
        if (name == "Custom/Yggdrasil_root") return original;
        if (name != "Custom/Piece" && name != "Custom/Vegetation" && name != "Custom/StaticRock") return null;
        if (Shaders.TryGetValue(name, out Shader cached)) return cached;
        // Storing null first caches a failure, so later calls return null at once without
        // reloading.
        Shaders[name] = null;
        try
        {
            // Substring(7) drops the "Custom/" prefix, so "Custom/StaticRock" maps to
            // biomegen_snow_staticrock.
            string resource = "BiomeGenerator.AssetBundle.biomegen_snow_" + name.Substring(7).ToLowerInvariant();
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                    throw new InvalidOperationException(Loc.Text("bg_msg_080") + resource);
                var data = new byte[stream.Length];
                using (var reader = new BinaryReader(stream))
                {
                    data = reader.ReadBytes(data.Length);
                }
                AssetBundle bundle = AssetBundle.LoadFromMemory(data);
                if (bundle == null)
                    throw new InvalidOperationException(Loc.Text("bg_msg_081") + resource);
                // The bundle is kept so Shutdown can unload it, even when no usable shader is
                // found inside.
                Bundles.Add(bundle);
                // The first supported shader in the bundle is used.
                foreach (Shader shader in bundle.LoadAllAssets<Shader>())
                    if (shader != null && shader.isSupported) { cached = shader; break; }
                if (cached == null)
                    throw new InvalidOperationException(Loc.Text("bg_msg_082") + resource);
                Shaders[name] = cached;
                Plugin.Log?.LogInfo(Loc.Text("bg_msg_083") + name);
            }
        }
        catch (Exception ex) { Plugin.Log?.LogError(Loc.Text("bg_msg_084") + ex); }
        // On failure cached is still null, matching the null stored in the cache.
        return cached;
    }

    internal static void Shutdown()
    {
        foreach (AssetBundle bundle in Bundles)
            if (bundle != null) bundle.Unload(true);
        Bundles.Clear();
        Shaders.Clear();
    }
}
