using System.Collections.Generic;

namespace Melbedor.Shared.Protocol;

/// <summary>Shape and limits of gift codes.</summary>
public static class GiftcodeRules
{
    /// <summary>The longest code accepted.</summary>
    public const int MaxCodeLength = 32;

    /// <summary>Seconds between attempts.</summary>
    public const double MinSecondsBetweenTries = 3.0;

    /// <summary>
    /// This also caps the reward items a result packet sends, and 20 fits its byte count.
    /// </summary>
    public const int MaxRewardItems = 20;
    public const int MinLevel = 20;

    /// <summary>The welcome package: anyone with an account redeems it.</summary>
    public const string NewbieCode = "TANTHU";

    /// <summary>A code that works for anyone needs no level; the rest do.</summary>
    public static bool NeedsLevel(string code) => code != NewbieCode;

    /// <summary>Upper-cased, length-capped; codes are matched case-insensitively.</summary>
    public static string Normalize(string code)
    {
        // Null becomes empty rather than throwing.
        if (code == null)
        {
            return "";
        }
        // Trimming happens before the length cap, so "  abc " becomes "ABC" and a 40-character
        // code keeps its first 32 characters.
        code = code.Trim().ToUpperInvariant();
        // NeedsLevel compares exactly and case-sensitively, so check a code only after this
        // normalization.
        return code.Length <= MaxCodeLength ? code : code.Substring(0, MaxCodeLength);
    }
}

/// <summary>A code redemption or a preview: the same packet either way, <see cref="Confirm"/> deciding which.</summary>
public struct GiftcodeIntentPacket
{
    public string Code;
    public bool Confirm;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ClientOpcode.GiftcodeIntent);
        // The code is normalized on write and again on read, so the server matches it the same way
        // whatever the client sent.
        w.WriteString(GiftcodeRules.Normalize(Code));
        w.WriteBool(Confirm);
    }

    public static GiftcodeIntentPacket Read(ref PacketReader r) => new()
    {
        Code = GiftcodeRules.Normalize(r.ReadString()),
        Confirm = r.ReadBool(),
    };
}

/// <summary>Echoes <see cref="GiftcodeResultPacket.Preview"/> so the client applies only the answer to what it asked.</summary>
public struct GiftcodeResultPacket
{
    public GiftcodeResult Result;
    public bool Preview;
    public long Gold;
    public long Gems;
    public List<GiftcodeRewardItem> Items;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.GiftcodeResult);
        w.WriteByte((byte)Result);
        w.WriteBool(Preview);
        w.WriteLong(Gold);
        w.WriteLong(Gems);
        int count = Items == null ? 0 : System.Math.Min(Items.Count, GiftcodeRules.MaxRewardItems);
        w.WriteByte((byte)count);
        for (int i = 0; i < count; i++)
        {
            w.WriteUShort(Items[i].GoodsId);
            w.WriteUShort(Items[i].Quantity);
        }
    }

    public static GiftcodeResultPacket Read(ref PacketReader r)
    {
        var packet = new GiftcodeResultPacket
        {
            Result = (GiftcodeResult)r.ReadByte(),
            Preview = r.ReadBool(),
            Gold = r.ReadLong(),
            Gems = r.ReadLong(),
        };
        int count = r.ReadByte();
        packet.Items = new List<GiftcodeRewardItem>(count);
        for (int i = 0; i < count; i++)
        {
            packet.Items.Add(new GiftcodeRewardItem { GoodsId = r.ReadUShort(), Quantity = r.ReadUShort() });
        }
        return packet;
    }
}
