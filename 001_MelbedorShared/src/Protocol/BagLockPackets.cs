using System;

namespace Melbedor.Shared.Protocol
{
    /// <summary>A request to the bag lock: the action and the passwords it needs.</summary>
    public struct BagLockIntentPacket
    {
        public BagLockAction Action;
        public string Password;

        /// <summary>New password, for actions that set or change it.</summary>
        public string NewPassword;

        public void Write(ref PacketWriter w)
        {
            // The type byte goes first. Read starts after it, so the code that dispatches on the
            // type must consume that byte before calling Read.
            w.WriteByte((byte)ClientOpcode.BagLock);
            w.WriteByte((byte)Action);
            // Null passwords are sent as empty strings, so the receiver cannot tell null from
            // empty.
            w.WriteString(Password ?? "");
            w.WriteString(NewPassword ?? "");
        }

        public static BagLockIntentPacket Read(ref PacketReader r)
        {
            var p = new BagLockIntentPacket();
            p.Action = (BagLockAction)r.ReadByte();
            p.Password = r.ReadString();
            p.NewPassword = r.ReadString();
            return p;
        }
    }

    /// <summary>The state of the bag lock and the answer to the last request.</summary>
    public struct BagLockStatePacket
    {
        public BagLockResult Result;
        public BagLockAction Action;

        /// <summary>Whether a password is set at all.</summary>
        public bool HasPassword;

        /// <summary>Whether the lock is currently open.</summary>
        public bool Unlocked;

        /// <summary>Time left on a lockout from wrong passwords, <c>0</c> when there is none.</summary>
        public ushort SecondsLeft;

        public byte TriesLeft;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.BagLockState);
            w.WriteByte((byte)Result);
            w.WriteByte((byte)Action);
            // Bit 0 is HasPassword and bit 1 is Unlocked. Read decodes the same bits.
            w.WriteByte((byte)((HasPassword ? 1 : 0) | (Unlocked ? 2 : 0)));
            // The lockout time fits up to 65535 seconds.
            w.WriteUShort(SecondsLeft);
            w.WriteByte(TriesLeft);
        }

        public static BagLockStatePacket Read(ref PacketReader r)
        {
            var p = new BagLockStatePacket();
            p.Result = (BagLockResult)r.ReadByte();
            p.Action = (BagLockAction)r.ReadByte();
            byte flags = r.ReadByte();
            p.HasPassword = (flags & 1) != 0;
            p.Unlocked = (flags & 2) != 0;
            p.SecondsLeft = r.ReadUShort();
            p.TriesLeft = r.ReadByte();
            return p;
        }
    }
}
