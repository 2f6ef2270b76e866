using System;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

using Melbedor.Client.View.Ugui.Framework;

namespace Melbedor.Client.View.Ugui.Hud
{
    /// <summary>
    /// One round hotbar slot: the round button (with an optional round icon over it and the rim on top), the
    /// shade rising from the foot, the centered cooldown number, an arrow with its caption, and the
    /// bottom-right use-count.
    /// </summary>
    public sealed class UiRoundSlot
    {
        /// <summary>
        /// The same near-opaque black serves as the outline color of the use-count and of an
        /// outlined cooldown number.
        /// </summary>
        private static readonly Color Outline = new Color(0f, 0f, 0f, 0.9f);

        private readonly UiRoundButton _button;
        private readonly CanvasGroup _group;
        private readonly RawImage _icon;
        private readonly RawImage _rim;
        private readonly RawImage _arrow;
        private readonly RectTransform _shadeClip;
        private readonly Image _shade;
        private readonly TextMeshProUGUI _cooldown;
        private readonly TextMeshProUGUI _count;
        private readonly TextMeshProUGUI _caption;
        /// <summary>
        /// Set by Show and ShowEmpty only. Arrow, Cooldown and Count lay out against the last size,
        /// so call Show first. Before any Show they lay out at zero size.
        /// </summary>
        private Vector2 _size;

        public UiRoundSlot(Transform parent, string name, Action click)
        {
            _button = UiRoundButton.Create(parent, name);
            _button.Clicked = click;
            Transform face = _button.transform;
            _group = _button.gameObject.AddComponent<CanvasGroup>();
            _icon = Raw(face, "RoundIcon", null);
            _arrow = Raw(face, "Arrow", null);
            // Children draw in creation order, so the rim covers the icon and the arrow. The shade
            // and the texts that follow draw over the rim.
            _rim = Raw(face, "Rim", Melbedor.Client.View.Framework.RoundButton.RimTexture());
            _shadeClip = UiPlace.Child(face, "ShadeClip");
            // The clip stays zero-sized until Cooldown lays it out.
            UiPlace.At(_shadeClip, Rect.zero);
            _shadeClip.gameObject.AddComponent<RectMask2D>();
            // The shade is a full disc, not a rectangle. The RectMask2D on its parent cuts it down
            // to the covered band, so the band keeps the round edge.
            _shade = UiControls.Panel(_shadeClip, "Shade", UiRoundButton.DiscSprite, Color.black, false);
            _cooldown = UiText.Make(face, "Cooldown", 22f, HudPaint.SkinText, TextAlignmentOptions.Center, true);
            _count = UiText.Make(face, "Count", 13f, Color.white, TextAlignmentOptions.BottomRight, true);
            // The use-count always uses the outline material. Only the cooldown number switches
            // materials.
            _count.fontSharedMaterial = UiOutline.For(Outline);
            _caption = UiText.Make(face, "Caption", 11f, Color.white, TextAlignmentOptions.Center, true);
        }

        private static RawImage Raw(Transform parent, string name, Texture texture)
        {
            RectTransform rt = UiPlace.Child(parent, name);
            UiPlace.At(rt, Rect.zero);
            RawImage raw = rt.gameObject.AddComponent<RawImage>();
            raw.texture = texture;
            raw.raycastTarget = false;
            return raw;
        }

        /// <summary>Whether the button is being pressed.</summary>
        public bool Held
        {
            get { return _button.Held; }
        }

        /// <summary>The pooled parent hides/shows; the rect is applied by <see cref="Show"/>.</summary>
        public void SetVisible(bool visible)
        {
            if (_button.gameObject.activeSelf != visible)
            {
                _button.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Lays the slot out at the rect; a round icon replaces the label and darkens while the button is held.
        /// </summary>
        /// <param name="roundIcon">the icon, masked into the round shape itself — else null</param>
        public void Show(Rect rect, Texture roundIcon, string label, float alpha = 1f, float iconAlpha = 1f, bool rim = true)
        {
            _size = rect.size;
            // With a round icon the button gets an empty label, so the icon takes the label's
            // place.
            _button.Show(rect, null, roundIcon != null ? "" : label);
            _group.alpha = alpha;
            _icon.enabled = roundIcon != null;
            if (roundIcon != null)
            {
                // Reassign only on change, so repeated Show calls with the same icon leave the
                // graphic alone.
                if (_icon.texture != roundIcon)
                {
                    _icon.texture = roundIcon;
                }
                // The icon is inset 2px on every side. A 48×48 slot gives a 44×44 icon at (2,2).
                UiPlace.At(_icon.rectTransform, new Rect(2f, 2f, rect.width - 4f, rect.height - 4f));
                // Held is read only here, so the darkening changes only when Show is called again.
                float k = _button.Held ? 0.7f : 1f;
                _icon.color = new Color(k, k, k, iconAlpha);
            }
            _rim.enabled = rim;
            if (rim)
            {
                UiPlace.At(_rim.rectTransform, new Rect(0f, 0f, rect.width, rect.height));
                _rim.color = Color.white;
            }
            // Show always hides the arrow and caption. Call Arrow after each Show to keep them.
            _arrow.enabled = false;
            _caption.enabled = false;
        }

        /// <summary>An empty slot: a dim disc at 30% with the rim over it at 45%, and no label.</summary>
        public void ShowEmpty(Rect rect)
        {
            _size = rect.size;
            _button.ShowEmpty(rect, new Color(0f, 0f, 0f, 0.3f));
            _group.alpha = 1f;
            _icon.enabled = false;
            _arrow.enabled = false;
            _caption.enabled = false;
            _rim.enabled = true;
            UiPlace.At(_rim.rectTransform, new Rect(0f, 0f, rect.width, rect.height));
            _rim.color = new Color(1f, 1f, 1f, 0.45f);
            // These run after _size is set, so they clear the shade, the number and the count for
            // the new rect.
            Cooldown(0f, 0f, null, 22f, false);
            Count(null, 0f);
        }

        /// <summary>The arrow art a little above center, mirrored when it points right, and a caption near the
        /// foot; null art hides the arrow.</summary>
        public void Arrow(Texture art, bool pointsRight, string caption)
        {
            _arrow.enabled = art != null;
            if (art != null)
            {
                // The arrow is 40% of the slot height, and its width is 9/15 of that. For a 50px
                // slot: h 20 and w 12 at x 19. It sits 6% (3px) above center, at y 12.
                float h = Mathf.Round(_size.y * 0.4f);
                float w = Mathf.Round(h * 9f / 15f);
                UiPlace.At(_arrow.rectTransform, new Rect(
                   Mathf.Round(_size.x * 0.5f - w * 0.5f),
                   Mathf.Round(_size.y * 0.5f - h * 0.5f - _size.y * 0.06f),
                   w, h));
                if (_arrow.texture != art)
                {
                    _arrow.texture = art;
                }
                // A uvRect of x 1, width -1 samples the texture right to left, mirroring it
                // horizontally.
                _arrow.uvRect = pointsRight ? new Rect(1f, 0f, -1f, 1f) : new Rect(0f, 0f, 1f, 1f);
            }
            // The caption is shown even when the art is null. Its band starts at 64% of the height
            // and is 30% tall: y 32 and height 15 for a 50px slot.
            _caption.enabled = true;
            UiPlace.At(_caption.rectTransform, new Rect(0f, _size.y - _size.y * 0.36f, _size.x, _size.y * 0.3f));
            UiText.Set(_caption, caption);
        }

        /// <summary>The centered countdown and its dark shade rising from the foot.</summary>
        public void Cooldown(float fraction, float shadeAlpha, string seconds, float fontSize = 22f, bool outlined = false)
        {
            // A fraction of zero or less hides the shade. Anything above 1 fills the whole face.
            fraction = Mathf.Clamp01(fraction);
            bool shading = fraction > 0f;
            // Toggle the active state only on a change, so an unchanged state costs nothing per
            // call.
            if (_shadeClip.gameObject.activeSelf != shading)
            {
                _shadeClip.gameObject.SetActive(shading);
            }
            if (shading)
            {
                float height = _size.y * fraction;
                // The clip is the bottom band. For a 48px slot at 0.25, height is 12 and the clip
                // sits at y 36. The shade inside is moved up by 36 so it lines up with the face.
                UiPlace.At(_shadeClip, new Rect(0f, _size.y - height, _size.x, height));
                UiPlace.At(_shade.rectTransform, new Rect(0f, height - _size.y, _size.x, _size.y));
                _shade.color = new Color(0f, 0f, 0f, shadeAlpha);
            }
            bool numbered = !string.IsNullOrEmpty(seconds);
            _cooldown.enabled = numbered;
            if (!numbered)
            {
                return;
            }
            UiPlace.At(_cooldown.rectTransform, new Rect(0f, 0f, _size.x, _size.y));
            UiText.Set(_cooldown, seconds);
            _cooldown.fontSize = fontSize;
            // Outlined text is white on the outline material. Otherwise it is skin text on the
            // bold material.
            _cooldown.color = outlined ? Color.white : HudPaint.SkinText;
            Material mat = outlined ? UiOutline.For(Outline) : UiText.Bold.material;
            if (_cooldown.fontSharedMaterial != mat)
            {
                _cooldown.fontSharedMaterial = mat;
            }
        }

        /// <summary>The bottom-right use-count / charge number; null hides it.</summary>
        public void Count(string text, float fontSize = 13f)
        {
            // Only null hides the count. An empty string leaves it enabled.
            _count.enabled = text != null;
            if (text == null)
            {
                return;
            }
            // The count sits 8% of the height above the foot. For a 48px slot at font 13: y = 48 −
            // 13 − 3.84 = 31.16, in a band 13 tall.
            UiPlace.At(_count.rectTransform, new Rect(
               0f, _size.y - fontSize - _size.y * 0.08f, _size.x, fontSize));
            UiText.Set(_count, text);
            _count.fontSize = fontSize;
        }
    }
}
