/*
 * Shows the current duel as a bar at the top of the safe area, with the opponent's name, a
 * countdown and a surrender button. Build must run first because it creates the root, band and
 * button that Tick uses. Each Tick shows or hides the root, redraws the band and places the
 * button. A button click only sets a flag, which TakeSurrender returns once and clears.
 */
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Social;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.Ugui.Hud;
using Melbedor.Client.View.Ugui.World;
using Melbedor.Shared.Localization;
using TMPro;

namespace Melbedor.Client.View.Panels
{
    /// <summary>The duel you are in: who with and how long until the timer settles it, and the surrender button.</summary>
    public sealed class DuelBar
    {
        private const float Width = 300f;
        private const float Height = 34f;
        private const float ButtonWidth = 90f;
        private static readonly Color Tint = new Color(1f, 0.45f, 0.35f);
        private bool _surrender;
        private RectTransform _root;
        private WorldBand _band;
        private UiButtonParts _button;

        public Rect Bounds
        {
            get
            {
                // Centred horizontally in HudLayout.Safe, 6 below its top; with a safe area at x 0
                // and 1000 wide, the bar starts at x 350.
                Rect safe = HudLayout.Safe;
                return new Rect(safe.x + (safe.width - Width) * 0.5f, safe.y + 6f, Width, Height);
            }
        }

        /// <summary>Whether the player chose to surrender (consumed once read).</summary>
        public bool TakeSurrender()
        {
            bool value = _surrender;
            _surrender = false;
            return value;
        }

        public void Build(Transform parent)
        {
            _root = UiPlace.Child(parent, "DuelBar");
            _band = new WorldBand(UiPlace.Child(_root, "Band"));
            _button = UiControls.Button(_root, "Surrender", Loc.T("Đầu hàng"), 14f, () => _surrender = true);
        }

        public void Tick(bool visible, string opponent, double secondsLeft)
        {
            // The active state is changed only when it differs from the wanted one.
            if (_root.gameObject.activeSelf != visible)
            {
                _root.gameObject.SetActive(visible);
            }
            if (!visible)
            {
                return;
            }
            Rect panel = Bounds;
            _band.Begin();
            _band.Sliced(panel, UiSprites.Box, Color.white);
            // The text width leaves room for the button: 300 - 90 - 20 = 190.
            _band.Text(new Rect(panel.x + 10f, panel.y + 7f, panel.width - ButtonWidth - 20f, 20f),
                "⚔ " + opponent + "  ·  " + DuelText.Clock(secondsLeft), 14f, HudPaint.SkinText * Tint,
                TextAlignmentOptions.TopLeft);
            _band.End();
            // The button sits at the bar's right, 6 in from its edge and 5 down from its top.
            UiPlace.At(_button.Root, new Rect(panel.xMax - ButtonWidth - 6f, panel.y + 5f, ButtonWidth, 24f));
        }
    }
}
