/*
 * Draws scaled single-line text, password and digit fields plus matching labels for IMGUI. On
 * devices where the soft keyboard cannot edit in place, fields go through Touch, which opens a
 * TouchScreenKeyboard on tap and mirrors its text back into the field. Begin sets the scale that
 * drives Height, FontSize and the choice of cached style, and End puts it back to 1, so fields
 * drawn between the two calls share one size. All fields share one keyboard session, tracked by
 * the owning control id, the last text returned and the last frame the owner was drawn.
 */
using System.Text;
using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    public static class UiInput
    {
        public const float PadX = 10f;
        public const float PadY = 7f;

        /// <summary>
        /// Rounded field height in GUI units, e.g. scale 1.5 gives 32 * 1.5 = 48.
        /// </summary>
        public static float Height => Mathf.Round(BaseHeight * _scale);
        const float BaseHeight = 32f;
        const int BaseFont = 14;
        static float _scale = 1f;

        /// <summary>
        /// Fixed hint for GetControlID, so a field gets the same id in every event pass as long as
        /// controls are drawn in the same order.
        /// </summary>
        static readonly int FieldHint = "Melbedor.UiInput".GetHashCode();
        static readonly GUIContent Shown = new GUIContent();
        static TouchScreenKeyboard _keyboard;
        /// <summary>
        /// Id of the field that owns the open keyboard, or 0 when no field does.
        /// </summary>
        static int _activeId;
        static string _activeText = "";
        /// <summary>
        /// Refreshed every frame the owning field is drawn; if it goes more than 2 frames without
        /// being drawn, the next Touch call releases the keyboard.
        /// </summary>
        static int _activeFrame;
        static GUIStyle _style, _label, _bigStyle, _bigLabel;
        /// <summary>
        /// Scale the _bigStyle and _bigLabel pair was built for.
        /// </summary>
        static float _bigScale;

        public static void Begin(float scale)
        {
            // Scales below 0.5 are raised to 0.5, so Begin(0.3) gives a Height of 16.
            _scale = Mathf.Max(0.5f, scale);
        }

        public static void End()
        {
            _scale = 1f;
        }

        public static int FontSize => Mathf.RoundToInt(BaseFont * _scale);

        public static string Text(Rect row, string value)
        {
            if (UsesScreenKeyboard)
                return Touch(Fit(row), value ?? "", -1, false, '*');
            return GUI.TextField(Fit(row), value ?? "", Style());
        }

        public static string Text(Rect row, string value, int maxLength)
        {
            if (UsesScreenKeyboard)
                return Touch(Fit(row), value ?? "", maxLength, false, '*');
            return GUI.TextField(Fit(row), value ?? "", maxLength, Style());
        }

        public static string Password(Rect row, string value, char mask, int maxLength)
        {
            if (UsesScreenKeyboard)
                return Touch(Fit(row), value ?? "", maxLength, true, mask);
            return GUI.PasswordField(Fit(row), value ?? "", mask, maxLength, Style());
        }

        /// <summary>
        /// Non-digits are stripped after editing, so "12a3" comes back as "123"; on touch devices a
        /// number pad is requested.
        /// </summary>
        public static string Digits(Rect row, string value, int maxLength)
        {
            string text = UsesScreenKeyboard
                ? Touch(Fit(row), value ?? "", maxLength, false, '*', true)
                : GUI.TextField(Fit(row), value ?? "", maxLength, Style());
            if (string.IsNullOrEmpty(text))
                return "";
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
                if (text[i] >= '0' && text[i] <= '9')
                    sb.Append(text[i]);
            return sb.ToString();
        }

        /// <summary>
        /// Empty or unparsable text, including numbers too large for int, returns min and leaves
        /// text as it is. Above max, text is rewritten: with min 1 and max 99, "150" becomes "99"
        /// and 99 is returned. Below min, min is returned but text stays, so "0" returns 1.
        /// </summary>
        public static int ClampNumber(ref string text, int min, int max)
        {
            if (string.IsNullOrEmpty(text) || !int.TryParse(text, out var value))
                return min;
            if (value > max)
            {
                value = max;
                text = max.ToString();
            }
            return Mathf.Max(min, value);
        }

        // Built for phones and native mobile, where the soft keyboard needs its own box.
        static bool UsesScreenKeyboard =>
            TouchScreenKeyboard.isSupported && !TouchScreenKeyboard.isInPlaceEditingAllowed;

        static string Touch(Rect rect, string value, int maxLength, bool secret, char mask, bool numeric = false)
        {
            int id = GUIUtility.GetControlID(FieldHint, FocusType.Keyboard, rect);
            Event e = Event.current;
            // Drops a session whose field has stopped being drawn, e.g. after its panel closed.
            if (_activeId != 0 && Time.frameCount - _activeFrame > 2)
                Release();
            if (e.type == EventType.MouseDown && GUI.enabled && rect.Contains(e.mousePosition))
            {
                GUIUtility.keyboardControl = id;
                _activeId = id;
                _activeFrame = Time.frameCount;
                _activeText = value;
                // Autocorrect is on only for plain text, and a maxLength of -1 is passed as 0.
                _keyboard = TouchScreenKeyboard.Open(value, numeric ? TouchScreenKeyboardType.NumberPad : TouchScreenKeyboardType.Default,
                    !secret && !numeric, false, secret, false, "", Mathf.Max(0, maxLength));
                // Consumes the tap so controls drawn later do not react to it.
                e.Use();
            }
            if (_activeId == id && _keyboard != null)
            {
                _activeFrame = Time.frameCount;
                // A value differing from the last one returned means the caller changed it, so it
                // is pushed into the keyboard; otherwise the keyboard's text is taken.
                if (value != _activeText)
                    _keyboard.text = value; // the form changed under the typist; follow it
                else
                    value = _keyboard.text ?? "";
                if (maxLength >= 0 && value.Length > maxLength)
                    value = value.Substring(0, maxLength);
                _activeText = value;
                // Once the keyboard is no longer visible the session ends, but this frame still
                // returns the last text.
                if (_keyboard.status != TouchScreenKeyboard.Status.Visible)
                {
                    _keyboard = null;
                    _activeId = 0;
                }
            }
            if (e.type == EventType.Repaint)
            {
                // Password fields show one mask character per typed character.
                Shown.text = secret ? new string(mask, value.Length) : value;
                Style().Draw(rect, Shown, id);
            }
            return value;
        }

        static void Release()
        {
            if (_keyboard != null)
                _keyboard.active = false;
            _keyboard = null;
            _activeId = 0;
        }

        public static void Label(Rect row, string text)
        {
            GUIStyle style = LabelStyle();
            // Colour is copied from the current skin on every call, since the cached style keeps
            // the colour it had when built.
            style.normal.textColor = GUI.skin.label.normal.textColor;
            GUI.Label(Fit(row), text, style);
        }

        public static Rect Fit(Rect row)
        {
            // Centres a box of Height on the row, e.g. a row at y 100 with height 40 and Height 32
            // gives a box at y 104.
            return new Rect(row.x, row.center.y - Height * 0.5f, row.width, Height);
        }

        static GUIStyle Style()
        {
            // Scale 1 uses its own lazily built pair; every other scale shares one pair that
            // EnsureBig rebuilds when the scale changes.
            if (_scale == 1f)
                return _style ?? (_style = NewStyle(1f, false));
            EnsureBig();
            return _bigStyle;
        }

        static GUIStyle LabelStyle()
        {
            if (_scale == 1f)
                return _label ?? (_label = NewStyle(1f, true));
            EnsureBig();
            return _bigLabel;
        }

        static void EnsureBig()
        {
            if (_bigStyle != null && _bigScale == _scale)
                return;
            _bigScale = _scale;
            _bigStyle = NewStyle(_scale, false);
            _bigLabel = NewStyle(_scale, true);
        }

        /// <summary>
        /// Copies the current GUI.skin when built; text field padding scales, e.g. scale 2 gives 20
        /// by 14, and font size is set only when the scale is not 1.
        /// </summary>
        static GUIStyle NewStyle(float scale, bool label)
        {
            GUIStyle style;
            if (label)
            {
                style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
                style.padding = new RectOffset(0, 0, 0, 0);
            }
            else
            {
                style = new GUIStyle(GUI.skin.textField)
                {
                    alignment = TextAnchor.MiddleLeft,
                    wordWrap = false,
                    clipping = TextClipping.Clip
                };
                style.padding = new RectOffset(Mathf.RoundToInt(PadX * scale), Mathf.RoundToInt(PadX * scale),
                    Mathf.RoundToInt(PadY * scale), Mathf.RoundToInt(PadY * scale));
                style.margin = new RectOffset(0, 0, 0, 0);
            }
            if (scale != 1f)
                style.fontSize = Mathf.RoundToInt(BaseFont * scale);
            return style;
        }
    }
}
