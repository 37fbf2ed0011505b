using System.Collections.Generic;
using UnityEngine;

namespace BiggerMap;

/// <summary>
/// An invisible wall just inside the moved border ring, so players and
/// enemies can't slip out through the gaps between its pieces. Its outline is
/// the convex hull of the ring, drawn in just inside the pieces.
/// </summary>
internal static class Wall
{
    /// <summary>How tall the wall stands above the ring's centre.</summary>
    private const float Height = 12f;

    /// <summary>How thick each of its boxes is.</summary>
    private const float Thickness = 1f;

    /// <summary>Room left between the wall and the inner side of the pieces.</summary>
    private const float Gap = 1f;

    /// <summary>The ring's pieces, the outermost ring offered.</summary>
    private static List<Transform> pieces;

    /// <summary>Average distance of those pieces from the centre (MapScaler.Radius).</summary>
    private static float ringRadius;

    /// <summary>The wall's outline around the centre, counter-clockwise, in (x, z).</summary>
    private static List<Vector2> hull;

    private static GameObject wall;

    internal static bool Built;

    /// <summary>The centre of the ring.</summary>
    internal static Vector3 Centre;

    /// <summary>The farthest distance from the centre to the wall.</summary>
    internal static float Radius;

    /// <summary>Forget the last border and wall, and remove the wall built before.</summary>
    internal static void Reset()
    {
        if (wall != null)
        {
            Object.Destroy(wall);
        }
        wall = null;
        Built = false;
        pieces = null;
        hull = null;
        ringRadius = 0f;
        Radius = 0f;
    }

    /// <summary>A container whose spread pieces form a border ring; the outermost one is kept.</summary>
    internal static void Offer(Transform root, Transform container, List<Transform> ring)
    {
        float sum = 0f;
        foreach (var t in ring)
        {
            sum += MapScaler.Radius(root, t);
        }
        float radius = sum / ring.Count;
        // A ring at the same average distance does not replace the one kept, so the first of
        // equals stays.
        if (pieces != null && radius <= ringRadius)
        {
            return;
        }
        pieces = new List<Transform>(ring);
        ringRadius = radius;
        // The centre comes from the root of whichever ring is kept.
        Centre = root.position;
    }

    /// <summary>The layer of the kept ring's pieces, -1 when none was offered or none is left.</summary>
    internal static int BorderLayer()
    {
        var first = pieces?.Find(t => t != null);
        return first == null ? -1 : first.gameObject.layer;
    }

    /// <summary>Solid boxes along the ring's outline, under the variant.</summary>
    internal static void Build(Transform variantRoot)
    {
        if (pieces == null)
        {
            Plugin.Log.LogInfo("No border ring found: no edge wall built.");
            return;
        }
        // Each piece's inner side, seen from the centre.
        var points = new List<Vector2>();
        foreach (var t in pieces)
        {
            if (t == null)
            {
                continue;
            }
            var p = t.position - Centre;
            var flat = new Vector2(p.x, p.z);
            // A piece 50 from the centre with extent 3 gives an inner distance of 50 - 3 - 1 = 46,
            // so its point is scaled by 46/50; it never goes below 1.
            float inner = Mathf.Max(1f, flat.magnitude - Extent(t) - Gap);
            points.Add(new Vector2(p.x * inner / flat.magnitude, p.z * inner / flat.magnitude));
        }
        hull = Hull(points);
        // Fewer than three points give no area, so no wall and no hull; Inside and Clamp then
        // accept every point.
        if (hull.Count < 3)
        {
            hull = null;
            Plugin.Log.LogWarning("The border ring has no outline: no edge wall built.");
            return;
        }
        int layer = BorderLayer();
        // At least three live pieces gave points, so BorderLayer returns a real layer here.
        wall = new GameObject("BiggerMap_Wall") { layer = layer };
        wall.transform.SetParent(variantRoot, false);
        Radius = 0f;
        for (int i = 0; i < hull.Count; i++)
        {
            Vector2 a = hull[i], b = hull[(i + 1) % hull.Count];
            float dx = b.x - a.x, dz = b.y - a.y;
            float length = new Vector2(dx, dz).magnitude;
            var piece = new GameObject("Wall") { layer = layer };
            piece.transform.SetParent(wall.transform, false);
            piece.transform.position = Centre + new Vector3((a.x + b.x) * 0.5f, Height * 0.5f, (a.y + b.y) * 0.5f);
            // Turns the box's local z along the side; the extra thickness in its length makes
            // neighbouring boxes overlap at the corners.
            piece.transform.rotation = Quaternion.AngleAxis(Mathf.Atan2(dx, dz) * Mathf.Rad2Deg, Vector3.up);
            piece.AddComponent<BoxCollider>().size = new Vector3(Thickness, Height, length + Thickness);
            // The farthest point of a convex outline from the centre is one of its corners, so
            // corners alone give the radius.
            Radius = Mathf.Max(Radius, a.magnitude);
        }
        Built = true;
        Plugin.Log.LogInfo($"Built the edge wall: {hull.Count} pieces, {Radius:0} from the centre.");
    }

    /// <summary>Whether p, horizontally, lies inside the wall with the margin to spare.</summary>
    internal static bool Inside(Vector3 p, float margin)
    {
        if (hull == null)
        {
            return true;
        }
        var q = new Vector2(p.x - Centre.x, p.z - Centre.z);
        for (int i = 0; i < hull.Count; i++)
        {
            if (Distance(hull[i], hull[(i + 1) % hull.Count], q) < margin)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>p brought toward the centre until it is inside the wall with the margin, its height kept.</summary>
    internal static Vector3 Clamp(Vector3 p, float margin)
    {
        if (hull == null)
        {
            return p;
        }
        var q = new Vector2(p.x - Centre.x, p.z - Centre.z);
        float along = 1f;
        for (int i = 0; i < hull.Count; i++)
        {
            Vector2 a = hull[i], b = hull[(i + 1) % hull.Count];
            // The distance to this side changes in step with how far along the way from the centre.
            float fromCentre = Distance(a, b, new Vector2(0f, 0f)), fromP = Distance(a, b, q);
            if (fromP < margin && fromCentre > fromP)
            {
                // The distance to a side changes linearly along the line from the centre, so with
                // the centre 40 from a side, p 10 past it, and a margin of 3, p is scaled to (40 -
                // 3) / (40 + 10) = 0.74.
                along = Mathf.Min(along, Mathf.Max(0f, (fromCentre - margin) / (fromCentre - fromP)));
            }
        }
        return new Vector3(Centre.x + q.x * along, p.y, Centre.z + q.y * along);
    }

    /// <summary>How far q lies on the inner side of the side from a to b.</summary>
    private static float Distance(Vector2 a, Vector2 b, Vector2 q)
    {
        float dx = b.x - a.x, dz = b.y - a.y;
        // A signed distance, positive to the left of a to b; with a = (0, 0), b = (1, 0) and q =
        // (0, 2) it gives 2. On a counter-clockwise outline, left is inside.
        return (dx * (q.y - a.y) - dz * (q.x - a.x)) / new Vector2(dx, dz).magnitude;
    }

    /// <summary>The convex hull of the points, counter-clockwise (monotone chain).</summary>
    private static List<Vector2> Hull(List<Vector2> points)
    {
        points.Sort((u, v) => u.x != v.x ? u.x.CompareTo(v.x) : u.y.CompareTo(v.y));
        var hull = new List<Vector2>();
        for (int pass = 0; pass < 2 && points.Count > 0; pass++)
        {
            int start = hull.Count;
            foreach (var p in points)
            {
                // Comparing with <= 0 also drops points that lie on a straight side, so no corner
                // is collinear.
                while (hull.Count >= start + 2 && Distance(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0f)
                {
                    hull.RemoveAt(hull.Count - 1);
                }
                hull.Add(p);
            }
            // The last point of each pass is also the first point of the other pass, so it is
            // removed once.
            hull.RemoveAt(hull.Count - 1);
            // The reversed order builds the other half of the outline on the second pass.
            points.Reverse();
        }
        return hull;
    }

    /// <summary>Half the horizontal size of a piece: its renderers (MapScaler.Extent) or its colliders.</summary>
    private static float Extent(Transform t)
    {
        float r = MapScaler.Extent(t);
        // Inactive colliders count too, and the larger of the renderer and collider sizes wins.
        foreach (var c in t.GetComponentsInChildren<Collider>(true))
        {
            var e = c.bounds.extents;
            r = Mathf.Max(r, Mathf.Max(e.x, e.z));
        }
        return r;
    }
}
