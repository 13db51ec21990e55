using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Globalization;
using UnityEngine;

namespace BetterHammer.Structures
{
    /// <summary>
    /// Pieces that are placed together from one hammer action: a saved copy, or a
    /// selection picked up with move mode. One of them is the reference the player
    /// aims with; the rest sit at their offsets from it and share its tilt.
    ///
    /// Tab cycles through the snap points of every ghost; with Shift held it moves
    /// on to the next ghost instead.
    /// </summary>
    internal static class GhostGroup
    {
        /// <summary>
        /// None while no group is active; End resets it.
        /// </summary>
        internal enum Owner { None, Copy, Move }
        /// <summary>Who the current group of ghosts belongs to.</summary>
        internal static Owner ActiveOwner { get; private set; }

        /// <summary>
        /// Ghost is null for the reference, whose ghost the player holds as the placement ghost.
        /// </summary>
        private sealed class Member { public CopyLibrary.Part Part; public GameObject Ghost; }
        private static readonly List<Member> Members = new List<Member>();
        // Any value but Time.frameCount while idle, so the first cycle isn't skipped.
        private static int _snapFrame = -10;

        internal static bool Active => Members.Count > 0;
        internal static int Count => Members.Count;

        /// <summary>While ghosts are being created, this holds whichever prefab the
        /// current one is built from.</summary>
        internal static bool CreatingGhosts { get; private set; }
        /// <summary>
        /// Null except while CreateGhost runs SetupPlacementGhost.
        /// </summary>
        internal static GameObject PrefabOverride { get; private set; }

        /// <summary>
        /// Index into Members of the part the player aims with.
        /// </summary>
        internal static int Reference { get; private set; }

        /// <param name="reference">Which of <paramref name="parts"/> the player aims with at
        /// first.</param>
        /// <param name="snapPoint">The snap point that part is aimed at, or -1.</param>
        internal static void Begin(Player player, IList<CopyLibrary.Part> parts, Owner owner, int reference = 0, int snapPoint = -1)
        {
            // Any previous group's ghosts are destroyed first.
            End();

            // SetupPlacementGhost would destroy its predecessor (and every ghost we keep).
            if (player.m_placementGhost != null) { UnityEngine.Object.Destroy(player.m_placementGhost); player.m_placementGhost = null; }

            int rotationBefore = player.m_placeRotation;
            CreatingGhosts = true;
            try
            {
                foreach (CopyLibrary.Part part in parts)
                    Members.Add(new Member { Part = part, Ghost = CreateGhost(player, part.Prefab) });
            }
            finally { CreatingGhosts = false; PrefabOverride = null; }
            // Creating the ghosts leaves the player's rotation as it was.
            player.m_placeRotation = rotationBefore;

            ActiveOwner = owner;
            // A bad index falls back to the first part. The snap point is dropped with it, since
            // it indexed the other part's points.
            if (reference < 0 || reference >= Members.Count) { reference = 0; snapPoint = -1; }
            UseAsReference(player, reference);
            player.m_manualSnapPoint = snapPoint; // after the swap: it indexes the active ghost's snap points
        }

        internal static void End()
        {
            // The reference's ghost is null here; the player's placement ghost is left to the
            // game.
            foreach (Member member in Members)
                if (member.Ghost != null) UnityEngine.Object.Destroy(member.Ghost);
            Members.Clear();
            ActiveOwner = Owner.None;
        }

        internal static List<(Vector3 position, Quaternion rotation)> Poses(Player player)
        {
            List<(Vector3, Quaternion)> poses = new List<(Vector3, Quaternion)>();
            foreach (Member member in Members)
            {
                // The reference has no ghost of its own, so its pose is read from the player's
                // placement ghost.
                Transform ghost = member.Ghost != null ? member.Ghost.transform : player.m_placementGhost.transform;
                poses.Add((ghost.position, ghost.rotation));
            }
            return poses;
        }

        /// <summary>The rotation step that a ghost's current rotation corresponds to.</summary>
        internal static int RotationSteps(Player player, Quaternion rotation) =>
            Mathf.RoundToInt(rotation.eulerAngles.y / player.m_placeRotationDegrees);

        /// <summary>A ghost by the game's own means. It is taken away from the player
        /// and deactivated until it's needed.</summary>
        private static GameObject CreateGhost(Player player, Piece prefab)
        {
            // Set only around this one call.
            PrefabOverride = prefab.gameObject;
            player.SetupPlacementGhost();
            PrefabOverride = null;

            GameObject vanilla = player.m_placementGhost;
            // Taken from the player so the next SetupPlacementGhost doesn't destroy it.
            player.m_placementGhost = null;
            if (vanilla != null) vanilla.SetActive(false);
            return vanilla;
        }

        private static void UseAsReference(Player player, int index)
        {
            Member member = Members[index];
            player.m_placementGhost = member.Ghost;
            if (player.m_placementGhost != null) player.m_placementGhost.SetActive(true);
            member.Ghost = null; // the reference's ghost is the player's placement ghost
            Reference = index;
        }

        /// <summary>Picks another part: its ghost already holds its own spot and tilt, so
        /// nothing moves, and its yaw step becomes the player's.</summary>
        private static void SwitchReference(Player player, int index)
        {
            GameObject old = player.m_placementGhost;
            // The current rotation with the part's saved rotation removed. For example, a part
            // saved at yaw 90 whose ghost now shows yaw 180 gives a tilt of yaw 90.
            Quaternion tilt = old != null ? old.transform.rotation * Quaternion.Inverse(Members[Reference].Part.Rotation) : Quaternion.identity;

            // The old reference becomes an ordinary member, hidden until AfterUpdatePlacementGhost
            // moves it.
            Members[Reference].Ghost = old;
            if (old != null) old.SetActive(false);
            player.m_placementGhost = null;
            UseAsReference(player, index);

            // `tilt` already holds the old part's tilt, so put it back onto the new one.
            player.m_placeRotation = RotationSteps(player, tilt * Members[index].Part.Rotation);
        }

        /// <summary>
        /// Cycles the snap point the group is aimed with, at most once a frame.
        /// </summary>
        internal static void BeforeUpdatePlacementGhost(Player player)
        {
            // At most one step per frame, even if this runs more than once in a frame.
            if (!Active || player.m_placementGhost == null || _snapFrame == Time.frameCount) return;

            // No cycling while the alt keys are held, the build menu or large map is open, or the
            // console or chat has focus.
            if (ZInput.GetButton("JoyAltKeys") || Hud.IsPieceSelectionVisible() || (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())) return;

            int step = 0;
            if (ZInput.GetButtonDown("TabRight")) step = 1;
            else if (ZInput.GetButtonDown("TabLeft")) step = -1;
            if (step == 0) return;

            // Recorded only when a step is taken.
            _snapFrame = Time.frameCount;

            // Adding Count keeps the wrap non-negative. For example, 3 members, reference 0 and
            // step -1 give (0-1+3)%3 = 2.
            int piece = Reference;
            int point = player.m_manualSnapPoint;
            // Shift moves on to the next ghost, at its first snap point if it has one.
            if (BetterHammerPlugin.ShiftHeld()) { piece = (piece + step + Members.Count) % Members.Count; point = Members[piece].Part.SnapCount > 0 ? 0 : -1; }
            else NextSnapPoint(ref piece, ref point, step);
            // Switched before the snap point is set, since that point indexes the new reference's
            // snap points.
            if (piece != Reference) SwitchReference(player, piece);
            player.m_manualSnapPoint = point - step;

            // The index is shown counting from 1.
            player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$betterhammer_copy_reference", Localization.instance.Localize(Members[piece].Part.Prefab.m_name), (piece + 1).ToString(CultureInfo.InvariantCulture), Members.Count.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>Every snap point of every ghost, one ring; past the last comes
        /// auto-snap, then the first part again.</summary>
        private static void NextSnapPoint(ref int piece, ref int point, int step)
        {
            // Slot 0 is auto-snap. For example, parts with 2 and 1 snap points give
            // (-1,-1),(0,0),(0,1),(1,0).
            List<(int piece, int point)> ring = new List<(int piece, int point)> { (-1, -1) };
            for (int i = 0; i < Members.Count; i++)
                for (int p = 0; p < Members[i].Part.SnapCount; p++)
                    ring.Add((i, p));

            // With no manual point the cycle starts from the auto-snap slot.
            int current = point < 0 ? 0 : ring.IndexOf((piece, point));
            if (current < 0) current = 0; // the reference's own point isn't part of the group any more
            (int piece, int point) next = ring[(current + step + ring.Count) % ring.Count];
            // Landing on auto-snap keeps the current reference.
            if (next.piece >= 0) piece = next.piece;
            point = next.point;
        }

        /// <summary>
        /// Moves every other ghost to its offset from the reference, with the
        /// reference's tilt, and turns placement invalid when any of them stands in a
        /// no-build location or a warded area.
        /// </summary>
        internal static void AfterUpdatePlacementGhost(Player player, bool flashGuardStone)
        {
            if (!Active) return;

            GameObject reference = player.m_placementGhost;
            bool visible = reference != null && reference.activeSelf;
            Player.PlacementStatus candidate = player.m_placementStatus;
            // Other parts don't snap to the ground themselves, so the reference's
            // roll or pitch belongs to the whole group.
            Quaternion tilt = reference != null ? reference.transform.rotation * Quaternion.Inverse(Members[Reference].Part.Rotation) : Quaternion.identity;
            // Offsets are stored from the first piece, so each member is placed relative to the
            // reference's own offset.
            Vector3 aimed = Members[Reference].Part.Position;

            foreach (Member member in Members)
            {
                if (member.Ghost == null) continue; // the reference's ghost is the player's own

                // Shown and hidden together with the reference.
                member.Ghost.SetActive(visible);
                if (!visible) continue;

                // For example, a reference at (100,0,100) with offset (0,0,0) and a member offset
                // of (2,1,0) put the member at (102,1,100) with no tilt.
                Vector3 position = reference.transform.position + tilt * (member.Part.Position - aimed);
                member.Ghost.transform.SetPositionAndRotation(position, tilt * member.Part.Rotation);

                // Only the first failing check counts, but every ghost is still moved.
                if (candidate != Player.PlacementStatus.Valid) continue;
                if (Location.IsInsideNoBuildLocation(position)) candidate = Player.PlacementStatus.NoBuildZone;
                else if (!PrivateArea.CheckAccess(position, 0f, flashGuardStone, false)) candidate = Player.PlacementStatus.PrivateZone;
            }

            // While hidden, the game's own status is left unchanged.
            if (!visible) return;

            // Changed only when a member made placement invalid; this also marks the reference
            // ghost invalid.
            if (candidate != player.m_placementStatus)
            {
                player.m_placementStatus = candidate;
                player.SetPlacementGhostValid(false);
            }

            // The other ghosts take the same highlight as the reference.
            bool checkPassed = candidate == Player.PlacementStatus.Valid;
            foreach (Member member in Members)
            {
                Piece piece = member.Ghost != null ? member.Ghost.GetComponent<Piece>() : null;
                if (piece != null) piece.SetInvalidPlacementHeightlight(!checkPassed);
            }
        }
    }
}
