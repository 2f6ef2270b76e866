/*
 * Draws and runs the in-game chat box with uGUI, plus an immediate-mode pass for its name menu and
 * item popup. BuildUgui creates every element once at zero size. TickUgui runs each frame: it lays
 * everything out from Bounds, fills _shown from the ChatLog for the current tab, and rebuilds log
 * rows and tab layout only when a string key built from their inputs changes. Button and key
 * handlers only set fields such as _filter, _sendChannel, _privateTarget, _draft and _size, which
 * the next tick reads. The host collects results by polling: RequestSend, then TakeDraft and
 * RestoreDraft for outgoing text, and the Take* methods for name-menu actions, each of which
 * clears its request once read.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Social;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels;

/// <summary>
/// Khung chat: nhật ký, các tab kênh, nút đổi cỡ và hàng nhập.
///
/// Nút ở góc phải hàng tab xoay vòng giữa ba cỡ: thu gọn, mở rộng 40%
/// chiều cao vùng an toàn, và ẩn thân chỉ còn hàng tab. Tab Hệ thống
/// cũng ẩn thân.
/// </summary>
public sealed class ChatPanel : ISessionScoped
{
    // Nền thanh cuộn tối, ít bão hòa để tay kéo màu vàng nổi lên.
    private static readonly Color ScrollTrack = new(0.08f, 0.05f, 0.03f, 0.85f);
    private static readonly Color ScrollThumb = new(0.93f, 0.66f, 0.24f, 0.90f);
    private static readonly Color RuleColor = new(1f, 1f, 1f, 0.12f);
    private static readonly Color DimText = new(0.65f, 0.65f, 0.7f);
    /// <summary>
    /// Shared scratch buffer that GuiRect fills with GetWorldCorners; its contents are only
    /// meaningful straight after that call.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    // Màu từng kênh. Dòng của mình được làm sáng thêm để khác người khác.
    private static readonly Color SystemColor = new(1.00f, 0.85f, 0.35f);
    private static readonly Color WorldColor = new(0.55f, 0.80f, 1.00f);
    private static readonly Color GuildColor = new(0.45f, 0.90f, 0.55f);
    private static readonly Color PartyColor = new(0.40f, 0.85f, 0.85f);
    private static readonly Color PrivateColor = new(0.90f, 0.60f, 0.95f);
    private static readonly Color ZoneColor = new(0.88f, 0.88f, 0.90f);
    private static readonly Color SpeakerColor = new(1.00f, 0.60f, 0.20f);

    /// <summary>
    /// One pooled log line: the wrapped label, a VIP badge label parented to it, and the click
    /// handler whose Index points back into _shown.
    /// </summary>
    private sealed class URow
    {
        public RectTransform Rt;
        public TextMeshProUGUI Text;
        public TextMeshProUGUI Vip;
        public UiClick Click;
    }

    /// <summary>
    /// Tab parts. The slanted face does not take raycasts, so clicks go to Hit, a separate area on
    /// the root that LayoutTabs can inset from the face.
    /// </summary>
    private sealed class UTab
    {
        public UiParallelogram Face;
        public TextMeshProUGUI Label;
        public Button Hit;
    }

    /// <summary>
    /// Grown on demand by Row and never shrunk; rows beyond the current line count are deactivated,
    /// not destroyed.
    /// </summary>
    private readonly List<URow> _uRows = new();
    /// <summary>
    /// Cache key for the last row layout. Setting it to "" forces SyncRows to re-lay every row on
    /// the next tick.
    /// </summary>
    private string _uRowsKey = "";
    private readonly List<UTab> _uTabs = new();
    private string _uTabsKey = "";
    /// <summary>
    /// Emote cell roots in creation order, so list index i shows emote i + 1.
    /// </summary>
    private readonly List<RectTransform> _uEmoteCells = new();
    /// <summary>
    /// Whisper-target buttons, reused by slot number; a slot past the current candidate count is
    /// hidden.
    /// </summary>
    private readonly List<UiButtonParts> _uTargetRows = new();
    /// <summary>
    /// One glow material per VIP level, shared by every badge of that level so SyncVipGlow can
    /// pulse them all at once.
    /// </summary>
    private readonly Dictionary<int, Material> _uVipGlow = new();
    private string _uMyName = "";
    /// <summary>
    /// One-shot focus requests. SyncInputRow consumes _uFocusInput and SyncTargetList consumes
    /// _uFocusSearch, each on the next tick that reaches it.
    /// </summary>
    private bool _uFocusInput, _uFocusSearch;
    private RectTransform _uRoot;
    private Image _uFrame;
    private RectTransform _uViewport, _uContent, _uScrollbar;
    private ScrollRect _uScroll;
    private Image _uRule;
    private UiParallelogram _uToggleFace;
    private UiTriangle _uToggleArrow;
    private Image _uToggleBar;
    private Button _uToggle;
    private UiButtonParts _uReply;
    private string _uReplyFrom = "";
    private TextMeshProUGUI _uChannel;
    private UiButtonParts _uTarget;
    private TMP_InputField _uInput;
    private UiButtonParts _uEmoteButton;
    private Image _uEmoteIcon;
    private UiButtonParts _uSend;
    private Button _uEmoteDismiss;
    private RectTransform _uEmotePicker;
    private RectTransform _uTargetList;
    private TMP_InputField _uSearch;
    private TextMeshProUGUI _uTargetEmpty;
    private ChatLog _uLog;
    /// <summary>
    /// Last touch mode and input scale applied to fonts; a change in either resets both layout keys
    /// in TickUgui.
    /// </summary>
    private bool _uBig;
    private float _uScale;

    /// <summary>
    /// Input field height, rounded. On desktop it is 32, which is taller than the 24 px input row,
    /// so Fit lets the field spill 4 px above and below. On touch at MobileScale 1.5 it is 48.
    /// </summary>
    private static float FieldHeight => Mathf.Round(32f * InputScale);
    private static float FieldFont => Mathf.Round(14f * InputScale);
    private static float WhisperFont => Sz(12f);

    /// <summary>Thanh cuộn rộng 8px; mỗi dòng cao tối thiểu 18px.</summary>
    private const float ScrollbarWidth = 8f, RowHeight = 18f;
    /// <summary>Dòng có vật phẩm cao hơn dòng thường.</summary>
    private const float ItemRowHeight = 26f;
    private const float Pad = 6f;
    /// <summary>Bốn dòng khi thu.</summary>
    private const int CollapsedRows = 4;
    /// <summary>Mở rộng: 40% chiều cao vùng an toàn.</summary>
    private const float ExpandedHeightFraction = 0.4f;

    /// <summary>null là tab Tất cả; giá trị khác là tab một kênh.</summary>
    private ChatChannel? _filter;
    /// <summary>
    /// Channel the next message goes to. It starts at Zone and follows the last tab picked, except
    /// All and System.
    /// </summary>
    private ChatChannel _sendChannel = ChatChannel.Zone;
    /// <summary>
    /// Set by Enter, the Send button or RequestSend, and cleared only by TakeDraft.
    /// </summary>
    private bool _sendRequested;
    private bool _targetListOpen;
    /// <summary>Người được chọn khi chat Riêng.</summary>
    private string _privateTarget = "";
    private string _targetSearch = "";
    /// <summary>
    /// Recent whisper partners, refilled by CopyWhisperPartners each tick the target list shows,
    /// capped at MaxPartners.
    /// </summary>
    private readonly List<string> _partners = new();
    /// <summary>Bạn bè xếp trên, người mình đã nhắn riêng xếp dưới. Tối đa
    /// tám người tự nhắn; bạn bè hiện toàn bộ.</summary>
    private SocialState _social;
    private const int MaxPartners = 8;
    /// <summary>
    /// 0 is collapsed, 1 is expanded, 2 is body hidden. The toggle cycles 0 → 1 → 2 → 0.
    /// </summary>
    private int _size;
    /// <summary>
    /// Deadline in unscaled time and the key whose letter SwallowShortcut drops, both set by
    /// OpenByKey.
    /// </summary>
    private float _swallowKeyUntil;
    private KeyCode _swallowKey;
    /// <summary>
    /// Snapshot of the input focus taken at the end of TickUgui and forced false while the chat is
    /// hidden; RequestSend reads it.
    /// </summary>
    private bool _inputFocused;
    private const float ReplyHeight = 22f;
    private const float ReplyGap = 6f;
    /// <summary>
    /// Scroll range from the previous row layout. StickToBottomUgui uses it to judge whether the
    /// reader was near the bottom before new lines arrived.
    /// </summary>
    private float _lastMaxScroll;
    private const float TabSpacing = 2f;
    private const int EmoteColumns = 8;
    private bool _emoteOpen;
    private bool _itemOpen;
    /// <summary>
    /// Line and on-screen rects of the open item popup. _itemOpenAnchor lets a second click on the
    /// same link close the popup.
    /// </summary>
    private ChatLog.Line _itemLine;
    private Rect _itemAnchor;
    private Rect _itemOpenAnchor;

    /// <summary>
    /// Centres a FieldHeight strip on the row. For example, a row at y = 100 with height 24 and
    /// FieldHeight 32 gives y = 96 and height 32.
    /// </summary>
    private static Rect Fit(Rect row) =>
        new Rect(row.x, row.center.y - FieldHeight * 0.5f, row.width, FieldHeight);

    public void BuildUgui(Transform layer)
    {
        // Every child is placed at Rect.zero here; TickUgui places them for real. Later siblings
        // draw on top in uGUI, so the emote dismiss area, picker and target list come last, and
        // the dismiss area comes before the picker so the cells sit above it.
        _uRoot = UiPlace.Child(layer, "Chat");

        _uFrame = UiControls.Panel(_uRoot, "Frame", UiSprites.Box, Color.white, blocksClicks: true);
        UiPlace.At(_uFrame.rectTransform, Rect.zero);

        BuildLog();

        // Đường kẻ mờ tách nhật ký với hàng tab.
        _uRule = UiControls.Panel(_uRoot, "Rule", null, RuleColor);
        UiPlace.At(_uRule.rectTransform, Rect.zero);

        // One tab per Tabs entry; BuildTab captures the index for OnTab.
        for (int i = 0; i < Tabs.Length; i++) _uTabs.Add(BuildTab(i));
        BuildToggle();

        BuildInputRow();
        _uReply = UiControls.Button(_uRoot, "Reply", "", 13f, OnReply);
        UiPlace.At(_uReply.Root, Rect.zero);

        // A full-frame catcher, active only while the picker is open. A click anywhere else in the
        // chat closes the picker.
        _uEmoteDismiss = UiControls.HitArea(_uRoot, "EmoteDismiss", () => _emoteOpen = false);
        BuildEmotePicker();
        BuildTargetList();

        // The root stays hidden until the first TickUgui decides the chat should show.
        _uRoot.gameObject.SetActive(false);
    }

    void BuildLog()
    {
        // Viewport clips rows with RectMask2D. Its transparent Image gives the ScrollRect a
        // raycast target, so drag and wheel events reach it.
        _uViewport = UiPlace.Child(_uRoot, "Log");
        UiPlace.At(_uViewport, Rect.zero);
        _uViewport.gameObject.AddComponent<RectMask2D>();
        _uViewport.gameObject.AddComponent<Image>().color = Color.clear;

        _uContent = UiPlace.Child(_uViewport, "Content");
        // Content is stretched across the top with its pivot at the top, so rows stack downward
        // and SyncRows only sets its height.
        _uContent.anchorMin = new Vector2(0f, 1f);
        _uContent.anchorMax = new Vector2(1f, 1f);
        _uContent.pivot = new Vector2(0.5f, 1f);
        _uContent.sizeDelta = Vector2.zero;

        _uScroll = _uViewport.gameObject.AddComponent<ScrollRect>();
        _uScroll.viewport = _uViewport;
        _uScroll.content = _uContent;
        _uScroll.horizontal = false;
        _uScroll.vertical = true;
        _uScroll.movementType = ScrollRect.MovementType.Clamped;
        // One wheel step scrolls about one 18 px row.
        _uScroll.scrollSensitivity = RowHeight;

        // The track is a child of the root, not of the viewport, so the RectMask2D does not clip
        // it.
        Image track = UiControls.Panel(_uRoot, "Scrollbar", null, ScrollTrack, blocksClicks: true);
        _uScrollbar = track.rectTransform;
        UiPlace.At(_uScrollbar, Rect.zero);
        var bar = track.gameObject.AddComponent<Scrollbar>();
        bar.direction = Scrollbar.Direction.BottomToTop;
        Image thumb = UiControls.Panel(UiPlace.Child(_uScrollbar, "Sliding Area"), "Handle", null, ScrollThumb, blocksClicks: true);
        bar.handleRect = thumb.rectTransform;
        bar.targetGraphic = thumb;
        // No navigation, so keyboard or pad focus never lands on the scrollbar.
        bar.navigation = new Navigation { mode = Navigation.Mode.None };
        _uScroll.verticalScrollbar = bar;
        // The bar hides itself while all content fits in the viewport.
        _uScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
    }

    UTab BuildTab(int index)
    {
        var t = new UTab();
        RectTransform tab = UiPlace.Child(_uRoot, "Tab" + index);
        UiPlace.At(tab, Rect.zero);
        t.Face = tab.gameObject.AddComponent<UiParallelogram>();
        t.Face.raycastTarget = false;
        t.Label = UiText.Make(tab, "Label", TabFont, TabText, TextAlignmentOptions.Center, bold: true);
        // The hit area is created on the root rather than inside the tab, so its rect can differ
        // from the slanted face.
        t.Hit = UiControls.HitArea(_uRoot, "TabHit" + index, () => OnTab(index));
        UiPlace.At((RectTransform)t.Hit.transform, Rect.zero);
        return t;
    }

    void BuildToggle()
    {
        RectTransform hit = UiPlace.Child(_uRoot, "Toggle");
        UiPlace.At(hit, Rect.zero);
        _uToggleFace = hit.gameObject.AddComponent<UiParallelogram>();
        _uToggleFace.color = TabFill;
        _uToggleFace.raycastTarget = false;

        // Mũi tên và gạch ngang đặt chồng tại giữa nút; chỉ một cái hiện
        // theo cỡ hiện tại.
        RectTransform arrow = UiPlace.Child(hit, "Arrow");
        _uToggleArrow = arrow.gameObject.AddComponent<UiTriangle>();
        _uToggleArrow.color = TabText;
        _uToggleArrow.raycastTarget = false;
        _uToggleBar = UiControls.Panel(hit, "Bar", null, TabText);

        // Only the size state changes here; SyncTabs redraws the arrow or bar and TickUgui resizes
        // the frame through Height.
        _uToggle = UiControls.HitArea(_uRoot, "ToggleHit", () => _size = (_size + 1) % 3);
        UiPlace.At((RectTransform)_uToggle.transform, Rect.zero);
    }

    void BuildInputRow()
    {
        _uChannel = UiText.Make(_uRoot, "Channel", FieldFont, UiSkin.CreamText, TextAlignmentOptions.MidlineLeft, bold: true);
        UiPlace.At(_uChannel.rectTransform, Rect.zero);

        _uTarget = UiControls.Button(_uRoot, "Target", "", WhisperFont, OnTargetButton);
        UiPlace.At(_uTarget.Root, Rect.zero);
        _uTarget.Label.overflowMode = TextOverflowModes.Ellipsis;

        // Input is capped at 100 characters, the same limit PickEmote keeps when it appends
        // tokens.
        _uInput = UiControls.Input(_uRoot, "Input", FieldFont, 100, 10f * InputScale);
        UiPlace.At((RectTransform)_uInput.transform, Rect.zero);
        _uInput.onFocusSelectAll = false;
        // _draft is the source of truth for the text; SyncInputRow copies it back into the field
        // when the two differ.
        _uInput.onValueChanged.AddListener(value => _draft = value ?? "");
        _uInput.onSubmit.AddListener(_ => OnSubmit());
        // Nuốt ký tự của phím vừa dùng để mở chat trong chốc lát.
        _uInput.onValidateInput = SwallowShortcut;

        // Opening the emote picker closes the whisper target list, so at most one of the two
        // popups shows.
        _uEmoteButton = UiControls.Button(_uRoot, "EmoteButton", "", 12f, () =>
        {
            _emoteOpen = !_emoteOpen;
            if (_emoteOpen) _targetListOpen = false;
        });
        UiPlace.At(_uEmoteButton.Root, Rect.zero);
        _uEmoteIcon = UiControls.Panel(_uEmoteButton.Root, "Icon", ChatEmotes.Icon(1), Color.white);
        _uEmoteIcon.preserveAspect = true;

        // The Send button only raises a request when the draft has non-blank text; TakeDraft does
        // the actual sending handoff.
        _uSend = UiControls.Button(_uRoot, "Send", Loc.T("Gửi"), WhisperFont, () =>
        {
            if (HasDraft) _sendRequested = true;
        });
        UiPlace.At(_uSend.Root, Rect.zero);
    }

    /// <summary>
    /// Sixteen emote buttons, two rows of EmoteColumns, numbered from 1 to match ChatEmotes.Icon
    /// and Token.
    /// </summary>
    void BuildEmotePicker()
    {
        _uEmotePicker = UiPlace.Child(_uRoot, "EmotePicker");
        UiPlace.At(_uEmotePicker, Rect.zero);
        UiControls.Panel(_uEmotePicker, "Back1", UiSprites.Box, Color.white, blocksClicks: true);
        UiControls.Panel(_uEmotePicker, "Back2", UiSprites.Box, Color.white, blocksClicks: true);

        for (int i = 0; i < 16; i++)
        {
            // Copied into a fresh local so each click closure keeps its own emote number.
            int index = i + 1;
            var cell = UiControls.Button(_uEmotePicker, "Emote" + index, "", 12f, () => PickEmote(index));
            var icon = UiControls.Panel(cell.Root, "Icon", ChatEmotes.Icon(index), Color.white);
            icon.preserveAspect = true;
            _uEmoteCells.Add(cell.Root);
        }
    }

    void BuildTargetList()
    {
        _uTargetList = UiPlace.Child(_uRoot, "TargetList");
        UiPlace.At(_uTargetList, Rect.zero);
        UiControls.Panel(_uTargetList, "Back", UiSprites.Box, Color.white, blocksClicks: true);
        _uSearch = UiControls.Input(_uTargetList, "Search", FieldFont, 32, 10f * InputScale);
        UiPlace.At((RectTransform)_uSearch.transform, Rect.zero);
        _uSearch.onFocusSelectAll = false;
        _uSearch.onValueChanged.AddListener(value => _targetSearch = value ?? "");
        // Enter in the search box picks whatever was typed, trimmed, even if it matches no listed
        // candidate.
        _uSearch.onSubmit.AddListener(value =>
        {
            if (_targetSearch.Trim().Length > 0) Choose(_uLog, _targetSearch.Trim());
        });
        // Shown in place of the rows when no candidate matches; wraps because the messages are
        // longer than the list is wide.
        _uTargetEmpty = UiText.Make(_uTargetList, "Empty", 12f, DimText, TextAlignmentOptions.MidlineLeft);
        UiPlace.At(_uTargetEmpty.rectTransform, Rect.zero);
        _uTargetEmpty.textWrappingMode = TextWrappingModes.Normal;
    }

    /// <summary>
    /// Cập nhật bố cục uGUI mỗi khung; ẩn cả khung khi chat không hiện.
    /// </summary>
    public void TickUgui(ChatLog log, string myName, bool show)
    {
        // Does nothing until BuildUgui has run. Log and name are kept each tick for handlers that
        // fire between ticks.
        if (_uRoot == null) return;
        _uLog = log;
        _uMyName = myName ?? "";

        // Shown only if the caller allows it, Visible is set, and a log exists. Hiding also drops
        // input focus so typed keys stop going into the field.
        bool shown = show && Visible && log != null;
        if (_uRoot.gameObject.activeSelf != shown)
        {
            _uRoot.gameObject.SetActive(shown);
            if (!shown) Deactivate(_uInput);
        }
        if (!shown) { _inputFocused = false; return; }

        // A change of touch mode or screen-height scale resizes fonts and clears both layout keys,
        // so rows and tabs are measured again at the new size.
        if (_uBig != Big || _uScale != InputScale)
        {
            _uBig = Big;
            _uScale = InputScale;
            _uTabsKey = "";
            _uRowsKey = "";
            _uChannel.fontSize = FieldFont;
            _uInput.pointSize = FieldFont;
            _uSearch.pointSize = FieldFont;
            _uTarget.Label.fontSize = WhisperFont;
            _uSend.Label.fontSize = WhisperFont;
        }

        // Layout runs bottom-up inside bounds: the input row sits Pad above the bottom edge, and
        // the tab row sits TabGap above that; the log fills what is left.
        Rect bounds = Bounds;
        float x = bounds.x + Pad;
        float width = bounds.width - Pad * 2f;
        float inputRowY = bounds.yMax - Pad - InputHeight;
        float tabY = inputRowY - TabGap - TabHeight;

        UiPlace.At(_uFrame.rectTransform, bounds);

        // The log, its scrollbar and the divider line exist only when the body shows; on the
        // System tab or at size 2 only the tab row remains.
        bool body = !BodyHidden;
        SetActive(_uViewport, body);
        SetActive(_uScrollbar, body);
        SetActive(_uRule.rectTransform, body);

        if (body)
        {
            // Tab Riêng chưa chọn người thì tự mở cuộc với người nhắn gần nhất.
            if (_filter == ChatChannel.Whisper && _privateTarget.Length == 0)
            {
                // May return "". In that case no jump is requested and the whisper view is
                // filtered by an empty target.
                _privateTarget = log.LastWhisperFrom(_uMyName);
                log.MarkReadFrom(_privateTarget);
                if (_privateTarget.Length > 0) _jumpToBottom = true;
            }
            // _shown is refilled every tick for the current tab and whisper partner.
            log.CopyTo(_shown, _filter, _privateTarget, _uMyName);
            float logTop = bounds.y + Pad;
            // The log runs from Pad below the top to Pad above the tabs, less the scrollbar width
            // and a 2 px gap. Collapsed on desktop: 142 tall, tabs at y + 84, so the view is 84 −
            // 12 = 72 px, which is CollapsedRows × RowHeight.
            Rect view = new Rect(x, logTop, width - ScrollbarWidth - 2f, tabY - Pad - logTop);
            UiPlace.At(_uViewport, view);
            UiPlace.At(_uScrollbar, new Rect(x + width - ScrollbarWidth, logTop, ScrollbarWidth, view.height));
            SyncRows(view);

            // The divider line sits 3 px above the tab row.
            UiPlace.At(_uRule.rectTransform, new Rect(x, tabY - 3f, width, 1f));
        }
        // With the body hidden, the tabs drop to the bottom row that the input row would use.
        SyncTabs(log, x, body ? tabY : bounds.yMax - Pad - TabHeight, width, bounds);
        SyncReply(log, bounds);
        SyncInputRow(log, x, inputRowY, bounds, body);
        SyncVipGlow();
        // Read after layout so RequestSend sees this frame's focus state.
        _inputFocused = _uInput.isFocused;
    }

    /// <summary>
    /// Skips SetActive when the state already matches, so it avoids repeated enable or disable work
    /// every frame.
    /// </summary>
    static void SetActive(Component c, bool active)
    {
        if (c.gameObject.activeSelf != active) c.gameObject.SetActive(active);
    }

    /// <summary>Bỏ chọn ô nhập nếu đang được chọn.</summary>
    static void Deactivate(TMP_InputField field)
    {
        // Dropping focus here keeps keystrokes out of a field that is no longer visible.
        if (field != null && field.isFocused) field.DeactivateInputField(false);
    }

    void SyncRows(Rect view)
    {
        // Rows are 4 px narrower than the viewport and start at x = 2, leaving 2 px on each side.
        float contentWidth = view.width - 4f;
        string tail = _shown.Count > 0 ? ChatLog.Format(_shown[_shown.Count - 1], _uMyName) : "";
        // Rows are re-laid only when one of these changes: line count, view size, tab, whisper
        // target, own name, or the formatted text of the last line.
        string key = _shown.Count + "|" + (int)contentWidth + "|" + (int)view.height
            + "|" + _filter + "|" + _privateTarget + "|" + _uMyName + "|" + tail;
        if (key == _uRowsKey) return;
        _uRowsKey = key;

        // y is the running offset from the content top; each row is placed at −y because the
        // pivots are at the top.
        float y = 0f;
        for (int i = 0; i < _shown.Count; i++)
        {
            ChatLog.Line line = _shown[i];
            URow row = Row(i);
            Color color = ChatLog.IsMine(line, _uMyName) ? Brighten(ColorOf(line.Channel)) : ColorOf(line.Channel);
            string text = ChatLog.Format(line, _uMyName);
            // Dòng hệ thống không kèm huy hiệu VIP.
            int vipAt = line.Vip > 0 && line.Channel != ChatChannel.System ? ChatLog.TagOf(line).Length : -1;
            // A line with an item gets the item's quality colour as the link tint; other lines
            // pass null.
            string colorTag = line.HasItem ? ColorUtility.ToHtmlStringRGB(ItemView.QualityColor(ItemSlot(line))) : null;
            string rich = ChatRichText.Build(text, ColorUtility.ToHtmlStringRGB(color), vipAt, colorTag);
            UiText.Set(row.Text, rich);

            // A row is at least 18 px, or 26 px with an item, and grows to fit wrapped text at the
            // content width.
            float height = Mathf.Max(line.HasItem ? ItemRowHeight : RowHeight,
                                     row.Text.GetPreferredValues(rich, contentWidth, 0f).y);
            row.Rt.anchoredPosition = new Vector2(2f, -y);
            row.Rt.sizeDelta = new Vector2(contentWidth, height);
            // Ties the click back to this line's index in _shown; OnRow checks the bounds again.
            row.Click.Index = i;
            if (!row.Rt.gameObject.activeSelf) row.Rt.gameObject.SetActive(true);
            PlaceVip(row, line, vipAt);
            y += height;
        }
        // Leftover pooled rows from a longer earlier view are hidden.
        for (int i = _shown.Count; i < _uRows.Count; i++)
            if (_uRows[i].Rt.gameObject.activeSelf) _uRows[i].Rt.gameObject.SetActive(false);

        // Content is at least as tall as the view, plus 4 px of bottom padding. Three plain rows
        // give 54 + 4 = 58, which is less than 72, so the content stays 72 and the scroll range is
        // 0.
        float maxScroll = Mathf.Max(view.height, y + 4f);
        _uContent.sizeDelta = new Vector2(0f, maxScroll);
        StickToBottomUgui(maxScroll - view.height);
    }

    URow Row(int index)
    {
        // Creates rows up to and including index, naming each by its pool position.
        while (_uRows.Count <= index)
        {
            TextMeshProUGUI label = UiText.Make(_uContent, "Row" + _uRows.Count, 14f, Color.white, TextAlignmentOptions.TopLeft, bold: true);
            label.textWrappingMode = TextWrappingModes.Normal;
            label.richText = true;
            // Rows render inline sprites from UiText.Emotes, and raycasting is on so UiClick
            // receives taps.
            label.spriteAsset = UiText.Emotes;
            label.raycastTarget = true;
            RectTransform rt = label.rectTransform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            UiClick click = label.gameObject.AddComponent<UiClick>();
            click.Clicked = OnRow;

            // Huy hiệu VIP là nhãn con cỡ cố định 20px, ẩn cho tới khi dòng cần.
            TextMeshProUGUI vip = UiText.Make(rt, "Vip", 14f, Color.white, TextAlignmentOptions.Center, bold: true);
            // The badge shows a fixed "V" glyph at 20 × 20; PlaceVip moves it, tints it and sets
            // its material.
            vip.text = "V";
            vip.rectTransform.anchorMin = new Vector2(0f, 1f);
            vip.rectTransform.anchorMax = new Vector2(0f, 1f);
            vip.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            vip.rectTransform.sizeDelta = new Vector2(20f, 20f);
            vip.gameObject.SetActive(false);

            _uRows.Add(new URow { Rt = rt, Text = label, Vip = vip, Click = click });
        }
        return _uRows[index];
    }

    /// <summary>
    /// Đặt huy hiệu VIP vào giữa ký tự đánh dấu trong dòng; vipAt âm thì ẩn.
    /// </summary>
    void PlaceVip(URow row, ChatLog.Line line, int vipAt)
    {
        // A negative vipAt means this line has no badge; the pooled badge is hidden.
        if (vipAt < 0) { if (row.Vip.gameObject.activeSelf) row.Vip.gameObject.SetActive(false); return; }

        // Forces TMP to rebuild now, so textInfo matches the rich text just set and not the text
        // from an earlier use of this row.
        row.Text.ForceMeshUpdate();
        int at = ChatRichText.VipCharIndex(vipAt);
        var info = row.Text.textInfo;
        // If the marker index is past the rendered characters, the badge is hidden instead of read
        // out of range.
        if (at >= info.characterCount) { row.Vip.gameObject.SetActive(false); return; }
        TMP_CharacterInfo c = info.characterInfo[at];
        // The badge is centred on the marker character's box. That box is in the label's local
        // space, whose top-left pivot matches the badge's top-left anchor.
        row.Vip.rectTransform.anchoredPosition = (c.bottomLeft + c.topRight) * 0.5f;

        Color color = VipColor(line.Vip);
        // The glyph is the level colour lifted 25% toward white; the outline carries the full
        // colour.
        row.Vip.color = Color.Lerp(color, Color.white, 0.25f);
        // Quầng sáng dùng vật liệu riêng theo mức VIP.
        row.Vip.fontSharedMaterial = VipGlow(line.Vip);
        row.Vip.gameObject.SetActive(true);
    }

    /// <summary>
    /// Mỗi mức VIP giữ một bản vật liệu có viền quầng, chỉ khác màu.
    /// </summary>
    Material VipGlow(int level)
    {
        // The cached material is reused unless Unity has destroyed it, in which case it is
        // rebuilt.
        if (_uVipGlow.TryGetValue(level, out Material material) && material != null) return material;
        material = new Material(UiText.Bold.material) { name = "Melbedor Vip " + level };
        material.EnableKeyword("OUTLINE_ON");
        material.SetFloat("_OutlineWidth", 0.5f);
        material.SetFloat("_FaceDilate", 0.25f);
        material.SetColor("_OutlineColor", VipColor(level));
        // Recomputes TMP shader ratios after the outline and dilate changes so the glow renders at
        // the intended width.
        TMPro.ShaderUtilities.UpdateShaderRatios(material);
        _uVipGlow[level] = material;
        return material;
    }

    /// <summary>Thở chậm, chỉ đổi alpha quầng và chạy khi chat mở.</summary>
    void SyncVipGlow()
    {
        if (_uVipGlow.Count == 0) return;
        // Outline alpha breathes between 0.35 and 0.65 on a sine of unscaled time. At 3.5 rad/s
        // one cycle is about 1.8 s. Only the alpha changes; the hue stays the level colour.
        float breath = 0.35f + 0.30f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3.5f));
        foreach (var glow in _uVipGlow)
        {
            Color color = VipColor(glow.Key);
            glow.Value.SetColor("_OutlineColor", new Color(color.r, color.g, color.b, breath));
        }
    }

    void StickToBottomUgui(float maxScroll)
    {
        // Negative ranges are clamped to 0 so a view with less content than space counts as fully
        // scrolled.
        if (maxScroll < 0f) maxScroll = 0f;
        // Any change in line count counts as growth, including a shrink after a tab switch.
        bool grew = _shown.Count != _lastShownCount;
        // Dùng thang cuộn của lần trước: dòng mới đã làm thang lớn lên trước
        // khi kịp cuộn.
        bool nearBottom = _lastMaxScroll <= 0f
            || _uScroll.verticalNormalizedPosition * _lastMaxScroll <= RowHeight;
        _lastShownCount = _shown.Count;
        _lastMaxScroll = maxScroll;
        // Yêu cầu nhảy xuống đáy giữ đến khi có nội dung để cuộn.
        if (_jumpToBottom)
        {
            // A normalized position of 0 is the bottom. The request stays set while the range is
            // 0, so a tab opened before its rows exist still lands at the bottom once they do.
            _uScroll.verticalNormalizedPosition = 0f;
            if (maxScroll > 0f) _jumpToBottom = false;
            return;
        }
        // Dòng mới chỉ kéo xuống cuối khi đang ở gần cuối; người chơi
        // kéo lên xem thì được xem yên.
        if (grew && nearBottom) _uScroll.verticalNormalizedPosition = 0f;
    }

    static SlotView ItemSlot(ChatLog.Line line)
    {
        // The chat link only carries kind, id and durability, so the quantity shown is always 1.
        return new SlotView { Kind = line.Item.Kind, Id = line.Item.ItemId, Quantity = 1, Durability = line.Item.Durability };
    }

    void OnRow(int index)
    {
        // Guards against a click index left over from an earlier, longer list.
        if (index < 0 || index >= _shown.Count || index >= _uRows.Count) return;
        ChatLog.Line line = _shown[index];
        URow row = _uRows[index];
        Rect bounds = Bounds;
        if (line.HasItem)
        {
            _itemLine = line;
            _itemAnchor = ItemAnchor(row);
            // A click on the same link closes the popup; a click on a different link keeps it open
            // and moves it there.
            _itemOpen = !_itemOpen || !_itemAnchor.Equals(_itemOpenAnchor);
            _itemOpenAnchor = _itemAnchor;
            return;
        }
        // Menu tên mở từ dòng được bấm, rộng bằng khung chat.
        string speaker = ChatLog.SpeakerOf(line);
        // No menu for lines without a speaker, for your own lines, or for System lines.
        if (speaker.Length <= 0 || ChatLog.IsMine(line, _uMyName) || line.Channel == ChatChannel.System) return;
        Rect g = GuiRect(row.Rt);
        // The menu spans the chat width from the clicked row's top down to the chat's bottom edge.
        _nameMenu.Toggle(speaker, new Rect(bounds.x + 6f, g.y, bounds.width, Mathf.Max(0f, bounds.yMax - g.y)));
    }

    static Rect ItemAnchor(URow row)
    {
        // Falls back to the whole row rect when the text has no link or the link indices are out
        // of range.
        Rect g = GuiRect(row.Rt);
        TMP_TextInfo info = row.Text.textInfo;
        if (info.linkCount == 0) return g;
        // Only the first link in the line is used as the anchor.
        TMP_LinkInfo link = info.linkInfo[0];
        int first = link.linkTextfirstCharacterIndex;
        int last = first + link.linkTextLength - 1;
        if (first < 0 || last >= info.characterCount) return g;
        TMP_CharacterInfo start = info.characterInfo[first];
        TMP_CharacterInfo end = info.characterInfo[last];
        Vector2 a = GuiPoint(row.Rt.TransformPoint(new Vector3(start.bottomLeft.x, start.topLeft.y, 0f)));
        Vector2 b = GuiPoint(row.Rt.TransformPoint(new Vector3(end.topRight.x, end.bottomRight.y, 0f)));
        // A link that wraps onto a second line is anchored from its start to the row's right edge.
        // The width is at least 8 and the height one row.
        float width = start.lineNumber == end.lineNumber ? b.x - a.x : g.xMax - a.x;
        return new Rect(a.x, a.y, Mathf.Max(8f, width), RowHeight);
    }

    static Vector2 GuiPoint(Vector3 screen)
    {
        float factor = UiScale.Factor;
        // Treats the point as screen pixels with the origin at the bottom-left, flips it to a
        // top-left origin and divides by the UI scale. With a screen height of 1080, factor 2 and
        // y = 1000, the result y is 40.
        return new Vector2(screen.x / factor, (Screen.height - screen.y) / factor);
    }

    static Rect GuiRect(RectTransform rt)
    {
        // World corners come in the order bottom-left, top-left, top-right, bottom-right; indices
        // 1 and 3 give the top-left and bottom-right corners.
        rt.GetWorldCorners(Corners);
        Vector2 min = GuiPoint(Corners[1]);
        Vector2 max = GuiPoint(Corners[3]);
        return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
    }

    void SyncTabs(ChatLog log, float x, float y, float width, Rect bounds)
    {
        // Nút mở rộng là hình bình hành, nên phần dành cho tab trừ thêm độ
        // nghiêng.
        float toggleWidth = Sz(28f);
        // The toggle's width, a 4 px gap and one slant are taken off. A full 408 px row on desktop
        // leaves 408 − 28 − 4 − 7 = 369 for tabs.
        float tabsWidth = width - toggleWidth - 4f - TabSlant;

        string[] labels = new string[Tabs.Length];
        for (int i = 0; i < Tabs.Length; i++)
        {
            ChatChannel? channel = Tabs[i];
            string label = channel.HasValue ? ChatLog.ChannelName(channel.Value) : Loc.T("Tất cả");
            int unread = channel.HasValue ? log.Unread(channel.Value) : log.UnreadTotal();
            // Unread counts appear on every tab but the one being viewed; counts of 100 or more
            // show as 99+.
            if (!Same(channel, _filter) && unread > 0) label += " " + (unread > 99 ? "99+" : unread.ToString());
            labels[i] = label;
        }

        // Tab geometry is recomputed only when labels, position or the selected tab change.
        // Colours below update every frame for blinking.
        string key = string.Join("|", labels) + "|" + x + "|" + y + "|" + width + "|" + _filter;
        if (key != _uTabsKey)
        {
            _uTabsKey = key;
            LayoutTabs(labels, x, y, tabsWidth);

            Rect rowRect = new Rect(bounds.xMax - Pad - toggleWidth, y, toggleWidth, TabHeight);
            UiPlace.At(_uToggleFace.rectTransform, rowRect);
            _uToggleFace.Slant = TabSlant;
            UiPlace.At((RectTransform)_uToggle.transform, rowRect);
        }
        // Dấu 10x8: tam giác khi thu gọn hoặc mở rộng, gạch ngang khi ẩn thân.
        Vector2 mark = new Vector2(Sz(10f), Sz(8f));
        RectTransform arrowRt = _uToggleArrow.rectTransform;
        // Both marks are centred in the toggle, 10 × 8 scaled. The bar is 3 px tall.
        arrowRt.anchorMax = arrowRt.anchorMin = arrowRt.pivot = new Vector2(0.5f, 0.5f);
        arrowRt.anchoredPosition = Vector2.zero;
        arrowRt.sizeDelta = mark;
        // The arrow points up when collapsed, inviting expansion, and down when expanded; at size
        // 2 only the bar shows.
        _uToggleArrow.Direction = _size == 0 ? UiTriangle.Dir.Up : UiTriangle.Dir.Down;
        SetActive(_uToggleArrow, _size != 2);
        RectTransform barRt = _uToggleBar.rectTransform;
        barRt.anchorMax = barRt.anchorMin = barRt.pivot = new Vector2(0.5f, 0.5f);
        barRt.anchoredPosition = Vector2.zero;
        barRt.sizeDelta = new Vector2(mark.x, 3f);
        SetActive(_uToggleBar, _size == 2);

        for (int i = 0; i < Tabs.Length; i++)
        {
            ChatChannel? channel = Tabs[i];
            int unread = channel.HasValue ? log.Unread(channel.Value) : log.UnreadTotal();
            bool active = Same(channel, _filter);
            Color fill = TabFill;
            if (active) fill = TabActive;
            else if (unread > 0 && Nudges(channel))
            {
                Color lit = Blink(0.55f, 1f);
                // The blink colour multiplies the base fill per channel, keeping the fill's alpha.
                fill = new Color(TabFill.r * lit.r, TabFill.g * lit.g, TabFill.b * lit.b, TabFill.a);
            }
            _uTabs[i].Face.color = fill;
            _uTabs[i].Label.color = active ? TabActiveText : TabText;
        }
    }

    void LayoutTabs(string[] labels, float x, float y, float tabsWidth)
    {
        // Đo chữ trước khi chia chỗ; không vừa thì giảm cỡ chữ, tối thiểu 11.
        float[] widths = new float[Tabs.Length];
        float sum = 0f;
        float size = TabFont;
        // The font drops 1 pt at a time until the labels fit or the size reaches 11. With the
        // desktop TabFont of 12 there is at most one step.
        while (true)
        {
            sum = 0f;
            for (int i = 0; i < Tabs.Length; i++)
            {
                _uTabs[i].Label.fontSize = size;
                widths[i] = _uTabs[i].Label.GetPreferredValues(labels[i]).x + 10f;
                sum += widths[i];
            }
            if (sum <= tabsWidth || size <= 11f) break;
            size -= 1f;
        }

        // Thừa chỗ thì chia đều; vẫn không vừa thì co theo tỷ lệ.
        float extra = (tabsWidth - sum) / Tabs.Length;
        float scale = sum > tabsWidth ? tabsWidth / sum : 1f;
        float cursor = x;
        for (int i = 0; i < Tabs.Length; i++)
        {
            widths[i] = extra > 0f ? widths[i] + extra : widths[i] * scale;
            UTab t = _uTabs[i];
            UiText.Set(t.Label, labels[i]);
            // Mặt tab rộng thêm độ nghiêng; vùng bấm lùi vào nửa độ nghiêng.
            UiPlace.At(t.Face.rectTransform, new Rect(cursor, y, widths[i] + TabSlant - 2f, TabHeight));
            t.Face.Slant = TabSlant;
            UiPlace.At((RectTransform)t.Hit.transform, new Rect(cursor + TabSlant * 0.5f, y, widths[i] - 2f, TabHeight));
            cursor += widths[i];
        }
    }

    void OnTab(int index)
    {
        ChatChannel? channel = Tabs[index];
        _filter = channel;
        // Switching tabs always scrolls to the newest line and marks that tab read; _uLog is null
        // until the first tick.
        _jumpToBottom = true;
        _uLog?.MarkRead(channel);
        // Kênh gửi theo tab đang xem, trừ tab Tất cả và Hệ thống.
        if (channel.HasValue && channel.Value != ChatChannel.System) _sendChannel = channel.Value;
    }

    void SyncReply(ChatLog log, Rect bounds)
    {
        // The reply button shows only while whispers are unread and the last sender is known.
        string person = log.Unread(ChatChannel.Whisper) > 0 ? log.LastWhisperFrom(_uMyName) : "";
        SetActive(_uReply.Root, person.Length > 0);
        if (person.Length == 0) return;

        _uReplyFrom = person;
        string text = "↩ " + person;
        UiText.Set(_uReply.Label, text);
        // Width fits the label plus 20 px, at most 20 px narrower than the chat.
        float width = Mathf.Min(bounds.width - 20f, _uReply.Label.GetPreferredValues(text).x + 20f);
        // The button sits Pad above the chat's top edge, in the band that ContainsMouse adds.
        float y = bounds.y - ReplyHeight - Pad;
        // Trên màn cảm ứng khi có thông báo thì nút dạt sang trái điểm giữa;
        // còn lại canh giữa phía trên khung chat.
        Rect rect = TouchMenu.Wanted && NoticeShowing
            ? new Rect(bounds.center.x - ReplyGap * 0.5f - width, y, width, ReplyHeight)
            : new Rect(bounds.x + (bounds.width - width) * 0.5f, y, width, ReplyHeight);
        UiPlace.At(_uReply.Root, rect);
        // The fill blinks and the cream label is multiplied by the same colour so both pulse
        // together.
        Color lit = Blink(0.65f, 1f);
        _uReply.Image.color = lit;
        Color c = UiSkin.CreamText;
        _uReply.Label.color = new Color(c.r * lit.r, c.g * lit.g, c.b * lit.b, c.a);
    }

    void OnReply()
    {
        // Handlers can fire before the first tick sets _uLog; nothing happens then.
        if (_uLog == null || _uReplyFrom.Length == 0) return;
        BeginWhisper(_uLog, _uReplyFrom);
        _uLog.MarkRead(ChatChannel.Whisper);
    }

    void SyncInputRow(ChatLog log, float x, float y, Rect bounds, bool body)
    {
        SetActive(_uChannel, body);
        SetActive(_uInput, body);
        SetActive(_uEmoteButton.Root, body);

        // The target button shows only when sending to Whisper, even if another tab is being
        // viewed.
        bool whisper = body && _sendChannel == ChatChannel.Whisper;
        SetActive(_uTarget.Root, whisper);

        // Nút Gửi chỉ hiện trên màn cảm ứng.
        bool showSend = body && TouchMenu.Wanted;
        SetActive(_uSend.Root, showSend);

        if (!body)
        {
            SetActive(_uEmotePicker, false);
            SetActive(_uEmoteDismiss, false);
            SetActive(_uTargetList, false);
            return;
        }

        // The channel label takes 62 px, scaled on touch, and ends with an arrow glyph.
        const float channelWidth = 62f;
        UiPlace.At(_uChannel.rectTransform, Fit(new Rect(x, y, Sz(channelWidth), InputHeight)));
        UiText.Set(_uChannel, ChatLog.ChannelName(_sendChannel) + " ▸");

        float targetWidth = whisper ? Sz(112f) : 0f;
        if (whisper)
        {
            UiPlace.At(_uTarget.Root, Fit(new Rect(x + Sz(channelWidth), y, targetWidth, InputHeight)));
            // Names over 13 characters are cut to 12 plus an ellipsis, so a 14-letter name becomes
            // its first 12 letters and "…".
            string n = _privateTarget.Length > 0 ? _privateTarget : Loc.T("chọn người…");
            if (n.Length > 13) n = n.Substring(0, 12) + "…";
            UiText.Set(_uTarget.Label, n);
        }

        // The input starts after the channel label, and after the target button plus a 4 px gap
        // when whispering.
        float inputX = x + Sz(channelWidth) + targetWidth + (targetWidth > 0f ? 4f : 0f);
        // The input takes what remains after the Send button on touch and the emote button with
        // its gap. On a 420 px desktop frame without whisper that is 420 − 12 − 62 − 36 = 310.
        float inputWidth = bounds.xMax - Pad - inputX
            - (showSend ? Sz(52f) : 0f)
            - (EmoteButtonSize + 4f);
        UiPlace.At((RectTransform)_uInput.transform, Fit(new Rect(inputX, y, inputWidth, InputHeight)));

        Rect emoteButton = Fit(new Rect(inputX + inputWidth + 4f, y, EmoteButtonSize, InputHeight));
        UiPlace.At(_uEmoteButton.Root, emoteButton);
        float icon = Sz(16f);
        RectTransform iconRt = _uEmoteIcon.rectTransform;
        iconRt.anchorMin = iconRt.anchorMax = iconRt.pivot = new Vector2(0.5f, 0.5f);
        iconRt.anchoredPosition = Vector2.zero;
        iconRt.sizeDelta = new Vector2(icon, icon);

        if (showSend)
            UiPlace.At(_uSend.Root, Fit(new Rect(bounds.xMax - Pad - Sz(48f), y, Sz(48f), InputHeight)));

        // Copied without notify so onValueChanged does not write the same text back into _draft;
        // the caret moves to the end.
        if (_uInput.text != _draft)
        {
            _uInput.SetTextWithoutNotify(_draft);
            _uInput.MoveTextEnd(false);
        }
        // Focus is applied here, not in the handler that asked for it, because the field is
        // positioned and active only at this point.
        if (_uFocusInput)
        {
            _uFocusInput = false;
            _uInput.ActivateInputField();
            _uInput.MoveTextEnd(false);
        }

        SyncEmotePicker(bounds, y);
        // The list anchors at the target button, at least 220 px wide on touch or 160 on desktop;
        // SyncTargetList widens it to 200 if needed.
        SyncTargetList(log, new Rect(x + Sz(channelWidth), y, Mathf.Max(targetWidth, Big ? 220f : 160f), InputHeight), whisper);
    }

    void OnSubmit()
    {
        // Enter khi danh sách người nhận đang mở thì không gửi.
        if (!_targetListOpen && HasDraft) _sendRequested = true;
        // Focus is asked for again after every submit, so the field is reactivated on the next
        // tick.
        _uFocusInput = true;
    }

    void OnTargetButton()
    {
        _targetListOpen = !_targetListOpen;
        // Mở danh sách thì đóng bảng biểu tượng và xoá ô tìm.
        if (!_targetListOpen) return;
        _emoteOpen = false;
        _targetSearch = "";
        _uFocusSearch = true;
    }

    char SwallowShortcut(string text, int index, char added)
    {
        // Only letter keys are swallowed. Within 0.25 s of OpenByKey with T, a typed 't' or 'T' is
        // dropped; other characters pass.
        if (Time.unscaledTime < _swallowKeyUntil
            && _swallowKey >= KeyCode.A && _swallowKey <= KeyCode.Z
            && char.ToUpperInvariant(added) == (char)('A' + _swallowKey - KeyCode.A))
        {
            // Returning '\0' from onValidateInput makes the field discard the character.
            return '\0';
        }
        return added;
    }

    /// <summary>
    /// Bảng biểu tượng tám cột ở góc phải, ngay trên hàng nhập; vùng bấm
    /// phủ khung chat để bấm ra ngoài bảng thì đóng.
    /// </summary>
    void SyncEmotePicker(Rect bounds, float inputRowY)
    {
        // Picker and dismiss area show and hide together.
        SetActive(_uEmotePicker, _emoteOpen);
        SetActive(_uEmoteDismiss, _emoteOpen);
        if (!_emoteOpen) return;

        // The dismiss area covers the whole chat frame so any click outside the cells closes the
        // picker.
        UiPlace.At((RectTransform)_uEmoteDismiss.transform, bounds);
        Rect rect = EmotePickerRect(bounds, inputRowY);
        UiPlace.At(_uEmotePicker, rect);

        // Icons fill 75% of a cell. On desktop a cell is 26 px, drawn at 24, so the icon is 18 px.
        float icon = Mathf.Round((EmoteCell - 2f) * 0.75f);
        for (int i = 0; i < _uEmoteCells.Count; i++)
        {
            // Cells go in rows of EmoteColumns: index 9 sits at column 1 of row 1. The pitch is
            // EmoteCell and each cell is drawn 2 px smaller, inside a 4 px inset.
            Rect cell = new Rect(4f + (i % EmoteColumns) * EmoteCell, 4f + (i / EmoteColumns) * EmoteCell,
                                 EmoteCell - 2f, EmoteCell - 2f);
            UiPlace.At(_uEmoteCells[i], cell);
            var iconRt = (RectTransform)_uEmoteCells[i].Find("Icon");
            iconRt.anchorMax = iconRt.anchorMin = iconRt.pivot = new Vector2(0.5f, 0.5f);
            iconRt.anchoredPosition = Vector2.zero;
            iconRt.sizeDelta = new Vector2(icon, icon);
        }
    }

    void PickEmote(int index)
    {
        string token = ChatEmotes.Token(index);
        // The token is appended only if the draft stays within 100 characters, the input limit;
        // the picker closes either way.
        if (_draft.Length + token.Length <= 100) _draft += token;
        _emoteOpen = false;
        // On touch the field is not refocused after picking.
        if (!TouchMenu.Wanted) _uFocusInput = true;
    }

    void SyncTargetList(ChatLog log, Rect anchor, bool whisper)
    {
        bool show = whisper && _targetListOpen;
        SetActive(_uTargetList, show);
        // Dropping search focus when the list hides keeps typing out of a hidden box.
        if (!show) { Deactivate(_uSearch); return; }

        log.CopyWhisperPartners(_partners, _uMyName, MaxPartners);
        BuildTargetRows(log, _uMyName);

        float row = Big ? 32f : 20f;
        float width = Mathf.Max(anchor.width, 200f);
        float gap = Big ? 12f : 4f;
        // Height covers padding, the search field, a gap and at least one row. On desktop with
        // three candidates: 12 + 24 + 4 + 3 × 20 = 100.
        float height = 12f + InputHeight + gap + Mathf.Max(1, _targetRows.Count) * row;
        // The list opens upward, 2 px above the input row.
        Rect rect = new Rect(anchor.x, anchor.y - height - 2f, width, height);
        UiPlace.At(_uTargetList, rect);
        float inner = width - 12f;
        UiPlace.At((RectTransform)_uSearch.transform, Fit(new Rect(6f, 6f, inner, InputHeight)));
        if (_uSearch.text != _targetSearch) _uSearch.SetTextWithoutNotify(_targetSearch);
        if (_uFocusSearch) { _uFocusSearch = false; _uSearch.ActivateInputField(); }

        float yy = 6f + InputHeight + gap;
        bool empty = _targetRows.Count == 0;
        SetActive(_uTargetEmpty, empty);
        if (empty)
        {
            UiPlace.At(_uTargetEmpty.rectTransform, new Rect(6f, yy, inner, row));
            // The text depends on the search: a typed name that matched nobody, or an empty list
            // with a hint to type a name and press Enter.
            UiText.Set(_uTargetEmpty, _targetSearch.Length > 0
                ? Loc.T("Người này không tồn tại.")
                : Loc.T("Chưa có bạn nào và chưa nhắn riêng với ai. Gõ tên rồi Enter."));
        }
        for (int i = 0; i < _targetRows.Count; i++)
        {
            // Buttons are created as needed, each capturing its slot number; PickTarget resolves
            // the slot against the current rows.
            while (_uTargetRows.Count <= i)
            {
                int slot = _uTargetRows.Count;
                UiButtonParts r = UiControls.Button(_uTargetList, "Who" + slot, "", WhisperFont, () => PickTarget(slot));
                r.Label.overflowMode = TextOverflowModes.Ellipsis;
                _uTargetRows.Add(r);
            }
            TargetRow candidate = _targetRows[i];
            int unread = log.UnreadFrom(candidate.Name);
            string label = candidate.Name + (unread > 0 ? "  (" + unread + ")" : "");
            // Friends get a star prefix and unread senders a count in brackets.
            if (candidate.Friend) label = "★ " + label;
            UiButtonParts entry = _uTargetRows[i];
            SetActive(entry.Root, true);
            UiPlace.At(entry.Root, new Rect(6f, yy, inner, row - 2f));
            UiText.Set(entry.Label, label);
            entry.Label.fontSize = WhisperFont;
            // Người có tin chưa đọc thì nút nhấp nháy.
            entry.Image.color = unread > 0 ? Blink(0.70f, 1f) : Color.white;
            yy += row;
        }
        // Surplus buttons from a longer earlier list are hidden.
        for (int i = _targetRows.Count; i < _uTargetRows.Count; i++)
            SetActive(_uTargetRows[i].Root, false);
    }

    void PickTarget(int slot)
    {
        // Ignores a slot left over after the list shrank.
        if (slot < 0 || slot >= _targetRows.Count) return;
        Choose(_uLog, _targetRows[slot].Name);
    }

    public void DrawOverlays()
    {
        // The immediate-mode pass draws the name menu first, then the item popup, and closes both
        // on a click outside the chat that is not over the item box.
        if (!Visible) return;
        Rect bounds = Bounds;
        DrawNameMenu();
        DrawItemPopup(bounds);
        // Bấm ra ngoài khung chat thì khép menu tên và hộp vật phẩm.
        if ((_nameMenu.Visible || _itemOpen) && !UnderItemBox && GuiShield.EatOutside(bounds))
        {
            _nameMenu.Close();
            _itemOpen = false;
        }
    }

    /// <summary>Khung chat và hai lớp lơ lửng riêng của nó.</summary>
    public bool OverlayOwns(UnityEngine.Vector2 gui)
    {
        // Claims a point only while one of its overlays is open; then the whole chat frame counts
        // as well as the menu and popup areas.
        if (!Visible || (!_nameMenu.Visible && !_itemOpen)) return false;
        if (Bounds.Contains(gui)) return true;
        if (_nameMenu.Visible && _nameMenu.Area.Contains(gui)) return true;
        return _itemOpen && ItemInfoPopup.LayerRect.Contains(gui);
    }

    /// <summary>Chế độ màn cảm ứng dùng nút và chữ to hơn.</summary>
    static bool Big => TouchMenu.Wanted;

    /// <summary>
    /// Hệ số cho màn cảm ứng: 1.2 ở chiều cao 500, tăng lên 1.5 ở 700.
    /// </summary>
    static float MobileScale => 1.5f * Mathf.Lerp(0.8f, 1.0f, Mathf.InverseLerp(500f, 700f, UiScale.Height));

    /// <summary>Giữ nguyên trên máy tính; nhân MobileScale và làm tròn trên màn cảm ứng.</summary>
    static float Sz(float desktop) => Big ? Mathf.Round(desktop * MobileScale) : desktop;

    /// <summary>Rộng 420px; mở rộng dùng cùng bề rộng.</summary>
    static float CollapsedWidth => Sz(420f);
    /// <summary>
    /// The expanded size changes only the height; the width stays the same.
    /// </summary>
    static float ExpandedWidth => CollapsedWidth;
    /// <summary>
    /// The tab row is as tall as the reply button, 22 px scaled.
    /// </summary>
    static float TabHeight => Sz(ReplyHeight);
    static float TabGap => Sz(6f);
    static float InputHeight => Sz(24f);
    /// <summary>
    /// 1 on desktop, so the field and font sizes derived from it stay at their base values there.
    /// </summary>
    static float InputScale => Big ? MobileScale : 1f;
    /// <summary>
    /// 12 on desktop; LayoutTabs may shrink it toward 11.
    /// </summary>
    static int TabFont => Mathf.RoundToInt(Sz(12f));

    /// <summary>Độ nghiêng mép tab.</summary>
    static float TabSlant => Sz(7f);
    /// <summary>
    /// A 32 px square on desktop, scaled on touch.
    /// </summary>
    static float EmoteButtonSize => Sz(32f);

    /// <summary>Ô biểu tượng: 26px, lớn hơn trên màn cảm ứng.</summary>
    static float EmoteCell => Big ? Mathf.Round(ItemRowHeight * 1.25f) : ItemRowHeight;

    /// <summary>Hai hàng tám ô, ngay trên hàng nhập ở góc phải.</summary>
    Rect EmotePickerRect(Rect bounds, float inputRowY)
    {
        // Two rows of EmoteColumns hold exactly the 16 cells BuildEmotePicker creates.
        int rows = 2;
        float width = EmoteCell * EmoteColumns + 8f;
        float height = EmoteCell * rows + 8f;
        // Right-aligned with the frame and 2 px above the input row. On desktop it is 26 × 8 + 8 =
        // 216 wide and 26 × 2 + 8 = 60 tall.
        return new Rect(bounds.xMax - Pad - width, inputRowY - 2f - height, width, height);
    }

    void BuildTargetRows(ChatLog log, string myName)
    {
        // Friends come first, filtered by the search, leaving out your own name by exact
        // comparison. Partners follow unless a listed name already matches, ignoring case.
        _targetRows.Clear();
        if (_social != null)
        {
            for (int i = 0; i < _social.Friends.Count; i++)
            {
                string name = _social.Friends[i].Name;
                if (name != myName && Matches(name)) _targetRows.Add(new TargetRow { Name = name, Friend = true });
            }
        }
        for (int i = 0; i < _partners.Count; i++)
        {
            string name = _partners[i];
            if (!Matches(name)) continue;
            bool listed = false;
            for (int j = 0; j < _targetRows.Count && !listed; j++)
                listed = string.Equals(_targetRows[j].Name, name, System.StringComparison.OrdinalIgnoreCase);
            if (!listed) _targetRows.Add(new TargetRow { Name = name, Friend = false });
        }
    }

    bool Matches(string name)
    {
        // An empty search matches everyone; otherwise it is a case-insensitive substring match.
        if (_targetSearch.Length == 0) return true;
        return name.IndexOf(_targetSearch, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    void Choose(ChatLog log, string name)
    {
        // Picking a partner closes the list, clears the search, marks their messages read and
        // refocuses the input. _lastShownCount is set to −1 so the next layout counts as grown.
        _privateTarget = name;
        _jumpToBottom = true;
        _targetListOpen = false;
        _targetSearch = "";
        log?.MarkReadFrom(name);
        _lastShownCount = -1;
        _uFocusInput = true;
    }

    static Color VipColor(int level)
    {
        // Levels 5 to 11 have their own colours; any other level uses the default gold.
        switch (level)
        {
            case 5: return new Color(0.45f, 0.95f, 0.50f);
            case 6: return new Color(0.82f, 1.00f, 0.20f);
            case 7: return new Color(0.45f, 0.60f, 1.00f);
            case 8: return new Color(0.75f, 0.50f, 1.00f);
            case 9: return new Color(1.00f, 0.50f, 0.85f);
            case 10: return new Color(1.00f, 0.65f, 0.25f);
            case 11: return new Color(1.00f, 0.38f, 0.32f);
            default: return new Color(1.00f, 0.86f, 0.30f);
        }
    }

    public void Bind(SocialState social) => _social = social;

    public bool Expanded => _size == 1;
    /// <summary>null là tab Tất cả.</summary>
    public ChatChannel? Showing => _filter;
    public ChatChannel SendChannel => _sendChannel;
    public string PrivateTarget => _privateTarget;

    /// <summary>
    /// The System tab always hides the body, whatever the toggle size.
    /// </summary>
    private bool BodyHidden => _filter == ChatChannel.System || _size == 2;

    /// <summary>
    /// Expanded uses 40% of the safe height, at least 140, unless the body is hidden. Otherwise the
    /// height is built up: collapsed on desktop is 6 + 78 + 22 + 6 + 24 + 6 = 142, and body hidden
    /// is 6 + 22 + 6 + 6 = 40.
    /// </summary>
    private float Height => Expanded && !BodyHidden
        ? Mathf.Max(140f, HudLayout.Safe.height * ExpandedHeightFraction)
        : Pad + (BodyHidden ? 0f : 78f) + TabHeight + TabGap + (BodyHidden ? 0f : InputHeight) + Pad;

    /// <summary>
    /// Máy tính: sát mép trái, rộng tối đa nửa vùng an toàn. Màn cảm ứng:
    /// canh giữa trong làn dưới.
    /// </summary>
    public Rect Bounds
    {
        get
        {
            // On desktop the frame sits 2 px in from the safe left edge, at most half the safe
            // width, with its bottom at the content bottom.
            Rect safe = HudLayout.Safe;
            float height = Height;
            if (!Melbedor.Client.View.Framework.TouchMenu.Wanted)
                return new Rect(safe.x + 2, HudLayout.BottomOfContent(safe) - height, Mathf.Min(CollapsedWidth, safe.width * 0.5f), height);
            HudLayout.BottomLane(safe, out float left, out float right);
            // On touch the width is at least 260, otherwise the smaller of the compact-scaled 420
            // and the lane width.
            float width = Mathf.Max(260f, Mathf.Min(Mathf.Round(CollapsedWidth * HudLayout.Compact), right - left));
            // Centred in the safe area and clamped into the lane. Max(left, right − width) keeps
            // the clamp range valid when the frame is wider than the lane.
            return new Rect(Mathf.Clamp(safe.x + (safe.width - width) * 0.5f, left, Mathf.Max(left, right - width)), HudLayout.BottomOfContent(safe) - height, width, height);
        }
    }

    /// <summary>Mở sẵn cuộc Riêng với một người, đưa luôn ra chỗ sẽ gửi.</summary>
    public void BeginWhisper(ChatLog log, string targetName)
    {
        // Switches both the sending channel and the viewed tab to Whisper with the given person,
        // then opens and focuses the chat; a null name becomes "".
        _sendChannel = ChatChannel.Whisper;
        _privateTarget = targetName ?? "";
        _jumpToBottom = true;
        // Unlike Choose, this requires a non-null log.
        log.MarkReadFrom(_privateTarget);
        _filter = ChatChannel.Whisper;
        _targetListOpen = false;
        Open(log);
    }

    /// <summary>
    /// Mở chat bằng phím tắt; ký tự của phím đó bị nuốt trong 0.25 giây để
    /// không lọt vào ô nhập.
    /// </summary>
    public void OpenByKey(ChatLog log, KeyCode key)
    {
        // The window starts when the key opens the chat, so only a character arriving in the next
        // 0.25 s is dropped.
        Open(log);
        _swallowKey = key;
        _swallowKeyUntil = Time.unscaledTime + 0.25f;
    }

    public void Open(ChatLog log)
    {
        // Opening always requests input focus and marks the current tab read, passing null for the
        // All tab.
        Visible = true;
        _uFocusInput = true;
        log.MarkRead(_filter);
    }

    /// <summary>
    /// Nút trả lời hiện khi chat mở và có tin riêng chưa đọc.
    /// </summary>
    public bool ReplyShowing(ChatLog log, string myName) =>
        Visible && log.Unread(ChatChannel.Whisper) > 0 && log.LastWhisperFrom(myName).Length > 0;

    /// <summary>
    /// Chuột đang ở trên khung chat, dải 28px phía trên nó, hoặc hộp vật
    /// phẩm đang mở.
    /// </summary>
    public bool ContainsMouse(Vector2 mouse)
    {
        // The extra 28 px equals ReplyHeight plus Pad on desktop, the band where the reply button
        // sits.
        if (!Visible) return false;
        Rect rect = Bounds;
        rect.y -= 28f;
        rect.height += 28f;
        // The open item popup counts even when it lies outside the widened frame.
        if (_itemOpen && ItemInfoPopup.LayerRect.Contains(mouse)) return true;
        return rect.Contains(mouse);
    }

    /// <summary>Yêu cầu gửi dòng đang soạn khi ô nhập đang được chọn.</summary>
    public bool RequestSend()
    {
        // A pending request stays true. Otherwise a request is made only for non-blank text while
        // the input had focus at the end of the last tick.
        if (_sendRequested) return true;
        if (_draft.Trim().Length == 0) return false;
        if (!_inputFocused) return false;
        _sendRequested = true;
        return true;
    }

    /// <summary>
    /// Whitespace-only text does not count as a draft.
    /// </summary>
    public bool HasDraft => _draft.Trim().Length > 0;

    /// <summary>
    /// Rút chữ ra để gửi khi có yêu cầu. Dòng chưa qua được server có thể
    /// lấy lại bằng RestoreDraft.
    /// </summary>
    public string TakeDraft()
    {
        // Returns "" unless a request is pending, so calling it every frame is harmless.
        if (!_sendRequested) return "";
        _sendRequested = false;
        string text = _draft.Trim();
        _draft = "";
        _emoteOpen = false;
        // The trimmed text is kept so RestoreDraft can put it back if the send fails.
        _lastSent = text;
        return text;
    }

    /// <summary>Hoàn lại chữ vừa rút khi lệnh chưa qua được server.</summary>
    public void RestoreDraft()
    {
        // Restores only if nothing new has been typed since; the saved copy is cleared either way.
        if (_lastSent.Length > 0 && _draft.Length == 0) _draft = _lastSent;
        _lastSent = "";
    }

    /// <summary>
    /// Có thông báo đang hiện; trên màn cảm ứng nút trả lời dạt sang bên.
    /// </summary>
    public bool NoticeShowing { get; set; }

    /// <summary>Nhấp nháy giữa xám và vàng, theo thời gian thực.</summary>
    static Color Blink(float low, float high)
    {
        // t goes from 0 to 1 and back once a second. The colour moves from grey at low to a warm
        // yellow at high, for example 1, 0.86, 0.35.
        float t = Mathf.PingPong(Time.realtimeSinceStartup * 2f, 1f);
        Color a = new Color(low, low, low, 1f);
        Color b = new Color(high, high * 0.86f, high * 0.35f, 1f);
        return Color.Lerp(a, b, t);
    }

    /// <summary>Các tab nhấp nháy khi có tin chưa đọc.</summary>
    static bool Nudges(ChatChannel? tab) =>
        tab.HasValue && (tab.Value == ChatChannel.Guild || tab.Value == ChatChannel.Party || tab.Value == ChatChannel.Whisper);

    /// <summary>Bảy tab; null là tab Tất cả.</summary>
    static readonly ChatChannel?[] Tabs =
    {
        null, ChatChannel.Zone, ChatChannel.World, ChatChannel.Party, ChatChannel.Guild, ChatChannel.Whisper,
        ChatChannel.System,
    };

    /// <summary>
    /// Tab colours: normal fill, selected fill, normal text, selected text.
    /// </summary>
    static readonly Color TabFill = new Color(0.40f, 0.28f, 0.16f, 0.96f);
    static readonly Color TabActive = new Color(0.20f, 0.13f, 0.06f, 0.98f);
    static readonly Color TabText = new Color(1.00f, 0.93f, 0.78f);
    static readonly Color TabActiveText = new Color(1.00f, 0.82f, 0.38f);

    /// <summary>
    /// One target-list candidate; Friend adds the star prefix.
    /// </summary>
    private struct TargetRow { public string Name; public bool Friend; }
    private readonly List<TargetRow> _targetRows = new List<TargetRow>();

    /// <summary>
    /// Defaults to shown; the host can hide the chat without resetting its state.
    /// </summary>
    public bool Visible { get; set; } = true;
    /// <summary>Văn bản vừa rút ra để gửi, để RestoreDraft trả lại.</summary>
    private string _lastSent = "";

    /// <summary>Các dòng đang hiện theo bộ lọc.</summary>
    private readonly List<ChatLog.Line> _shown = new List<ChatLog.Line>();
    /// <summary>
    /// The text being typed, written by the input's change listener and by PickEmote, and cleared
    /// by TakeDraft.
    /// </summary>
    private string _draft = "";
    /// <summary>
    /// Starting at −1 makes the first layout count as grown.
    /// </summary>
    private int _lastShownCount = -1;
    /// <summary>
    /// Starts true so the first filled view opens at the newest line.
    /// </summary>
    private bool _jumpToBottom = true;

    /// <summary>Menu khi bấm tên trong dòng chat.</summary>
    private readonly RowMenu _nameMenu = new RowMenu();
    /// <summary>
    /// One-shot requests set by DrawNameMenu and drained by the matching Take* method, which clears
    /// them.
    /// </summary>
    private string _inspect = "";
    private string _whisper = "";
    private string _partyInvite = "";
    private string _befriend = "";
    private string _block = "";
    private string _unblock = "";

    /// <summary>
    /// Reused every draw to rebuild the menu items.
    /// </summary>
    static readonly System.Collections.Generic.List<string> MenuItems = new System.Collections.Generic.List<string>(3);

    /// <summary>
    /// Reads Event.current, so it is only meaningful during an immediate-mode GUI event.
    /// </summary>
    bool UnderItemBox => _itemOpen && ItemInfoPopup.Under(Event.current.mousePosition);

    void DrawItemPopup(Rect bounds)
    {
        if (!_itemOpen) return;
        // Builds the same slot as ItemSlot, from the stored line.
        var slot = new SlotView
        {
            Kind = _itemLine.Item.Kind,
            Id = _itemLine.Item.ItemId,
            Quantity = 1,
            Durability = _itemLine.Item.Durability,
        };
        ItemInfoPopup.Show(_itemAnchor, slot, true, _itemLine.Item, true, false, null, false);
    }

    void DrawNameMenu()
    {
        if (!_nameMenu.Visible) return;
        // Friends get no befriend entry, and the block entry flips to unblock for blocked names,
        // so item positions vary.
        bool friend = IsFriend(_nameMenu.Target);
        bool blocked = _social != null && _social.IsBlocked(_nameMenu.Target);
        MenuItems.Clear();
        MenuItems.Add(Loc.T("Xem thông tin"));
        MenuItems.Add(Loc.T("Nhắn riêng"));
        MenuItems.Add(Loc.T("Mời vào đội"));
        if (!friend) MenuItems.Add(Loc.T("Kết bạn"));
        MenuItems.Add(blocked ? Loc.T("Bỏ chặn") : Loc.T("Chặn"));

        string target = _nameMenu.Target;
        int pick = _nameMenu.Draw(MenuItems);
        if (pick < 0) return;
        // The pick is matched by localized text rather than position, because the list length
        // changes with friend status.
        string item = MenuItems[pick];
        if (item == Loc.T("Xem thông tin")) _inspect = target;
        else if (item == Loc.T("Nhắn riêng")) _whisper = target;
        else if (item == Loc.T("Mời vào đội")) _partyInvite = target;
        else if (item == Loc.T("Kết bạn")) _befriend = target;
        else if (item == Loc.T("Chặn")) _block = target;
        else if (item == Loc.T("Bỏ chặn")) _unblock = target;
    }

    /// <summary>Đóng menu tên và hộp vật phẩm.</summary>
    public void CloseMenu() { _nameMenu.Close(); _itemOpen = false; }

    public void ResetForNewSession()
    {
        // Starts a new session with an empty draft, no whisper partner, closed popups and a fresh
        // scroll state. The tab, toggle size and send channel are kept.
        _nameMenu.Close();
        _draft = "";
        _lastSent = "";
        _privateTarget = "";
        _targetListOpen = false;
        _emoteOpen = false;
        _jumpToBottom = true;
        _lastShownCount = -1;
        _lastMaxScroll = 0f;
        _inspect = _whisper = _befriend = "";
        _shown.Clear();
    }

    public bool MenuOpen => _nameMenu.Visible;
    public bool ItemPopupOpen => _itemOpen;
    public void CloseItemPopup() => _itemOpen = false;

    bool IsFriend(string name)
    {
        if (_social == null) return false;
        for (int i = 0; i < _social.Friends.Count; i++)
            if (string.Equals(_social.Friends[i].Name, name, System.StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Each Take method returns the pending name once and clears it; false means nothing was
    /// pending.
    /// </summary>
    public bool TakePartyInvite(out string name) { name = _partyInvite; _partyInvite = ""; return name.Length > 0; }
    public bool TakeInspect(out string name) { name = _inspect; _inspect = ""; return name.Length > 0; }
    public bool TakeWhisperRequest(out string name) { name = _whisper; _whisper = ""; return name.Length > 0; }
    public bool TakeBlock(out string name, out bool block)
    {
        // If both block and unblock are pending, block wins and both are cleared.
        block = _block.Length > 0;
        name = block ? _block : _unblock;
        _block = ""; _unblock = "";
        return name.Length > 0;
    }
    public bool TakeBefriend(out string name) { name = _befriend; _befriend = ""; return name.Length > 0; }

    static bool Same(ChatChannel? a, ChatChannel? b)
    {
        // Two nulls, meaning two All tabs, count as the same tab.
        if (!a.HasValue && !b.HasValue) return true;
        if (a.HasValue != b.HasValue) return false;
        return a.Value == b.Value;
    }

    /// <summary>Dòng của mình sáng hơn màu kênh.</summary>
    static Color Brighten(Color color) => Color.Lerp(color, Color.white, 0.55f);

    static Color ColorOf(ChatChannel channel)
    {
        // Zone and any channel not listed share ZoneColor.
        switch (channel)
        {
            case ChatChannel.System: return SystemColor;
            case ChatChannel.Speaker: return SpeakerColor;
            case ChatChannel.World: return WorldColor;
            case ChatChannel.Guild: return GuildColor;
            case ChatChannel.Party: return PartyColor;
            case ChatChannel.Whisper: return PrivateColor;
            default: return ZoneColor;
        }
    }
}
