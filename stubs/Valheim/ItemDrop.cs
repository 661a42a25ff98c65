// Stand-in for Valheim's ItemDrop with ItemData/SharedData, and the small data types items carry (HitData.DamageTypes,
// Attack, Skills.SkillType): what an item is, how it stacks and what its tooltip says (not the game's code).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24,
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        [NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos = Vector2i.zero;
        public GameObject m_dropPrefab;
        // Shared by every stack of the same item (Clone keeps the reference).
        public SharedData m_shared = new SharedData();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public string m_setName = "";
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public Material m_armorMaterial;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public string m_ammoType = "";
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public List<ItemStand.OrientationSettings> m_itemStandOffsets = new List<ItemStand.OrientationSettings>();
        }

        // A new stack of the same item: own stack, position and custom data; the same SharedData.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            // An empty or missing icon array gives null, and an out-of-range m_variant is clamped
            // to the nearest icon, in this stub, unlike the game, which indexes m_icons by
            // m_variant directly and throws when it is out of range.
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);

        // The item's description, then one line per fact (English labels), localized.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            var inv = CultureInfo.InvariantCulture;
            SharedData s = item.m_shared;
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            var sb = new StringBuilder();
            sb.Append(s.m_description);
            sb.Append('\n');
            if (s.m_maxStackSize > 1) sb.Append("\nStack: ").Append(stack).Append('/').Append(s.m_maxStackSize);
            sb.Append("\nWeight: ").Append((s.m_weight * Mathf.Max(1, stack)).ToString("0.0", inv));
            if (s.m_maxQuality > 1) sb.Append("\nQuality: ").Append(qualityLevel);
            if (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f)
            {
                sb.Append("\nHealth: ").Append(s.m_food.ToString("0", inv));
                sb.Append("\nStamina: ").Append(s.m_foodStamina.ToString("0", inv));
                if (s.m_foodEitr > 0f) sb.Append("\nEitr: ").Append(s.m_foodEitr.ToString("0", inv));
            }
            float armor = s.m_armor + Mathf.Max(0, qualityLevel - 1) * s.m_armorPerLevel;
            if (armor > 0f) sb.Append("\nArmor: ").Append(armor.ToString("0", inv));
            if (s.m_itemType == ItemType.Shield)
                sb.Append("\nBlock: ").Append((s.m_blockPower + Mathf.Max(0, qualityLevel - 1) * s.m_blockPowerPerLevel).ToString("0", inv));
            float damage = s.m_damages.GetTotalDamage();
            if (damage > 0f) sb.Append("\nDamage: ").Append(damage.ToString("0", inv));
            if (!s.m_teleportable) sb.Append("\nNot teleportable");
            return Localization.instance.Localize(sb.ToString());
        }
    }
}

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        // Chop and pickaxe damage only hit trees and rocks, so they are not counted.
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
}

[Serializable]
public class Attack
{
    public bool m_consumeItem;
    public GameObject m_attackProjectile;
}

public class Skills
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Ride = 110, All = 999,
    }
}
