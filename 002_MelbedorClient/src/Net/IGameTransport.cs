using System;

namespace Melbedor.Client.Net
{
    /// <summary>
    /// Connection to a game server: handshake, reliable and unreliable
    /// packets, polled from the main loop.
    /// </summary>
    public interface IGameTransport : IDisposable
    {
        bool IsConnected { get; }

        /// <summary>Seconds since anything was last received.</summary>
        float SecondsSilent { get; }

        /// <summary>
        /// Running byte totals. Being long, they will not overflow over any realistic session
        /// length.
        /// </summary>
        long BytesReceived { get; }
        long BytesSent { get; }

        void Connect(string endpoint, string ticket, string serverId, long characterId);

        void UseSessionKey(byte[] key);

        bool AcceptPlaintext { get; set; }

        void SendHandshake(ArraySegment<byte> payload);
        void SendReliable(ArraySegment<byte> payload);
        void SendUnreliable(ArraySegment<byte> payload);

        /// <summary>Delivers every packet received since the last poll.</summary>
        void Poll(Action<ArraySegment<byte>> onPacket);

        void Flush();
        void Disconnect();
    }
}
