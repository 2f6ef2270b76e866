// Stand-in for the Unity engine (TextMeshPro): TMP_InputField, a one-line uGUI text field. Selecting it (a click,
// or ActivateInputField) focuses it; while focused it takes the frame's typed characters (through
// onValidateInput and the character limit), Backspace/Delete/arrows/Home/End, submits on Enter (onSubmit, then
// it lets go of focus) and lets go on Escape. Its text is shown through textComponent, the placeholder while
// it is empty.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Holds the text, caret and focus itself. Every text change goes through SetText: it trims to
    /// characterLimit, ignores unchanged text, pushes the text and placeholder visibility to the
    /// display, and raises onValueChanged unless told not to. ProcessKeys passes one frame's
    /// key-downs to Key only until focus is lost. So keys after Enter or Escape in the same frame
    /// are dropped.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        string m_Text = "";
        string m_TextOnFocus = "";
        int m_Caret;
        /// <summary>
        /// The only selection kept here is the whole text, unlike TextMeshPro, which keeps a
        /// selection range inside the text.
        /// </summary>
        bool m_AllSelected;
        bool m_Focused;
        TMP_Text m_TextComponent;
        Graphic m_Placeholder;

        public RectTransform textViewport { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; } = 14f;
        public int characterLimit { get; set; }
        public LineType lineType { get; set; } = LineType.SingleLine;
        public bool richText { get; set; } = true;
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(0.19607843f, 0.19607843f, 0.19607843f, 1f);
        public Color selectionColor { get; set; } = new Color(0.65882355f, 0.80784315f, 1f, 0.7529412f);
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool onFocusSelectAll { get; set; } = true;
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public OnValidateInput onValidateInput { get; set; }

        public TMP_Text textComponent
        {
            get { return m_TextComponent; }
            set
            {
                m_TextComponent = value;
                if (value != null) value.m_Field = this;
                Show();
            }
        }

        public Graphic placeholder
        {
            get { return m_Placeholder; }
            set
            {
                m_Placeholder = value;
                if (value is TMP_Text hint)
                {
                    hint.m_Field = this;
                    hint.m_IsPlaceholder = true;
                }
                Show();
            }
        }

        public bool isFocused { get { return m_Focused && isActiveAndEnabled; } }

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input) { SetText(input, false); }

        void SetText(string value, bool notify)
        {
            value = value ?? "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            if (m_Caret > m_Text.Length) m_Caret = m_Text.Length;
            Show();
            if (notify) onValueChanged.Invoke(m_Text);
        }

        void Show()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }

        public void ActivateInputField()
        {
            EventSystem system = EventSystem.current;
            if (system != null) system.SetSelected(gameObject);
            Focus();
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            m_Focused = false;
            m_AllSelected = false;
        }

        /// <summary>
        /// shift is ignored here: the caret moves to the end and any selection is dropped. In
        /// TextMeshPro, true extends the selection to the end instead.
        /// </summary>
        public void MoveTextEnd(bool shift)
        {
            m_Caret = m_Text.Length;
            m_AllSelected = false;
        }

        internal void Focus()
        {
            if (m_Focused) return;
            m_Focused = true;
            m_TextOnFocus = m_Text;
            m_Caret = m_Text.Length;
            m_AllSelected = onFocusSelectAll && m_Text.Length > 0;
        }

        internal void ProcessKeys(List<HostEvent> events)
        {
            foreach (HostEvent e in events)
            {
                if (!isFocused) return;
                if (e.type == EventType.KeyDown) Key(e);
            }
        }

        void Key(HostEvent e)
        {
            switch (e.keyCode)
            {
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    onSubmit.Invoke(m_Text);
                    DeactivateInputField();
                    return;
                case KeyCode.Escape:
                    if (restoreOriginalTextOnEscape) SetText(m_TextOnFocus, true);
                    DeactivateInputField();
                    return;
                case KeyCode.Backspace:
                    if (m_AllSelected) { ReplaceAll(""); return; }
                    if (m_Caret > 0)
                    {
                        m_Caret--;
                        SetText(m_Text.Remove(m_Caret, 1), true);
                    }
                    return;
                case KeyCode.Delete:
                    if (m_AllSelected) { ReplaceAll(""); return; }
                    if (m_Caret < m_Text.Length) SetText(m_Text.Remove(m_Caret, 1), true);
                    return;
                case KeyCode.LeftArrow:
                    m_AllSelected = false;
                    if (m_Caret > 0) m_Caret--;
                    return;
                case KeyCode.RightArrow:
                    m_AllSelected = false;
                    if (m_Caret < m_Text.Length) m_Caret++;
                    return;
                case KeyCode.Home:
                    m_AllSelected = false;
                    m_Caret = 0;
                    return;
                case KeyCode.End:
                    m_AllSelected = false;
                    m_Caret = m_Text.Length;
                    return;
            }
            char c = e.character;
            if (c == '\0' || char.IsControl(c)) return;
            if (m_AllSelected) ReplaceAll("");
            if (onValidateInput != null) c = onValidateInput(m_Text, m_Caret, c);
            if (c == '\0') return;
            if (characterLimit > 0 && m_Text.Length >= characterLimit) return;
            string value = m_Text.Insert(m_Caret, c.ToString());
            m_Caret++;
            SetText(value, true);
        }

        void ReplaceAll(string value)
        {
            m_AllSelected = false;
            m_Caret = 0;
            SetText(value, true);
        }

        public enum LineType
        {
            SingleLine = 0
        }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        public class SubmitEvent : UnityEvent<string>
        {
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }
    }
}
