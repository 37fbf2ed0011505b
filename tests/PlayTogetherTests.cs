/*
 * Checks that a joining client lays out and plays with the host's map scale and settings, gets its
 * own back on leaving, and warns about a host with an older copy or none. The tests switch between
 * host and client through Network, step time with Frames, and check positions, config values and
 * the Log text. SendAsHost hands the client hand-built host messages.
 */
using System.IO;
using Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BiggerMap.Tests;

// The host and the client are played in turn: what the host sends waits on the line for the client.
public class PlayTogetherTests : GameTest
{
    [Fact]
    public void A_client_waits_for_the_hosts_map_size_and_lays_out_at_it()
    {
        HostThenJoin(() => Plugin.Scale.Value = 1.2f, () => Plugin.Scale.Value = 1.6f);
        var world = SmallArena.Build();
        world.ActivateCorrectVariant();
        var rock = world.GetActiveVariant().transform.Find("Border/Rock (0)");
        // The rock's base x of 40 is scaled: 40 × 1.2 = 48 with the host's size and 40 × 1.6 = 64
        // with this player's own, and it stays at 40 until the host's size arrives.
        Near(new Vector3(40f, 0f, 0f), rock.position);
        Assert.Contains("Waiting for the host's map size", Log);
        Frames(2);
        Near(new Vector3(48f, 0f, 0f), rock.position);

        Network.Shutdown();
        Frames(1);
        var own = SmallArena.Build();
        own.ActivateCorrectVariant();
        Near(new Vector3(64f, 0f, 0f), own.GetActiveVariant().transform.Find("Border/Rock (0)").position);
    }

    [Fact]
    public void A_client_follows_the_hosts_settings_and_gets_its_own_back_on_leaving()
    {
        HostThenJoin(() => Plugin.MaxGrassCopies.Value = 0, () => Plugin.MaxGrassCopies.Value = 3);
        Frames(2);
        Assert.Equal(0, Plugin.MaxGrassCopies.Value);
        // The host's value applies in memory only, so the config file keeps the player's own 3.
        Assert.Contains("MaxGrassCopies = 3", File.ReadAllText(ConfigFile));
        Assert.Contains("Using the host's settings", Log);
        Network.Shutdown();
        Frames(1);
        Assert.Equal(3, Plugin.MaxGrassCopies.Value);
        Assert.Contains("MaxGrassCopies = 3", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void A_client_warns_of_a_host_with_an_older_copy_or_none()
    {
        Network.StartHost();
        Network.Shutdown();
        Frames(1);
        Network.StartClient();
        Frames(1);
        SendAsHost("Map\u001FMaxGrassCopies\u001F1");
        Frames(1);
        Assert.Contains("The host has an older minetro.BiggerMap (before 0.9.14)", Log);
        // Fields are split by U+001F and entries by U+001E, and a trailing @version entry carries
        // the host's version.
        SendAsHost("Map\u001FMaxGrassCopies\u001F2\u001E@version\u001F0.9.1");
        Frames(1);
        Assert.Contains("The host has minetro.BiggerMap 0.9.1, older than yours", Log);

        Network.Shutdown();
        Frames(1);
        Network.StartClient();
        Frames(1);
        // With time passing and no host message, the client warns that the host lacks the plugin.
        Frames(1, 11f);
        Assert.Contains("The host doesn't seem to have minetro.BiggerMap", Log);
    }

    // Hosts a game with the host's settings, leaves it, and joins one with this player's own.
    private static void HostThenJoin(System.Action host, System.Action own)
    {
        Network.StartHost();
        host();
        Frames(1, 2f);
        Network.Shutdown();
        Frames(1);
        own();
        Network.StartClient();
    }

    private static void SendAsHost(string text)
    {
        using var writer = new FastBufferWriter(256, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(text);
        // Uses the plugin's HostConfig named message, reliable and in order, so the client reads
        // it as host settings.
        Network.CustomMessagingManager.SendNamedMessageToAll(Plugin.Guid + ".HostConfig", writer, NetworkDelivery.ReliableSequenced);
    }
}
