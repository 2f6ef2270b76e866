/*
 * Enlarges panels on touch screens. Fit picks a scale and target rect, Begin sets GUI.matrix so
 * drawing at the original bounds lands in the target, End restores it, and ToScreen applies the
 * same mapping while active.
 */
using UnityEngine;

namespace Melbedor.Client.View.Framework;

public static class UiZoom
{
   public const float TouchScale = 1.5f;

   private static bool _active;
   private static Rect _from, _to;
   private static Matrix4x4 _saved;

   public static bool Fit(Rect bounds, out Rect to, out float scale)
   {
      to = bounds;
      scale = 1f;
      if (!TouchInput.Wanted || bounds.width <= 0 || bounds.height <= 0) return false;
      var safe = UiScale.SafeArea;
      safe = new Rect(safe.x + 12f, safe.y + 12f, safe.width - 24f, safe.height - 24f);
      // Fits within the safe area less a 12 px margin, between 1 and 1.5; bounds of 400×300 in an
      // 800×500 area give min(2, 1.67), clamped to 1.5, so the target is 600×450.
      scale = Mathf.Clamp(Mathf.Min(safe.width / bounds.width, safe.height / bounds.height),
         1f, TouchScale);
      // Scales below 1.01 count as no zoom.
      if (scale < 1.01f)
      {
         scale = 1f;
         return false;
      }
      var w = bounds.width * scale;
      var h = bounds.height * scale;
      var x = Mathf.Clamp(bounds.center.x - w * 0.5f, safe.x, Mathf.Max(safe.x, safe.xMax - w));
      var y = Mathf.Clamp(bounds.center.y - h * 0.5f, safe.y, Mathf.Max(safe.y, safe.yMax - h));
      to = new Rect(x, y, w, h);
      return true;
   }

   public static void Begin(Rect from, Rect to, float scale)
   {
      _saved = GUI.matrix;
      _from = from;
      _to = to;
      _scale = scale;
      _active = true;
      // A translation of to − from·scale makes from.position land exactly at to.position.
      var origin = new Vector3(to.x - from.x * scale, to.y - from.y * scale, 0f);
      GUI.matrix = _saved * Matrix4x4.TRS(origin, Quaternion.identity,
         new Vector3(scale, scale, 1f));
   }

   public static void End()
   {
      if (!_active) return;
      GUI.matrix = _saved;
      _active = false;
   }

   public static Vector2 ToScreen(Vector2 point) =>
      _active ? _to.position + (point - _from.position) * _scale : point;

   public static Rect ToScreen(Rect rect)
   {
      if (!_active) return rect;
      var p = ToScreen(rect.position);
      return new Rect(p.x, p.y, rect.width * _scale, rect.height * _scale);
   }

   private static float _scale = 1f;
}
