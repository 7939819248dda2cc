// Stand-in for UnityEngine.AI.NavMesh and its query types: loaded NavMesh data, SamplePosition and CalculatePath.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] cornersValue = new Vector3[0];

        public NavMeshPath() { }

        public Vector3[] corners => (Vector3[])cornersValue.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        static readonly Dictionary<int, NavMeshData> loaded = new Dictionary<int, NavMeshData>();
        static List<NavMeshPatch> patches = new List<NavMeshPatch>();
        static int nextInstance;

        static NavMesh()
        {
            StandIn.Loop.Resetting += () => { RemoveAllNavMeshData(); };
        }

        // The engine's default agent type ("Humanoid").
        static NavMeshBuildSettings Defaults(int id) => new NavMeshBuildSettings
        {
            agentTypeID = id, agentRadius = .5f, agentHeight = 2f, agentSlope = 45f, agentClimb = .75f
        };

        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID)
        {
            return agentTypeID == 0 ? Defaults(0) : new NavMeshBuildSettings { agentTypeID = -1 };
        }

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData == null) throw new ArgumentNullException(nameof(navMeshData));
            loaded[++nextInstance] = navMeshData;
            Changed();
            return new NavMeshDataInstance { id = nextInstance };
        }

        public static void RemoveAllNavMeshData()
        {
            loaded.Clear();
            Changed();
        }

        static void Changed()
        {
            patches = loaded.Values.SelectMany(d => d.patches).Distinct().ToList();
            NavMeshGraph.Link(patches);
            NavMeshAgent.NavMeshChanged();
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            if (NavMeshGraph.Nearest(patches, sourcePosition, maxDistance, false, filter, out _, out Vector3 position))
            {
                hit = new NavMeshHit { position = position, distance = Vector3.Distance(position, sourcePosition), hit = true };
                return true;
            }
            hit = new NavMeshHit
            {
                position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity),
                distance = float.PositiveInfinity
            };
            return false;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            var corners = new List<Vector3>();
            path.status = FindPath(sourcePosition, targetPosition, filter, corners);
            path.cornersValue = corners.ToArray();
            return path.status != NavMeshPathStatus.PathInvalid;
        }

        internal static NavMeshPathStatus FindPath(Vector3 from, Vector3 to, NavMeshQueryFilter filter, List<Vector3> corners) =>
            NavMeshGraph.FindPath(patches, from, to, filter, corners);

        /// <summary>Puts a point on the NavMesh within the agent type's extents (radius across, height up and down).</summary>
        internal static bool Map(Vector3 point, NavMeshQueryFilter filter, out Vector3 position) =>
            NavMeshGraph.Nearest(patches, point, 0f, true, filter, out _, out position);
    }
}
