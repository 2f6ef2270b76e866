using TMPro;
using UnityEngine;
using Melbedor.Client.View.Ugui.Framework;

namespace Melbedor.Client.View.Panels;

/// <summary>The chat's emotes: the picker's icons and the "[eN]" tag each one types, which
/// <see cref="ChatRichText"/> turns back into the same sprite.</summary>
public static class ChatEmotes
{
    /// <summary>How many emotes the picker offers; the same count ChatRichText accepts.</summary>
    private const int Count = 16;

    /// <summary>The text an emote puts in the draft. Indices are 1-based: 13 gives "[e13]".</summary>
    public static string Token(int index) => "[e" + index + "]";

    /// <summary>
    /// The emote's picture from the chat sprite asset (Resources/Fonts/ChatEmotes), the same one
    /// the chat lines draw with. Null when the asset is missing or the index is out of range.
    /// </summary>
    public static Sprite Icon(int index)
    {
        if (index < 1 || index > Count) return null;
        TMP_SpriteAsset asset = UiText.Emotes;
        if (asset == null || asset.spriteGlyphTable == null) return null;
        // "[e13]" draws as <sprite=12>: the asset counts its glyphs from 0.
        int at = index - 1;
        if (at >= asset.spriteGlyphTable.Count) return null;
        return asset.spriteGlyphTable[at].sprite;
    }
}
