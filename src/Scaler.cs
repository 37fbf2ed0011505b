using System;
using System.Collections.Generic;
using System.Diagnostics;
using Cinemachine;
using HarmonyLib;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace BiggerMap;

/// <summary>
/// Spreads the active map layout outward by the chosen scale and widens the
/// ground, terrain, camera bounds and spawn areas to match.
/// </summary>
[HarmonyPatch]
internal static class MapScaler
{
    /// <summary>Pieces at least this far from the centre, before scaling, belong to the border ring.</summary>
    private const float RingMinRadius = 30f;

    /// <summary>Pieces a container needs before it counts as a dense meadow.</summary>
    private const int DenseCount = 100;

    /// <summary>Original meshes and materials, by name key.</summary>
    private static readonly Dictionary<string, (Mesh, Material[])> donors = new();

    /// <summary>Batched meshes replaced by plain ones this run.</summary>
    private static int standIns;

    /// <summary>Batched meshes with no original to borrow from (the original stays invisible).</summary>
    private static int missingDonors;

    [HarmonyPatch(typeof(WorldVariantManager), nameof(WorldVariantManager.ActivateCorrectVariant))]
    [HarmonyPostfix]
    private static void Activated(WorldVariantManager __instance)
    {
        if (Sync.WaitingForHost)
        {
            Runner.WaitForHost(__instance);
            Plugin.Log.LogInfo("Waiting for the host's map size before changing the layout.");
        }
        else
        {
            Apply(__instance);
        }
    }

    internal static void Apply(WorldVariantManager manager)
    {
        try
        {
            float k = Sync.Scale;

            GameObject variant = manager.GetActiveVariant();
            if (variant == null)
            {
                Plugin.Log.LogWarning("No active map layout found.");
                return;
            }

            // With scaling off or at or below 1.01, only TerrainStretch.Restore runs, and
            // AppliedScale is left unchanged.
            if (!Sync.Enabled || k <= 1.01f)
            {
                TerrainStretch.Restore(variant.transform);
                return;
            }

            var sw = Stopwatch.StartNew();
            // The counters are static and only describe this run.
            standIns = missingDonors = 0;
            // Collect before Spread: spreading replaces the batched meshes we
            // need to borrow from, and collecting after finds only the
            // placeholders.
            CollectDonors(manager.transform);
            // Walk offers border rings to Wall during Spread, so it is reset first.
            Wall.Reset();
            int moved = Spread(variant.transform, k);
            GridMap.Root = variant.transform;
            if (Plugin.RemoveInvisibleBlockers.Value)
            {
                var visible = new HashSet<int>();
                // Layers run 0 to 31. The Obstacles layer and the edge wall's layer, when there is
                // one, form the set handed to Blockers.Clean.
                for (int i = 0; i < 32; i++)
                {
                    try
                    {
                        if (LayerMask.LayerToName(i) == "Obstacles")
                        {
                            visible.Add(i);
                        }
                    }
                    catch { }
                }
                int border = Wall.BorderLayer();
                if (border >= 0)
                {
                    visible.Add(border);
                }
                Blockers.Clean(manager.transform, variant.transform, visible);
            }
            if (Plugin.InvisibleEdge.Value)
            {
                Wall.Build(variant.transform);
            }
            TerrainStretch.Apply(variant.transform, k);
            ScaleConfiners(variant.transform, k);
            ScaleSpawnAreas(variant, k);
            // Set only once every step above has finished without throwing.
            Sync.AppliedScale = k;
            Plugin.Log.LogInfo(
                $"{variant.name}: map scaled x{k:0.##} " +
                $"({moved} objects moved, {standIns} batched meshes replaced" +
                (missingDonors > 0 ? $", {missingDonors} hidden without a replacement" : "") +
                $") in {sw.ElapsedMilliseconds} ms.");
            if (Plugin.RebuildNavMesh.Value)
            {
                Runner.RequestNavMesh(variant.transform, k);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Scaling the map: {e}");
        }
    }

    /// <summary>Spread the layout outward. Returns the number of objects moved or copied.</summary>
    private static int Spread(Transform root, float k)
    {
        int count = 0;
        var items = new List<Transform>();
        for (int i = 0; i < root.childCount; i++)
        {
            items.Add(root.GetChild(i));
        }
        foreach (var child in items)
        {
            // Terrain is stretched separately by TerrainStretch.
            if (child.GetComponent<Terrain>() != null)
            {
                continue;
            }
            if (child.name == "FloorCollider")
            {
                // Walls and obstacles stand where they are; the ground they
                // stand on now covers the new area.
                WidenFloor(child, k);
                continue;
            }
            if (IsContainer(child))
            {
                count += Walk(root, child, k);
                continue;
            }
            Place(root, child, k);
            count++;
        }
        return count;
    }

    /// <summary>
    /// The ground under the map: a rendered floor is scaled horizontally, a
    /// bare box collider has its box widened instead.
    /// </summary>
    private static void WidenFloor(Transform floor, float k)
    {
        if (floor.GetComponent<Renderer>() != null)
        {
            var s = floor.localScale;
            // Height is kept; only the ground's footprint grows.
            floor.localScale = new Vector3(s.x * k, s.y, s.z * k);
            return;
        }
        var box = floor.GetComponent<BoxCollider>();
        if (box != null)
        {
            box.size = new Vector3(box.size.x * k, box.size.y, box.size.z * k);
        }
    }

    /// <summary>Where players spawn, widened with the map.</summary>
    private static void ScaleSpawnAreas(GameObject variant, float k)
    {
        try
        {
            var areas = variant.GetComponent<WorldVariantSpawnableArea>()?.spawnableAreas;
            if (areas == null)
            {
                return;
            }
            for (int i = 0; i < areas.Count; i++)
            {
                var a = areas[i];
                if (a == null)
                {
                    continue;
                }
                // At k 2 an area 10 across centred 20 out becomes 20 across centred 40 out.
                a.Center = a.Center * k;
                a.Size = a.Size * k;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Spawn areas: {e.Message}");
        }
    }

    /// <summary>A container: an object whose parts are set around its own point.</summary>
    private static bool IsContainer(Transform t)
    {
        int count = t.childCount;
        if (count == 0)
        {
            return false;
        }
        if (t.GetComponent<Renderer>() != null || t.GetComponent<Collider>() != null ||
            t.GetComponent<NetworkObject>() != null || t.GetComponent<LODGroup>() != null)
        {
            return false;
        }
        float spread = 0f;
        for (int i = 0; i < count; i++)
        {
            var c = t.GetChild(i).localPosition;
            spread = Mathf.Max(spread, new Vector2(c.x, c.z).magnitude);
        }
        // A container spreads its children more than 8 units from its own point and has no
        // renderer, collider, network object or LOD group of its own.
        return spread > 8f;
    }

    /// <summary>Spread a container's own children, then copy the ring to new radii.</summary>
    private static int Walk(Transform root, Transform container, float k)
    {
        int count = 0;
        var items = new List<Transform>();
        var leaves = new List<Transform>();
        for (int i = 0; i < container.childCount; i++)
        {
            leaves.Add(container.GetChild(i));
        }
        foreach (var leaf in leaves)
        {
            // Inactive pieces are neither moved nor counted.
            if (!leaf.gameObject.activeSelf)
            {
                continue;
            }
            if (IsContainer(leaf))
            {
                count += Walk(root, leaf, k);
                continue;
            }
            Place(root, leaf, k);
            items.Add(leaf);
            count++;
        }
        if (items.Count == 0)
        {
            return count;
        }
        // Place has already pushed each piece out by k, so dividing by k gives its radius before
        // scaling: a piece that was 35 out now measures 70 at k 2, and 70 / 2 = 35 passes the 30
        // threshold.
        var ring = items.FindAll(t => Radius(root, t) / k >= RingMinRadius);
        // It is a border ring only with at least 8 such pieces making up at least 70% of those
        // placed: 10 pieces need 7 of them, 20 need 14.
        bool borderRing = ring.Count >= 8 && ring.Count >= items.Count * 0.7f;
        if (borderRing)
        {
            Wall.Offer(root, container, ring);
        }
        if (!IsScenery(container, items))
        {
            return count; // only scenery is filled in
        }
        // Border-ring filling takes precedence; a ring is never also thickened.
        if (Plugin.FillGaps.Value && borderRing)
        {
            count += FillRing(root, ring, k);
            return count;
        }
        // Dense means 100 or more placed pieces, with no collider among the first 30.
        if (Plugin.FillGrass.Value && items.Count >= DenseCount && !HasColliders(items))
        {
            count += Thicken(root, items, k);
        }
        return count;
    }

    /// <summary>Containers that hold objects but are not scenery to thicken.</summary>
    private static readonly string[] NotScenery =
    {
        "Spawn", "Point", "Portal", "Breakable", "Objective", "Artifact", "Zone",
        "Hole", "Geyser", "Tornado", "Shooter", "Dead"
    };

    /// <summary>
    /// Plain scenery only: the container's name does not mark it as gameplay,
    /// and each sampled piece renders something and carries no behaviours
    /// other than UnityEngine's own.
    /// </summary>
    private static bool IsScenery(Transform container, List<Transform> leaves)
    {
        foreach (var word in NotScenery)
        {
            // Case-insensitive substring, so "Respawns" and "SpawnPoints" both match.
            if (container.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
        }
        // Only the first 30 pieces are checked; the rest are assumed to match.
        for (int i = 0; i < leaves.Count && i < 30; i++)
        {
            var t = leaves[i];
            if (t.GetComponentInChildren<Renderer>(true) == null)
            {
                return false;
            }
            var behaviours = t.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (var b in behaviours)
            {
                if (b == null)
                {
                    continue;
                }
                // Any behaviour outside the UnityEngine namespace marks the piece as gameplay.
                string ns = b.GetIl2CppType().FullName;
                if (!ns.StartsWith("UnityEngine.", StringComparison.Ordinal))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>How far from the root's point a transform is, measured horizontally.</summary>
    internal static float Radius(Transform root, Transform t)
    {
        var p = root.InverseTransformPoint(t.position);
        return new Vector2(p.x, p.z).magnitude;
    }

    /// <summary>
    /// A large piece standing at the very centre is widened in place; every
    /// other piece is moved outward by the scale and keeps its size.
    /// </summary>
    private static void Place(Transform root, Transform t, float k)
    {
        if (t.name == "SkyboxRotator")
        {
            return; // the sky has to stay put
        }
        var p = root.InverseTransformPoint(t.position);
        // A piece within 3 units of the centre and over 25 units in extent is widened on x and z
        // instead of moved.
        if (new Vector2(p.x, p.z).magnitude < 3f && Extent(t) > 25f)
        {
            var s = t.localScale;
            t.localScale = new Vector3(s.x * k, s.y, s.z * k);
        }
        else
        {
            // Horizontal position only: (10, 2, -4) in root space becomes (20, 2, -8) at k 2;
            // height is kept.
            t.position = root.TransformPoint(new Vector3(p.x * k, p.y, p.z * k));
        }
        // Runs after widening as well as after moving.
        ReplaceBatched(t);
    }

    /// <summary>Radius of a transform's own geometry: its biggest horizontal renderer extent.</summary>
    internal static float Extent(Transform t)
    {
        float r = 0f;
        foreach (var rend in t.GetComponentsInChildren<Renderer>(true))
        {
            var e = rend.bounds.extents;
            r = Mathf.Max(r, Mathf.Max(e.x, e.z));
        }
        return r;
    }

    /// <summary>True if any piece carries a collider (such pieces are obstacles, not scenery).</summary>
    private static bool HasColliders(List<Transform> leaves)
    {
        for (int i = 0; i < leaves.Count && i < 30; i++)
        {
            if (leaves[i].GetComponentInChildren<Collider>(true) != null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Copy a ring of scenery, turned by part of the spacing between its
    /// pieces, so the gaps the spreading opened are filled.
    /// </summary>
    private static int FillRing(Transform root, List<Transform> leaves, float k)
    {
        // k 2.5 gives 2 extra rings, at least 1 for any k. With 24 pieces the spacing is 15
        // degrees, so the rings are turned by 5 and 10 degrees.
        int rings = Mathf.CeilToInt(k) - 1;
        if (rings <= 0)
        {
            rings = 1;
        }
        float spacing = 360f / leaves.Count;
        int count = 0;
        for (int r = 1; r <= rings; r++)
        {
            float angle = spacing * r / (rings + 1); // stagger adjacent rings
            foreach (var leaf in leaves)
            {
                Copy(root, leaf, angle);
                count++;
            }
        }
        return count;
    }

    /// <summary>Grass is drawn, not collided with, so a ring of shifted copies reads as a thicker meadow.</summary>
    private static int Thicken(Transform root, List<Transform> leaves, float k)
    {
        // One copy per extra unit of area, capped by the setting.
        int rings = Mathf.Clamp(Mathf.RoundToInt(k * k) - 1, 0, Plugin.MaxGrassCopies.Value);
        int count = 0;
        // k 2 gives RoundToInt(4) - 1 = 3 copies of every piece, each turned a further 137.5
        // degrees; k 1.5 gives 1.
        for (int r = 1; r <= rings; r++)
        {
            float angle = 137.5f * r; // golden angle, so copies do not line up
            foreach (var leaf in leaves)
            {
                Copy(root, leaf, angle);
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// A copy of a piece under the same parent, turned about the map centre by
    /// the given angle together with its own rotation. Networked pieces are
    /// not copied.
    /// </summary>
    private static void Copy(Transform root, Transform src, float angleDeg)
    {
        if (src.GetComponent<NetworkObject>() != null || src.GetComponentInChildren<NetworkObject>(true) != null)
        {
            return; // replicated objects are registered with the netcode
        }
        var go = UnityEngine.Object.Instantiate(src.gameObject, src.parent);
        go.name = src.name + " (BiggerMap)";
        var t = go.transform;
        Vector3 c = root.position;
        Quaternion rot = Quaternion.AngleAxis(angleDeg, root.up);
        // Turned about the root's point around its up axis, so the copy keeps its distance from
        // the centre and its height.
        t.position = c + rot * (src.position - c);
        t.rotation = rot * src.rotation;
    }

    /// <summary>The name of an object with Unity's tags and ordinals removed.</summary>
    private static string Stem(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "";
        }
        // "Rock (3)" and "Rock(Clone)" both become "Rock"; only the last " (...)" group is
        // removed, so "Pine (1) (2)" becomes "Pine (1)".
        name = name.Replace("(Clone)", "").Trim();
        int i = name.LastIndexOf(" (", StringComparison.Ordinal);
        if (i > 0 && name.EndsWith(")"))
        {
            name = name.Substring(0, i);
        }
        return name.Trim();
    }

    /// <summary>An object's stand-in is made from the original of the same name within its parent.</summary>
    private static string Key(Transform t)
    {
        // "Rock (3)" under "Cliffs (1)" and "Rock" under "Cliffs" share the key "Rock|Cliffs".
        return Stem(t.name) + "|" + (t.parent != null ? Stem(t.parent.name) : "");
    }

    /// <summary>True if the mesh is one of the scene's combined static batches.</summary>
    private static bool IsBatched(MeshFilter mf)
    {
        try
        {
            var m = mf.sharedMesh;
            // Unity names the meshes it builds for static batching "Combined Mesh".
            return m != null && m.name.Contains("Combined Mesh");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>True for the lowest (nearest) level-of-detail model, or for one with no level.</summary>
    private static bool IsLod0(Renderer r)
    {
        string n = r.name;
        int i = n.LastIndexOf("LOD", StringComparison.OrdinalIgnoreCase);
        // "Tree_LOD0", "Tree" and "LODGroup" count as nearest; "Tree_LOD2" does not.
        if (i < 0 || i + 3 >= n.Length || !char.IsDigit(n[i + 3]))
        {
            return true;
        }
        return n[i + 3] == '0';
    }

    /// <summary>
    /// Remembers, for each name key under the manager, the first mesh that is
    /// not batched together with its materials.
    /// </summary>
    private static void CollectDonors(Transform managerRoot)
    {
        donors.Clear();
        // Includes inactive objects and every variant under the manager, not just the active one.
        // Only the first mesh found for a key is kept.
        foreach (var mf in managerRoot.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf == null || IsBatched(mf) || mf.sharedMesh == null)
            {
                continue;
            }
            var mr = mf.GetComponent<MeshRenderer>();
            if (mr == null)
            {
                continue;
            }
            string key = Key(mf.transform);
            if (!donors.ContainsKey(key))
            {
                donors[key] = (mf.sharedMesh, mr.sharedMaterials);
            }
        }
    }

    /// <summary>
    /// A batched mesh no longer fits a piece that has moved, so it is hidden.
    /// For the nearest level of detail a plain copy of the original mesh is
    /// drawn in its place when one was found.
    /// </summary>
    private static void ReplaceBatched(Transform t)
    {
        foreach (var mf in t.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf == null || !IsBatched(mf))
            {
                continue;
            }
            var old = mf.GetComponent<MeshRenderer>();
            // A renderer already disabled, including one handled in an earlier pass, is left
            // alone.
            if (old == null || !old.enabled)
            {
                continue;
            }
            old.enabled = false;
            if (!IsLod0(old))
            {
                continue; // only the nearest level gets a stand-in
            }
            if (!donors.TryGetValue(Key(mf.transform), out var donor))
            {
                missingDonors++;
                continue; // leave it invisible
            }
            var go = new GameObject(mf.name + " (BiggerMap mesh)") { layer = mf.gameObject.layer };
            var nt = go.transform;
            // A child at identity follows the piece wherever it was moved.
            nt.SetParent(mf.transform, false);
            nt.localPosition = Vector3.zero;
            nt.localRotation = Quaternion.identity;
            nt.localScale = Vector3.one;
            go.AddComponent<MeshFilter>().sharedMesh = donor.Item1;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = donor.Item2;
            mr.shadowCastingMode = old.shadowCastingMode;
            try
            {
                mr.lightmapIndex = old.lightmapIndex;
                mr.lightmapScaleOffset = old.lightmapScaleOffset;
            }
            catch { }
            mr.receiveShadows = old.receiveShadows;
            standIns++;
        }
    }

    /// <summary>A confiner's bounding volume, taken from its original size: scaling it again would square the growth.</summary>
    private static readonly Dictionary<IntPtr, Vector3> confinerOriginal = new();

    /// <summary>
    /// The camera is clamped to its variant's bounding volume, and the new
    /// area is outside it, so without this the camera stops at the old border.
    /// </summary>
    private static void ScaleConfiners(Transform root, float k)
    {
        try
        {
            var confiners = UnityEngine.Object.FindObjectsOfType<CinemachineConfiner>();
            foreach (var c in confiners)
            {
                var bv = c.m_BoundingVolume;
                if (bv == null)
                {
                    continue;
                }
                var box = bv.TryCast<BoxCollider>();
                Vector3 before = box != null ? box.size : bv.transform.localScale;
                // Keyed by the native object, so the same volume is recognised across runs.
                IntPtr key = bv.Pointer;
                if (!confinerOriginal.TryGetValue(key, out Vector3 orig))
                {
                    orig = before;
                    confinerOriginal[key] = orig;
                }
                // Always scaled from the first size seen for this volume, so with an original 40
                // wide, x2 followed by x3 gives 120, not 240.
                Vector3 scaled = new Vector3(orig.x * k, orig.y, orig.z * k);
                if (box != null)
                {
                    box.size = scaled;
                }
                else
                {
                    bv.transform.localScale = scaled;
                }
                Plugin.Log.LogInfo($"Widened camera bounds {bv.name}.");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Camera bounds: {e.Message}");
        }
    }

    /// <summary>
    /// The navigation surface under a variant keeps its original bounds and
    /// geometry, so the AI thinks the map ends at the old border and never
    /// tries to enter the new outer area even though the terrain and the
    /// floor are there. Rebuild every surface over both.
    /// </summary>
    internal static void BuildNavMesh(Transform variant, float k)
    {
        try
        {
            // The build reads physics colliders, so the transforms moved while scaling have to
            // reach the physics scene first.
            UnityEngine.Physics.SyncTransforms();
            // Every surface in the scene, plus any under the variant not
            // already in the list (compared by native pointer).
            var surfaces = new List<NavMeshSurface>();
            foreach (var surface in UnityEngine.Object.FindObjectsOfType<NavMeshSurface>())
            {
                if (surface != null)
                {
                    surfaces.Add(surface);
                }
            }
            foreach (var s in variant.GetComponentsInChildren<NavMeshSurface>(true))
            {
                // FindObjectsOfType returns only active objects; inactive surfaces under the
                // variant are added here, once each.
                if (s != null && !surfaces.Exists(x => x.Pointer == s.Pointer))
                {
                    surfaces.Add(s);
                }
            }
            if (surfaces.Count == 0)
            {
                Plugin.Log.LogWarning("No navigation surfaces found: enemies may not reach the new outer area.");
                return;
            }
            foreach (var surface in surfaces)
            {
                var sw = Stopwatch.StartNew();
                if (Wall.Built)
                {
                    // Cover the whole area inside the edge wall.
                    var t = surface.transform;
                    var ls = t.lossyScale;
                    // Edge radius 50 gives 112 across, 6 spare on each side. Sizes are in the
                    // surface's local space, so each is divided by its scale: at scale 2, 56 local
                    // covers 112 in the world. The 0.01 floor keeps a zero scale from dividing by
                    // zero.
                    float diameter = 2f * Wall.Radius + 12f;
                    var c = t.InverseTransformPoint(Wall.Centre);
                    surface.collectObjects = CollectObjects.Volume;
                    surface.center = new Vector3(c.x, 0f, c.z);
                    surface.size = new Vector3(
                        diameter / Mathf.Max(0.01f, Mathf.Abs(ls.x)),
                        80f / Mathf.Max(0.01f, Mathf.Abs(ls.y)),
                        diameter / Mathf.Max(0.01f, Mathf.Abs(ls.z)));
                }
                else if (surface.collectObjects == CollectObjects.Volume)
                {
                    var before = surface.size;
                    var center = surface.center;
                    // Size 100 and centre 10 become 210 and 20 at k 2.
                    surface.size = new Vector3(before.x * k + 10f, before.y, before.z * k + 10f);
                    surface.center = new Vector3(center.x * k, center.y, center.z * k);
                }
                surface.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
                surface.BuildNavMesh();
                Plugin.Log.LogInfo(
                    $"Rebuilt navigation for {surface.name} ({surface.collectObjects}) in {sw.ElapsedMilliseconds} ms.");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Rebuilding navigation: {e}");
        }
    }
}

/// <summary>
/// Per-frame work: the sync and area ticks, a layout change held until the
/// host's map size is known, and a navigation rebuild a frame after scaling.
/// </summary>
public class Runner : MonoBehaviour
{
    public Runner(IntPtr ptr) : base(ptr) { }

    private static WorldVariantManager waiting;
    private static Transform pendingVariant;
    private static float pendingScale;
    private static int frames;

    internal static void WaitForHost(WorldVariantManager m)
    {
        waiting = m;
    }

    internal static void RequestNavMesh(Transform variant, float k)
    {
        pendingVariant = variant;
        pendingScale = k;
        frames = 1;
    }

    private void Update()
    {
        Sync.Tick();
        // A failing Arena or Floor tick does not stop the rest of the frame; Sync.Tick is not
        // guarded.
        try { Arena.Tick(); } catch { }
        try { Floor.Tick(); } catch { }
        if (waiting != null)
        {
            if (waiting.WasCollected || waiting == null)
            {
                waiting = null;
            }
            else if (!Sync.WaitingForHost)
            {
                // Cleared before applying, so the layout is changed once.
                var m = waiting;
                waiting = null;
                MapScaler.Apply(m);
            }
        }
        if (pendingVariant == null)
        {
            return;
        }
        // Post-decrement with frames set to 1: the first Update after a request only counts down,
        // and the rebuild runs on the second, after the moved colliders have settled. A new
        // request in between replaces both the variant and the scale.
        if (frames-- > 0)
        {
            return;
        }
        var v = pendingVariant;
        pendingVariant = null;
        if (v.WasCollected || v == null)
        {
            return;
        }
        MapScaler.BuildNavMesh(v, pendingScale);
    }
}
