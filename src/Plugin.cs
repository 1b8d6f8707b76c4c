/*
 * BepInEx entry point that requires Jotunn. Awake stores the static instance and logger, then sets
 * up localization, components, config entries, Harmony patches, piece registration and snowdrifts.
 * The last three are each wrapped in try/catch so one failure does not stop the others. Update
 * drives the per-frame subsystems in a fixed order and times two groups of them; OnDestroy shuts
 * subsystems down. Pressing F9 in Update dumps diagnostics.
 */
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using HarmonyLib;

namespace BiomeGenerator
{
    [BepInPlugin("com.yourname.biomegenerator", "Biome Generator", "1.6.0")]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned first in Awake, because other classes log through Plugin.Log, including
        /// PieceRegistrar.
        /// </summary>
        public static ManualLogSource Log;
        public static Plugin Instance;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            BiomeLocalizationRegistration.Register();
            gameObject.AddComponent<DomeObjectSnowLoop>();
            BiomeDiscovery.RegisterCommand();
            // Bound under section "Landscape", key "SpawnLocations", defaulting to true.
            DomeLocations.Enabled = Config.Bind("Landscape", "SpawnLocations", true, Loc.Text("bg_msg_095"));

            Log.LogInfo(Loc.Text("bg_msg_096"));

            // Initialize Harmony patches
            try
            {
                Harmony harmony = new Harmony("com.yourname.biomegenerator");
                // PatchAll with no arguments applies every Harmony patch class in this assembly.
                harmony.PatchAll();
                Log.LogInfo(Loc.Text("bg_msg_097"));
            }
            catch (System.Exception ex)
            {
                Log.LogError(Loc.Format("bg_msg_098", ex));
            }

            // Register the custom building piece
            try
            {
                PieceRegistrar registrar = new PieceRegistrar();
                // Register only subscribes to the prefab event, so the success log below means the
                // piece was queued, not that it was built.
                registrar.Register();
                Log.LogInfo(Loc.Text("bg_msg_099"));
            }
            catch (System.Exception ex)
            {
                Log.LogError(Loc.Format("bg_msg_100", ex));
            }

            // Register snowdrift vegetation hook
            try
            {
                // The setting is bound before Setup runs, so Setup can already read it.
                BiomeSnowdrifts.SnowEnabled = Config.Bind("Snowdrifts", "Enabled", true, Loc.Text("bg_msg_101"));
                BiomeSnowdrifts.Setup();
                Log.LogInfo(Loc.Text("bg_msg_102"));
            }
            catch (System.Exception ex)
            {
                Log.LogError(Loc.Format("bg_msg_103", ex));
            }

            Log.LogInfo(Loc.Text("bg_msg_104"));
        }


        /// <summary>
        /// The first timestamp covers terrain refresh, locations, pending vegetation and location
        /// presentation, and it is reported before the snow steps. Weather is timed on its own, and
        /// the F9 check runs last.
        /// </summary>
        private void Update()
        {
            GeneratorInteraction.Update();
            long generationStart = System.Diagnostics.Stopwatch.GetTimestamp();
            ShieldGeneratorBiomeChanger.UpdateTerrainRefresh();
            DomeLocations.Update();
            BiomeVegetation.UpdatePending();
            DomeLocationPresentation.Update();
            DomePerformance.Generation(generationStart);
            NativeDeepNorthSnow.Update();
            BiomeSnowdrifts.UpdateGroundcover();
            long weatherStart = System.Diagnostics.Stopwatch.GetTimestamp();
            DomeWeather.Update();
            DomePerformance.Weather(weatherStart);
            SnowDumpUpdate();
        }

        /// <summary>
        /// Clears session state and shuts down the snow, location-asset and weather subsystems when
        /// the plugin object is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            BiomeDiscovery.ResetSession();
            DomeObjectSnow.Shutdown();
            NativeObjectSnowShaders.Shutdown();
            DomeLocationAssets.Clear();
            NativeDeepNorthSnow.Shutdown();
            DomeWeather.Shutdown();
        }

        /// F9 diagnostic: logs which dome materials the engine is (or is not) resolving, the
        /// biome paint under the player, and whether the ground material matches snowdrifts.
        private void SnowDumpUpdate()
        {
            // GetKeyDown is true only on the frame the key goes down, so holding F9 produces a
            // single dump.
            if (!Input.GetKeyDown(KeyCode.F9))
                return;

            Log.LogInfo(Loc.Text("bg_msg_105"));
            Log.LogInfo("[PerfDump] " + DomePerformance.Snapshot());

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Log.LogInfo(Loc.Text("bg_msg_106"));
                return;
            }

            Vector3 pos = player.transform.position;

            // State of nearby generators.
            foreach (ShieldGeneratorBiomeChanger gen in ShieldGeneratorBiomeChanger.All)
            {
                // Only generators whose dome centre is within the configured radius plus 20 units
                // are dumped; with a radius of 30, that means within 50 units of the player.
                if (gen != null && Vector3.Distance(pos, gen.DomeCenter) < gen.ConfiguredRadius + 20f)
                {
                    Log.LogInfo(Loc.Format("bg_msg_134",
                        gen.MasterEnabled, gen.DomeActive, gen.DomeRadius, gen.ConfiguredRadius,
                        gen.SpawnCreatures, gen.VegSpawned, DomeWeather.Select(gen)?.m_name));

                    Log.LogInfo("[WeatherDump] " + DomeWeather.Diagnostics(gen));
                }
            }

            Heightmap hm = Heightmap.FindHeightmap(pos);
            if (hm != null)
            {
                Color paint = hm.GetPaintMask(pos);
                // Logs the biome, the four paint-mask channels, the ground material and the height
                // offset at the player's position.
                Log.LogInfo(Loc.Format("bg_msg_107", pos, hm.GetBiome(pos, 0.02f, false), paint.r, paint.g, paint.b, paint.a, hm.GetGroundMaterial(Vector3.up, pos, 0.6f), hm.GetHeightOffset(pos)));
            }
            else
            {
                Log.LogInfo(Loc.Text("bg_msg_108"));
            }

            // The shader and texture dump needs a heightmap and is skipped along with the paint
            // log when none is found.
            if (hm != null)
            {
                var mr = hm.GetComponent<MeshRenderer>();
                Material shared = mr?.sharedMaterial;
                Log.LogInfo(Loc.Format("bg_msg_135",
                    shared?.shader?.name, SystemInfo.graphicsDeviceType, Application.unityVersion,
                    WorldGenerator.IsDeepnorth(pos.x, pos.z), NativeDeepNorthSnow.IsLocalSnow(pos)));

                if (shared != null)
                {
                    string[] names = new string[] { "_ClearedMaskTex", "_DiffuseArrayTex", "_NormalArrayTex", "_MainTex" };
                    foreach (string name in names)
                    {
                        // A missing property or unset texture is logged as "NULL" with size "n/a".
                        Texture tex = shared.HasProperty(name) ? shared.GetTexture(name) : null;
                        Log.LogInfo(Loc.Format("bg_msg_136", name, tex != null ? tex.name : "NULL", tex != null ? tex.width + "x" + tex.height : "n/a"));
                    }

                    Texture paintTex = shared.HasProperty("_ClearedMaskTex") ? shared.GetTexture("_ClearedMaskTex") : null;
                    // Logs whether the material's cleared-mask texture is the same object as the
                    // heightmap's paint mask.
                    Log.LogInfo(Loc.Format("bg_msg_137", paintTex == hm.GetPaintMask()));
                }
            }
        }
    }
}
