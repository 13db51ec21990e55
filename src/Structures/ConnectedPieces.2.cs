/*
 * Collects the pieces physically joined to a starting piece with a breadth-first walk. Each solid
 * collider of a piece is turned into a slightly enlarged box, and the physics scene is queried on
 * the piece layers for overlaps. Every newly met piece that has a valid network view is appended
 * to the same list the loop is still walking. The walk stops early at the configured limit and
 * reports this through the out flag. The overlap buffer and collider list are static and shared by
 * every call.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using UnityEngine;

namespace BetterHammer.Structures
{
    /// <summary>Finds the pieces that are joined to a piece.</summary>
    internal static class ConnectedPieces
    {
        /// <summary>
        /// Shared overlap buffer; each OverlapBoxNonAlloc query writes at most its 512 slots.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[512];
        /// <summary>
        /// Shared list for the colliders of the piece being expanded; it is cleared before each
        /// fill and on both returns.
        /// </summary>
        private static readonly List<Collider> Colliders = new();

        /// <summary>
        /// Added to every half-extent, so colliders up to 0.15 units apart on an axis still overlap
        /// and count as joined.
        /// </summary>
        private const float Margin = 0.15f;

        /// <summary>
        /// Built lazily by the first Find; 0 means not built yet.
        /// </summary>
        private static int _mask;
        private static ConfigEntry<int> _maxPieces;
        /// <summary>
        /// Is 1000 before BindConfig has run; a configured 0 or negative value becomes 1.
        /// </summary>
        internal static int MaxPieces => _maxPieces != null ? Mathf.Max(1, _maxPieces.Value) : 1000;

        public static void BindConfig(ConfigFile config)
        {
            _maxPieces = config.Bind("Copying", "Max Connected Pieces", 1000, "The most pieces selecting or deselecting connected pieces looks at in one go, so a click on a large build can't freeze the game.");
        }

        /// <summary>
        /// The pieces connected to <paramref name="start"/>: everything that touches it or reaches it
        /// through pieces that touch it.
        /// </summary>
        internal static List<Piece> Find(Piece start, out bool limited)
        {
            if (_mask == 0)
                _mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small");

            var maxPieces = MaxPieces;
            limited = false;
            var result = new List<Piece> { start };
            var found = new HashSet<Piece> { start };

            // The result list doubles as the queue: the bound rereads Count, so pieces appended
            // during the pass are expanded in turn.
            for (var i = 0; i < result.Count; i++)
            {
                var piece = result[i];
                // Unity's overloaded null check also skips a piece whose object has been
                // destroyed.
                if (piece == null)
                    continue;

                Colliders.Clear();
                // Passing false leaves out colliders on inactive children.
                piece.GetComponentsInChildren(false, Colliders);

                foreach (var collider in Colliders)
                {
                    if (!IsSolid(collider))
                        continue;

                    GetBox(collider, out var center, out var halfSize, out var rotation);
                    var count = Physics.OverlapBoxNonAlloc(center, halfSize, Hits, rotation, _mask);
                    for (var j = 0; j < count; j++)
                    {
                        if (!IsSolid(Hits[j]))
                            continue;

                        var near = Hits[j].GetComponentInParent<Piece>();
                        // Add returns false for a piece already seen, and start is seeded in the
                        // set, so no piece is queued twice; a piece rejected below also stays in
                        // the set and is not tried again.
                        if (near == null || !found.Add(near))
                            continue;

                        var view = near.GetComponent<ZNetView>();
                        if (view is null || !view.IsValid())
                            continue;

                        // The limit is checked before adding. With a limit of 3, start plus two
                        // neighbours fit, and the third new neighbour sets limited and returns
                        // those 3.
                        if (result.Count >= maxPieces)
                        {
                            limited = true;
                            Colliders.Clear();
                            return result;
                        }

                        result.Add(near);
                    }
                }
            }

            Colliders.Clear();
            return result;
        }

        private static bool IsSolid(Collider collider)
        {
            // Disabled colliders, triggers and colliders on a rigidbody are ignored, both on the
            // piece being expanded and among the hits.
            return collider != null && collider.enabled && !collider.isTrigger && collider.attachedRigidbody == null;
        }

        /// <summary>A box around the collider, a little larger than it.</summary>
        private static void GetBox(Collider collider, out Vector3 center, out Vector3 halfSize, out Quaternion rotation)
        {
            // A box collider gets an oriented box matching its own. For example, size (2,1,1) at
            // lossyScale (1,1,1) gives half-size (1,0.5,0.5), and (1.15,0.65,0.65) after the
            // margin. Abs keeps a negative scale from producing a negative extent.
            if (collider is BoxCollider box)
            {
                var transform = box.transform;
                var scale = transform.lossyScale;
                center = transform.TransformPoint(box.center);
                rotation = transform.rotation;
                halfSize = new Vector3(Mathf.Abs(scale.x * box.size.x), Mathf.Abs(scale.y * box.size.y), Mathf.Abs(scale.z * box.size.z)) * 0.5f;
            }
            else
            {
                // Other shapes use their world axis-aligned bounds, hence the identity rotation;
                // this box can be larger than the shape itself.
                var bounds = collider.bounds;
                center = bounds.center;
                rotation = Quaternion.identity;
                halfSize = bounds.extents;
            }
            halfSize += Vector3.one * Margin;
        }
    }
}
