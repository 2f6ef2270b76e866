/*
 * Tracks registered panels and menus, records the order they open in, and draws them back to
 * front. Tick must run before DrawAll so newly opened panels join the order and are raised once.
 * DrawAll then draws untracked panels, tracked panels oldest first, and visible menus last. Hit
 * tests map the point back through any touch zoom, and mouse events for a panel under a later,
 * overlapping one are shielded.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melbedor.Client.View.Framework;

public sealed class PanelStack
{
   private readonly List<IPanel> _panels = new();
   private readonly List<IPanel> _menus = new();
   /// <summary>
   /// _order holds open panels and menus by opening time, newest last; _wasOpen remembers
   /// visibility from the previous Tick; _raise holds panels opened since the last draw.
   /// </summary>
   private readonly List<IPanel> _order = new();
   private readonly HashSet<IPanel> _wasOpen = new();
   private readonly List<IPanel> _raise = new();

   private static bool ZoomOf(IPanel panel, out Rect from, out Rect to, out float scale)
   {
      from = to = Rect.zero;
      scale = 1f;
      // Only visible framed panels zoom, and a panel's own anchored zoom takes precedence over
      // UiZoom.Fit.
      if (panel is not IFramedPanel framed || !panel.Visible) return false;
      from = framed.Bounds;
      if (panel is IAnchoredZoom zoomed && zoomed.TryZoom(out to, out scale)) return true;
      return UiZoom.Fit(from, out to, out scale);
   }

   /// <summary>
   /// Inverts the zoom mapping: with from at (100,100), to at (50,40) and scale 1.5, screen point
   /// (200,190) becomes panel point (200,200).
   /// </summary>
   private static Vector2 Local(IPanel panel, Vector2 screen) =>
      ZoomOf(panel, out var from, out var to, out var scale)
         ? from.position + (screen - to.position) / scale : screen;

   private static bool Contains(IPanel panel, Vector2 screen) =>
      panel.ContainsMouse(Local(panel, screen));

   public void Register(IPanel panel)
   {
      if (panel != null) _panels.Add(panel);
   }

   public void RegisterMenu(IPanel menu)
   {
      if (menu != null) _menus.Add(menu);
   }

   public void Tick()
   {
      Track(_panels);
      Track(_menus);
   }

   private void Track(List<IPanel> group)
   {
      for (var i = 0; i < group.Count; i++)
      {
         var panel = group[i];
         var open = panel.Visible;
         // HashSet.Add and Remove return whether membership changed, so each open or close
         // transition is handled once.
         if (open && _wasOpen.Add(panel))
         {
            _order.Add(panel);
            _raise.Add(panel);
         }
         else if (!open && _wasOpen.Remove(panel))
         {
            _order.Remove(panel);
            _raise.Remove(panel);
         }
      }
   }

   public void DrawAll()
   {
      for (var i = 0; i < _raise.Count; i++) _raise[i].BringToFront();
      _raise.Clear();

      for (var i = 0; i < _panels.Count; i++)
         if (!_order.Contains(_panels[i])) Draw(_panels[i], null);

      // Menus are skipped here because the next loop draws them on top.
      for (var i = 0; i < _order.Count; i++)
         if (!_menus.Contains(_order[i])) Draw(_order[i], _order);

      for (var i = 0; i < _menus.Count; i++)
         if (_menus[i].Visible)
         {
            _menus[i].BringToFront();
            _menus[i].Draw();
         }
   }

   private static void Draw(IPanel panel, List<IPanel> above)
   {
      var current = Event.current;
      // Only mouse events are shielded, and only when a panel later in the order covers the
      // pointer, so a click on the upper panel does not also reach the one beneath.
      var shield = above != null && current != null
         && GuiShield.IsMouse(current.type) && CoveredBy(panel, above, current.mousePosition);

      var before = GUI.skin;
      GUI.skin = UiSkin.Paper();
      try
      {
         if (!ZoomOf(panel, out var from, out var to, out var scale))
         {
            GuiShield.Draw(shield, panel.Draw);
            return;
         }
         UiZoom.Begin(from, to, scale);
         try
         {
            GuiShield.Draw(shield, panel.Draw);
         }
         finally
         {
            UiZoom.End();
         }
      }
      finally
      {
         // Restoring the skin in finally keeps an exception during drawing from leaving the paper
         // skin on later GUI code.
         GUI.skin = before;
      }
   }

   public bool Covers(Vector2 point)
   {
      for (var i = 0; i < _panels.Count; i++)
         if (_panels[i].Visible && Contains(_panels[i], point)) return true;
      return false;
   }

   public bool Overlaps(Rect area)
   {
      // Samples a 5×5 grid of points including edges and corners, and returns true at the first
      // covered one.
      const int steps = 4;
      for (var i = 0; i <= steps; i++)
      for (var j = 0; j <= steps; j++)
      {
         var point = new Vector2(
            area.x + area.width * i / steps,
            area.y + area.height * j / steps);
         if (Covers(point)) return true;
      }
      return false;
   }

   private static bool CoveredBy(IPanel panel, List<IPanel> order, Vector2 mouse)
   {
      var index = order.IndexOf(panel);
      if (index < 0) return false;
      for (var i = index + 1; i < order.Count; i++)
         if (order[i].Visible && Contains(order[i], mouse)) return true;
      return false;
   }

   public bool CloseTopmost()
   {
      // Walks from newest to oldest, dropping entries that have already closed, and closes only
      // the first visible one.
      for (var i = _order.Count - 1; i >= 0; i--)
      {
         var panel = _order[i];
         if (!panel.Visible)
         {
            _order.RemoveAt(i);
            _wasOpen.Remove(panel);
            continue;
         }
         panel.Close();
         _order.RemoveAt(i);
         _wasOpen.Remove(panel);
         return true;
      }
      return false;
   }

   public void CloseAll()
   {
      CloseEvery(_panels);
      CloseEvery(_menus);
      _order.Clear();
      _wasOpen.Clear();
   }

   private static void CloseEvery(List<IPanel> group)
   {
      for (var i = 0; i < group.Count; i++)
         if (group[i].Visible) group[i].Close();
   }

   public bool AnyMenuOpen
   {
      get
      {
         for (var i = 0; i < _menus.Count; i++)
            if (_menus[i].Visible) return true;
         return false;
      }
   }

   public bool MenuContainsMouse(Vector2 mouse)
   {
      for (var i = 0; i < _menus.Count; i++)
         if (_menus[i].ContainsMouse(mouse)) return true;
      return false;
   }

   public void CloseMenus()
   {
      for (var i = 0; i < _menus.Count; i++)
         if (_menus[i].Visible) _menus[i].Close();
   }

   public bool ContainsMouse(Vector2 mouse)
   {
      for (var i = 0; i < _panels.Count; i++)
         if (Contains(_panels[i], mouse)) return true;
      for (var i = 0; i < _menus.Count; i++)
         if (_menus[i].ContainsMouse(mouse)) return true;
      return false;
   }

   public bool AnyOpen
   {
      get
      {
         for (var i = 0; i < _panels.Count; i++)
            if (_panels[i].Visible) return true;
         return false;
      }
   }

   /// <summary>
   /// Returns the current UiWindow's pending close request through TakeClose, or false when there
   /// is no current window.
   /// </summary>
   public static bool CloseButton(Rect bounds) =>
      UiWindow.Current != null && UiWindow.Current.TakeClose();
}
