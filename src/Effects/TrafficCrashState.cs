/*
 * Holds a network-serializable snapshot of one traffic crash: the car, its seed, its position and
 * rotation, its launch and spin velocities, and its timing. Reading and writing both go through
 * NetworkSerialize, which handles the fields in one fixed order. Equality looks at only the
 * sequence number and the start time.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace Devolution.Effects
{
    public struct TrafficCrashState : INetworkSerializable, IEquatable<TrafficCrashState>
    {
        public uint Sequence;
        public double StartedAt;
        public int CarId;
        public int Seed;
        public Vector3 Position;
        public Vector3 InitialVelocity;
        public Vector3 LaunchVelocity;
        public Vector3 Spin;
        public Vector3 CarPosition;
        public Quaternion Rotation;
        public Quaternion CarRotation;
        public float LaunchDelay;
        public float Duration;
        public bool FlyingWreck;

        /// <summary>
        /// A single method both reads and writes, so both peers must run the same field order. This
        /// order differs from the declaration order, and changing either side breaks the match.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Sequence);
            serializer.SerializeValue(ref StartedAt);
            serializer.SerializeValue(ref CarId);
            serializer.SerializeValue(ref Seed);
            serializer.SerializeValue(ref Position);
            serializer.SerializeValue(ref Rotation);
            serializer.SerializeValue(ref InitialVelocity);
            serializer.SerializeValue(ref LaunchVelocity);
            serializer.SerializeValue(ref Spin);
            serializer.SerializeValue(ref CarPosition);
            serializer.SerializeValue(ref CarRotation);
            serializer.SerializeValue(ref LaunchDelay);
            serializer.SerializeValue(ref Duration);
            serializer.SerializeValue(ref FlyingWreck);
        }

        /// <summary>
        /// Position, velocities and every other field are ignored, so two crashes with equal
        /// Sequence and StartedAt compare equal even if their positions differ.
        /// </summary>
        public bool Equals(TrafficCrashState other) => Sequence == other.Sequence && StartedAt.Equals(other.StartedAt);
    }
}
