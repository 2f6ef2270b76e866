/*
 * Draws one-unit separator lines and bold table header cells for IMGUI panels. Every line is the
 * white texture tinted through GUI.color, with the previous colour restored afterwards, and
 * UiInk.Active chooses between the dark-panel colours and the brown paper colours. A header is a
 * label 3 units shorter than HeaderHeight, with HeaderLine placing its rule in that gap.
 */
using UnityEngine;
using Melbedor.Client.View.Framework;

namespace Melbedor.Client.View.Framework
{
    // Hand-drawn separator so row and column lines line up at crossings in OnGUI.
    public static class UiRule
    {
        /// <summary>
        /// Header label takes the top 21 units; HeaderLine puts its rule at y + 21.
        /// </summary>
        public const float HeaderHeight = 24f;

        static readonly Color Line = new Color(1f, 1f, 1f, 0.12f);
        static readonly Color HeaderRule = new Color(1f, 1f, 1f, 0.28f);
        static readonly Color HeaderText = new Color(0.72f, 0.74f, 0.78f);
        // The paper panels sit on a warm ground where a faint white rule does not
        // show, so they get brown rules instead.
        static readonly Color PaperLine = new Color(0.35f, 0.2f, 0.05f, 0.22f);
        static readonly Color PaperHeaderRule = new Color(0.35f, 0.2f, 0.05f, 0.45f);

        static GUIStyle _headerStyle;

        public static void Horizontal(float x, float y, float width)
        {
            Draw(new Rect(x, y, width, 1f));
        }

        public static void Vertical(float x, float y, float height)
        {
            Draw(new Rect(x, y, 1f, height));
        }

        public static void BetweenRows(float x, float rowBottom, float width, int index, int count)
        {
            // No rule after the last row: with count 5, rules follow indices 0 to 3, and a count
            // of 0 or 1 draws none.
            if (index >= count - 1)
                return;
            Horizontal(x, rowBottom, width);
        }

        public static void HeaderCell(float x, float y, float width, string label)
        {
            GUI.Label(new Rect(x, y, width, HeaderHeight - 3f), label, HeaderStyle());
        }

        public static void HeaderLine(float x, float y, float width)
        {
            // Sits under the label row, clear of the text.
            Color prev = GUI.color;
            GUI.color = UiInk.Active ? PaperHeaderRule : HeaderRule;
            GUI.DrawTexture(new Rect(x, y + HeaderHeight - 3f, width, 1f), Texture2D.whiteTexture);
            GUI.color = prev;
        }

        static GUIStyle HeaderStyle()
        {
            // Colour is set on every call because UiInk.Active can change between panels.
            if (_headerStyle != null)
            {
                _headerStyle.normal.textColor = UiInk.Active ? UiInk.Dim : HeaderText;
                return _headerStyle;
            }
            _headerStyle = new GUIStyle(GUI.skin.label);
            _headerStyle.fontStyle = FontStyle.Bold;
            _headerStyle.fontSize = 13;
            _headerStyle.wordWrap = false;
            _headerStyle.clipping = TextClipping.Clip;
            _headerStyle.alignment = TextAnchor.MiddleCenter;
            _headerStyle.padding = new RectOffset(0, 0, 0, 0);
            _headerStyle.normal.textColor = UiInk.Active ? UiInk.Dim : HeaderText;
            return _headerStyle;
        }

        static void Draw(Rect rect)
        {
            Color prev = GUI.color;
            // The previous GUI.color is restored after drawing so later controls are not tinted.
            GUI.color = UiInk.Active ? PaperLine : Line;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = prev;
        }
    }
}
