// Stand-in for Unity Netcode for GameObjects: an in-process server; clients are joined by the host, and ClientRpcs called on the server are reported as sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>One ClientRpc as the server sent it (stand-in record of what went out to a client).</summary>
    public sealed class ClientRpcMessage
    {
        public ulong TargetClientId;
        public NetworkBehaviour Sender;
        public string Method;
        public object[] Args;
        public override string ToString() => $"-> client {TargetClientId}: {Sender.GetType().Name}.{Method}({string.Join(", ", Args.Select(a => a is Array arr ? $"[{arr.Length}]" : a))})";
    }

    public class NetworkConfig
    {
        public GameObject PlayerPrefab;
    }

    public class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        readonly Dictionary<ulong, NetworkClient> _clients = new Dictionary<ulong, NetworkClient>();
        readonly List<ulong> _clientIds = new List<ulong>();
        ulong _nextClientId = 1, _nextObjectId = 1;
        internal readonly List<NetworkObject> spawned = new List<NetworkObject>();

        public bool IsServer { get; private set; }
        /// <summary>
        /// Fixed at false here, so IsHost is never true; in Netcode a host is both server and
        /// client, and IsClient is true on it.
        /// </summary>
        public bool IsClient => false;
        public bool IsHost => IsServer && IsClient;
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId => ServerClientId;
        public const ulong ServerClientId = 0;

        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => _clients;
        public IReadOnlyList<ulong> ConnectedClientsIds => _clientIds;

        public event Action OnServerStarted;
        public event Action<bool> OnServerStopped;
        public event Action OnClientStarted;
        public event Action<bool> OnClientStopped;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnTransportFailure;

        /// <summary>Raised for each ClientRpc the server sends (stand-in: what reached the clients).</summary>
        public event Action<ClientRpcMessage> ClientRpcSent;

        void Awake() => Singleton = this;

        void OnDestroy() { if (Singleton == this) Singleton = null; }

        public bool StartServer()
        {
            if (IsServer) return false;
            RpcPatch.Apply();
            IsServer = true;
            OnServerStarted?.Invoke();
            return true;
        }

        /// <summary>What the transport does when a client connects: spawns its player object, then raises the connect event.</summary>
        public ulong ConnectClient()
        {
            if (!IsServer || ShutdownInProgress) throw new InvalidOperationException("The server is not listening");
            ulong id = _nextClientId++;
            var client = new NetworkClient { ClientId = id };
            _clients.Add(id, client);
            _clientIds.Add(id);
            if (NetworkConfig.PlayerPrefab != null)
            {
                var player = Instantiate(NetworkConfig.PlayerPrefab).GetComponent<NetworkObject>();
                player.SpawnAsPlayerObject(id);
            }
            OnClientConnectedCallback?.Invoke(id);
            return id;
        }

        /// <summary>Drops a client: the disconnect event first, then its player object goes.</summary>
        public void DisconnectClient(ulong clientId)
        {
            if (!_clients.TryGetValue(clientId, out var client)) return;
            OnClientDisconnectCallback?.Invoke(clientId);
            _clients.Remove(clientId);
            _clientIds.Remove(clientId);
            if (client.PlayerObject != null && client.PlayerObject.IsSpawned) client.PlayerObject.Despawn(true);
            foreach (var o in spawned.Where(o => o.OwnerClientId == clientId).ToArray()) o.RemoveOwnership();
        }

        /// <summary>
        /// discardMessageQueue is ignored because nothing is queued here; in Netcode it decides
        /// whether pending messages are dropped rather than sent.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsServer || ShutdownInProgress) return;
            ShutdownInProgress = true;
            StartCoroutine(FinishShutdown());
        }

        System.Collections.IEnumerator FinishShutdown()
        {
            yield return null;
            foreach (var id in _clientIds.ToArray()) DisconnectClient(id);
            foreach (var o in spawned.ToArray()) o.Despawn(true);
            IsServer = false;
            ShutdownInProgress = false;
            OnServerStopped?.Invoke(false);
        }

        internal ulong NextObjectId() => _nextObjectId++;

        internal void Send(NetworkBehaviour sender, MethodBase method, object[] args)
        {
            var targets = args.OfType<ClientRpcParams>().Select(p => p.Send.TargetClientIds).FirstOrDefault(t => t != null) ?? _clientIds;
            var sent = args.Where(a => !(a is ClientRpcParams)).ToArray();
            foreach (var id in targets.ToArray())
            {
                if (!_clients.ContainsKey(id)) continue;
                ClientRpcSent?.Invoke(new ClientRpcMessage { TargetClientId = id, Sender = sender, Method = method.Name, Args = sent });
            }
        }
    }

    // Netcode's code generation makes a [ClientRpc] called on a server send a message to the clients instead of running the body there.
    static class RpcPatch
    {
        static bool _applied;

        internal static void Apply()
        {
            if (_applied) return;
            _applied = true;
            var harmony = new Harmony("stand-in.netcode.rpc");
            var prefix = new HarmonyMethod(typeof(RpcPatch).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic));
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types.Where(t => typeof(NetworkBehaviour).IsAssignableFrom(t)))
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.IsDefined(typeof(ClientRpcAttribute), false)) harmony.Patch(m, prefix);
            }
        }

        static bool Prefix(NetworkBehaviour __instance, MethodBase __originalMethod, object[] __args)
        {
            var manager = __instance.NetworkManager;
            // The body runs here whenever there is no manager or it is not a server; Netcode's
            // generated code skips the body unless the message is being received on a client.
            if (manager == null || !manager.IsServer || manager.IsClient) return true;
            manager.Send(__instance, __originalMethod, __args);
            return false;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public NetworkManager NetworkManager { get; private set; }
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false)
        {
            ((NetworkClient)NetworkManager.Singleton.ConnectedClients[clientId]).PlayerObject = this;
            SpawnWithOwnership(clientId);
        }

        /// <summary>
        /// destroyWithScene is ignored, and a failed check throws InvalidOperationException, where
        /// Netcode throws exception types of its own.
        /// </summary>
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer) throw new InvalidOperationException("Only a listening server can spawn objects");
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned");
            NetworkManager = manager;
            NetworkObjectId = manager.NextObjectId();
            OwnerClientId = clientId;
            IsSpawned = true;
            manager.spawned.Add(this);
            ushort index = 0;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>())
            {
                b.NetworkBehaviourId = index++;
                b.OnNetworkSpawn();
            }
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>()) b.OnNetworkDespawn();
            IsSpawned = false;
            NetworkManager.spawned.Remove(this);
            if (destroy) Destroy(gameObject);
        }

        /// <summary>
        /// Only the owner id changes here; Netcode also requires a server and raises
        /// OnLostOwnership and OnGainedOwnership on the behaviours, which this stub does not
        /// declare.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned");
            OwnerClientId = newOwnerClientId;
        }

        public void RemoveOwnership() => ChangeOwnership(NetworkManager.ServerClientId);
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject _networkObject;

        public NetworkObject NetworkObject => _networkObject != null ? _networkObject : (_networkObject = GetComponentInParent<NetworkObject>());
        public NetworkManager NetworkManager => NetworkObject != null && NetworkObject.NetworkManager != null ? NetworkObject.NetworkManager : NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ushort NetworkBehaviourId { get; internal set; }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }

    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        T _value;

        /// <summary>
        /// The read and write permissions are ignored, so any caller may set Value; Netcode refuses
        /// a write from a client without write permission.
        /// </summary>
        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) { _value = value; }

        // A change reaches the clients; the server's own handlers hear it at once.
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                T previous = _value;
                _value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public enum NetworkVariableReadPermission { Everyone }
    public enum NetworkVariableWritePermission { Server }

    /// <summary>
    /// Supports only adding, clearing, reading and enumerating, and raises no OnListChanged event,
    /// unlike Netcode's NetworkList, which also offers removal, insertion and indexed writes.
    /// </summary>
    public class NetworkList<T> : IEnumerable<T>
    {
        readonly List<T> _list = new List<T>();

        public int Count => _list.Count;
        public T this[int index] => _list[index];
        public void Add(T item) => _list.Add(item);
        public void Clear() => _list.Clear();
        public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _list.GetEnumerator();
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : MonoBehaviour
    {
        public string Address { get; private set; } = "127.0.0.1";
        public ushort Port { get; private set; } = 7777;
        public string ListenAddress { get; private set; }

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            Address = ipv4Address;
            Port = port;
            ListenAddress = listenAddress;
        }
    }
}
