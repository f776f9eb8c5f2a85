// Stand-in for Netcode for GameObjects' serialization: FastBufferWriter/Reader as real byte buffers with capacity checks, and the serializable markers.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    public interface INetworkSerializeByMemcpy { }

    public interface IReaderWriter
    {
        void SerializeValue<T>(ref T value) where T : unmanaged;
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public ref struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        TReaderWriter implementation;
        internal BufferSerializer(TReaderWriter implementation) { this.implementation = implementation; }
        public void SerializeValue<T>(ref T value) where T : unmanaged => implementation.SerializeValue(ref value);
    }

    // Copies share one buffer, as the real writer shares its native allocation.
    public struct FastBufferWriter : IDisposable
    {
        sealed class Storage { internal byte[] Bytes; internal int Position; }
        readonly Storage storage;

        /// <summary>
        /// This stub ignores the allocator and uses a managed array. Netcode allocates native
        /// memory with it.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) { storage = new Storage { Bytes = new byte[Math.Max(0, size)] }; }

        Storage Live => storage?.Bytes != null ? storage : throw new ObjectDisposedException(nameof(FastBufferWriter));

        public static int GetWriteSize<T>() where T : unmanaged => Unsafe.SizeOf<T>();

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            var s = Live;
            int size = Unsafe.SizeOf<T>();
            if (s.Position + size > s.Bytes.Length) throw new OverflowException("Writing past the end of the buffer");
            MemoryMarshal.Write(s.Bytes.AsSpan(s.Position, size), in value);
            s.Position += size;
        }

        internal byte[] ToArray() => Live.Bytes.AsSpan(0, Live.Position).ToArray();

        public void Dispose() { if (storage != null) storage.Bytes = null; }
    }

    public struct FastBufferReader
    {
        sealed class Storage { internal byte[] Bytes; internal int Position; }
        readonly Storage storage;

        internal FastBufferReader(byte[] bytes) { storage = new Storage { Bytes = bytes }; }

        Storage Live => storage ?? throw new InvalidOperationException("The reader holds no buffer.");

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            var s = Live;
            int size = Unsafe.SizeOf<T>();
            if (s.Position + size > s.Bytes.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(s.Bytes.AsSpan(s.Position, size));
            s.Position += size;
        }
    }
}
