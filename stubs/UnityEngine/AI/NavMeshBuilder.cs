// Stand-in for UnityEngine.AI.NavMeshBuilder and its build types: box sources become walkable top patches.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshBuildSourceShape { Box = 2 }

    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public int area { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
    }

    public sealed class NavMeshData : Object
    {
        internal readonly List<NavMeshPatch> patches = new List<NavMeshPatch>();

        internal NavMeshData() { }
    }

    public struct NavMeshDataInstance
    {
        internal int id;
    }

    public static class NavMeshBuilder
    {
        /// <summary>
        /// The walkable area is the top face of each box source (its axis-aligned footprint in world space) that
        /// is no steeper than the slope and at least one agent wide, cut where another box rises more than the
        /// climb above it and leaves less than the agent's height, widened by the agent's radius; everything is
        /// clipped to the bounds.
        /// </summary>
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources,
            Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            if (sources == null) throw new ArgumentNullException(nameof(sources));
            var data = new NavMeshData { name = "NavMeshData" };
            Matrix4x4 frame = Matrix4x4.TRS(position, rotation, Vector3.one);
            WorldBox(frame, localBounds.center, localBounds.size, out Vector3 limitMin, out Vector3 limitMax);
            var limit = new Flat(limitMin.x, limitMin.z, limitMax.x, limitMax.z);

            var boxes = new List<(Vector3 min, Vector3 max, bool walkable, int area)>();
            foreach (NavMeshBuildSource source in sources)
            {
                // Only box sources are used: each becomes the axis-aligned footprint of its
                // transformed corners. Unity's builder also takes mesh, terrain, sphere and
                // capsule sources and builds from their actual surfaces.
                if (source.shape != NavMeshBuildSourceShape.Box) continue;
                WorldBox(source.transform, Vector3.zero, source.size, out Vector3 min, out Vector3 max);
                boxes.Add((min, max, TopSlope(source.transform) <= buildSettings.agentSlope, source.area));
            }

            float radius = Mathf.Max(0f, buildSettings.agentRadius), climb = Mathf.Max(0f, buildSettings.agentClimb);
            for (int i = 0; i < boxes.Count; i++)
            {
                var box = boxes[i];
                float y = box.max.y;
                bool roomy = box.max.x - box.min.x >= 2f * radius && box.max.z - box.min.z >= 2f * radius;
                if (!box.walkable || !roomy || y < limitMin.y || y > limitMax.y) continue;
                var pieces = new List<Flat> { new Flat(box.min.x, box.min.z, box.max.x, box.max.z).Intersect(limit) };
                if (pieces[0].Empty) continue;
                for (int j = 0; j < boxes.Count; j++)
                {
                    var other = boxes[j];
                    if (j == i || other.max.y <= y + climb || other.min.y >= y + buildSettings.agentHeight) continue;
                    var hole = new Flat(other.min.x, other.min.z, other.max.x, other.max.z).Expand(radius);
                    var cut = new List<Flat>();
                    foreach (Flat piece in pieces) cut.AddRange(piece.Minus(hole));
                    pieces = cut;
                }
                foreach (Flat piece in pieces)
                    data.patches.Add(new NavMeshPatch(piece, y, box.area, buildSettings));
            }
            return data;
        }

        static void WorldBox(Matrix4x4 m, Vector3 center, Vector3 size, out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            max = -min;
            for (int c = 0; c < 8; c++)
            {
                var corner = new Vector3((c & 1) == 0 ? -.5f : .5f, (c & 2) == 0 ? -.5f : .5f, (c & 4) == 0 ? -.5f : .5f);
                Vector3 p = m.MultiplyPoint3x4(center + Vector3.Scale(corner, size));
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
        }

        // Degrees between world up and the box face that points most upward.
        static float TopSlope(Matrix4x4 m)
        {
            float best = 0f;
            foreach (Vector3 axis in new[] { Vector3.right, Vector3.up, Vector3.forward })
            {
                Vector3 world = m.MultiplyVector(axis).normalized;
                best = Mathf.Max(best, Mathf.Abs(world.y));
            }
            return (float)(Math.Acos(Mathf.Clamp01(best)) * 180.0 / Math.PI);
        }
    }
}
