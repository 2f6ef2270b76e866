using System;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.World;

namespace Melbedor.Client.View.Ugui.Hud
{
    /// <summary>
    /// One square hotbar slot: the face (button plate, empty box, or a frame), the icon in the center of it,
    /// a text label when there is no icon, the shade rising from the foot, the centered countdown number, the
    /// bottom-right count, and the key hint.
    /// </summary>
    public sealed class UiSquareSlot
    {
        private static readonly Color Outline = new Color(0f, 0f, 0f, 0.9f);

        private readonly RectTransform _root;
        private readonly Image _face;
        private readonly Button _button;
        private readonly Image _icon;
        private readonly TextMeshProUGUI _label;
        private readonly Image _shade;
        private readonly TextMeshProUGUI _cooldown;
        private readonly TextMeshProUGUI _count;
        private readonly UiKeyHint _key;
        /// <summary>
        /// Set by Show only. Cooldown and Count lay out against the last rect, so call Show first.
        /// </summary>
        private Vector2 _size;

        /// <summary>
        /// A frame sprite for the face — when set it is drawn unsliced and the button tints on press; null keeps
        /// the box / button sprites with their sprite swap.
        /// </summary>
        public Sprite Frame;

        public UiSquareSlot(Transform parent, string name, Action onClick)
        {
            UiButtonParts parts = UiControls.Button(parent, name, "", 14f, onClick);
            _root = parts.Root;
            _face = parts.Image;
            _button = parts.Button;
            _label = parts.Label;
            // Label wrapping is on, so a long text label breaks across lines within the face.
            _label.textWrappingMode = TextWrappingModes.Normal;
            _icon = UiControls.Panel(_root, "Icon", null, Color.white, false);
            // The icon art keeps its proportions instead of stretching to its rect.
            _icon.preserveAspect = true;
            // The shade has no sprite, so it is a plain rectangle. Unlike the round slot, it needs
            // no mask: its own rect is the covered band.
            _shade = UiControls.Panel(_root, "Cooldown", null, new Color(0f, 0f, 0f, 0.62f), false);
            _cooldown = UiText.Make(_root, "Seconds", 22f, Color.white, TextAlignmentOptions.Center, true);
            _count = UiText.Make(_root, "Count", 13f, Color.white, TextAlignmentOptions.BottomRight, true);
            _key = new UiKeyHint(_root);
        }

        public void SetVisible(bool visible)
        {
            if (_root.gameObject.activeSelf != visible)
            {
                _root.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Lays the slot out at the rect; an empty slot is not interactable and shows neither icon nor label.
        /// </summary>
        /// <param name="label">drawn only when there is no icon; null or empty hides it</param>
        public void Show(Rect rect, bool empty, Color faceColor, Sprite icon, float iconInset, float iconAlpha, string label, float labelSize, string key, float keyAlpha)
        {
            UiPlace.At(_root, rect);
            _size = new Vector2(rect.width, rect.height);
            // Precedence: a Frame overrides both the empty box and the button plate.
            Sprite sprite = Frame != null ? Frame : empty ? UiSprites.Box : UiSprites.Button;
            if (_face.sprite != sprite)
            {
                _face.sprite = sprite;
            }
            if (Frame != null)
            {
                _face.type = Image.Type.Simple;
            }
            _face.color = faceColor;
            _button.interactable = !empty;
            // An empty slot has no transition. A frame has no pressed sprite to swap to, so it
            // tints. The plate swaps to the pressed sprite set by UiControls.Button.
            _button.transition = empty ? Selectable.Transition.None
                : Frame != null ? Selectable.Transition.ColorTint : Selectable.Transition.SpriteSwap;
            // The sprite is kept even for an empty slot. It is only hidden.
            if (_icon.sprite != icon)
            {
                _icon.sprite = icon;
            }
            _icon.enabled = icon != null && !empty;
            if (_icon.enabled)
            {
                Rect fit = ItemView.IconFit(new Rect(0f, 0f, rect.width, rect.height), icon, iconInset);
                UiPlace.At(_icon.rectTransform, fit);
                _icon.color = new Color(1f, 1f, 1f, iconAlpha);
            }
            bool showLabel = !empty && icon == null && !string.IsNullOrEmpty(label);
            _label.enabled = showLabel;
            if (showLabel)
            {
                UiText.Set(_label, label);
                _label.fontSize = labelSize;
                Color cream = Melbedor.Client.View.Framework.UiSkin.CreamText;
                // The label's cream is multiplied by the face tint, and its alpha comes from the
                // face alone. A (0.5, 0.5, 0.5, 1) face halves the cream.
                _label.color = new Color(cream.r * faceColor.r, cream.g * faceColor.g, cream.b * faceColor.b, faceColor.a);
            }
            // The key hint is laid out again on every Show against the new size.
            _key.Show(_size, key, false, keyAlpha);
        }

        /// <summary>
        /// The fraction of the face the shade covers, rising from the foot, and the centered countdown number;
        /// null or empty seconds hides the number.
        /// </summary>
        public void Cooldown(float fraction, float shadeAlpha, string seconds, float fontSize, bool outlined)
        {
            fraction = Mathf.Clamp01(fraction);
            _shade.enabled = fraction > 0f;
            if (fraction > 0f)
            {
                float height = _size.y * fraction;
                // For a 40px slot at fraction 0.5, the shade sits at y 20 with height 20.
                UiPlace.At(_shade.rectTransform, new Rect(0f, _size.y - height, _size.x, height));
                _shade.color = new Color(0f, 0f, 0f, shadeAlpha);
            }
            bool numbered = !string.IsNullOrEmpty(seconds);
            _cooldown.enabled = numbered;
            if (!numbered)
            {
                return;
            }
            // The number's color stays the white set at construction. Only the material follows
            // outlined.
            UiPlace.At(_cooldown.rectTransform, new Rect(0f, 0f, _size.x, _size.y));
            UiText.Set(_cooldown, seconds);
            _cooldown.fontSize = fontSize;
            Material mat = outlined ? UiOutline.For(Outline) : UiText.Bold.material;
            if (_cooldown.fontSharedMaterial != mat)
            {
                _cooldown.fontSharedMaterial = mat;
            }
        }

        /// <summary>The bottom-right count chip / stack number; null hides it.</summary>
        public void Count(string text, float fontSize)
        {
            _count.enabled = text != null;
            if (text == null)
            {
                return;
            }
            UiPlace.At(_count.rectTransform, new Rect(
               0f, _size.y - fontSize - _size.y * 0.08f, _size.x, fontSize));
            UiText.Set(_count, text);
            _count.fontSize = fontSize;
            // Assign the material only on a change, so unchanged counts leave the material alone.
            Material mat = UiOutline.For(Outline);
            if (_count.fontSharedMaterial != mat)
            {
                _count.fontSharedMaterial = mat;
            }
        }
    }
}
