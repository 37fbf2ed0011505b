using BepInEx;
using System;
using System.Globalization;
using Unity.Netcode;
using UnityEngine;

namespace BiggerMap;

// Settings sync: the host's map Enabled/Scale overrides every player's own
// config when they play together. Only Enabled and Scale are synced. Without
// the host's values, each player's own settings apply.
internal static class Sync
{
    private const string MessageName = "minetro.BiggerMap.Settings";
    private static CustomMessagingManager.HandleNamedMessageDelegate handler;
    private static IntPtr registeredOn;
    private static float nextSend;

    // The host is the authority on the map everyone sees. null = no host info yet.
    private static bool? hostEnabled;
    private static float? hostScale;

    internal static float AppliedScale; // the scale in use for the layout now (Runner)

    internal static bool Enabled => hostEnabled ?? Plugin.Enabled.Value;
    // True while an online client is still waiting for the host's size.
    internal static bool WaitingForHost
    {
        get
        {
            try
            {
                var n = NetworkManager.Singleton;
                return n != null && n.IsListening && !n.IsServer && hostScale == null;
            }
            catch { return false; }
        }
    }

    internal static float Scale => Mathf.Clamp(hostScale ?? Plugin.Scale.Value, 1.0f, Plugin.MaxScale);

    private static void OnReceived(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out string data);
            bool? en = null;
            float? sc = null;
            foreach (var part in data.Split(';'))
            {
                var i = part.IndexOf('=');
                if (i <= 0) continue;
                var key = part.Substring(0, i);
                var val = part.Substring(i + 1);
                if (key == "Enabled" && bool.TryParse(val, out var b)) en = b;
                if (key == "Scale" && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) sc = f;
            }
            var changed = en != hostEnabled || sc != hostScale;
            hostEnabled = en;
            hostScale = sc;
            if (changed)
                Plugin.Log.LogInfo($"Using the host's map size: {(en == false ? "off" : $"x{sc:0.##}")}.");
            // Values that came late (after this realm's layout) apply from the next realm.
            if (changed && AppliedScale > 0 && sc != AppliedScale)
                Plugin.Log.LogWarning("The host's map size changed after this realm was laid out; it applies from the next realm.");
        }
        catch (Exception e) { Plugin.Log.LogError($"Settings sync (receive): {e.Message}"); }
    }
}
