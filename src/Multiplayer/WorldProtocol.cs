/*
 * Defines unmanaged structs that Netcode copies byte-for-byte to sync world state: a roulette
 * round and a vehicle arrival. ArrivalState carries the vehicle's motion, its three order items,
 * and the monkey, dinosaur and raid sub-states side by side, so one value describes a whole visit.
 */
using Unity.Netcode;
using UnityEngine;
using Devolution.Player;

namespace Devolution.Multiplayer
{
    [System.Serializable]
    public struct RouletteState : INetworkSerializeByMemcpy
    {
        public bool Spinning;
        public bool Refunded;
        public int Round;
        public int Pocket;
        public int Bet;
        public int Stake;
        public int Payout;
        public double StartedAt;
    }

    public struct ArrivalState : INetworkSerializeByMemcpy
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public float Speed;
        public float Distance;
        public float HeadTime;
        public int VisitIndex;
        public int DriverHealth;
        public ProductKind FirstItem;
        public ProductKind SecondItem;
        public ProductKind ThirdItem;
        public bool Active;
        public bool Arriving;
        public bool Yielding;
        public bool Indicator;
        public bool LeftIndicator;
        public bool Brake;
        public bool Departing;
        public bool Departed;
        public bool HasFirstItem;
        public bool HasSecondItem;
        public bool HasThirdItem;
        public double WrongUntil;
        public double PatienceEndsAt;
        public double FarewellUntil;
        public bool OutOfPatience;
        public bool IsMonkey;
        public bool MonkeyGoalComplete;
        /// <summary>
        /// Holds MonkeyAttack.AttackPhase cast to byte; MonkeyTarget uses ulong.MaxValue for no
        /// target, and MonkeyPunchAt is the server time that clients pass to the punch animation.
        /// </summary>
        public byte MonkeyPhase;
        public Vector3 MonkeyPosition;
        public Quaternion MonkeyRotation;
        public ulong MonkeyTarget;
        public int MonkeyHits;
        public double MonkeyPunchAt;
        /// <summary>
        /// These mirror the members of DinosaurAttackState one for one.
        /// </summary>
        public byte DinosaurPhase;
        public Vector3 DinosaurPosition;
        public Vector3 DinosaurJumpStart;
        public Vector3 DinosaurJumpEnd;
        public Quaternion DinosaurRotation;
        public double DinosaurPhaseAt;
        public double DinosaurStrikeAt;
        public ulong DinosaurTarget;
        public int DinosaurHits;
        public byte RaidPhase;
        public Vector3 RaiderPosition;
        public Quaternion RaiderRotation;
        public int StolenFirst;
        public int StolenSecond;
        public int StolenThird;
    }
}
