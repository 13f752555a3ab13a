// Stand-in for the host engine (UnityEngine.AI): a navmesh over flat ground at y = 0, and agents that walk straight to their destination.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType { NoObstacleAvoidance = 0 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // The ground covers the whole world, so the nearest point is straight below or above.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            var p = new Vector3(sourcePosition.x, 0f, sourcePosition.z);
            float d = Mathf.Abs(sourcePosition.y);
            hit = new NavMeshHit { position = p, distance = d, hit = d <= maxDistance };
            return hit.hit;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        private static readonly List<NavMeshAgent> All = new List<NavMeshAgent>();

        private bool _hasPath;
        public Vector3 destination { get; set; }
        public Vector3 velocity { get; set; }
        public bool isStopped { get; set; }
        /// <summary>
        /// Always false here, while Unity's is true while a requested path is still being computed.
        /// </summary>
        public bool pathPending => false;
        public bool isOnNavMesh => gameObject != null && enabled && gameObject.activeInHierarchy && Mathf.Abs(transform.position.y - baseOffset) < 0.6f;
        public float remainingDistance => _hasPath ? Flat(destination - transform.position).magnitude : 0f;
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public bool autoBraking { get; set; } = true;
        public int avoidancePriority { get; set; } = 50;
        public float baseOffset { get; set; }
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public float stoppingDistance { get; set; }
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; }

        internal override void HostAttached() => All.Add(this);
        internal override void OnHostDestroy() { All.Remove(this); base.OnHostDestroy(); }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            destination = new Vector3(target.x, 0f, target.z);
            _hasPath = true;
            // Unlike Unity's SetDestination, this also resumes an agent whose isStopped was set.
            isStopped = false;
            return true;
        }

        public void ResetPath() { _hasPath = false; velocity = Vector3.zero; }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = new Vector3(newPosition.x, baseOffset, newPosition.z);
            ResetPath();
            // Always true here, while Unity returns false when the position cannot be placed on
            // the navmesh.
            return true;
        }

        // Moves every walking agent one frame straight towards its destination.
        public static void StepAll(float dt)
        {
            // Speed and facing change at once; acceleration, angularSpeed and avoidance are
            // ignored, unlike Unity.
            foreach (var a in All.ToArray())
            {
                if (a == null || !a.isOnNavMesh || !a._hasPath || a.isStopped) { if (a != null) a.velocity = Vector3.zero; continue; }
                Vector3 to = Flat(a.destination - a.transform.position);
                float dist = to.magnitude, step = a.speed * dt;
                if (dist <= Mathf.Max(a.stoppingDistance, 0.001f)) { a.velocity = Vector3.zero; continue; }
                Vector3 move = dist <= step ? to : to / dist * step;
                a.transform.position += move;
                a.velocity = dt > 0f ? move / dt : Vector3.zero;
                if (move.sqrMagnitude > 1e-8f) a.transform.rotation = Quaternion.LookRotation(move.normalized, Vector3.up);
            }
        }

        public static void ClearForHost() => All.Clear();
    }
}
