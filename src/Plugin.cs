/*
 * Sets up the plugin when BepInEx loads it: it keeps the logger, starts the host-settings sharing,
 * binds the Map settings, then applies the Harmony patches and adds the Runner component.
 * HostConfig.Init subscribes to Config.SettingChanged before the binds, and its per-frame sends
 * read whatever entries Config holds at that time. The Arena and Floor patches are each wrapped so
 * that a failure there is logged and loading goes on. A failure patching MapScaler or GridMap ends
 * Load before Runner is added.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace BiggerMap;

// Makes the arenas bigger.
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "minetro.BiggerMap";
    public const string Name = "BiggerMap";
    /// <summary>
    /// HostConfig sends this in its version line, and clients compare it with
    /// System.Version.TryParse, so it must stay a dotted number; a host on 0.9.13 makes a 0.9.14
    /// client warn.
    /// </summary>
    public const string Version = "0.9.14";

    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> Scale;
    /// <summary>
    /// Upper bound of Scale's range: at 1.8 the arena is 1.8x as wide, about 3.24x the area.
    /// </summary>
    internal const float MaxScale = 1.8f;
    internal static ConfigEntry<bool> FillGaps;
    internal static ConfigEntry<bool> FillGrass;
    internal static ConfigEntry<int> MaxGrassCopies;
    internal static ConfigEntry<bool> RebuildNavMesh;
    internal static ConfigEntry<bool> InvisibleEdge;
    internal static ConfigEntry<bool> RemoveInvisibleBlockers;
    internal static ConfigEntry<float> ObjectiveExtraTime;

    public override void Load()
    {
        Log = base.Log;
        // No personal keys are passed, so IsPersonal is false for every key: a host sends all of
        // these settings, and a joined client follows all of them.
        HostConfig.Init(this, Guid);
        Enabled = Config.Bind("Map", "Enabled", true, "Make the arena bigger.");
        Scale = Config.Bind("Map", "Scale", 1.5f,
            new ConfigDescription("How much wider the arena is (1.5 = 1.5x as wide, about 2.25x the area).",
                new AcceptableValueRange<float>(1.0f, MaxScale)));
        FillGaps = Config.Bind("Map", "FillBorderGaps", true,
            "Add copies of the border ring's pieces so the bigger ring has no gaps.");
        FillGrass = Config.Bind("Map", "FillGrass", true,
            "Add copies of grass and flowers so the bigger ground isn't bare.");
        MaxGrassCopies = Config.Bind("Map", "MaxGrassCopies", 2,
            new ConfigDescription("Most extra copies of each grass field (more copies = more objects to draw).",
                new AcceptableValueRange<int>(0, 3)));
        RebuildNavMesh = Config.Bind("Map", "RebuildNavigation", true,
            "Rebuild the enemies' navigation for the new layout (needed for enemies to reach the outer area).");
        RemoveInvisibleBlockers = Config.Bind("Map", "RemoveInvisibleBlockers", true,
            "Switch off solid pieces left with nothing visible on them after spreading (they'd be invisible walls).");
        InvisibleEdge = Config.Bind("Map", "InvisibleEdge", true,
            "Add an invisible wall just inside the moved border so players and enemies can't slip out through gaps.");
        ObjectiveExtraTime = Config.Bind("Map", "ObjectiveExtraTime", 1f,
            new ConfigDescription("Extra time for timed objectives (herding, statues, capture...), as everything in them is farther apart. 1 = in step with the map (x1.5 map: x1.5 time), 0 = none.",
                new AcceptableValueRange<float>(0f, 3f)));

        var harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(MapScaler));
        harmony.PatchAll(typeof(GridMap));
        try
        {
            harmony.PatchAll(typeof(Arena));
        }
        catch (System.Exception e)
        {
            Log.LogError($"Failed to apply the spawn and event fixes: {e.Message}");
        }

        try
        {
            harmony.PatchAll(typeof(Floor));
        }
        catch (System.Exception e)
        {
            Log.LogError($"Failed to apply the spawn-spot fix: {e.Message}");
        }
        AddComponent<Runner>();
        Log.LogInfo($"{Name} {Version} ready.");
    }
}
