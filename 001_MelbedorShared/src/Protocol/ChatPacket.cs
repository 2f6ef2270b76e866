using Melbedor.Shared.Localization;

namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// Sends one chat message (<c>ClientOpcode.ChatMessage</c>). <see cref="Target"/>
    /// is the addressee name for <see cref="ChatChannel.Private"/> and empty otherwise.
    /// </summary>
    public struct ChatMessagePacket
    {
        public ChatChannel Channel;
        public string Target;     // whisper addressee; empty for the other channels
        public string Text;
        /// <summary>
        /// Neither Write nor Read applies any of these caps.
        /// </summary>
        public const int MaxTextLength = 200;    // display cap (typed text is MaxTypedLength)
        public const int MaxTypedLength = 100;
        public const int MaxTargetLength = 32;

        // optional item-link segment; the server builds the payload from the slot
        public bool ShowItem;
        public byte ShowSlot;
        public bool ShowEquipped;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.ChatMessage);
            w.WriteByte((byte)Channel);
            // Null strings go out as empty, so the reader always gets non-null Target and Text.
            w.WriteString(Target ?? "");
            w.WriteString(Text ?? "");
            w.WriteBool(ShowItem);
            // Slot and equip flag are written even when ShowItem is false. The layout stays fixed
            // and Read need not branch.
            w.WriteByte(ShowSlot);
            w.WriteBool(ShowEquipped);
        }

        public static ChatMessagePacket Read(ref PacketReader r) => new ChatMessagePacket
        {
            Channel = (ChatChannel)r.ReadByte(),
            Target = r.ReadString(),
            Text = r.ReadString(),
            ShowItem = r.ReadBool(), ShowSlot = r.ReadByte(), ShowEquipped = r.ReadBool(),
        };
    }

    /// <summary>
    /// One chat message to display (<c>ServerOpcode.Chat</c>). For the ring
    /// <see cref="Sender"/> is the speaker's display name; for system notices it's empty and
    /// <see cref="Channel"/> is System.
    /// </summary>
    public struct ChatBroadcastPacket
    {
        public ChatChannel Channel;
        public string Sender;
        /// <summary>Whisper addressee: EMPTY → the local name is THIS player (incoming whisper);
        /// otherwise this player's outgoing message to <see cref="Target"/>.</summary>
        public string Target;
        public string Text;
        public bool Seen;
        public byte SenderVip;        // colour key: 0 normal, 1 VIP, 2 admin

        // optional item-link segment
        public bool HasItem;
        public ItemDetailPacket Item;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.Chat);
            w.WriteByte((byte)Channel);
            w.WriteString(Sender ?? "");
            w.WriteString(Target ?? "");
            w.WriteString(Text ?? "");
            // Seen is a full byte, read back as nonzero = true. Both sides must keep that width.
            w.WriteByte((byte)(Seen ? 1 : 0));
            w.WriteByte(SenderVip);
            w.WriteBool(HasItem);
            // The item body has variable length because of its holes. It must stay the last thing
            // in the message.
            if (HasItem) Item.WriteBody(ref w);
        }

        public static ChatBroadcastPacket Read(ref PacketReader r)
        {
            var p = new ChatBroadcastPacket();
            p.Channel = (ChatChannel)r.ReadByte();
            p.Sender = r.ReadString();
            p.Target = r.ReadString();
            // System notices cross the wire as raw Korean keys — translate ONLY this read side
            // (Loc.Server); player-typed sender/target/text stay exactly as typed.
            p.Text = p.Channel == ChatChannel.System ? Loc.Server(r.ReadString()) : r.ReadString();
            p.Seen = r.ReadByte() != 0;
            p.SenderVip = r.ReadByte();
            p.HasItem = r.ReadBool();
            // Without an item, Item is a default struct whose Holes is null, unlike
            // ItemDetailPacket.Empty. Check HasItem before touching it.
            p.Item = p.HasItem ? ItemDetailPacket.ReadBody(ref r) : new ItemDetailPacket();
            return p;
        }
    }

    /// <summary>
    /// The server dropped a send (<c>ServerOpcode.ChatRejected</c>) with a reason.
    /// </summary>
    public struct ChatRejectedPacket
    {
        public ChatRejection Reason;
        public ChatChannel Channel;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.ChatRejected);
            w.WriteByte((byte)Reason);
            w.WriteByte((byte)Channel);
        }

        public static ChatRejectedPacket Read(ref PacketReader r) => new ChatRejectedPacket
        {
            Reason = (ChatRejection)r.ReadByte(), Channel = (ChatChannel)r.ReadByte(),
        };
    }
}
