using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Threading;

namespace Melbedor.Shared.Auth
{
    /// <summary>
    /// Seals and opens game datagrams with the session key that Auth hands out on enter
    /// (AES-GCM). A sealed datagram is an 8-byte header, the ciphertext and a 16-byte tag, so
    /// it is <see cref="Overhead"/> bytes longer than its payload.
    /// </summary>
    /// <remarks>
    /// The header is the lane (1 reliable, 0 unreliable) and a 56-bit sequence that counts up
    /// per lane. The nonce is the sending side (1 server, 0 client) followed by the header, so
    /// two sides and two lanes never share a nonce under one key. The receiver builds the nonce
    /// with the other side's byte, so a datagram sent back to the side that sealed it fails
    /// to open.
    /// </remarks>
    public sealed class PacketCrypto : IDisposable
    {
        public const int HeaderSize = 8;
        public const int TagSize = 16;
        public const int Overhead = HeaderSize + TagSize;

        private const int NonceSize = 12;
        private const ulong SequenceMask = (1UL << 56) - 1;

        private readonly AesGcm _aes;
        private readonly byte _sendSide;
        private readonly byte _receiveSide;
        private long _reliableSequence;
        private long _unreliableSequence;

        public PacketCrypto(byte[] key, bool server)
        {
            _aes = new AesGcm(key, TagSize);
            _sendSide = (byte)(server ? 1 : 0);
            _receiveSide = (byte)(server ? 0 : 1);
        }

        /// <summary>
        /// Writes the sealed form of <paramref name="count"/> bytes to
        /// <paramref name="destination"/> and returns its length (count + Overhead).
        /// </summary>
        public int Seal(byte[] source, int offset, int count, byte[] destination, int destinationOffset,
            bool reliable)
        {
            // Each lane has its own counter, so a reliable and an unreliable send never take the
            // same header.
            var sequence = reliable
                ? Interlocked.Increment(ref _reliableSequence)
                : Interlocked.Increment(ref _unreliableSequence);
            var header = ((ulong)sequence & SequenceMask) << 8 | (reliable ? 1UL : 0UL);

            var output = destination.AsSpan(destinationOffset, count + Overhead);
            BinaryPrimitives.WriteUInt64LittleEndian(output, header);

            Span<byte> nonce = stackalloc byte[NonceSize];
            FillNonce(nonce, _sendSide, header);
            _aes.Encrypt(nonce, source.AsSpan(offset, count),
                output.Slice(HeaderSize, count), output.Slice(HeaderSize + count, TagSize));
            return count + Overhead;
        }

        /// <summary>
        /// Writes the payload of a sealed datagram to <paramref name="destination"/> and returns
        /// its length, or -1 when the datagram is too short or fails authentication.
        /// </summary>
        public int Open(byte[] source, int offset, int count, byte[] destination, int destinationOffset)
        {
            if (count < Overhead)
                return -1;

            var input = source.AsSpan(offset, count);
            var header = BinaryPrimitives.ReadUInt64LittleEndian(input);
            var length = count - Overhead;

            Span<byte> nonce = stackalloc byte[NonceSize];
            FillNonce(nonce, _receiveSide, header);
            try
            {
                _aes.Decrypt(nonce, input.Slice(HeaderSize, length), input.Slice(HeaderSize + length, TagSize),
                    destination.AsSpan(destinationOffset, length));
            }
            catch (CryptographicException)
            {
                return -1;
            }

            return length;
        }

        public void Dispose()
        {
            _aes.Dispose();
        }

        private static void FillNonce(Span<byte> nonce, byte side, ulong header)
        {
            nonce.Clear();
            nonce[0] = side;
            BinaryPrimitives.WriteUInt64LittleEndian(nonce.Slice(4), header);
        }
    }
}
