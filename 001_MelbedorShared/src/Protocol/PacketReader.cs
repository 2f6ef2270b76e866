/*
 * Reads little-endian values from a bounded slice of a byte array and advances a cursor after each
 * read. Every read first checks that it stays inside the packet's end and throws if it would not.
 */
using System;
using System.Text;

namespace Melbedor.Shared.Protocol
{
    public struct PacketReader
    {
        private readonly byte[] _buffer;
        private readonly int _start;

        /// <summary>Bound of the packet being read. Reads never look past it.</summary>
        private readonly int _end;
        private int _position;

        public PacketReader(byte[] buffer, int offset, int count)
        {
            _buffer = buffer;
            _start = offset;
            _end = offset + count;
            _position = offset;
        }

        public PacketReader(ArraySegment<byte> segment) : this(segment.Array, segment.Offset, segment.Count) { }

        /// <summary>Bytes left inside the packet being read.</summary>
        public int Remaining { get { return _end - _position; } }
        public int Consumed { get { return _position - _start; } }

        private void Need(int count)
        {
            // The check runs before any byte is taken, so a failed read throws
            // InvalidOperationException without moving the cursor.
            if (_position + count > _end) throw new InvalidOperationException("Packet underflow");
        }

        public byte ReadByte() { Need(1); return _buffer[_position++]; }
        public sbyte ReadSByte() { return (sbyte)ReadByte(); }
        public bool ReadBool() { return ReadByte() != 0; }
        /// <summary>
        /// The low byte comes first: bytes 0x34 then 0x12 give 0x1234.
        /// </summary>
        public ushort ReadUShort() { Need(2); ushort v = (ushort)(_buffer[_position] | (_buffer[_position + 1] << 8)); _position += 2; return v; }
        public short ReadShort() { return (short)ReadUShort(); }
        public uint ReadUInt() { Need(4); int v = _buffer[_position] | (_buffer[_position + 1] << 8) | (_buffer[_position + 2] << 16) | (_buffer[_position + 3] << 24); _position += 4; return (uint)v; }
        public int ReadInt() { return (int)ReadUInt(); }
        /// <summary>
        /// The low 32 bits come first, matching the order PacketWriter.WriteULong uses.
        /// </summary>
        public ulong ReadULong() { ulong lo = ReadUInt(); ulong hi = ReadUInt(); return lo | (hi << 32); }
        public long ReadLong() { return (long)ReadULong(); }
        /// <summary>
        /// This undoes the writer's quantization: a stored 314 with scale 100 gives 3.14.
        /// </summary>
        public float ReadFixed16(float scale = 100f) { return ReadShort() / scale; }

        public string ReadString()
        {
            // The prefix counts UTF-8 bytes, not characters. A length of 0 returns an empty
            // string, so a null string on the writer side reads back as empty.
            int length = ReadUShort();
            if (length == 0) return string.Empty;
            Need(length);
            string s = Encoding.UTF8.GetString(_buffer, _position, length);
            _position += length;
            return s;
        }

        public byte[] ReadBytes(int count)
        {
            Need(count);
            var result = new byte[count];
            Buffer.BlockCopy(_buffer, _position, result, 0, count);
            _position += count;
            return result;
        }
    }
}
