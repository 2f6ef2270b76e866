/*
 * Builds the minimap HUD's uGUI hierarchy once, then lets a layout caller place and refresh its
 * parts each frame. The constructor creates every piece at a zero rect and wires clicks to the
 * supplied callbacks. Later calls such as Map, Coords, MoneyRow, Zone, Ribbon, Rank, Mail, News
 * and Gift move those pieces into the rects they are given and update their text. Three WorldBand
 * layers (map inside, frame, sparks) are exposed for outside drawing, and Begin and End bracket
 * all three together.
 */
using UnityEngine;
using UnityEngine.UI;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.Ugui.World;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;
using TMPro;
using Melbedor.Client.View.Ugui;

namespace Melbedor.Client.View.Ugui.Hud
{

public sealed class MiniMapHud {
  public static readonly Color PlateColor = new Color(0.06f, 0.04f, 0.02f, 0.78f);
  private static readonly Color Outline   = new Color(0, 0, 0, 0.9f);
  private static readonly Color PlusColor = new Color(1f, 0.95f, 0.84f);

  private readonly RectTransform _root, _map;
  private readonly Button        _mapHit;
  private readonly RawImage      _coordsPlate;
  private readonly TextMeshProUGUI _coords;
  private readonly RawImage      _zonePlate;
  private readonly TextMeshProUGUI _zone;
  private readonly Button        _zoneHit;
  private readonly RawImage      _ribbon;
  private readonly TextMeshProUGUI _ribbonLabel;
  private readonly Button        _ribbonHit;
  private readonly Image         _ribbonBadgeBack, _ribbonBadge;
  private readonly UiRoundButton _rank, _mail, _news;

  public WorldBand Inside { get; }
  public WorldBand Frame  { get; }
  public WorldBand Sparks { get; }

  public MiniMapHud(
      Transform layer,
      System.Action openWorldMap,
      System.Action<int> money,
      System.Action zone,
      System.Action ribbon,
      System.Action rank, System.Action mail, System.Action news,
      System.Action<int> gift) {
    _root = UiPlace.Child(layer, "MiniMapHud");

    _map = UiPlace.Child(_root, "Map");
    UiPlace.At(_map, Rect.zero);
    _map.gameObject.AddComponent<RectMask2D>();
    Inside = new WorldBand(UiPlace.Child(_map, "Inside"));
    _mapHit = UiControls.HitArea(_root, "MapHit", openWorldMap);
    Frame = new WorldBand(UiPlace.Child(_root, "Frame"));

    _coordsPlate = Raw(_root, "CoordsPlate",
        UiGradient.FadeTexture, PlateColor);
    _coords = Outlined(_root, "Coords");

    // _money is a field initializer, so it already holds its two empty slots here even though it
    // is declared below the constructor. The copy of i gives each click lambda its own row index.
    // Without it, every row would report the loop's final value, 2.
    for (int i = 0; i < _money.Length; i++) {
      int index = i;
      var row = new Money();
      row.Plate  = Raw(_root, "MoneyPlate"  + i,
          UiGradient.FadeTexture, PlateColor);
      row.Icon   = UiControls.Panel(_root, "MoneyIcon"   + i, null, Color.white);
      row.Icon.preserveAspect = true;
      row.Amount = UiText.Make(_root, "MoneyAmount" + i, 12, Color.white,
          TextAlignmentOptions.MidlineLeft);
      row.Plus   = UiControls.Panel(_root, "MoneyPlus"   + i, UiSprites.Button, Color.white);
      row.ArmH   = UiControls.Panel(_root, "MoneyPlusH" + i, null, PlusColor);
      row.ArmV   = UiControls.Panel(_root, "MoneyPlusV" + i, null, PlusColor);
      row.Hit    = UiControls.HitArea(_root, "MoneyHit"  + i, () => money(index));
      _money[i]  = row;
    }

    _zonePlate = Raw(_root, "ZonePlate",
        UiGradient.FadeTexture, PlateColor);
    _zone = Outlined(_root, "Zone");
    _zone.textWrappingMode = TextWrappingModes.Normal;
    _zoneHit = UiControls.HitArea(_root, "ZoneHit", zone);

    // The ribbon is its own button rather than a HitArea. Raw turns raycasts off, so raycastTarget
    // must be turned back on or the Button would receive no clicks.
    _ribbon = Raw(_root, "Ribbon", RibbonButton.Texture(), Color.white);
    _ribbonLabel = UiText.Make(_ribbon.transform, "Label", 14, RibbonButton.TextColor);
    _ribbonHit = _ribbon.gameObject.AddComponent<Button>();
    _ribbon.raycastTarget = true;
    _ribbonHit.targetGraphic = _ribbon;
    _ribbonHit.navigation = new Navigation { mode = Navigation.Mode.None };
    // Every state stays white except pressed, which dims to grey. With fadeDuration 0 the press
    // shows at once. Navigation is off, so the ribbon is never selected by keyboard or pad
    // navigation.
    _ribbonHit.colors = new ColorBlock { normalColor = Color.white,
        highlightedColor = Color.white, selectedColor = Color.white,
        pressedColor = new Color(0.75f, 0.75f, 0.75f), disabledColor = Color.white,
        colorMultiplier = 1, fadeDuration = 0 };
    _ribbonHit.onClick.AddListener(() => ribbon());
    _ribbonBadgeBack = UiControls.Panel(_root, "RibbonBadgeBack",
        UiRoundButton.DiscSprite, new Color(0, 0, 0, 0.7f));
    _ribbonBadge = UiControls.Panel(_root, "RibbonBadge",
        UiRoundButton.DiscSprite, new Color(0.9f, 0.22f, 0.2f));

    _rank = Round("Rank", rank);
    _mail = Round("Mail", mail);
    _news = Round("News", news);

    for (int i = 0; i < _gifts.Length; i++) {
      int index = i;
      _gifts[i] = Round("Gift" + i, () => gift(index));
    }

    Sparks = new WorldBand(UiPlace.Child(_root, "Sparks"));
  }

  private UiRoundButton Round(string name, System.Action click) {
    var roundButton = UiRoundButton.Create(_root, name);
    roundButton.Clicked = click;
    return roundButton;
  }

  /// <summary>
  /// Makes a non-clickable textured plate parked at a zero rect until a layout call places it.
  /// </summary>
  private static RawImage Raw(Transform parent, string name, Texture texture,
      Color colour) {
    var rectTransform = UiPlace.Child(parent, name);
    UiPlace.At(rectTransform, Rect.zero);
    var rawImage = rectTransform.gameObject.AddComponent<RawImage>();
    rawImage.texture = texture;
    rawImage.color = colour;
    rawImage.raycastTarget = false;
    return rawImage;
  }

  /// <summary>
  /// Makes a 14-point white label that uses the shared outline material for the dark Outline
  /// colour.
  /// </summary>
  private static TextMeshProUGUI Outlined(Transform parent, string name) {
    TextMeshProUGUI text = UiText.Make(parent, name, 14, Color.white);
    UiPlace.At(text.rectTransform, Rect.zero);
    text.fontSharedMaterial = UiOutline.For(Outline);
    return text;
  }

  private readonly Money[] _money = new Money[2];

  private sealed class Money {
    public RawImage Plate;
    public Image Icon;
    public TextMeshProUGUI Amount;
    public Image Plus, ArmH, ArmV;
    public Button Hit;
  }

  private readonly UiRoundButton[] _gifts = new UiRoundButton[2];

  private static readonly Rect Whole = new Rect(0, 0, 1, 1);

  /// <summary>
  /// Touches the GameObject only when the state actually changes.
  /// </summary>
  public void SetVisible(bool visible) {
    if (_root.gameObject.activeSelf != visible) _root.gameObject.SetActive(visible);
  }

  /// <summary>
  /// Starts a drawing pass on all three bands in the same order that End closes them.
  /// </summary>
  public void Begin() { Inside.Begin(); Frame.Begin(); Sparks.Begin(); }

  public void End() { Inside.End(); Frame.End(); Sparks.End(); }

  /// <summary>
  /// The visible map and its click area take separate rects, so the click area can differ from the
  /// masked map box.
  /// </summary>
  public void Map(Rect box, Rect click) {
    UiPlace.At(_map, box);
    UiPlace.At((RectTransform)_mapHit.transform, click);
  }

  public void Coords(Rect badge, string text, float fontSize) {
    UiPlace.At(_coordsPlate.rectTransform, badge);
    UiPlace.At(_coords.rectTransform, badge);
    _coords.fontSize = fontSize;
    UiText.Set(_coords, text);
  }

  /// <summary>
  /// Lays out one money row. The icon and amount are centred as a group, the plus button sits
  /// square at the right, and the whole row is clickable. Example: row (100,50,120,32) gives inner
  /// (106,56,108,20) and plus (194,56,20,20). An amount measuring 30.4 wide gives textWidth 33 and
  /// groupWidth 65. Centring would put x at 127.5, but the Min pulls it to 125 so it stays 4 clear
  /// of the plus. The Max then stops it going left of 106. The cross arms come out at arm 5 and
  /// thickness 2, centred on (204,66).
  /// </summary>
  public void MoneyRow(int index, Rect row, Sprite icon, string amount, Color color, float fontSize) {
    Money entry = _money[index];
    var inner = new Rect(row.x + 6, row.y + 6, row.width - 12, row.height - 12);
    float iconSize = inner.height;
    var plus = new Rect(inner.xMax - inner.height, inner.y, inner.height, inner.height);
    // The font size and text are set before measuring, so GetPreferredValues uses the new size.
    entry.Amount.fontSize = fontSize;
    UiText.Set(entry.Amount, amount);
    float textWidth = Mathf.Ceil(entry.Amount.GetPreferredValues(amount).x) + 2;
    float groupWidth = iconSize + 12 + textWidth;
    float x = row.center.x - groupWidth * 0.5f;
    x = Mathf.Max(inner.x, Mathf.Min(x, plus.x - 4 - groupWidth));
    UiPlace.At(entry.Plate.rectTransform, row);
    if (entry.Icon.sprite != icon) entry.Icon.sprite = icon;
    entry.Icon.enabled = icon != null;
    UiPlace.At(entry.Icon.rectTransform, new Rect(x, inner.y, iconSize, iconSize));
    UiPlace.At(entry.Amount.rectTransform, new Rect(x + iconSize + 12, inner.y, textWidth, inner.height));
    entry.Amount.color = color;
    UiPlace.At(entry.Plus.rectTransform, plus);
    // Rounding the arm length, the thickness and the centre keeps the two bars of the cross on
    // whole units. Thickness never drops below 2.
    float arm = Mathf.Round(plus.width * 0.26f);
    float thickness = Mathf.Max(2, Mathf.Round(plus.width * 0.1f));
    var middle = new Vector2(Mathf.Round(plus.center.x), Mathf.Round(plus.center.y));
    UiPlace.At(entry.ArmH.rectTransform,
        new Rect(middle.x - arm, middle.y - thickness * 0.5f, arm * 2, thickness));
    UiPlace.At(entry.ArmV.rectTransform,
        new Rect(middle.x - thickness * 0.5f, middle.y - arm, thickness, arm * 2));
    UiPlace.At((RectTransform)entry.Hit.transform, row);
  }

  /// <summary>
  /// Measures wrapped height at the given width. It leaves _zone at this font size, so a caller can
  /// size the plate with this value before calling Zone.
  /// </summary>
  public float ZoneTextHeight(string label, float width, float fontSize) {
    _zone.fontSize = fontSize;
    return _zone.GetPreferredValues(label, width, 0).y;
  }

  /// <summary>
  /// The hit area is active only when the label is visible and button is set. When the label is
  /// hidden, nothing is repositioned.
  /// </summary>
  public void Zone(bool visible, Rect plate, Rect text, string label, Color color, bool button) {
    SetActive(_zonePlate, visible);
    SetActive(_zone, visible);
    SetActive(_zoneHit, visible && button);
    if (!visible) return;
    UiPlace.At(_zonePlate.rectTransform, plate);
    UiPlace.At(_zone.rectTransform, text);
    UiText.Set(_zone, label);
    _zone.color = color;
    if (button) UiPlace.At((RectTransform)_zoneHit.transform, plate);
  }

  /// <summary>
  /// The label is sized from the ribbon width, clamped to 10–20, and fills the top 0.892 of the
  /// ribbon in its local space. Example: a 40×40 rect gives font 18 and badge size max(11,
  /// round(10.4)) = 11. The badge centre is offset about 14.14 on each axis, which is 45° around
  /// the circle inscribed in the rect. The back disc is one unit larger on every side, so it shows
  /// as a dark rim.
  /// </summary>
  public void Ribbon(Rect rect, string label, bool badge) {
    UiPlace.At(_ribbon.rectTransform, rect);
    _ribbonLabel.fontSize = Mathf.Clamp(Mathf.Round(rect.width * 0.46f), 10, 20);
    UiPlace.At(_ribbonLabel.rectTransform, new Rect(0, 0, rect.width, rect.height * 0.892f));
    UiText.Set(_ribbonLabel, label);
    _ribbonBadgeBack.enabled = badge;
    _ribbonBadge.enabled = badge;
    if (!badge) return;
    float size = Mathf.Max(11, Mathf.Round(Mathf.Min(rect.width, rect.height) * 0.26f));
    float radius = Mathf.Min(rect.width, rect.height) * 0.5f;
    var centre = new Vector2(rect.center.x + radius * 0.7071f, rect.center.y - radius * 0.7071f);
    UiPlace.At(_ribbonBadgeBack.rectTransform,
        new Rect(centre.x - size * 0.5f - 1, centre.y - size * 0.5f - 1, size + 2, size + 2));
    UiPlace.At(_ribbonBadge.rectTransform,
        new Rect(centre.x - size * 0.5f, centre.y - size * 0.5f, size, size));
  }

  /// <summary>
  /// Hiding also hides both gift buttons. Showing does not bring them back: each one needs its own
  /// Gift call.
  /// </summary>
  public void Buttons(bool visible) {
    SetActive(_rank, visible);
    SetActive(_mail, visible);
    SetActive(_news, visible);
    if (!visible) {
      Gift(0, false, Rect.zero, null, null);
      Gift(1, false, Rect.zero, null, null);
    }
  }

  public void Rank(Rect rect, Sprite icon) {
    _rank.Show(rect, icon, "BXH");
  }

  public void Mail(Rect rect, Sprite icon, bool badge) {
    _mail.Show(rect, icon, Loc.T("Thư"), null, badge);
  }

  public void News(Rect rect, Sprite icon, bool badge) {
    _news.Show(rect, icon, Loc.T("Tin"), null, badge);
  }

  /// <summary>
  /// index must be 0 or 1, because _gifts holds two buttons.
  /// </summary>
  public void Gift(int index, bool visible, Rect rect, Sprite icon, string label) {
    SetActive(_gifts[index], visible);
    if (visible) _gifts[index].Show(rect, icon, label);
  }

  /// <summary>
  /// Adds a square dot of the given size centred on centre to the Sparks band. Whole samples the
  /// full texture.
  /// </summary>
  public void Spark(Vector2 centre, float size, Color color) {
    Sparks.Raw(new Rect(centre.x - size * 0.5f, centre.y - size * 0.5f, size, size),
        UiShape.DotTexture, Whole, color);
  }

  private static void SetActive(Component c, bool active) {
    if (c.gameObject.activeSelf != active) c.gameObject.SetActive(active);
  }
}

}
