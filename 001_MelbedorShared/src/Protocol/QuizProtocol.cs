using System.Collections.Generic;
using Melbedor.Shared.Localization;

namespace Melbedor.Shared.Protocol;

/// <summary>Encode-side bounds of the quiz packets.</summary>
public static class QuizRules
{
    public const int MaxAnswers = 4;
    public const int MaxQuestionChars = 200;
    public const int MaxAnswerChars = 120;
    /// <summary>
    /// Formats a minute of the day. For example, 545 gives "09:05" and 1020 gives "17:00".
    /// </summary>
    public const int MaxTextBytes = 1000;

    /// <summary>Formats a minute of the day as "HH:mm", e.g. "17:00".</summary>
    public static string Clock(int minuteOfDay)
        => (minuteOfDay / 60).ToString("00") + ":" + (minuteOfDay % 60).ToString("00");
}

/// <summary>Client → Server: one quiz verb with the NPC key, the chosen option and the
/// question index.</summary>
public struct QuizIntentPacket
{
    public QuizAction Action;
    public string NpcKey;
    public byte Choice;
    public byte Index;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ClientOpcode.QuizIntent);
        w.WriteByte((byte)Action);
        w.WriteString(NpcKey ?? "");
        w.WriteByte(Choice);
        w.WriteByte(Index);
    }

    public static QuizIntentPacket Read(ref PacketReader r) => new()
    {
        Action = (QuizAction)r.ReadByte(),
        NpcKey = r.ReadString(),
        Choice = r.ReadByte(),
        Index = r.ReadByte(),
    };
}

/// <summary>Server → Client: the entire quiz state — phase, reason, opening hours, progress,
/// the current question with its answers, the reward and the seconds left.</summary>
public struct QuizStatePacket
{
    public QuizPhase Phase;
    public QuizRejection Reason;
    public ushort OpenMinute;
    public ushort CloseMinute;
    public byte Index;
    public byte Total;
    public byte Score;
    /// <summary>Clipped at encode.</summary>
    public string Question;
    /// <summary>Up to 4, each clipped at encode.</summary>
    public List<string> Answers;
    public int RewardGems;
    public byte SecondsLeft;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.QuizState);
        w.WriteByte((byte)Phase);
        w.WriteByte((byte)Reason);
        w.WriteUShort(OpenMinute);
        w.WriteUShort(CloseMinute);
        w.WriteByte(Index);
        w.WriteByte(Total);
        w.WriteByte(Score);
        // The question is clipped to 200 characters and answers to 120, with null sent as empty
        // text.
        w.WriteString(MailRules.Clip(Question ?? "", QuizRules.MaxQuestionChars));
        // No Answers sends none. At most four answers are sent.
        var count = Answers == null ? 0 : System.Math.Min(Answers.Count, QuizRules.MaxAnswers);
        w.WriteByte((byte)count);
        for (var i = 0; i < count; i++)
            w.WriteString(MailRules.Clip(Answers[i] ?? "", QuizRules.MaxAnswerChars));
        w.WriteInt(RewardGems);
        // SecondsLeft is a byte, so a question shows at most 255 seconds.
        w.WriteByte(SecondsLeft);
    }

    public static QuizStatePacket Read(ref PacketReader r)
    {
        // Question and answers pass through Loc.Server on read, so after Read they hold display
        // text.
        var p = new QuizStatePacket
        {
            Phase = (QuizPhase)r.ReadByte(),
            Reason = (QuizRejection)r.ReadByte(),
            OpenMinute = r.ReadUShort(),
            CloseMinute = r.ReadUShort(),
            Index = r.ReadByte(),
            Total = r.ReadByte(),
            Score = r.ReadByte(),
            Question = Loc.Server(r.ReadString()),
        };
        // The cap of four matches the encode-side limit.
        var count = System.Math.Min((int)r.ReadByte(), QuizRules.MaxAnswers);
        p.Answers = new List<string>(count);
        for (var i = 0; i < count; i++)
            p.Answers.Add(Loc.Server(r.ReadString()));
        p.RewardGems = r.ReadInt();
        p.SecondsLeft = r.ReadByte();
        return p;
    }
}
