/*
 * Encodes and decodes the server's kick frame: an opcode byte, then one byte naming the disconnect
 * reason.
 */
namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// Server → client.
    /// </summary>
    public struct KickPacket
    {
        public DisconnectReason Reason;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.Kick);
            w.WriteByte((byte)Reason);
        }

        /// <summary>
        /// Starts at the reason byte, so the caller must already have read the opcode.
        /// </summary>
        public static KickPacket Read(ref PacketReader r) => new()
        {
            Reason = (DisconnectReason)r.ReadByte(),
        };
    }
}
