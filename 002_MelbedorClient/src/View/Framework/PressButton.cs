/*
 * Draws an IMGUI button that shrinks to 94% around its centre while a press that started on it is
 * held over it.
 */
using UnityEngine;

namespace Melbedor.Client.View.Framework;

public static class PressButton
{
   private const float PressedScale = 0.94f;

   private static bool _held;
   private static Rect _heldRect;

   public static bool Draw(Rect rect, string text) =>
      Draw(rect, new GUIContent(text), GUI.skin.button);

   public static bool Draw(Rect rect, GUIContent content, GUIStyle style)
   {
      var e = Event.current;
      if (e.type == EventType.MouseDown && GUI.enabled && rect.Contains(e.mousePosition))
      {
         _held = true;
         _heldRect = rect;
      }
      // Hold state is matched by rect equality, and the shrink applies only on Repaint.
      var pressed = _held && _heldRect == rect
         && GUI.enabled && rect.Contains(e.mousePosition);

      var before = GUI.matrix;
      if (pressed && e.type == EventType.Repaint)
         GUIUtility.ScaleAroundPivot(new Vector2(PressedScale, PressedScale), rect.center);

      var fired = GUI.Button(rect, content, style);
      GUI.matrix = before;
      // rawType still reports MouseUp after another control has used the event, so the hold always
      // ends.
      if (e.rawType == EventType.MouseUp) _held = false;
      return fired;
   }
}
