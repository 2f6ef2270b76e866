/*
 * Builds the desktop HUD's action bar and the experience bar, and provides helper drawing routines
 * that paint slanted, mirrored and gradient shapes into a WorldBand. DesktopActionBar creates all
 * its widgets once in the constructor and wires their clicks to the callbacks it is given. After
 * that, the Show methods only place, tint and fill those widgets, and the Set/Show visibility
 * calls toggle GameObjects only when their state changes. ExperienceBarView caches the last rect,
 * values and flash state so repeated calls redo only the parts that changed. ExperienceText
 * supplies its fill fraction and label, and HudPaint's helpers all draw through WorldBand.Raw.
 */
using System; using UnityEngine; using UnityEngine.UI; using TMPro; using Melbedor.Client.View.Framework; using Melbedor.Client.View.Ugui.Framework; using Melbedor.Client.View.Panels; using Melbedor.Client.View.Ugui.World;
namespace Melbedor.Client.View.Ugui.Hud {
  public sealed class DesktopActionBar {
    readonly RectTransform _root;
    readonly PageArrow _page;
    readonly TextMeshProUGUI _autoFight;
    readonly UiSquareSlot _focus;
    public Action FocusClicked;
    readonly UiRoundButton _mount;
    /// <summary>
    /// Skill positions 0 to 4 index this array directly, so ShowSkill's position must stay within
    /// that range.
    /// </summary>
    readonly UiSquareSlot[] _skills = new UiSquareSlot[5];
    readonly UiSquareSlot[] _quick = new UiSquareSlot[2];
    /// <summary>
    /// The seconds each quick slot's cooldown started from, so the shade can show the share left.
    /// </summary>
    readonly float[] _quickFull = new float[2];
    /// <summary>
    /// One round button for each TouchMenu entry, in the same order, so index i here matches
    /// TouchMenu.Entries[i] in ShowRow.
    /// </summary>
    readonly UiRoundButton[] _row = new UiRoundButton[TouchMenu.Entries.Length];
    public DesktopActionBar(Transform layer, Action<int> castSkill, Action nextPage, Action<bool> quickUse, Action toggleMount, Action<TouchAction> rowAction) {
      _root = UiPlace.Child(layer, "DesktopActionBar");
      _page = new PageArrow(_root, "Page", nextPage);
      // The loop variable is copied into position because a C# for loop shares one variable across
      // iterations; capturing i would make every slot cast index 5.
      for (int i = 0; i < _skills.Length; i++) { int position = i; _skills[i] = new UiSquareSlot(_root, "Skill" + i, () => castSkill(position)); _skills[i].Frame = ArtLibrary.Bundled("Ui/Common", "skill_slot"); }
      _autoFight = UiText.Make(_root, "AutoFight", 14, Color.white, TextAlignmentOptions.Center);
      _quick[0] = new UiSquareSlot(_root, "QuickHp", () => quickUse(true));
      _quick[1] = new UiSquareSlot(_root, "QuickMp", () => quickUse(false));
      _focus = new UiSquareSlot(_root, "Focus", () => FocusClicked?.Invoke());
      _mount = UiRoundButton.Create(_root, "Mount"); _mount.Clicked = toggleMount;
      // The entry's action is copied into a local for the same reason as the skill index: each
      // closure must keep its own value.
      for (int i = 0; i < _row.Length; i++) { var action = TouchMenu.Entries[i].Action; _row[i] = UiRoundButton.Create(_root, "Row" + i); _row[i].Clicked = () => rowAction(action); }
    }
    public void SetVisible(bool visible) { if (_root.gameObject.activeSelf != visible) _root.gameObject.SetActive(visible); }
    /// <summary>
    /// The page arrow hides together with the skills.
    /// </summary>
    public void ShowSkills(bool visible) { for (int i = 0; i < _skills.Length; i++) _skills[i].SetVisible(visible); SetActive(_page.Image, visible); }
    public void ShowSkill(int position, Rect rect, SkillBar.Slot slot, string key) {
      var it = _skills[position];
      // An empty slot shows only its frame in the EmptyFrame tint plus the hotkey, clears any
      // cooldown or count left over from a previous skill, and returns early.
      if (slot.Empty) { it.Show(rect, true, EmptyFrame, null, 4, 1, null, 14, key, 0.3f); it.Cooldown(0, 0, null, 22, false); it.Count(null, 0); return; }
      // A skill that is not ready is drawn with NotReady's 0.45 alpha, which is also passed as the
      // slot's alpha below.
      var color = slot.Ready ? Color.white : NotReady;
      // Icon ids of zero or less mean no icon, so the slot shows without one.
      Sprite icon = slot.IconId > 0 ? ArtLibrary.Sprite("Icon/Item", slot.IconId) : null;
      it.Show(rect, false, color, icon, 4, color.a, slot.Name, 14, key, 1);
      // The seconds label is shown only while time remains, formatted with one decimal, e.g. 2.25
      // becomes "2.3".
      it.Cooldown(slot.CooldownFraction, 0.62f, slot.CooldownSeconds > 0 ? slot.CooldownSeconds.ToString("0.0") : null, 22, false);
      it.Count(null, 0);
    }
    public void ShowPage(Rect rect) { _page.Show(rect, false); }
    public void ShowAutoFight(bool visible, Rect rect) { SetActive(_autoFight, visible); if (!visible) return; UiPlace.At(_autoFight.rectTransform, rect); UiText.Set(_autoFight, global::Melbedor.Shared.Localization.Loc.T("TỰ ĐÁNH")); }
    /// <summary>
    /// One potion slot, HP when health, else MP, tinted to match and keyed D / F like the hotkeys.
    /// Without a potion held the icon stands in faded and no count shows; cooling is the seconds
    /// left on the shared cooldown, zero or less for none.
    /// </summary>
    public void ShowQuick(bool health, Rect rect, Sprite icon, bool held, int count, float cooling) {
      int i = health ? 0 : 1;
      var it = _quick[i];
      it.SetVisible(true);
      // Without a held potion the slot draws at Empty's 0.30 alpha.
      it.Show(rect, false, health ? HpTint : MpTint, icon, 4, held ? 1 : Empty.a, health ? "HP" : "MP", 14, health ? "D" : "F", 1);
      // A cooldown is longest when it is first seen, so that reading is its full length.
      if (cooling <= 0) _quickFull[i] = 0; else if (cooling > _quickFull[i]) _quickFull[i] = cooling;
      // The division runs only when cooling is above zero, and by then the stored length is at
      // least cooling, so it never divides by zero and the shade stays within 0 to 1.
      it.Cooldown(cooling > 0 ? cooling / _quickFull[i] : 0, 0.62f, cooling > 0 ? cooling.ToString("0.0") : null, 22, false);
      // The count is shown only while a potion is held.
      it.Count(held ? count.ToString() : null, 13);
    }
    public void HideQuick() { _quick[0].SetVisible(false); _quick[1].SetVisible(false); }
    public void ShowFocus(bool visible, Rect rect, Sprite icon, bool locked) {
      _focus.SetVisible(visible); if (!visible) return;
      // A locked focus is tinted gold and otherwise drawn untinted.
      Color tint = locked ? FocusLockedTint : Color.white;
      _focus.Show(rect, false, tint, icon, rect.width * 0.18f, 1, null, 13, "Tab", 1);
      // Count and cooldown are cleared on every show, so the focus slot never shows either.
      _focus.Count(null, 0); _focus.Cooldown(0, 0, null, 16, true);
    }
    public void ShowMount(bool visible, Rect rect, Sprite icon, string label) { SetActive(_mount, visible); if (visible) _mount.Show(rect, icon, label, "K", false); }
    public void ShowRow(bool visible, Rect row, float size, float gap, bool friendBadge, bool guildBadge) {
      for (int i = 0; i < _row.Length; i++) {
        // The whole row hides or shows together, and hidden buttons skip layout.
        SetActive(_row[i], visible); if (!visible) continue;
        var entry = TouchMenu.Entries[i];
        Sprite icon = entry.Icon > 0 ? ArtLibrary.Sprite("Icon/System", entry.Icon) : null;
        // Only the friends and guild entries can carry a badge, and every other entry always shows
        // none.
        bool badge = entry.Action == TouchAction.ToggleFriends ? friendBadge : entry.Action == TouchAction.ToggleGuild ? guildBadge : false;
        // Buttons run left to right, spaced by size plus gap. Example: size 40 and gap 6 put
        // button 2 at row.x + 92.
        _row[i].Show(new Rect(row.x + i * (size + gap), row.y, size, size), icon, global::Melbedor.Shared.Localization.Loc.T(entry.Label), entry.Key, badge);
      }
    }
    static readonly Color Empty = new Color(1, 1, 1, 0.30f), EmptyFrame = new Color(1, 1, 1, 0.85f), NotReady = new Color(1, 1, 1, 0.45f), HpTint = new Color(1, 0.55f, 0.55f), MpTint = new Color(0.55f, 0.7f, 1), FocusLockedTint = new Color(1, 0.82f, 0.35f);
    /// <summary>
    /// Checks activeSelf first so an unchanged state does not call SetActive again.
    /// </summary>
    static void SetActive(Component c, bool active) { if (c.gameObject.activeSelf != active) c.gameObject.SetActive(active); }
  }
  public sealed class PageArrow {
    public const float Aspect = 17f / 14f;
    public readonly RawImage Image;
    public PageArrow(Transform parent, string name, Action click) { Image = UiPlace.Child(parent, name).gameObject.AddComponent<RawImage>(); Image.raycastTarget = true; Image.gameObject.AddComponent<UiClick>().Clicked = _ => click(); }
    public void Show(Rect rect, bool right) {
      UiPlace.At(Image.rectTransform, rect);
      var sprite = ArtLibrary.Bundled("Ui/Common", "page_arrow");
      Image.texture = sprite != null ? sprite.texture : null;
      Image.color = sprite != null ? Color.white : Color.clear;
      // A uvRect with negative width samples the texture mirrored horizontally, so one arrow art
      // serves both directions; left-facing is the flipped case.
      Image.uvRect = right ? new Rect(0, 0, 1, 1) : new Rect(1, 0, -1, 1);
    }
  }
  public sealed class ExperienceBarView {
    static readonly Color Back = new Color(0, 0, 0, 0.55f), Fill = new Color(0.45f, 0.85f, 0.5f), Flash = new Color(1f, 0.92f, 0.4f), TextColor = new Color(0.92f, 0.94f, 0.96f);
    readonly RectTransform _root, _fill;
    readonly Image _fillImage;
    readonly TextMeshProUGUI _text;
    Rect _rect;
    bool _flashing;
    /// <summary>
    /// Both start at long.MinValue so the first Show always differs and fills in the bar and label.
    /// </summary>
    long _experience = long.MinValue, _required = long.MinValue;
    public ExperienceBarView(Transform layer) {
      _root = UiPlace.Child(layer, "ExperienceBar"); var image = _root.gameObject.AddComponent<Image>(); image.color = Back; image.raycastTarget = false;
      _fill = UiPlace.Child(_root, "Fill"); _fillImage = _fill.gameObject.AddComponent<Image>(); _fillImage.color = Fill; _fillImage.raycastTarget = false;
      UiPlace.FillLeft(_fill, 0);
      _text = UiText.Make(_root, "Text", 8, TextColor, TextAlignmentOptions.Center);
    }
    public void SetVisible(bool visible) { if (_root.gameObject.activeSelf != visible) _root.gameObject.SetActive(visible); }
    public void Show(Rect rect, long experience, long required, bool flashing) {
      // Placement is redone only when the rect changes.
      if (rect != _rect) { _rect = rect; UiPlace.At(_root, rect); }
      if (experience != _experience || required != _required) {
        _experience = experience; _required = required;
        float fraction = ExperienceText.Fraction(experience, required);
        // The fill object is hidden at zero so no sliver is drawn for an empty bar.
        UiPlace.FillLeft(_fill, fraction); _fill.gameObject.SetActive(fraction > 0);
        UiText.Set(_text, ExperienceText.Label(experience, required));
      }
      // The default of false matches the Fill colour set in the constructor, so no flash change is
      // needed at start.
      if (flashing != _flashing) { _flashing = flashing; _fillImage.color = flashing ? Flash : Fill; }
    }
  }
  public static class ExperienceText {
    /// <summary>
    /// Dividing as double before clamping to 0 to 1 keeps large experience values precise and
    /// bounds any overflow or negative values. A required value of zero or less returns 0 instead
    /// of dividing.
    /// </summary>
    public static float Fraction(long experience, long required) { if (required <= 0) return 0; return (float)Math.Max(0, Math.Min(1, (double)experience / required)); }
    public static string Label(long experience, long required) {
      if (required <= 0) return global::Melbedor.Shared.Localization.Loc.T("kinh nghiệm — đang chờ máy chủ");
      // Example: 250 of 1000 gives "250 / 1000  (25.0%)". Above the requirement the percent stays
      // at 100.0 because Fraction clamps it.
      return experience + " / " + required + "  (" + (Fraction(experience, required) * 100).ToString("0.0") + "%)";
    }
  }
  public static class HudPaint {
    static readonly Rect Whole = new Rect(0, 0, 1, 1);
    public static readonly Color SkinText = new Color(0.9f, 0.9f, 0.9f);
    public static void SlantRight(WorldBand band, Rect rect, Color color, float slant) { band.Raw(rect, UiShape.SlantRightTexture(rect, slant), Whole, color); }
    public static void Parallelogram(WorldBand band, Rect rect, Color color, float slant, bool mirrored) { band.Raw(rect, UiShape.ParallelogramTexture(rect, slant), mirrored ? new Rect(1, 0, -1, 1) : Whole, color); }
    /// <summary>
    /// The uv rect (0, 1, 1, -1) flips the texture vertically, so the slant points downward.
    /// </summary>
    public static void SlantRightDown(WorldBand band, Rect rect, Color color, float slant) { band.Raw(rect, UiShape.SlantRightTexture(rect, slant), new Rect(0, 1, 1, -1), color); }
    public static void Diamond(WorldBand band, Rect rect, Color color) { band.Raw(rect, UiShape.DiamondTexture(rect), Whole, color); }
    /// <summary>
    /// Lowers the size one step at a time while it is still above min and the text measures wider
    /// than width. Example: size 14, min 10 tries 14, 13, 12 and so on down to 10.
    /// </summary>
    public static float Fit(WorldBand band, string text, float size, float min, float width) { while (size > min && band.Width(text, size) > width) size--; return size; }
    public static void Leaf(WorldBand band, Rect rect, Color color, float radius) { band.Raw(rect, UiShape.LeafTexture(rect, radius), Whole, color); }
    public static void Dot(WorldBand band, Vector2 centre, float size, Color color) { band.Raw(new Rect(centre.x - size * 0.5f, centre.y - size * 0.5f, size, size), UiShape.DotTexture, Whole, color); }
    public static void Gradient(WorldBand band, Rect rect, float ratio, Texture2D gradient, Color tint) {
      ratio = Mathf.Clamp01(ratio); if (ratio <= 0) return;
      // Cropping the uv to ratio shows only the left part of the gradient at its natural scale
      // instead of squeezing the whole gradient into the shorter rect.
      band.Raw(new Rect(rect.x, rect.y, rect.width * ratio, rect.height), gradient, new Rect(0, 0, ratio, 1), tint);
    }
    public static void SlantedBar(WorldBand band, Rect rect, float ratio, bool isHp, float slant, Color tint) {
      ratio = Mathf.Clamp01(ratio); if (ratio <= 0) return;
      Texture2D gradient = isHp ? UiGradient.HpTexture : UiGradient.MpTexture;
      float width = rect.width * ratio;
      // When the filled width leaves no room beyond the slant for a flat part, a plain gradient is
      // drawn with no tip.
      if (width <= slant + 1) { Gradient(band, rect, ratio, gradient, tint); return; }
      float flat = width - slant;
      band.Raw(new Rect(rect.x, rect.y, flat, rect.height), gradient, new Rect(0, 0, flat / rect.width, 1), tint);
      // The tip starts one unit inside the flat part and is one unit wider, so the two overlap and
      // no seam shows. Example: width 200, ratio 0.5 and slant 8 give a flat part of 92 (uv 0.46)
      // and a tip at x + 91 that is 9 wide.
      SlantRight(band, new Rect(rect.x + flat - 1, rect.y, slant + 1, rect.height), UiGradient.TipColor(isHp, ratio) * tint, slant);
    }
    /// <summary>
    /// Input reports y from the bottom of the screen, so y is flipped to count from the top before
    /// converting to GUI scale.
    /// </summary>
    public static Vector2 Mouse { get { var m = Input.mousePosition; return UiScale.ToGui(new Vector2(m.x, Screen.height - m.y)); } }
  }
}
