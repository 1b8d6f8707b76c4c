// Plain stand-in for Valheim's networking layer: ZNet (always the server), ZNetView and ZNetScene.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Simulates a single-peer network: ZNet keeps this session's peer id and a clock that starts at
/// half a day, and constructs a ZDOMan in Awake. ZNetScene.CreateObject hands a ZDO to the next
/// ZNetView through the static init field; the view adopts it or creates its own ZDO, then joins
/// ZNetScene's ZDO-to-view map, which Update fills for loaded zones and Destroy empties.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_uid;
    private static long s_sessions;
    public const double DayLength = 1800.0;
    private double m_netTime = DayLength / 2.0;

    private void Awake()
    {
        instance = this;
        s_uid = 100000L + ++s_sessions;
        new ZDOMan();
    }

    private void Update() => m_netTime += Time.deltaTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
        ZDOMan.instance = null;
    }

    public static long GetUID() => s_uid;
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);
}

public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;
    public static bool m_forceDisableInit;

    public bool m_persistent;
    public bool m_syncInitialScale;
    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long>> m_functions = new Dictionary<string, Action<long>>();

    /// <summary>Takes the init ZDO when one is set, else creates a ZDO for this object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            Vector3 scale = m_zdo.GetVec3(ZDOVars.s_scale, Vector3.zero);
            if (scale != Vector3.zero) transform.localScale = scale;
            float scalar = m_zdo.GetFloat(ZDOVars.s_scaleScalarHash, 0f);
            if (scalar > 0f) transform.localScale = Vector3.one * scalar;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scale, transform.localScale);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZNet.GetUID());
    }

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (IsValid()) m_zdo.Set(ZDOVars.s_scale, scale);
    }

    public void Register(string name, Action<long> function) => m_functions[name] = function;

    /// <summary>Runs the locally registered handler (the only peer is this one).</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        // The parameters are dropped and the handler only gets this peer's id, unlike Valheim,
        // where the call is routed to the object's owner together with its arguments.
        if (m_functions.TryGetValue(method, out Action<long> function)) function(ZNet.GetUID());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    /// <summary>Raised at the end of Awake, once the game's prefabs are registered.</summary>
    public static event Action OnPrefabsReady;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_scratch = new List<ZDO>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        OnPrefabsReady?.Invoke();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Creates the instances of ZDOs in loaded zones that have none.</summary>
    private void Update()
    {
        if (ZDOMan.instance == null || ZoneSystem.instance == null) return;
        foreach (Vector2s zone in ZoneSystem.instance.LoadedZones)
        {
            m_scratch.Clear();
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0), m_scratch);
            foreach (ZDO zdo in m_scratch)
                if (!m_instances.ContainsKey(zdo) && GetPrefab(zdo.GetPrefab()) != null) CreateObject(zdo);
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && current == view) m_instances.Remove(zdo);
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    /// <summary>Instantiates the prefab of a ZDO, whose ZNetView takes the ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_useInitZDO = false;
        if (ZNetView.m_initZDO != null)
        {
            ZNetView.m_initZDO = null;
            UnityEngine.Object.Destroy(go);
            return null;
        }
        return go;
    }

    /// <summary>Destroys an object and its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    internal void DestroyAllInstances()
    {
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
            if (view != null) UnityEngine.Object.Destroy(view.gameObject);
        m_instances.Clear();
    }
}
