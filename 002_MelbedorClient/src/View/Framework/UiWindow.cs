using System.Collections.Generic;
using UnityEngine;

namespace Melbedor.Client.View.Framework;

/// <summary>
/// The frame of a movable IMGUI panel: one GUI.Window with a parchment body, a dark title bar the
/// body makes draggable with <see cref="DragBar"/>, and a close box. The window keeps where the
/// player dragged it between opens, is kept on screen, and on touch screens grows up to
/// <see cref="UiZoom.TouchScale"/> to fill the safe area.
///
/// Width and Height are the body's own size, the coordinates the body draws in. Rect is where
/// the window sits on screen, scaled.
/// </summary>
public sealed class UiWindow
{
   /// <summary>Height of the title bar; bodies start their content below it.</summary>
   private const float Bar = 24f;
   private const float CloseSize = 20f;

   private static readonly Color BarFill = new(0.125f, 0.08f, 0.045f, 0.97f);
   private static readonly Color Edge = new Color32(102, 34, 21, 255);
   private static readonly Color TitleColor = new(1f, 0.9f, 0.68f, 1f);

   /// <summary>
   /// Every window drawn so far, back to front. Only the order of visible ones matters, for
   /// <see cref="MouseCoveredHere"/>.
   /// </summary>
   private static readonly List<UiWindow> Order = new();

   private static GUIStyle _title;

   private readonly int _id;
   private readonly GUI.WindowFunction _frame;
   private float _width, _height;
   private Vector2 _position;
   private float _scale = 1f;
   private bool _placed;
   private bool _visible;
   private bool _closePressed;
   private string _titleText = "";
   private GUI.WindowFunction _body;

   public UiWindow(int id, float width, float height)
   {
      _id = id;
      _width = width;
      _height = height;
      // One delegate for the window's whole life, so GUI.Window is not handed a new one each
      // frame.
      _frame = DrawFrame;
   }

   /// <summary>The window whose body is being drawn right now; null outside any.</summary>
   public static UiWindow Current { get; private set; }

   /// <summary>The zoom of the window being drawn, 1 outside any.</summary>
   public static float ScaleHere { get; private set; } = 1f;

   /// <summary>
   /// Inside a window's body: whether the pointer is over another window in front of it, so a
   /// hover there belongs to that window and not to this one.
   /// </summary>
   public static bool MouseCoveredHere
   {
      get
      {
         var window = Current;
         if (window == null || Event.current == null) return false;
         // The body's pointer is in its own coordinates; this puts it back on the screen.
         var mouse = window._position + Event.current.mousePosition * window._scale;
         for (var i = Order.IndexOf(window) + 1; i < Order.Count; i++)
            if (Order[i]._visible && Order[i].Rect.Contains(mouse)) return true;
         return false;
      }
   }

   public bool Visible
   {
      get => _visible;
      set
      {
         // A close box pressed while the window was open is not carried into the next opening.
         if (value != _visible) _closePressed = false;
         _visible = value;
      }
   }

   public float Width => _width;
   public float Height => _height;
   public float Scale => _scale;

   /// <summary>Where the window sits on screen, in GUI units, at its zoom.</summary>
   public Rect Rect => new(_position.x, _position.y, _width * _scale, _height * _scale);

   /// <summary>The screen point the body's (0, 0) is drawn at.</summary>
   public Vector2 Origin => _position;

   /// <summary>
   /// Room, in body units, that a neighbour docked on the right needs. The touch zoom and the
   /// screen clamp leave it free beside the window.
   /// </summary>
   public float CompanionWidth { get; set; }

   public void Resize(float width, float height)
   {
      _width = width;
      _height = height;
   }

   /// <summary>
   /// Centres the window in the safe area the first time only; after that it stays where it was
   /// dragged. A height above zero centres for that height instead of the current one, for a
   /// window about to grow.
   /// </summary>
   public void PlaceCentredOnce(float height = 0)
   {
      if (_placed) return;
      _placed = true;
      SettleTouch();
      var safe = UiScale.SafeArea;
      var h = (height > 0f ? height : _height) * _scale;
      _position = new Vector2(
         safe.x + (safe.width - _width * _scale) * 0.5f,
         safe.y + Mathf.Max(0f, (safe.height - h) * 0.5f));
   }

   public void PlaceAt(float x, float y)
   {
      _placed = true;
      _position = new Vector2(x, y);
   }

   /// <summary>
   /// Pulls the window back inside the safe area, with room for a docked neighbour. A window
   /// larger than the area keeps its left and top edges on screen.
   /// </summary>
   public void ClampToScreen()
   {
      SettleTouch();
      var safe = UiScale.SafeArea;
      var w = (_width + CompanionWidth) * _scale;
      var h = _height * _scale;
      _position = new Vector2(
         Mathf.Clamp(_position.x, safe.x, Mathf.Max(safe.x, safe.xMax - w)),
         Mathf.Clamp(_position.y, safe.y, Mathf.Max(safe.y, safe.yMax - h)));
   }

   /// <summary>
   /// Works out the touch zoom for the current size and neighbour now, rather than at the next
   /// Draw, so Rect and Scale can be read in step with it. Off touch screens the zoom is 1.
   /// </summary>
   public void SettleTouch()
   {
      _scale = 1f;
      if (!TouchInput.Wanted || _width <= 0f || _height <= 0f) return;
      // Same fit as UiZoom.Fit: the safe area less a 12-unit margin, at most TouchScale, and
      // gains under 1% count as none.
      var safe = UiScale.SafeArea;
      var scale = Mathf.Clamp(
         Mathf.Min((safe.width - 24f) / (_width + CompanionWidth), (safe.height - 24f) / _height),
         1f, UiZoom.TouchScale);
      if (scale >= 1.01f) _scale = scale;
   }

   public bool ContainsMouse(Vector2 mouse) => _visible && Rect.Contains(mouse);

   public void BringToFront()
   {
      Raise();
      // IMGUI's own window order can only be changed during OnGUI.
      if (Event.current != null) GUI.BringWindowToFront(_id);
   }

   /// <summary>
   /// One shot: true once after the close box was pressed. Bodies call it at their end and close
   /// their panel.
   /// </summary>
   public bool TakeClose()
   {
      var pressed = _closePressed;
      _closePressed = false;
      return pressed;
   }

   /// <summary>
   /// Called at the end of a body: the title bar drags the window. Drawn last, so the controls in
   /// the bar and the close box take their clicks first.
   /// </summary>
   public static void DragBar()
   {
      if (Current == null) return;
      GUI.DragWindow(new Rect(0f, 0f, Current._width, Bar));
   }

   public void Draw(string title, GUI.WindowFunction body)
   {
      if (!_visible) return;
      SettleTouch();
      // A window nobody placed opens centred rather than in the corner.
      if (!_placed) PlaceCentredOnce();
      if (!Order.Contains(this)) Order.Add(this);
      _titleText = title ?? "";
      _body = body;

      // The zoom scales about the screen origin, so the window is placed at its position divided
      // by the zoom: (0, 0) of the body then lands on _position.
      var saved = GUI.matrix;
      if (_scale != 1f) GUI.matrix = saved * Matrix4x4.Scale(new Vector3(_scale, _scale, 1f));
      try
      {
         var at = new Rect(_position.x / _scale, _position.y / _scale, _width, _height);
         var moved = GUI.Window(_id, at, _frame, GUIContent.none, GUIStyle.none);
         // DragWindow moves the rect GUI.Window hands back; that is the new position.
         _position = moved.position * _scale;
      }
      finally
      {
         GUI.matrix = saved;
      }
   }

   private void DrawFrame(int id)
   {
      var outer = Current;
      var outerScale = ScaleHere;
      Current = this;
      ScaleHere = _scale;
      try
      {
         // IMGUI raises a window on a press inside it; the order here follows.
         if (Event.current.type == EventType.MouseDown) Raise();

         var box = new Rect(0f, 0f, _width, _height);
         UiShape.Rounded(box, Edge, new Vector4(6f, 6f, 6f, 6f));
         UiShape.Rounded(new Rect(1f, 1f, _width - 2f, _height - 2f), UiFrame.PaperFill, new Vector4(5f, 5f, 5f, 5f));
         UiShape.Rounded(new Rect(1f, 1f, _width - 2f, Bar - 1f), BarFill, new Vector4(5f, 5f, 0f, 0f));
         if (_titleText.Length > 0)
         {
            var prev = GUI.color;
            // The caller's alpha is kept, so a fading window fades its title too.
            GUI.color = new Color(TitleColor.r, TitleColor.g, TitleColor.b, TitleColor.a * prev.a);
            var inset = CloseSize + 8f;
            GUI.Label(new Rect(inset, 0f, _width - inset * 2f, Bar), _titleText, TitleStyle());
            GUI.color = prev;
         }
         // The close box comes before the body, so nothing the body draws under it takes the
         // click. The press is only recorded; the body collects it with TakeClose.
         if (UiButton.Danger(new Rect(_width - CloseSize - 2f, 2f, CloseSize, CloseSize), "×"))
            _closePressed = true;

         _body?.Invoke(id);
      }
      finally
      {
         Current = outer;
         ScaleHere = outerScale;
      }
   }

   private void Raise()
   {
      Order.Remove(this);
      Order.Add(this);
   }

   private static GUIStyle TitleStyle()
   {
      if (_title != null) return _title;
      // GUI.skin is only readable inside OnGUI, so the style is built on first draw.
      _title = new GUIStyle(GUI.skin.label)
      {
         alignment = TextAnchor.MiddleCenter, fontSize = 14,
         fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip,
      };
      _title.padding = new RectOffset(0, 0, 0, 0);
      _title.normal.textColor = Color.white;
      return _title;
   }
}
