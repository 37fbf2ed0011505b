using HarmonyLib;
using UnityEngine;

namespace BiggerMap;

/// <summary>The layout the map was last spread on (set by MapScaler.Apply).</summary>
[HarmonyPatch]
internal static class GridMap
{
    internal static Transform Root;
}
