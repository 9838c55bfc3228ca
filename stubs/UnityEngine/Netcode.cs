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
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode.Components
{
    public class NetworkAnimator : NetworkBehaviour { }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public struct FastBufferWriter : IDisposable
    {
        private MemoryStream _stream;
        private BinaryWriter _writer;
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _stream = new MemoryStream(Math.Max(size, 0));
            _writer = new BinaryWriter(_stream, Encoding.UTF8);
        }
        public static int GetWriteSize(string s, bool oneByteChars = false) => sizeof(int) + Encoding.UTF8.GetByteCount(s ?? "");
        public int Length => (int)_stream.Length;
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            var bytes = Encoding.UTF8.GetBytes(s ?? "");
            _writer.Write(bytes.Length);
            _writer.Write(bytes);
        }
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            switch (value)
            {
                case bool v: _writer.Write(v); break;
                case byte v: _writer.Write(v); break;
                case int v: _writer.Write(v); break;
                case uint v: _writer.Write(v); break;
                case long v: _writer.Write(v); break;
                case ulong v: _writer.Write(v); break;
                case float v: _writer.Write(v); break;
                case double v: _writer.Write(v); break;
                case Vector3 v: _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); break;
                default: throw new NotSupportedException(typeof(T).Name);
            }
        }
        public byte[] ToArray() => _stream.ToArray();
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly BinaryReader _reader;
        public FastBufferReader(byte[] data, Allocator allocator = Allocator.Temp) { _reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8); }
        public void ReadValueSafe(out string s, bool oneByteChars = false) => s = Encoding.UTF8.GetString(_reader.ReadBytes(_reader.ReadInt32()));
        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            object v;
            var t = typeof(T);
            if (t == typeof(bool)) v = _reader.ReadBoolean();
            else if (t == typeof(byte)) v = _reader.ReadByte();
            else if (t == typeof(int)) v = _reader.ReadInt32();
            else if (t == typeof(uint)) v = _reader.ReadUInt32();
            else if (t == typeof(long)) v = _reader.ReadInt64();
            else if (t == typeof(ulong)) v = _reader.ReadUInt64();
            else if (t == typeof(float)) v = _reader.ReadSingle();
            else if (t == typeof(double)) v = _reader.ReadDouble();
            else if (t == typeof(Vector3)) v = new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
            else throw new NotSupportedException(t.Name);
            value = (T)v;
        }
        public void Dispose() { }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal readonly Queue<(string name, ulong sender, byte[] data)> Inbox = new Queue<(string, ulong, byte[])>();
        internal CustomMessagingManager(NetworkManager owner) { _owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            SendNamedMessage(messageName, new[] { clientId }, messageStream, networkDelivery);
        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var data = messageStream.ToArray();
            foreach (var id in clientIds)
                foreach (var peer in NetworkManager.All.Where(m => m != _owner && m.IsListening && m.LocalClientId == id))
                    peer.CustomMessagingManager.Inbox.Enqueue((messageName, _owner.LocalClientId, data));
        }
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            SendNamedMessage(messageName, _owner.ConnectedClientsIds.ToList(), messageStream, networkDelivery);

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
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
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
            IsServer = IsHost = IsClient = IsListening = true;
            LocalClientId = ServerClientId;
            ConnectedClientsIds.Add(ServerClientId);
            return true;
        }

        /// <summary>Joins the first listening host in the process and takes the next client id.</summary>
        public bool StartClient()
        {
            var host = All.FirstOrDefault(m => m.IsServer && m.IsListening);
            if (host == null) return false;
            IsClient = IsListening = true;
            LocalClientId = _nextClient++;
            host.ConnectedClientsIds.Add(LocalClientId);
            ConnectedClientsIds.AddRange(host.ConnectedClientsIds);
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
        public ulong OwnerClientId { get; set; }
        public bool IsSpawned { get; private set; }
        public bool IsOwner => NetworkManager.Singleton != null && NetworkManager.Singleton.LocalClientId == OwnerClientId;

        /// <summary>Spawns it on every machine in the process, under one id.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned) return;
            NetworkObjectId = _nextId++;
            IsSpawned = true;
            foreach (var m in NetworkManager.All) m.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) { OwnerClientId = clientId; Spawn(destroyWithScene); }
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            foreach (var m in NetworkManager.All) m.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; set; }
        public NetworkObjectReference(NetworkObject networkObject) { NetworkObjectId = networkObject.NetworkObjectId; }
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var m = networkManager ?? NetworkManager.Singleton;
            return m != null && m.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
        }
    }
}
