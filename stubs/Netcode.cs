/*
 * Stand-in for Netcode for GameObjects (Unity.Netcode): a loopback network in one process. This
 * program is the host (client id 0) or one client; the other peers are only ids. Named messages
 * to other peers leave the process: they are recorded in Sent with their bytes. The host's part
 * starts the network, connects and disconnects peers and delivers their messages to the handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager
    {
        public static NetworkManager Singleton;
        public bool IsServer;
        public ulong LocalClientId;
        readonly List<ulong> connected = new List<ulong>();
        public IReadOnlyList<ulong> ConnectedClientsIds => connected;
        public CustomMessagingManager CustomMessagingManager = new CustomMessagingManager();
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        /// <summary>Starts as host (client id 0) or as the client with this id.</summary>
        public static NetworkManager Start(ulong localClientId = 0)
        {
            Singleton = new NetworkManager { IsServer = localClientId == 0, LocalClientId = localClientId };
            Singleton.connected.Add(localClientId);
            return Singleton;
        }
        public void Connect(ulong id)
        {
            if (connected.Contains(id)) return;
            connected.Add(id);
            OnClientConnectedCallback?.Invoke(id);
        }
        public void Disconnect(ulong id)
        {
            if (connected.Remove(id)) OnClientDisconnectCallback?.Invoke(id);
        }
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class CustomMessagingManager
    {
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        /// <summary>Messages that left this process: name, target client id and bytes.</summary>
        public readonly List<(string name, ulong to, byte[] data)> Sent = new List<(string, ulong, byte[])>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream) =>
            Sent.Add((name, clientId, messageStream.ToArray()));

        /// <summary>The server sends to every connected client but itself.</summary>
        public void SendNamedMessageToAll(string name, FastBufferWriter messageStream)
        {
            var nm = NetworkManager.Singleton;
            foreach (var id in nm.ConnectedClientsIds.Where(i => i != nm.LocalClientId).ToList())
                SendNamedMessage(name, id, messageStream);
        }

        /// <summary>A message from another peer arrives: runs the handler registered for its name.</summary>
        public void Deliver(string name, ulong sender, FastBufferWriter message)
        {
            if (handlers.TryGetValue(name, out var h)) h(sender, new FastBufferReader(message.ToArray()));
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public FastBufferWriter(int size, Unity.Collections.Allocator allocator) { w = new BinaryWriter(stream); }
        public void WriteValueSafe(string s, bool oneByteChars = false) => w.Write(s);
        public void WriteValueSafe(int value) => w.Write(value);
        public void WriteValueSafe(bool value) => w.Write(value);
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
        public void Dispose() => w.Dispose();
    }

    public class FastBufferReader
    {
        readonly BinaryReader r;
        public FastBufferReader(byte[] data) { r = new BinaryReader(new MemoryStream(data)); }
        public void ReadValueSafe(out string s, bool oneByteChars = false) => s = r.ReadString();
        public void ReadValueSafe(out int value, bool unused = false) => value = r.ReadInt32();
        public void ReadValueSafe(out bool value, bool unused = false) => value = r.ReadBoolean();
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public ulong OwnerClientId;
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned;
        public void Spawn() => IsSpawned = true;
    }
}
