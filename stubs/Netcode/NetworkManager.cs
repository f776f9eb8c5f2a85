// Stand-in for Netcode for GameObjects' NetworkManager: one process, host only (approval, player spawn, callbacks, named messages to connected clients).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour { }

    [Serializable]
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public uint TickRate = 50;
        public bool EnableSceneManagement = true;
        public bool ConnectionApproval;
        public ushort ProtocolVersion;
        public int ClientConnectionBufferTimeout = 10;
        public bool ForceSamePrefabs = true;
        public byte[] ConnectionData = Array.Empty<byte>();
        [NonSerialized] internal readonly List<GameObject> Prefabs = new();
    }

    public struct NetworkTime
    {
        public double Time { get; }
        internal NetworkTime(double time) { Time = time; }
    }

    public enum NetworkDelivery { UnreliableSequenced, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public Vector3? Position;
            public Quaternion? Rotation;
            public bool Pending;
            public string Reason;
        }

        public NetworkConfig NetworkConfig = new();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }
        public event Action OnServerStarted;
        public event Action OnClientStarted;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
#pragma warning disable CS0067 // No transport to fail in one process.
        public event Action OnTransportFailure;
#pragma warning restore CS0067

        [NonSerialized] readonly List<ulong> connectedClients = new();
        [NonSerialized] internal readonly List<NetworkObject> Spawned = new();
        [NonSerialized] double startedAt;
        [NonSerialized] int shutdownFrame = -1;
        [NonSerialized] ulong nextObjectId = 1;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsListening { get; private set; }
        public bool ShutdownInProgress => shutdownFrame >= 0 && Time.frameCount == shutdownFrame;
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedClients;
        public string DisconnectReason { get; private set; } = "";
        public NetworkTime ServerTime => new(IsListening ? Time.timeAsDouble - startedAt : 0d);
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        static NetworkManager() { PlayerLoop.Resetting += () => Singleton = null; }

        void Awake() { Singleton = this; }
        void OnEnable() { Singleton = this; }
        void OnDestroy()
        {
            if (IsListening) Shutdown();
            if (Singleton == this) Singleton = null;
        }

        public void AddNetworkPrefab(GameObject prefab) { if (prefab != null && !NetworkConfig.Prefabs.Contains(prefab)) NetworkConfig.Prefabs.Add(prefab); }

        public bool StartHost()
        {
            if (IsListening || ShutdownInProgress)
            {
                Debug.LogWarning("Cannot start host while an instance is already running");
                return false;
            }
            DisconnectReason = "";
            LocalClientId = ServerClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            var response = new ConnectionApprovalResponse { Approved = true, CreatePlayerObject = NetworkConfig.PlayerPrefab != null };
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                response = new ConnectionApprovalResponse();
                ConnectionApprovalCallback(new ConnectionApprovalRequest { Payload = NetworkConfig.ConnectionData ?? Array.Empty<byte>(), ClientNetworkId = ServerClientId }, response);
            }
            if (!response.Approved)
            {
                DisconnectReason = response.Reason ?? "";
                CustomMessagingManager = null;
                Raise(() => OnClientDisconnectCallback?.Invoke(ServerClientId));
                return false;
            }
            IsServer = IsClient = IsHost = IsListening = true;
            startedAt = Time.timeAsDouble;
            connectedClients.Clear();
            connectedClients.Add(ServerClientId);
            Raise(() => OnServerStarted?.Invoke());
            Raise(() => OnClientStarted?.Invoke());
            if (response.CreatePlayerObject && NetworkConfig.PlayerPrefab != null) SpawnPlayer(response.Position, response.Rotation);
            Raise(() => OnClientConnectedCallback?.Invoke(ServerClientId));
            return true;
        }

        void SpawnPlayer(Vector3? position, Quaternion? rotation)
        {
            var prefab = NetworkConfig.PlayerPrefab;
            if (prefab.GetComponent<NetworkObject>() == null)
            {
                Debug.LogError($"The player prefab {prefab.name} does not have a NetworkObject component.");
                return;
            }
            var instance = Instantiate(prefab, position ?? prefab.transform.position, rotation ?? prefab.transform.rotation);
            var networkObject = instance.GetComponent<NetworkObject>();
            networkObject.Spawned(this, nextObjectId++, ServerClientId, true);
            Spawned.Add(networkObject);
            foreach (var behaviour in instance.GetComponentsInChildren<NetworkBehaviour>(true))
                if (behaviour.NetworkObject == networkObject) Raise(behaviour.OnNetworkSpawn);
        }

        /// <summary>
        /// This stub stops everything within the call, and ShutdownInProgress holds only for the
        /// rest of that frame. Netcode finishes a shutdown in a later update and reports it in
        /// progress until then.
        /// </summary>
        public void Shutdown()
        {
            if (!IsListening) return;
            shutdownFrame = Time.frameCount;
            foreach (var networkObject in Spawned.ToArray()) Despawn(networkObject, true);
            Spawned.Clear();
            connectedClients.Clear();
            IsServer = IsClient = IsHost = IsListening = false;
            CustomMessagingManager = null;
        }

        internal void Despawn(NetworkObject networkObject, bool destroy)
        {
            Spawned.Remove(networkObject);
            if (networkObject == null || !networkObject.IsSpawned) return;
            foreach (var behaviour in networkObject.GetComponentsInChildren<NetworkBehaviour>(true))
                if (behaviour.NetworkObject == networkObject) Raise(behaviour.OnNetworkDespawn);
            networkObject.Despawned();
            if (destroy && networkObject != null) Destroy(networkObject.gameObject);
        }

        internal bool IsConnected(ulong clientId) => IsListening && connectedClients.Contains(clientId);

        static void Raise(Action action)
        {
            try { action(); }
            catch (Exception error) { Debug.LogException(error); }
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        // Every process holds one client, so only the host's own client can receive here: a message to it reaches its own handler.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!manager.IsConnected(clientId) || clientId != manager.LocalClientId) return;
            if (!handlers.TryGetValue(messageName, out var handler)) return;
            try { handler(manager.LocalClientId, new FastBufferReader(messageStream.ToArray())); }
            catch (Exception error) { Debug.LogException(error); }
        }
    }
}
