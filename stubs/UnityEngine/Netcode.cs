// Stand-in for Unity Netcode for GameObjects and Unity.Collections, with an in-process transport:
// every NetworkManager in the process is one machine. A named message is queued on each receiving
// manager and handed to its handler when that manager runs (its Update while it is Singleton), so a
// test plays the host and a client by switching NetworkManager.Singleton.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { ReliableSequenced }

    /// <summary>Writes strings and the bool, byte and ulong values the plug-in sends.</summary>
    public struct FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _stream;
        private readonly BinaryWriter _writer;
        /// <summary>
        /// The size is only a starting capacity and the allocator is ignored: the stream grows as
        /// needed, where Netcode's FastBufferWriter throws OverflowException once a write passes
        /// its size (or its larger maximum size, when one is given).
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator)
        {
            _stream = new MemoryStream(size);
            _writer = new BinaryWriter(_stream, Encoding.UTF8);
        }
        public static int GetWriteSize(string s) => sizeof(int) + Encoding.UTF8.GetByteCount(s);
        public void WriteValueSafe(string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            _writer.Write(bytes.Length);
            _writer.Write(bytes);
        }
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            switch (value)
            {
                case bool v: _writer.Write(v); break;
                case byte v: _writer.Write(v); break;
                case ulong v: _writer.Write(v); break;
                default: throw new NotSupportedException(typeof(T).Name);
            }
        }
        public byte[] ToArray() => _stream.ToArray();
        /// <summary>
        /// Does nothing here; Netcode's writer frees its native buffer on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Reads back what FastBufferWriter wrote, in the same order.</summary>
    public struct FastBufferReader
    {
        private readonly BinaryReader _reader;
        public FastBufferReader(byte[] data) { _reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8); }
        public void ReadValueSafe(out string s) => s = Encoding.UTF8.GetString(_reader.ReadBytes(_reader.ReadInt32()));
        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            var t = typeof(T);
            value = (T)(t == typeof(bool) ? _reader.ReadBoolean() : t == typeof(byte) ? _reader.ReadByte() : t == typeof(ulong) ? (object)_reader.ReadUInt64()
                : throw new NotSupportedException(t.Name));
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal readonly Queue<(string name, ulong sender, byte[] data)> Inbox = new Queue<(string, ulong, byte[])>();
        internal CustomMessagingManager(NetworkManager owner) { _owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            SendNamedMessage(messageName, new[] { clientId }, messageStream, networkDelivery);
        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var data = messageStream.ToArray();
            foreach (var id in clientIds)
                foreach (var peer in NetworkManager.All.Where(m => m != _owner && m.IsListening && m.LocalClientId == id))
                    peer.CustomMessagingManager.Inbox.Enqueue((messageName, _owner.LocalClientId, data));
        }

        internal void Deliver()
        {
            while (Inbox.Count > 0)
            {
                var (name, sender, data) = Inbox.Dequeue();
                if (_handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(data));
            }
        }
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        internal static readonly List<NetworkManager> All = new List<NetworkManager>();
        private static ulong _nextClient = 1;
        public static NetworkManager Singleton { get; set; }

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        public CustomMessagingManager CustomMessagingManager { get; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        public NetworkManager() { CustomMessagingManager = new CustomMessagingManager(this); }

        private void Awake() { All.Add(this); if (Singleton == null) Singleton = this; }
        private void OnDestroy() { All.Remove(this); if (Singleton == this) Singleton = null; }

        public bool StartHost()
        {
            IsServer = IsListening = true;
            LocalClientId = ServerClientId;
            ConnectedClientsIds.Add(ServerClientId);
            return true;
        }

        /// <summary>Joins the first listening host in the process and takes the next client id.</summary>
        public bool StartClient()
        {
            // Connects at once and returns false when no host is listening; Netcode's StartClient
            // only begins connecting, and the connection and client id arrive later through its
            // callbacks.
            var host = All.FirstOrDefault(m => m.IsServer && m.IsListening);
            if (host == null) return false;
            IsListening = true;
            LocalClientId = _nextClient++;
            host.ConnectedClientsIds.Add(LocalClientId);
            foreach (var pair in host.SpawnManager.SpawnedObjects) SpawnManager.SpawnedObjects[pair.Key] = pair.Value;
            return true;
        }

        /// <summary>Hands queued messages to their handlers, while this manager is the running machine.</summary>
        private void Update() { if (Singleton == this) CustomMessagingManager.Deliver(); }
    }

    public class NetworkObject : MonoBehaviour
    {
        private static ulong _nextId = 1;
        public ulong NetworkObjectId { get; private set; }
        /// <summary>
        /// Anyone may set this here; in Netcode OwnerClientId is read-only to callers, and
        /// ownership changes through ChangeOwnership on the server.
        /// </summary>
        public ulong OwnerClientId { get; set; }
        public bool IsSpawned { get; private set; }
        public bool IsOwner => NetworkManager.Singleton != null && NetworkManager.Singleton.LocalClientId == OwnerClientId;

        /// <summary>Spawns it on every machine in the process, under one id.</summary>
        public void Spawn()
        {
            // Nothing checks that the caller is the server, so a client may spawn here; Netcode
            // throws NotServerException for that.
            if (IsSpawned) return;
            NetworkObjectId = _nextId++;
            IsSpawned = true;
            foreach (var m in NetworkManager.All) m.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }
        public void SpawnWithOwnership(ulong clientId) { OwnerClientId = clientId; Spawn(); }

        /// <summary>Despawns it on every machine and destroys its GameObject.</summary>
        public void Despawn()
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            foreach (var m in NetworkManager.All) m.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
    }
}
