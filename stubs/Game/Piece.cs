// Stand-in for the game's building pieces (Piece, with its requirements, categories and usage tags) and
// the piece table a build tool offers (PieceTable).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        Furniture
    }

    [Flags]
    public enum UsageTagFlags
    {
        Construction = 1 << 0,
        Construction2 = 1 << 1,
        Structures = 1 << 2,
        WoodSupport = 1 << 3,
        Walls = 1 << 4,
        DoorWindow = 1 << 5,
        Settings = 1 << 6,
        Crafting = 1 << 7,
        Light = 1 << 8,
        Misc = 1 << 9,
        Stone = 1 << 10,
        Enemy = 1 << 11,
        GearHanging = 1 << 12,
        Comfort = 1 << 13,
        Comfort2 = 1 << 14,
        Building = 1 << 15,
        Video = 1 << 16,
        Decoration = 1 << 17,
        Cooking = 1 << 18,
        Food = 1 << 19,
        EverythingElse = 1 << 20
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => m_amount;
    }

    // Every awake piece: the built ones, the placement ghosts and previews.
    internal static readonly List<Piece> s_allPieces = new List<Piece>();
    private static readonly int s_colorId = Shader.PropertyToID("_Color");

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_canBeRemoved = true;
    public bool m_repairPiece;
    public bool m_removePiece;
    public EffectList m_placeEffect = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    // The snap points are the children tagged "snappoint".
    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (child.CompareTag("snappoint"))
            {
                points.Add(child);
            }
        }
    }

    // A piece holding a chest with items in it can't be taken down.
    public bool CanBeRemoved()
    {
        Container container = GetComponentInChildren<Container>();
        return container == null || container.GetInventory().GetAllItems().Count == 0;
    }

    // The recoverable resources fall to the ground where the piece stood, in full stacks.
    public void DropResources(HitData hitData)
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement.m_resItem == null || !requirement.m_recover)
            {
                continue;
            }
            ItemDrop.ItemData item = requirement.m_resItem.m_itemData;
            for (int left = requirement.m_amount; left > 0; left -= item.m_shared.m_maxStackSize)
            {
                ItemDrop.DropItem(item, Mathf.Min(left, item.m_shared.m_maxStackSize), transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }
        }
    }

    public void SetInvalidPlacementHeightlight(bool enabled)
    {
        if (enabled)
        {
            MaterialMan.instance.SetValue(gameObject, s_colorId, Color.red);
        }
        else
        {
            MaterialMan.instance.ResetValue(gameObject, s_colorId);
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();
    public Skills.SkillType m_skill;
    public bool m_hideAdvancedMenu;
    private Piece m_selectedPiece;

    // The pieces whose names the player knows (all of them when building is free); the selection stays
    // if still offered, else falls to the first piece.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && (noPlacementCost || knownRecipies.Contains(piece.m_name)))
            {
                m_availablePieces.Add(piece);
            }
        }
        if (m_selectedPiece == null || !m_availablePieces.Contains(m_selectedPiece))
        {
            m_selectedPiece = m_availablePieces.Count > 0 ? m_availablePieces[0] : null;
        }
    }

    public Piece GetSelectedPiece() => m_selectedPiece != null ? m_selectedPiece : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetSelectedPrefab()
    {
        Piece piece = GetSelectedPiece();
        return piece != null ? piece.gameObject : null;
    }

    // Finds the offered piece with the same prefab, for a prefab or for a built copy of one.
    public bool GetPieceIndex(Piece p, out int index, out Piece.PieceCategory category)
    {
        string name = Utils.GetPrefabName(p.gameObject);
        index = m_availablePieces.FindIndex(piece => piece != null && Utils.GetPrefabName(piece.gameObject) == name);
        category = index >= 0 ? m_availablePieces[index].m_category : Piece.PieceCategory.Misc;
        return index >= 0;
    }

    public void SetSelected(int index) => m_selectedPiece = m_availablePieces[index];
}
