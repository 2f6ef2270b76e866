using System;

using TMPro;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Melbedor.Client.View.Ugui.Framework
{
    /// <summary>
    /// A round disc button that is <i>held</i> while the left pointer is down on it and fires on release only
    /// if the pointer is still on it. It darkens while held.
    /// <para>
    /// <see cref="OnDisable"/> ends the hold too, so a hidden disc doesn't keep <see cref="Held"/> set.
    /// </para>
    /// </summary>
    public sealed class UiDiscButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ICanvasRaycastFilter
    {
        public Action Clicked;

        private RectTransform _rt;
        private Image _shadow;
        private Image _face;
        private Image _art;
        private TextMeshProUGUI _label;
        private Color _fill;
        /// <summary>
        /// This flag tracks whether the pointer is over the disc. Enter and exit set it, and a
        /// press sets it too.
        /// </summary>
        private bool _inside;

        /// <summary>The left pointer is down on the disc and hasn't been released yet.</summary>
        public bool Held { get; private set; }

        /// <summary>The id of the pointer that armed <see cref="Held"/>.</summary>
        public int HeldPointer { get; private set; }

        public static UiDiscButton Create(Transform parent, string name, float fontSize)
        {
            RectTransform rt = UiPlace.Child(parent, name);
            UiPlace.At(rt, Rect.zero);
            Image shadow = rt.gameObject.AddComponent<Image>();
            shadow.sprite = UiRoundButton.DiscSprite;
            shadow.color = new Color(0f, 0f, 0f, 0.65f);

            UiDiscButton button = rt.gameObject.AddComponent<UiDiscButton>();
            button._rt = rt;
            button._shadow = shadow;
            button._face = UiControls.Panel(rt, "Face", UiRoundButton.DiscSprite, Color.white, false);
            // Panel makes any sprite nine-sliced. The disc is switched back to Simple so it is
            // drawn whole.
            button._face.type = Image.Type.Simple;
            button._art = UiControls.Panel(rt, "Art", null, Color.white);
            button._art.type = Image.Type.Simple;
            button._art.preserveAspect = true;
            button._label = UiText.Make(rt, "Label", fontSize, Color.white, TextAlignmentOptions.Center, true);
            return button;
        }

        /// <summary>Position it, and either draw the shadowed disc inset by 2px with the label on it, or — with
        /// art — drop the disc and the label and fit the sprite to the full rect.</summary>
        public void Show(Rect rect, Sprite art, string label, Color fill)
        {
            UiPlace.At(_rt, rect);
            _fill = fill;
            bool artful = art != null;
            _shadow.enabled = !artful;
            _face.enabled = !artful;
            _art.enabled = artful;
            if (artful)
            {
                if (_art.sprite != art)
                {
                    _art.sprite = art;
                }
                UiPlace.At(_art.rectTransform, new Rect(0f, 0f, rect.width, rect.height));
            }
            else
            {
                UiPlace.At(_face.rectTransform, new Rect(2f, 2f, rect.width - 4f, rect.height - 4f));
            }
            // With art the label is blanked, and a null label becomes empty.
            UiText.Set(_label, artful ? "" : label ?? "");
            UiPlace.At(_label.rectTransform, new Rect(0f, 0f, rect.width, rect.height));
            Paint();
        }

        private void Paint()
        {
            float k = Held ? 0.7f : 1f;
            // Only the color channels are darkened, to 70% while held. Alpha keeps the fill's
            // value.
            _face.color = new Color(_fill.r * k, _fill.g * k, _fill.b * k, _fill.a);
            _art.color = new Color(k, k, k, 1f);
        }

        /// <summary>
        /// Repainting every frame lets the held darkening follow press and release without another
        /// Show.
        /// </summary>
        private void LateUpdate() { Paint(); }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            Held = true;
            HeldPointer = eventData.pointerId;
            // The pointer is over the disc when pressed, so it starts out inside.
            _inside = true;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            // A release fires only when held and still inside, so dragging off before release
            // cancels. Held is cleared before Clicked runs.
            bool fire = Held && _inside;
            Held = false;
            if (fire && Clicked != null)
            {
                Clicked();
            }
        }

        public void OnPointerEnter(PointerEventData eventData) { _inside = true; }
        public void OnPointerExit(PointerEventData eventData) { _inside = false; }

        // Only the disc itself takes the pointer, not the transparent corners of its square.
        public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
        {
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rt, screenPoint, eventCamera, out local))
            {
                return false;
            }
            Rect rect = _rt.rect;
            float radius = Mathf.Min(rect.width, rect.height) * 0.5f;
            // The hit circle fits the shorter side. A 60×40 rect gives radius 20, so a point 25
            // from center misses.
            return (local - rect.center).sqrMagnitude <= radius * radius;
        }

        private void OnDisable()
        {
            // Both flags are cleared, so re-enabling starts with no hold and no pointer inside.
            Held = false;
            _inside = false;
        }
    }
}
