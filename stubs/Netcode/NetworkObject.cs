// Stand-in for Netcode for GameObjects' spawned objects: NetworkObject, NetworkBehaviour, NetworkVariable and the [Rpc] attribute (RPCs run at once on the host).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        [NonSerialized] NetworkManager manager;
        [NonSerialized] bool spawned;
        [NonSerialized] ulong owner;

        public bool IsSpawned => spawned;
        public ulong OwnerClientId => owner;
        public bool IsOwner => spawned && manager != null && owner == manager.LocalClientId;
        [field: NonSerialized] public bool IsPlayerObject { get; private set; }
        [field: NonSerialized] public ulong NetworkObjectId { get; private set; }
        internal NetworkManager Manager => manager != null ? manager : NetworkManager.Singleton;

        internal void Spawned(NetworkManager by, ulong id, ulong ownerClientId, bool playerObject)
        {
            manager = by; NetworkObjectId = id; owner = ownerClientId; IsPlayerObject = playerObject; spawned = true;
        }

        internal void Despawned() { spawned = false; }

        void OnDestroy() { if (spawned && manager != null) manager.Despawn(this, false); }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] NetworkObject networkObject;

        public NetworkObject NetworkObject => networkObject != null ? networkObject : networkObject = GetComponentInParent<NetworkObject>(true);
        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.Manager : NetworkManager.Singleton;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    // One process holds every peer, so a write is at once what everyone reads.
    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        T value;

        /// <summary>
        /// This stub ignores both permissions. Netcode refuses a write from a peer without write
        /// permission.
        /// </summary>
        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) { this.value = value; }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public enum SendTo { Server, Owner, Everyone }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public bool RequireOwnership;
        /// <summary>
        /// The target is ignored in this stub. In Netcode it decides which peers run the method.
        /// </summary>
        public RpcAttribute(SendTo target) { }
    }
}
