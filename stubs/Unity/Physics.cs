// Stand-in for the host engine (UnityEngine physics): colliders as world-aligned boxes over a ground plane at y = 0, raycasts and overlaps.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // Local box this collider covers, before the transform is applied.
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);

        // The local box's eight corners through the transform, boxed again along the world axes.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBox;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 lo = local.min, hi = local.max;
                var b = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
                return b;
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// The sphere is treated as its bounding cube, so raycasts and OverlapSphere count hits in
        /// the cube's corners, unlike Unity, which tests the sphere itself.
        /// </summary>
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0 = x, 1 = y, 2 = z.
        public int direction { get; set; } = 1;

        internal override Bounds LocalBox
        {
            get
            {
                Vector3 size = Vector3.one * radius * 2f;
                // The capsule is likewise reduced to its bounding box, where Unity tests the
                // rounded capsule shape.
                size[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static bool queriesHitTriggers { get; set; } = true;

        private static bool Counts(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (c == null || !c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy) return false;
            if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            return true;
        }

        private static IEnumerable<Collider> Colliders()
        {
            foreach (Object o in Object.AllLive) if (o is Collider c && c != _ground) yield return c;
        }

        // The ground plane's collider, as the ground hits report it; made again once a reset has destroyed it.
        private static Collider _ground;
        private static Collider Ground
        {
            get
            {
                if (_ground != null) return _ground;
                var go = new GameObject("Ground");
                Object.DontDestroyOnLoad(go);
                return _ground = go.AddComponent<Collider>();
            }
        }

        // Every hit along the ray, nearest first: the ground plane (layer 0, from above only) and collider boxes the ray enters.
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            // Unity has no built-in ground, but this stub adds a plane at y = 0 on layer 0 that
            // downward rays from above hit, reporting a collider that has no shape of its own.
            if ((layerMask & 1) != 0 && dir.y < 0f && origin.y >= 0f)
            {
                float t = origin.y / -dir.y;
                if (t <= maxDistance) hits.Add(new RaycastHit { point = new Vector3(origin.x + dir.x * t, 0f, origin.z + dir.z * t), normal = Vector3.up, distance = t, collider = Ground });
            }
            var ray = new Ray(origin, dir);
            foreach (Collider c in Colliders())
            {
                if (!Counts(c, layerMask, q)) continue;
                // Hits are tested against the world-aligned box, so a rotated collider can be hit
                // here where Unity, which tests the oriented shape, would miss it.
                Bounds b = c.bounds;
                // A ray that starts inside a collider doesn't hit it.
                if (b.Contains(origin) || !b.IntersectRay(ray, out float t) || t > maxDistance) continue;
                Vector3 p = ray.GetPoint(t);
                hits.Add(new RaycastHit { point = p, normal = FaceNormal(b, p), distance = t, collider = c });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static Vector3 FaceNormal(Bounds b, Vector3 p)
        {
            Vector3 lo = b.min, hi = b.max, best = Vector3.up;
            float bestGap = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float gLo = Mathf.Abs(p[i] - lo[i]), gHi = Mathf.Abs(p[i] - hi[i]);
                if (gLo < bestGap) { bestGap = gLo; best = Vector3.zero; best[i] = -1f; }
                if (gHi < bestGap) { bestGap = gHi; best = Vector3.zero; best[i] = 1f; }
            }
            return best;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in Colliders())
                if (Counts(c, layerMask, queryTriggerInteraction) && c.bounds.SqrDistance(position) <= radius * radius) found.Add(c);
            return found.ToArray();
        }
    }
}
