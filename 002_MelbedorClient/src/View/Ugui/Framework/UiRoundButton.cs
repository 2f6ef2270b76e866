using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Melbedor.Client.View.Framework;

namespace Melbedor.Client.View.Ugui.Framework;

/// <summary>
/// A round button drawn by UGUI: a shadow disc, a face, a glow, an optional icon, a label, a key tag and a badge.
/// A click fires when a left press is released while the pointer is still over the disc.
/// </summary>
public sealed class UiRoundButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler,
    IPointerEnterHandler, IPointerExitHandler, ICanvasRaycastFilter
{
    private static Sprite _discSprite;
    private static Sprite _glowSprite;

    /// <summary>The disc sprite.</summary>
    public static Sprite DiscSprite => _discSprite
        ? _discSprite
        : _discSprite = Whole(RoundButton.DiscTexture());

    /// <summary>The ring glow's sprite.</summary>
    public static Sprite GlowSprite => _glowSprite
        ? _glowSprite
        : _glowSprite = Whole(RoundButton.GlowTexture());

    /// <summary>A sprite covering the whole texture.</summary>
    private static Sprite Whole(Texture2D texture) =>
        Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100);

    /// <summary>The extra hit radius granted while the touch overlay is wanted.</summary>
    public static float TouchSlop => TouchMenu.Wanted ? 4 : 0;

    /// <summary>Set between a left press on the control and its release.</summary>
    public bool Held { get; private set; }
    /// <summary>The pointer id of the press holding the control, while <see cref="Held"/>.</summary>
    public int HeldPointer { get; private set; }

    /// <summary>Creates the button under <paramref name="parent"/>.</summary>
    public static UiRoundButton Create(Transform parent, string name)
    {
        var rt = UiPlace.Child(parent, name);
        UiPlace.At(rt, Rect.zero);
        var shadow = rt.gameObject.AddComponent<Image>();
        shadow.sprite = DiscSprite;
        shadow.color = ShadowColor;
        // Negative padding grows the raycast rect by the slop on each side, so points in the slop
        // reach the round test. The padding takes the slop at creation.
        shadow.raycastPadding = new Vector4(-TouchSlop, -TouchSlop, -TouchSlop, -TouchSlop);
        // Shares the GameObject with the shadow Image, which is the only raycast target, so the
        // round filter decides every hit.
        var button = rt.gameObject.AddComponent<UiRoundButton>();
        button._rt = rt;
        button._shadow = shadow;
        // Siblings draw in creation order, so the badge is above the key tag, label, icon, glow
        // and face.
        button._face = Child(rt, "Face", DiscSprite, SoftRim);
        button._glow = Child(rt, "Glow", GlowSprite, SoftCentre);
        button._icon = Child(rt, "Icon", null, Color.white);
        button._icon.preserveAspect = true;
        button._label = UiText.Make(rt, "Label", 14, LabelColor, TMPro.TextAlignmentOptions.Center, true);
        button._key = new UiKeyHint(rt);
        button._badgeBack = Child(rt, "BadgeBack", DiscSprite, new Color(0, 0, 0, 0.70f));
        button._badge = Child(rt, "Badge", DiscSprite, new Color(0.90f, 0.22f, 0.20f));
        return button;
    }

    private static Image Child(RectTransform parent, string name, Sprite sprite, Color color)
    {
        var image = UiControls.Panel(parent, name, sprite, color, blocksClicks: false);
        // Whole discs stay simple, not sliced.
        image.type = Image.Type.Simple;
        return image;
    }

    /// <summary>The live layout: the disc at its rect, the badge up-right.</summary>
    public void Show(Rect rect, Sprite icon, string label, string key = null, bool badge = false)
    {
        UiPlace.At(_rt, rect);
        // The smaller side drives the font, icon and badge sizes.
        var small = Mathf.Min(rect.width, rect.height);
        _face.enabled = true;
        _glow.enabled = true;
        // ShowEmpty recolours the shadow, so it is restored here.
        if (_shadow.color != ShadowColor)
            _shadow.color = ShadowColor;
        // Face and glow are inset 2px each side so the shadow shows as a rim; a 60x60 button gives
        // a 56x56 face at (2,2).
        UiPlace.At(_face.rectTransform, new Rect(2, 2, rect.width - 4, rect.height - 4));
        UiPlace.At(_glow.rectTransform, new Rect(2, 2, rect.width - 4, rect.height - 4));

        // An icon is drawn above the label, the two centred as a group on the button.
        var hasLabel = !string.IsNullOrEmpty(label);
        if (_icon.sprite != icon)
            _icon.sprite = icon;
        _icon.enabled = icon != null;
        if (icon != null)
        {
            // For a 60-unit button the text is 12 and the glyph 28 with a label, or 36 without
            // one.
            var textSize = Mathf.Clamp(Mathf.Round(small * 0.2f), 8, 16);
            var glyphSize = Mathf.Round(small * (hasLabel ? 0.46f : 0.6f));
            _label.fontSize = textSize;
            // The font size is set before measuring, so the height matches the size drawn.
            var textHeight = hasLabel ? _label.GetPreferredValues(label).y : 0f;
            // Centres the glyph plus text as one block; the label starts right under the glyph.
            var top = Mathf.Round(rect.height * 0.5f - (glyphSize + textHeight) * 0.5f);
            UiPlace.At(_icon.rectTransform, new Rect(Mathf.Round(rect.width * 0.5f - glyphSize * 0.5f), top, glyphSize, glyphSize));
            UiPlace.At(_label.rectTransform, new Rect(0, top + glyphSize, rect.width, textHeight));
            _label.alignment = TMPro.TextAlignmentOptions.Top;
        }
        else
        {
            // Two lines shrink a step; the label is centred either way.
            var twoLines = hasLabel && label.IndexOf('\n') >= 0;
            // For a 60-unit button this gives 16 for one line or 13 for two, clamped to 9..22.
            _label.fontSize = Mathf.Clamp(Mathf.Round(small * (twoLines ? 0.22f : 0.26f)), 9, 22);
            UiPlace.At(_label.rectTransform, new Rect(0, 0, rect.width, rect.height));
            _label.alignment = TMPro.TextAlignmentOptions.Center;
        }
        UiText.Set(_label, label ?? "");
        _key.Show(new Vector2(rect.width, rect.height), key, bottom: true);
        ShowBadge(rect, badge);
        // Forced, so the tint is written even when Held matches what was last shown.
        ApplyHeld(force: true);
    }

    /// <summary>The bare disc in <paramref name="disc"/>'s colour, with no face, icon, label, key or badge.</summary>
    public void ShowEmpty(Rect rect, Color disc)
    {
        UiPlace.At(_rt, rect);
        _face.enabled = false;
        _glow.enabled = false;
        _icon.enabled = false;
        UiText.Set(_label, "");
        _key.Show(new Vector2(rect.width, rect.height), null, bottom: true);
        ShowBadge(rect, false);
        if (_shadow.color != disc)
            _shadow.color = disc;
    }

    // A filled badge centred on the disc's rim at its upper-right 45-degree point.
    private void ShowBadge(Rect rect, bool badge)
    {
        _badgeBack.enabled = badge;
        _badge.enabled = badge;
        if (!badge)
            return;
        // For a 60-unit button the badge is 16; it is never under 11.
        var size = Mathf.Max(11f, Mathf.Round(Mathf.Min(rect.width, rect.height) * 0.26f));
        var radius = Mathf.Min(rect.width, rect.height) * 0.5f;
        // For radius 30 the offset is about 21.2. GUI y points down, so subtracting moves the
        // badge up.
        var touching = radius * 0.7071f; // cos/sin at 45 degrees
        var center = new Vector2(rect.width * 0.5f + touching, rect.height * 0.5f - touching);
        // The dark backing is 1px larger on each side, making an outline round the badge.
        UiPlace.At(_badgeBack.rectTransform, new Rect(center.x - size * 0.5f - 1, center.y - size * 0.5f - 1, size + 2, size + 2));
        UiPlace.At(_badge.rectTransform, new Rect(center.x - size * 0.5f, center.y - size * 0.5f, size, size));
    }

    /// <summary>
    /// The pointer handlers only set Held; the tint follows it here once per frame.
    /// </summary>
    private void LateUpdate() => ApplyHeld(force: false);

    private void ApplyHeld(bool force)
    {
        if (!force && _shownHeld == Held)
            return;
        _shownHeld = Held;
        // A held press dims the face, glow and icon.
        var tint = Held ? 0.7f : 1f;
        _face.color = new Color(SoftRim.r * tint, SoftRim.g * tint, SoftRim.b * tint, SoftRim.a);
        _glow.color = new Color(SoftCentre.r * tint, SoftCentre.g * tint, SoftCentre.b * tint, SoftCentre.a);
        _icon.color = new Color(tint, tint, tint);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Only left presses hold the control; other buttons are ignored on press and on release.
        if (eventData.button != PointerEventData.InputButton.Left)
            return;
        Held = true;
        HeldPointer = eventData.pointerId;
        _inside = true;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left)
            return;
        // Fires only for a press that began here and a release inside the disc. Leaving and
        // re-entering before release still counts.
        var fired = Held && _inside;
        // Any left release clears the hold, click or not.
        Held = false;
        if (fired)
            Clicked?.Invoke();
    }

    public void OnPointerEnter(PointerEventData eventData) => _inside = true;
    public void OnPointerExit(PointerEventData eventData) => _inside = false;

    private void OnDisable()
    {
        // Drops a press in progress so the control does not stay held or tinted while disabled.
        Held = false;
        _inside = false;
    }

    /// <summary>A round hit test: the disc's radius enlarged by <see cref="TouchSlop"/>.</summary>
    public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
    {
        // Before Create has set _rt, every point passes.
        if (_rt == null)
            return true;
        // A point that cannot be projected onto the rect's plane misses.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rt, screenPoint, eventCamera, out var local))
            return false;
        var rect = _rt.rect;
        // The circle is inscribed in the smaller side and centred, so the corners of a non-square
        // rect miss.
        var radius = Mathf.Min(rect.width, rect.height) * 0.5f + TouchSlop;
        return (local - rect.center).sqrMagnitude <= radius * radius;
    }

    /// <summary>
    /// Left null, a click does nothing.
    /// </summary>
    public Action Clicked;

    private static readonly Color SoftRim = new(0.36f, 0.22f, 0.11f, 0.96f);
    private static readonly Color SoftCentre = new(0.74f, 0.54f, 0.30f, 1f);
    private static readonly Color LabelColor = new(1, 0.95f, 0.84f);
    private static readonly Color ShadowColor = new(0, 0, 0, 0.65f);

    private RectTransform _rt;
    private Image _shadow;
    private Image _face;
    private Image _glow;
    private Image _icon;
    private TMPro.TextMeshProUGUI _label;
    private Image _badgeBack;
    private Image _badge;
    private UiKeyHint _key;
    // Whether the pointer is over the control since the press.
    private bool _inside;
    private bool _shownHeld;
}
