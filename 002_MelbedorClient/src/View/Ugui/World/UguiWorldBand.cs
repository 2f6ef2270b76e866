/*
 * Draws world-anchored text, images and raw textures in an immediate style on top of pooled uGUI
 * graphics. Each frame the caller runs Begin, then any number of draw calls, then End. Begin
 * rewinds the three pools, and each draw call takes the next pooled graphic, creating one when the
 * pool runs out. End disables whatever was not used that frame. WorldTextLayer holds two such
 * bands, Base and Top, and drives them together.
 */
using UnityEngine; using UnityEngine.UI; using TMPro;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Ugui.Framework;
namespace Melbedor.Client.View.Ugui.World {
  public sealed class WorldBand {
    readonly Slots<RawImage> _raws; readonly Slots<Image> _images; readonly Slots<TextMeshProUGUI> _texts; readonly TextMeshProUGUI _measure;
    /// <summary>
    /// The measuring text uses a clear colour and empty text, so it serves only Width and Height
    /// and never shows.
    /// </summary>
    public WorldBand(Transform parent) { _raws = new Slots<RawImage>(UiPlace.Child(parent, "Raws"), MakeRaw); _images = new Slots<Image>(UiPlace.Child(parent, "Images"), MakeImage); _texts = new Slots<TextMeshProUGUI>(UiPlace.Child(parent, "Texts"), MakeText); _measure = UiText.Make(UiPlace.Child(parent, "Measure"), "Measure", 14, Color.clear, TextAlignmentOptions.Center); _measure.text = ""; }
    public void Begin() { _raws.Begin(); _images.Begin(); _texts.Begin(); }
    public void End() { _raws.End(); _images.End(); _texts.End(); }
    public void Text(Rect rect, string text, float size, Color color, TextAlignmentOptions align = TextAlignmentOptions.Center, Material outline = null, bool wrap = false) {
      // Each setter below runs only when the value differs, so graphics reused with the same
      // content are not reassigned.
      var t = _texts.Next(); var mode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; if (t.textWrappingMode != mode) t.textWrappingMode = mode;
      Place(t.rectTransform, rect);
      UiText.Set(t, text);
      if (t.fontSize != size) t.fontSize = size;
      if (t.color != color) t.color = color;
      if (t.alignment != align) t.alignment = align;
      // With no outline material, text falls back to the bold font's material.
      var material = outline != null ? outline : UiText.Bold.material;
      if (t.fontSharedMaterial != material) t.fontSharedMaterial = material;
    }
    public void Image(Rect rect, Sprite sprite, Color color) { var i = _images.Next(); if (i.type != UnityEngine.UI.Image.Type.Simple) i.type = UnityEngine.UI.Image.Type.Simple; Place(i.rectTransform, rect); if (i.sprite != sprite) i.sprite = sprite; if (i.color != color) i.color = color; }
    public void Sliced(Rect rect, Sprite sprite, Color color) { var i = _images.Next(); if (i.type != UnityEngine.UI.Image.Type.Sliced) i.type = UnityEngine.UI.Image.Type.Sliced; Place(i.rectTransform, rect); if (i.sprite != sprite) i.sprite = sprite; if (i.color != color) i.color = color; }
    public void Raw(Rect rect, Texture texture, Rect uv, Color color) { var r = _raws.Next(); Place(r.rectTransform, rect); if (r.texture != texture) r.texture = texture; if (r.uvRect != uv) r.uvRect = uv; if (r.color != color) r.color = color; }
    /// <summary>
    /// Solid fills reuse the built-in white texture, tinted by color.
    /// </summary>
    public void Fill(Rect rect, Color color) => Raw(rect, Texture2D.whiteTexture, new Rect(0, 0, 1, 1), color);
    public float Width(string text, float size) { _measure.fontSize = size; return _measure.GetPreferredValues(text).x; }
    /// <summary>
    /// Wrapping is switched on only for this measurement and then set back to NoWrap, so later
    /// Width calls still measure a single line.
    /// </summary>
    public float Height(string text, float size, float width) { _measure.fontSize = size; _measure.textWrappingMode = TextWrappingModes.Normal; var h = _measure.GetPreferredValues(text, width, 0).y; _measure.textWrappingMode = TextWrappingModes.NoWrap; return h; }
    /// <summary>
    /// The position is snapped to whole device pixels. Example: with Factor 2, x = 10.3 becomes
    /// round(20.6) / 2 = 10.5. y is negated because GUI rects count downward while anchoredPosition
    /// y counts upward.
    /// </summary>
    static void Place(RectTransform rt, Rect gui) { float step = UiScale.Factor; var anchored = new Vector2(Mathf.Round(gui.x * step) / step, -Mathf.Round(gui.y * step) / step); var size = new Vector2(gui.width, gui.height); if (rt.anchoredPosition != anchored) rt.anchoredPosition = anchored; if (rt.sizeDelta != size) rt.sizeDelta = size; }
    static RawImage MakeRaw(Transform parent, int index) { var rt = UiPlace.Child(parent, "Raw" + index); UiPlace.At(rt, Rect.zero); var i = rt.gameObject.AddComponent<RawImage>(); i.raycastTarget = false; return i; }
    static Image MakeImage(Transform parent, int index) { var rt = UiPlace.Child(parent, "Image" + index); UiPlace.At(rt, Rect.zero); var i = rt.gameObject.AddComponent<Image>(); i.raycastTarget = false; return i; }
    static TextMeshProUGUI MakeText(Transform parent, int index) { var t = UiText.Make(parent, "Text" + index, 14, Color.white, TextAlignmentOptions.Top); UiPlace.At(t.rectTransform, Rect.zero); return t; }
    sealed class Slots<T> where T : Graphic {
      readonly Transform _parent; readonly System.Func<Transform, int, T> _make; readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>(); int _used;
      public Slots(Transform parent, System.Func<Transform, int, T> make) { _parent = parent; _make = make; }
      public void Begin() => _used = 0;
      /// <summary>
      /// When every pooled item is in use, a new one is made and named by its index. Items
      /// re-enabled here may have been switched off by an earlier End.
      /// </summary>
      public T Next() { if (_used == _items.Count) _items.Add(_make(_parent, _items.Count)); var it = _items[_used++]; if (!it.enabled) it.enabled = true; return it; }
      /// <summary>
      /// Unused items are disabled rather than destroyed, so later frames can reuse them.
      /// </summary>
      public void End() { for (int i = _used; i < _items.Count; i++) if (_items[i].enabled) _items[i].enabled = false; }
    }
  }
  public sealed class WorldTextLayer {
    readonly GameObject _root;
    public WorldBand Base { get; }
    public WorldBand Top { get; }
    public WorldTextLayer(Transform layer) { var root = UiPlace.Child(layer, "WorldText"); _root = root.gameObject; Base = new WorldBand(UiPlace.Child(root, "Base")); Top = new WorldBand(UiPlace.Child(root, "Top")); }
    public void Begin() { Base.Begin(); Top.Begin(); }
    public void End() { Base.End(); Top.End(); }
    public void SetVisible(bool visible) { if (_root.activeSelf != visible) _root.SetActive(visible); }
  }
}
