/*
 * Draws keyboard-shortcut plates on buttons, but only when the touch menu is off and a key is
 * given. Draw puts the plate in the top-left corner, and DrawBottom centres it across the bottom
 * edge.
 */
using UnityEngine;

namespace Melbedor.Client.View.Framework;

public static class KeyHint
{
   private const float Height = 18f;
   private static GUIStyle _style;

   public static void Draw(Rect button, string key)
   {
      if (TouchMenu.Wanted || string.IsNullOrEmpty(key)) return;
      var style = Style();
      var width = Mathf.Max(Height, style.CalcSize(new GUIContent(key)).x + HudLayout.Gutter * 2f);
      var plate = new Rect(button.x + HudLayout.Gutter, button.y + HudLayout.Gutter, width, Height);

      var previous = GUI.color;
      // The tint alpha is scaled by the incoming GUI.color alpha so the plate fades with its
      // button, and the caller's colour is restored afterwards.
      GUI.color = new Color(0f, 0f, 0f, 0.6f * previous.a);
      GUI.DrawTexture(plate, Texture2D.whiteTexture);
      GUI.color = new Color(1f, 0.9f, 0.55f, previous.a);
      GUI.Label(plate, key, style);
      GUI.color = previous;
   }

   public static void DrawBottom(Rect button, string key)
   {
      if (TouchMenu.Wanted || string.IsNullOrEmpty(key)) return;
      var style = Style();
      var width = Mathf.Max(Height + HudLayout.Gutter, style.CalcSize(new GUIContent(key)).x + 6f);
      // The 18 px plate starts 9 px above the button's bottom edge, so half of it hangs below.
      var plate = new Rect(button.center.x - width * 0.5f, button.yMax - 9f,
         width, Height);

      var previous = GUI.color;
      GUI.color = new Color(0f, 0f, 0f, 0.8f * previous.a);
      GUI.DrawTexture(plate, Texture2D.whiteTexture);
      GUI.color = new Color(1f, 0.9f, 0.55f, previous.a);
      GUI.Label(plate, key, style);
      GUI.color = previous;
   }

   /// <summary>
   /// Built once from the label style of whichever GUI.skin is current at the first call, so that
   /// call must happen during GUI drawing.
   /// </summary>
   private static GUIStyle Style()
   {
      if (_style != null) return _style;
      _style = new GUIStyle(GUI.skin.label)
      {
         fontSize = 15,
         fontStyle = FontStyle.Bold,
         alignment = TextAnchor.MiddleCenter,
         padding = new RectOffset(0, 0, 0, 0),
         margin = new RectOffset(0, 0, 0, 0)
      };
      _style.normal.textColor = Color.white;
      return _style;
   }
}
