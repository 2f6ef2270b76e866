using UnityEngine;
using UnityEngine.UI;
using Melbedor.Client.View.Framework;

namespace Melbedor.Client.View.Ugui.Framework;

/// <summary>
/// A button's key as a small dark tag with a pale-gold label, shown only while the touch overlay is not wanted.
/// </summary>
public sealed class UiKeyHint
{
    private const float Height = 18;

    /// <summary>Creates the tag, hidden until <see cref="Show"/> places it.</summary>
    public UiKeyHint(Transform button)
    {
        _back = UiControls.Panel(button, "Key", null, new Color(0.00f, 0.00f, 0.00f, 0.60f), blocksClicks: false);
        UiPlace.At(_back.rectTransform, Rect.zero);
        _text = UiText.Make(_back.transform, "Text", 15, TextColor, TMPro.TextAlignmentOptions.Center, true);
    }

    /// <summary>
    /// Shows <paramref name="key"/>: centred over the bottom edge when <paramref name="bottom"/> is set, otherwise in the
    /// top-left corner.
    /// </summary>
    public void Show(Vector2 size, string key, bool bottom, float alpha = 1)
    {
        // Hidden while the touch overlay is wanted or when there is no key. The text is left as it
        // was.
        var on = !TouchMenu.Wanted && !string.IsNullOrEmpty(key);
        if (_back.gameObject.activeSelf != on)
            _back.gameObject.SetActive(on);
        if (!on)
            return;
        if (key != _key)
        {
            _key = key;
            _text.text = key;
        }
        // The width is measured on every call, even when the key is unchanged.
        var width = _text.GetPreferredValues(key).x;
        // A bottom tag is at least 20 wide with 3px padding each side. A corner tag is at least
        // square (18) with 2px padding each side.
        var tag = bottom ? Mathf.Max(20, width + 6) : Mathf.Max(Height, width + 4);
        var placed = bottom
            ? new Rect(size.x * 0.5f - tag * 0.5f, size.y - 9, tag, Height)
            : new Rect(2, 2, tag, Height);
        UiPlace.At(_back.rectTransform, placed);
        // The alpha argument scales the backing's own alpha: 0.80 for a bottom tag, 0.60 for a
        // corner tag.
        _back.color = new Color(0.00f, 0.00f, 0.00f, (bottom ? 0.80f : 0.60f) * alpha);
        _text.color = new Color(TextColor.r, TextColor.g, TextColor.b, alpha);
    }

    private static readonly Color TextColor = new(1.00f, 0.90f, 0.55f);

    private readonly Image _back;
    private readonly TMPro.TextMeshProUGUI _text;
    private string _key = "";
}
