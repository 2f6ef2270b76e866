/*
 * Pairs PacketCrypto instances built from one random key, one with the server flag set and one
 * without. Each test checks that what one side seals is opened by the other side. The cases are
 * round trips at both size extremes, a flipped bit, a datagram sent in the wrong direction, and
 * distinct headers across eight seals on alternating lanes.
 */
using System.Security.Cryptography;
using Melbedor.Shared.Auth;

namespace Melbedor.Tests;

public class PacketCryptoTests
{
    // The transport's buffers: 1200-byte payloads in 1224-byte datagrams.
    const int MaxPayload = 1200;
    const int BufferSize = 1224;

    /// <summary>
    /// A fresh random key each run, and every test builds both sides from it.
    /// </summary>
    static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

    static byte[] Payload(int length)
    {
        var payload = new byte[length];
        // The value i * 7 + 3 wraps at 256, giving bytes 3, 10, 17 and so on.
        for (var i = 0; i < length; i++) payload[i] = (byte)(i * 7 + 3);
        return payload;
    }

    /// <summary>
    /// Client to server on the reliable lane with a full payload, and server to client unreliable
    /// with an empty one.
    /// </summary>
    [Theory]
    [InlineData(false, true, MaxPayload)]
    [InlineData(true, false, 0)]
    public void ASealedDatagramOpensWithTheOtherSide(bool fromServer, bool reliable, int length)
    {
        using var sender = new PacketCrypto(Key, fromServer);
        using var receiver = new PacketCrypto(Key, !fromServer);
        var payload = Payload(length);
        var sealed_ = new byte[BufferSize];
        var opened = new byte[BufferSize];

        var sealedLength = sender.Seal(payload, 0, length, sealed_, 0, reliable);
        // At most 24 bytes of overhead, which is BufferSize minus MaxPayload, so a full payload
        // still fits one datagram.
        Assert.True(sealedLength <= length + 24);

        var openedLength = receiver.Open(sealed_, 0, sealedLength, opened, 0);
        Assert.Equal(payload, opened.AsSpan(0, openedLength).ToArray());
    }

    [Fact]
    public void ATamperedDatagramIsRefused()
    {
        using var client = new PacketCrypto(Key, false);
        using var server = new PacketCrypto(Key, true);
        var sealed_ = new byte[BufferSize];
        var length = client.Seal(Payload(20), 0, 20, sealed_, 0, true);

        // Flips one bit inside the sealed bytes, and Open reports the refusal with a negative
        // length.
        sealed_[12] ^= 0x01;

        Assert.True(server.Open(sealed_, 0, length, new byte[BufferSize], 0) < 0);
    }

    [Fact]
    public void ADatagramReplayedFromTheOtherDirectionIsRefused()
    {
        using var client = new PacketCrypto(Key, false);
        using var server = new PacketCrypto(Key, true);
        using var otherClient = new PacketCrypto(Key, false);
        var sealed_ = new byte[BufferSize];
        var length = server.Seal(Payload(20), 0, 20, sealed_, 0, true);

        // Sent back at the server, or at a client as if the client had sent it.
        Assert.True(server.Open(sealed_, 0, length, new byte[BufferSize], 0) < 0);
        length = client.Seal(Payload(20), 0, 20, sealed_, 0, false);
        // otherClient was built as a client, like the sender, so it refuses what another client
        // sealed.
        Assert.True(otherClient.Open(sealed_, 0, length, new byte[BufferSize], 0) < 0);
    }

    [Fact]
    public void NoTwoSealsShareAHeaderAcrossLanes()
    {
        using var client = new PacketCrypto(Key, false);
        var headers = new HashSet<ulong>();
        var sealed_ = new byte[BufferSize];
        var payload = Payload(10);

        for (var i = 0; i < 8; i++)
        {
            client.Seal(payload, 0, payload.Length, sealed_, 0, i % 2 == 0);
            // HashSet.Add returns false on a repeat, so any two seals with equal first eight bytes
            // fail here.
            Assert.True(headers.Add(BitConverter.ToUInt64(sealed_, 0)));
        }
    }
}
