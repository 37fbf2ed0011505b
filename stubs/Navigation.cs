// Stand-in for Unity's navigation (UnityEngine.AI and the AI Navigation package). A surface bakes a
// grid of one-metre cells: a cell is walkable at the highest top of the solid colliders over it, and
// neighbouring cells are joined when their heights differ by no more than a step. A path is complete
// when both ends lie on cells that are joined, one way or another.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Unity.AI.Navigation;

namespace Unity.AI.Navigation
{
    using UnityEngine;
    using UnityEngine.AI;

    public enum CollectObjects { All, Volume, Children }

    public class NavMeshSurface : MonoBehaviour
    {
        public CollectObjects collectObjects { get; set; }

        public Vector3 center { get; set; } = new(0, 2, 0);

        public Vector3 size { get; set; } = new(10, 10, 10);

        public NavMeshCollectGeometry useGeometry { get; set; }

        /// <summary>
        /// This stub ignores useGeometry and bakes from every enabled, non-trigger collider in the
        /// scene, and treats CollectObjects.Children like All. Unity's surface collects render
        /// meshes by default, and in Children mode it collects only the surface's own children.
        /// </summary>
        public void BuildNavMesh() =>
            NavMesh.Bake(this, collectObjects == CollectObjects.Volume ? transform.WorldBox(new Bounds(center, size)) : null);
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        private const float Step = 0.5f;

        private static readonly Dictionary<NavMeshSurface, Grid> grids = [];

        private sealed class Grid
        {
            public float X0, Z0;
            public int Width, Depth;
            public float[] Height;   // NaN: nothing to walk on
            public int[] Part;       // cells with the same part are joined
        }

        internal static void Bake(NavMeshSurface surface, Bounds? volume)
        {
            var solids = Object.FindObjectsOfType<Collider>()
                .Where(c => c.enabled && !c.isTrigger)
                .Select(c => (Collider: c, Box: c.bounds))
                .Where(s => volume == null || (s.Box.max.y >= volume.Value.min.y && s.Box.max.y <= volume.Value.max.y))
                .ToList();
            if (solids.Count == 0)
            {
                grids.Remove(surface);
                return;
            }
            var area = volume ?? Bounds.Around(solids.SelectMany(s => new[] { s.Box.min, s.Box.max }).ToArray());
            var g = new Grid { X0 = area.min.x, Z0 = area.min.z, Width = Mathf.CeilToInt(area.size.x), Depth = Mathf.CeilToInt(area.size.z) };
            g.Height = new float[g.Width * g.Depth];
            g.Part = new int[g.Height.Length];
            for (int i = 0; i < g.Height.Length; i++)
            {
                float x = g.X0 + i % g.Width + 0.5f, z = g.Z0 + i / g.Width + 0.5f;
                g.Height[i] = float.NaN;
                foreach (var (c, b) in solids)
                {
                    if (x >= b.min.x && x <= b.max.x && z >= b.min.z && z <= b.max.z && !(b.max.y <= g.Height[i]) && Over(c, x, z))
                    {
                        g.Height[i] = b.max.y;
                    }
                }
            }
            int parts = 0;
            for (int i = 0; i < g.Height.Length; i++)
            {
                if (g.Part[i] != 0 || float.IsNaN(g.Height[i]))
                {
                    continue;
                }
                var open = new Stack<int>();
                g.Part[i] = ++parts;
                open.Push(i);
                while (open.Count > 0)
                {
                    int c = open.Pop(), cx = c % g.Width, cz = c / g.Width;
                    foreach (var (nx, nz) in new[] { (cx + 1, cz), (cx - 1, cz), (cx, cz + 1), (cx, cz - 1) })
                    {
                        int n = nz * g.Width + nx;
                        if (nx >= 0 && nz >= 0 && nx < g.Width && nz < g.Depth && g.Part[n] == 0 && Mathf.Abs(g.Height[n] - g.Height[c]) <= Step)
                        {
                            g.Part[n] = parts;
                            open.Push(n);
                        }
                    }
                }
            }
            grids[surface] = g;
        }

        // Whether a box collider, turned as it stands, lies over the spot.
        private static bool Over(Collider c, float x, float z)
        {
            if (c is not BoxCollider box)
            {
                return true;
            }
            var p = box.transform.InverseTransformPoint(new Vector3(x, box.transform.position.y, z)) - box.center;
            return Mathf.Abs(p.x) <= box.size.x * 0.5f && Mathf.Abs(p.z) <= box.size.z * 0.5f;
        }

        /// <summary>
        /// areaMask is ignored in this stub, while Unity samples only the areas in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!Nearest(sourcePosition, maxDistance, out _, out _, out var point))
            {
                return false;
            }
            hit.position = point;
            return true;
        }

        // The walkable point nearest p within the distance, and its cell.
        private static bool Nearest(Vector3 p, float maxDistance, out Grid grid, out int cell, out Vector3 point)
        {
            grid = null;
            cell = -1;
            point = p;
            float best = maxDistance;
            foreach (var g in grids.Where(kv => !kv.Key.WasCollected).Select(kv => kv.Value))
            {
                int x0 = Math.Max(0, Mathf.FloorToInt(p.x - maxDistance - g.X0)), x1 = Math.Min(g.Width - 1, Mathf.FloorToInt(p.x + maxDistance - g.X0));
                int z0 = Math.Max(0, Mathf.FloorToInt(p.z - maxDistance - g.Z0)), z1 = Math.Min(g.Depth - 1, Mathf.FloorToInt(p.z + maxDistance - g.Z0));
                for (int z = z0; z <= z1; z++)
                {
                    for (int x = x0; x <= x1; x++)
                    {
                        int i = z * g.Width + x;
                        if (float.IsNaN(g.Height[i]))
                        {
                            continue;
                        }
                        var q = new Vector3(Mathf.Clamp(p.x, g.X0 + x, g.X0 + x + 1), g.Height[i], Mathf.Clamp(p.z, g.Z0 + z, g.Z0 + z + 1));
                        float d = (q - p).magnitude;
                        if (d <= best)
                        {
                            (best, grid, cell, point) = (d, g, i, q);
                        }
                    }
                }
            }
            return grid != null;
        }

        /// <summary>
        /// This stub only sets the path's status and ignores areaMask, while Unity also fills in
        /// the path's corners.
        /// </summary>
        public static bool CalculatePathInternal_Injected(ref Vector3 sourcePosition, ref Vector3 targetPosition, int areaMask, IntPtr path)
        {
            bool ends = Nearest(sourcePosition, Step, out var g1, out int c1, out _) & Nearest(targetPosition, Step, out var g2, out int c2, out _);
            NavMeshPath.statuses[path] = !ends ? NavMeshPathStatus.PathInvalid
                : g1 == g2 && g1.Part[c1] == g2.Part[c2] ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return ends;
        }
    }

    public class NavMeshPath
    {
        internal static readonly Dictionary<IntPtr, NavMeshPathStatus> statuses = [];

        public static IntPtr InitializeNavMeshPath()
        {
            var path = Il2CppObjectBase.NewPointer();
            statuses[path] = NavMeshPathStatus.PathInvalid;
            return path;
        }

        public static NavMeshPathStatus get_status_Injected(IntPtr _unity_self) => statuses[_unity_self];
    }

    public class NavMeshAgent : Behaviour
    {
        /// <summary>
        /// This stub always moves the transform and returns true, while Unity's Warp returns false
        /// when the position cannot be placed on the NavMesh.
        /// </summary>
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            return true;
        }
    }
}
