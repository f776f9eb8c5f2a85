// Stand-in for Netcode for GameObjects' NetworkTransform and the Unity Transport component: nothing to synchronise in one process, Teleport moves the transform.
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            transform.SetPositionAndRotation(newPosition, newRotation);
            transform.localScale = newScale;
        }

        protected virtual bool OnIsServerAuthoritative() => true;
    }
}

namespace Unity.Netcode
{
    // The game's NetworkPlayer looks this component up by this name through `using Unity.Netcode;` and src/ has no class
    // of that name: an owner-authoritative NetworkTransform, as Netcode's samples write it.
    public class OwnerNetworkTransform : Components.NetworkTransform
    {
        protected override bool OnIsServerAuthoritative() => false;
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport { }
}
