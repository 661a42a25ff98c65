// Stand-in for Valheim's ZNetView, ZNet and ZNetScene: single player, so every view is valid and owned here; the
// scene is the registry of networked prefabs and makes objects from saved ZDOs (not the game's code).
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // Set by ZNetScene.CreateObject: the record the next view to wake takes instead of a new one.
    public static ZDO m_initZDO;
    // Set while a ghost or a throw-away copy is made: views that wake then get no record.
    public static bool m_forceDisableInit;

    private ZDO m_zdo;
    private bool m_inited;

    private void Awake() => Init();

    // Also run on first use, so a Container waking before its ZNetView still finds the record; never for a
    // prefab (not in the active scene), which must not get a record of its own.
    private void Init()
    {
        if (m_inited || !gameObject.IsLive) return;
        m_inited = true;
        if (m_forceDisableInit) return;
        if (m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject));
            m_zdo.SetRotation(transform.rotation);
        }
    }

    private void LateUpdate()
    {
        // Keeps the record's pose with the object, as the game's sync does.
        if (m_zdo == null) return;
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
    }

    public ZDO GetZDO() { Init(); return m_zdo; }
    public bool IsValid() { Init(); return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() => IsValid();
    public void ClaimOwnership() { }   // single player: every record is owned here
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    // Stubs-only: this view never takes a record (a placement ghost, even if it wakes later).
    internal void SkipInit() { m_inited = true; m_zdo = null; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) if (p) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (GameObject p in m_nonNetViewPrefabs) if (p) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name)
    {
        if (name == null) return null;
        GameObject found = GetPrefab(name.GetStableHashCode());
        if (found && found.name == name) return found;
        // Prefabs added to the lists after Awake are found too, and then indexed.
        found = m_prefabs.Find(p => p && p.name == name) ?? m_nonNetViewPrefabs.Find(p => p && p.name == name);
        if (found) m_namedPrefabs[name.GetStableHashCode()] = found;
        return found ? found : null;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) && p ? p : null;

    // Removes the object and its record, as the game does for a piece taken down.
    public void Destroy(GameObject go)
    {
        if (!go) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null) ZDOMan.instance.DestroyZDO(view.GetZDO());
        Object.Destroy(go);
    }

    // The game makes an object for each record it loads; the boot calls this after a relog.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.m_prefabName);
        if (!prefab) { System.Console.WriteLine("ZNetScene: no prefab " + zdo.m_prefabName + " for " + zdo.m_uid); return null; }
        ZNetView.m_initZDO = zdo;
        GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return go;
    }
}
