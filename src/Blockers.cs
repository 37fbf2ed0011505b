using System;
using System.Collections.Generic;
using UnityEngine;

namespace BiggerMap
{
    // Some pieces of the map have colliders where nothing is drawn, so players and enemies
    // run into invisible walls.
    //
    // The rule, deliberately conservative: a solid collider on an obstacle layer whose top
    // is mostly not covered by any visible mesh gets switched off. Colliders that belong to
    // a network object or carry a non-engine script (on themselves or a parent) are left
    // alone: they are gameplay.
    internal static class Blockers
    {
        private const float Cell = 4f;

        internal static int Clean(Transform managerRoot, Transform variantRoot, HashSet<int> obstacleLayers)
        {
            // Collect the world bounds of every visible renderer, bucketed on a grid of cells.
            // Sync first so the bounds are current.
            Physics.SyncTransforms();
            var boxes = new List<Bounds>();
            var buckets = new Dictionary<long, List<int>>();   // cell: indices into boxes
            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                try
                {
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    string type = r.GetIl2CppType().Name;
                    // Effect, line and sprite renderers don't count as covering a collider.
                    if (type == "ParticleSystemRenderer" || type == "LineRenderer" || type == "TrailRenderer" || type == "SpriteRenderer") continue;
                    Bounds b = r.bounds;
                    // Flat renderers under 0.3 tall don't count either.
                    if (b.size.y < 0.3f) continue;
                    int idx = boxes.Count;
                    boxes.Add(b);
                    int x0 = Key(b.min.x), x1 = Key(b.max.x), z0 = Key(b.min.z), z1 = Key(b.max.z);
                    // Cells are 4 units, so a 40x40 box covers 100 cells. Anything over 400 cells
                    // is kept out of every bucket, which means Visible never counts it as cover.
                    if ((x1 - x0 + 1) * (z1 - z0 + 1) > 400) // huge object (floor, wall, cave): not bucketed
                    {
                        // With every bound at int.MinValue, the loop condition fails at once and
                        // nothing is added.
                        x1 = z1 = int.MinValue; x0 = z0 = int.MinValue;
                    }
                    for (int x = x0; x <= x1 && x != int.MinValue; x++)
                        for (int z = z0; z <= z1; z++)
                        {
                            // x goes in the high 32 bits and z is cast to uint so that a negative
                            // z does not sign-extend over x.
                            long key = ((long)x << 32) ^ (uint)z;
                            if (!buckets.TryGetValue(key, out var list)) buckets[key] = list = [];
                            list.Add(idx);
                        }
                }
                catch
                {
                }
            }

            int looked = 0;
            var invisible = new List<Collider>();
            var named = new List<string>();
            // false: colliders on inactive objects are skipped.
            foreach (var col in variantRoot.GetComponentsInChildren<Collider>(false))
            {
                try
                {
                    // Enabled, solid, non-terrain colliders only.
                    if (col == null || !col.enabled || col.isTrigger || col.GetIl2CppType().Name == "TerrainCollider") continue;
                    GameObject go = col.gameObject;
                    if (!obstacleLayers.Contains(go.layer)) continue;
                    // The two things WE built, not the map: switching off their own floor
                    // would drop the player through the hole, and their wall IS the boundary.
                    if (go.name == "FloorCollider" || (go.name == "Wall" && go.transform.parent != null && go.transform.parent.name == "BiggerMap_Wall")) continue;
                    if (IsGameplay(col.transform, variantRoot)) continue;

                    Bounds cb = col.bounds;
                    if (cb.size.x < 0.2f && cb.size.z < 0.2f) continue; // nothing there to bump into

                    // Cast a grid of rays down onto the collider's top; for each hit, check
                    // whether a visible mesh covers that spot.
                    int floorHits = 0, seen = 0;
                    const int grid = 6;
                    for (int ix = 0; ix < grid; ix++)
                        for (int iz = 0; iz < grid; iz++)
                        {
                            float x = Mathf.Lerp(cb.min.x, cb.max.x, (ix + 0.5f) / grid), z = Mathf.Lerp(cb.min.z, cb.max.z, (iz + 0.5f) / grid);
                            // Starting 1 above the top with a length of height + 2 reaches past
                            // the bottom, so any top surface is hit.
                            var ray = new Ray(new Vector3(x, cb.max.y + 1f, z), Vector3.down);
                            if (!col.Raycast(ray, out var hit, cb.size.y + 2f)) continue;
                            floorHits++;
                            if (Visible(new Vector3(x, hit.point.y, z), cb, boxes, buckets)) seen++;
                        }
                    if (floorHits < 3) continue;              // too few hits to judge
                    looked++;
                    // Example: with 20 hits, 8 seen (40%) keeps the collider and 7 seen switches
                    // it off.
                    if (seen >= floorHits * 0.4f) continue;   // something visible is around it: keep it
                    invisible.Add(col);
                    if (named.Count < 8) named.Add($"{go.name} ({seen}/{floorHits})");
                }
                catch
                {
                }
            }

            // Safety: this should be a handful of bad pieces, never the whole map. If it is
            // more than that, something is off about the whole pass and switching colliders
            // off would carve holes in the walls.
            if (invisible.Count > 0 && invisible.Count > Math.Max(10, looked / 4))
            {
                Plugin.Log.LogWarning($"Invisible blockers: {invisible.Count} of {looked} solid pieces " +
                                      $"looked invisible; that's too many to trust, so none were switched off. E.g. {string.Join(", ", named)}.");
                return 0;
            }
            foreach (var col in invisible)
            {
                try { col.enabled = false; }
                catch
                {
                }
            }
            if (invisible.Count > 0)
                Plugin.Log.LogInfo($"Switched off {invisible.Count} invisible blockers (solid with nothing visible there) out of {looked}, e.g. {string.Join(", ", named)}.");
            else
                Plugin.Log.LogInfo($"No invisible blockers found among {looked} solid pieces.");
            return invisible.Count;
        }

        /// <summary>
        /// FloorToInt puts -0.5 in cell -1, not 0, so cells stay 4 units wide across the origin.
        /// </summary>
        private static int Key(float v) => Mathf.FloorToInt(v / Cell);

        private static bool Visible(Vector3 p, Bounds collider, List<Bounds> boxes, Dictionary<long, List<int>> buckets)
        {
            long key = ((long)Key(p.x) << 32) ^ (uint)Key(p.z);
            if (!buckets.TryGetValue(key, out var list)) return false;
            // Renderers shorter than half the collider's height, capped at 1 unit, don't count as
            // covering it.
            float vTol = Mathf.Min(1f, collider.size.y * 0.5f);
            foreach (int i in list)
            {
                Bounds b = boxes[i];
                if (b.size.y < vTol) continue;
                if (p.x < b.min.x - 0.4f || p.x > b.max.x + 0.4f) continue;
                if (p.z < b.min.z - 0.4f || p.z > b.max.z + 0.4f) continue;
                // Cover must overlap the collider vertically, allowing 0.5 above its top. The
                // checks above allow 0.4 of horizontal slack.
                if (b.max.y < collider.min.y || b.min.y > collider.max.y + 0.5f) continue;
                return true;
            }
            return false;
        }

        // Whether the collider or a parent up to root is a network object or carries a non-engine script.
        private static bool IsGameplay(Transform t, Transform root)
        {
            // The loop stops before root, so root's own components are never checked.
            for (Transform p = t; p != null && p != root; p = p.parent)
            {
                if (p.GetComponent<Unity.Netcode.NetworkObject>() != null) return true;
                foreach (var mb in p.GetComponents<MonoBehaviour>())
                {
                    if (mb == null) continue;
                    string ns = mb.GetIl2CppType().FullName;
                    // Any script whose full type name is outside UnityEngine counts as gameplay.
                    if (!ns.StartsWith("UnityEngine.", StringComparison.Ordinal)) return true;
                }
            }
            return false;
        }
    }
}
