// Stand-in for Valheim's building and production components: Piece (placement rules, cost), PieceTable, CraftingStation,
// WearNTear, ItemStand, the cooking/fermenting/smelting stations' conversions, Plant, Pickable, Vagon, Ship (not the
// game's code). They hold data the mod reads; they run no gameplay.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Max = 5, All = 100 }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public int m_comfort;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_notOnFloor;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    // The game tints the placement ghost red; nothing is drawn here.
    public void SetInvalidPlacementHeightlight(bool enabled) { }
}

public class PieceTable : MonoBehaviour
{
    // The build menu's pieces, in menu order.
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public MaterialType m_materialType;
    public float m_health = 100f;
    public bool m_supports = true;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
}

public class ItemStand : MonoBehaviour
{
    [Flags]
    public enum HangOrientation { None = 0, Upright = 1, HangDown = 2, Sideways = 4 }

    // An item's own offsets when hung one way (SharedData.m_itemStandOffsets).
    [Serializable]
    public class OrientationSettings
    {
        public HangOrientation m_orientations;
        public Vector3 m_position = Vector3.zero;
        public Vector3 m_rotation = Vector3.zero;
        public Vector3 m_scale = Vector3.one;
    }

    public Transform m_attachOther;
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
}

public class Vagon : MonoBehaviour { }

public class Ship : MonoBehaviour { }
