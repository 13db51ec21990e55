// Stand-in for Unity's Physics over box colliders: rays and box overlaps against oriented boxes, on enabled
// colliders of active objects in the layer mask (triggers included, as Unity's default).
using System;

namespace UnityEngine
{
    public static class Physics
    {
        /// <summary>
        /// Both maxDistance and layerMask must be given here, while Unity's overloads default them
        /// to infinity and the default raycast layers.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero)
                return false;
            bool found = false;
            foreach (BoxCollider box in Candidates(layerMask))
            {
                box.GetBox(out Vector3 center, out Vector3 half, out Quaternion rotation);
                Quaternion inverse = Quaternion.Inverse(rotation);
                Vector3 o = inverse * (origin - center);
                Vector3 d = inverse * dir;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                int axis = -1;
                float sign = 0f;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float oi = Get(o, i), di = Get(d, i), hi = Get(half, i);
                    if (Math.Abs(di) < 1e-9f)
                    {
                        miss = Math.Abs(oi) > hi;
                        continue;
                    }
                    float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                    if (Math.Min(t1, t2) > near)
                    {
                        near = Math.Min(t1, t2);
                        axis = i;
                        sign = di > 0f ? -1f : 1f;
                    }
                    far = Math.Min(far, Math.Max(t1, t2));
                    miss = near > far;
                }
                if (miss || axis < 0 || near < 0f || near > maxDistance || (found && near >= hitInfo.distance))
                    continue;
                Vector3 normal = Vector3.zero;
                Set(ref normal, axis, sign);
                hitInfo = new RaycastHit { point = origin + dir * near, normal = rotation * normal, distance = near, collider = box };
                found = true;
            }
            return found;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask)
        {
            int count = 0;
            foreach (BoxCollider box in Candidates(mask))
            {
                if (count == results.Length)
                    break;
                box.GetBox(out Vector3 otherCenter, out Vector3 otherHalf, out Quaternion otherRotation);
                if (Overlap(center, halfExtents, orientation, otherCenter, otherHalf, otherRotation))
                    results[count++] = box;
            }
            return count;
        }

        private static System.Collections.Generic.IEnumerable<BoxCollider> Candidates(int mask)
        {
            foreach (Collider collider in Lifecycle.Colliders.ToArray())
            {
                if (collider is BoxCollider box && !box.Destroyed && box.enabled && box.Owner.activeInHierarchy && (mask & (1 << box.Owner.layer)) != 0)
                    yield return box;
            }
        }

        // Separating axis test of two oriented boxes: their 3 + 3 face axes and the 9 edge cross products.
        private static bool Overlap(Vector3 ca, Vector3 ha, Quaternion ra, Vector3 cb, Vector3 hb, Quaternion rb)
        {
            Vector3[] a = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
            Vector3[] b = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            Vector3 between = cb - ca;
            for (int i = 0; i < 15; i++)
            {
                Vector3 axis = i < 3 ? a[i] : i < 6 ? b[i - 3] : Vector3.Cross(a[(i - 6) / 3], b[(i - 6) % 3]);
                if (axis.sqrMagnitude < 1e-8f)
                    continue;
                float reach = Reach(a, ha, axis) + Reach(b, hb, axis);
                if (Math.Abs(Vector3.Dot(between, axis)) > reach + 1e-5f * axis.magnitude)
                    return false;
            }
            return true;
        }

        private static float Reach(Vector3[] axes, Vector3 half, Vector3 axis) =>
            Math.Abs(Vector3.Dot(axes[0], axis)) * half.x + Math.Abs(Vector3.Dot(axes[1], axis)) * half.y + Math.Abs(Vector3.Dot(axes[2], axis)) * half.z;

        private static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        private static void Set(ref Vector3 v, int i, float value)
        {
            if (i == 0)
                v.x = value;
            else if (i == 1)
                v.y = value;
            else
                v.z = value;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public class Collider : Component
    {
        [field: SerializeField]
        public bool enabled { get; set; } = true;
        [field: SerializeField]
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public Bounds bounds
        {
            get
            {
                // A collider that is not a box gets a zero-size bounds at its transform's position
                // here, while Unity gives the box around the collider's actual shape.
                if (!(this is BoxCollider box))
                    return new Bounds(transform.position, Vector3.zero);
                box.GetBox(out Vector3 center, out Vector3 half, out Quaternion rotation);
                Vector3 x = rotation * Vector3.right, y = rotation * Vector3.up, z = rotation * Vector3.forward;
                var extents = new Vector3(
                    Math.Abs(x.x) * half.x + Math.Abs(y.x) * half.y + Math.Abs(z.x) * half.z,
                    Math.Abs(x.y) * half.x + Math.Abs(y.y) * half.y + Math.Abs(z.y) * half.z,
                    Math.Abs(x.z) * half.x + Math.Abs(y.z) * half.y + Math.Abs(z.z) * half.z);
                return new Bounds(center, extents * 2f);
            }
        }
    }

    public class BoxCollider : Collider
    {
        [field: SerializeField]
        public Vector3 center { get; set; }
        [field: SerializeField]
        public Vector3 size { get; set; } = Vector3.one;

        internal void GetBox(out Vector3 worldCenter, out Vector3 half, out Quaternion rotation)
        {
            Vector3 scale = transform.lossyScale;
            worldCenter = transform.TransformPoint(center);
            rotation = transform.rotation;
            half = new Vector3(Math.Abs(scale.x * size.x), Math.Abs(scale.y * size.y), Math.Abs(scale.z * size.z)) * 0.5f;
        }
    }

    /// <summary>
    /// This has no members here and nothing is simulated, while Unity's Rigidbody carries mass,
    /// velocity and forces.
    /// </summary>
    public class Rigidbody : Component
    {
    }
}
