// Stand-in for Valheim's ZDOID, ZDO and ZDOMan: each networked object's key/value record, kept in one registry so
// the world's data outlives its GameObjects (single player, no network; not the game's code).
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool IsNone() => UserID == 0L && ID == 0U;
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
    public bool m_persistent = true;

    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    // Values by key; bools are kept as ints, as the game does.
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>(StringComparer.Ordinal);

    public bool IsValid() => ZDOMan.m_objectsByID.TryGetValue(m_uid, out ZDO z) && z == this;
    public int GetPrefab() => m_prefabName.GetStableHashCode();
    public void SetPrefab(string name) => m_prefabName = name ?? "";

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => true;
    public bool HasOwner() => m_owner != 0L;

    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value ? 1 : 0;
    public void Set(string name, string value) => m_values[name] = value ?? "";
    public void Set(string name, Vector3 value) => m_values[name] = value;
    public void Set(string name, Quaternion value) => m_values[name] = value;
    public void Set(string name, byte[] value) => m_values[name] = value;
    public void Set(string name, ZDOID value) => m_values[name] = value;

    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out object v) && v is int i ? i : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_values.TryGetValue(name, out object v) && v is float f ? f : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => m_values.TryGetValue(name, out object v) && v is long l ? l : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out object v) && v is int i ? i != 0 : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out object v) && v is string s ? s : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => m_values.TryGetValue(name, out object v) && v is Vector3 p ? p : defaultValue;
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => m_values.TryGetValue(name, out object v) && v is Quaternion q ? q : defaultValue;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => m_values.TryGetValue(name, out object v) && v is byte[] b ? b : defaultValue;
    public ZDOID GetZDOID(string name) => m_values.TryGetValue(name, out object v) && v is ZDOID z ? z : ZDOID.None;

    public IEnumerable<string> Keys => m_values.Keys;   // stubs-only, for dumps

    // Stubs-only: the whole record, typed value by value, so the boot can keep the world on disk.
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_prefabName); pkg.Write(m_persistent);
        pkg.Write(m_position); pkg.Write(m_rotation); pkg.Write(m_owner);
        pkg.Write(m_values.Count);
        foreach (var kv in m_values)
        {
            pkg.Write(kv.Key);
            switch (kv.Value)
            {
                case int i: pkg.Write((byte)0); pkg.Write(i); break;
                case float f: pkg.Write((byte)1); pkg.Write(f); break;
                case long l: pkg.Write((byte)2); pkg.Write(l); break;
                case string s: pkg.Write((byte)3); pkg.Write(s); break;
                case Vector3 p: pkg.Write((byte)4); pkg.Write(p); break;
                case Quaternion q: pkg.Write((byte)5); pkg.Write(q); break;
                case byte[] b: pkg.Write((byte)6); pkg.Write(b); break;
                case ZDOID z: pkg.Write((byte)7); pkg.Write(z); break;
            }
        }
    }

    public static ZDO Deserialize(ZPackage pkg)
    {
        var zdo = new ZDO { m_uid = pkg.ReadZDOID(), m_prefabName = pkg.ReadString(), m_persistent = pkg.ReadBool() };
        zdo.m_position = pkg.ReadVector3(); zdo.m_rotation = pkg.ReadQuaternion(); zdo.m_owner = pkg.ReadLong();
        int n = pkg.ReadInt();
        for (int k = 0; k < n; k++)
        {
            string key = pkg.ReadString();
            switch (pkg.ReadByte())
            {
                case 0: zdo.m_values[key] = pkg.ReadInt(); break;
                case 1: zdo.m_values[key] = pkg.ReadSingle(); break;
                case 2: zdo.m_values[key] = pkg.ReadLong(); break;
                case 3: zdo.m_values[key] = pkg.ReadString(); break;
                case 4: zdo.m_values[key] = pkg.ReadVector3(); break;
                case 5: zdo.m_values[key] = pkg.ReadQuaternion(); break;
                case 6: zdo.m_values[key] = pkg.ReadByteArray(); break;
                case 7: zdo.m_values[key] = pkg.ReadZDOID(); break;
            }
        }
        return zdo;
    }
}

public class ZDOMan
{
    public static readonly ZDOMan instance = new ZDOMan();
    // Every live record by id. The boot keeps this across a relog (or saves it with SaveAll) and rebuilds the
    // objects from it through ZNetScene.CreateObject.
    public static readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    // This peer's id, the user half of every new ZDOID; fixed so ids are the same on every run.
    public static long m_sessionID = 1000001L;
    private static uint m_nextUid = 1;

    public long GetMyID() => m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, string prefabName)
    {
        var id = new ZDOID(m_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(m_sessionID, m_nextUid++);
        var zdo = new ZDO { m_uid = id, m_prefabName = prefabName ?? "" };
        zdo.SetPosition(position);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null) m_objectsByID.Remove(zdo.m_uid);
    }

    // Stubs-only: all persistent records, and back (replacing what is there).
    public static void SaveAll(ZPackage pkg)
    {
        var keep = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values) if (zdo.m_persistent) keep.Add(zdo);
        pkg.Write(keep.Count);
        foreach (ZDO zdo in keep) zdo.Serialize(pkg);
    }

    public static void LoadAll(ZPackage pkg)
    {
        m_objectsByID.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { ZDO zdo = ZDO.Deserialize(pkg); m_objectsByID[zdo.m_uid] = zdo; }
    }

    public static void Clear() { m_objectsByID.Clear(); m_nextUid = 1; }
}
