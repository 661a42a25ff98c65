// Stand-in for Valheim's ZDOID, ZDO and ZDOMan: each networked object's key/value record, kept in one registry so
// the world's data outlives its GameObjects (single player, no network; not the game's code).
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID z && this == z;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    // The prefab this object is made from, by name (stubs-only; the game keeps only its hash).
    public string m_prefabName = "";

    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    // Values by key; bools are kept as ints, as the game does.
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>(StringComparer.Ordinal);

    public bool IsValid() => ZDOMan.m_objectsByID.TryGetValue(m_uid, out ZDO z) && z == this;
    public int GetPrefab() => m_prefabName.GetStableHashCode();

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public bool IsOwner() => true;

    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value ? 1 : 0;
    public void Set(string name, string value) => m_values[name] = value ?? "";

    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out object v) && v is int i ? i : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_values.TryGetValue(name, out object v) && v is float f ? f : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out object v) && v is int i ? i != 0 : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out object v) && v is string s ? s : defaultValue;

}

public class ZDOMan
{
    public static readonly ZDOMan instance = new ZDOMan();
    // Every live record by id. The boot keeps this across a relog and rebuilds the objects from it through ZNetScene.CreateObject.
    public static readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    // This peer's id, the user half of every new ZDOID; fixed so ids are the same on every run.
    public static long m_sessionID = 1000001L;
    private static uint m_nextUid = 1;

    public ZDO CreateNewZDO(Vector3 position, string prefabName)
    {
        var id = new ZDOID(m_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(m_sessionID, m_nextUid++);
        var zdo = new ZDO { m_uid = id, m_prefabName = prefabName ?? "" };
        zdo.SetPosition(position);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null) m_objectsByID.Remove(zdo.m_uid);
    }

    public static void Clear() { m_objectsByID.Clear(); m_nextUid = 1; }
}
