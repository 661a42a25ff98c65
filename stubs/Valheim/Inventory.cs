// Stand-in for Valheim's Inventory: a width x height grid of item stacks with the game's add/stack/move/remove rules,
// change notification and ZPackage save/load (not the game's code).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

public class Inventory
{
    private const int currentVersion = 106;

    public string m_name = "";
    public Action m_onChanged;

    private int m_width = 4;
    private int m_height = 4;
    private List<ItemData> m_inventory = new List<ItemData>();
    // Set while Load adds the saved stacks: they raise one change at the end, not one each.
    private bool m_loading;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    // The live list: changing an item's m_gridPos moves it.
    public List<ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public bool ContainsItem(ItemData item) => m_inventory.Contains(item);

    public ItemData GetItemAt(int x, int y)
    {
        foreach (ItemData item in m_inventory) if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    // Fits when the partial stacks of that item and the free cells together hold the stack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    // Stacks onto partial stacks of the same item first, then takes the first free cells row by row with the rest.
    // False when the rest found no cell (it then stays on item; what stacked or found a cell has moved).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemData item)
    {
        bool added = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            int moved = 0;
            while (moved < item.m_stack)
            {
                ItemData free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (free != null)
                {
                    int n = Math.Min(free.m_shared.m_maxStackSize - free.m_stack, item.m_stack - moved);
                    free.m_stack += n;
                    moved += n;
                    continue;
                }
                item.m_stack -= moved;
                added = PlaceInEmptySlot(item);
                break;
            }
        }
        else added = PlaceInEmptySlot(item);
        Changed();
        return added;
    }

    // Into the given cell: a free cell takes the item itself, a same-item stack with room for all of it merges it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemData at = GetItemAt(pos.x, pos.y);
        if (at == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        else if (at != item && CanMerge(at, item) && at.m_shared.m_maxStackSize - at.m_stack >= item.m_stack)
            at.m_stack += item.m_stack;
        else return false;
        Changed();
        return true;
    }

    // `amount` of item into cell (x, y): a free cell gets a copy holding that amount, a same-item stack takes what
    // fits (only when allowMerge). The amount moved is taken off item.m_stack; true when all of it moved.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemData item, int amount, int x, int y, bool allowMerge = true)
    {
        amount = Math.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0) return false;
        ItemData at = GetItemAt(x, y);
        bool all;
        if (at != null)
        {
            if (!allowMerge || at == item || !CanMerge(at, item)) return false;
            int room = at.m_shared.m_maxStackSize - at.m_stack;
            if (room <= 0) return false;
            int n = Math.Min(room, amount);
            at.m_stack += n;
            item.m_stack -= n;
            all = n == amount;
        }
        else
        {
            ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            item.m_stack -= amount;
            all = true;
        }
        Changed();
        return all;
    }

    // Shift-click: the whole stack from another inventory, stacking as AddItem(item) does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemData item)
    {
        if (AddItem(item)) fromInventory.RemoveItem(item);
        Changed();
        fromInventory.Changed();
    }

    // A drag onto cell (x, y); the source loses the item once all of it has moved.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemData item, int amount, int x, int y)
    {
        bool all = AddItem(item, amount, x, y, true);
        if (item.m_stack <= 0) { fromInventory.RemoveItem(item); return all; }
        fromInventory.Changed();
        return all;
    }

    public bool RemoveItem(ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemData item, int amount)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount >= item.m_stack) return RemoveItem(item);
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        Changed();
        return true;
    }

    // Takes `amount` of the named item, smallest stacks first.
    public void RemoveItem(string name, int amount)
    {
        var stacks = m_inventory.FindAll(i => i.m_shared.m_name == name);
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemData item in stacks)
        {
            if (amount <= 0) break;
            int n = Math.Min(amount, item.m_stack);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    public Vector2i FindEmptySlot(bool topFirst = true)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    // A stack over the item's maximum is split into full stacks first (copies); the item itself takes the last part.
    private bool PlaceInEmptySlot(ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        while (item.m_stack > max)
        {
            Vector2i cell = FindEmptySlot();
            if (cell.x < 0) return false;
            ItemData full = item.Clone();
            full.m_stack = max;
            full.m_gridPos = cell;
            m_inventory.Add(full);
            item.m_stack -= max;
        }
        Vector2i slot = FindEmptySlot();
        if (slot.x < 0) return false;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        return true;
    }

    private ItemData FindFreeStackItem(string name, int quality, int worldLevel)
    {
        foreach (ItemData i in m_inventory)
            if (i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == worldLevel && i.m_stack < i.m_shared.m_maxStackSize) return i;
        return null;
    }

    private int FindFreeStackSpace(string name, int worldLevel)
    {
        int n = 0;
        foreach (ItemData i in m_inventory)
            if (i.m_shared.m_name == name && i.m_worldLevel == worldLevel && i.m_stack < i.m_shared.m_maxStackSize) n += i.m_shared.m_maxStackSize - i.m_stack;
        return n;
    }

    private static bool CanMerge(ItemData onto, ItemData item) =>
        onto.m_shared.m_name == item.m_shared.m_name && (item.m_shared.m_maxQuality <= 1 || onto.m_quality == item.m_quality)
        && onto.m_shared.m_maxStackSize > 1;

    private void Changed()
    {
        if (m_loading) return;
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(currentVersion);
        pkg.Write(m_inventory.Count);
        foreach (ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (var kv in item.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();   // version
        int count = pkg.ReadInt();
        m_inventory.Clear();
        m_loading = true;
        try { for (int i = 0; i < count; i++) LoadItem(pkg); }
        finally { m_loading = false; }
        Changed();
    }

    private void LoadItem(ZPackage pkg)
    {
        string name = pkg.ReadString();
        int stack = pkg.ReadInt();
        float durability = pkg.ReadSingle();
        Vector2i pos = pkg.ReadVector2i();
        bool equipped = pkg.ReadBool();
        int quality = pkg.ReadInt();
        int variant = pkg.ReadInt();
        long crafterID = pkg.ReadLong();
        string crafterName = pkg.ReadString();
        var customData = new Dictionary<string, string>();
        int n = pkg.ReadInt();
        for (int k = 0; k < n; k++) { string key = pkg.ReadString(); customData[key] = pkg.ReadString(); }
        int worldLevel = pkg.ReadInt();
        bool pickedUp = pkg.ReadBool();
        if (name != "") AddItem(name, stack, durability, pos, equipped, quality, variant, crafterID, crafterName, customData, worldLevel, pickedUp);
    }

    // A saved stack made again from its prefab. It goes in through the positioned AddItem where its cell is free;
    // a stack whose cell lies outside the grid (or is taken) keeps its saved place as it is.
    private ItemData AddItem(string name, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant,
        long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) { System.Console.WriteLine("Inventory " + m_name + ": no item prefab " + name + ", stack dropped."); return null; }
        ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, Math.Max(1, item.m_shared.m_maxStackSize));
        item.m_durability = durability;
        item.m_equipped = equipped;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_customData = customData;
        item.m_worldLevel = worldLevel;
        item.m_pickedUp = pickedUp;
        bool inside = pos.x >= 0 && pos.y >= 0 && pos.x < m_width && pos.y < m_height;
        if (inside && GetItemAt(pos.x, pos.y) == null)
        {
            // A refusal here (a patch saying no) loses the stack, as it would in the game.
            if (AddItem(item, item.m_stack, pos.x, pos.y, false)) return GetItemAt(pos.x, pos.y);
            System.Console.WriteLine("Inventory " + m_name + ": saved " + name + " x" + stack + " at " + pos + " was refused while loading.");
            return null;
        }
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return item;
    }
}
