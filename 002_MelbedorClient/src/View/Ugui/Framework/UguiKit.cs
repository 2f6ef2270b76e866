/*
 * Bundles a button's root transform, image, Button and TextMeshPro label, and declares UI layers
 * ordered WorldText, Hud, Panels, Menus, Overlay.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Melbedor.Client.View.Social;
using Melbedor.Shared.Social;

namespace Melbedor.Client.View.Ugui.Framework
{
    public struct UiButtonParts
    {
        public RectTransform Root;
        public Image Image;
        public Button Button;
        public TextMeshProUGUI Label;
    }

    public enum UiLayer
    {
        WorldText,
        Hud,
        Panels,
        Menus,
        Overlay
    }
}
