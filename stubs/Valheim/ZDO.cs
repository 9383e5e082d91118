// Stand-in for the game's networked object data: ZDOID, ZDO (keyed values, prefab, place, owner),
// ZDOMan (the objects of this session) and ZDOVars (the value keys used).
using System;
using System.Collections.Generic;
using UnityEngine;

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID other && Equals(other); }
    public override int GetHashCode() { return HashCode.Combine(UserID, ID); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private readonly int m_prefab;
    private readonly Vector3 m_position;
    private long m_owner;
    internal ZNetView m_view;

    internal ZDO(ZDOID uid, int prefab, Vector3 position, long owner)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
        m_owner = owner;
    }

    public int GetPrefab() { return m_prefab; }

    // A ZDO with a live view follows its object; one without keeps the place it was made at.
    public Vector3 GetPosition() { return m_view ? m_view.transform.position : m_position; }
    /// <summary>
    /// With no live view, this stub gives identity rotation, while the game's ZDO stores its own
    /// rotation.
    /// </summary>
    public Quaternion GetRotation() { return m_view ? m_view.transform.rotation : Quaternion.identity; }

    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() { return m_owner == ZNet.GetUID(); }

    private T Get<T>(int hash, T defaultValue)
    {
        return m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
    }

    public int GetInt(int hash, int defaultValue = 0) { return Get(hash, defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return Get(hash, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return Get(hash, defaultValue); }

    public void Set(int hash, int value) { m_values[hash] = value; }
    public void Set(int hash, float value) { m_values[hash] = value; }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++m_nextID), prefabHash, position, ZNet.GetUID());
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        // This stub drops the ZDO at once; the game's ZDOMan acts only for the owner and passes
        // the destroy on to other peers.
        m_objects.Remove(zdo.m_uid);
    }
}

public static class ZDOVars
{
    public static readonly int s_rightItem = "rightItem".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}
