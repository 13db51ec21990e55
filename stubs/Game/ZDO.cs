// Stand-in for the game's networked object data: ZDOID, ZDO, ZDOMan, ZDOExtraData and ZDOVars.
// One local session; every object's typed data lives in ZDOExtraData by its id.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(UserID, ID);

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);

    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public class ZDO
{
    public enum ObjectType
    {
        Default
    }

    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    public ZDO(ZDOID uid, Vector3 position, long owner)
    {
        m_uid = uid;
        m_position = position;
        m_owner = owner;
    }

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long owner) => m_owner = owner;

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab) => m_prefab = prefab;

    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    public Vector3 GetPosition() => m_position;

    public Quaternion GetRotation() => m_rotation;

    public void Set(int hash, float value) => ZDOExtraData.Set(m_uid, hash, value);

    public void Set(int hash, Vector3 value) => ZDOExtraData.Set(m_uid, hash, value);

    public void Set(int hash, Quaternion value) => ZDOExtraData.Set(m_uid, hash, value);

    public void Set(int hash, int value, bool okForNotOwner = false) => ZDOExtraData.Set(m_uid, hash, value);

    public void Set(int hash, long value) => ZDOExtraData.Set(m_uid, hash, value);

    public void Set(int hash, string value) => ZDOExtraData.Set(m_uid, hash, value);

    public void Set(int hash, byte[] value) => ZDOExtraData.Set(m_uid, hash, value);

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => ZDOExtraData.Get(m_uid, hash, defaultValue);

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);

    public string GetString(string name, string defaultValue = "") => ZDOExtraData.Get(m_uid, name.GetStableHashCode(), defaultValue);
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan()
    {
        instance = this;
        // In this stub the session id is always 1. The game's ZDOMan generates its own id for each
        // session.
        s_sessionID = 1L;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position, s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    internal List<ZDO> All() => new List<ZDO>(m_objectsByID.Values);

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo.IsOwner())
        {
            HandleDestroyedZDO(zdo.m_uid);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        m_objectsByID.Remove(uid);
        ZDOExtraData.Release(uid);
    }
}

public static class ZDOExtraData
{
    private static class Store<T>
    {
        public static readonly Dictionary<ZDOID, Dictionary<int, T>> Values = new Dictionary<ZDOID, Dictionary<int, T>>();
    }

    internal static void Set<T>(ZDOID id, int hash, T value)
    {
        if (!Store<T>.Values.TryGetValue(id, out Dictionary<int, T> values))
        {
            Store<T>.Values[id] = values = new Dictionary<int, T>();
        }
        values[hash] = value;
    }

    internal static T Get<T>(ZDOID id, int hash, T defaultValue)
    {
        return Store<T>.Values.TryGetValue(id, out Dictionary<int, T> values) && values.TryGetValue(hash, out T value) ? value : defaultValue;
    }

    internal static List<KeyValuePair<int, T>> Pairs<T>(ZDOID id)
    {
        return Store<T>.Values.TryGetValue(id, out Dictionary<int, T> values) ? new List<KeyValuePair<int, T>>(values) : new List<KeyValuePair<int, T>>();
    }

    internal static void Release(ZDOID id)
    {
        Store<float>.Values.Remove(id);
        Store<Vector3>.Values.Remove(id);
        Store<Quaternion>.Values.Remove(id);
        Store<int>.Values.Remove(id);
        Store<long>.Values.Remove(id);
        Store<string>.Values.Remove(id);
        Store<byte[]>.Values.Remove(id);
    }

    // Everything saved for the object; this world has no connections between objects.
    public static void GetData(ZDOID zid, out List<KeyValuePair<int, float>> floats, out List<KeyValuePair<int, Vector3>> vecs,
        out List<KeyValuePair<int, Quaternion>> quats, out List<KeyValuePair<int, int>> ints, out List<KeyValuePair<int, long>> longs,
        out List<KeyValuePair<int, string>> strings, out List<KeyValuePair<int, byte[]>> byteArrays, out ZDOID connection)
    {
        floats = Pairs<float>(zid);
        vecs = Pairs<Vector3>(zid);
        quats = Pairs<Quaternion>(zid);
        ints = Pairs<int>(zid);
        longs = Pairs<long>(zid);
        strings = Pairs<string>(zid);
        byteArrays = Pairs<byte[]>(zid);
        connection = ZDOID.None;
    }
}

public static class ZDOVars
{
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
}
