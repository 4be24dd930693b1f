// Stand-in for the game's network library (Unity.Netcode) and Unity.Collections' Allocator: the network manager
// with its prefab lists, network objects and behaviours, spawning and despawning, and named messages with their
// buffers. One process is the host; the loopback link to clients is in NetcodeLink.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Unity.Collections
{
    /// <summary>
    /// Imitates Netcode for GameObjects within one process. The host hands out network object ids,
    /// keeps the table of spawned objects and calls OnNetworkSpawn and OnNetworkDespawn on every
    /// child behaviour. Named messages travel as byte arrays through the Link, and the host
    /// delivers its own copy directly.
    /// </summary>
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class NetworkPrefab { public GameObject Prefab; }

    public sealed class NetworkPrefabsList : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<NetworkPrefab> List = new();
    }

    public sealed class NetworkPrefabs
    {
        public Il2CppSystem.Collections.Generic.List<NetworkPrefabsList> NetworkPrefabsLists = new();
        /// <summary>Prefabs added at run time with AddNetworkPrefab.</summary>
        internal readonly List<GameObject> Added = new();

        /// <summary>Every registered prefab, listed and added.</summary>
        public IEnumerable<GameObject> All()
        {
            foreach (var l in NetworkPrefabsLists) if (l?.List != null) foreach (var p in l.List) if (p?.Prefab != null) yield return p.Prefab;
            foreach (var p in Added) yield return p;
        }

        public GameObject ByHash(uint hash) => All().FirstOrDefault(p => p.GetComponent<NetworkObject>()?.GlobalObjectIdHash == hash);
    }

    public sealed class NetworkConfig { public NetworkPrefabs Prefabs = new(); }

    public sealed partial class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public NetworkConfig NetworkConfig = new();
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        internal readonly Dictionary<ulong, NetworkObject> Spawned = new();
        private ulong _nextId = 1;

        private void Awake() { Singleton = this; }
        private void OnDestroy() { if (Singleton == this) Singleton = null; }

        /// <summary>Registers a prefab made at run time; its hash must be free.</summary>
        public void AddNetworkPrefab(GameObject prefab)
        {
            var no = prefab.GetComponent<NetworkObject>() ?? throw new Exception($"{prefab.name} has no NetworkObject");
            var clash = NetworkConfig.Prefabs.All().FirstOrDefault(p => p != prefab && p.GetComponent<NetworkObject>()?.GlobalObjectIdHash == no.GlobalObjectIdHash);
            if (clash != null) throw new Exception($"{prefab.name}: GlobalObjectIdHash {no.GlobalObjectIdHash} is already taken by {clash.name}");
            if (!NetworkConfig.Prefabs.Added.Contains(prefab)) NetworkConfig.Prefabs.Added.Add(prefab);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartHost() => Listen(asClientToo: true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartServer() => Listen(asClientToo: false);

        private bool Listen(bool asClientToo)
        {
            if (IsListening) return false;
            IsServer = IsListening = true;
            IsClient = asClientToo;
            LocalClientId = ServerClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            Link?.Listen(this);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartClient()
        {
            if (IsListening) return false;
            if (Link == null || !Link.Join(this, out ulong id)) return false;
            IsClient = IsListening = true;
            LocalClientId = id;
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        public void Shutdown()
        {
            Link?.Close();
            IsServer = IsClient = IsListening = false;
            CustomMessagingManager = null;
        }

        internal ulong NextObjectId() => _nextId++;
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public uint GlobalObjectIdHash;
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }

        /// <summary>Host only: gives the object its id and tells its behaviours (and the clients) it exists.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            // destroyWithScene is ignored in this stub, whereas Netcode uses it to decide whether
            // the object is destroyed when its scene unloads. A caller that is not the server gets
            // a plain Exception here rather than Netcode's NotServerException.
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) throw new Exception("Only the server can spawn network objects.");
            SpawnAs(nm.NextObjectId(), nm);
            nm.Link?.Spawned(this);
        }

        /// <summary>Host only: spawns the object owned by that client.</summary>
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            OwnerClientId = clientId;
            Spawn(destroyWithScene);
        }

        internal void SpawnAs(ulong id, NetworkManager nm)
        {
            NetworkObjectId = id;
            IsSpawned = true;
            nm.Spawned[id] = this;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkSpawn();
        }

        /// <summary>Host only: tells the behaviours (and the clients) it is gone, then destroys it.</summary>
        public void Despawn(bool destroy = true)
        {
            var nm = NetworkManager.Singleton;
            // No server role is checked here, unlike Netcode, which throws NotServerException when
            // a client tries to despawn.
            if (!IsSpawned) return;
            nm?.Link?.Despawned(this);
            DespawnLocal(nm);
            if (destroy) StandIn.Engine.DestroyNow(gameObject);
        }

        internal void DespawnLocal(NetworkManager nm)
        {
            IsSpawned = false;
            nm?.Spawned.Remove(NetworkObjectId);
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkDespawn();
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsClient => NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient;
        public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
        public ulong NetworkObjectId => NetworkObject?.NetworkObjectId ?? 0;
        public ulong OwnerClientId => NetworkObject?.OwnerClientId ?? 0;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public sealed class CustomMessagingManager : Il2CppObjectBase
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();
        private readonly NetworkManager _nm;
        internal CustomMessagingManager(NetworkManager nm) { _nm = nm; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        /// <summary>Server only: the message goes to every client, the host's own included.</summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!_nm.IsServer) throw new Exception("Only the server can send to all clients.");
            byte[] bytes = messageStream.ToArray();
            _nm.Link?.Named(messageName, bytes);
            if (_nm.IsClient) Deliver(NetworkManager.ServerClientId, messageName, bytes);
        }

        internal void Deliver(ulong sender, string name, byte[] bytes)
        {
            if (_handlers.TryGetValue(name, out var h)) h(sender, new FastBufferReader(bytes));
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private MemoryStream _stream;
        private readonly int _capacity;
        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1)
        {
            // The allocator is ignored in this stub, which buffers in a managed MemoryStream,
            // while Netcode uses it to allocate native memory.
            _stream = new MemoryStream();
            _capacity = Math.Max(size, maxSize);
        }

        /// <summary>A length, then the characters as two bytes each.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            // oneByteChars is ignored, so every character takes two bytes here, while Netcode
            // writes one byte per character when it is true.
            byte[] chars = Encoding.Unicode.GetBytes(s);
            if (_stream.Length + 4 + chars.Length > _capacity) throw new OverflowException("Writing past the end of the buffer");
            _stream.Write(BitConverter.GetBytes(s.Length));
            _stream.Write(chars);
        }

        public byte[] ToArray() => _stream?.ToArray() ?? Array.Empty<byte>();
        public void Dispose() { _stream?.Dispose(); }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly byte[] _data;
        private int _pos;
        public FastBufferReader(byte[] data) { _data = data; _pos = 0; }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            if (_pos + 4 > _data.Length) throw new OverflowException("Reading past the end of the buffer");
            // oneByteChars is ignored here too, so this reader expects the four-byte length and
            // two-byte characters that this stub's writer produces.
            int n = BitConverter.ToInt32(_data, _pos);
            if (n < 0 || _pos + 4 + 2 * n > _data.Length) throw new OverflowException("Reading past the end of the buffer");
            s = Encoding.Unicode.GetString(_data, _pos + 4, 2 * n);
            _pos += 4 + 2 * n;
        }

        public void Dispose() { }
    }
}
