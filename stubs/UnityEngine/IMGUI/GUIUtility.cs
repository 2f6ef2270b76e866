// Stand-in for the Unity engine: GUIUtility, control ids, the hot (mouse-holding) and keyboard controls, state
// kept per control, the copy buffer, and turning/scaling GUI.matrix about a point.
using System;

namespace UnityEngine
{
    public class GUIUtility
    {
        public static int hotControl { get { return GuiState.s_HotControl; } set { GuiState.s_HotControl = value; } }
        public static int keyboardControl { get { return GuiState.s_KeyboardControl; } set { GuiState.s_KeyboardControl = value; } }

        public static string systemCopyBuffer { get; set; } = "";

        // Ids count up in call order within a pass, so a control gets the same id on every pass of a frame.
        public static int GetControlID(FocusType focus) { return GuiState.GetControlID(focus); }
        public static int GetControlID(int hint, FocusType focusType, Rect rect) { return GuiState.GetControlID(focusType); }

        public static object GetStateObject(Type t, int controlID) { return GuiState.GetStateObject(t, controlID); }

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 pivot = GuiState.ToScreen(pivotPoint);
            Vector3 p = new Vector3(pivot.x, pivot.y, 0f);
            GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle)) * Matrix4x4.Translate(-p) * GUI.matrix;
        }

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            Vector2 pivot = GuiState.ToScreen(pivotPoint);
            Vector3 p = new Vector3(pivot.x, pivot.y, 0f);
            GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.Scale(new Vector3(scale.x, scale.y, 1f)) * Matrix4x4.Translate(-p) * GUI.matrix;
        }
    }
}
