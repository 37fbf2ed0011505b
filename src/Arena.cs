using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace BiggerMap
{
    // How the server puts enemies into a bigger map.
    //
    // Roaming and Boss bands take a spawn spot from EnemySpawner.SpawnEnemy; that spot is
    // moved onto the rock floor here.
    //
    // Line events get their spawn line scaled about its midpoint, and spots that end up past
    // the wall are dropped. Line and mob event configs get their spawn distance from the
    // centre scaled to the map's size in Tick.
    [HarmonyPatch]
    internal static class Arena
    {
        private static float nextConfigLook;
        private static int looks;

        // Whether the grown arena is in effect: a scale above 1 and the wall built.
        private static bool Active(out float k)
        {
            k = Sync.AppliedScale;
            // A scale of 1.01 or below counts as the vanilla map.
            return k > 1.01f && Wall.Built;
        }

        // ------------------------------------------------------------------ roaming / boss bands

        [HarmonyPatch(typeof(EnemySpawner), nameof(EnemySpawner.SpawnEnemy))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void SpawnEnemy_Prefix(ref Vector3 position)
        {
            try
            {
                // Priority.First makes this run before other prefixes, so they see the moved spot.
                // On any exception the spawn goes ahead with the original spot.
                if (Active(out _)) position = Floor.Spot(position); // mobs onto the rock, where there is any
            }
            catch
            {
            }
        }

        // ------------------------------------------------------------------ line events

        // Scales the spawn line about its own midpoint, so every downstream placement
        // (spacing, height sampling) stays as it was, just further from the centre.
        [HarmonyPatch(typeof(LineEnemyEventStarter), nameof(LineEnemyEventStarter.GetEnemySpawnPositions))]
        [HarmonyPrefix]
        private static void LinePositions_Prefix(ref Vector3 lineStartPoint, ref Vector3 lineEndPoint)
        {
            try
            {
                if (!Active(out float k)) return;
                // Example with k = 1.5: a start of (0,0,10) and an end of (20,0,10) have their mid
                // at (10,0,10), and become (-5,0,10) and (25,0,10).
                Vector3 mid = (lineStartPoint + lineEndPoint) * 0.5f;
                lineStartPoint = mid + (lineStartPoint - mid) * k;
                lineEndPoint = mid + (lineEndPoint - mid) * k;
            }
            catch
            {
            }
        }

        // Then takes the spots that fall past the wall off; there is nothing out there.
        [HarmonyPatch(typeof(LineEnemyEventStarter), nameof(LineEnemyEventStarter.GetEnemySpawnPositions))]
        [HarmonyPostfix]
        private static void LinePositions_Postfix(Il2CppSystem.Collections.Generic.List<Vector3> __result)
        {
            try
            {
                if (__result == null) return;
                if (!Active(out float k)) return;

                int total = __result.Count;
                int dropped = 0;
                // Walking backwards means RemoveAt never shifts an index that is still to be
                // visited.
                for (int i = __result.Count - 1; i >= 0; i--)
                {
                    if (!Wall.Inside(__result[i], 2f)) { __result.RemoveAt(i); dropped++; }
                }
                if (dropped > 0) Plugin.Log.LogInfo($"Line event: {total - dropped} of {total} enemies inside the edge ({dropped} past it left out).");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Line event spots: {e.Message}"); }
        }

        // ------------------------------------------------------------------ event config sizes (server)

        // Vanilla spawn distance of each config, keyed by its native pointer.
        private static readonly Dictionary<nint, float> lineDistance = [];
        private static readonly Dictionary<nint, float> mobDistance = [];

        // Factor the configs are currently sized for (1 = config is at its vanilla value).
        private static float configsAppliedFor = 1f;
        private static float lookingFor = -1f;

        internal static void Tick()
        {
            // When the arena is not active the target is 1, which puts every config it has already
            // sized back to its stored vanilla distance.
            float want = Active(out float k) ? k : 1f;
            if (Mathf.Abs(want - configsAppliedFor) < 0.001f) return;

            // Size is still settling (scene, map choice or host setting changing): look a few times during that, then stop.
            if (Mathf.Abs(want - lookingFor) > 0.001f) { lookingFor = want; looks = 0; nextConfigLook = 0f; }
            // At most five looks per target, four seconds apart. Unscaled time keeps the looks
            // going while the game is paused or slowed.
            if (looks >= 5 || Time.unscaledTime < nextConfigLook) return;
            looks++; nextConfigLook = Time.unscaledTime + 4f;

            int sized = 0;
            try
            {
                var lines = Resources.FindObjectsOfTypeAll(Il2CppType.Of<LineEnemyEventStarterConfiguration>());
                foreach (var o in lines)
                {
                    LineEnemyEventStarterConfiguration c = o?.TryCast<LineEnemyEventStarterConfiguration>();
                    if (c == null) continue;
                    // The first value seen for a pointer is kept as vanilla, and every pass
                    // multiplies that stored value. Sizing never compounds: with a base of 30,
                    // x1.5 gives 45, and going back to 1 gives 30 again.
                    if (!lineDistance.TryGetValue(c.Pointer, out float baseDist)) lineDistance[c.Pointer] = baseDist = c.SpawnDistanceFromCenter;
                    c.SpawnDistanceFromCenter = baseDist * want;
                    sized++;
                }
                var mobs = Resources.FindObjectsOfTypeAll(Il2CppType.Of<MobEnemyEventStarterConfiguration>());
                foreach (var o in mobs)
                {
                    MobEnemyEventStarterConfiguration c = o?.TryCast<MobEnemyEventStarterConfiguration>();
                    if (c == null) continue;
                    if (!mobDistance.TryGetValue(c.Pointer, out float baseDist)) mobDistance[c.Pointer] = baseDist = c.SpawnDistanceFromCenter;
                    c.SpawnDistanceFromCenter = baseDist * want;
                    sized++;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Event sizes: {e.Message}"); return; }

            // Fewer than two configs means they are probably not loaded yet, so the next look
            // tries again. After the fifth look the result is accepted even if nothing was found,
            // which stops the looking.
            if (sized < 2 && looks < 5) return; // configs not loaded yet: wait for the next look

            configsAppliedFor = want;
            Plugin.Log.LogInfo($"Line and mob events sized for the map (x{want:0.##}).");
        }

        // ------------------------------------------------------------------ objectives (server)

        [HarmonyPatch(typeof(ObjectiveDirector), nameof(ObjectiveDirector.NotifyObjectiveStarted))]
        [HarmonyPostfix]
        private static void ObjectiveStarted(IAmObjective objective)
        {
            try
            {
                if (objective == null) return;
                if (!Active(out float k)) return;
                // With k = 1.5 and ObjectiveExtraTime = 0.5, mult is 1.25. A negative setting
                // clamps to 0, giving mult 1, which is skipped.
                float mult = 1f + (k - 1f) * Mathf.Max(0f, Plugin.ObjectiveExtraTime.Value);
                if (mult <= 1.001f) return;

                var timed = objective.TryCast<IAmTimedObjective>();
                CountDownTimer timer = timed?.GetTimeLimitTimer();
                if (timer == null) return;
                float baseLimit = timer.timeLimitInSeconds;
                if (baseLimit <= 0f) return;               // no time limit for this objective
                timer.timeLimitInSeconds = baseLimit * mult;
                Plugin.Log.LogInfo($"Objective time limit: {baseLimit:0} s -> {baseLimit * mult:0} s for the bigger map.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Objective time: {e.Message}"); }
        }
    }
}
