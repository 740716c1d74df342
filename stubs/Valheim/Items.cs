/*
 * Stand-in for Valheim's items: item prefabs (ItemDrop) with their item data, inventories (a grid
 * whose stacks fill up before new slots are used, saved to and loaded from a ZPackage), recipes
 * and their requirements, player-built pieces, and drop tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            Material,
            OneHandedWeapon,
            TwoHandedWeapon,
            TwoHandedWeaponLeft,
            Bow,
            Shield,
            Helmet,
            Chest,
            Legs,
            Hands,
            Shoulder,
            Ammo
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability;
            public float m_durabilityPerLevel;
            public string m_ammoType = "";
            public string m_dlc = "";
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public float m_durability;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public GameObject m_dropPrefab;
        internal int m_gridX, m_gridY;

        /// <summary>A copy that shares the item's SharedData, as every copy of one prefab does.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        /// <summary>Each quality level above 1 adds the item's durability per level.</summary>
        public float GetMaxDurability(int quality)
            => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
    }
}

public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Called after every change.</summary>
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// Adds the whole stack, topping up stacks of the same item and quality first, or adds nothing
    /// and returns false when it doesn't fit.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        var partial = m_inventory.Where(other => other.m_shared.m_name == item.m_shared.m_name
            && other.m_quality == item.m_quality && other.m_stack < max).ToList();
        int free = m_width * m_height - m_inventory.Count;
        if (partial.Sum(other => max - other.m_stack) + free * max < item.m_stack)
            return false;

        int left = item.m_stack;
        foreach (ItemDrop.ItemData other in partial)
        {
            int moved = Math.Min(left, max - other.m_stack);
            other.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = Math.Min(left, max);
            int slot = Enumerable.Range(0, m_width * m_height)
                .First(i => !m_inventory.Any(o => o.m_gridX == i % m_width && o.m_gridY == i / m_width));
            stack.m_gridX = slot % m_width;
            stack.m_gridY = slot / m_width;
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        m_onChanged?.Invoke();
        return true;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridX);
            pkg.Write(item.m_gridY);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (var kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    /// <summary>Replaces the contents with the saved items; an item whose prefab is unknown is dropped.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            ItemDrop.ItemData item = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridX = pkg.ReadInt();
            item.m_gridY = pkg.ReadInt();
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            int data = pkg.ReadInt();
            for (int d = 0; d < data; d++)
                item.m_customData[pkg.ReadString()] = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            if (prefab != null)
                m_inventory.Add(item);
        }
        m_onChanged?.Invoke();
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public bool m_enabled = true;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    /// <summary>The player who built the piece; 0 for pieces that came with the world.</summary>
    public long m_creator;

    public bool IsPlacedByPlayer() => m_creator != 0;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        /// <summary>Needed only to upgrade the item, not to craft it.</summary>
        public bool m_upgraderResource;
    }
}

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
    }

    /// <summary>One item of every drop, each with a stack rolled between its min and max.</summary>
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var items = new List<ItemDrop.ItemData>();
        foreach (DropData drop in m_drops)
        {
            ItemDrop.ItemData item = drop.m_item.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = drop.m_item;
            item.m_stack = Mathf.Clamp(UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1), 1, Math.Max(1, item.m_shared.m_maxStackSize));
            items.Add(item);
        }
        return items;
    }
}
