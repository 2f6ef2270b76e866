using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using UnityEngine;
using UiColors = Melbedor.Client.View.Framework.UiInk;

namespace Melbedor.Client.View.Panels;

/// <summary>The choose-one chest as ONE window with TWO panels stacked. The top panel is the
/// chest's list; picking a row fills the bottom panel with what actually lands in the bag:
/// name, stat-card and rolled holes, for every item in that row (one row may land several
/// items). The choice is committed only by the bottom panel's "Xác nhận" button; hovering or
/// pinning a row is free to change your mind any number of times.</summary>
public sealed class ChoiceChestPanel : IPanel, ISessionScoped
{
    public const int WindowId = 9123;              // the id of this window

    private const float Width = 360f;
    private const float Pad = 12f;
    private const float Top = 28f;
    private const float Line = 22f;
    private const float Row = 44f;
    private const float IconSize = 40f;
    /// <summary>
    /// 4 rows × Row 44 = 176; a fifth row makes the list scroll.
    /// </summary>
    private const float MaxListHeight = 176f;      // 4 rows
    private const float CloseButton = 20f;

    /// <summary>The bottom panel's height: the item's name, stat-card, and rolled holes.
    /// Fixed, so the window does not shrink when the shown item happens to be short.</summary>
    private const float DetailHeight = 256f;
    /// <summary>
    /// This height is only a start; Open and every Draw resize to the chest's own height.
    /// </summary>
    private readonly UiWindow _window = new UiWindow(WindowId, Width, 300f);

    private int _bagSlot = -1;
    private GoodsDefinition _chest;
    private int _selected = -1;                    // the row whose stats the bottom panel shows
    private string _pinnedKey = "";                // a picked item the bottom panel holds onto
    private Vector2 _scroll;
    private sbyte[] _pinnedHoles;                  // the pinned item's rolled holes, from the row
    private Rect _pinnedAnchor;                    // the pinned row's place on the SCREEN
    private static readonly Color Dim = UiColors.Dim;
    private static readonly Color Picked = UiColors.Gold;

    private bool _confirmed;                       // a "Xác nhận" was clicked, not yet taken
    private int _confirmedSlot;
    private ushort _confirmedGoods;
    private byte _confirmedChoice;

    public string Name => "choice-chest";
    public bool Visible => _window.Visible;

    public void Open(int bagSlot, GoodsDefinition chest)
    {
        // Any goods that is not a choice chest is ignored, and the window keeps whatever state it
        // had.
        if (chest == null || chest.Use == null || chest.Use.Kind != GoodsUseKind.ChoiceChest) return;

        _window.Visible = true;
        _window.Resize(Width, WindowHeight(chest));
        _window.PlaceCentredOnce(0f);

        _bagSlot = bagSlot;
        _chest = chest;
        // Clearing the key is enough to drop a pin. The pinned holes and anchor are only read
        // while the key is non-empty.
        _selected = -1;                            // nothing picked yet: the bottom panel asks
        _pinnedKey = "";
        _scroll = Vector2.zero;
    }

    public void Close()
    {
        _window.Visible = false;
        _selected = -1;
        _pinnedKey = "";
    }

    public void ResetForNewSession()
    {
        // A confirmation not yet taken is dropped too, so it can never be taken in the next
        // session.
        Close();
        _chest = null;
        _bagSlot = -1;
        _confirmed = false;
    }

    /// <summary>Consumes the confirmation the bottom panel recorded, exactly once.</summary>
    public bool TakeChoice(out int bagSlot, out ushort goodsId, out byte choice)
    {
        // The out values are filled even when nothing was confirmed. Only the return value says
        // whether they count.
        bagSlot = _confirmedSlot;
        goodsId = _confirmedGoods;
        choice = _confirmedChoice;
        bool did = _confirmed;
        // The flag is cleared on read, so one click yields exactly one true.
        _confirmed = false;
        return did;
    }

    private static float ListHeightOf(GoodsDefinition chest)
        => Mathf.Min(chest.Use.Choices.Count * Row, MaxListHeight);

    /// <summary>
    /// Example with 3 rows: 28 + 132 + 8 + 256 + 12 = 436, capped at the screen height minus 40.
    /// </summary>
    private static float WindowHeight(GoodsDefinition chest)
        => Mathf.Min(Top + ListHeightOf(chest) + 8f + DetailHeight + Pad,
                     UiScale.Height - IconSize);

    public bool ContainsMouse(Vector2 mouse) => _window.ContainsMouse(mouse);
    public void BringToFront() => _window.BringToFront();

    public void Draw()
    {
        if (!_window.Visible || _chest == null) return;

        // The size is recomputed every frame because the cap follows UiScale.Height.
        _window.Resize(Width, WindowHeight(_chest));
        _window.ClampToScreen();
        _window.BringToFront();
        _window.Draw(_chest.DisplayName + Loc.T(" — chọn một"), DrawBody);
        _window.BringToFront();

        // A pin has no hover beside it, so the card follows the PIN — otherwise the choice
        // could only ever be seen by hovering again.
        if (_window.Visible && _pinnedKey.Length > 0)
            ShowDetail(_pinnedKey, _pinnedHoles, _pinnedAnchor);
    }

    private void DrawBody(int id)
    {
        const float x = Pad;
        float w = _window.Width - Pad * 2;
        float y = Top;

        Color prior = GUI.color;
        Vector2 origin = _window.Origin;
        // The pointer is read here, outside the scroll view, in window coordinates. DrawChoices
        // corrects its hover rects for that.
        Vector2 mouse = Event.current.mousePosition;

        // ---- TOP PANEL: the chest's content list — no detail in this panel, just the choices.
        float listH = ListHeightOf(_chest);
        int hovered = DrawChoices(new Rect(x, y, w, listH), origin);
        y += listH + 8f;

        // ---- BOTTOM PANEL: the items of the chosen row, or of the hovered one while nothing
        // is chosen yet.
        int shown = _selected >= 0 ? _selected : hovered;
        if (shown < 0)
        {
            GUI.color = Dim;
            GUI.Label(new Rect(x, y, w, Row), Loc.T("Bấm \"Chọn\" để xem các món bên trong. Đồ nhận được là đồ khoá."), Wrap());
            GUI.color = prior;
        }
        else
        {
            GoodsChoice choice = _chest.Use.Choices[shown];
            GUI.Label(new Rect(x, y, w, Line), ChoiceChestText.Label(choice, ChoiceChestText.CatalogName) + ":");
            y += Line;

            // One line per item; clicking pins its card, hovering previews it beside the window.
            var lines = ChoiceChestText.Lines(choice, ChoiceChestText.CatalogName);
            for (int i = 0; i < lines.Count; i++)
            {
                // Lines returns one entry per item, so i indexes choice.Items in step.
                string itemKey = choice.Items[i].Key;
                var lineRect = new Rect(x + Pad, y, w - Pad, Line);
                Rect lineScreen = Beside(lineRect, origin);     // the popup sits in the clear SIDE
                GUI.color = itemKey == _pinnedKey ? Picked : Dim;
                if (GUI.Button(lineRect, "• " + lines[i], ItemLine()))
                    Pin(itemKey, choice.Items[i].Holes, lineScreen);
                if (lineRect.Contains(mouse))
                    Preview(itemKey, choice.Items[i].Holes, lineScreen);
                y += Line;
            }
            GUI.color = prior;
        }

        // ---- COMMIT: only the bottom panel's Xác nhận makes the choice — hovering or pinning
        // is free to change your mind any number of times until then.
        if (_selected >= 0)
        {
            // The buttons are placed from the window's bottom, not from y, so they stay put
            // however many item lines there are. Both buttons are Top (28) tall.
            float by = _window.Height - Pad - Top;
            GUI.color = Dim;
            GUI.Label(new Rect(x, by - Line, w, Line), Loc.T("Đã chọn là không đổi lại được."), Tinted());
            GUI.color = prior;
            if (UiButton.Draw(new Rect(x, by, 120f, Top), Loc.T("Xác nhận")))
            {
                _confirmed = true;
                _confirmedSlot = _bagSlot;
                _confirmedGoods = _chest.Id;
                // The choice is the row's index into Choices.
                _confirmedChoice = (byte)_selected;
                // Close resets the selection and the pin but leaves the _confirmed fields, so
                // TakeChoice still sees this click.
                Close();
            }
            else if (UiButton.Draw(new Rect(x + w - 90f, by, 90f, Top), Loc.T("Huỷ")))
            {
                // Cancel goes back to previewing by hover without closing the window.
                _selected = -1;
                _pinnedKey = "";
            }
        }

        if (_window.TakeClose()) Close();
        UiWindow.DragBar();
    }

    /// <summary>Lists the chest's choices (one row may hold several items) and returns the row
    /// under the cursor, or -1 — the bottom panel PREVIEWS it, never committing to it.</summary>
    private int DrawChoices(Rect area, Vector2 origin)
    {
        var choices = _chest.Use.Choices;
        float total = choices.Count * Row;
        // The half-pixel slack keeps float rounding from adding a scrollbar when the rows fit
        // exactly.
        bool scrolls = total > area.height + 0.5f;        // more rows than the list's height holds
        // 18 px are left for the scrollbar.
        float rowW = scrolls ? area.width - 18f : area.width;

        Color prior = GUI.color;
        int hovered = -1;
        Vector2 mouse = Event.current.mousePosition;
        bool overList = area.Contains(mouse);

        // The pointer was read outside the scroll view, so a row's hover rect takes the
        // scroll offset off: y0 - off.
        float off = scrolls ? _scroll.y : 0f;
        if (scrolls)
            _scroll = TouchScroll.Begin(area, _scroll, new Rect(area.x, area.y, rowW, total));

        float y0 = area.y;
        for (int i = 0; i < choices.Count; i++)
        {
            var choice = choices[i];
            // The item's icon, via the shared helper, fed by the row's first item.
            VipPanel.Resolve(choice.Items[0].Key, out _, out Sprite rowIcon);
            var iconRect = new Rect(area.x, y0 + 2f, IconSize, IconSize);
            UiSkin.DrawSlot(iconRect);
            ItemView.DrawIcon(iconRect, rowIcon);

            GUI.color = i == _selected ? Picked : UiInk.Text;
            GUI.Label(new Rect(iconRect.xMax + 8f, y0, rowW - IconSize - 8f - 76f, Row),
                ChoiceChestText.Label(choice, ChoiceChestText.CatalogName),
                MiddleLeft());
            GUI.color = prior;

            // Drawing happens inside the scroll view at y0, but the hover rect is tested against
            // the unscrolled pointer, hence y0 - off.
            var rowRect = new Rect(area.x, y0 - off, rowW, Row);
            Rect rowScreen = Beside(rowRect, origin);
            if (UiButton.Draw(new Rect(area.x + rowW - 70f, y0 + 9f, 70f, 26f), Loc.T("Chọn")))
            {
                _selected = i;
                // The key is cleared first because Pin toggles: without this, choosing the row
                // already pinned would unpin it.
                _pinnedKey = "";                             // the (only) item becomes the pin
                if (choice.Items.Count == 1)
                    Pin(choice.Items[0].Key, choice.Items[0].Holes, rowScreen);
            }
            if (overList && rowRect.Contains(mouse))
            {
                hovered = i;
                if (choice.Items.Count == 1)                // multi-item rows stay un-cardable
                    Preview(choice.Items[0].Key, choice.Items[0].Holes, rowScreen);
            }
            y0 += Row;
        }

        if (scrolls) TouchScroll.End(true);
        return hovered;
    }

    /// <summary>Moves a row's rect into the clear space BESIDE the open chest window — the
    /// anchor <c>ItemInfoPopup.Show</c> expects.</summary>
    private Rect Beside(Rect local, Vector2 origin) => ItemInfoPopup.Shift(
        new Rect(0f, local.y, _window.Width, local.height), origin);

    private void Pin(string key, sbyte[] holes, Rect anchorOnScreen)
    {
        if (key == _pinnedKey) { _pinnedKey = ""; return; }     // a second click unpins
        _pinnedKey = key;
        _pinnedHoles = holes;
        _pinnedAnchor = anchorOnScreen;
    }

    /// <summary>A hover's card — shown only while no other window covers the pointer here.</summary>
    private static void Preview(string key, sbyte[] holes, Rect anchorOnScreen)
    {
        // A window drawn over this one must not get a card popping up under it.
        if (UiWindow.MouseCoveredHere) return;
        ShowDetail(key, holes, anchorOnScreen);
    }

    /// <summary>The ONE detail open shared by hover and pin: the item's pristine card, carrying
    /// THIS choice's rolled holes, pinned, with no card actions.</summary>
    private static void ShowDetail(string key, sbyte[] holes, Rect anchorOnScreen)
    {
        if (!ChoiceChestText.TryView(key, out var slot)) return;

        var detail = ItemInfoPopup.Pristine(slot);
        // Rolled holes replace the card's own only for equipment, and only when the row has some.
        // Null or empty keeps the pristine holes.
        if (holes != null && holes.Length > 0 && slot.IsEquipment) detail.Holes = holes;
        ItemInfoPopup.Show(anchorOnScreen, slot, hasDetail: true, detail);
    }

    // ---- GUI styles: every row of this window reads white. ----

    private static GUIStyle White(GUIStyle style)
    {
        var c = Color.white;
        style.normal.textColor = c; style.hover.textColor = c;
        style.active.textColor = c; style.focused.textColor = c;
        return style;
    }

    /// <summary>
    /// The styles are built lazily and cached, because GUI.skin can only be read during an IMGUI
    /// call.
    /// </summary>
    private static GUIStyle _itemLine; private static GUIStyle ItemLine()
        => _itemLine ??= White(new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft });

    private static GUIStyle _middleLeft; private static GUIStyle MiddleLeft()
        => _middleLeft ??= White(new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft });

    private static GUIStyle _wrap; private static GUIStyle Wrap()
        => _wrap ??= White(new GUIStyle(GUI.skin.label) { wordWrap = true });

    private static GUIStyle _tinted; private static GUIStyle Tinted()
        => _tinted ??= White(new GUIStyle(GUI.skin.label));
}
