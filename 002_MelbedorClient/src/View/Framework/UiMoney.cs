/*
 * Draws gold or gem amounts as an icon followed by text in IMGUI. Left draws from the row's left
 * edge and returns where the text ends; Right measures the text, places a row of exactly icon plus
 * gap plus text at the right edge, and hands it to Left. Both share one lazily built label style.
 */
using UnityEngine;
using Melbedor.Client.View.World;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.View.Framework
{
    // Gold is a sprite from Ui/Common's atlas; gems use item icon 99.
    public static class UiMoney
    {
        public static readonly Color GoldText = new Color(1f, 0.82f, 0.35f);
        public static readonly Color GemText = new Color(0.55f, 0.85f, 1f);

        static GUIStyle _left;

        public static Sprite GoldIcon()
        {
            return ArtLibrary.Bundled("Ui/Common", "money");
        }

        public static Sprite GemIcon()
        {
            return ArtLibrary.Sprite("Icon/Item", 99);
        }

        // Icon then amount, anchored to the left edge; returns where the amount ends.
        public static float Left(Rect row, bool gold, string amount, float iconSize = 20f)
        {
            GUIStyle style = Style(TextAnchor.MiddleLeft);
            Sprite icon = gold ? GoldIcon() : GemIcon();
            float x = row.x;
            if (icon != null)
            {
                // Icon is centred vertically on the row, with a 6 unit gap before the text.
                ItemView.DrawIcon(new Rect(x, row.center.y - iconSize * 0.5f, iconSize, iconSize), icon, 0f);
                x += iconSize + 6f;
            }
            else
                amount = (gold ? Loc.T("Vàng ") : Loc.T("Ngọc ")) + amount;
            // Text measuring 33.2 gives ceil 34 + 2 = 36; with a 20 unit icon at x 0 the method
            // returns 26 + 36 = 62.
            float width = Mathf.Ceil(style.CalcSize(new GUIContent(amount)).x) + 2f;
            GUI.Label(new Rect(x, row.y, width, row.height), amount, style);
            return x + width;
        }

        // Icon then amount, right-aligned to the row's edge.
        public static void Right(Rect row, bool gold, string amount, float iconSize = 20f)
        {
            GUIStyle style = Style(TextAnchor.MiddleLeft);
            float width = Mathf.Ceil(style.CalcSize(new GUIContent(amount)).x) + 2f;
            // Width assumes the icon is present, e.g. a 20 unit icon and 36 wide text give 62, so
            // the drawing starts 62 units left of xMax.
            float total = iconSize + 6f + width;
            Left(new Rect(row.xMax - total, row.y, total, row.height), gold, amount, iconSize);
        }

        static GUIStyle Style(TextAnchor anchor)
        {
            if (_left == null)
            {
                _left = new GUIStyle(GUI.skin.label)
                {
                    alignment = anchor,
                    wordWrap = false,
                    clipping = TextClipping.Overflow
                };
                _left.padding = new RectOffset(0, 0, 0, 0);
            }
            // Text colour is refreshed from the current skin on each call.
            _left.normal.textColor = GUI.skin.label.normal.textColor;
            return _left;
        }
    }
}
