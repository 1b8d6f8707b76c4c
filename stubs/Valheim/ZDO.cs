// Plain stand-in for Valheim's ZDO data objects: ZDO, ZDOID, ZDOMan, ZDOVars, ZPackage, SimulationDistance and GetStableHashCode.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>Deterministic two-accumulator string hash.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1) break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 397;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_scale = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    private bool m_valid = true;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    private readonly Dictionary<int, Vector3> m_vectors = new Dictionary<int, Vector3>();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position)
    {
        Vector2s before = ZoneSystem.GetZone(m_position);
        m_position = position;
        if (ZDOMan.instance != null && before != ZoneSystem.GetZone(position)) ZDOMan.instance.MoveSector(this, before);
    }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vectors.TryGetValue(hash, out Vector3 v) ? v : defaultValue;

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, byte[] value) => m_byteArrays[hash] = value;
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => m_vectors[hash] = value;

    /// <summary>Writes prefab, position, rotation and every value.</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(m_ints.Count);
        foreach (var pair in m_ints) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_longs.Count);
        foreach (var pair in m_longs) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_floats.Count);
        foreach (var pair in m_floats) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_strings.Count);
        foreach (var pair in m_strings) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_byteArrays.Count);
        foreach (var pair in m_byteArrays) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_vectors.Count);
        foreach (var pair in m_vectors) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }

    /// <summary>Reads what Serialize wrote, replacing prefab, position, rotation and values.</summary>
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        SetPosition(pkg.ReadVector3());
        m_rotation = pkg.ReadQuaternion();
        m_ints.Clear(); m_longs.Clear(); m_floats.Clear(); m_strings.Clear(); m_byteArrays.Clear(); m_vectors.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--) m_longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int n = pkg.ReadInt(); n > 0; n--) m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int n = pkg.ReadInt(); n > 0; n--) m_strings[pkg.ReadInt()] = pkg.ReadString();
        for (int n = pkg.ReadInt(); n > 0; n--) m_byteArrays[pkg.ReadInt()] = pkg.ReadByteArray();
        for (int n = pkg.ReadInt(); n > 0; n--) m_vectors[pkg.ReadInt()] = pkg.ReadVector3();
    }
}

public struct SimulationDistance
{
    public int NearSimulationDistance;
    public int FarSimulationDistance;
    public bool Exact;

    public SimulationDistance(int near, int far, bool exact = false)
    {
        NearSimulationDistance = near;
        FarSimulationDistance = far;
        Exact = exact;
    }

    public static SimulationDistance OriginalDistance => new SimulationDistance(2, 4);
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    private uint m_nextUid = 1;

    public ZDOMan() { instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(ZNet.GetUID(), m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(ZNet.GetUID());
        m_objectsByID[zdo.m_uid] = zdo;
        Sector(zdo.GetSector()).Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        Sector(zdo.GetSector()).Remove(zdo);
        zdo.Invalidate();
    }

    internal void MoveSector(ZDO zdo, Vector2s before)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        Sector(before).Remove(zdo);
        Sector(zdo.GetSector()).Add(zdo);
    }

    private List<ZDO> Sector(Vector2s sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) m_objectsBySector[sector] = list = new List<ZDO>();
        return list;
    }

    /// <summary>Objects of the sectors within the near distance go to sectorObjects, those up to the far distance to distantSectorObjects.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = distance.NearSimulationDistance;
        int far = Math.Max(near, distance.FarSimulationDistance);
        for (int dy = -far; dy <= far; dy++)
        {
            for (int dx = -far; dx <= far; dx++)
            {
                bool isNear = Math.Abs(dx) <= near && Math.Abs(dy) <= near;
                List<ZDO> target = isNear ? sectorObjects : distantSectorObjects;
                if (target == null) continue;
                if (m_objectsBySector.TryGetValue(new Vector2s(sector.x + dx, sector.y + dy), out List<ZDO> list)) target.AddRange(list);
            }
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] data)
    {
        m_writer.Write(data?.Length ?? 0);
        if (data != null) m_writer.Write(data);
    }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}
