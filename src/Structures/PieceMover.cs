/*
 * Lets the player pick up one placed building piece, or a group chosen through MultiCopy, with the
 * hammer and set it down elsewhere. Each moved object is rebuilt at its new pose from a fresh ZDO
 * that carries a copy of the old one's data, and the old object is then destroyed.
 * BeforeUpdatePlacement is the per-frame entry point: it pauses the move in repair mode, aborts
 * it, picks pieces up on Ctrl+Remove, cancels on right-click and places on the attack button. A
 * single piece rides on the player's own placement ghost with its prefab selected, while a group
 * uses GhostGroup under the Move owner. Static fields hold the move state, and each finished move
 * is recorded in UndoHistory with the poses the pieces had before.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BetterHammer.Core;
using BetterHammer.History;
using UnityEngine;

namespace BetterHammer.Structures
{
  internal static class PieceMover
  {
    /// <summary>
    /// ZInput button names: Remove picks up, and the Attack button puts the held pieces down.
    /// </summary>
    private const string RemoveButton = "Remove";
    private const string PlaceButton = "Attack";

    /// <summary>
    /// Network views of the held pieces, in the order MultiCopy returned them, so an index here
    /// matches the group part and pose at that index. A non-empty list is what makes a move active.
    /// </summary>
    private static readonly List<ZNetView> Sources = new();
    /// <summary>
    /// Starts below any Time.frameCount, so RightClickConsumed is false until a right-click really
    /// aborts a move.
    /// </summary>
    private static int _rightClickFrame = -10;

    /// <summary>
    /// Prefab name of the clicked piece. SelectedIsMovedPiece compares the player's selection
    /// against it.
    /// </summary>
    private static string _prefabName;
    /// <summary>
    /// Selection and rotation from before the first pickup. Stop restores them.
    /// </summary>
    private static Piece _previousPiece;
    private static int _previousRotation;
    /// <summary>
    /// Keeps vanilla removing blocked while the Remove button stays down after a pickup, so the
    /// same press does not also delete something.
    /// </summary>
    private static bool _blockRemoveUntilReleased;

    /// <summary>
    /// Snapshot taken when repair mode pauses the move, and used by Resume to rebuild the ghost.
    /// </summary>
    private static bool _paused;
    private static int _pausedRotation;
    private static int _pausedSnapPoint;
    private static int _pausedReference;

    /// <summary>
    /// Set by BeforeSetupPlacementGhost and used up by AfterSetupPlacementGhost, which puts the
    /// kept rotation, snap point and group reference back after the player rebuilds the ghost.
    /// </summary>
    private static bool _rebuild;
    private static int _keptRotation;
    private static int _keptSnapPoint;
    /// <summary>
    /// Index into Sources of the clicked piece that the group ghost is built around.
    /// </summary>
    private static int _groupReference;

    internal static bool Moving => Sources.Count > 0;

    private static bool MovingGroup => Sources.Count > 1;

    // The paint of the single moved piece, so the move ghost/placement keep its paint.
    internal static int SinglePaint => Sources.Count == 1 && Sources[0] != null
        ? PaintBridge.GetPaint(Sources[0].gameObject) : 0;

    // True while a piece is being moved, and on the frame a move is aborted by right-click.
    internal static bool RightClickConsumed => Moving || _rightClickFrame == Time.frameCount;

    // Handles the move input; reports whether a move was under way and is not paused.
    internal static bool BeforeUpdatePlacement(Player player, bool takeInput)
    {
      if (_blockRemoveUntilReleased)
      {
        // GetButtonUp is checked too, so the release frame itself stays blocked. The flag clears
        // only on a frame with neither.
        if (ZInput.GetButton(RemoveButton) || ZInput.GetButtonUp(RemoveButton))
        {
          player.m_blockRemove = true;
        }
        else
        {
          _blockRemoveUntilReleased = false;
        }
      }

      if (Moving)
      {
        // The pause is updated before the abort check, because AbortReason returns null for a
        // paused move whose selection has changed.
        UpdatePause(player);
      }

      var abortReason = Moving ? AbortReason(player) : null;
      if (abortReason != null)
      {
        Stop(player);
        player.Message(MessageHud.MessageType.TopLeft, abortReason);
      }

      // Read after any abort but before input, so a put-down on this frame still reports true for
      // the frame it ends on.
      var wasMoving = Moving;
      // Without hammer input (no place mode, dead, menus open, gamepad, or no hammer), nothing
      // below runs and only the prior state is reported.
      if (!takeInput || !player.InPlaceMode() || player.IsDead() || Hud.IsPieceSelectionVisible() || Hud.InRadial() ||
          ZInput.IsGamepadActive() || !BetterHammerPlugin.IsHammerEquipped(player))
      {
        return wasMoving;
      }

      // Ctrl+Remove also works during a move; the hovered piece or group then replaces the held
      // one. With Alt as well it selects pieces of one type instead.
      if (BetterHammerPlugin.CtrlHeld() && !BetterHammerPlugin.AltHeld() && ZInput.GetButtonDown(RemoveButton))
      {
        // The block is set before PickUp, so the same Remove press cannot fall through to vanilla
        // removal of the hovered piece.
        BlockRemoveUntilReleased(player);
        PickUp(player);
      }
      else if (Moving && ZInput.GetButtonDown(RemoveButton) && IsSource(player.GetHoveringPiece()))
      {
        BlockRemoveUntilReleased(player);
        player.Message(MessageHud.MessageType.Center, "$betterhammer_move_cant_remove");
      }
      else if (Moving && Input.GetMouseButtonDown(1) && !BetterHammerPlugin.CtrlHeld() &&
          !BetterHammerPlugin.ShiftHeld())
      {
        // Stamped so that RightClickConsumed stays true for the rest of this frame, even though
        // Moving is now false.
        _rightClickFrame = Time.frameCount;
        Stop(player);
        player.Message(MessageHud.MessageType.TopLeft, "$betterhammer_move_aborted");
      }
      else if (Moving && !_paused && !BetterHammerPlugin.AltHeld() && ZInput.GetButtonDown(PlaceButton) &&
               Time.time - player.m_lastToolUseTime > player.m_placeDelay)
      {
        // The place-delay check throttles placing at the same rate as vanilla placement.
        PutDown(player);
      }

      return (wasMoving || Moving) && !_paused;
    }

    internal static void BlockVanillaPlacing(Player player)
    {
      player.m_placePressedTime = -9999f; // < m_placeHeld's timeout, so placing stays switched off.
    }

    internal static void BlockRemoveUntilReleased(Player player)
    {
      // Both are needed: the player field blocks removal now, and the flag keeps it blocked on
      // later frames until release.
      _blockRemoveUntilReleased = true;
      player.m_blockRemove = true;
    }

    internal static void Abort(Player player)
    {
      if (Moving)
      {
        Stop(player);
        player.Message(MessageHud.MessageType.TopLeft, "$betterhammer_move_aborted");
      }
    }

    // Drops the move state without touching the player.
    internal static void Reset()
    {
      // The highlight is cleared before Sources is emptied, since ClearHighlight walks Sources to
      // reset each glow.
      ClearHighlight();
      Sources.Clear();
      _paused = false;
      _prefabName = null;
      _previousPiece = null;
      _blockRemoveUntilReleased = false;
    }

    private static void PickUp(Player player)
    {
      // MultiCopy supplies the pieces and, in reference, the index of the clicked one. A null list
      // means there is nothing to pick up.
      var pieces = MultiCopy.PiecesToMove(player.GetHoveringPiece(), out var reference);
      if (pieces == null)
      {
        return;
      }

      var piece = pieces[reference];
      var sources = new List<ZNetView>();
      foreach (var source in pieces)
      {
        // A single piece that fails CanMove cancels the whole pickup. CanMove has already told the
        // player why.
        if (!CanMove(player, source, out var nview))
        {
          return;
        }

        sources.Add(nview);
      }

      // Only the first pickup saves the prior selection, so a Ctrl+Remove during a move still
      // restores what was held before any move.
      if (!Moving)
      {
        _previousPiece = player.GetSelectedPiece();
        _previousRotation = player.m_placeRotation;
      }

      // A running move group is taken down before the selection changes; a single piece gets its ghost rebuilt below.
      var stopGroup = GhostGroup.ActiveOwner == GhostGroup.Owner.Move;
      if (stopGroup)
      {
        GhostGroup.End();
      }
      // If the piece cannot be selected, the running move keeps its old Sources, because nothing
      // has been replaced yet.
      if (!player.SetSelectedPiece(piece))
      {
        player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
        return;
      }

      // The ghost starts at the piece's current rotation.
      player.m_placeRotation =
          (int)Math.Round(piece.transform.rotation.eulerAngles.y / player.m_placeRotationDegrees);

      // The new pickup replaces any earlier move state: its highlight is reset and its sources are
      // swapped out.
      _paused = false;
      ClearHighlight();
      Sources.Clear();
      Sources.AddRange(sources);
      _prefabName = Utils.GetPrefabName(piece.gameObject);
      if (!MovingGroup)
      {
        // The player's own ghost is only rebuilt here when a group ghost had been ended just
        // before.
        if (stopGroup)
        {
          player.SetupPlacementGhost();
        }

        player.Message(MessageHud.MessageType.TopLeft,
            Localization.instance.Localize("$betterhammer_move_started", Localization.instance.Localize(piece.m_name)));
        return;
      }

      // The placed pose keeps each piece's own offset from the clicked piece, so the shape matches what stood.
      var parts = new List<CopyLibrary.Part>();
      // Parts are built in the same order as pieces, so index reference still points at the
      // clicked piece inside GhostGroup.
      foreach (var source in pieces)
      {
        parts.Add(CopyLibrary.MakePart(PrefabOf(source), source.transform.position, source.transform.rotation, PaintBridge.GetPaint(source.gameObject)));
      }
      _groupReference = reference;
      // The -1 passed as the snap point starts a fresh pickup without a kept manual snap point.
      GhostGroup.Begin(player, parts, GhostGroup.Owner.Move, reference, -1);
      player.Message(MessageHud.MessageType.TopLeft,
          Localization.instance.Localize("$betterhammer_move_started_group", Sources.Count.ToString(CultureInfo.InvariantCulture)));
    }

    // Falls back on the piece itself when no prefab is found.
    private static Piece PrefabOf(Piece piece)
    {
      var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(piece.gameObject));
      return prefab != null ? prefab.GetComponent<Piece>() : piece;
    }

    private static bool IsSource(Piece piece)
    {
      if (piece == null)
      {
        return false;
      }

      foreach (var source in Sources)
      {
        if (source != null && source.GetComponent<Piece>() == piece)
        {
          return true;
        }
      }

      return false;
    }

    private static void PutDown(Player player)
    {
      // The tool-use time is stamped before the checks, so even a failed attempt waits out the
      // place delay.
      player.m_lastToolUseTime = Time.time;

      var pieces = new List<Piece>();
      foreach (var source in Sources)
      {
        // Every piece is checked again, since access or use can change while a piece is held.
        var piece = source.GetComponent<Piece>();
        if (piece == null || !CanMove(player, piece, out _))
        {
          return;
        }

        pieces.Add(piece);
      }

      var right = player.GetRightItem();
      var attack = right.m_shared.m_attack;
      if (!player.HaveStamina(attack.m_attackStamina))
      {
        Hud.instance.StaminaBarEmptyFlash();
        return;
      }

      // Updating the ghost here refreshes m_placementStatus for this exact press.
      player.UpdatePlacementGhost(true);

      var ghost = player.m_placementGhost;
      if (player.m_placementStatus != Player.PlacementStatus.Valid || ghost == null)
      {
        player.Message(MessageHud.MessageType.Center,
            StatusMessages.TryGetValue(player.m_placementStatus, out var message) ? message : "$msg_invalidplacement");
        return;
      }

      // The target pose from the ghost: the group one moves all together, so the shape stays.
      List<(Vector3 Position, Quaternion Rotation)> poses;
      if (!MovingGroup)
      {
        poses = new List<(Vector3, Quaternion)> { (ghost.transform.position, ghost.transform.rotation) };
      }
      else
      {
        poses = GhostGroup.Poses(player);
      }

      // The first piece's old position is where the remove effect plays after the move.
      var anchor = pieces[0].transform.position;
      // An undo puts the objects back where they were, so the pose is kept before the move.
      var originalPoses = pieces.Select(piece => (piece.transform.position, piece.transform.rotation)).ToList();

      ClearHighlight();
      // Relocate returns null only after undoing its own partial work, so on failure the original
      // pieces still stand.
      var replacements = Relocate(player, Sources, poses);
      if (replacements == null)
      {
        player.Message(MessageHud.MessageType.Center, "$betterhammer_move_failed");
        return;
      }

      UndoHistory.RecordMoved(replacements, originalPoses);

      // Costs and feedback follow vanilla placing: effect, animation, build stamina and, for tools
      // that use it, durability scaled by the game rate.
      player.m_removeEffects.Create(anchor, Quaternion.identity, null, 1f, -1, player.GetZDOID());
      player.FaceLookDirection();
      player.m_zanim.SetTrigger(attack.m_attackAnimation);
      player.UseStamina(player.GetBuildStamina());
      if (right.m_shared.m_useDurability)
      {
        right.m_durability -= player.GetPlaceDurability(right) * Game.m_durabilityRate;
      }

      // The count is read before Sources is cleared, for the group or single-piece message.
      var moved = Sources.Count;
      Sources.Clear();
      Stop(player);
      player.Message(MessageHud.MessageType.TopLeft, moved > 1
          ? Localization.instance.Localize("$betterhammer_moved_group", moved.ToString(CultureInfo.InvariantCulture))
          : Localization.instance.Localize("$betterhammer_moved", Localization.instance.Localize(pieces[0].m_name)));
    }

    // Pulses the glow of the moved pieces while they are held.
    internal static void UpdateHighlight()
    {
      if (!Moving || MaterialMan.instance == null)
      {
        return;
      }

      // The sine maps to 0..1 and then to a glow factor of .3..7. For example, sin = 0 gives .5,
      // and sin = 1 gives .7. Time.time * 5 gives one pulse about every 1.26 seconds.
      var pulse = Mathf.Lerp(.3f, .7f, (Mathf.Sin(Time.time * 5) + 1) * .5f);
      foreach (var source in Sources)
      {
        if (source != null)
        {
          MaterialMan.instance.SetValue(source.gameObject, EmissionColor, HighlightColor * pulse);
        }
      }
    }

    private static void ClearHighlight()
    {
      if (MaterialMan.instance == null)
      {
        return;
      }

      foreach (var source in Sources)
      {
        if (source != null)
        {
          MaterialMan.instance.ResetValue(source.gameObject, EmissionColor);
        }
      }
    }

    /// <summary>
    /// Warm glow colour, scaled by the pulse. EmissionColor is the shader property ID for the
    /// material value being changed.
    /// </summary>
    private static readonly Color HighlightColor = new(.941f, .69f, .29f);
    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

    /// <summary>
    /// Reused lists. SourceColliders is scratch space, and the other two record what
    /// HideFromPlacementChecks took away, so RestoreAfterPlacementChecks can put back just those.
    /// </summary>
    private static readonly List<Collider> SourceColliders = new();
    private static readonly List<Collider> HiddenColliders = new();
    private static readonly List<StationExtension> HiddenExtensions = new();

    /// <summary>
    /// Maps placement statuses to vanilla message keys for PutDown.
    /// </summary>
    internal static readonly Dictionary<Player.PlacementStatus, string> StatusMessages = new()
    {
      [Player.PlacementStatus.NoBuildZone] = "$msg_nobuildzone",
      [Player.PlacementStatus.BlockedbyPlayer] = "$msg_blocked",
      [Player.PlacementStatus.PrivateZone] = "$msg_privatezone",
      [Player.PlacementStatus.MoreSpace] = "$msg_needspace",
      [Player.PlacementStatus.NoTeleportArea] = "$msg_noteleportarea",
      [Player.PlacementStatus.ExtensionMissingStation] = "$msg_extensionmissingstation",
      [Player.PlacementStatus.WrongBiome] = "$msg_wrongbiome",
      [Player.PlacementStatus.NeedCultivated] = "$msg_needcultivated",
      [Player.PlacementStatus.NeedDirt] = "$msg_needdirt",
      [Player.PlacementStatus.NotInDungeon] = "$msg_notindungeon",
      [(Player.PlacementStatus)13] = "$msg_snowtoodeep",
      [(Player.PlacementStatus)14] = "$msg_nosnow",
    };

    // Keeps the moved pieces out of the placement checks of their own ghost.
    internal static void HideFromPlacementChecks()
    {
      // While paused no moving ghost is shown, so nothing is hidden.
      if (!Moving || _paused)
      {
        return;
      }

      foreach (var source in Sources)
      {
        if (source == null)
        {
          continue;
        }

        // The collider list is filled per source and cleared right after, so each source starts
        // from an empty list.
        source.GetComponentsInChildren(SourceColliders);
        foreach (var collider in SourceColliders)
        {
          // Whatever is already off must not be switched back on when the checks end.
          if (collider.enabled)
          {
            collider.enabled = false;
            HiddenColliders.Add(collider);
          }
        }

        SourceColliders.Clear();

        var extension = source.GetComponentInChildren<StationExtension>();
        // The extension is recorded only if Remove really took it out of the static list, so the
        // restore never adds one that was not there.
        if (extension != null && StationExtension.m_allExtensions.Remove(extension))
        {
          HiddenExtensions.Add(extension);
        }
      }
    }

    internal static void RestoreAfterPlacementChecks()
    {
      // Colliders destroyed between the hide and the restore are skipped by the null check.
      foreach (var collider in HiddenColliders)
      {
        if (collider != null)
        {
          collider.enabled = true;
        }
      }

      HiddenColliders.Clear();
      // The hidden extensions go back onto the shared list, and both records are emptied for the
      // next check.
      StationExtension.m_allExtensions.AddRange(HiddenExtensions);
      HiddenExtensions.Clear();
    }

    internal static List<GameObject> Relocate(Player player, List<ZNetView> sources,
        List<(Vector3 Position, Quaternion Rotation)> poses)
    {
      var replacements = new List<GameObject>();
      // Phase one creates every replacement before anything is destroyed. poses must have at least
      // as many entries as sources.
      for (var i = 0; i < sources.Count; i++)
      {
        var replacement = Recreate(sources[i], poses[i].Position, poses[i].Rotation);
        if (replacement == null)
        {
          // On the first failure every replacement made so far is destroyed, leaving the originals
          // untouched.
          foreach (var created in replacements)
          {
            ZNetScene.instance.Destroy(created);
          }

          return null;
        }

        replacements.Add(replacement);
      }

      // Phase two runs only once all replacements exist. It moves the selection and undo IDs to
      // the new objects, then removes the old ones.
      for (var i = 0; i < sources.Count; i++)
      {
        var piece = sources[i].GetComponent<Piece>();
        MultiCopy.ReplaceSelected(piece, replacements[i].GetComponent<Piece>());
        UndoHistory.Replaced(sources[i].GetZDO().m_uid, replacements[i].GetComponent<ZNetView>().GetZDO().m_uid);

        // Claimed first, so the destroy goes through.
        sources[i].ClaimOwnership();
        ZNetScene.instance.Destroy(sources[i].gameObject);
        // The normal placement effect, from the moved piece's own config; the remove one is played at the anchor.
        if (piece != null)
        {
          piece.m_placeEffect.Create(poses[i].Position, poses[i].Rotation, replacements[i].transform, 1f, -1,
              player.GetZDOID());
        }
      }

      return replacements;
    }

    private static GameObject Recreate(ZNetView source, Vector3 position, Quaternion rotation)
    {
      var sourceData = source.GetZDO();
      var prefabHash = sourceData.GetPrefab();
      var prefabObject = ZNetScene.instance.GetPrefab(prefabHash);
      if (prefabObject == null)
      {
        return null;
      }

      // A new ZDO at the target position takes the source's persistence, type and distance flags,
      // prefab and new rotation.
      var data = ZDOMan.instance.CreateNewZDO(position, prefabHash);
      data.Persistent = sourceData.Persistent;
      data.Type = sourceData.Type;
      data.Distant = sourceData.Distant;
      data.SetPrefab(prefabHash);
      data.SetRotation(rotation);

      // The remaining stored values come from the source's ZDO ID.
      CopyData(sourceData.m_uid, data);

      // Instantiate runs the piece's own awake on this very frame, so the ZDO and the pose must already be in place.
      GameObject instance = null;
      // These statics hand the prepared ZDO to the ZNetView that wakes during Instantiate.
      ZNetView.m_useInitZDO = true;
      ZNetView.m_initZDO = data;
      try
      {
        instance = UnityEngine.Object.Instantiate(prefabObject, position, rotation);
      }
      catch (Exception ex)
      {
        Debug.LogError($"BetterHammer: failed to move {prefabObject.name}: {ex}");
      }
      finally
      {
        // A ZDO left untaken means the new object did not pick it up.
        var denied = ZNetView.m_initZDO != null;
        // Both statics are reset even after an exception, so later instantiations do not pick up
        // this ZDO.
        ZNetView.m_initZDO = null;
        ZNetView.m_useInitZDO = false;
        if (instance == null || denied)
        {
          if (instance != null)
          {
            UnityEngine.Object.Destroy(instance);
          }
          // On failure the prepared ZDO is destroyed too, so no orphan object is left in the world
          // data.
          ZDOMan.instance.DestroyZDO(data);
          instance = null;
        }
      }

      return instance;
    }

    private static void CopyData(ZDOID from, ZDO to)
    {
      // The ID goes in at index 0. After the call, entries 1 to 7 are read in order as float,
      // Vector3, Quaternion, int, long, string and byte-array data.
      var values = new object[] { from, null, null, null, null, null, null, null, null };
      GetDataMethod.Invoke(null, values);

      foreach (var pair in Pairs<float>(values[1]))
      {
        to.Set(pair.Key, pair.Value);
      }
      foreach (var pair in Pairs<Vector3>(values[2]))
      {
        to.Set(pair.Key, pair.Value);
      }
      foreach (var pair in Pairs<Quaternion>(values[3]))
      {
        to.Set(pair.Key, pair.Value);
      }
      foreach (var pair in Pairs<int>(values[4]))
      {
        to.Set(pair.Key, pair.Value, false);
      }
      foreach (var pair in Pairs<long>(values[5]))
      {
        to.Set(pair.Key, pair.Value);
      }
      foreach (var pair in Pairs<string>(values[6]))
      {
        to.Set(pair.Key, pair.Value);
      }
      foreach (var pair in Pairs<byte[]>(values[7]))
      {
        // Byte arrays are cloned, so the new ZDO does not share an array with the old one.
        to.Set(pair.Key, (byte[])pair.Value.Clone());
      }
    }

    /// <summary>
    /// Resolved once, by name and a nine-parameter signature. First throws when the class is
    /// initialised if no such overload exists.
    /// </summary>
    private static readonly MethodInfo GetDataMethod = typeof(ZDOExtraData)
        .GetMethods(BindingFlags.Public | BindingFlags.Static)
        .First(method => method.Name == "GetData" && method.GetParameters().Length == 9);

    // ZDOExtraData hands back an enumerable of pairs, a wrapper with Item(int) / Count, or nothing at all.
    private static IEnumerable<KeyValuePair<int, T>> Pairs<T>(object values)
    {
      // Null yields nothing. A typed enumerable is passed through. Any other object is read by
      // reflection, so a wrapper with Count 3 yields Item(0), Item(1) and Item(2).
      switch (values)
      {
        case null:
          yield break;

        case IEnumerable<KeyValuePair<int, T>> direct:
          foreach (var pair in direct)
          {
            yield return pair;
          }
          break;

        default:
          var type = values.GetType();
          var count = (int)type.GetProperty("Count").GetValue(values);
          var item = type.GetProperty("Item");
          for (var i = 0; i < count; i++)
          {
            yield return (KeyValuePair<int, T>)item.GetValue(values, new object[] { i });
          }
          break;
      }
    }

    internal static bool CanMove(Player player, Piece piece, out ZNetView nview)
    {
      // nview is assigned before any check, so callers get it even when the method returns false.
      // The checks run in order, and the first that fails ends the call.
      nview = piece.GetComponent<ZNetView>();
      if (nview == null || !nview.IsValid() || !piece.m_canBeRemoved || !IsMovableKind(piece))
      {
        player.Message(MessageHud.MessageType.Center, "$betterhammer_move_cant");
        return false;
      }

      var position = piece.transform.position;
      if (Location.IsInsideNoBuildLocation(position))
      {
        player.Message(MessageHud.MessageType.Center, "$msg_nobuildzone");
        return false;
      }

      if (!PrivateArea.CheckAccess(position))
      {
        player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
        return false;
      }

      // No message is sent from here when this check fails.
      if (!player.CheckCanRemovePiece(piece))
      {
        return false;
      }

      var container = piece.GetComponentInChildren<Container>();
      if (container != null)
      {
        // Locked containers need access for the local profile's player ID. Open ones, or ones
        // flagged in use in the ZDO, are refused.
        if (!container.CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID()))
        {
          player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
          return false;
        }

        if (container.IsInUse() || nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1)
        {
          player.Message(MessageHud.MessageType.Center, "$msg_inuse");
          return false;
        }
      }

      return true;
    }

    // Only a piece with a single network object and none of these parts can be moved.
    private static bool IsMovableKind(Piece piece)
    {
      // Inactive children count too, so a piece with a second network view anywhere below it is
      // rejected.
      return piece.GetComponentsInChildren<ZNetView>(true).Length == 1 &&
          piece.GetComponentInChildren<Ship>(true) == null &&
          piece.GetComponentInChildren<Vagon>(true) == null &&
          piece.GetComponentInChildren<Character>(true) == null &&
          piece.GetComponentInChildren<ItemDrop>(true) == null &&
          piece.GetComponentInChildren<TerrainModifier>(true) == null &&
          piece.GetComponentInChildren<IRemoved>(true) == null;
    }

    internal static void BeforeSetupPlacementGhost(Player player)
    {
      // Cleared on every call, so a stale flag cannot carry over to a later ghost setup.
      _rebuild = false;

      // No rebuild is saved while paused, while GhostGroup is making its own ghosts, or for a
      // group whose GhostGroup has been taken by another owner.
      if (!Moving || _paused || GhostGroup.CreatingGhosts ||
          (MovingGroup && GhostGroup.ActiveOwner != GhostGroup.Owner.Move))
      {
        return;
      }

      // The values are saved before the player's setup resets them.
      _keptRotation = player.m_placeRotation;
      _keptSnapPoint = player.m_manualSnapPoint;
      _groupReference = MovingGroup ? GhostGroup.Reference : 0;
      _rebuild = true;
    }

    internal static void AfterSetupPlacementGhost(Player player)
    {
      // Ghost setups triggered from inside GhostGroup are ignored, and the flag is kept for the
      // outer call.
      if (GhostGroup.CreatingGhosts || !_rebuild)
      {
        return;
      }

      _rebuild = false;
      // The move ghost is restored only while the selection is still the moved prefab and every
      // source is alive. Otherwise AbortReason ends the move.
      if (!Moving || !player.InPlaceMode() || player.InRepairMode() || !SelectedIsMovedPiece(player) ||
          Sources.Exists(source => source == null || !source.IsValid()))
      {
        return;
      }

      SetUpGhost(player, _keptRotation, _keptSnapPoint, _groupReference);
    }

    // Repair mode pauses the move; leaving it resumes.
    private static void UpdatePause(Player player)
    {
      // Pausing means being in place mode with repair mode on.
      var pausing = player.InPlaceMode() && player.InRepairMode();
      if (!_paused && pausing)
      {
        _paused = true;
        _pausedRotation = player.m_placeRotation;
        _pausedSnapPoint = player.m_manualSnapPoint;
        // The last reference captured at the pickup or a ghost rebuild is what the group resumes
        // around.
        _pausedReference = MovingGroup ? _groupReference : 0;
        // A group's ghost is ended while paused. Resume builds it again from the saved reference.
        if (GhostGroup.ActiveOwner == GhostGroup.Owner.Move)
        {
          GhostGroup.End();
        }
        player.Message(MessageHud.MessageType.TopLeft, "$betterhammer_move_paused");
        return;
      }

      // Resumes only on leaving repair mode while still in place mode. If the selection changed
      // or a piece is gone meanwhile, the next abort check ends the move.
      if (!_paused || pausing || !player.InPlaceMode())
      {
        return;
      }

      // The pause is cleared even when Resume is skipped, so the next AbortReason can end the
      // move.
      _paused = false;
      if (SelectedIsMovedPiece(player) && !Sources.Exists(source => source == null || !source.IsValid()))
      {
        Resume(player);
      }
    }

    private static void Resume(Player player)
    {
      SetUpGhost(player, _pausedRotation, _pausedSnapPoint, _pausedReference);
      player.Message(MessageHud.MessageType.TopLeft, "$betterhammer_move_resumed");
    }

    /// <summary>
    /// A single piece only needs its rotation and snap point back, because the player's ghost
    /// already shows it. A group is rebuilt from the pieces' current transforms.
    /// </summary>
    private static void SetUpGhost(Player player, int rotation, int snapPoint, int reference)
    {
      player.m_placeRotation = rotation;
      if (!MovingGroup)
      {
        player.m_manualSnapPoint = snapPoint;
        return;
      }

      var parts = new List<CopyLibrary.Part>();
      foreach (var source in Sources)
      {
        var piece = source.GetComponent<Piece>();
        parts.Add(CopyLibrary.MakePart(PrefabOf(piece), piece.transform.position, piece.transform.rotation, PaintBridge.GetPaint(piece.gameObject)));
      }
      GhostGroup.Begin(player, parts, GhostGroup.Owner.Move, reference, snapPoint);
    }

    private static string AbortReason(Player player)
    {
      // Checks run in a fixed order: lost sources, lost hammer, pause (no abort), changed
      // selection, then a group ghost taken by another owner. For example, a paused move whose
      // selection changed is not aborted.
      var gone = Sources.Exists(source => source == null || !source.IsValid());
      var unequipped = !player.InPlaceMode() || !BetterHammerPlugin.IsHammerEquipped(player);

      return gone ? "$betterhammer_move_aborted_gone"
          : unequipped ? "$betterhammer_move_aborted_unequipped"
          : _paused ? null
          : !SelectedIsMovedPiece(player) ? "$betterhammer_move_aborted_selection"
          : MovingGroup && GhostGroup.ActiveOwner != GhostGroup.Owner.Move ? "$betterhammer_move_aborted"
          : null;
    }

    private static bool SelectedIsMovedPiece(Player player)
    {
      var selected = player.GetSelectedPiece();
      // The match is by prefab name, so any piece of the same prefab counts as the moved one.
      return selected != null && Utils.GetPrefabName(selected.gameObject) == _prefabName;
    }

    private static void Stop(Player player)
    {
      var stopGroup = GhostGroup.ActiveOwner == GhostGroup.Owner.Move;
      if (stopGroup)
      {
        // Before the placement ghost is rebuilt, or the shape is ended over that new ghost.
        GhostGroup.End();
      }

      // Selection and rotation are restored only if the player still holds the moved prefab.
      // Otherwise a changed selection is left as it is.
      if (player.InPlaceMode() && SelectedIsMovedPiece(player))
      {
        if (_previousPiece != null)
        {
          player.SetSelectedPiece(_previousPiece);
        }
        player.m_placeRotation = _previousRotation;
        if (stopGroup)
        {
          player.SetupPlacementGhost();
        }
      }
      else if (_paused)
      {
        if (_previousPiece != null)
        {
          // While paused in repair mode, the saved piece is handed over to be selected again after
          // repair mode.
          BetterHammerPlugin.SetRepairReturnPiece(_previousPiece);
        }
        player.m_placeRotation = _previousRotation;
      }

      // The move state is cleared the same way whichever branch ran.
      _paused = false;
      ClearHighlight();
      Sources.Clear();
      _prefabName = null;
      _previousPiece = null;
    }
  }
}
