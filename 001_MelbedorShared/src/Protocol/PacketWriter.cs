/*
 * Writes little-endian values into a caller-supplied byte array from index 0 and tracks the
 * cursor, and Written returns the filled prefix to send. It does no capacity check of its own, so
 * the buffer must be large enough for the whole packet; otherwise the array access throws partway
 * through a write.
 */
using System;
using System.Text;

namespace Melbedor.Shared.Protocol
{
    public struct PacketWriter
    {
        private readonly byte[] _buffer;
        private int _position;

        public PacketWriter(byte[] buffer)
        {
            _buffer = buffer;
            _position = 0;
        }

        public int Position { get { return _position; } }
        public byte[] Buffer { get { return _buffer; } }
        public ArraySegment<byte> Written() { return new ArraySegment<byte>(_buffer, 0, _position); }

        public void WriteByte(byte value) { _buffer[_position++] = value; }
        public void WriteSByte(sbyte value) { _buffer[_position++] = (byte)value; }
        public void WriteBool(bool value) { _buffer[_position++] = (byte)(value ? 1 : 0); }

        public void WriteUShort(ushort value)
        {
            _buffer[_position++] = (byte)(value & 0xFF);
            _buffer[_position++] = (byte)((value >> 8) & 0xFF);
        }

        public void WriteShort(short value) { WriteUShort((ushort)value); }

        public void WriteUInt(uint value)
        {
            _buffer[_position++] = (byte)(value & 0xFF);
            _buffer[_position++] = (byte)((value >> 8) & 0xFF);
            _buffer[_position++] = (byte)((value >> 16) & 0xFF);
            _buffer[_position++] = (byte)((value >> 24) & 0xFF);
        }

        public void WriteInt(int value) { WriteUInt((uint)value); }

        public void WriteULong(ulong value)
        {
            // The low 32 bits go first, which is the order PacketReader.ReadULong expects.
            WriteUInt((uint)(value & 0xFFFFFFFF));
            WriteUInt((uint)(value >> 32));
        }

        public void WriteLong(long value) { WriteULong((ulong)value); }

        /// <summary>Quantization shared by the writer and predictors that must replay it.</summary>
        public void WriteFixed16(float value, float scale = 100f) { WriteShort(Fixed16(value, scale)); }

        public static short Fixed16(float value, float scale = 100f)
        {
            // Rounds first, then clamps to the short range. At scale 100, 3.14159 gives 314, while
            // 400 gives 40000, which is clamped to 32767 and reads back as 327.67.
            int v = (int)System.Math.Round(value * scale);
            if (v > 32767) v = 32767; else if (v < -32768) v = -32768;
            return (short)v;
        }

        public void WriteString(string value)
        {
            // Null and empty strings both write a zero length prefix, and both read back as an
            // empty string.
            if (string.IsNullOrEmpty(value))
            {
                WriteUShort(0);
                return;
            }
            int byteCount = Encoding.UTF8.GetByteCount(value);
            // The limit is checked on the UTF-8 byte count before anything is written, so an
            // oversized string leaves both the buffer and the cursor untouched.
            if (byteCount > ushort.MaxValue) throw new ArgumentException("String too long for packet", "value");
            WriteUShort((ushort)byteCount);
            Encoding.UTF8.GetBytes(value, 0, value.Length, _buffer, _position);
            _position += byteCount;
        }

        public void WriteBytes(byte[] value, int offset, int count)
        {
            System.Buffer.BlockCopy(value, offset, _buffer, _position, count);
            _position += count;
        }
    }
}
