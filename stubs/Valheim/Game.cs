// Plain stand-in for Valheim's Game: starts and ends the small world with the game's own content.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// The host's entry to the game: StartWorld builds the world (ZNet as server, ZDOMan, ObjectDB, ZNetScene with
/// the vanilla prefabs, ZoneSystem, WorldGenerator, EnvMan, ClutterSystem, Minimap, camera, menu and the local
/// player on the ground at the origin); PlacePiece builds like the Hammer; MovePlayer stands the player on the
/// ground; Shutdown ends the world (ZNet.OnDestroy runs).
/// </summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    private static GameObject s_prefabRoot;
    private static readonly List<GameObject> s_roots = new List<GameObject>();
    private static Mesh s_cube;
    private static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Valheim's Game has no StartWorld, MovePlayer, PlacePiece or Shutdown. There the world comes
    /// from the game's own scenes and loading, and pieces are placed by the player. Here the whole
    /// world is assembled in code instead.
    /// </summary>
    public static void StartWorld(int seed = 1337)
    {
        if (instance != null) return;
        foreach (string shader in new[] { "Custom/Heightmap", "Custom/Creature", "Custom/ShieldDome", "Custom/Particle", "Custom/Clutter", "Custom/HeatDistortion" })
            Shader.Register(shader);
        // The snow properties of the shaders of pieces, vegetation and rocks.
        Shader.Register("Custom/Piece").AddProperty("_AddSnow", ShaderPropertyType.Int).AddProperty("_SnowLevel", ShaderPropertyType.Float);
        foreach (string shader in new[] { "Custom/Vegetation", "Custom/StaticRock" })
            Shader.Register(shader).AddProperty("_AddSnow", ShaderPropertyType.Int).AddProperty("_SnowCover", ShaderPropertyType.Float);
        new WorldGenerator(seed);
        s_prefabRoot = new GameObject("_GamePrefabs");
        s_prefabRoot.MarkAsPrefabAsset();
        s_roots.Add(s_prefabRoot);

        GameObject main = new GameObject("_GameMain");
        main.SetActive(false);
        s_roots.Add(main);
        main.AddComponent<Game>();
        main.AddComponent<ZNet>();
        ObjectDB objectDB = main.AddComponent<ObjectDB>();
        ZNetScene scene = main.AddComponent<ZNetScene>();
        ZoneSystem zoneSystem = main.AddComponent<ZoneSystem>();
        EnvMan envMan = main.AddComponent<EnvMan>();
        ClutterSystem clutterSystem = main.AddComponent<ClutterSystem>();
        main.AddComponent<Menu>();
        BuildContent(objectDB, scene, zoneSystem, clutterSystem);
        BuildEnvironments(envMan);
        AddWords();
        main.SetActive(true);

        GameObject map = new GameObject("Minimap");
        s_roots.Add(map);
        map.SetActive(false);
        Minimap minimap = map.AddComponent<Minimap>();
        minimap.m_mapImageLarge = MapImage(map, "map_large", 1024f);
        minimap.m_mapImageSmall = MapImage(map, "map_small", 256f);
        map.SetActive(true);

        GameObject particleMist = new GameObject("ParticleMist");
        s_roots.Add(particleMist);
        ParticleSystem.MainModule mistMain = Particles(particleMist).main;
        mistMain.startLifetime = 15f;
        particleMist.AddComponent<ParticleMist>();

        GameObject camera = new GameObject("Main Camera");
        s_roots.Add(camera);
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();

        GameObject playerObject = new GameObject("Player");
        s_roots.Add(playerObject);
        Player player = playerObject.AddComponent<Player>();
        playerObject.AddComponent<PlayerController>();
        Player.m_localPlayer = player;
        player.m_name = "Player";
        player.GetInventory().m_inventory.Add(Item(objectDB, "Hammer", 1));
        player.GetInventory().m_inventory.Add(Item(objectDB, "Coal", 20));
        MovePlayer(0f, 0f);
        zoneSystem.LoadZonesAround(playerObject.transform.position);
    }

    /// <summary>Stands the local player on the ground at x, z.</summary>
    public static void MovePlayer(float x, float z)
    {
        if (Player.m_localPlayer == null) return;
        Player.m_localPlayer.transform.position = new Vector3(x, GroundHeight(x, z), z);
    }

    /// <summary>Builds a piece as the Hammer does: on the ground at x, z, with the local player as creator.</summary>
    public static GameObject PlacePiece(string prefabName, Vector3 position)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null)
        {
            Console.WriteLine("[Game] No prefab named " + prefabName);
            return null;
        }
        position.y = GroundHeight(position.x, position.z);
        GameObject piece = Instantiate(prefab, position, Quaternion.identity);
        Piece component = piece.GetComponent<Piece>();
        if (component != null && Player.m_localPlayer != null) component.SetCreator(Player.m_localPlayer.GetPlayerID());
        return piece;
    }

    /// <summary>Ends the world: destroys every networked instance, the managers (ZNet.OnDestroy runs), the player and the prefabs.</summary>
    public static void Shutdown()
    {
        if (instance == null) return;
        if (ZNetScene.instance != null) ZNetScene.instance.DestroyAllInstances();
        foreach (GameObject root in s_roots)
            if (root != null) Destroy(root);
        s_roots.Clear();
        s_materials.Clear();
        Player.m_localPlayer = null;
        WorldGenerator.instance = null;
        instance = null;
    }

    private static float GroundHeight(float x, float z)
    {
        if (Heightmap.GetHeight(new Vector3(x, 0f, z), out float height)) return height;
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f;
    }

    private static ItemDrop.ItemData Item(ObjectDB objectDB, string name, int stack)
    {
        ItemDrop.ItemData source = objectDB.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;
        return new ItemDrop.ItemData { m_shared = source.m_shared, m_stack = stack, m_dropPrefab = objectDB.GetItemPrefab(name) };
    }

    // ---- content ----

    private static void BuildContent(ObjectDB objectDB, ZNetScene scene, ZoneSystem zoneSystem, ClutterSystem clutterSystem)
    {
        List<GameObject> prefabs = scene.m_prefabs;

        GameObject compiler = Prefab("_TerrainCompiler");
        compiler.AddComponent<ZNetView>().m_persistent = true;
        compiler.AddComponent<TerrainComp>();
        GameObject proxy = Prefab("LocationProxy");
        proxy.AddComponent<ZNetView>().m_persistent = true;
        proxy.AddComponent<LocationProxy>();
        prefabs.Add(compiler);
        prefabs.Add(proxy);

        GameObject snowMelter = Prefab("snow_melter");
        TerrainOp melt = snowMelter.AddComponent<TerrainOp>();
        melt.m_settings.m_paintType = TerrainModifier.PaintType.Reset;
        melt.m_settings.m_paintRadius = 3f;
        melt.m_settings.m_paintStrength = 0.5f;
        objectDB.m_terrainOps.Add(melt);

        PieceTable hammerTable = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        foreach (var (name, token) in new[] { ("Hammer", "$item_hammer"), ("Coal", "$item_coal"), ("FineWood", "$item_finewood"), ("Copper", "$item_copper"),
                     ("Silver", "$item_silver"), ("IronNails", "$item_ironnails"), ("FreezeGland", "$item_freezegland") })
        {
            GameObject item = Prefab(name);
            item.AddComponent<ZNetView>();
            ItemDrop drop = item.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = token;
            drop.m_itemData.m_dropPrefab = item;
            if (name == "Hammer") drop.m_itemData.m_shared.m_buildPieces = hammerTable;
            Model(item, "model", Vector3.up * 0.1f, Vector3.one * 0.2f, "Custom/Piece", null);
            objectDB.m_items.Add(item);
            prefabs.Add(item);
        }

        GameObject shield = ShieldGeneratorPrefab(objectDB);
        GameObject torch = PiecePrefab("piece_groundtorch_mist", "$piece_groundtorch_mist", objectDB, ("Coal", 2));
        torch.AddComponent<Fireplace>();
        GameObject torchSound = new GameObject("sfx_mist_torch");
        torchSound.transform.SetParent(torch.transform, false);
        AudioSource torchSource = torchSound.AddComponent<AudioSource>();
        torchSource.loop = true;
        torchSound.AddComponent<ZSFX>().m_audioClips = new[] { new AudioClip { name = "MistTorch_Loop" } };
        GameObject firePit = PiecePrefab("fire_pit", "$piece_firepit", objectDB, ("Coal", 1));
        firePit.AddComponent<Fireplace>().m_snowMelter = snowMelter;
        foreach (GameObject piece in new[] { shield, torch, firePit })
        {
            hammerTable.m_pieces.Add(piece);
            prefabs.Add(piece);
        }

        var vegetation = new (string Name, Heightmap.Biome Biome, float Min, float Max, string Kind)[]
        {
            ("Beech1", Heightmap.Biome.Meadows, 2, 5, "tree"),
            ("Bush01", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, 1, 4, "bush"),
            ("FirTree", Heightmap.Biome.BlackForest | Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth, 2, 5, "tree"),
            ("Pinetree_01", Heightmap.Biome.BlackForest, 1, 3, "tree"),
            ("SwampTree1", Heightmap.Biome.Swamp, 2, 4, "tree"),
            ("Birch1", Heightmap.Biome.Plains | Heightmap.Biome.Meadows, 1, 3, "tree"),
            ("Rock_3", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Mountain | Heightmap.Biome.Plains | Heightmap.Biome.DeepNorth, 0, 2, "rock"),
            ("YggaShoot1", Heightmap.Biome.Mistlands, 2, 4, "tree"),
            ("AshlandsTree1", Heightmap.Biome.AshLands, 1, 3, "tree")
        };
        foreach (var entry in vegetation)
        {
            GameObject plant = Prefab(entry.Name);
            plant.AddComponent<ZNetView>().m_persistent = true;
            if (entry.Kind == "tree") plant.AddComponent<TreeBase>();
            else if (entry.Kind == "rock") plant.AddComponent<MineRock5>();
            else plant.AddComponent<Destructible>();
            Vector3 size = entry.Kind == "tree" ? new Vector3(0.6f, 8f, 0.6f) : entry.Kind == "rock" ? new Vector3(2f, 1.5f, 2f) : new Vector3(1f, 1f, 1f);
            Model(plant, "model", Vector3.up * size.y / 2f, size, entry.Kind == "rock" ? "Custom/StaticRock" : "Custom/Vegetation", entry.Kind == "rock" ? "static_solid" : "Default");
            prefabs.Add(plant);
            zoneSystem.m_vegetation.Add(new ZoneSystem.ZoneVegetation
            {
                m_name = entry.Name, m_prefab = plant, m_biome = entry.Biome, m_min = entry.Min, m_max = entry.Max,
                m_minAltitude = 0f, m_maxTilt = 30f, m_scaleMin = 0.8f, m_scaleMax = 1.2f
            });
        }

        GameObject vegvisir = Prefab("Vegvisir_Eikthyr");
        vegvisir.AddComponent<ZNetView>().m_persistent = true;
        vegvisir.AddComponent<Vegvisir>();
        Model(vegvisir, "model", Vector3.up, new Vector3(1f, 2f, 0.3f), "Custom/StaticRock", "static_solid");
        prefabs.Add(vegvisir);
        GameObject mist = Prefab("Mistlands_mist");
        mist.AddComponent<Mister>();
        mist.AddComponent<MistEmitter>().m_radius = 40f;
        Particles(mist);
        zoneSystem.m_mistPrefab = mist;
        foreach (var (name, biome) in new[] {
                     ("Ruin1", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Swamp),
                     ("StoneTowerRuins04", Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth | Heightmap.Biome.AshLands),
                     ("Mistlands_Excavation1", Heightmap.Biome.Mistlands) })
        {
            GameObject location = Prefab(name);
            Location definition = location.AddComponent<Location>();
            definition.m_biome = biome;
            definition.m_exteriorRadius = 8f;
            Model(location, "ruin_wall", new Vector3(0f, 1.5f, 3f), new Vector3(8f, 3f, 1f), "Custom/StaticRock", "static_solid");
            GameObject stone = Instantiate(vegvisir, location.transform);
            stone.name = vegvisir.name;
            stone.transform.localPosition = new Vector3(0f, 0f, -2f);
            if (biome == Heightmap.Biome.Mistlands) Instantiate(mist, location.transform).name = mist.name;
            zoneSystem.m_locations.Add(new ZoneSystem.ZoneLocation
            {
                m_prefabName = name, m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(location), m_biome = biome,
                m_exteriorRadius = 8f, m_maxTerrainDelta = 3f
            });
        }

        List<SpawnSystem.SpawnData> spawners = new List<SpawnSystem.SpawnData>();
        foreach (var (name, biome) in new[] {
                     ("Boar", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Swamp),
                     ("Wolf", Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth | Heightmap.Biome.Mistlands | Heightmap.Biome.AshLands) })
        {
            GameObject creature = Prefab(name);
            creature.AddComponent<ZNetView>();
            creature.AddComponent<Character>().m_name = "$enemy_" + name.ToLowerInvariant();
            creature.AddComponent<MonsterAI>();
            Model(creature, "model", Vector3.up * 0.5f, new Vector3(0.6f, 1f, 1.2f), "Custom/Creature", null);
            prefabs.Add(creature);
            spawners.Add(new SpawnSystem.SpawnData { m_name = name, m_prefab = creature, m_biome = biome, m_maxSpawned = 2, m_minAltitude = 0f });
        }
        GameObject zoneCtrl = Prefab("_ZoneCtrl");
        zoneCtrl.AddComponent<SpawnSystem>().m_spawners = spawners;
        zoneSystem.m_zoneCtrlPrefab = zoneCtrl;

        foreach (var (name, biome, amount) in new[] { ("groundcover_snow", Heightmap.Biome.DeepNorth | Heightmap.Biome.Mountain, 8), ("grass", Heightmap.Biome.Meadows | Heightmap.Biome.Plains, 10) })
        {
            GameObject clutter = Prefab(name);
            clutter.AddComponent<InstanceRenderer>().Setup(Cube(), Material("Custom/Clutter", name + "_mat"));
            clutterSystem.m_clutter.Add(new ClutterSystem.Clutter { m_name = name, m_prefab = clutter, m_biome = biome, m_amount = amount, m_minAlt = 0f, m_maxAlt = 1000f });
        }
    }

    private static GameObject ShieldGeneratorPrefab(ObjectDB objectDB)
    {
        GameObject prefab = PiecePrefab("piece_shieldgenerator", "$piece_shieldgenerator", objectDB, ("FineWood", 10), ("Copper", 5));
        GameObject dome = Model(prefab, "shield_dome", Vector3.zero, Vector3.zero, "Custom/ShieldDome", null);
        GameObject addFuel = new GameObject("AddFuel");
        addFuel.transform.SetParent(prefab.transform, false);
        addFuel.transform.localPosition = new Vector3(0f, 1f, 0.8f);
        Switch fuelSwitch = addFuel.AddComponent<Switch>();
        fuelSwitch.m_name = "$piece_shieldgenerator";
        fuelSwitch.m_hoverText = "$piece_shieldgenerator_add";
        BoxCollider switchCollider = addFuel.AddComponent<BoxCollider>();
        switchCollider.isTrigger = true;
        GameObject loop = new GameObject("sfx_shieldgenerator_loop");
        loop.transform.SetParent(prefab.transform, false);
        loop.AddComponent<AudioSource>().loop = true;
        loop.AddComponent<ZSFX>();
        ShieldGenerator generator = prefab.AddComponent<ShieldGenerator>();
        generator.m_shieldDome = dome;
        generator.m_addFuelSwitch = fuelSwitch;
        WearNTear wear = prefab.GetComponent<WearNTear>();
        wear.m_destroyedEffect.m_effectPrefabs = new[]
        {
            new EffectList.EffectData { m_prefab = Prefab("vfx_shieldgenerator_destroyed") },
            new EffectList.EffectData { m_prefab = Prefab("sfx_shieldgenerator_destroyed") }
        };
        return prefab;
    }

    private static GameObject PiecePrefab(string name, string token, ObjectDB objectDB, params (string Item, int Amount)[] resources)
    {
        GameObject prefab = Prefab(name);
        prefab.AddComponent<ZNetView>().m_persistent = true;
        Piece piece = prefab.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_description = token + "_description";
        piece.m_resources = Array.ConvertAll(resources, r => new Piece.Requirement { m_resItem = objectDB.GetItemPrefab(r.Item).GetComponent<ItemDrop>(), m_amount = r.Amount });
        WearNTear wear = prefab.AddComponent<WearNTear>();
        Model(prefab, "model", Vector3.up, new Vector3(1.2f, 2f, 1.2f), "Custom/Piece", "piece");
        wear.m_snow = Model(prefab, "snow", Vector3.up * 2.05f, new Vector3(1.2f, 0.1f, 1.2f), "Custom/Piece", null);
        wear.m_snow.SetActive(false);
        return prefab;
    }

    private static GameObject Prefab(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_prefabRoot.transform, false);
        return go;
    }

    /// <summary>A box-shaped model child; with a layer it also gets a collider on that layer.</summary>
    private static GameObject Model(GameObject parent, string name, Vector3 position, Vector3 size, string shader, string layer)
    {
        GameObject model = new GameObject(name);
        model.transform.SetParent(parent.transform, false);
        model.transform.localPosition = position;
        model.transform.localScale = size;
        model.AddComponent<MeshFilter>().sharedMesh = Cube();
        model.AddComponent<MeshRenderer>().sharedMaterial = Material(shader, shader.Substring(7).ToLowerInvariant());
        if (layer != null)
        {
            model.layer = LayerMask.NameToLayer(layer);
            model.AddComponent<BoxCollider>();
        }
        return model;
    }

    private static Material Material(string shader, string name)
    {
        if (!s_materials.TryGetValue(name, out Material material))
        {
            s_materials[name] = material = new Material(Shader.Find(shader)) { name = name };
            if (material.HasProperty("_AddSnow")) material.SetInteger("_AddSnow", 1);
            if (material.HasProperty("_SnowLevel")) material.SetFloat("_SnowLevel", 0.5f);
            if (material.HasProperty("_SnowCover")) material.SetFloat("_SnowCover", 0.6f);
        }
        return material;
    }

    private static Mesh Cube()
    {
        if (s_cube != null) return s_cube;
        s_cube = new Mesh { name = "cube" };
        s_cube.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, -0.5f), new Vector3(-0.5f, 0.5f, -0.5f),
            new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(0.5f, -0.5f, 0.5f), new Vector3(0.5f, 0.5f, 0.5f), new Vector3(-0.5f, 0.5f, 0.5f)
        };
        s_cube.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
        s_cube.RecalculateNormals();
        s_cube.RecalculateBounds();
        return s_cube;
    }

    private static void BuildEnvironments(EnvMan envMan)
    {
        AudioClip Loop(string name) => new AudioClip { name = name };
        GameObject rainfall = Precipitation(envMan, "Rain");
        EnvSetup clear = new EnvSetup { m_name = "Clear", m_ambientLoop = Loop("Wind_Loop"), m_ambientVol = 0.2f };
        EnvSetup rain = new EnvSetup { m_name = "Rain", m_psystems = new[] { rainfall }, m_ambientLoop = Loop("Rain_Loop"), m_ambientVol = 0.5f };
        EnvSetup thunder = new EnvSetup { m_name = "ThunderStorm", m_psystems = new[] { rainfall }, m_ambientLoop = Loop("Thunder_Loop"), m_ambientVol = 0.8f };
        EnvSetup snow = new EnvSetup { m_name = "Snow", m_psystems = new[] { Precipitation(envMan, "Snow") }, m_ambientLoop = Loop("Blizzard_Loop"), m_ambientVol = 0.6f };
        EnvSetup ashlands = new EnvSetup { m_name = "Ashlands", m_envObject = AshlandsObject(envMan), m_ambientLoop = Loop("Lava_Loop"), m_ambientVol = 0.4f };
        envMan.m_environments.AddRange(new[] { clear, rain, thunder, snow, ashlands });
        void Biome(Heightmap.Biome biome, params (EnvSetup Env, float Weight)[] entries)
        {
            BiomeEnvSetup setup = new BiomeEnvSetup { m_name = biome.ToString(), m_biome = biome };
            foreach (var (env, weight) in entries) setup.m_environments.Add(new EnvEntry { m_environment = env.m_name, m_env = env, m_weight = weight });
            envMan.m_biomes.Add(setup);
        }
        Biome(Heightmap.Biome.Meadows, (clear, 3f), (rain, 1f));
        Biome(Heightmap.Biome.BlackForest, (clear, 2f), (rain, 1f), (thunder, 1f));
        Biome(Heightmap.Biome.Swamp, (rain, 1f));
        Biome(Heightmap.Biome.Mountain, (snow, 1f));
        Biome(Heightmap.Biome.Plains, (clear, 2f), (thunder, 1f));
        Biome(Heightmap.Biome.Mistlands, (clear, 1f), (rain, 1f));
        Biome(Heightmap.Biome.AshLands, (ashlands, 1f));
        Biome(Heightmap.Biome.DeepNorth, (snow, 1f));
        Biome(Heightmap.Biome.Ocean, (clear, 1f), (rain, 1f));
    }

    /// <summary>An object under EnvMan with a child of the given name: a looping particle system drawn with the shader.</summary>
    private static GameObject EnvParticles(EnvMan envMan, string name, string child, string shader)
    {
        GameObject root = new GameObject(name);
        root.transform.SetParent(envMan.transform, false);
        GameObject particles = new GameObject(child);
        particles.transform.SetParent(root.transform, false);
        ParticleSystem system = particles.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = system.main;
        main.loop = true;
        ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>() ?? particles.AddComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = Material(shader, child.ToLowerInvariant() + "_particles");
        return root;
    }

    /// <summary>A looping precipitation particle system under EnvMan, not emitting until its environment is current.</summary>
    private static GameObject Precipitation(EnvMan envMan, string name)
    {
        GameObject root = EnvParticles(envMan, name, name, "Custom/Particle");
        ParticleSystem.EmissionModule emission = root.GetComponentInChildren<ParticleSystem>(true).emission;
        emission.enabled = false;
        return root;
    }

    /// <summary>The Ashlands' environment object, inactive until its environment is current: its heat distortion particles.</summary>
    private static GameObject AshlandsObject(EnvMan envMan)
    {
        GameObject root = EnvParticles(envMan, "Ashlands_EnvObject", "HeatDistortion", "Custom/HeatDistortion");
        root.SetActive(false);
        return root;
    }

    /// <summary>A world-space particle system that emits only what its owner emits.</summary>
    private static ParticleSystem Particles(GameObject owner)
    {
        ParticleSystem system = owner.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = system.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        ParticleSystem.EmissionModule emission = system.emission;
        emission.enabled = false;
        return system;
    }

    private static RawImage MapImage(GameObject map, string name, float size)
    {
        GameObject image = new GameObject(name, typeof(RectTransform));
        image.transform.SetParent(map.transform, false);
        image.GetComponent<RectTransform>().sizeDelta = new Vector2(size, size);
        return image.AddComponent<RawImage>();
    }

    /// <summary>English words of the game's own tokens.</summary>
    private static void AddWords()
    {
        foreach (var (key, text) in new[] {
                     ("item_hammer", "Hammer"), ("item_coal", "Coal"), ("item_finewood", "Fine wood"), ("item_copper", "Copper"), ("item_silver", "Silver"),
                     ("item_ironnails", "Iron nails"), ("item_freezegland", "Freeze gland"), ("piece_shieldgenerator", "Shield generator"),
                     ("piece_shieldgenerator_add", "Add fuel"), ("piece_groundtorch_mist", "Mist torch"), ("piece_firepit", "Campfire"),
                     ("enemy_boar", "Boar"), ("enemy_wolf", "Wolf") })
            Localization.instance.AddWord("English", key, text);
    }
}
