using System;
using System.IO;
using BepInEx;
using Example;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BiggerMap.Tests;

/// <summary>
/// What BepInEx and the game do around each test: the plug-in is loaded once, as BepInEx loads it;
/// each test then starts offline, in a new scene, with the default settings, and reads the log.
/// </summary>
public abstract class GameTest : IDisposable
{
    /// <summary>
    /// The process id gives each test process its own config folder, so runs in other processes
    /// don't write to this file.
    /// </summary>
    protected static readonly string ConfigFile = Path.Combine(Path.GetTempPath(), $"BiggerMap.Tests.{Environment.ProcessId}", Plugin.Guid + ".cfg");
    protected static readonly string LoadLog;
    protected static readonly Plugin Loaded;
    protected static readonly NetworkManager Network;
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new();

    static GameTest()
    {
        // Set before Load, so the plug-in's config file is bound in the folder that ConfigFile
        // names.
        Paths.ConfigPath = Path.GetDirectoryName(ConfigFile);
        var was = Console.Out;
        var output = new StringWriter();
        // Load's output is captured on its own as LoadLog, and the real console is restored
        // afterwards.
        Console.SetOut(output);
        Loaded = new Plugin();
        Loaded.Load();
        Console.SetOut(was);
        LoadLog = output.ToString();
        Network = new GameObject("Network").AddComponent<NetworkManager>();
        // Kept across the LoadScene that each test's constructor does.
        UnityEngine.Object.DontDestroyOnLoad(Network.gameObject);
    }

    protected GameTest()
    {
        Network.Shutdown();
        Time.Frame();
        SceneManager.LoadScene("Arena");
        foreach (var (_, entry) in Loaded.Config)
        {
            // The settings are static and shared by every test, so any value an earlier test
            // changed is put back to its default here.
            entry.BoxedValue = entry.DefaultValue;
        }
        Console.SetOut(log);
    }

    protected string Log => log.ToString();

    /// <summary>The small arena, activated and played for a few frames.</summary>
    protected static Transform Grown(bool originals = true)
    {
        var world = SmallArena.Build(originals);
        world.ActivateCorrectVariant();
        Frames(3);
        return world.GetActiveVariant().transform;
    }

    protected static void Frames(int count, float seconds = 1f / 60f)
    {
        for (int i = 0; i < count; i++)
        {
            Time.Frame(seconds);
        }
    }

    protected static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 0.01f, $"expected {expected}, got {actual}");

    protected static float Flat(Vector3 p) => new Vector2(p.x, p.z).magnitude;

    /// <summary>
    /// Gives the console back, since each test sent its output to its own log.
    /// </summary>
    public void Dispose() => Console.SetOut(console);
}
