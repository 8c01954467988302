// Stand-in for the UnityEngine engine's physics queries (no physics engine here): they answer
// against the axis-aligned BoxColliders placed in the scene; with none, nothing is hit.
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    // Axis-aligned: the transform's rotation is not applied.
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal Vector3 Min(Vector3 p) => p + center - size * 0.5f;
        internal Vector3 Max(Vector3 p) => p + center + size * 0.5f;

        // The box's point nearest to p, with the box placed at `at`.
        internal Vector3 Closest(Vector3 p, Vector3 at)
        {
            Vector3 lo = Min(at), hi = Max(at);
            return new Vector3(Mathf.Clamp(p.x, lo.x, hi.x), Mathf.Clamp(p.y, lo.y, hi.y), Mathf.Clamp(p.z, lo.z, hi.z));
        }

        internal bool Overlaps(Vector3 p, float radius) => (Closest(p, transform.position) - p).sqrMagnitude <= radius * radius;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        private static BoxCollider[] Boxes() =>
            Resources.FindObjectsOfTypeAll<BoxCollider>().Where(b => b.enabled && b.gameObject.activeInHierarchy).ToArray();

        // Ray against a box grown by `grow` on every side (slab test). A ray that starts inside hits nothing.
        private static bool Cast(BoxCollider box, Vector3 origin, Vector3 dir, float grow, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Vector3 lo = box.Min(box.transform.position) - Vector3.one * grow;
            Vector3 hi = box.Max(box.transform.position) + Vector3.one * grow;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z }, l = { lo.x, lo.y, lo.z }, h = { hi.x, hi.y, hi.z };
            float tIn = 0f, tOut = maxDistance;
            int axis = -1;
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                if (o[i] < l[i] || o[i] > h[i]) inside = false;
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < l[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (l[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                if (t1 > tIn) { tIn = t1; axis = i; }
                if (t2 < tOut) tOut = t2;
                if (tIn > tOut) return false;
            }
            if (inside || axis < 0) return false;
            Vector3 n = Vector3.zero;
            if (axis == 0) n.x = -Mathf.Sign(d[0]);
            else if (axis == 1) n.y = -Mathf.Sign(d[1]);
            else n.z = -Mathf.Sign(d[2]);
            hit = new RaycastHit { point = origin + dir * tIn, normal = n, distance = tIn, collider = box };
            return true;
        }

        /// <summary>
        /// Here layerMask and q are ignored, so any enabled box on an active object can be hit,
        /// unlike Unity, which skips colliders on layers outside the mask.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default(RaycastHit);
            bool any = false;
            Vector3 dir = direction.normalized;
            foreach (BoxCollider box in Boxes())
            {
                if (Cast(box, origin, dir, 0f, maxDistance, out RaycastHit h) && (!any || h.distance < hitInfo.distance))
                {
                    hitInfo = h;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Here the sphere is a ray against the box grown by radius on each side, so corners count
        /// as square and the hit point lies on the grown box, unlike Unity, which sweeps a true
        /// sphere and gives the contact point on the collider; the mask is ignored here too.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            int n = 0;
            Vector3 dir = direction.normalized;
            foreach (BoxCollider box in Boxes())
            {
                if (n >= results.Length) break;
                if (Cast(box, origin, dir, radius, maxDistance, out RaycastHit h)) results[n++] = h;
            }
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) =>
            Boxes().Any(b => b.Overlaps(position, radius));

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (BoxCollider box in Boxes())
                if (n < results.Length && box.Overlaps(position, radius)) results[n++] = box;
            return n;
        }

        // The smallest move of collider A (a sphere) that takes it out of collider B (a box).
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            // Here only sphere A against box B is handled, any other pair gives false and both
            // rotations are ignored, unlike Unity, which resolves any pair of collider shapes.
            if (!(colliderA is SphereCollider sphere) || !(colliderB is BoxCollider box)) return false;
            float r = sphere.radius;
            Vector3 lo = box.Min(positionB), hi = box.Max(positionB);
            Vector3 p = positionA;
            Vector3 away = p - box.Closest(p, positionB);
            if (away.sqrMagnitude > 0f)
            {
                float d = away.magnitude;
                if (d >= r) return false;
                direction = away / d;
                distance = r - d;
                return true;
            }
            // The centre is inside: leave through the nearest face.
            float[] exits = { p.x - lo.x, hi.x - p.x, p.y - lo.y, hi.y - p.y, p.z - lo.z, hi.z - p.z };
            Vector3[] normals = { Vector3.left, Vector3.right, Vector3.down, Vector3.up, Vector3.back, Vector3.forward };
            int best = 0;
            for (int i = 1; i < 6; i++) if (exits[i] < exits[best]) best = i;
            direction = normals[best];
            distance = exits[best] + r;
            return true;
        }
    }
}
