// Stand-in for Netcode for GameObjects (Unity.Netcode), not the network library: one process holds
// one local game, whose manager is Singleton (the first manager started); other managers started in
// the same process are remote peers on one in-process wire, where a named message sent to a client id
// reaches that peer's handler at once, with the sender's id. No transport, no RPCs, no replication.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Reliable,
        ReliableSequenced,
    }

    public class NetworkManager : MonoBehaviour
    {
        // Client id to the started manager that has it.
        private static readonly Dictionary<ulong, NetworkManager> Wire = new Dictionary<ulong, NetworkManager>();

        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }

        // The host is client 0.
        public const ulong ServerClientId = 0;

        public void StartHost() => Begin(ServerClientId, true);

        public void StartClient()
        {
            ulong id = 1;
            while (Wire.ContainsKey(id))
            {
                id++;
            }
            Begin(id, false);
        }

        // Each start brings a new messaging manager and spawn manager.
        private void Begin(ulong clientId, bool server)
        {
            LocalClientId = clientId;
            IsServer = server;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
            Wire[clientId] = this;
            Singleton ??= this;
        }

        public void Shutdown()
        {
            if (Wire.TryGetValue(LocalClientId, out var nm) && nm == this)
            {
                Wire.Remove(LocalClientId);
            }
            if (Singleton == this)
            {
                Singleton = null;
            }
            IsServer = false;
            CustomMessagingManager = null;
        }

        internal static NetworkManager Peer(ulong clientId) => Wire.TryGetValue(clientId, out var nm) ? nm : null;
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager owner;

        internal CustomMessagingManager(NetworkManager owner)
        {
            this.owner = owner;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        // A message to a client id that no peer has, or under a name that it has no handler for, is
        // dropped.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var peer = NetworkManager.Peer(clientId)?.CustomMessagingManager;
            if (peer != null && peer.handlers.TryGetValue(messageName, out var handler))
            {
                handler(owner.LocalClientId, new FastBufferReader(messageStream.ToArray()));
            }
        }
    }

    // A ulong takes 8 bytes; a string its length (4 bytes), then 2 bytes a character.
    public class FastBufferWriter : IDisposable
    {
        private readonly byte[] buffer;
        private int position;

        public FastBufferWriter(int size, Allocator allocator)
        {
            buffer = new byte[size];
        }

        public static int GetWriteSize(string s) => sizeof(int) + s.Length * sizeof(char);

        public void WriteValueSafe(ulong value)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(Take(sizeof(ulong)), value);
        }

        public void WriteValueSafe(string s)
        {
            BinaryPrimitives.WriteInt32LittleEndian(Take(sizeof(int)), s.Length);
            foreach (char c in s)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(Take(sizeof(char)), c);
            }
        }

        private Span<byte> Take(int count)
        {
            if (position + count > buffer.Length)
            {
                throw new OverflowException("Writing past the end of the buffer.");
            }
            position += count;
            return buffer.AsSpan(position - count, count);
        }

        internal byte[] ToArray() => buffer.AsSpan(0, position).ToArray();

        /// <summary>
        /// Frees nothing, since the buffer is a managed array; the real writer holds native memory
        /// from its Allocator that Dispose releases.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class FastBufferReader
    {
        private readonly byte[] buffer;
        private int position;

        internal FastBufferReader(byte[] buffer)
        {
            this.buffer = buffer;
        }

        public void ReadValueSafe(out ulong value)
        {
            value = BinaryPrimitives.ReadUInt64LittleEndian(Take(sizeof(ulong)));
        }

        public void ReadValueSafe(out string s)
        {
            var chars = new char[BinaryPrimitives.ReadInt32LittleEndian(Take(sizeof(int)))];
            for (int i = 0; i < chars.Length; i++)
            {
                chars[i] = (char)BinaryPrimitives.ReadUInt16LittleEndian(Take(sizeof(char)));
            }
            s = new string(chars);
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            if (position + count > buffer.Length)
            {
                throw new OverflowException("Reading past the end of the buffer.");
            }
            position += count;
            return buffer.AsSpan(position - count, count);
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        private static ulong nextId = 1;

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }

        // Registers it with the local game's manager, owned by the host.
        public void Spawn()
        {
            // Nothing checks that the local game is listening or is the server. In Netcode for
            // GameObjects, Spawn throws when called on a client.
            NetworkObjectId = nextId++;
            IsSpawned = true;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
            if (destroy)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Any caller may change the owner here, and the change stays local. In Netcode for
        /// GameObjects only the server may change ownership.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsOwner => NetworkManager.Singleton != null && NetworkObject != null && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;
    }
}
