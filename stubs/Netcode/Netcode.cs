// Stand-in for Netcode for GameObjects (Unity.Netcode, Unity.Netcode.Components). Plain: one process,
// no sockets. Starting a server or host spawns the scene's NetworkObjects; a host also spawns its own
// player through the registered prefab handler. An RPC called in this process runs at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkConfig
    {
        public GameObject PlayerPrefab;
    }

    public interface INetworkPrefabInstanceHandler
    {
        NetworkObject Instantiate(ulong ownerClientId, Vector3 position, Quaternion rotation);
        void Destroy(NetworkObject networkObject);
    }

    public class NetworkPrefabHandler
    {
        readonly Dictionary<GameObject, INetworkPrefabInstanceHandler> _handlers =
            new Dictionary<GameObject, INetworkPrefabInstanceHandler>(ReferenceEqualityComparer.Instance);

        public bool AddHandler(GameObject networkPrefabAsset, INetworkPrefabInstanceHandler instanceHandler)
            => _handlers.TryAdd(networkPrefabAsset, instanceHandler);

        internal INetworkPrefabInstanceHandler Get(GameObject prefab)
            => _handlers.TryGetValue(prefab, out var handler) ? handler : null;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public NetworkPrefabHandler PrefabHandler { get; } = new NetworkPrefabHandler();
        public ulong LocalClientId { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }

        public event Action OnTransportFailure;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnServerStarted;
        public event Action<bool> OnServerStopped;

        ulong _nextNetworkObjectId = 1;

        void OnEnable() => Singleton = this;

        public bool StartServer()
        {
            IsServer = true;
            StartServing();
            return true;
        }

        /// <summary>
        /// Nothing checks whether the manager is already running, whereas Unity returns false for a
        /// second start. LocalClientId stays 0, which matches a Unity host's ServerClientId.
        /// </summary>
        public bool StartHost()
        {
            IsServer = IsHost = IsClient = true;
            StartServing();

            GameObject prefab = NetworkConfig.PlayerPrefab;
            if (prefab != null)
            {
                INetworkPrefabInstanceHandler handler = PrefabHandler.Get(prefab);
                NetworkObject player = handler != null
                    ? handler.Instantiate(LocalClientId, Vector3.zero, Quaternion.identity)
                    : Instantiate(prefab).GetComponent<NetworkObject>();
                Spawn(player, LocalClientId, handler);
            }
            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        /// <summary>No server answers in this process, so a client only records that it started.</summary>
        public bool StartClient()
        {
            IsClient = true;
            return true;
        }

        void StartServing()
        {
            OnServerStarted?.Invoke();
            foreach (NetworkObject obj in FindObjectsByType<NetworkObject>(FindObjectsSortMode.None))
                if (!obj.IsSpawned)
                    Spawn(obj, ServerClientId, null);
        }

        void Spawn(NetworkObject obj, ulong ownerClientId, INetworkPrefabInstanceHandler handler)
        {
            obj.NetworkObjectId = _nextNetworkObjectId++;
            obj.OwnerClientId = ownerClientId;
            obj.IsSpawned = true;
            obj._handler = handler;
            foreach (NetworkBehaviour behaviour in obj.GetComponents<NetworkBehaviour>())
                behaviour.OnNetworkSpawn();
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        internal INetworkPrefabInstanceHandler _handler;

        /// <summary>0 until spawned.</summary>
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public bool IsOwnedByServer => OwnerClientId == NetworkManager.ServerClientId;

        /// <summary>
        /// This only sets the owner, whereas in Unity only the server may change ownership and the
        /// change raises ownership callbacks.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

        /// <summary>An object made by a prefab handler is handed back to that handler's Destroy.</summary>
        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            if (_handler != null)
                _handler.Destroy(this);
            else if (destroy)
                Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public virtual void OnNetworkSpawn() { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership { get; set; } = true;
    }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public interface IReaderWriter
    {
        bool IsReader { get; }
        void SerializeValue(ref FixedString32Bytes value);
    }

    public class BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        readonly TReaderWriter _implementation;
        public BufferSerializer(TReaderWriter implementation) { _implementation = implementation; }
        public bool IsReader => _implementation.IsReader;
        public bool IsWriter => !_implementation.IsReader;
        public void SerializeValue(ref FixedString32Bytes value) => _implementation.SerializeValue(ref value);
    }

    /// <summary>Writes each value as its UTF-8 length in one byte, then its bytes.</summary>
    public class BufferSerializerWriter : IReaderWriter
    {
        readonly MemoryStream _stream = new MemoryStream();
        public bool IsReader => false;
        public byte[] ToArray() => _stream.ToArray();

        public void SerializeValue(ref FixedString32Bytes value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value.ToString());
            _stream.WriteByte((byte)bytes.Length);
            _stream.Write(bytes, 0, bytes.Length);
        }
    }

    public class BufferSerializerReader : IReaderWriter
    {
        readonly MemoryStream _stream;
        public BufferSerializerReader(byte[] buffer) { _stream = new MemoryStream(buffer); }
        public bool IsReader => true;

        public void SerializeValue(ref FixedString32Bytes value)
        {
            var bytes = new byte[_stream.ReadByte()];
            _stream.ReadExactly(bytes);
            value = new FixedString32Bytes(Encoding.UTF8.GetString(bytes));
        }
    }
}

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        protected virtual bool OnIsServerAuthoritative() => true;
    }
}

namespace Unity.Collections
{
    public struct FixedString32Bytes
    {
        public const int UTF8MaxLengthInBytes = 29;
        readonly string _value;

        public FixedString32Bytes(string source)
        {
            if (Encoding.UTF8.GetByteCount(source) > UTF8MaxLengthInBytes)
                throw new ArgumentException($"'{source}' is longer than {UTF8MaxLengthInBytes} UTF-8 bytes.", nameof(source));
            _value = source;
        }

        public override string ToString() => _value ?? "";
    }
}
