// Stand-in for the game's piece parts: Container (a chest's inventory, saved in its ZDO), CraftingStation,
// StationExtension, WearNTear (health, repair and removal), and the part types only looked for
// (TombStone, Ship, Vagon, TerrainModifier, IRemoved).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Piece parts keep their state in plain fields and the ZDO, with no RPCs; a chest saves on every
/// inventory change once loaded.
/// </summary>
public class Container : MonoBehaviour
{
    public int m_width = 5;
    public int m_height = 2;
    public Vagon m_wagon;
    public bool m_autoDestroyEmpty;
    public bool m_checkGuardStone = true;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_width, m_height);
        if (m_nview != null && m_nview.IsValid())
        {
            Load();
            m_inventory.m_onChanged = Save;
        }
    }

    public Inventory GetInventory() => m_inventory;

    // The chests here are public.
    public bool CheckAccess(long playerID) => true;

    /// <summary>
    /// m_inUse is never set here, so this is always false.
    /// </summary>
    public bool IsInUse() => m_inUse;

    public bool IsOwner() => m_nview.IsOwner();

    // Saved as "Wood:10,Stone:5" (item prefab names) in the ZDO string "items".
    private void Save()
    {
        // Only prefab name and stack count are written, so quality and durability do not survive a
        // reload, unlike the game's Container, which saves whole items.
        var stacks = new List<string>();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            stacks.Add(item.m_dropPrefab.name + ":" + item.m_stack);
        }
        m_nview.GetZDO().Set("items", string.Join(",", stacks));
    }

    private void Load()
    {
        foreach (string stack in m_nview.GetZDO().GetString("items").Split(',', System.StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = stack.Split(':');
            ItemDrop.ItemData item = ZNetScene.instance.GetPrefab(parts[0]).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = int.Parse(parts[1]);
            m_inventory.AddItem(item);
        }
    }
}

public class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 20f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_allStations.Add(this);
        }
    }

    private void OnDestroy() => m_allStations.Remove(this);

    // The nearest built station of that name whose build range reaches the point.
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        CraftingStation best = null;
        foreach (CraftingStation station in m_allStations)
        {
            float distance = Vector3.Distance(station.transform.position, point);
            if (station.m_name == name && station.m_nview.IsValid() && distance <= station.m_rangeBuild
                && (best == null || distance < Vector3.Distance(best.transform.position, point)))
            {
                best = station;
            }
        }
        return best;
    }

    // The range ring is only drawn.
    public void ShowAreaMarker()
    {
    }
}

public class StationExtension : MonoBehaviour
{
    public static List<StationExtension> m_allExtensions = new List<StationExtension>();
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    // Back to full health, kept in the ZDO.
    public bool Repair()
    {
        // Reports success even for an undamaged piece, where the game's WearNTear refuses.
        if (!m_nview.IsValid())
        {
            return false;
        }
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }

    public void Remove(bool blockDrop = false)
    {
        if (!m_nview.IsValid())
        {
            return;
        }
        m_nview.ClaimOwnership();
        if (!blockDrop)
        {
            m_piece.DropResources(null);
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}

public interface IRemoved
{
    void OnRemoved();
}

public class TombStone : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
}

public class TerrainModifier : MonoBehaviour
{
}
