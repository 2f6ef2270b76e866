/*
 * Builds the touch controls for mobile play once, then lets a layout caller place and refresh them
 * with Show methods each frame. The controls are a joystick, five skill slots plus a page slot, an
 * auto-fight label, HP and MP quick slots, a mount button, an attack or switch disc, a menu row
 * taken from TouchMenu.Entries, and a quest button. Clicks are routed to the delegates passed to
 * the constructor. Attack has no click callback; instead AttackHeld and BusyPointer report its
 * held state along with the switch disc's pointer. _quickFull carries each potion's cooldown
 * length from one ShowQuick call to the next.
 */
using UnityEngine;
using UnityEngine.UI;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;
using Melbedor.Client.View.Panels;
using TMPro;
using Melbedor.Client.View.Ugui;

namespace Melbedor.Client.View.Ugui.Hud
{

public sealed class MobileActionBar {
  private static readonly Color AttackFace = new Color(0.72f, 0.22f, 0.18f, 0.92f);
  private static readonly Color SwitchFace  = new Color(0.25f, 0.4f, 0.6f, 0.92f);

  private readonly RectTransform _root;
  private readonly UiDiscButton  _attack, _switch;
  private readonly UiRoundSlot[] _skills = new UiRoundSlot[5];
  private readonly UiRoundSlot _page;
  private readonly TextMeshProUGUI _autoFight;
  private readonly UiRoundButton _mount;
  private readonly UiRoundButton _quest;
  private readonly Image _stickBase, _stickKnob;
  private readonly UiRoundButton[] _row = new UiRoundButton[TouchMenu.Entries.Length];
  private readonly UiRoundSlot[] _quick = new UiRoundSlot[2];
  /// <summary>
  /// The seconds each quick slot's cooldown started from, so the shade can show the share left.
  /// </summary>
  private readonly float[] _quickFull = new float[2];

  public MobileActionBar(
      Transform layer,
      System.Action<int> castSkill, System.Action nextPage,
      System.Action<bool> quickUse,
      System.Action toggleMount,
      System.Action<TouchAction> action,
      System.Action openQuests) {
    _root = UiPlace.Child(layer, "MobileActionBar");

    // Both joystick images are built with blocksClicks off.
    _stickBase = UiControls.Panel(_root, "StickBase", null, Color.white, blocksClicks: false);
    _stickBase.preserveAspect = true;
    _stickKnob = UiControls.Panel(_root, "StickKnob", null, Color.white, blocksClicks: false);
    _stickKnob.preserveAspect = true;

    for (int i = 0; i < _skills.Length; i++) {
      int slot = i;
      _skills[i] = new UiRoundSlot(_root, "Skill" + i,
          () => castSkill(slot));
    }
    _page = new UiRoundSlot(_root, "Page", nextPage);
    _autoFight = UiText.Make(_root, "AutoFight", 14, Color.white);

    _quick[0] = new UiRoundSlot(_root, "QuickHp", () => quickUse(true));
    _quick[1] = new UiRoundSlot(_root, "QuickMp", () => quickUse(false));

    _mount = UiRoundButton.Create(_root, "Mount");
    _mount.Clicked = toggleMount;

    _attack = UiDiscButton.Create(_root, "Attack", 32);
    _switch = UiDiscButton.Create(_root, "Switch", 32);
    _switch.Clicked = () => action(TouchAction.PickPlayer);

    for (int i = 0; i < _row.Length; i++) {
      TouchAction item = TouchMenu.Entries[i].Action;
      _row[i] = UiRoundButton.Create(_root, "Row" + i);
      _row[i].Clicked = () => action(item);
    }

    _quest = UiRoundButton.Create(_root, "Quest");
    _quest.Clicked = openQuests;
  }

  public void SetVisible(bool visible) {
    if (_root.gameObject.activeSelf != visible) _root.gameObject.SetActive(visible);
  }

  /// <summary>
  /// A hidden attack disc never counts as held.
  /// </summary>
  public bool AttackHeld { get { return _attack.gameObject.activeSelf && _attack.Held; } }

  /// <summary>
  /// Returns the pointer id holding an active disc, checking attack before switch, or -1 when
  /// neither is held.
  /// </summary>
  public int BusyPointer {
    get {
      if (_attack.gameObject.activeSelf && _attack.Held) return _attack.HeldPointer;
      if (_switch.gameObject.activeSelf && _switch.Held) return _switch.HeldPointer;
      return -1;
    }
  }

  /// <summary>
  /// At most one disc is active, depending on mode. Any other mode hides both.
  /// </summary>
  public void ShowAction(ActionMode mode, Rect rect, Sprite attackArt) {
    SetActive(_attack, mode == ActionMode.Attack);
    SetActive(_switch, mode == ActionMode.Switch);
    if (mode == ActionMode.Attack)
      _attack.Show(rect, attackArt, Loc.T("ĐÁNH"), AttackFace);
    else if (mode == ActionMode.Switch)
      _switch.Show(rect, null, Loc.T("ĐỔI"), SwitchFace);
  }

  public void ShowSkills(bool visible) {
    for (int i = 0; i < _skills.Length; i++) _skills[i].SetVisible(visible);
    _page.SetVisible(visible);
  }

  /// <summary>
  /// An empty slot only draws its frame. Otherwise the icon is loaded only for IconId above 0, the
  /// slot is dimmed to 0.55 when not ready, and a cooldown such as 2.34 shows as "2.3". The stack
  /// count is always cleared.
  /// </summary>
  public void ShowSkill(int position, Rect rect, SkillBar.Slot slot) {
    UiRoundSlot cell = _skills[position];
    if (slot.Empty) { cell.ShowEmpty(rect); return; }

    Texture2D icon   = slot.IconId > 0 ? ArtLibrary.RoundIcon("Icon/Item", slot.IconId) : null;
    float     tint   = slot.Ready ? 1f : 0.55f;
    string    label  = slot.CooldownSeconds > 0f ? slot.CooldownSeconds.ToString("0.0") : null;

    cell.Show(rect, icon, slot.Name, tint);
    cell.Cooldown(slot.CooldownFraction, 0.62f, label);
    cell.Count(null);
  }

  /// <summary>
  /// page is zero-based: page 0 of 3 shows "1/3". The arrow flag is false only on the last page. If
  /// the bundled triangle is missing, a null texture is passed.
  /// </summary>
  public void ShowPage(Rect rect, int page, int pages) {
    _page.Show(rect, null, "");
    _page.Cooldown(0, 0, null);
    _page.Count(null);
    Sprite arrow = ArtLibrary.Bundled("Ui/Login", "triangle");
    _page.Arrow(arrow != null ? arrow.texture : null, page != pages - 1,
        (page + 1) + "/" + pages);
  }

  public void ShowAutoFight(bool visible, Rect rect) {
    SetActive(_autoFight, visible);
    if (!visible) return;
    UiPlace.At(_autoFight.rectTransform, rect);
    UiText.Set(_autoFight, Loc.T("TỰ ĐÁNH"));
  }

  /// <summary>
  /// One potion button: HP when health, else MP. Without a potion held the icon stands in faded
  /// and no count shows. cooling is the seconds left on the shared cooldown; zero or less is none.
  /// </summary>
  public void ShowQuick(bool health, Rect rect, Texture2D icon, bool held, int count, float cooling) {
    // Index 0 is HP and index 1 is MP, in both _quick and _quickFull.
    int i = health ? 0 : 1;
    UiRoundSlot cell = _quick[i];
    cell.SetVisible(true);
    cell.Show(rect, icon, health ? "HP" : "MP", 1f, held ? 1f : 0.4f, true);
    // A cooldown is longest when it is first seen, so that reading is its full length.
    if (cooling <= 0f) _quickFull[i] = 0f;
    else if (cooling > _quickFull[i]) _quickFull[i] = cooling;
    cell.Cooldown(cooling > 0f ? cooling / _quickFull[i] : 0f, 0.62f,
        cooling > 0f ? cooling.ToString("0.0") : null, 22f, false);
    cell.Count(held ? count.ToString() : null, 13f);
  }

  public void HideQuick() { _quick[0].SetVisible(false);
    _quick[1].SetVisible(false); }

  public void ShowMount(bool visible, Rect rect, Sprite icon, string label) {
    SetActive(_mount, visible);
    if (visible)
      _mount.Show(rect, icon, label);
  }

  /// <summary>
  /// Buttons run left to right from row.x, one step of size+gap each. With size 40 and gap 8,
  /// button 2 starts at row.x+96. Only the friends and guild entries can carry a badge.
  /// </summary>
  public void ShowRow(bool visible, Rect row, float size, float gap, bool friendBadge, bool guildBadge) {
    for (int i = 0; i < _row.Length; i++) {
      SetActive(_row[i], visible);
      if (!visible) continue;

      TouchMenu.Entry entry = TouchMenu.Entries[i];
      Sprite icon = entry.Icon > 0 ? ArtLibrary.Sprite("Icon/System", entry.Icon) : null;
      bool badge = (entry.Action == TouchAction.ToggleFriends && friendBadge) ||
                   (entry.Action == TouchAction.ToggleGuild && guildBadge);
      _row[i].Show(new Rect(row.x + i * (size + gap), row.y, size, size), icon,
          Loc.T(entry.Label), null, badge);
    }
  }

  public void ShowQuest(bool visible, Rect rect, Sprite icon, bool badge) {
    SetActive(_quest, visible);
    if (visible)
      _quest.Show(rect, icon, Loc.T("Nhiệm vụ"), null, badge);
  }

  /// <summary>
  /// When a bundled sprite is missing, a sliced box stands in. The knob then takes a fixed 0.28 of
  /// the ring width instead of knobScale. knob is the knob's centre. While the stick is inactive,
  /// both images are drawn at 0.55 alpha.
  /// </summary>
  public void ShowJoystick(bool visible, Rect ring, Vector2 knob, float knobScale, bool active) {
    SetActive(_stickBase, visible);
    SetActive(_stickKnob, visible);
    if (!visible) return;

    Color tint = active ? Color.white : new Color(1f, 1f, 1f, 0.55f);
    Sprite baseSprite = ArtLibrary.Bundled("Ui/Common", "joystick_base");
    _stickBase.sprite = baseSprite != null ? baseSprite : UiSprites.Box;
    _stickBase.type = baseSprite != null ? Image.Type.Simple : Image.Type.Sliced;
    _stickBase.color = tint;
    UiPlace.At(_stickBase.rectTransform, ring);

    Sprite knobSprite = ArtLibrary.Bundled("Ui/Common", "joystick_knob");
    float knobSize = knobSprite != null ? ring.width * knobScale : ring.width * 0.28f;
    _stickKnob.sprite = knobSprite != null ? knobSprite : UiSprites.Box;
    _stickKnob.type = knobSprite != null ? Image.Type.Simple : Image.Type.Sliced;
    _stickKnob.color = tint;
    UiPlace.At(_stickKnob.rectTransform, new Rect(knob.x - knobSize * 0.5f, knob.y - knobSize * 0.5f, knobSize, knobSize));
  }

  private static void SetActive(Component c, bool active) {
    if (c.gameObject.activeSelf != active) c.gameObject.SetActive(active);
  }
}

}
