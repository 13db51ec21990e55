// Stand-in for the game's items: ItemDrop (an item prefab, or a stack lying on the ground) with its
// ItemData and SharedData, and Inventory (stacks by item name).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public float m_durability = 100f;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public PieceTable m_buildPieces;
        public bool m_useDurability;
        public float m_durabilityDrain = 1f;
        public Attack m_attack = new Attack();
        public EffectList m_buildEffect = new EffectList();
    }

    [Serializable]
    public class Attack
    {
        public float m_attackStamina;
        public string m_attackAnimation = "";
    }

    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview != null && m_nview.IsValid())
        {
            Load();
        }
    }

    public void Load() => m_itemData.m_stack = m_nview.GetZDO().GetInt(ZDOVars.s_stack, m_itemData.m_stack);

    public void SetStack(int stack)
    {
        m_itemData.m_stack = stack;
        m_nview.GetZDO().Set(ZDOVars.s_stack, stack);
    }

    public bool IsPiece() => GetComponent<Piece>() != null;

    // A stack of the item lying on the ground at the point.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // Only the quality and world level are carried over here, besides the stack set below; the
        // game's DropItem also copies the rest of the item's state, durability among it.
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData.m_quality = item.m_quality;
        drop.m_itemData.m_worldLevel = item.m_worldLevel;
        drop.SetStack(amount);
        return drop;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;
    public Action m_onChanged;

    public Inventory(int width, int height)
    {
        m_slots = width * height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    // Fills the stacks of the same item first, then free slots; false when not all of it fits.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality)
            {
                int moved = Mathf.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
                stack.m_stack += moved;
                left -= moved;
            }
        }
        while (left > 0 && m_inventory.Count < m_slots)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            left -= stack.m_stack;
            m_inventory.Add(stack);
        }
        m_onChanged?.Invoke();
        return left == 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (Matches(item, name, quality, matchWorldLevel))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (!Matches(item, name, itemQuality, worldLevelBased))
            {
                continue;
            }
            int taken = Mathf.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0)
            {
                m_inventory.RemoveAt(i);
            }
        }
        m_onChanged?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    // The piece tables of the build tools held.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllPieceTables(List<PieceTable> tables)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_buildPieces != null && !tables.Contains(item.m_shared.m_buildPieces))
            {
                tables.Add(item.m_shared.m_buildPieces);
            }
        }
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel)
    {
        return item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);
    }
}
