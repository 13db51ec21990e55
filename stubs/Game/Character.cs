// Stand-in for the game's creatures: Character (health, eye, animation), Humanoid (inventory and the item
// in the right hand), HitData, Skills, ZSyncAnimation and VisEquipment (what is shown, kept as data).
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Creatures keep health, right-hand item and last animation trigger as plain fields.
/// </summary>
public class Character : MonoBehaviour
{
    public Transform m_eye;
    public float m_health = 100f;
    public ZSyncAnimation m_zanim;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_eye = transform.Find("EyePos");
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public bool IsDead() => m_health <= 0f;

    /// <summary>
    /// Subtracts the raw damage, where the game's Character.Damage goes by RPC to the owner and
    /// applies resistances.
    /// </summary>
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage;
        if (IsDead() && m_nview != null && m_nview.IsValid())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public VisEquipment m_visEquipment;
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory(8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    /// <summary>
    /// Any item lands in the right hand; the game's Humanoid picks a slot by item type.
    /// </summary>
    public virtual void EquipItem(ItemDrop.ItemData item)
    {
        m_rightItem = item;
        SetupVisEquipment(m_visEquipment);
    }

    public virtual void UnequipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem == item)
        {
            m_rightItem = null;
            SetupVisEquipment(m_visEquipment);
        }
    }

    // An item that left the inventory can't stay in the hand.
    protected void UpdateEquipment()
    {
        if (m_rightItem != null && !m_inventory.ContainsItem(m_rightItem))
        {
            UnequipItem(m_rightItem);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetupVisEquipment(VisEquipment visEq)
    {
        if (visEq != null)
        {
            visEq.SetRightItem(m_rightItem != null ? m_rightItem.m_dropPrefab.name.GetStableHashCode() : 0, m_rightItem != null ? m_rightItem.m_quality : 0);
        }
    }
}

public class HitData
{
    public float m_damage;

    public HitData(float damage)
    {
        m_damage = damage;
    }
}

public class Skills
{
    public enum SkillType
    {
        None
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public string m_lastTrigger;

    public void SetTrigger(string name) => m_lastTrigger = name;
}

public class VisEquipment : MonoBehaviour
{
    public int m_rightItemHash;
    public int m_rightItemQuality;

    public void SetRightItem(int hash, int quality)
    {
        m_rightItemHash = hash;
        m_rightItemQuality = quality;
    }
}
