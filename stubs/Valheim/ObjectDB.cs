// Stand-in for Valheim's ObjectDB (the item prefabs and recipes) and Recipe (not the game's code).
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<string, GameObject> m_itemByName = new Dictionary<string, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void UpdateRegisters()
    {
        m_itemByName.Clear();
        foreach (GameObject item in m_items) if (item && !m_itemByName.ContainsKey(item.name)) m_itemByName[item.name] = item;
    }

    // By prefab name. Items added to m_items later are found too (a miss rebuilds the index).
    public GameObject GetItemPrefab(string name)
    {
        if (name == null) return null;
        if (m_itemByName.TryGetValue(name, out GameObject item) && item && item.name == name) return item;
        UpdateRegisters();
        return m_itemByName.TryGetValue(name, out item) && item ? item : null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items) if (item && item.name.GetStableHashCode() == hash) return item;
        return null;
    }

    // The first recipe that makes an item of this name.
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
            if (recipe && recipe.m_item && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return recipe;
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
