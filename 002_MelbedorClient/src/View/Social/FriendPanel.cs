/*
 * Renders a four-tab IMGUI social window (friends, friend invites, blocked players, enemies) from
 * a SocialState supplied by Open or Bind. Clicks are never sent directly. They are stored in
 * one-shot fields that the caller drains with TakeCommand, TakeInspect, TakeWhisper and
 * TakePartyInvite. TakeCommand returns the pending slot before the second slot, which Open fills
 * so that a friend-list refresh goes out before an invite refresh. The close button only raises a
 * flag while drawing, and Tick does the actual close afterwards. On the Friends tab, clicking a
 * row opens a menu that is drawn outside GuiShield so it still receives clicks while the content
 * behind it is shielded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Social;

/// <summary>Danh sách bạn bè: mời bằng tên, xoá, chặn, kẻ thù.</summary>
public sealed class FriendPanel : IPanel, ISessionScoped {
  public const int WindowId = 9106;

  /// <summary>
  /// Created with a height of 380, but Draw resizes it to NaturalHeight on every call.
  /// </summary>
  readonly UiWindow _window = new(WindowId, Width, 380f);

  /// <summary>
  /// Text of the invite box under the friend list; it is cleared after each invite.
  /// </summary>
  string _inviteName = "";
  readonly RowMenu _menu = new();

  private const float NameColumn = 0.34f;

  public const float Width = 560f;

  /// <summary>
  /// Rows repeat every Row + RowGap = 30 pixels in all four lists.
  /// </summary>
  const float Row = 22f;
  const float RowGap = 8f;

  /// <summary>Kiểu chữ ô bảng: căn giữa, không gãy dòng, chữ dài bị cắt.</summary>
  GUIStyle _cellStyle;

  const float Pad = 10f;
  const float TabHeight = 24f;

  /// <summary>
  /// The order here must match the label array in DrawTabs, because the picked index is cast
  /// straight to Tab.
  /// </summary>
  enum Tab {
    Friends,
    Invites,
    Blocked,
    Enemies,
  }

  Tab _tab;
  /// <summary>
  /// This scroll position is shared by the friend list and the outgoing-invite list, which is
  /// passed by ref to DrawInviteList.
  /// </summary>
  Vector2 _scroll;
  Vector2 _inviteScroll;

  public UiWindow Window => _window;
  public string Name => Melbedor.Shared.Localization.Loc.T("bạn bè");
  public bool Visible => _window.Visible;

  public void BringToFront() => _window.BringToFront();

  /// <summary>
  /// Binds the state and fills both command slots, so the next two TakeCommand calls return
  /// RequestList and then RequestPending.
  /// </summary>
  public void Open(SocialState social) {
    _window.Visible = true;
    _window.PlaceCentredOnce(NaturalHeight);
    _social = social;
    // Mở là nạp lại: danh sách bạn bè trước, lời mời ngay sau.
    Queue(FriendAction.RequestList);
    _second = new SocialCommand { HasFriend = true, FriendAction = FriendAction.RequestPending, Target = "" };
    _hasSecond = true;
  }

  /// <summary>Chiều cao tự nhiên theo màn hình.</summary>
  static float NaturalHeight => Mathf.Min(UiScale.Height - 40f, Mathf.Clamp(UiScale.Height * 0.72f, 320f, 520f));

  /// <summary>
  /// Also closes the row menu, so reopening the window does not bring back a stale menu.
  /// </summary>
  public void Close() {
    _window.Visible = false;
    _menu.Close();
  }

  /// <summary>Khôi phục mặc định cho phiên mới.</summary>
  public void ResetForNewSession() {
    Close();
    _tab = Tab.Friends;
    _inviteName = "";
    _scroll = Vector2.zero;
    _inviteScroll = Vector2.zero;
    _inspect = "";
    _whisper = "";
    _hasPending = false;
    _hasSecond = false;
  }

  public bool ContainsMouse(Vector2 mouse) => _window.Visible && _window.ContainsMouse(mouse);

  /// <summary>
  /// Swaps the state without opening the window or queuing any refresh.
  /// </summary>
  public void Bind(SocialState social) => _social = social;

  /// <summary>Đóng khung khi nút đóng đã được bấm trong lúc vẽ.</summary>
  public void Tick() {
    if (!_closeRequested) return;
    _closeRequested = false;
    Close();
  }

  /// <summary>
  /// Returns at most one command per call, so the caller must loop to drain it. After Open, the
  /// calls yield RequestList, then RequestPending, then false.
  /// </summary>
  public bool TakeCommand(out SocialCommand command) {
    if (_hasPending) {
      command = _pending;
      _hasPending = false;
      return true;
    }
    if (_hasSecond) {
      command = _second;
      _hasSecond = false;
      return true;
    }
    command = default;
    return false;
  }

  /// <summary>
  /// The single pending slot is overwritten, so a second action before a drain replaces the first.
  /// A null target becomes an empty string.
  /// </summary>
  void Queue(FriendAction action, string target = "") {
    _pending = new SocialCommand { HasFriend = true, FriendAction = action, Target = target ?? "" };
    _hasPending = true;
  }

  public void Draw() {
    // Nothing is drawn until a SocialState has been bound.
    if (!_window.Visible || _social == null) return;
    EnsureStyles();
    _window.Resize(Width, NaturalHeight);
    _window.ClampToScreen();
    _window.Draw(Loc.T("Bạn bè"), DrawBody);
  }

  void DrawBody(int id) {
    var height = _window.Height;
    // The height is captured before the lambda so the contents lay out against this frame's window
    // size.
    GuiShield.Draw(_menu.Visible, () => DrawContents(height));
    // Menu vẽ ngoài shield để vẫn nhận click.
    DrawMenu();
    // When GuiShield.EatOutside reports a click outside the window-local rect, the menu closes.
    if (_menu.Visible && GuiShield.EatOutside(new Rect(0f, 0f, Width, height))) _menu.Close();
    // Dragging is only allowed while no menu is open.
    if (!_menu.Visible) UiWindow.DragBar();
  }

  void DrawContents(float height) {
    // Inner width is 560 - 2 * 10 = 540.
    var ix = Width - Pad * 2f;
    var x = Pad;
    var y = TabHeight;
    // Tabs sit at y = 48, below the title, and the body starts at 48 + 24 + 6 = 78.
    y += TabHeight; // chừa cho tiêu đề
    DrawTabs(x, y, ix);
    y += TabHeight + 6f;
    var bodyH = height - y - Pad;
    if (_tab == Tab.Friends) DrawFriends(x, y, ix, bodyH);
    else if (_tab == Tab.Blocked) DrawBlocked(x, y, ix, bodyH);
    else if (_tab == Tab.Enemies) DrawEnemies(x, y, ix, bodyH);
    else DrawInvites(x, y, ix, bodyH);
    // The close button is only flagged here; Tick closes the window outside the draw pass.
    if (PanelStack.CloseButton(new Rect(0f, 0f, Width, height))) _closeRequested = true;
  }

  /// <summary>Nút đóng bấm trong lúc vẽ; đóng thật ở <see cref="Tick"/>.</summary>
  bool _closeRequested;

  void DrawTabs(float x, float y, float width) {
    var invites = _social.FriendInviteCount;
    // The label positions follow the Tab enum order. The number 50 shown in the first label is the
    // cap displayed to the player.
    var labels = new[] {
      Loc.T("Bạn bè (") + _social.Friends.Count + "/" + 50 + ")",
      invites > 0 ? Loc.T("Lời mời (") + invites + ")" : Loc.T("Lời mời"),
      Loc.T("Chặn (") + _social.Blocked.Count + ")",
      Loc.T("Kẻ thù (") + _social.Enemies.Count + ")",
    };
    var pick = UiFrame.Tabs(new Rect(x, y, width, TabHeight), labels, (int)_tab, 6f);
    // A valid pick switches tab and queues that tab's refresh: Friends gives RequestList, Blocked
    // gives RequestBlocked, Enemies gives RequestEnemies, and Invites gives RequestPending.
    if (pick >= 0 && pick < labels.Length) {
      _tab = (Tab)pick;
      Queue(_tab == Tab.Friends ? FriendAction.RequestList : _tab == Tab.Blocked ? FriendAction.RequestBlocked : _tab == Tab.Enemies ? FriendAction.RequestEnemies : FriendAction.RequestPending);
    }
  }

  /// <summary>Bảng: tên trước, thời điểm online gần nhất ở cuối.</summary>
  void DrawFriends(float x, float y, float width, float height) {
    // Room is kept under the list for the invite row. With width 540, usable is 522 and the name
    // column is about 234.9.
    var viewH = height - Row - RowGap;
    var usable = width - 18f;
    var nameW = usable * 0.45f;
    UiRule.HeaderCell(x, y, nameW - RowGap / 2f, Melbedor.Shared.Localization.Loc.T("Tên"));
    UiRule.HeaderCell(x + nameW - RowGap / 2f, y, usable - nameW + RowGap / 2f, Melbedor.Shared.Localization.Loc.T("Lần cuối online"));
    UiRule.HeaderLine(x, y, width);
    y += TabHeight;
    viewH -= TabHeight;
    var rows = _social.Friends;
    var view = new Rect(x, y, width, viewH);
    // Content height is at least the view height. For example, 20 friends need 20 * 30 = 600
    // pixels.
    var content = new Rect(0f, 0f, usable, Mathf.Max(viewH, rows.Count * (Row + RowGap)));
    _scroll = TouchScroll.Begin(view, _scroll, content);
    if (rows.Count == 0)
      GUI.Label(new Rect(2f, 0f, content.width, 44f), Melbedor.Shared.Localization.Loc.T("Chưa có ai trong danh sách. Gõ tên vào ô dưới để mời."), _dimStyle);
    for (var i = 0; i < rows.Count; i++) {
      var f = rows[i];
      var ry = i * (Row + RowGap);
      var prev = GUI.color;
      // Offline vẫn là bạn, chữ nhạt là đủ.
      if (!f.Online) GUI.color = new Color(1f, 1f, 1f, 0.65f);
      // Toàn hàng bấm được để mở menu.
      if (GUI.Button(new Rect(0f, ry, usable, Row), GUIContent.none, GUIStyle.none)) {
        // Subtracting the scroll offset turns the row's content y into a window y. The menu gets
        // the remaining window height, clamped at 0.
        var anchor = y + ry - _scroll.y;
        _menu.Toggle(f.Name, new Rect(x + 20f, anchor, width, Mathf.Max(0f, _window.Height - anchor)));
      }
      GUI.Label(new Rect(0f, ry, nameW - RowGap / 2f, Row), f.Name, _cellStyle);
      GUI.Label(new Rect(nameW - RowGap / 2f, ry, usable - nameW + RowGap / 2f, Row), f.LastSeen, _cellStyle);
      GUI.color = prev;
      UiRule.BetweenRows(2f, ry + Row + RowGap / 2f, usable - RowGap / 2f, i, rows.Count);
    }
    UiRule.Vertical(nameW - RowGap / 2f, 0f, content.height);
    TouchScroll.End(claim: true);

    DrawInviteRow(x, y + viewH + 4f, width);
  }

  void DrawMenu() {
    if (!_menu.Visible) return;
    // The static list is rebuilt on every draw. Its item order must match the switch cases below.
    MenuItems.Clear();
    MenuItems.Add(Loc.T("Xem thông tin"));
    MenuItems.Add(Loc.T("Nhắn riêng"));
    MenuItems.Add(Loc.T("Mời vào đội"));
    MenuItems.Add(Loc.T("Xoá khỏi danh sách"));
    MenuItems.Add(Loc.T("Chặn"));
    // The target is read before the menu draws, so the chosen action applies to the row that
    // opened it.
    var name = _menu.Target;
    switch (_menu.Draw(MenuItems)) {
      case 0: _inspect = name; break;
      case 1: _whisper = name; break;
      case 2: _partyInvite = name; break;
      case 3: Queue(FriendAction.Remove, name); break;
      case 4: Queue(FriendAction.Block, name); break;
    }
  }

  /// <summary>Người đã chặn: không nghe chat có tên họ, và lời mời kết bạn tới từ họ tự bị bỏ.</summary>
  void DrawBlocked(float x, float y, float width, float height) {
    GUI.Label(
      new Rect(x, y, width, 44f), Melbedor.Shared.Localization.Loc.T("Không nghe chat và không nhận lời mời của những người dưới đây. Tối đa ") + 50 + Melbedor.Shared.Localization.Loc.T(" người."), _dimStyle);
    y += 44f;
    // The 44-pixel note and the add-block row are both taken out of the list height.
    var viewH = height - Row - RowGap - 44f;
    var rows = _social.Blocked;
    var usable = width - 18f;
    var view = new Rect(x, y, width, viewH);
    var content = new Rect(0f, 0f, usable, Mathf.Max(viewH, rows.Count * (Row + RowGap)));
    _blockScroll = TouchScroll.Begin(view, _blockScroll, content);
    if (rows.Count == 0) GUI.Label(new Rect(2f, 0f, content.width, Row), Melbedor.Shared.Localization.Loc.T("Chưa chặn ai."), _dimStyle);
    const float btnW = 84f;
    for (var i = 0; i < rows.Count; i++) {
      var ry = i * (Row + RowGap);
      GUI.Label(new Rect(2f, ry, usable - btnW - 6f, Row), rows[i]);
      if (UiButton.Draw(new Rect(usable - btnW, ry, btnW, Row), Melbedor.Shared.Localization.Loc.T("Bỏ chặn")))
        Queue(FriendAction.Unblock, rows[i]);
    }
    TouchScroll.End(claim: true);

    var addY = y + viewH + RowGap / 2f;
    _blockName = UiInput.Text(new Rect(x, addY, width - btnW - 6f, Row), _blockName, 24);
    // The typed name is trimmed; a blank name is ignored, and the box clears only after a block is
    // queued.
    if (UiButton.Field(new Rect(x + width - btnW, addY, btnW, Row), Melbedor.Shared.Localization.Loc.T("Chặn")) && _blockName.Trim().Length > 0) {
      Queue(FriendAction.Block, _blockName.Trim());
      _blockName = "";
    }
  }

  /// <summary>Kẻ thù: đã hạ bạn ngoài cuộc đối kháng có khiêu chiến, khi ở KHÁC PHE. Bảng tối đa 50 dòng, đầy thì người lâu nhất rơi.</summary>
  void DrawEnemies(float x, float y, float width, float height) {
    GUI.Label(
      new Rect(x, y, width, 44f), Melbedor.Shared.Localization.Loc.T("Người phe khác đã hạ bạn ngoài khiêu chiến. Tối đa ") + 50 + Melbedor.Shared.Localization.Loc.T(" người — đầy thì bỏ người lâu nhất."), _dimStyle);
    y += 44f;
    // This tab has no input row, so the list fills everything below the note.
    var viewH = height - 44f;
    var rows = _social.Enemies;
    var usable = width - 18f;
    var view = new Rect(x, y, width, viewH);
    var content = new Rect(0f, 0f, usable, Mathf.Max(viewH, rows.Count * (Row + RowGap)));
    _enemyScroll = TouchScroll.Begin(view, _enemyScroll, content);
    if (rows.Count == 0) GUI.Label(new Rect(2f, 0f, content.width, Row), Melbedor.Shared.Localization.Loc.T("Chưa ai hạ bạn."), _dimStyle);
    // The age is now minus LastKilledUnix, measured in Unix seconds.
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    const float btnW = 84f;
    // Các cột số nằm giữa tên và nút; tên nhận phần còn lại và bị cắt khi quá dài.
    const float numsW = 250f;
    // Name width is 522 - 84 - 250 = 188. The level, kills and age columns start at nameW + 4, +
    // 64 and + 144, and the last one ends at nameW + 248.
    var nameW = usable - btnW - numsW;
    for (var i = 0; i < rows.Count; i++) {
      var e = rows[i];
      var ry = i * (Row + RowGap);
      GUI.Label(new Rect(2f, ry, nameW, Row), e.Name);
      GUI.Label(new Rect(nameW + 4f, ry, 60f, Row), Melbedor.Shared.Localization.Loc.T("Cấp ") + e.Level, _dimStyle);
      GUI.Label(new Rect(nameW + 64f, ry, 80f, Row), Melbedor.Shared.Localization.Loc.T("Hạ ") + e.Kills + Melbedor.Shared.Localization.Loc.T(" lần"), _dimStyle);
      GUI.Label(new Rect(nameW + 144f, ry, 104f, Row), Ago(now - e.LastKilledUnix), _dimStyle);
      if (UiButton.Draw(new Rect(usable - btnW, ry, btnW, Row), Melbedor.Shared.Localization.Loc.T("Xoá")))
        Queue(FriendAction.RemoveEnemy, e.Name);
    }
    TouchScroll.End(claim: true);
  }

  /// <summary>"x phút/giờ/ngày trước": đủ để biết hiềm khích còn tươi hay đã cũ.</summary>
  static string Ago(long seconds) {
    if (seconds < 60) return Melbedor.Shared.Localization.Loc.T("vừa xong");
    if (seconds < 3600) return seconds / 60 + Melbedor.Shared.Localization.Loc.T(" phút trước");
    if (seconds < 86400) return seconds / 3600 + Melbedor.Shared.Localization.Loc.T(" giờ trước");
    return seconds / 86400 + Melbedor.Shared.Localization.Loc.T(" ngày trước");
  }

  /// <summary>Cho bên ngoài đóng menu trước khi mở hộp thoại khác.</summary>
  public void CloseMenu() => _menu.Close();

  string _blockName = "";
  string _inspect = "";
  string _whisper = "";
  string _partyInvite = "";

  SocialCommand _pending;
  bool _hasPending;
  SocialState _social;
  SocialCommand _second;
  bool _hasSecond;
  Vector2 _blockScroll;
  Vector2 _enemyScroll;

  static readonly List<string> MenuItems = new(3);

  /// <summary>
  /// Space reserved for the View button: 46 pixels for the button plus a 2-pixel gap.
  /// </summary>
  const float InspectWidth = 48f;

  /// <summary>Tên người muốn xem thông tin; lấy một lần.</summary>
  public bool TakeInspect(out string name) {
    // Reading clears the value, so each request is returned only once.
    name = _inspect; _inspect = "";
    return name.Length > 0;
  }

  void DrawInvites(float x, float y, float width, float height) {
    // The two lists split what is left after 56 pixels: two 24-pixel headers plus an 8-pixel gap.
    var listH = (height - 44f - 12f) * 0.5f;
    GUI.Label(new Rect(x, y, width, Row), Melbedor.Shared.Localization.Loc.T("Đang chờ tôi trả lời"), _tabStyle);
    y += TabHeight;
    DrawInviteList(x, y, width, listH, _social.FriendInvitesIn, true, ref _inviteScroll);
    y += listH + RowGap;
    GUI.Label(new Rect(x, y, width, Row), Melbedor.Shared.Localization.Loc.T("Tôi đã mời"), _tabStyle);
    y += TabHeight;
    DrawInviteList(x, y, width, listH, _social.FriendInvitesOut, false, ref _scroll);
  }

  void DrawInviteList(float x, float y, float width, float height, IReadOnlyList<FriendView> rows, bool incoming, ref Vector2 scroll) {
    var usable = width - 18f;
    // With usable = 522, the name width is 392, the action buttons start at 392 + (522 - 392 -
    // 124) / 2 = 395, and the info cell is 342 wide.
    var inviteNameW = System.Math.Max(100f, usable - 130f);
    var inviteActionX = inviteNameW + (usable - inviteNameW - 124f) * 0.5f;
    var inviteInfoW = inviteNameW - InspectWidth - 2f;
    var view = new Rect(x, y, width, height);
    var content = new Rect(0f, 0f, usable, Mathf.Max(height, rows.Count * (Row + RowGap)));
    scroll = TouchScroll.Begin(view, scroll, content);
    if (rows.Count == 0)
      GUI.Label(new Rect(2f, 0f, content.width, Row), incoming ? Melbedor.Shared.Localization.Loc.T("Chưa có ai mời.") : Melbedor.Shared.Localization.Loc.T("Chưa mời ai."), _dimStyle);
    for (var i = 0; i < rows.Count; i++) {
      var f = rows[i];
      var ry = i * (Row + RowGap);
      // Tên, mô tả và thời gian chờ chung một ô.
      GUI.Label(new Rect(0f, ry, inviteInfoW, Row), f.Name + "  ·  " + Describe(f) + Melbedor.Shared.Localization.Loc.T("  ·  chờ ") + f.Waited, _cellStyle);
      // The click only records the name; TakeInspect hands it to the caller.
      if (UiButton.Draw(new Rect(inviteNameW - InspectWidth - 2f, ry, 46f, Row), Melbedor.Shared.Localization.Loc.T("Xem"))) _inspect = f.Name;
      // Incoming rows get Accept and Decline buttons, each 60 pixels wide. Outgoing rows get one
      // 124-pixel Withdraw button in the same span.
      if (incoming) {
        if (UiButton.Draw(new Rect(inviteActionX, ry, 60f, Row), Loc.T("Đồng ý")))
          Queue(FriendAction.Accept, f.Name);
        if (UiButton.Draw(new Rect(inviteActionX + 64f, ry, 60f, Row), Loc.T("Từ chối")))
          Queue(FriendAction.Decline, f.Name);
      } else if (UiButton.Draw(new Rect(inviteActionX, ry, 124f, Row), Loc.T("Rút lại")))
        Queue(FriendAction.Withdraw, f.Name);
      UiRule.BetweenRows(2f, ry + Row + RowGap / 2f, usable - RowGap / 2f, i, rows.Count);
    }
    UiRule.Vertical(inviteNameW, 0f, content.height);
    TouchScroll.End(claim: true);
  }

  void DrawInviteRow(float x, float y, float width) {
    _inviteName = UiInput.Text(new Rect(x, y, width - 106f, Row), _inviteName, 24);
    // Whatever was typed is queued as the invite target, and the box is cleared.
    if (UiButton.Field(new Rect(x + width - 102f, y, 102f, Row), Melbedor.Shared.Localization.Loc.T("Mời kết bạn"))) {
      Queue(FriendAction.Invite, _inviteName);
      _inviteName = "";
    }
  }

  /// <summary>
  /// Read-and-clear, like TakeInspect. The name comes from the third row-menu item.
  /// </summary>
  public bool TakePartyInvite(out string name) {
    name = _partyInvite;
    _partyInvite = "";
    return name.Length > 0;
  }

  public bool TakeWhisper(out string name) {
    name = _whisper;
    _whisper = "";
    return name.Length > 0;
  }

  /// <summary>
  /// When the class name is empty, only the level is shown.
  /// </summary>
  static string Describe(FriendView row) =>
    row.ClassName.Length > 0 ? row.ClassName + Loc.T(" · cấp ") + row.Level : Loc.T("cấp ") + row.Level;

  /// <summary>
  /// The styles are built once and then reused. The guard checks _titleStyle because all four
  /// styles are set together, and it runs from Draw because GUI.skin is only usable during IMGUI
  /// calls.
  /// </summary>
  private void EnsureStyles() {
    if (_titleStyle != null) return;
    _titleStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
    _tabStyle = new GUIStyle(GUI.skin.button) { fontSize = 13 };
    _dimStyle = new GUIStyle(GUI.skin.label);
    _dimStyle.normal.textColor = UiInk.Dim;
    _cellStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Clip, padding = new RectOffset(0, 0, 0, 0) };
    _cellStyle.normal.textColor = UiInk.Text;
  }

  GUIStyle _titleStyle;
  GUIStyle _tabStyle;
  GUIStyle _dimStyle;
}
