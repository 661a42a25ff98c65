// Stand-in for Valheim's InventoryGui (the inventory and container screen), InventoryGrid (one cell element per grid
// position, icons set from the items, drag-and-drop between grids) and InventoryElement (one cell). The screen
// builds its own UI objects; nothing is drawn (not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using ItemData = ItemDrop.ItemData;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;

    private InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    private ItemData m_dragItem;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        if (!m_playerGrid) m_playerGrid = MakeGrid(m_player = Panel("Player", new Vector2(0f, -200f)), "PlayerGrid", false);
        if (!m_containerGrid) m_containerGrid = MakeGrid(m_container = Panel("Container", new Vector2(0f, 200f)), "ContainerGrid", true);
        m_container.gameObject.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;

    // Opens the screen, with this container beside the player's inventory (null: the inventory alone).
    public void Show(Container container, int activeGroup = 1)
    {
        if (m_currentContainer && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container) container.SetInUse(true);
        m_visible = true;
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_dragItem = null;
        m_container.gameObject.SetActive(false);
    }

    private void Update()
    {
        if (!Player.m_localPlayer) return;
        // Hidden, only the container update runs, with no container open.
        if (m_visible) UpdateInventory(Player.m_localPlayer);
        UpdateContainer(Player.m_localPlayer);
    }

    private void UpdateInventory(Player player) => m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
        if (!m_currentContainer || m_currentContainer.GetInventory() == null)
        {
            m_container.gameObject.SetActive(false);
            return;
        }
        m_currentContainer.SetInUse(true);
        m_container.gameObject.SetActive(true);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    // ---- stubs-only: what a player does on this screen ----

    public Container CurrentContainer => m_currentContainer;
    public InventoryGrid ContainerGrid => m_containerGrid;

    // Lays the screen out now rather than on the next frame.
    public void Refresh() => Update();

    // Shift-click: the stack goes to the other side (player inventory <-> open container).
    public void ShiftClick(ItemData item)
    {
        Player player = Player.m_localPlayer;
        Inventory mine = player ? player.GetInventory() : null;
        Inventory theirs = m_currentContainer ? m_currentContainer.GetInventory() : null;
        if (item == null || mine == null || theirs == null) return;
        if (mine.ContainsItem(item)) theirs.MoveItemToThis(mine, item);
        else if (theirs.ContainsItem(item)) mine.MoveItemToThis(theirs, item);
    }

    // Drag: `amount` of the stack dropped on a cell of the container grid (or of the player's grid).
    public bool Drag(ItemData item, int amount, bool toContainer, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        Inventory mine = player ? player.GetInventory() : null;
        Inventory theirs = m_currentContainer ? m_currentContainer.GetInventory() : null;
        Inventory from = mine != null && mine.ContainsItem(item) ? mine : theirs != null && theirs.ContainsItem(item) ? theirs : null;
        InventoryGrid grid = toContainer ? m_containerGrid : m_playerGrid;
        if (from == null || (toContainer ? theirs : mine) == null) return false;
        // The game lays the target grid out before a drop can land on it.
        if (grid.GetInventory() != (toContainer ? theirs : mine)) grid.UpdateInventory(toContainer ? theirs : mine, toContainer ? null : player, null);
        return grid.DropItem(from, item, amount, pos);
    }

    private RectTransform Panel(string name, Vector2 at)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(transform, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = at;
        rt.sizeDelta = new Vector2(600f, 330f);
        return rt;
    }

    // A grid the size of 8 x 4 cells; the container's scrolls its cell root (the ScrollRect's content).
    private static InventoryGrid MakeGrid(RectTransform parent, string name, bool scroll)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(8 * 70f, 4 * 70f);
        var rootGo = new GameObject("Root", typeof(RectTransform));
        var root = (RectTransform)rootGo.transform;
        root.SetParent(rt, false);
        root.anchorMin = root.anchorMax = root.pivot = new Vector2(0f, 1f);
        root.anchoredPosition = Vector2.zero;
        InventoryGrid grid = go.AddComponent<InventoryGrid>();
        grid.m_gridRoot = root;
        if (scroll)
        {
            var view = go.AddComponent<ScrollRect>();
            view.content = root;
            view.viewport = rt;
            var bar = new GameObject("Scrollbar", typeof(RectTransform));
            bar.transform.SetParent(rt, false);
            grid.m_scrollbar = bar.AddComponent<Scrollbar>();
        }
        return grid;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public Scrollbar m_scrollbar;
    // The pitch between cells, in UI units.
    public float m_elementSpace = 70f;

    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();
    // The laid-out size; a change (or -1) rebuilds the cells.
    private int m_width = -1;
    private int m_height = -1;

    public Inventory GetInventory() => m_inventory;
    public List<InventoryElement> GetElements() => m_elements;   // stubs-only

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemData dragItem)
    {
        m_inventory = inventory;
        if (inventory == null) return;
        UpdateGui(player, dragItem);
    }

    private void UpdateGui(Player player, ItemData dragItem)
    {
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (w != m_width || h != m_height || m_elements.Count != w * h) Rebuild(w, h);
        foreach (InventoryElement e in m_elements) if (e) e.m_used = false;
        foreach (ItemData item in m_inventory.GetAllItems())
        {
            InventoryElement e = GetElement(item.m_gridPos.x, item.m_gridPos.y, w);
            if (!e) continue;
            e.m_used = true;
            e.m_item = item;
            e.m_icon.enabled = true;
            e.m_icon.sprite = item.GetIcon();
            e.m_icon.color = item == dragItem ? Color.grey : Color.white;
        }
        foreach (InventoryElement e in m_elements)
        {
            if (!e || e.m_used) continue;
            e.m_item = null;
            e.m_icon.enabled = false;
        }
    }

    private void Rebuild(int w, int h)
    {
        foreach (InventoryElement e in m_elements) if (e) Object.Destroy(e.gameObject);
        m_elements.Clear();
        m_gridRoot.sizeDelta = new Vector2(w * m_elementSpace, h * m_elementSpace);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                m_elements.Add(MakeElement(x, y));
        m_width = w;
        m_height = h;
    }

    private InventoryElement MakeElement(int x, int y)
    {
        GameObject go = m_elementPrefab ? Object.Instantiate(m_elementPrefab, m_gridRoot) : new GameObject("element", typeof(RectTransform));
        go.name = "element (" + x + ", " + y + ")";
        var rt = (RectTransform)go.transform;
        if (!m_elementPrefab) rt.SetParent(m_gridRoot, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
        rt.sizeDelta = new Vector2(m_elementSpace - 6f, m_elementSpace - 6f);
        rt.anchoredPosition = new Vector2(x * m_elementSpace + 3f, -y * m_elementSpace - 3f);
        InventoryElement e = go.GetComponent<InventoryElement>();
        if (!e) e = go.AddComponent<InventoryElement>();
        if (!e.m_icon)
        {
            var icon = new GameObject("icon", typeof(RectTransform));
            var irt = (RectTransform)icon.transform;
            irt.SetParent(rt, false);
            irt.anchorMin = Vector2.zero; irt.anchorMax = Vector2.one; irt.pivot = new Vector2(0.5f, 0.5f);
            irt.sizeDelta = new Vector2(-8f, -8f);
            e.m_icon = icon.AddComponent<Image>();
        }
        e.m_go = go;
        e.Position = new Vector2i(x, y);
        e.m_icon.enabled = false;
        return e;
    }

    public InventoryElement GetElement(int x, int y, int width)
    {
        if (x < 0 || y < 0 || x >= width) return null;
        int index = y * width + x;
        return index < m_elements.Count ? m_elements[index] : null;
    }

    // A drop of `amount` of item from fromInventory on cell pos of this grid's inventory: a whole stack onto a
    // different (or unstackable) item swaps the two; otherwise it moves into the cell or merges onto its stack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemData item, int amount, Vector2i pos)
    {
        ItemData at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at != null && (at.m_shared.m_name != item.m_shared.m_name || (item.m_shared.m_maxQuality > 1 && at.m_quality != item.m_quality)
            || at.m_shared.m_maxStackSize == 1) && item.m_stack == amount)
        {
            Vector2i back = item.m_gridPos;
            fromInventory.RemoveItem(item);
            fromInventory.MoveItemToThis(m_inventory, at, at.m_stack, back.x, back.y);
            m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

// One cell of an InventoryGrid.
public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public GameObject m_go;
    public bool m_used;
    public ItemData m_item;   // stubs-only: the stack shown here
    public Vector2i Position { get; set; }
}
