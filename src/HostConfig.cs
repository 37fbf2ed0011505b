using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Unity.Netcode;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BiggerMap;

// ---------------------------------------------------------------------------
// Host companion for LAN play.
//
// While you host, your settings (all but the personal ones) go out to every
// player on one named message of the shared messaging system. While you are
// a client in a game whose host has the mod, your game follows the host's
// settings as they arrive. The copy on your own disk is untouched: personal
// settings you change while in the host's game are saved to your own file
// with the host's values left out, and everything else goes back to your own
// values when you leave.
//
// HostConfigRunner below is an injected MonoBehaviour whose Update drives
// the per-frame Tick.
// ---------------------------------------------------------------------------

internal static partial class HostConfig
{
    private static ConfigFile cfg;
    private static string messageName;
    private static string[] personal;      // keys this client's own copy always keeps, whether hosted or not
    // mod GUID -> why this client's copy of that mod should stay off while hosted, when the host doesn't have it.
    private static Dictionary<string, string> whenHostLacksMod;
    private static System.Func<bool> active; // optional gate for following a host

    private static CustomMessagingManager.HandleNamedMessageDelegate handler;
    private static nint registeredOn;        // UnityEngine.Object address - ReferenceEquals() off this goes stale
    // Everything this client had before a host's settings replaced it.
    private static readonly Dictionary<ConfigEntryBase, string> originals = new Dictionary<ConfigEntryBase, string>();

    private static float nextSend;
    private static float joinedAt;
    private static string lastSent;
    private static string lastApplied;

    private static bool overriding;      // currently holding the host's settings (copy of originals taken)
    private static bool heardFromHost;   // a host actually answered, not just "its the server we connected to"
    private static bool warnedMissing;
    private static bool savedFlag;
    private static bool savingPersonal;  // our own save in flight - its OnSettingChanged echo isn't someone else's edit

    internal static bool FromHost => overriding && heardFromHost;

    internal static void Init(BasePlugin plugin, string guid, string[] personalKeys = null, Dictionary<string, string> offWithoutHost = null, System.Func<bool> isActive = null)
    {
        cfg = plugin.Config;
        // Derived from the plugin GUID, so the message name is shared only by copies of this
        // plugin.
        messageName = guid + ".HostConfig";
        personal = personalKeys ?? Array.Empty<string>();
        whenHostLacksMod = offWithoutHost ?? new Dictionary<string, string>();
        active = isActive;
        cfg.SettingChanged += OnSettingChanged;
        plugin.AddComponent<HostConfigRunner>();
    }

    // A personal setting changed while this client was applying a host's
    // settings: save it (with the host's values left out) to your own file.
    private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
    {
        try
        {
            // savingPersonal is checked because SavePersonal's own value swaps raise this event
            // again.
            if (!overriding || savingPersonal || !IsPersonal(e.ChangedSetting.Definition))
                return;
            SavePersonal();
        }
        catch
        {
        }
    }

    private static string Id(ConfigDefinition d) => d.Section + "." + d.Key;

    private static bool IsPersonal(ConfigDefinition d)
    {
        foreach (string p in personal)
            if (p.EndsWith(".*") ? d.Section == p.Substring(0, p.Length - 2) : Id(d) == p)
                return true;
        return false;
    }

    // Per-frame tick; cheap early-outs keep it free outside a hosted session.
    internal static void Tick()
    {
        try
        {
            var nm = NetworkManager.Singleton;
            bool online = nm != null && nm.IsListening;

            // Only a listening, non-server connection that passes the optional gate follows a
            // host.
            bool joined = online && !nm.IsServer && (active == null || active());
            if (!joined)
            {
                if (overriding) Restore();
                if (online && nm.IsServer) HostTick(nm);  // the server announces its own settings
                if (!online) registeredOn = IntPtr.Zero;  // next session re-registers on the fresh manager
                return;
            }

            ClientTick(nm);
        }
        catch (Exception e) { Plugin.Log.LogError("Host settings: " + e.Message); }
    }

    private static void HostTick(NetworkManager nm)
    {
        // The full settings go out every 1.5 seconds even when unchanged, so players who join
        // later still receive them.
        if (Time.unscaledTime < nextSend || nm.CustomMessagingManager == null) return;
        nextSend = Time.unscaledTime + 1.5f;

        var lines = new List<string>();
        foreach (var kv in cfg)
            if (!IsPersonal(kv.Key))
                lines.Add(kv.Key.Section + "\x1F" + kv.Key.Key + "\x1F" + kv.Value.GetSerializedValue());
        // Two fields instead of three is how the receiver tells the version line from a setting.
        lines.Add("@version\x1f" + Plugin.Version);

        var text = string.Join("\x1E", lines);

        // Sized at two bytes per character plus room for the length prefix; 100 characters take a
        // 264-byte buffer.
        using (var writer = new FastBufferWriter(text.Length * 2 + 64, Unity.Collections.Allocator.Temp))
        {
            writer.WriteValueSafe(text);
            // Fragmented delivery lets the text be larger than one packet.
            nm.CustomMessagingManager.SendNamedMessageToAll(messageName, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        // The send happens every time, but the log line appears only when the text differs from
        // the last one sent.
        if (text == lastSent) return;
        lastSent = text;
        Plugin.Log.LogInfo("Sending this game's settings to all players.");
    }

    // A client listens for the host's settings once per manager, and says so
    // when a host that doesn't answer some seconds after joining has no mod.
    private static void ClientTick(NetworkManager nm)
    {
        // A new manager pointer means a new session, so the handler is registered again and the
        // ten-second wait starts over.
        if (registeredOn != nm.Pointer && nm.CustomMessagingManager != null)
        {
            handler = OnReceived;
            nm.CustomMessagingManager.RegisterNamedMessageHandler(messageName, handler);
            registeredOn = nm.Pointer;
            joinedAt = Time.unscaledTime;
            warnedMissing = false;
        }
        // The warning fires once per session, ten seconds after joining, and only if nothing has
        // arrived.
        if (heardFromHost || warnedMissing || Time.unscaledTime < joinedAt + 10f) return;
        warnedMissing = true;

        var why = new List<string>();
        foreach (var kv in whenHostLacksMod)
            why.Add($"{kv.Key}: {kv.Value}");
        Plugin.Log.LogWarning($"The host doesn't seem to have {Plugin.Guid}: this game keeps your own settings." +
                              (why.Count > 0 ? " " + string.Join(" ", why) : ""));
    }

    private static void OnReceived(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out string text);
            // Begin clears heardFromHost, so it is set to true only after Begin runs.
            if (!overriding) Begin();
            heardFromHost = true;
            // The host repeats itself every 1.5 seconds; identical text is skipped.
            if (text == lastApplied) return;
            lastApplied = text;

            int applied = 0;
            string hostVersion = null;
            foreach (var line in text.Split('\x1E'))
            {
                var f = line.Split('\x1F');
                if (f.Length == 2 && f[0] == "@version") hostVersion = f[1];
                else if (f.Length == 3)
                {
                    var def = new ConfigDefinition(f[0], f[1]);
                    // Personal keys are ignored even if a host sends them, and keys this client
                    // lacks are not counted.
                    if (!IsPersonal(def) && Set(Id(def), f[2])) applied++;
                }
            }
            Plugin.Log.LogInfo($"Using the host's settings ({applied} values).");
            NoteHostVersion(hostVersion);
        }
        catch (Exception e) { Plugin.Log.LogError("Host settings (receive): " + e.Message); }
    }

    // Warns when the host sent no version or an older one than this client's.
    // The host's settings still apply verbatim, so the effects keep matching it.
    private static void NoteHostVersion(string v)
    {
        try
        {
            // A missing version means the host sent no version line at all.
            if (v == null)
            {
                Plugin.Log.LogWarning($"The host has an older {Plugin.Guid} (before 0.9.14) than yours ({Plugin.Version}): where things spawn follows the host's copy. Ask them to update.");
                return;
            }
            // When either version fails to parse, only the informational line is written.
            if (Version.TryParse(v, out var host) && Version.TryParse(Plugin.Version, out var mine) && host < mine)
                Plugin.Log.LogWarning($"The host has {Plugin.Guid} {v}, older than yours ({Plugin.Version}): where things spawn follows the host's copy. Ask them to update.");
            else
                Plugin.Log.LogInfo($"The host has {Plugin.Guid} {v}.");
        }
        catch { }
    }

    private static void Begin()
    {
        overriding = true;
        heardFromHost = false;
        warnedMissing = false;
        lastApplied = null;
        // Host values arrive many at once; don't rewrite this client's
        // config file for each of them.
        savedFlag = cfg.SaveOnConfigSet;
        cfg.SaveOnConfigSet = false;
    }

    private static bool Set(string id, string value)
    {
        foreach (var kv in cfg)
        {
            if (Id(kv.Key) != id) continue;
            var e = kv.Value;
            // Only the first value seen is kept, so later host updates never overwrite this
            // client's own value.
            if (!originals.ContainsKey(e)) originals[e] = e.GetSerializedValue();
            // Writing only on a difference avoids raising SettingChanged for values that already
            // match.
            if (e.GetSerializedValue() != value) e.SetSerializedValue(value);
            return true;
        }
        return false;
    }

    // Write this client's own settings back to its own file only - with
    // every setting the host currently owns swapped back to this client's
    // value for the save, so the host's values never end up in that file.
    private static void SavePersonal()
    {
        savingPersonal = true;
        var kept = new Dictionary<ConfigEntryBase, string>();
        try
        {
            foreach (var kv in originals)
            {
                kept[kv.Key] = kv.Key.GetSerializedValue();
                // The host's value is set aside and this client's own value is put in for the
                // save.
                kv.Key.SetSerializedValue(kv.Value);
            }
            cfg.Save();
        }
        finally
        {
            // Runs even if the save throws, so the host's values stay in effect afterwards.
            foreach (var kv in kept)
                try { kv.Key.SetSerializedValue(kv.Value); } catch { }
            savingPersonal = false;
        }
    }

    // Back to this computer's own settings.
    private static void Restore()
    {
        foreach (var kv in originals)
            try { kv.Key.SetSerializedValue(kv.Value); } catch { }
        originals.Clear();
        overriding = false;
        heardFromHost = false;
        lastApplied = null;
        // Restored after the entries are reset, so they are written by the single Save below
        // rather than one at a time.
        cfg.SaveOnConfigSet = savedFlag;
        try { cfg.Save(); } catch { }
        Plugin.Log.LogInfo("Left the game; back to this computer's own settings.");
    }
}

// Lives on the plugin's own host object (see HostConfig.Init's AddComponent).
// A plain IL2CPP MonoBehaviour is what reliably gets an Update driven on this game's runtime; HostConfig's static methods are the logic
// this class just hooks onto that clock.
public class HostConfigRunner : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop creates the managed wrapper for an injected type through this pointer
    /// constructor.
    /// </summary>
    public HostConfigRunner(IntPtr ptr) : base(ptr) { }

    private void Update() => HostConfig.Tick();
}
