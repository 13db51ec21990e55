// Stand-in for the game's Player: the local player's build mode (hover, placement ghost with snapping and
// rotation, placing, removing, copying, repairing, the build menu button), requirements and stamina,
// known pieces and the debug keys.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid,
        Invalid,
        BlockedbyPlayer,
        NoBuildZone,
        PrivateZone,
        MoreSpace,
        NoTeleportArea,
        ExtensionMissingStation,
        WrongBiome,
        NeedCultivated,
        NeedDirt,
        NotInDungeon,
        NoRayHits
    }

    public enum RequirementMode
    {
        CanBuild
    }

    public static Player m_localPlayer;
    public static bool m_debugMode;
    private static readonly Collider[] s_nearby = new Collider[64];

    public PieceTable m_buildPieces;
    public bool m_noPlacementCost;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public int m_placeRotation;
    public float m_placeRotationDegrees = 22.5f;
    public int m_manualSnapPoint = -1;
    public float m_lastToolUseTime = -9999f;
    public float m_placeDelay = 0.4f;
    public float m_removeDelay = 0.25f;
    public float m_placePressedTime = -9999f;
    public bool m_blockRemove;
    public float m_maxPlaceDistance = 8f;
    public int m_removeRayMask;
    public int m_placeRayMask;
    public EffectList m_removeEffects = new EffectList();
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 10f;
    private float m_scrollCurrAmount;
    private Piece m_hoveringPiece;
    private GameObject m_placementGhostSelection;
    private bool m_debugFly;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly Dictionary<Skills.SkillType, float> m_skillLevels = new Dictionary<Skills.SkillType, float>();

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
        m_removeRayMask = LayerMask.GetMask("piece", "piece_nonsolid");
        m_placeRayMask = LayerMask.GetMask("piece", "piece_nonsolid", "terrain");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (this != m_localPlayer)
        {
            return;
        }
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * Time.deltaTime);
        UpdateEquipment();
        bool takeInput = TakeInput();
        if (m_debugMode && takeInput && Input.GetKeyDown(KeyCode.Z))
        {
            m_debugFly = !m_debugFly;
            GameHost.Print("debug: fly " + (m_debugFly ? "on" : "off"));
        }
        UpdateHover();
        UpdatePlacement(takeInput, Time.deltaTime);
        if (!TextInput.IsVisible() && !UnifiedPopup.IsVisible())
        {
            UpdateBuildGuiInput();
        }
    }

    private static bool TakeInput()
    {
        return !TextInput.IsVisible() && !UnifiedPopup.IsVisible() && !Hud.IsPieceSelectionVisible() && !Console.IsVisible()
            && (Chat.instance == null || !Chat.instance.HasFocus());
    }

    public override void EquipItem(ItemDrop.ItemData item)
    {
        base.EquipItem(item);
        m_buildPieces = item.m_shared.m_buildPieces;
        UpdateAvailablePiecesList();
    }

    public override void UnequipItem(ItemDrop.ItemData item)
    {
        base.UnequipItem(item);
        if (m_rightItem == null)
        {
            m_buildPieces = null;
        }
    }

    public bool InPlaceMode() => m_buildPieces != null;

    public bool InRepairMode()
    {
        Piece selected = GetSelectedPiece();
        return selected != null && selected.m_repairPiece;
    }

    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;

    public Piece GetHoveringPiece() => m_hoveringPiece != null ? m_hoveringPiece : null;

    public PlacementStatus GetPlacementStatus() => m_placementStatus;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanRotatePiece() => InPlaceMode() && !InRepairMode();

    // The piece under the crosshair, within reach.
    private void UpdateHover()
    {
        m_hoveringPiece = null;
        Transform eye = GameCamera.instance.transform;
        if (InPlaceMode() && Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 50f, m_removeRayMask)
            && Vector3.Distance(hit.point, m_eye.position) < m_maxPlaceDistance)
        {
            m_hoveringPiece = hit.collider.GetComponentInParent<Piece>();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            if (m_placementGhost != null)
            {
                Destroy(m_placementGhost);
            }
            m_placementGhost = null;
            m_placementGhostSelection = null;
            return;
        }
        if (takeInput)
        {
            if (ZInput.GetButtonDown("Attack"))
            {
                if (!InRepairMode())
                {
                    m_placePressedTime = Time.time;
                }
                else if (Time.time - m_lastToolUseTime > m_placeDelay)
                {
                    Repair();
                }
            }
            if (CanRotatePiece())
            {
                m_scrollCurrAmount += ZInput.GetMouseScrollWheel();
                for (; m_scrollCurrAmount >= 1f; m_scrollCurrAmount -= 1f)
                {
                    m_placeRotation++;
                }
                for (; m_scrollCurrAmount <= -1f; m_scrollCurrAmount += 1f)
                {
                    m_placeRotation--;
                }
            }
        }
        UpdatePlacementGhost(false);
        if (takeInput)
        {
            Piece selected = m_buildPieces.GetSelectedPiece();
            if (Time.time - m_placePressedTime < 0.2f && Time.time - m_lastToolUseTime > m_placeDelay && selected != null)
            {
                m_placePressedTime = -9999f;
                TryPlacePiece(selected);
            }
            if (ZInput.GetButtonDown("Remove"))
            {
                if (ZInput.GetButton("AltPlace"))
                {
                    CopyPiece();
                }
                else if (!m_blockRemove && Time.time - m_lastToolUseTime > m_removeDelay)
                {
                    RemovePiece();
                }
            }
        }
        if (!ZInput.GetButton("Remove"))
        {
            m_blockRemove = false;
        }
    }

    // Rebuilds the ghost when the selection changed, cycles its snap points, and puts it where the
    // crosshair meets the world, turned, and snapped to the nearest other piece.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_buildPieces == null)
        {
            return;
        }
        if (m_buildPieces.GetSelectedPrefab() != m_placementGhostSelection)
        {
            SetupPlacementGhost();
        }
        if (m_placementGhost == null)
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        var snapPoints = new List<Transform>();
        m_placementGhost.GetComponent<Piece>().GetSnapPoints(snapPoints);
        if (ZInput.GetButtonDown("TabRight") && ++m_manualSnapPoint >= snapPoints.Count)
        {
            m_manualSnapPoint = -1;
        }
        if (ZInput.GetButtonDown("TabLeft") && --m_manualSnapPoint < -1)
        {
            m_manualSnapPoint = snapPoints.Count - 1;
        }
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, false))
        {
            m_placementStatus = PlacementStatus.NoRayHits;
            m_placementGhost.SetActive(false);
            return;
        }
        m_placementGhost.SetActive(true);
        Transform ghost = m_placementGhost.transform;
        ghost.SetPositionAndRotation(point, Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f));
        if (m_manualSnapPoint >= 0 && m_manualSnapPoint < snapPoints.Count)
        {
            ghost.position += point - snapPoints[m_manualSnapPoint].position;
        }
        else if (FindClosestSnapPoints(snapPoints, point, out Vector3 offset))
        {
            ghost.position += offset;
        }
        // Only no-build locations and private areas are tested in this stub; the game's method
        // also sets statuses such as blocked by a player, more space, wrong biome and need dirt,
        // which this method never gives.
        m_placementStatus = Location.IsInsideNoBuildLocation(ghost.position) ? PlacementStatus.NoBuildZone
            : !PrivateArea.CheckAccess(ghost.position, 0f, flashGuardStone) ? PlacementStatus.PrivateZone
            : PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    // The pair of a ghost snap point and another piece's snap point nearest together, within 0.5 m.
    private static bool FindClosestSnapPoints(List<Transform> ghostPoints, Vector3 point, out Vector3 offset)
    {
        offset = Vector3.zero;
        var others = new List<Transform>();
        var seen = new HashSet<Piece>();
        int count = Physics.OverlapBoxNonAlloc(point, Vector3.one * 3f, s_nearby, Quaternion.identity, LayerMask.GetMask("piece", "piece_nonsolid"));
        for (int i = 0; i < count; i++)
        {
            Piece other = s_nearby[i].GetComponentInParent<Piece>();
            if (other != null && seen.Add(other))
            {
                other.GetSnapPoints(others);
            }
        }
        float best = 0.5f;
        foreach (Transform mine in ghostPoints)
        {
            foreach (Transform theirs in others)
            {
                float distance = Vector3.Distance(mine.position, theirs.position);
                if (distance < best)
                {
                    best = distance;
                    offset = theirs.position - mine.position;
                }
            }
        }
        return best < 0.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null)
        {
            Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        Piece selected = GetSelectedPiece();
        m_placementGhostSelection = selected != null ? selected.gameObject : null;
        GameObject prefab = m_buildPieces != null ? m_buildPieces.GetSelectedPrefab() : null;
        if (prefab == null || prefab.GetComponent<Piece>().m_repairPiece)
        {
            return;
        }
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Instantiate(prefab);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        m_placementGhost.name = prefab.name;
        foreach (Collider collider in m_placementGhost.GetComponentsInChildren<Collider>())
        {
            collider.enabled = false;
        }
    }

    public void SetPlacementGhostValid(bool valid)
    {
        Piece ghost = m_placementGhost != null ? m_placementGhost.GetComponent<Piece>() : null;
        if (ghost != null)
        {
            ghost.SetInvalidPlacementHeightlight(!valid);
        }
    }

    /// <summary>
    /// The water argument is ignored and waterSurface always comes back null in this stub, while
    /// the game's method can also hit water surfaces when asked to.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = Vector3.zero;
        normal = Vector3.up;
        piece = null;
        heightmap = null;
        waterSurface = null;
        Transform eye = GameCamera.instance.transform;
        if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 50f, m_placeRayMask)
            || Vector3.Distance(hit.point, m_eye.position) >= m_maxPlaceDistance)
        {
            return false;
        }
        point = hit.point;
        normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        return true;
    }

    // Selects the table's piece of the same prefab; a new selection gets its ghost at once.
    public bool SetSelectedPiece(Piece p)
    {
        if (m_buildPieces == null || p == null || !m_buildPieces.GetPieceIndex(p, out int index, out _))
        {
            return false;
        }
        Piece before = m_buildPieces.GetSelectedPiece();
        m_buildPieces.SetSelected(index);
        if (m_buildPieces.GetSelectedPiece() != before)
        {
            SetupPlacementGhost();
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus != PlacementStatus.Valid || m_placementGhost == null)
        {
            if (m_placementStatus != PlacementStatus.NoRayHits)
            {
                Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            }
            return false;
        }
        if (!StationInRange(piece))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        ItemDrop.ItemData tool = GetRightItem();
        if (!HaveStamina(tool.m_shared.m_attack.m_attackStamina))
        {
            Hud.instance.StaminaBarEmptyFlash();
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, true);
        if (!m_noPlacementCost && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost))
        {
            ConsumeResources(piece.m_resources, 0, -1, 1);
        }
        UseTool(tool);
        return true;
    }

    // A built piece made by this player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool raiseSkill)
    {
        GameObject built = Instantiate(piece.gameObject, pos, rot);
        built.GetComponent<Piece>().SetCreator(Game.instance.GetPlayerProfile().GetPlayerID());
        piece.m_placeEffect.Create(pos, rot, built.transform, 1f, -1, GetZDOID());
        if (doAttack)
        {
            FaceLookDirection();
            m_zanim.SetTrigger(GetRightItem().m_shared.m_attack.m_attackAnimation);
        }
        if (raiseSkill && m_buildPieces.m_skill != Skills.SkillType.None)
        {
            RaiseSkill(m_buildPieces.m_skill, 1f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RemovePiece()
    {
        Piece piece = GetHoveringPiece();
        if (piece == null)
        {
            return false;
        }
        if (!piece.CanBeRemoved())
        {
            Message(MessageHud.MessageType.Center, "$msg_cantremovenow");
            return false;
        }
        if (!CheckCanRemovePiece(piece))
        {
            return false;
        }
        WearNTear wearNTear = piece.GetComponent<WearNTear>();
        if (wearNTear != null)
        {
            wearNTear.Remove();
        }
        else
        {
            piece.DropResources(null);
            ZNetScene.instance.Destroy(piece.gameObject);
        }
        m_removeEffects.Create(piece.transform.position, Quaternion.identity, null, 1f, -1, GetZDOID());
        FaceLookDirection();
        m_zanim.SetTrigger(GetRightItem().m_shared.m_attack.m_attackAnimation);
        UseTool(GetRightItem());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece)
    {
        if (!piece.m_canBeRemoved || Location.IsInsideNoBuildLocation(piece.transform.position))
        {
            return false;
        }
        if (!PrivateArea.CheckAccess(piece.transform.position))
        {
            Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }
        if (!StationInRange(piece))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CopyPiece()
    {
        Piece hovered = GetHoveringPiece();
        return hovered != null && SetSelectedPiece(hovered);
    }

    private void Repair()
    {
        Piece piece = GetHoveringPiece();
        WearNTear wearNTear = piece != null ? piece.GetComponent<WearNTear>() : null;
        if (wearNTear == null)
        {
            return;
        }
        if (!StationInRange(piece))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return;
        }
        if (wearNTear.Repair())
        {
            FaceLookDirection();
            m_zanim.SetTrigger(GetRightItem().m_shared.m_attack.m_attackAnimation);
            UseTool(GetRightItem());
            Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_repaired", Localization.instance.Localize(piece.m_name)));
        }
    }

    private bool StationInRange(Piece piece)
    {
        return m_noPlacementCost || piece.m_craftingStation == null || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)
            || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) != null;
    }

    private void UseTool(ItemDrop.ItemData tool)
    {
        UseStamina(GetBuildStamina());
        if (tool.m_shared.m_useDurability)
        {
            tool.m_durability -= GetPlaceDurability(tool) * Game.m_durabilityRate;
        }
        m_lastToolUseTime = Time.time;
    }

    // The build menu button opens the menu in build mode, and closes it again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBuildGuiInput()
    {
        BuildUi menu = Hud.instance.m_buildUi;
        if (!ZInput.GetButtonDown("BuildMenu"))
        {
            return;
        }
        if (Hud.IsPieceSelectionVisible())
        {
            menu.CloseBuildMenu();
        }
        else if (InPlaceMode())
        {
            menu.OpenBuildMenu();
        }
    }

    /// <summary>
    /// The mode argument is ignored in this stub: every call checks only the inventory counts, as
    /// for building, while the game's method acts on the requirement mode it is given.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            string name = requirement.m_resItem != null ? requirement.m_resItem.m_itemData.m_shared.m_name : null;
            if (name == null)
            {
                continue;
            }
            if (!m_noPlacementCost && m_inventory.CountItems(name) < requirement.GetAmount(0))
            {
                return false;
            }
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem != null)
            {
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel) * multiplier, itemQuality, false);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownPiece(Piece piece)
    {
        m_knownRecipes.Add(piece.m_name);
    }

    public void UpdateAvailablePiecesList()
    {
        var tables = new List<PieceTable>();
        m_inventory.GetAllPieceTables(tables);
        foreach (PieceTable table in tables)
        {
            table.UpdateAvailable(m_knownRecipes, m_noPlacementCost);
        }
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    public float GetBuildStamina() => m_rightItem != null ? m_rightItem.m_shared.m_attack.m_attackStamina : 0f;

    public float GetPlaceDurability(ItemDrop.ItemData item) => item.m_shared.m_durabilityDrain;

    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;

    public void UseStamina(float amount) => m_stamina = Mathf.Max(0f, m_stamina - amount);

    /// <summary>
    /// Levels only add up in this dictionary in this stub; the game hands the raise on to the
    /// player's skills, where it builds experience towards the next level.
    /// </summary>
    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        m_skillLevels.TryGetValue(skill, out float level);
        m_skillLevels[skill] = level + value;
    }

    // Turns the body towards where the camera looks.
    public void FaceLookDirection()
    {
        Vector3 look = GameCamera.instance.transform.forward;
        look.y = 0f;
        if (look.sqrMagnitude > 0f)
        {
            transform.rotation = Quaternion.LookRotation(look.normalized);
        }
    }
}
