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

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport { }
}
