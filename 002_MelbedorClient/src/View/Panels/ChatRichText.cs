using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels;

/// <summary>A chat line as it is SHOWN: the stored text turned into TextMeshPro rich text, with
/// the VIP mark, emotes and an item link.</summary>
public static class ChatRichText
{
    private const string VipPad = "     ";          // the five spaces held for the VIP mark

    /// <summary>How many emotes there are. A number out of range stays text, not an emote.</summary>
    private const int EmoteCount = 16;

    public static string Build(string formatted, string channelHex, int vipPadAt, string itemHex)
    {
        formatted ??= "";
        var sb = new System.Text.StringBuilder(formatted.Length + 48);
        sb.Append("<color=#").Append(channelHex).Append('>');

        // Only the first '『' opens a link, and its '』' is searched from that point on, so a
        // closing bracket before the opening one is never matched.
        int itemStart = itemHex != null ? formatted.IndexOf('『') : -1;
        int itemEnd = itemStart >= 0 ? formatted.IndexOf('』', itemStart) : -1;
        if (itemEnd < 0) itemStart = -1;          // malformed — plain text, never a dead link

        for (int i = 0; i < formatted.Length;)
        {
            // The VIP mark sits at a character index: the five reserved cells become an
            // invisible "V" between spaces, behind the icon.
            if (i == vipPadAt && string.CompareOrdinal(formatted, i, VipPad, 0, VipPad.Length) == 0)
            {
                // The two spaces before the hidden "V" put it at vipPadAt + 2, the index
                // VipCharIndex returns; five cells in, five cells out.
                sb.Append("  <alpha=#00>V<alpha=#FF>  ");
                i += VipPad.Length;
                continue;
            }

            // The link opens before the emote check, so an emote right at the opening bracket
            // still falls inside the link.
            if (i == itemStart) sb.Append("</color><link=\"item\"><color=#").Append(itemHex).Append('>');

            int emote = MatchEmote(formatted, i, out int index);
            if (emote > 0)
            {
                // `[e13]` is the 13th emote; TMP counts its sprites from 0.
                sb.Append("<sprite=").Append(index - 1).Append('>');
                i += emote;
                continue;
            }

            char c = formatted[i];
            // The zero-width space after '<' stops TextMeshPro from reading chat text as a tag.
            // Each '<' then takes two characters.
            if (c == '<') sb.Append("<\u200B");        // never let text be read as a tag
            else sb.Append(c);

            // The link closes after the '』' is appended, so the bracket itself stays clickable;
            // the channel colour is then reopened.
            if (i == itemEnd) sb.Append("</color></link><color=#").Append(channelHex).Append('>');
            i++;
        }

        sb.Append("</color>");
        return sb.ToString();
    }

    /// <summary>The character index of the hidden "V" that marks the VIP icon's place.</summary>
    public static int VipCharIndex(int vipPadAt) => vipPadAt + 2;

    /// <summary>The length of an "[eN]" emote tag at <paramref name="at"/>, or 0 when there is
    /// none; its 1-based number goes to <paramref name="index"/>.</summary>
    private static int MatchEmote(string text, int at, out int index)
    {
        index = 0;
        // The shortest tag, "[eN]", is four characters, so fewer than four left means no emote.
        if (at + 3 >= text.Length || text[at] != '[' || text[at + 1] != 'e') return 0;

        int i = at + 2, value = 0, digits = 0;
        // At most two digits are read. "[e001]" stops after "00", finds no ']', and stays text.
        while (i < text.Length && digits < 2 && text[i] is >= '0' and <= '9')
        {
            value = value * 10 + (text[i] - '0'); i++; digits++;
        }
        // [e], [e001] and "[eZ" stay text.
        if (digits == 0 || i >= text.Length || text[i] != ']') return 0;
        // "[e0]" and "[e17]" are outside 1..EmoteCount and stay literal text.
        if (value is < 1 or > EmoteCount) return 0;

        index = value;
        // "[e13]" at index 0 ends with i = 4, so this returns 5, the whole tag.
        return i - at + 1;
    }
}
