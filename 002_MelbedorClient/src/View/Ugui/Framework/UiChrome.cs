using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

using TMPro;

namespace Melbedor.Client.View.Ugui.Framework
{
    /// <summary>
    /// A GraphicRaycaster that finds nothing where IMGUI claims the pointer this frame.
    /// </summary>
    public sealed class ImguiAwareRaycaster : GraphicRaycaster
    {
        /// <summary>Whether IMGUI drew something at this GUI-space point this frame; null skips the check.</summary>
        public static Func<Vector2, bool> ImguiOwns;

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            if (ImguiOwns != null)
            {
                // Pointer positions have their origin at the bottom left, and GUI space has it at
                // the top left. So y is flipped first: on a 1080px screen, y 100 becomes 980.
                Vector2 mouse = Melbedor.Client.View.Framework.UiScale.ToGui(new Vector2(eventData.position.x, Screen.height - eventData.position.y));
                if (ImguiOwns(mouse))
                {
                    // Returning without the base call adds no results, so no UGUI element under
                    // the IMGUI area receives this pointer event.
                    return;
                }
            }
            base.Raycast(eventData, resultAppendList);
        }
    }

    /// <summary>
    /// The shared pointer test for the UGUI screens.
    /// </summary>
    public static class UguiPointer
    {
        /// <summary>Is the pointer (mouse or any touch) over an EventSystem raycast target? False when there is
        /// no EventSystem.</summary>
        public static bool OverUi
        {
            get
            {
                EventSystem current = EventSystem.current;
                if (current == null)
                {
                    return false;
                }
                // Touches are tested by finger id. The call after the loop covers the mouse
                // pointer.
                for (int i = 0; i < Input.touchCount; i++)
                {
                    if (current.IsPointerOverGameObject(Input.GetTouch(i).fingerId))
                    {
                        return true;
                    }
                }
                return current.IsPointerOverGameObject();
            }
        }
    }

    /// <summary>
    /// A single click target: a left click fires its callback with the bound index.
    /// </summary>
    public sealed class UiClick : MonoBehaviour, IPointerClickHandler
    {
        public int Index;
        public Action<int> Clicked;

        public void OnPointerClick(PointerEventData eventData)
        {
            // Right and middle clicks are ignored.
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            if (Clicked != null)
            {
                Clicked(Index);
            }
        }
    }

    /// <summary>
    /// The small widget factory the UGUI screens share: paint-only panels, buttons, hit areas and one-line
    /// fields.
    /// </summary>
    public static class UiControls
    {
        /// <summary>A paint-only panel; sliced null = a flat tint fill. <paramref name="blocksClicks"/> off = it
        /// takes no raycasts.</summary>
        public static Image Panel(Transform parent, string name, Sprite sliced, Color color, bool blocksClicks = true)
        {
            Image image = UiPlace.Child(parent, name).gameObject.AddComponent<Image>();
            image.sprite = sliced;
            // A sprite is drawn nine-sliced. With no sprite, Simple draws a flat fill of the
            // color.
            image.type = sliced != null ? Image.Type.Sliced : Image.Type.Simple;
            image.color = color;
            // With raycastTarget off, clicks pass through the panel to whatever lies beneath.
            image.raycastTarget = blocksClicks;
            return image;
        }

        /// <summary>A full EventSystem button with a sprite swap to the pressed plate and no navigation; its
        /// label is centered cream text.</summary>
        public static UiButtonParts Button(Transform parent, string name, string label, float fontSize, Action onClick)
        {
            Image image = Panel(parent, name, UiSprites.Button, Color.white);
            Button button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.SpriteSwap;
            // No selected sprite, so the button does not keep a different look after being
            // clicked. With navigation off, keyboard and gamepad focus never moves onto it.
            button.spriteState = new SpriteState { pressedSprite = UiSprites.ButtonPressed, selectedSprite = null };
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            if (onClick != null)
            {
                // onClick is a UnityEvent, so the plain Action is wrapped in a delegate it
                // accepts.
                button.onClick.AddListener(delegate { onClick(); });
            }
            TextMeshProUGUI text = UiText.Make(image.transform, "Label", fontSize, Melbedor.Client.View.Framework.UiSkin.CreamText,
               TextAlignmentOptions.Center, true);
            text.text = label ?? "";
            return new UiButtonParts { Root = image.rectTransform, Image = image, Button = button, Label = text };
        }

        /// <summary>An invisible full-rect hit area: a clear, raycastable panel with a button that has no
        /// transition and no navigation.</summary>
        public static Button HitArea(Transform parent, string name, Action onClick)
        {
            // Color.clear draws nothing, but raycastTarget stays on, so the area still catches
            // clicks.
            Image image = Panel(parent, name, null, Color.clear, true);
            Button button = image.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            if (onClick != null)
            {
                button.onClick.AddListener(delegate { onClick(); });
            }
            return button;
        }

        /// <summary>
        /// A one-line TMP input on the field art, with a faded placeholder and a masked text area padded by
        /// <paramref name="padX"/>. It is built inactive so the input field wakes only once its parts are in
        /// place.
        /// </summary>
        public static TMP_InputField Input(Transform parent, string name, float fontSize, int maxLength, float padX)
        {
            GameObject root = Panel(parent, name, UiSprites.Field, Color.white, true).gameObject;
            root.SetActive(false);
            RectTransform area = UiPlace.Child(root.transform, "Text Area");
            // The text area is pulled in by padX on the left and right and by 1px on the top and
            // bottom, relative to its anchors.
            area.offsetMin = new Vector2(padX, 1f);
            area.offsetMax = new Vector2(-padX, -1f);
            // Text that scrolls past the area is clipped to it.
            area.gameObject.AddComponent<RectMask2D>();
            TextMeshProUGUI placeholder = UiText.Make(area, "Placeholder", fontSize, new Color(1f, 1f, 1f, 0.35f),
               TextAlignmentOptions.MidlineLeft, false);
            TextMeshProUGUI text = UiText.Make(area, "Text", fontSize, Melbedor.Client.View.Framework.UiSkin.CreamText,
               TextAlignmentOptions.MidlineLeft, false);
            // Rich text is off here and on the field, so typed tags stay literal characters.
            text.richText = false;

            TMP_InputField field = root.AddComponent<TMP_InputField>();
            field.textViewport = area;
            field.textComponent = text;
            field.placeholder = placeholder;
            field.fontAsset = UiText.Regular;
            field.pointSize = fontSize;
            field.characterLimit = maxLength;
            field.lineType = TMP_InputField.LineType.SingleLine;
            field.richText = false;
            field.customCaretColor = true;
            field.caretColor = Color.white;
            field.selectionColor = new Color(0.93f, 0.66f, 0.24f, 0.45f);
            field.navigation = new Navigation { mode = Navigation.Mode.None };
            // Escape leaves the typed text in place.
            field.restoreOriginalTextOnEscape = false;
            // Activating only now means the field wakes with its viewport, text and placeholder
            // already assigned.
            root.SetActive(true);
            return field;
        }

        /// <summary>Is a TMP input field selected and focused?</summary>
        public static bool AnyInputFocused
        {
            get
            {
                EventSystem current = EventSystem.current;
                // With no EventSystem or nothing selected, the result is false. A selected object
                // without an input field is also false.
                GameObject selected = current != null ? current.currentSelectedGameObject : null;
                if (selected == null)
                {
                    return false;
                }
                TMP_InputField field = selected.GetComponent<TMP_InputField>();
                return field != null && field.isFocused;
            }
        }
    }
}
