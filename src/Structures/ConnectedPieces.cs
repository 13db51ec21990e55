/*
 * Collects, breadth-first, the building pieces that touch a start piece through their solid
 * colliders, and the pieces touching those in turn, up to a configurable count. Each solid
 * collider is widened by a small margin and searched with a physics box overlap. Hits are mapped
 * to their parent pieces, de-duplicated and filtered before they are queued. The collider and hit
 * buffers are shared statics, so one call must finish before another starts.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BetterHammer.Structures;

/// <summary>
/// Finds the pieces connected to a piece: those whose solid colliders touch its own, slightly enlarged, and the
/// pieces connected to those in turn.
/// </summary>
internal static class ConnectedPieces
{
    /// <summary>
    /// Added to each half size of the box searched around a collider, so pieces that sit just apart still count
    /// as touching.
    /// </summary>
    private const float Margin = 0.15f;

    /// <summary>The layers searched for connected pieces.</summary>
    private static int _mask;

    /// <summary>
    /// Most pieces taken in one go, so a click on a large build can't freeze the game.
    /// </summary>
    internal static int MaxPieces => _maxPieces == null ? 1000 : Mathf.Max(1, _maxPieces.Value);
    /// <summary>
    /// Bound by BindConfig; while it is unbound, MaxPieces falls back to 1000, and values under 1
    /// are raised to 1.
    /// </summary>
    private static ConfigEntry<int>? _maxPieces;

    public static void BindConfig(ConfigFile config) =>
        _maxPieces = config.Bind("Copying", "Max Connected Pieces", 1000,
            "The most pieces selecting or deselecting connected pieces looks at in one go, so a click on a large build can't freeze the game.");

    /// <summary>
    /// The connected pieces, start first. Pieces that through rejects are neither taken nor searched from.
    /// limited is set when the search stopped at MaxPieces pieces.
    /// </summary>
    internal static List<Piece> Find(Piece start, out bool limited, Func<Piece, bool>? through = null)
    {
        // The mask is looked up on the first call and kept.
        if (_mask == 0) _mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small");
        var max = MaxPieces;
        limited = false;

        // result doubles as the queue: index walks it while new pieces are appended, giving
        // breadth-first order with start at 0.
        var result = new List<Piece> { start };
        var seen = new HashSet<Piece> { start };
        for (var index = 0; index < result.Count; index++)
        {
            var piece = result[index];
            // A piece destroyed after it was queued compares equal to null and is skipped.
            if (piece == null) continue;

            Colliders.Clear();
            // Refilled for each piece and cleared before every return, so it holds no references
            // between calls.
            piece.GetComponentsInChildren(Colliders);
            foreach (var collider in Colliders)
            {
                if (!IsSolid(collider)) continue;
                GetBox(collider, out var center, out var halfSize, out var rotation);

                // Hits holds 512 colliders, so overlaps beyond that within one box are not
                // reported.
                var count = Physics.OverlapBoxNonAlloc(center, halfSize, Hits, rotation, _mask);
                for (var hit = 0; hit < count; hit++)
                {
                    if (!IsSolid(Hits[hit])) continue;
                    var other = Hits[hit].GetComponentInParent<Piece>();
                    // seen records a piece before the network and through checks, so a piece
                    // rejected once is never tested again from another neighbour.
                    if (other == null || !seen.Add(other)) continue;
                    var network = other.GetComponent<ZNetView>();
                    if (network == null || !network.IsValid()) continue;
                    if (through != null && !through(other)) continue;
                    // The limit counts start as well: with MaxPieces at 1 and one qualifying
                    // neighbour, only start comes back and limited is true.
                    if (result.Count >= max) { limited = true; Colliders.Clear(); return result; }
                    result.Add(other);
                }
            }
        }
        Colliders.Clear();
        return result;
    }

    /// <summary>
    /// An enabled collider that is no trigger and has no rigidbody of its own.
    /// </summary>
    private static bool IsSolid(Collider? collider) =>
        collider != null && collider.enabled && !collider.isTrigger && collider.attachedRigidbody == null;

    private static readonly Collider[] Hits = new Collider[512];
    private static readonly List<Collider> Colliders = new();

    /// <summary>
    /// The box to search around a collider: a box collider's own rotated box, any other collider's bounds,
    /// each widened by Margin.
    /// </summary>
    private static void GetBox(Collider collider, out Vector3 center, out Vector3 halfSize, out Quaternion rotation)
    {
        if (collider is BoxCollider box)
        {
            var transform = box.transform;
            var scale = transform.lossyScale;
            center = transform.TransformPoint(box.center);
            rotation = transform.rotation;
            // Example: a 2 × 1 × 0.2 box at scale (1, 1, -1) gives half sizes of 1, 0.5 and 0.1;
            // Abs keeps a mirrored scale from making them negative.
            halfSize = new Vector3(Mathf.Abs(scale.x * box.size.x), Mathf.Abs(scale.y * box.size.y), Mathf.Abs(scale.z * box.size.z)) * 0.5f;
        }
        else
        {
            // Other shapes use their world-axis bounds, which for a rotated collider cover more
            // than the shape itself.
            var bounds = collider.bounds;
            center = bounds.center;
            rotation = Quaternion.identity;
            halfSize = bounds.extents;
        }
        // Adds 0.15 to each half size, so the 1, 0.5, 0.1 box searches 1.15, 0.65, 0.25.
        halfSize += Vector3.one * Margin;
    }
}
