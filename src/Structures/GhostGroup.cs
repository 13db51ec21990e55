using System.Collections.Generic;
using System.Globalization;
using BetterHammer.Core;
using UnityEngine;

namespace BetterHammer.Structures
{
    /// <summary>
    /// Shows a Copy or Move selection while aiming in build mode: the first selected
    /// piece, kept in the player's placement-ghost slot (so the preview, thumbnail and
    /// placement logic behave exactly like a single piece), with one extra ghost per
    /// remaining piece placed at its saved offset from it. All of them share that
    /// placement, rotation and valid/invalid handling, and the reference piece and
    /// snap point can be cycled through with TabLeft/TabRight.
    /// </summary>
    internal static class GhostGroup
    {
        internal enum Owner { None, Copy, Move }

        private sealed class Member
        {
            public CopyLibrary.Part Part;
            /// <summary>The extra ghost for this piece. Null for the reference piece, whose ghost lives in Player.m_placementGhost.</summary>
            public GameObject Ghost;
        }

        private static readonly List<Member> Members = new List<Member>();
        /// <summary>
        /// Time.frameCount is never negative, so -10 never matches a frame, and the first press is
        /// always handled.
        /// </summary>
        private static int _snapFrame = -10;

        internal static Owner ActiveOwner { get; private set; }
        internal static bool Active => Members.Count > 0;
        internal static int Count => Members.Count;

        internal static bool CreatingGhosts { get; private set; }

        /// <summary>Prefab to build a ghost from while <see cref="CreatingGhosts"/>.</summary>
        internal static GameObject PrefabOverride { get; private set; }

        /// <summary>Index into the member list of the reference piece whose ghost is currently in the player's placement-ghost slot.</summary>
        internal static int Reference { get; private set; }

        /// <summary>Shows the selection, replacing Player.m_placementGhost with the reference piece's ghost.</summary>
        internal static void Begin(Player player, IList<CopyLibrary.Part> parts, Owner owner, int reference = 0, int snapPoint = -1)
        {
            End();
            if (player.m_placementGhost != null)
            {
                Object.Destroy(player.m_placementGhost);
                player.m_placementGhost = null;
            }

            var rotationSteps = player.m_placeRotation;
            CreatingGhosts = true;
            // The finally block clears the override flags even if building a ghost throws.
            try
            {
                foreach (var part in parts)
                {
                    var ghost = CreateGhost(player, part.Prefab);
                    PaintBridge.ShowOnGhost(ghost, part.Paint);
                    Members.Add(new Member { Part = part, Ghost = ghost });
                }
            }
            finally
            {
                CreatingGhosts = false;
                PrefabOverride = null;
            }

            // SetupPlacementGhost can change the rotation; the selection keeps its own.
            player.m_placeRotation = rotationSteps;

            ActiveOwner = owner;
            // The snap point belongs to the requested piece, so it is dropped when that piece is
            // out of range. Parts must hold at least one part.
            if (reference < 0 || reference >= Members.Count)
            {
                reference = 0;
                snapPoint = -1;
            }
            UseAsReference(player, reference);
            player.m_manualSnapPoint = snapPoint;
        }

        internal static void End()
        {
            foreach (var member in Members)
            {
                if (member.Ghost != null) Object.Destroy(member.Ghost);
            }
            Members.Clear();
            ActiveOwner = Owner.None;
        }

        /// <summary>World position and rotation of each member's ghost, in the order the parts were given, for committing the selection.</summary>
        internal static List<(Vector3 Position, Quaternion Rotation)> Poses(Player player)
        {
            var poses = new List<(Vector3, Quaternion)>();
            foreach (var member in Members)
            {
                // The reference member has no own ghost and uses the player's slot, which must be
                // set.
                var transform = member.Ghost != null ? member.Ghost.transform : player.m_placementGhost.transform;
                poses.Add((transform.position, transform.rotation));
            }
            return poses;
        }

        /// <summary>Number of placement rotation steps matching the rotation's yaw.</summary>
        internal static int RotationSteps(Player player, Quaternion rotation) =>
            Mathf.RoundToInt(rotation.eulerAngles.y / player.m_placeRotationDegrees);

        private static GameObject CreateGhost(Player player, Piece prefab)
        {
            // SetupPlacementGhost reads PrefabOverride, so it builds this prefab instead of the
            // selected piece.
            PrefabOverride = prefab.gameObject;
            player.SetupPlacementGhost();
            PrefabOverride = null;

            var ghost = player.m_placementGhost;
            // Taken out of the slot so this member owns the ghost and the next call builds a fresh
            // one.
            player.m_placementGhost = null;
            if (ghost != null) ghost.SetActive(false);
            return ghost;
        }

        private static void UseAsReference(Player player, int index)
        {
            var member = Members[index];
            player.m_placementGhost = member.Ghost;
            if (player.m_placementGhost != null) player.m_placementGhost.SetActive(true);
            // A null Ghost marks the reference, so End and the follow loop skip the ghost now
            // owned by the player slot.
            member.Ghost = null;
            Reference = index;
        }

        private static void SwitchReference(Player player, int index)
        {
            // Keep the rotation added on top of the current reference's saved one
            // and reapply it to the new reference.
            var ghost = player.m_placementGhost;
            // The rotation added on top of the reference's saved rotation. Multiplying it by
            // another member's saved rotation gives that member's current rotation.
            var tilt = ghost != null ? ghost.transform.rotation * Quaternion.Inverse(Members[Reference].Part.Rotation) : Quaternion.identity;

            // The old reference's ghost goes back to its member, hidden, to be positioned as an
            // extra ghost again.
            Members[Reference].Ghost = ghost;
            if (ghost != null) ghost.SetActive(false);
            player.m_placementGhost = null;

            UseAsReference(player, index);
            // Only yaw survives, rounded to whole steps. With 22.5-degree steps, a yaw of 95
            // degrees becomes 4 steps (90 degrees).
            player.m_placeRotation = RotationSteps(player, tilt * Members[index].Part.Rotation);
        }

        // ----- per-frame work -----------------------------------------------------

        /// <summary>
        /// Piece-cycling and reference-switching are done here, before placement and
        /// snapping, so this frame's placement and snap already use the new
        /// reference ghost.
        /// </summary>
        internal static void BeforeUpdatePlacementGhost(Player player)
        {
            if (!Active || player.m_placementGhost == null || _snapFrame == Time.frameCount) return;

            if (ZInput.GetButton("JoyAltKeys")) return;
            if (Hud.IsPieceSelectionVisible()) return;
            if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) return;
            if (Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())) return;

            var step = 0;
            if (ZInput.GetButtonDown("TabRight")) step = 1;
            else if (ZInput.GetButtonDown("TabLeft")) step = -1;
            if (step == 0) return;

            // Records this frame so a second call in the same frame cannot cycle twice.
            _snapFrame = Time.frameCount;
            var piece = Reference;
            var point = player.m_manualSnapPoint;

            if (BetterHammerPlugin.ShiftHeld())
            {
                // Cycle the reference piece, landing on its first snap point.
                piece = (piece + step + Members.Count) % Members.Count;
                point = Members[piece].Part.SnapCount > 0 ? 0 : -1;
            }
            else
            {
                NextSnapPoint(ref piece, ref point, step);
            }

            if (piece != Reference) SwitchReference(player, piece);
            // Stored one step back so that a later +step for this same button press ends on point;
            // for example, point 2 with TabRight is stored as 1.
            player.m_manualSnapPoint = point - step;

            // The index is shown 1-based, for example "2" of "5".
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$betterhammer_copy_reference",
                    Localization.instance.Localize(Members[piece].Part.Prefab.m_name),
                    (piece + 1).ToString(CultureInfo.InvariantCulture),
                    Members.Count.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>Next snap point over all members in order, with point -1, the piece's own position, first.</summary>
        private static void NextSnapPoint(ref int piece, ref int point, int step)
        {
            var order = new List<(int, int)> { (-1, -1) };
            for (var i = 0; i < Members.Count; i++)
            {
                for (var sp = 0; sp < Members[i].Part.SnapCount; sp++) order.Add((i, sp));
            }

            // A point below zero maps to entry 0, the (-1,-1) own-position entry. A pair that is
            // not in the list also falls back to 0.
            var current = point < 0 ? 0 : order.IndexOf((piece, point));
            if (current < 0) current = 0;
            var (nextPiece, nextPoint) = order[(current + step + order.Count) % order.Count];
            // A piece of -1 keeps the current reference, so only the snap point becomes -1.
            if (nextPiece >= 0) piece = nextPiece;
            point = nextPoint;
        }

        internal static void AfterUpdatePlacementGhost(Player player, bool flashGuardStone)
        {
            if (!Active) return;

            var reference = player.m_placementGhost;
            var visible = reference != null && reference.activeSelf;
            var status = player.m_placementStatus;
            var tilt = reference != null ? reference.transform.rotation * Quaternion.Inverse(Members[Reference].Part.Rotation) : Quaternion.identity;
            var referenceSaved = Members[Reference].Part.Position;

            foreach (var member in Members)
            {
                if (member.Ghost == null) continue;
                member.Ghost.SetActive(visible);
                if (!visible) continue;

                // The saved offset from the reference is turned by tilt. An offset of (2,0,0)
                // under a 90-degree yaw tilt moves to about (0,0,-2) from the reference ghost.
                var position = reference.transform.position + tilt * (member.Part.Position - referenceSaved);
                member.Ghost.transform.SetPositionAndRotation(position, tilt * member.Part.Rotation);

                // Only a Valid status is downgraded, so the first failing member decides the
                // reason, and an existing failure is kept.
                if (status == Player.PlacementStatus.Valid)
                {
                    if (Location.IsInsideNoBuildLocation(position))
                    {
                        status = Player.PlacementStatus.NoBuildZone;
                    }
                    else if (!PrivateArea.CheckAccess(position, 0f, flashGuardStone))
                    {
                        status = Player.PlacementStatus.PrivateZone;
                    }
                }
            }

            // With the reference hidden, the extra ghosts were hidden too, and the status is left
            // as it is.
            if (!visible) return;

            // The player's status and ghost colouring are touched only when a member changed the
            // result.
            if (status != player.m_placementStatus)
            {
                player.m_placementStatus = status;
                player.SetPlacementGhostValid(valid: false);
            }

            var valid = status == Player.PlacementStatus.Valid;
            foreach (var member in Members)
            {
                var piece = member.Ghost != null ? member.Ghost.GetComponent<Piece>() : null;
                if (piece != null) piece.SetInvalidPlacementHeightlight(!valid);
            }
        }
    }
}
