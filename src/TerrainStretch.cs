using System.Collections.Generic;
using UnityEngine;

namespace BiggerMap;

// Stretches the ground terrains of a variant around its centre so they cover
// the whole scaled arena. The terrain's size is scaled horizontally and its
// position is moved outwards from the centre; the original size is remembered
// so it can be restored afterwards.
internal static class TerrainStretch
{
    // The terrain data may be shared: the original size is kept per terrain
    // data, so stretching again doesn't compound.
    private static readonly Dictionary<string, Vector3> originalSize = new();

    /// <summary>
    /// Two terrain data assets with the same name and resolution share one remembered size.
    /// </summary>
    private static string Key(TerrainData td) => td.name + "#" + td.heightmapResolution;

    internal static void Apply(Transform variantRoot, float k)
    {
        foreach (var terrain in variantRoot.GetComponentsInChildren<Terrain>(true))
        {
            if (terrain == null) continue;
            try { Stretch(terrain, variantRoot.position, k); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Couldn't stretch the ground ({terrain.name}): {e.Message}"); }
        }
    }

    private static void Stretch(Terrain terrain, Vector3 centre, float k)
    {
        var td = terrain.terrainData;
        if (td == null) return;
        var key = Key(td);
        var cur = td.size;
        // The first size seen becomes the original, so a later Apply scales from it rather than
        // from an already stretched size.
        if (!originalSize.TryGetValue(key, out var orig)) { orig = cur; originalSize[key] = orig; }
        // Height is kept, so only the horizontal footprint grows.
        var wanted = new Vector3(orig.x * k, orig.y, orig.z * k);
        if ((cur - wanted).sqrMagnitude > 0.0001f) td.size = wanted;
        var p = terrain.transform.position;
        // Offsets from the centre scale by k; for example, centre x 0, terrain x -50 and k 2 give
        // x -100.
        terrain.transform.position = new Vector3(
            centre.x + (p.x - centre.x) * k,
            p.y,
            centre.z + (p.z - centre.z) * k);
        Plugin.Log.LogInfo($"Stretched the ground {terrain.name} x{k:0.##} ({orig.x:0}x{orig.z:0} -> {wanted.x:0}x{wanted.z:0}).");
    }

    internal static void Restore(Transform variantRoot)
    {
        foreach (var terrain in variantRoot.GetComponentsInChildren<Terrain>(true))
        {
            try
            {
                var td = terrain?.terrainData;
                if (td == null) continue;
                if (originalSize.TryGetValue(Key(td), out var orig))
                    if ((td.size - orig).sqrMagnitude > 0.0001f) td.size = orig;
                // terrain.transform intentionally not restored
            }
            catch { }
        }
    }
}
