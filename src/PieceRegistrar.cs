/*
 * Adds a buildable piece cloned from the vanilla shield generator once vanilla prefabs exist.
 * Register only subscribes; the handler loads two asset bundles, picks a model prefab from each,
 * builds a Jotunn CustomPiece and tunes its Piece and ShieldGenerator components. It then swaps in
 * the bundled generator model and mounts a character copy with its creature behaviour stripped.
 * Other configurators run on the prefab before it goes to PieceManager. Every exit path of the
 * handler unsubscribes it, so one subscription builds the piece at most once.
 */
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Reflection;
using System.IO;
using BepInEx;
using System;

namespace BiomeGenerator
{
    public class PieceRegistrar
    {
        /// <summary>
        /// Both names are matched as bundle names and as file names on disk; the second is also one
        /// of the candidate prefab names for the mounted character.
        /// </summary>
        private const string GeneratorBundleName = "generator_bundle";
        private const string DwarfBundleName = "greydwarf";
        /// <summary>
        /// The loaded bundles are kept in fields, and nothing in this class unloads them.
        /// </summary>
        private AssetBundle m_generatorBundle;
        private AssetBundle m_dwarfBundle;

        /// <summary>
        /// Applied as local scale to the mounted character in both placement cases, so it is
        /// relative to the socket's scale when a socket is used.
        /// </summary>
        private static readonly Vector3 CustomDwarfScale = new Vector3(200f, 200f, 200f);
        /// <summary>
        /// Used only when no socket transform is found in the generator model, as an offset from
        /// the piece root.
        /// </summary>
        private static readonly Vector3 DefaultDwarfLocalPos = new Vector3(0f, 0.85f, 0.95f);
        private static readonly Vector3 DefaultDwarfLocalRot = new Vector3(0f, 0f, 0f);

        /// <summary>
        /// Each call adds one subscription, and the handler removes one subscription after it runs.
        /// </summary>
        public void Register()
        {
            Plugin.Log.LogInfo(Loc.Text("bg_msg_085"));
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
        }

        private void OnVanillaPrefabsAvailable()
        {
            Plugin.Log.LogInfo(Loc.Text("bg_msg_086"));

            // The vanilla shield generator is the template for the custom piece
            GameObject shieldTemplate = PrefabManager.Instance.GetPrefab("piece_shieldgenerator");
            // Without the vanilla template nothing else is loaded, and the handler unsubscribes so
            // it does not run again.
            if (shieldTemplate == null)
            {
                Plugin.Log.LogError(Loc.Text("bg_msg_087"));
                PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
                return;
            }

            // Load the generator model bundle and the greydwarf bundle
            m_generatorBundle = LoadAssetBundle(GeneratorBundleName);
            // Either bundle may come back null, and GetFirstModelPrefab then returns null, so the
            // matching model step below is skipped.
            m_dwarfBundle = LoadAssetBundle(DwarfBundleName);

            // Candidate names are tried in order and the first hit wins; if none match, the first
            // GameObject in the bundle is used.
            GameObject generatorModelPrefab = GetFirstModelPrefab(m_generatorBundle, new string[] { "biomeGenerator", "piece_biome_shield_generator", "piece_shieldgenerator", "generator", "shield_generator", "model" });
            GameObject dwarfModelPrefab = GetFirstModelPrefab(m_dwarfBundle, new string[] { "George", "george", DwarfBundleName, "dwarf", "character", "model" });

            // Define configuration including texts for tooltips in the Construction Menu
            PieceConfig config = new PieceConfig
            {
                Name = "$bg_piece_name",
                Description = "$bg_piece_description",
                PieceTable = "Hammer",
                Category = "Misc",
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig("FineWood", 20, 0, true),
                    new RequirementConfig("Copper", 5, 0, true),
                    new RequirementConfig("Silver", 10, 0, true),
                    new RequirementConfig("IronNails", 10, 0, true),
                    new RequirementConfig("FreezeGland", 5, 0, true)
                }
            };

            // Any exception while building is logged, and the unsubscribe after the catch still
            // runs, so a failed build is not retried.
            try
            {
                // The new prefab is cloned from the vanilla shield generator under its own name
                // and uses the config above for menu, cost and tooltips.
                CustomPiece customPiece = new CustomPiece("piece_biome_shield_generator", "piece_shieldgenerator", config);

                if (customPiece == null || customPiece.PiecePrefab == null)
                {
                    Plugin.Log.LogError(Loc.Text("bg_msg_090"));
                    PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
                    return;
                }

                GameObject piecePrefab = customPiece.PiecePrefab;
                Piece pieceComp = piecePrefab.GetComponent<Piece>();
                // These three flags are cleared so the piece is not limited to the ground or
                // barred from wood.
                pieceComp.m_notOnWood = false;
                pieceComp.m_groundOnly = false;
                pieceComp.m_groundPiece = false;

                // Add mechanics logic components
                piecePrefab.AddComponent<ShieldGeneratorBiomeChanger>();

                // Configure the generator audio.
                GeneratorAudio.Configure(piecePrefab);

                ShieldGenerator shieldComp = piecePrefab.GetComponent<ShieldGenerator>();
                if (shieldComp != null)
                {
                    // Copying the max radius into the min radius makes both radius bounds equal,
                    // and the default fuel starts at the maximum.
                    shieldComp.m_minShieldRadius = shieldComp.m_maxShieldRadius;
                    shieldComp.m_startStopSpeed = 30f;
                    shieldComp.m_defaultFuel = shieldComp.m_maxFuel;
                    shieldComp.m_fuelPerDamage = 0f;
                }

                // Apply the custom model and mount the greydwarf.
                GameObject customModel = null;
                // customModel stays null when no model prefab was found; the character then mounts
                // on the piece root, and GeneratorFragments receives null.
                if (generatorModelPrefab != null)
                {
                    customModel = ApplyCustomModel(piecePrefab, generatorModelPrefab, shieldComp);
                }

                if (dwarfModelPrefab != null)
                {
                    // The generator model is passed in so its children can be searched for a
                    // mounting socket.
                    AttachDwarfCharacter(piecePrefab, customModel, dwarfModelPrefab);
                }
                else
                {
                    Plugin.Log.LogError(Loc.Text("bg_msg_091"));
                }

                // Runs after the model and character are attached, so both are already children of
                // the prefab here.
                GeneratorFragments.Configure(piecePrefab, customModel);

                // Give the generator its own build-menu icon.
                GeneratorIcon.Configure(piecePrefab);

                // A false result is only logged, not treated as an error.
                bool added = PieceManager.Instance.AddPiece(customPiece);
                Plugin.Log.LogInfo(Loc.Format("bg_msg_138", added));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(Loc.Format("bg_msg_092", ex));
            }
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
        }

        /// <summary>
        /// Hides the vanilla housing, keeps the dome and particle effects, then adds the bundled
        /// model as a child and returns it. The hiding happens before instantiation, so the new
        /// model's own renderers and colliders are untouched.
        /// </summary>
        private GameObject ApplyCustomModel(GameObject piecePrefab, GameObject bundleModelPrefab, ShieldGenerator shield)
        {
            // Preserve the default shield-dome renderer and disable only the placeholder
            // generator housing.
            var shieldDomeTransform = shield != null && shield.m_shieldDome != null
                ? shield.m_shieldDome.transform
                : piecePrefab.transform.Find("shield_dome");

            // Hide the native add-fuel switch.
            if (shield != null && shield.m_addFuelSwitch != null)
            {
                // The fuel switch object is deactivated whole, not just hidden.
                shield.m_addFuelSwitch.gameObject.SetActive(false);
            }

            foreach (Renderer r in piecePrefab.GetComponentsInChildren<Renderer>(true))
            {
                // IsChildOf is also true for the dome transform itself, so the dome's own renderer
                // stays enabled.
                if (shieldDomeTransform != null && r.transform.IsChildOf(shieldDomeTransform))
                    continue;
                if (r is ParticleSystemRenderer)
                    continue;
                r.enabled = false;
            }
            // When no dome transform was found, every collider in the prefab is disabled.
            foreach (Collider c in piecePrefab.GetComponentsInChildren<Collider>(true))
            {
                if (shieldDomeTransform != null && c.transform.IsChildOf(shieldDomeTransform))
                    continue;
                c.enabled = false;
            }

            // The model is parented to the root with its local transform reset, so it sits at the
            // piece pivot at its own scale.
            GameObject custom = UnityEngine.Object.Instantiate(bundleModelPrefab, piecePrefab.transform);
            custom.name = "GeneratorModel_Custom";
            custom.transform.localPosition = Vector3.zero;
            custom.transform.localRotation = Quaternion.identity;
            custom.transform.localScale = Vector3.one;
            int pieceLayer = LayerMask.NameToLayer("piece");
            // NameToLayer returns -1 when no layer has that name, so layer 0 is used instead.
            if (pieceLayer == -1) pieceLayer = 0;
            foreach (Transform t in custom.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = pieceLayer;

            // Provide physical blocking mesh colliders
            EnsureModelHasSolidColliders(custom);

            return custom;
        }

        /// <summary>
        /// Picks a mount point, places a copy of the character there, fixes its materials, strips
        /// creature components, puts it on the piece layer and starts its animation.
        /// </summary>
        private void AttachDwarfCharacter(GameObject piecePrefab, GameObject generatorModel, GameObject dwarfPrefab)
        {
            // Find a socket hint inside the generator model, else use the piece root.
            Transform socket = null;
            if (generatorModel != null)
            {
                // The search is depth-first from the model root and takes the first
                // case-insensitive substring match; for example a child named "Position" matches
                // through "sit".
                foreach (Transform t in generatorModel.GetComponentsInChildren<Transform>(true))
                {
                    string lower = t.name.ToLower();
                    if (lower.Contains("seat") || lower.Contains("sit") || lower.Contains("dwarf") || lower.Contains("mount"))
                    {
                        socket = t;
                        break;
                    }
                }
            }

            Transform mountParent = socket != null ? socket : piecePrefab.transform;

            GameObject dwarf = UnityEngine.Object.Instantiate(dwarfPrefab, mountParent);
            dwarf.name = "Greydwarf_Sitter";
            dwarf.transform.localScale = CustomDwarfScale;

            // With a socket, the character sits exactly at the socket's origin and orientation;
            // otherwise it uses the fixed offset and rotation from the piece root.
            if (socket != null)
            {
                dwarf.transform.localPosition = Vector3.zero;
                dwarf.transform.localRotation = Quaternion.identity;
            }
            else
            {
                dwarf.transform.localPosition = DefaultDwarfLocalPos;
                dwarf.transform.localEulerAngles = DefaultDwarfLocalRot;
            }

            FixShaders(dwarf);
            // updateWhenOffscreen keeps skinned meshes and their bounds updating every frame, even
            // while off screen.
            foreach (SkinnedMeshRenderer smr in dwarf.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                smr.updateWhenOffscreen = true;
            }

            // Stripping runs before SetupAnimations, so the Animator or Animation is enabled only
            // on the stripped copy.
            StripCharacterComponents(dwarf);

            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer == -1) pieceLayer = 0;
            foreach (Transform t in dwarf.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = pieceLayer;

            SetupAnimations(dwarf);

            Plugin.Log.LogInfo(Loc.Format("bg_msg_093",
                dwarfPrefab.name, dwarf.transform.localScale, dwarf.transform.localPosition));
        }

        /// <summary>
        /// Uses the first shader found of the three names and replaces only material shaders that
        /// are null, the error shader, unsupported, or Standard. If none is found, materials stay
        /// as they are. Renderer.materials returns per-renderer instances, so shared bundle
        /// materials are not changed.
        /// </summary>
        private static void FixShaders(GameObject obj)
        {
            Shader piecePbr = Shader.Find("Custom/Creature") ?? Shader.Find("Custom/Piece") ?? Shader.Find("Standard");

            foreach (Renderer r in obj.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material mat in r.materials)
                {
                    if (mat == null) continue;
                    if (mat.shader == null || mat.shader.name == "Hidden/InternalErrorShader" || !mat.shader.isSupported || mat.shader.name == "Standard")
                    {
                        if (piecePbr != null)
                            mat.shader = piecePbr;
                    }
                }
            }
        }

        /// <summary>
        /// Components are looked up by type name on the root object only, and only the first match
        /// of each name is destroyed. DestroyImmediate removes each one at once, before the next
        /// lookup runs.
        /// </summary>
        private static void StripCharacterComponents(GameObject obj)
        {
            string[] components = new string[]
            {
                "MonsterAI", "BaseAI", "Humanoid", "Character", "CharacterDrop", "Ragdoll",
                "FootStep", "ZSyncAnimation", "ZSyncTransform", "ZNetView"
            };

            foreach (string name in components)
            {
                Component comp = obj.GetComponent(name);
                if (comp != null) UnityEngine.Object.DestroyImmediate(comp);
            }

            Rigidbody rb = obj.GetComponent<Rigidbody>();
            if (rb != null) UnityEngine.Object.DestroyImmediate(rb);

            // Colliders in all children are handled: CharacterControllers are removed and every
            // other collider is made solid.
            Collider[] colliders = obj.GetComponentsInChildren<Collider>(true);
            foreach (Collider c in colliders)
            {
                if (c is CharacterController)
                {
                    UnityEngine.Object.DestroyImmediate(c);
                }
                else
                {
                    c.isTrigger = false;
                }
            }
        }

        /// <summary>
        /// An Animator takes precedence; when one is found, any legacy Animation component is left
        /// untouched. Both paths use always-animate culling, so motion continues off screen.
        /// </summary>
        private static void SetupAnimations(GameObject obj)
        {
            Animator animator = obj.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                animator.enabled = true;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.updateMode = AnimatorUpdateMode.Normal;
                return;
            }

            Animation animation = obj.GetComponentInChildren<Animation>();
            if (animation != null)
            {
                animation.enabled = true;
                animation.playAutomatically = true;
                animation.cullingType = AnimationCullingType.AlwaysAnimate;
                animation.wrapMode = WrapMode.Loop;
                animation.Play();
            }
        }

        /// <summary>
        /// When the model has no colliders at all, each mesh gets a solid MeshCollider built from
        /// its shared mesh. Otherwise every existing collider is enabled, including ones that were
        /// disabled in the bundle.
        /// </summary>
        private static void EnsureModelHasSolidColliders(GameObject model)
        {
            Collider[] cols = model.GetComponentsInChildren<Collider>(true);
            if (cols.Length == 0)
            {
                MeshFilter[] meshes = model.GetComponentsInChildren<MeshFilter>(true);
                foreach (MeshFilter mf in meshes)
                {
                    if (mf.sharedMesh != null && mf.GetComponent<Collider>() == null)
                    {
                        MeshCollider mc = mf.gameObject.AddComponent<MeshCollider>();
                        mc.sharedMesh = mf.sharedMesh;
                        mc.isTrigger = false;
                    }
                }
            }
            else
            {
                foreach (Collider c in cols)
                {
                    c.enabled = true;
                }
            }
        }

        /// Loads an AssetBundle by its logical filename: an already loaded bundle first,
        /// then an embedded resource, then a file next to the assembly or in the plugins folder.
        private AssetBundle LoadAssetBundle(string bundleName)
        {
            // A bundle already loaded under the same name, compared case-insensitively, is reused
            // instead of being loaded a second time.
            foreach (AssetBundle loaded in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (loaded != null && loaded.name.Equals(bundleName, StringComparison.OrdinalIgnoreCase))
                    return loaded;
            }

            // Check embedded resources
            Assembly assembly = Assembly.GetExecutingAssembly();
            foreach (string resourceName in assembly.GetManifestResourceNames())
            {
                // The suffix match is case-insensitive, and the first matching resource that loads
                // is returned; a resource that fails to load falls through to the next match.
                if (resourceName.EndsWith(bundleName, StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        if (stream != null)
                        {
                            AssetBundle embedded = AssetBundle.LoadFromStream(stream);
                            if (embedded != null) return embedded;
                        }
                    }
                }
            }

            // Check local folder
            string localPath = Path.Combine(Path.GetDirectoryName(assembly.Location), bundleName);
            if (!File.Exists(localPath))
            {
                // Check BepInEx plugins folder
                localPath = Path.Combine(Paths.PluginPath, bundleName);
            }

            // Also scan the plugins folder's subdirectories
            if (!File.Exists(localPath))
            {
                string[] pluginFiles = Directory.GetFiles(Paths.PluginPath, bundleName, SearchOption.AllDirectories);
                if (pluginFiles.Length > 0)
                {
                    // When several subfolders hold the file, the first path GetFiles returns is
                    // used.
                    localPath = pluginFiles[0];
                }
            }

            if (File.Exists(localPath))
            {
                // A file that exists but fails to load returns null here without the error log
                // below.
                return AssetBundle.LoadFromFile(localPath);
            }

            Plugin.Log.LogError(Loc.Format("bg_msg_094", bundleName));
            return null;
        }

        /// Returns the first prefab in the bundle whose name matches one of the
        /// supplied candidates, falling back to the very first prefab the bundle
        /// contains.
        private GameObject GetFirstModelPrefab(AssetBundle bundle, string[] candidates)
        {
            if (bundle == null) return null;
            foreach (string name in candidates)
            {
                GameObject go = bundle.LoadAsset<GameObject>(name);
                if (go != null) return go;
            }
            // When no candidate name matches, LoadAllAssets supplies the fallback, and its first
            // entry is returned.
            GameObject[] all = bundle.LoadAllAssets<GameObject>();
            if (all != null && all.Length > 0) return all[0];
            return null;
        }
    }
}
