using System;
using System.Collections.Generic;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels;

/// <summary>
/// Nhật ký chat sau ChatPanel: giữ các dòng theo từng kênh, đếm tin chưa đọc theo kênh và theo
/// người nhắn riêng, và dựng chữ hiện ra cho mỗi dòng.
///
/// Each channel keeps its own newest lines, so a busy World channel never pushes Guild or
/// whisper lines out. A line counts as unread when the server did not mark it seen and it is
/// not the player's own outgoing whisper.
/// </summary>
public sealed class ChatLog : ISessionScoped
{
    /// <summary>One stored chat line.</summary>
    public struct Line
    {
        public ChatChannel Channel;
        public string Sender;
        /// <summary>Whisper addressee: empty for an incoming whisper, the other player's name for
        /// one this player sent.</summary>
        public string Target;
        public string Text;
        /// <summary>The sender's VIP mark; 0 shows none.</summary>
        public byte Vip;
        public bool HasItem;
        public ItemDetailPacket Item;
    }

    /// <summary>Lines kept per channel; the oldest of that channel goes first.</summary>
    private const int PerChannel = 100;

    /// <summary>The five cells ChatRichText turns into the VIP mark, right after the tag.</summary>
    private const string VipPad = "     ";

    // Oldest first, all channels interleaved in arrival order.
    private readonly List<Line> _lines = new();
    private readonly Dictionary<ChatChannel, int> _kept = new();
    private readonly Dictionary<ChatChannel, int> _unread = new();
    private readonly Dictionary<string, int> _unreadFrom = new(StringComparer.OrdinalIgnoreCase);

    public void Add(ChatChannel channel, string sender, string target, string text, bool seen,
        bool hasItem = false, ItemDetailPacket item = default(ItemDetailPacket), byte senderVip = 0)
    {
        var line = new Line
        {
            Channel = channel,
            Sender = sender ?? "",
            Target = target ?? "",
            Text = text ?? "",
            Vip = senderVip,
            HasItem = hasItem,
            Item = item,
        };
        _lines.Add(line);
        _kept.TryGetValue(channel, out int kept);
        if (++kept > PerChannel)
        {
            // Only the channel over its cap loses a line: its oldest one.
            _lines.RemoveAt(_lines.FindIndex(l => l.Channel == channel));
            kept--;
        }
        _kept[channel] = kept;

        if (seen || IsOutgoingWhisper(line)) return;
        _unread[channel] = Unread(channel) + 1;
        if (channel == ChatChannel.Whisper && line.Sender.Length > 0)
            _unreadFrom[line.Sender] = UnreadFrom(line.Sender) + 1;
    }

    public int Unread(ChatChannel channel) => _unread.TryGetValue(channel, out int count) ? count : 0;

    /// <summary>Every channel's unread lines together — the count on the All tab.</summary>
    public int UnreadTotal()
    {
        int total = 0;
        foreach (var count in _unread.Values) total += count;
        return total;
    }

    /// <summary>Whispers from one player not read yet; names match ignoring case.</summary>
    public int UnreadFrom(string name) => _unreadFrom.TryGetValue(name ?? "", out int count) ? count : 0;

    /// <summary>
    /// A channel has been looked at. Null is the All tab, which shows everything, so every
    /// channel and every whisper partner counts as read.
    /// </summary>
    public void MarkRead(ChatChannel? channel)
    {
        if (!channel.HasValue)
        {
            _unread.Clear();
            _unreadFrom.Clear();
            return;
        }
        // Per-partner counts stay: the whisper tab shows one conversation at a time, so the
        // other partners' lines are still unread in the target list.
        _unread.Remove(channel.Value);
    }

    /// <summary>The conversation with one player has been opened: their whispers are read, and
    /// the whisper channel's count drops by as many.</summary>
    public void MarkReadFrom(string name)
    {
        if (string.IsNullOrEmpty(name) || !_unreadFrom.TryGetValue(name, out int count)) return;
        _unreadFrom.Remove(name);
        int left = Unread(ChatChannel.Whisper) - count;
        if (left > 0) _unread[ChatChannel.Whisper] = left;
        else _unread.Remove(ChatChannel.Whisper);
    }

    /// <summary>
    /// The lines a tab shows, oldest first: all of them for null, one channel otherwise. On the
    /// whisper tab with a partner chosen, only the conversation with that partner.
    /// </summary>
    public void CopyTo(List<Line> into, ChatChannel? filter, string privateTarget, string myName)
    {
        into.Clear();
        privateTarget ??= "";
        for (int i = 0; i < _lines.Count; i++)
        {
            Line line = _lines[i];
            if (filter.HasValue)
            {
                if (line.Channel != filter.Value) continue;
                if (filter.Value == ChatChannel.Whisper && privateTarget.Length > 0
                    && !string.Equals(PartnerOf(line, myName), privateTarget, StringComparison.OrdinalIgnoreCase))
                    continue;
            }
            into.Add(line);
        }
    }

    /// <summary>
    /// The players this one has whispered with, the most recent conversation first, each once,
    /// at most <paramref name="max"/>.
    /// </summary>
    public void CopyWhisperPartners(List<string> into, string myName, int max)
    {
        into.Clear();
        for (int i = _lines.Count - 1; i >= 0 && into.Count < max; i--)
        {
            if (_lines[i].Channel != ChatChannel.Whisper) continue;
            string partner = PartnerOf(_lines[i], myName);
            if (partner.Length == 0 || partner == myName) continue;
            bool listed = false;
            for (int j = 0; j < into.Count && !listed; j++)
                listed = string.Equals(into[j], partner, StringComparison.OrdinalIgnoreCase);
            if (!listed) into.Add(partner);
        }
    }

    /// <summary>Who whispered this player last; "" when nobody has.</summary>
    public string LastWhisperFrom(string myName)
    {
        for (int i = _lines.Count - 1; i >= 0; i--)
        {
            Line line = _lines[i];
            if (line.Channel == ChatChannel.Whisper && line.Sender.Length > 0 && !IsMine(line, myName))
                return line.Sender;
        }
        return "";
    }

    public void ResetForNewSession()
    {
        _lines.Clear();
        _kept.Clear();
        _unread.Clear();
        _unreadFrom.Clear();
    }

    // ---- line text ---------------------------------------------------

    /// <summary>
    /// The line as shown: tag, the VIP cells when the sender has a mark, then speaker and text.
    /// "[Riêng] An → Bình: chào" for a whisper sent, "[Riêng] Bình: chào" for one received.
    /// </summary>
    public static string Format(Line line, string myName)
    {
        string head = TagOf(line) + (line.Vip > 0 && line.Channel != ChatChannel.System ? VipPad : "");
        string text = line.Text ?? "";
        string sender = line.Sender ?? "";
        // System lines and nameless notices carry no speaker.
        if (line.Channel == ChatChannel.System || sender.Length == 0) return head + text;
        if (IsOutgoingWhisper(line))
            return head + sender + " → " + line.Target + ": " + text;
        return head + sender + ": " + text;
    }

    /// <summary>The name a click on the line opens the player menu for.</summary>
    public static string SpeakerOf(Line line) => line.Sender ?? "";

    /// <summary>The channel tag the line starts with, e.g. "[Thế giới] ".</summary>
    public static string TagOf(Line line) => "[" + ChannelName(line.Channel) + "] ";

    /// <summary>
    /// The player's own line: sent under their name, or a whisper they addressed to someone.
    /// </summary>
    public static bool IsMine(Line line, string myName) =>
        IsOutgoingWhisper(line) || (!string.IsNullOrEmpty(myName) && line.Sender == myName);

    public static string ChannelName(ChatChannel channel)
    {
        switch (channel)
        {
            case ChatChannel.Zone: return Loc.T("Khu");
            case ChatChannel.World: return Loc.T("Thế giới");
            case ChatChannel.Party: return Loc.T("Đội");
            case ChatChannel.Guild: return Loc.T("Bang");
            case ChatChannel.Whisper: return Loc.T("Riêng");
            case ChatChannel.System: return Loc.T("Hệ thống");
            case ChatChannel.Speaker: return Loc.T("Loa");
            case ChatChannel.Notice: return Loc.T("Thông báo");
            default: return channel.ToString();
        }
    }

    /// <summary>The notice for a message the server dropped.</summary>
    public static string Describe(ChatRejection reason)
    {
        switch (reason)
        {
            case ChatRejection.Muted: return Loc.T("Bạn đang bị cấm chat.");
            default: return Loc.T("Tin nhắn chưa gửi được.");
        }
    }

    /// <summary>A whisper with an addressee is one this player sent.</summary>
    private static bool IsOutgoingWhisper(Line line) =>
        line.Channel == ChatChannel.Whisper && !string.IsNullOrEmpty(line.Target);

    /// <summary>The other side of a whisper: the addressee of one sent, the sender of one
    /// received.</summary>
    private static string PartnerOf(Line line, string myName) =>
        IsMine(line, myName) ? line.Target ?? "" : line.Sender ?? "";
}
