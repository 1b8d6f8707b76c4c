// Plain stand-in for Valheim's pieces and items: Piece, PieceTable, WearNTear, EffectList, ShieldGenerator, Switch, Fireplace, ZSFX, ObjectDB, MaterialMan and the resource components.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_notOnWood;
    public bool m_groundOnly;
    public bool m_groundPiece;

    public void SetCreator(long uid)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_creator, uid);
    }
}

/// <summary>The pieces a build tool (the Hammer) offers.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}

/// <summary>A building piece's wear and its snow layer, which builds up where snow falls.</summary>
public class WearNTear : MonoBehaviour
{
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public static bool m_randomInitialDamage;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;
    public float m_snowBuildup;
    public GameObject[] m_fragmentRoots;
    public bool m_autoCreateFragments;
    public EffectList m_destroyedEffect = new EffectList();
    private Heightmap.Biome m_biome;
    private float m_nextSnowCheck;

    private void Awake() => s_allInstances.Add(this);

    private void OnDestroy() => s_allInstances.Remove(this);

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    private Heightmap.Biome GetBiome()
    {
        if (m_biome == Heightmap.Biome.None && WorldGenerator.instance != null) m_biome = WorldGenerator.instance.GetBiome(transform.position);
        return m_biome;
    }

    /// <summary>A piece with a snow layer can have snow; checked against its biome, only in the Deep North.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanHaveSnow(bool checkBiome, bool ignoreRoof = false)
    {
        // ignoreRoof has no effect in this stub, so roof cover is never checked and a covered
        // piece gains snow the same as an open one.
        if (m_snow == null) return false;
        return !checkBiome || GetBiome() == Heightmap.Biome.DeepNorth;
    }

    public void ChangeSnow(float delta)
    {
        m_snowBuildup = Mathf.Clamp01(m_snowBuildup + delta);
        UpdateSnowVisual();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSnowVisual()
    {
        if (m_snow != null) m_snow.SetActive(m_snowBuildup > 0f);
    }

    private void Update()
    {
        if (Time.time < m_nextSnowCheck) return;
        m_nextSnowCheck = Time.time + 1f;
        if (CanHaveSnow(true)) ChangeSnow(0.05f);
    }
}

/// <summary>
/// The shield generator: its radius moves toward m_maxShieldRadius while it has fuel, else toward 0, at
/// m_startStopSpeed per second; the dome child's scale follows the radius.
/// </summary>
public class ShieldGenerator : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_shieldgenerator";
    public GameObject m_shieldDome;
    public Switch m_addFuelSwitch;
    public float m_minShieldRadius = 10f;
    public float m_maxShieldRadius = 30f;
    public float m_startStopSpeed = 5f;
    public float m_maxFuel = 10f;
    public float m_defaultFuel;
    public float m_fuelPerDamage = 0.01f;
    public bool m_offWhenNoFuel = true;
    private ZNetView m_nview;
    private float m_radius;
    private float m_radiusTarget;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update() => UpdateShield();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, m_defaultFuel) : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateShield()
    {
        m_radiusTarget = GetFuel() > 0f || !m_offWhenNoFuel ? m_maxShieldRadius : 0f;
        m_radius = Mathf.MoveTowards(m_radius, m_radiusTarget, m_startStopSpeed * Time.deltaTime);
        if (m_shieldDome != null) m_shieldDome.transform.localScale = Vector3.one * m_radius;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name) + "\n" + GetFuel().ToString("0.#") + "/" + m_maxFuel;

    public string GetHoverName() => Localization.instance.Localize(m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Switch : MonoBehaviour, Interactable, Hoverable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_name = "";
    public string m_hoverText = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);

    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);

    public string GetHoverName() => Localization.instance.Localize(m_name);
}

/// <summary>A fire; on Deep North ground it melts the snow around it with its snow melter terrain operation.</summary>
public class Fireplace : MonoBehaviour
{
    public GameObject m_snowMelter;
    public float m_snowMelterInterval = 5f;
    private ZNetView m_nview;
    private float m_nextSnowMelt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (m_snowMelter == null || Time.time < m_nextSnowMelt) return;
        m_nextSnowMelt = Time.time + m_snowMelterInterval;
        Vector3 position = transform.position;
        if (WorldGenerator.IsDeepnorth(position.x, position.z) && m_nview != null && m_nview.IsOwner()) UpdateSnowMelt();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSnowMelt()
    {
        TerrainOp operation = m_snowMelter != null ? m_snowMelter.GetComponent<TerrainOp>() : null;
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (operation != null && comp != null) comp.DoOperation(transform.position, Vector3.zero, operation.m_settings);
    }
}

/// <summary>A sound effect's clips and volume range (nothing is played here).</summary>
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Both lookups scan m_items on every call and return the first match or null, unlike the
    /// game's ObjectDB, which looks items up in a hash table it builds from m_items.
    /// </summary>
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);

    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item != null && item.name.GetStableHashCode() == hash);
}

public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;

    private void Awake() => instance = this;

    /// <summary>
    /// updateNow is ignored in this stub: every call writes the float into each child renderer's
    /// property block at once, and nothing is queued for a later frame.
    /// </summary>
    public void SetValue(GameObject go, int nameID, float value, bool updateNow = false)
    {
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>())
        {
            renderer.GetPropertyBlock(block);
            block.SetFloat(nameID, value);
            renderer.SetPropertyBlock(block);
        }
    }
}

/// <summary>
/// TreeBase, MineRock, MineRock5 and Destructible are empty in this stub, unlike the game's
/// classes, which carry health and handle damage.
/// </summary>
public class TreeBase : MonoBehaviour
{
}

public class MineRock : MonoBehaviour
{
}

public class MineRock5 : MonoBehaviour
{
}

public class Destructible : MonoBehaviour
{
}

public class Plant : MonoBehaviour
{
    public bool m_needCultivatedGround;
    public GameObject[] m_grownPrefabs = new GameObject[0];

    /// <summary>Replaces the sapling with one of its grown prefabs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Grow()
    {
        if (m_grownPrefabs.Length == 0) return null;
        GameObject grown = Instantiate(m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)], transform.position, transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        return grown;
    }
}
