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

    /// <summary>
    /// The host's value is clamped too; for example, a host scale of 0.5 is used as 1.0.
    /// </summary>
    internal static float Scale => Mathf.Clamp(hostScale ?? Plugin.Scale.Value, 1.0f, Plugin.MaxScale);

    // Per frame (Runner): the server sends its map size every couple of
    // seconds, a client listens for it, and offline each player's own applies.
    internal static void Tick()
    {
        try
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening)
            {
                // Leaving the session drops the host's values, so each player's own config applies
                // again.
                hostEnabled = null;
                hostScale = null;
                // Clearing the pointer makes the next online session register the handler again,
                // even on the same manager.
                registeredOn = IntPtr.Zero;
                return;
            }
            if (nm.CustomMessagingManager == null) return;
            if (nm.IsServer)
            {
                if (Time.unscaledTime < nextSend) return;
                // Unscaled time keeps sends going every 2 seconds even when timeScale is 0.
                nextSend = Time.unscaledTime + 2f;
                // Invariant culture writes "1.5", not "1,5", which matches the invariant parse on
                // the receiving side.
                var text = string.Format(CultureInfo.InvariantCulture, "Enabled={0};Scale={1}", Plugin.Enabled.Value, Plugin.Scale.Value);
                // This leaves two bytes per character plus headroom; for example, 30 characters
                // give a 124-byte buffer.
                using var writer = new FastBufferWriter(text.Length * 2 + 64, Unity.Collections.Allocator.Temp);
                writer.WriteValueSafe(text);
                nm.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.ReliableSequenced);
            }
            else if (registeredOn != nm.Pointer)
            {
                // The delegate is kept in a static field, so the registered instance stays
                // referenced for as long as the handler is registered.
                handler = OnReceived;
                nm.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, handler);
                // Registration is tracked per NetworkManager pointer, so a new manager instance
                // gets the handler registered again.
                registeredOn = nm.Pointer;
            }
        }
        catch (Exception e) { Plugin.Log.LogError($"Settings sync: {e.Message}"); }
    }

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
                // Parts with no '=' or an empty key are skipped.
                if (i <= 0) continue;
                var key = part.Substring(0, i);
                var val = part.Substring(i + 1);
                if (key == "Enabled" && bool.TryParse(val, out var b)) en = b;
                if (key == "Scale" && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) sc = f;
            }
            // A message without a key sets that value back to null, so the player's own setting is
            // used for it.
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
