using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BetterHammer.Structures;

// Finds pieces connected to a piece, as collider touching, used to select or deselect connected pieces
internal static class ConnectedPieces
{
  // Grown to more than the collider's bounds, to connect pieces whose colliders only just touch
  private const float Margin = 0.15f;

  // Reused between calls to not make garbage
  private static readonly Collider[] Hits = new Collider[512];
  /// <summary>
  /// Shared across calls, so Find must not be called again while it is running.
  /// </summary>
  private static readonly List<Collider> Colliders = [];
  private static int _mask;
  private static ConfigEntry<int> _maxPieces;
  /// <summary>
  /// Falls back to 1000 before BindConfig, and clamps config values below 1 to 1.
  /// </summary>
  internal static int MaxPieces => _maxPieces == null ? 1000 : Mathf.Max(1, _maxPieces.Value);

  public static void BindConfig(ConfigFile config)
  {
    _maxPieces = config.Bind("Copying", "Max Connected Pieces", 1000,
      "The most pieces selecting or deselecting connected pieces looks at in one go, so a click on a large build can't freeze the game.");
  }

  internal static List<Piece> Find(Piece start, out bool limited)
  {
    // Looked up once and cached, 0 meaning not looked up yet.
    if (_mask == 0) _mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small");

    int max = MaxPieces;
    limited = false;

    // result doubles as the breadth first queue, and seen keeps any piece from being queued twice,
    // start included.
    List<Piece> result = [start];
    HashSet<Piece> seen = [start];
    for (int i = 0; i < result.Count; i++)
    {
      Piece piece = result[i];
      // Pieces destroyed since being queued compare equal to null and are skipped.
      if (piece == null) continue;

      // All of the piece's active colliders, including those on child objects
      Colliders.Clear();
      piece.GetComponentsInChildren(false, Colliders);
      foreach (Collider collider in Colliders)
      {
        if (!IsSolid(collider)) continue;

        GetBox(collider, out Vector3 center, out Vector3 halfSize, out Quaternion rotation);
        // At most 512 hits per box are returned; further overlaps are not seen for that collider.
        int count = Physics.OverlapBoxNonAlloc(center, halfSize, Hits, rotation, _mask);
        for (int j = 0; j < count; j++)
        {
          Collider other = Hits[j];
          if (!IsSolid(other)) continue; // E.g. trigger areas

          Piece connected = other.GetComponentInParent<Piece>();
          if (connected == null || !seen.Add(connected)) continue;

          // Only pieces with a valid network view
          ZNetView nview = connected.GetComponent<ZNetView>();
          if (nview == null || !nview.IsValid()) continue;

          // Capping the search by the pieces found, rather than colliders checked
          if (result.Count >= max)
          {
            // The start piece counts towards max, so with max 1 only the start is returned,
            // flagged as limited.
            limited = true;
            // Cleared so the shared list holds no colliders between calls.
            Colliders.Clear();
            return result;
          }
          result.Add(connected);
        }
      }
    }
    Colliders.Clear();
    return result;
  }

  private static bool IsSolid(Collider collider) =>
    collider != null && collider.enabled && !collider.isTrigger && collider.attachedRigidbody == null;

  // Box colliders keep their rotation, other colliders use their world bounds
  private static void GetBox(Collider collider, out Vector3 center, out Vector3 halfSize, out Quaternion rotation)
  {
    if (collider is BoxCollider box)
    {
      Transform transform = box.transform;
      Vector3 scale = transform.lossyScale;
      center = transform.TransformPoint(box.center);
      rotation = transform.rotation;
      // Abs keeps half sizes positive under negative scale.
      halfSize = new Vector3(Mathf.Abs(scale.x * box.size.x), Mathf.Abs(scale.y * box.size.y), Mathf.Abs(scale.z * box.size.z)) * 0.5f;
    }
    else
    {
      Bounds bounds = collider.bounds;
      center = bounds.center;
      // World bounds are axis aligned, so no rotation is needed.
      rotation = Quaternion.identity;
      halfSize = bounds.extents;
    }
    // The margin is in world units, added after scaling, e.g. half size 1 x 0.5 x 1 becomes 1.15 x
    // 0.65 x 1.15.
    halfSize += Vector3.one * Margin;
  }
}
