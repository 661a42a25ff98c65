// Stand-in for Valheim's Container: a chest's inventory, sized on wake and kept in its ZDO ("items", the inventory's
// ZPackage as base64), saved on every change, with its hover text and open/closed looks (not the game's code).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Chest";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public GameObject m_open;
    public GameObject m_closed;

    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_loading;
    private bool m_inUse;
    private string m_lastData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        // A ghost or a prefab copy without a record gets no inventory, as in the game.
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview.GetZDO().GetString("items") != "") Load();
        else m_lastData = "";
        UpdateUseVisual();
    }

    private void Update()
    {
        // Picks up a record changed underneath (a restored world, another writer).
        if (m_inventory != null && m_nview && m_nview.IsValid() && m_nview.GetZDO().GetString("items") != m_lastData) Load();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        string data = m_nview.GetZDO().GetString("items");
        if (data == m_lastData) return;
        m_lastData = data;
        m_loading = true;
        try { if (data != "") m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_lastData = pkg.GetBase64();
        m_nview.GetZDO().Set("items", m_lastData);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnContainerChanged()
    {
        if (m_loading || !m_nview || !m_nview.IsOwner()) return;
        Save();
    }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_inventory != null && m_inventory.NrOfItems() == 0 ? m_name + " ( $piece_container_empty )" : m_name;
        text += "\n[<color=yellow><b>E</b></color>] $piece_container_open";
        return Localization.instance.Localize(text);
    }

    // Opens the container screen on it.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_inventory == null || !(character is Player player) || player != Player.m_localPlayer) return false;
        if (!InventoryGui.instance) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        UpdateUseVisual();
    }

    private void UpdateUseVisual()
    {
        if (m_open) m_open.SetActive(m_inUse);
        if (m_closed) m_closed.SetActive(!m_inUse);
    }
}
