using Unity.Netcode.Components;

namespace Devolution.Multiplayer
{
    /// <summary>
    /// The player's NetworkTransform, moved by its owner rather than the server, so the owner may Teleport it.
    /// </summary>
    public sealed class OwnerNetworkTransform : NetworkTransform
    {
        protected override bool OnIsServerAuthoritative() => false;
    }
}
