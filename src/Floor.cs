using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace BiggerMap;

/// <summary>
/// Nothing spawns off the rocks.
/// </summary>
/// <remarks>
/// <para>
/// A prefab that belongs on the ground is put onto the nearest spot of the navigation mesh that lies
/// inside the wall and has a complete path to the middle of the map. Where no path can be worked out,
/// a spot counts as floor when it is not much higher than the middle.
/// </para>
/// <para>
/// What was put down that way is watched afterwards. Each pass looks at up to forty of the things it
/// is tracking, four times a second, and one found stranded three passes running is brought back.
/// </para>
/// </remarks>
[HarmonyPatch]
internal static partial class Floor
{
    /// <summary>Whether a prefab is one that belongs on the ground.</summary>
    private enum Kind
    {
        Unchecked,
        Ground,
        Other
    }

    /// <summary>
    /// Cached per prefab by its native pointer, so each prefab's components are searched only once.
    /// </summary>
    private static readonly Dictionary<nint, Kind> kinds = new();

    /// <summary>
    /// Whether a spot reaches the middle, keyed by its position rounded to cells.
    /// </summary>
    private static readonly Dictionary<long, bool> connected = new();
    private static Vector3 middle;
    private static bool haveMiddle;

    private static int moved;
    private static float nextReport;

    private static nint nativePath;
    private static bool pathBroken;

    /// <summary>Whether the grown arena is in effect: a scale above 1 and the wall built.</summary>
    private static bool Active() => Sync.AppliedScale > 1.01f && Wall.Built;

    /// <summary>
    /// Keeps the spawns on the floor.
    /// </summary>
    [HarmonyPatch(typeof(NetworkSpawnManager), nameof(NetworkSpawnManager.InstantiateAndSpawn))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.High)]
    private static void Spawn_Prefix(NetworkObject networkPrefab, bool isPlayerObject, ref Vector3 position)
    {
        // A failure here leaves the position as it was passed in, and the spawn goes ahead there.
        try
        {
            if (isPlayerObject || networkPrefab == null || !Active())
                return;
            if (KindOf(networkPrefab) != Kind.Ground)
                return;

            var wasAt = position;
            position = Spot(position);

            // Only a shift of more than one unit counts as moved, since the squared length is
            // compared with 1.
            if ((position - wasAt).sqrMagnitude > 1f)
            {
                moved++;
                if (Time.unscaledTime >= nextReport)
                {
                    // Logs at most once every thirty seconds, while the count keeps running.
                    nextReport = Time.unscaledTime + 30f;
                    Plugin.Log.LogInfo(
                        $"Moved {moved} spawn(s) off rocks or back inside the edge so far (latest: {networkPrefab.name}).");
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Spawn spot: {e.Message}");
        }
    }

    /// <summary>
    /// Both the prefix and this postfix use the same tests, so only ground prefabs that were placed
    /// are watched.
    /// </summary>
    [HarmonyPatch(typeof(NetworkSpawnManager), nameof(NetworkSpawnManager.InstantiateAndSpawn))]
    [HarmonyPostfix]
    private static void Spawn_Postfix(NetworkObject networkPrefab, bool isPlayerObject, NetworkObject __result)
    {
        try
        {
            if (isPlayerObject || networkPrefab == null || __result == null || !Active())
                return;
            if (KindOf(networkPrefab) == Kind.Ground)
                Keep(__result);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Something spawned that is watched for being stranded.
    /// </summary>
    private sealed class Kept
    {
        public NetworkObject Obj;
        public EnemyNavigationController Nav;

        /// <summary>Passes in a row that found it stranded.</summary>
        public int Strikes;
    }

    private static readonly List<Kept> kept = new();
    /// <summary>
    /// Guards against watching the same object twice, since both spawn postfixes may offer it.
    /// </summary>
    private static readonly HashSet<nint> keptPtrs = new();
    private static int cursor;
    private static float nextKeep;

    [HarmonyPatch(typeof(PushObjectivePushable), nameof(PushObjectivePushable.OnNetworkSpawn))]
    [HarmonyPostfix]
    private static void Core_Spawn(PushObjectivePushable __instance)
    {
        try
        {
            if (__instance != null)
                Keep(__instance.NetworkObject);
        }
        catch
        {
        }
    }

    private static void Keep(NetworkObject o)
    {
        // HashSet.Add returns false for a pointer already watched, which ends the call.
        if (o == null || !keptPtrs.Add(o.Pointer))
            return;

        EnemyNavigationController nav = null;
        try
        {
            nav = o.GetComponentInChildren<EnemyNavigationController>(true);
        }
        catch
        {
        }

        kept.Add(new Kept { Obj = o, Nav = nav });
    }

    /// <summary>
    /// Looks at up to forty watched things four times a second and brings back any that have been
    /// stranded three passes running.
    /// </summary>
    internal static void Tick()
    {
        if (kept.Count == 0 || Time.unscaledTime < nextKeep)
            return;
        // The 0.25 second gap gives four passes a second.
        nextKeep = Time.unscaledTime + 0.25f;

        var on = Active();
        // At most forty objects per pass; with more, the cursor carries on from where the last
        // pass stopped.
        var allowed = Math.Min(kept.Count, 40);

        // The count check matters because entries are removed inside the loop.
        for (var n = 0; n < allowed && kept.Count > 0; n++)
        {
            if (cursor >= kept.Count)
                cursor = 0;
            var k = kept[cursor];

            try
            {
                var o = k.Obj;
                // Checks the managed reference, the IL2CPP wrapper and Unity's destroyed state in
                // turn; any of them drops the entry.
                if (o is null || o.WasCollected || o == null || !o.IsSpawned)
                {
                    keptPtrs.Remove(k.Obj?.Pointer ?? IntPtr.Zero);
                    // The cursor is not advanced, because the next entry slides into this slot.
                    kept.RemoveAt(cursor);
                    continue;
                }

                cursor++;
                // Only the owner moves things, and strikes restart when the arena is not active or
                // ownership is elsewhere.
                if (!on || !o.IsOwner)
                {
                    k.Strikes = 0;
                    continue;
                }

                var at = o.transform.position;
                // The navigator's position is preferred over the transform when there is a
                // controller, and the transform is kept if reading it fails.
                if (k.Nav != null && !k.Nav.WasCollected)
                {
                    try
                    {
                        at = k.Nav.GetNavigatorPosition();
                    }
                    catch
                    {
                    }
                }

                // Any pass that finds it on the floor wipes the count, so the three strikes must
                // be consecutive.
                if (!Stranded(at))
                {
                    k.Strikes = 0;
                    continue;
                }

                // Three passes in a row before anything is moved.
                if (++k.Strikes < 3)
                    continue;

                k.Strikes = 0;
                Bring(k, at);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Keeping things on the floor: {e.Message}");
                // An object that throws is no longer watched.
                keptPtrs.Remove(k.Obj?.Pointer ?? IntPtr.Zero);
                kept.Remove(k);
            }
        }
    }

    /// <summary>
    /// Onto the floor when something stood off it anyway.
    /// </summary>
    /// <remarks>
    /// The navigation agent is warped where there is one, the rigidbody is stopped and moved, and the
    /// transform is written last. A pushable objective is set down a little above the floor.
    /// </remarks>
    private static void Bring(Kept k, Vector3 from)
    {
        var o = k.Obj;
        var spot = Spot(from);
        // Nothing is done when the floor spot is within half a unit, since the squared distance is
        // compared with 0.25.
        if ((spot - from).sqrMagnitude < 0.25f)
            return;

        var moved = false;

        // With a navigation controller, its navigator's agent is used; otherwise any child agent
        // is warped, but only if enabled.
        if (k.Nav != null && !k.Nav.WasCollected)
        {
            try
            {
                var nav = k.Nav.GetNavigator()?.GetTransform();
                var agent = nav != null ? nav.GetComponent<NavMeshAgent>() : null;
                if (agent != null)
                {
                    agent.Warp(spot);
                    moved = true;
                }
            }
            catch
            {
            }
        }
        else
        {
            try
            {
                var agent = o.GetComponentInChildren<NavMeshAgent>();
                if (agent != null && agent.enabled)
                {
                    agent.Warp(spot);
                    moved = true;
                }
            }
            catch
            {
            }
        }

        // A pushable objective is set 0.8 above the floor; everything else is placed on it.
        var raise = o.GetComponentInChildren<PushObjectivePushable>() ? 0.8f : 0f;
        try
        {
            var rb = o.GetComponentInChildren<Rigidbody>();
            // Kinematic bodies are left alone here; the transform write below still moves them.
            if (rb != null && !rb.isKinematic)
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.position = spot + Vector3.up * raise;
            }
        }
        catch
        {
        }

        // Written last so the transform ends at the spot whatever the agent or rigidbody did.
        o.transform.position = spot + Vector3.up * raise;

        brought++;
        // The first ten are each logged, and after that at most one every thirty seconds.
        if (brought <= 10 || Time.unscaledTime >= nextBroughtLog)
        {
            nextBroughtLog = Time.unscaledTime + 30f;
            Plugin.Log.LogInfo(
                $"Brought {o.name} back onto the floor ({from.x:0}, {from.y:0.#}, {from.z:0}) -> " +
                $"({spot.x:0}, {spot.y:0.#}, {spot.z:0}){(moved ? "" : " (no agent)")}. {brought} so far.");
        }
    }

    private static int brought;
    private static float nextBroughtLog;

    /// <summary>
    /// Whether something standing here is off the floor.
    /// </summary>
    /// <param name="pos">Where it stands.</param>
    /// <returns>True when it is outside the wall, off the navigation mesh, well above it, or on ground
    /// that does not reach the middle.</returns>
    private static bool Stranded(Vector3 pos)
    {
        // The negative margin means it must be more than one unit beyond the wall to count as
        // outside.
        if (!Wall.Inside(pos, -1f))
            return true;

        // No mesh within three units means stranded.
        if (!NavMesh.SamplePosition(pos, out var nav, 3f, NavMesh.AllAreas))
            return true;
        if (pos.y - nav.position.y > 2.5f)
            return true;

        return !Connected(nav.position);
    }

    /// <summary>
    /// Whether a prefab belongs on the ground, by what it is built from.
    /// </summary>
    private static Kind KindOf(NetworkObject prefab)
    {
        var key = prefab.Pointer;
        if (kinds.TryGetValue(key, out var cached))
            return cached;

        // A prefab that throws while being inspected is cached as Other and never placed.
        var kind = Kind.Other;
        try
        {
            var go = prefab.gameObject;
            // Inactive children count too, so parts switched off in the prefab still mark it as
            // ground.
            if (go.GetComponentInChildren<Enemy>(true) != null ||
                go.GetComponentInChildren<EnemyNavigationController>(true) != null ||
                go.GetComponentInChildren<HerdingTarget>(true) != null ||
                go.GetComponentInChildren<PetrifiedEnemy>(true) != null ||
                go.GetComponentInChildren<Collectable>(true) != null ||
                go.GetComponentInChildren<PushObjectivePushable>(true) != null ||
                go.GetComponentInChildren<CapturePoint>(true) != null ||
                go.GetComponentInChildren<HealthPickup>(true) != null ||
                go.GetComponentInChildren<MagnetPickup>(true) != null ||
                go.GetComponentInChildren<ArtifactChestWithPickup>(true) != null ||
                go.GetComponentInChildren(Il2CppInterop.Runtime.Il2CppType.Of<IPickup>(), true) != null)
            {
                kind = Kind.Ground;
            }
        }
        catch
        {
        }

        kinds[key] = kind;
        return kind;
    }

    /// <summary>
    /// A position that is inside the walls and on ground that is reachable from where things are.
    /// </summary>
    internal static Vector3 Spot(Vector3 p)
    {
        // A point near the edge is first pulled three units inside the wall before any search.
        var reference = Wall.Inside(p, 1.5f) ? p : Wall.Clamp(p, 3f);
        if (OnFloor(reference, out var onFloor))
            return onFloor;

        // At the height of the middle, so a spot above a rock top is asked about at floor level.
        var floor = reference;
        if (EnsureMiddle())
            floor.y = middle.y;

        if (OnFloor(floor, out onFloor))
            return onFloor;

        // Twenty-four spots around it, eight at each of three distances, nearest first.
        for (var ring = 1; ring <= 3; ring++)
            for (var a = 0; a < 8; a++)
            {
                // Odd rings are turned half a step, so ring 1 starts at 22.5 degrees and ring 2 at
                // 0; the distances are 2.5, 5 and 7.5.
                var angle = (a + 0.5f * (ring & 1)) * Mathf.PI / 4f;
                var from = floor + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (ring * 2.5f);

                if (Wall.Inside(from, 1.5f) && OnFloor(from, out onFloor))
                    return onFloor;
            }

        // And otherwise walked toward the centre of the wall in steps of two.
        var toCentre = Wall.Centre - floor;
        toCentre.y = 0f;
        float centreDistance = toCentre.magnitude;
        if (centreDistance > 0.1f)
        {
            var inward = toCentre / centreDistance;
            for (var along = 2f; along < centreDistance; along += 2f)
                if (OnFloor(floor + inward * along, out onFloor))
                    return onFloor;
        }

        // When nothing qualified, the result is the clamped point, lowered to the middle's height
        // when that is known, and it is not checked against the mesh.
        return floor;
    }

    private static bool OnFloor(Vector3 p, out Vector3 floor)
    {
        // Set even on failure, so callers always get a value.
        floor = p;

        if (!NavMesh.SamplePosition(p, out var nav, 3f, NavMesh.AllAreas))
            return false;

        // The sampled point must still be one unit inside the wall, since sampling can reach three
        // units outward.
        if (!Wall.Inside(nav.position, 1f))
            return false;

        floor = nav.position;
        return Connected(nav.position);
    }

    /// <summary>
    /// Whether a position reaches the middle of the floor.
    /// </summary>
    /// <remarks>
    /// Where no path can be worked out, a position no more than one and a half above the middle counts
    /// as reaching it.
    /// </remarks>
    private static bool Connected(Vector3 p)
    {
        // Cells are two units across and 1.5 high, each axis masked to twenty bits; for example
        // (10.9, 3, -4) gives x 5, z -2 (0xFFFFE) and y 2.
        var key = (Mathf.RoundToInt(p.x / 2f) & 0xFFFFFL) |
                  ((Mathf.RoundToInt(p.z / 2f) & 0xFFFFFL) << 20) |
                  ((Mathf.RoundToInt(p.y / 1.5f) & 0xFFFFFL) << 40);
        if (connected.TryGetValue(key, out var reaches))
            return reaches;

        // Without a middle every spot counts as reaching it, and nothing is cached, so it is asked
        // again later.
        if (!EnsureMiddle())
            return true;

        // The height fallback is cached as well, so a cell keeps whatever answer it got first.
        if (!PathToMiddle(p, out reaches))
            reaches = p.y <= middle.y + 1.5f;

        connected[key] = reaches;
        return reaches;
    }

    /// <summary>
    /// The navigation mesh's spot nearest the centre of the wall.
    /// </summary>
    private static bool EnsureMiddle()
    {
        if (haveMiddle)
            return true;

        // The search reaches 25 units from the wall's centre; a miss is not remembered and is
        // retried on the next call.
        if (!NavMesh.SamplePosition(Wall.Centre, out var nav, 25f, NavMesh.AllAreas))
            return false;

        middle = nav.position;
        haveMiddle = true;
        return true;
    }

    /// <summary>
    /// Whether the navigation mesh has a complete path from a position to the middle.
    /// </summary>
    /// <returns>False when no path can be worked out at all.</returns>
    private static bool PathToMiddle(Vector3 from, out bool complete)
    {
        complete = false;
        if (pathBroken)
            return false;

        try
        {
            // One native path is created once and reused by every query.
            if (nativePath == IntPtr.Zero)
                nativePath = NavMeshPath.InitializeNavMeshPath();
            if (nativePath == IntPtr.Zero)
            {
                // Once marked broken, paths are never tried again, and every spot is judged by
                // height from then on.
                pathBroken = true;
                return false;
            }

            var start = from;
            var end = middle;
            var found = NavMesh.CalculatePathInternal_Injected(ref start, ref end, NavMesh.AllAreas, nativePath);
            complete = found && NavMeshPath.get_status_Injected(nativePath) == NavMeshPathStatus.PathComplete;
            return true;
        }
        catch (Exception e)
        {
            pathBroken = true;
            Plugin.Log.LogWarning(
                $"Path check unavailable ({e.Message}); telling rock tops apart by height instead.");
            return false;
        }
    }
}
