// Stand-in for Jotunn's entities and configs: CustomPiece/CustomItem/CustomRecipe cloned from vanilla prefabs and priced from their configs (not Jotunn's code).
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
        public const string Cultivator = "Cultivator";
        public const string Hoe = "Hoe";
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public bool Recover { get; set; }

        public RequirementConfig() { }

        /// <summary>
        /// amountPerLevel is accepted but dropped, so resolved requirements never get a per-level
        /// cost. Jotunn keeps it as AmountPerLevel and copies it into the requirement's
        /// m_amountPerLevel.
        /// </summary>
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            Recover = recover;
        }

        // The item is looked up among the mod's and the game's prefabs; an unknown one is dropped with a warning.
        internal static Piece.Requirement[] Resolve(IEnumerable<RequirementConfig> configs, string owner)
        {
            var result = new List<Piece.Requirement>();
            foreach (var rc in configs)
            {
                if (rc == null || string.IsNullOrEmpty(rc.Item)) continue;
                var prefab = PrefabManager.Instance.GetPrefab(rc.Item);
                var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (!item)
                {
                    Main.Warn($"{owner}: requirement item '{rc.Item}' not found; left out.");
                    continue;
                }
                result.Add(new Piece.Requirement { m_resItem = item, m_amount = rc.Amount, m_recover = rc.Recover });
            }
            return result.ToArray();
        }

        // null: leave as it is; "" : no station; a name: that station prefab's CraftingStation (null with a warning if unknown).
        internal static CraftingStation Station(string name, string owner)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var prefab = PrefabManager.Instance.GetPrefab(name.Trim());
            var station = prefab ? prefab.GetComponent<CraftingStation>() : null;
            if (!station) Main.Warn($"{owner}: crafting station '{name}' not found; none required.");
            return station;
        }
    }

    public class PieceConfig
    {
        private readonly List<RequirementConfig> requirements = new();

        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements
        {
            get => requirements.ToArray();
            set { requirements.Clear(); if (value != null) requirements.AddRange(value); }
        }

        public void AddRequirement(RequirementConfig requirement) { if (requirement != null) requirements.Add(requirement); }

        internal void Apply(GameObject prefab)
        {
            var piece = prefab.GetComponent<Piece>();
            if (!piece) return;
            if (!string.IsNullOrEmpty(Name)) piece.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) piece.m_description = Description;
            if (CraftingStation != null) piece.m_craftingStation = RequirementConfig.Station(CraftingStation, prefab.name);
            piece.m_resources = RequirementConfig.Resolve(requirements, prefab.name);
        }
    }

    public class ItemConfig
    {
        private readonly List<RequirementConfig> requirements = new();

        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int Amount { get; set; } = 1;
        public bool? Enabled { get; set; }
        public RequirementConfig[] Requirements
        {
            get => requirements.ToArray();
            set { requirements.Clear(); if (value != null) requirements.AddRange(value); }
        }

        public void AddRequirement(RequirementConfig requirement) { if (requirement != null) requirements.Add(requirement); }

        internal void Apply(GameObject prefab)
        {
            var shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (shared == null) return;
            if (!string.IsNullOrEmpty(Name)) shared.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) shared.m_description = Description;
        }

        // A recipe only when the item costs something.
        internal RecipeConfig GetRecipeConfig(string itemName) => requirements.Count == 0 ? null : new RecipeConfig
        {
            Name = "Recipe_" + itemName, Item = itemName, Amount = Amount, CraftingStation = CraftingStation,
            MinStationLevel = MinStationLevel, Enabled = Enabled ?? true, Requirements = Requirements,
        };
    }

    public class RecipeConfig
    {
        private readonly List<RequirementConfig> requirements = new();

        public string Name { get; set; }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public RequirementConfig[] Requirements
        {
            get => requirements.ToArray();
            set { requirements.Clear(); if (value != null) requirements.AddRange(value); }
        }

        public void AddRequirement(RequirementConfig requirement) { if (requirement != null) requirements.Add(requirement); }

        public Recipe GetRecipe()
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = string.IsNullOrEmpty(Name) ? "Recipe_" + Item : Name;
            var prefab = string.IsNullOrEmpty(Item) ? null : PrefabManager.Instance.GetPrefab(Item);
            recipe.m_item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            recipe.m_amount = Amount;
            recipe.m_enabled = Enabled;
            recipe.m_minStationLevel = MinStationLevel;
            recipe.m_craftingStation = RequirementConfig.Station(CraftingStation, recipe.name);
            recipe.m_resources = RequirementConfig.Resolve(requirements, recipe.name);
            return recipe;
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; set; }
        public string Category { get; set; }

        // A copy of the vanilla (or mod) prefab baseName, renamed to name and priced by the config.
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            PieceTable = pieceConfig?.PieceTable ?? Configs.PieceTables.Hammer;
            Category = pieceConfig?.Category;
            if (!PiecePrefab) return;
            Piece = PiecePrefab.GetComponent<Piece>();
            pieceConfig?.Apply(PiecePrefab);
        }

        public CustomPiece(GameObject piecePrefab, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            PieceTable = pieceConfig?.PieceTable ?? Configs.PieceTables.Hammer;
            Category = pieceConfig?.Category;
            if (!PiecePrefab) return;
            Piece = PiecePrefab.GetComponent<Piece>();
            pieceConfig?.Apply(PiecePrefab);
        }

        public override string ToString() => PiecePrefab ? PiecePrefab.name : "(no prefab)";
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; set; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (!ItemPrefab) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop && ItemDrop.m_itemData != null) ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (itemConfig == null) return;
            itemConfig.Apply(ItemPrefab);
            // Priced after the clone has its name, so the recipe finds the item.
            var rc = itemConfig.GetRecipeConfig(name);
            if (rc != null) Recipe = new CustomRecipe(rc, ItemDrop);
        }

        public override string ToString() => ItemPrefab ? ItemPrefab.name : "(no prefab)";
    }

    public class CustomRecipe
    {
        internal readonly RecipeConfig Config;
        public Recipe Recipe { get; }

        public CustomRecipe(RecipeConfig recipeConfig)
        {
            Config = recipeConfig;
            Recipe = recipeConfig.GetRecipe();
        }

        internal CustomRecipe(RecipeConfig recipeConfig, ItemDrop item) : this(recipeConfig)
        {
            if (!Recipe.m_item) Recipe.m_item = item;
        }

        public CustomRecipe(Recipe recipe) { Recipe = recipe; }

        public override string ToString() => Recipe ? Recipe.name : "(no recipe)";
    }
}
