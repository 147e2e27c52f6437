// Stand-in for Netcode's FastBufferWriter and FastBufferReader: values really are serialised to bytes
// (little-endian, arrays and strings with their length first) and read back in the same order.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        private sealed class Buffer
        {
            public readonly List<byte> Bytes = new List<byte>();
            public int MaxCapacity;
        }

        private readonly Buffer buffer;

        /// <summary>
        /// The allocator is ignored here, and the bytes live in a managed list, not in native
        /// memory as in Netcode.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new Buffer { MaxCapacity = Math.Max(size, maxSize) };
        }

        private void Put(ReadOnlySpan<byte> bytes)
        {
            if (buffer.Bytes.Count + bytes.Length > buffer.MaxCapacity)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            foreach (byte b in bytes)
            {
                buffer.Bytes.Add(b);
            }
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            Put(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref copy, 1)));
        }

        public void WriteValueSafe<T>(T[] value) where T : unmanaged
        {
            WriteValueSafe(value.Length);
            Put(MemoryMarshal.AsBytes(value.AsSpan()));
        }

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            WriteValueSafe((uint)s.Length);
            foreach (char c in s)
            {
                if (oneByteChars)
                {
                    WriteValueSafe((byte)c);
                }
                else
                {
                    WriteValueSafe(c);
                }
            }
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            Put(value.AsSpan(offset, size < 0 ? value.Length - offset : size));
        }

        public byte[] ToArray() => buffer.Bytes.ToArray();

        /// <summary>
        /// Dispose does nothing in this stub, whereas Netcode's frees the writer's native memory,
        /// after which the writer must not be used.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        private sealed class Cursor
        {
            public byte[] Bytes;
            public int Position;
        }

        private readonly Cursor cursor;

        /// <summary>
        /// The copy allocator is ignored: this stub always copies the bytes into a managed array.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            int count = length < 0 ? buffer.Length - offset : length;
            byte[] copy = new byte[count];
            Array.Copy(buffer, offset, copy, 0, count);
            cursor = new Cursor { Bytes = copy };
        }

        public int Length => cursor.Bytes.Length;

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || cursor.Position + count > cursor.Bytes.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
            var span = new ReadOnlySpan<byte>(cursor.Bytes, cursor.Position, count);
            cursor.Position += count;
            return span;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(Take(SizeOf<T>()));
        }

        // The size a value is written with (Marshal.SizeOf gives char 1 byte and bool 4).
        private static int SizeOf<T>() where T : unmanaged
        {
            T value = default;
            return MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)).Length;
        }

        public void ReadValueSafe<T>(out T[] value) where T : unmanaged
        {
            ReadValueSafe(out int count);
            value = MemoryMarshal.Cast<byte, T>(Take(count * SizeOf<T>())).ToArray();
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint count);
            var text = new StringBuilder((int)count);
            for (int i = 0; i < count; i++)
            {
                if (oneByteChars)
                {
                    ReadValueSafe(out byte b);
                    text.Append((char)b);
                }
                else
                {
                    ReadValueSafe(out char c);
                    text.Append(c);
                }
            }
            s = text.ToString();
        }

        /// <summary>
        /// Dispose does nothing in this stub, whereas Netcode's frees the reader's native memory.
        /// </summary>
        public void Dispose() { }
    }
}
