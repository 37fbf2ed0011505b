// Stand-in for Unity Netcode for GameObjects and Unity.Collections. Games are played in one process:
// the network is a line that named messages travel on as bytes. What a server sends to all waits on
// the line until a client registers a handler of that name, and is handed to it on a later frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public NetworkManager() => Singleton = this;

        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }

        public bool IsServer { get; private set; }

        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public NetworkSpawnManager SpawnManager { get; } = new();

        public bool StartHost()
        {
            CustomMessagingManager.line.Clear(); // a new game: nothing from an earlier one is waiting
            return Start(true);
        }

        public bool StartClient() => Start(false);

        public void Shutdown()
        {
            IsListening = IsServer = false;
            CustomMessagingManager = null;
        }

        private bool Start(bool server)
        {
            IsListening = true;
            IsServer = server;
            CustomMessagingManager = new CustomMessagingManager();
            return true;
        }
    }

    public class CustomMessagingManager
    {
        internal static readonly List<(string Name, byte[] Data)> line = [];
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = [];

        static CustomMessagingManager() => Time.EarlyFrame += Deliver;

        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery) =>
            line.Add((messageName, messageStream.ToArray()));

        // Hands what waits on the line to the client's handlers.
        private static void Deliver()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.IsServer)
            {
                return;
            }
            foreach (var message in line.ToArray())
            {
                if (nm.CustomMessagingManager?.handlers.TryGetValue(message.Name, out var handler) == true)
                {
                    line.Remove(message);
                    handler(0, new FastBufferReader(message.Data));
                }
            }
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream stream = new();
        private readonly BinaryWriter writer;

        public FastBufferWriter(int size, Unity.Collections.Allocator allocator) => writer = new BinaryWriter(stream);

        public void WriteValueSafe(string s, bool oneByteChars = false) => writer.Write(s);

        internal byte[] ToArray() => stream.ToArray();

        public void Dispose() => writer.Dispose();
    }

    public sealed class FastBufferReader
    {
        private readonly BinaryReader reader;

        internal FastBufferReader(byte[] data) => reader = new BinaryReader(new MemoryStream(data));

        public void ReadValueSafe(out string s, bool oneByteChars = false) => s = reader.ReadString();
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; internal set; }

        public bool IsOwner { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        // The network object this behaviour belongs to: on its own object or a parent.
        public NetworkObject NetworkObject
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    if (t.GetComponent<NetworkObject>() is { } o)
                    {
                        return o;
                    }
                }
                return null;
            }
        }

        public virtual void OnNetworkSpawn() { }
    }

    public class NetworkSpawnManager
    {
        // Makes the object at the position, spawned and owned by the server.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkObject InstantiateAndSpawn(NetworkObject networkPrefab, ulong ownerClientId = 0, bool destroyWithScene = false,
            bool isPlayerObject = false, bool forceOverride = false, Vector3 position = default, Quaternion rotation = default)
        {
            var go = UnityEngine.Object.Instantiate(networkPrefab.gameObject, null);
            go.transform.position = position;
            var obj = go.GetComponent<NetworkObject>();
            obj.IsSpawned = obj.IsOwner = true;
            foreach (var b in go.GetComponentsInChildren<NetworkBehaviour>(true))
            {
                b.OnNetworkSpawn();
            }
            return obj;
        }
    }
}
