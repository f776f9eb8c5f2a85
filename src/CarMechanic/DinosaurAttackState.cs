/*
 * Holds a dinosaur raid's phase, pose, jump endpoints, timing, target and hit count as an
 * unmanaged struct that Netcode copies byte-for-byte.
 */
using Unity.Netcode;
using UnityEngine;

namespace Devolution.CarMechanic
{
    [System.Serializable]
    public struct DinosaurAttackState : INetworkSerializeByMemcpy
    {
        public byte DinosaurPhase;
        public Vector3 DinosaurPosition, DinosaurJumpStart, DinosaurJumpEnd;
        public Quaternion DinosaurRotation;
        public double DinosaurPhaseAt, DinosaurStrikeAt;
        public ulong DinosaurTarget;
        public int DinosaurHits;
    }
}
