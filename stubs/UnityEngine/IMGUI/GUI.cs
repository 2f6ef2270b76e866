// Stand-in for the Unity engine: GUI, the immediate-mode controls. They react to the current event as Unity's
// do (buttons on press and release inside, toggles, text fields with keyboard focus, windows, groups and scroll
// views moving and clipping what is inside) and draw nothing: on Repaint, every label, button, toggle, field,
// box and window title is noted with its screen rectangle for the host player's "screen" command.
using System;

namespace UnityEngine
{
    public class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color { get { return GuiState.s_Color; } set { GuiState.s_Color = value; } }
        public static Color backgroundColor { get { return GuiState.s_BackgroundColor; } set { GuiState.s_BackgroundColor = value; } }
        public static Color contentColor { get { return GuiState.s_ContentColor; } set { GuiState.s_ContentColor = value; } }
        public static bool enabled { get { return GuiState.s_Enabled; } set { GuiState.s_Enabled = value; } }
        public static Matrix4x4 matrix { get { return GuiState.s_Matrix; } set { GuiState.s_Matrix = value; } }

        public static GUISkin skin
        {
            get { return GuiState.s_Skin != null ? GuiState.s_Skin : GuiState.DefaultSkin; }
            set { GuiState.s_Skin = value; }
        }

        // ----- text -----

        public static void Label(Rect position, string text) { Label(position, new GUIContent(text), skin.label); }
        public static void Label(Rect position, string text, GUIStyle style) { Label(position, new GUIContent(text), style); }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            GuiState.Record("label", content != null ? content.text : "", position);
        }

        public static void Box(Rect position, GUIContent content) { Box(position, content, skin.box); }
        public static void Box(Rect position, string text) { Box(position, new GUIContent(text), skin.box); }
        public static void Box(Rect position, string text, GUIStyle style) { Box(position, new GUIContent(text), style); }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            GuiState.Record("box", content != null ? content.text : "", position);
        }

        // ----- textures (nothing is drawn) -----

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, Vector4 borderRadiuses) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        // ----- buttons -----

        public static bool Button(Rect position, string text) { return DoButton(position, new GUIContent(text), "button"); }
        public static bool Button(Rect position, GUIContent content) { return DoButton(position, content, "button"); }
        public static bool Button(Rect position, string text, GUIStyle style) { return DoButton(position, new GUIContent(text), "button"); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return DoButton(position, content, "button"); }

        // Pressed inside, then released inside: true on the release.
        static bool DoButton(Rect position, GUIContent content, string kind)
        {
            int id = GuiState.GetControlID(FocusType.Passive);
            Event e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (enabled && position.Contains(e.mousePosition))
                    {
                        GuiState.s_HotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GuiState.s_HotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GuiState.s_HotControl == id)
                    {
                        GuiState.s_HotControl = 0;
                        e.Use();
                        return position.Contains(e.mousePosition);
                    }
                    break;
                case EventType.Repaint:
                    GuiState.Record(kind, content != null ? content.text : "", position);
                    break;
            }
            return false;
        }

        public static bool Toggle(Rect position, bool value, string text) { return Toggle(position, value, new GUIContent(text), skin.toggle); }
        public static bool Toggle(Rect position, bool value, GUIContent content) { return Toggle(position, value, content, skin.toggle); }

        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            return DoButton(position, content, value ? "toggle:on" : "toggle:off") ? !value : value;
        }

        // ----- text fields -----

        public static string TextField(Rect position, string text, GUIStyle style) { return DoTextField(position, text, -1, '\0'); }
        public static string TextField(Rect position, string text, int maxLength) { return DoTextField(position, text, maxLength, '\0'); }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) { return DoTextField(position, text, maxLength, '\0'); }

        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style)
        {
            return DoTextField(position, password, maxLength, maskChar);
        }

        // A click inside takes keyboard focus; while focused, typed characters go in at the caret and
        // Backspace, Delete, the arrows, Home and End edit and move it.
        static string DoTextField(Rect position, string text, int maxLength, char mask)
        {
            text = text ?? "";
            int id = GuiState.GetControlID(FocusType.Keyboard);
            var editor = (TextEditor)GuiState.GetStateObject(typeof(TextEditor), id);
            editor.Sync(text);
            Event e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (enabled && position.Contains(e.mousePosition))
                    {
                        GuiState.s_KeyboardControl = id;
                        GuiState.s_HotControl = id;
                        editor.MoveTextEnd();
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GuiState.s_HotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GuiState.s_HotControl == id)
                    {
                        GuiState.s_HotControl = 0;
                        e.Use();
                    }
                    break;
                case EventType.KeyDown:
                    if (enabled && GuiState.s_KeyboardControl == id && editor.HandleKey(e, maxLength)) e.Use();
                    break;
                case EventType.Repaint:
                    string shown = mask != '\0' ? new string(mask, editor.text.Length) : editor.text;
                    GuiState.Record(mask != '\0' ? "password" : "field", shown, position, GuiState.s_KeyboardControl == id);
                    break;
            }
            return editor.text;
        }

        public static void SetNextControlName(string name) { GuiState.SetNextControlName(name); }
        public static void FocusControl(string name) { GuiState.FocusControl(name); }
        public static string GetNameOfFocusedControl() { return GuiState.NameOfFocusedControl(); }

        // ----- groups and scroll views -----

        public static void BeginGroup(Rect position)
        {
            GuiState.PushClip(position.position, position);
        }

        public static void EndGroup() { GuiState.PopClip(); }

        // The content (viewRect) shows through position, moved by the scroll offset, which is kept in range.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Math.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Math.Max(0f, viewRect.height - position.height));
            GuiState.PushClip(position.position - scrollPosition - viewRect.position, position);
            return scrollPosition;
        }

        public static void EndScrollView() { GuiState.PopClip(); }

        // ----- windows -----

        // The window's function runs after the OnGUI that asks for it (before it, for input events), in the
        // window's own coordinates; windows lie above the rest, the focused one on top.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            return GuiPasses.RegisterWindow(id, clientRect, func, content);
        }

        // Inside a window function: a press in dragArea (window coordinates) and a drag move the window; the
        // next GUI.Window call for it hands back the moved rectangle.
        public static void DragWindow(Rect position) { GuiPasses.DragWindow(position); }

        public static void BringWindowToFront(int windowID) { GuiPasses.BringToFront(windowID); }
        public static void FocusWindow(int windowID) { GuiPasses.Focus(windowID); }
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2
    }
}
