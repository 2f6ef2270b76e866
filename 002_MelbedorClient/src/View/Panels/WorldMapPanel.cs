/*
 * Draws a world map panel with one tab per realm from WorldMapCatalog, a scaled realm background
 * with one dot per map node, and a question card for the clicked node. The card offers walking
 * (only inside the player's own realm), teleporting with a free use or a ticket, or picking an NPC
 * on that map. Nothing is sent from here: Draw only records the choice in fields, and the owner
 * polls TakeWalk and TakeTravel, each of which hands a pending choice over once. Open must run
 * before Draw shows anything, and layout is recomputed every frame from HudLayout.Safe and the
 * largest realm.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    /// <summary>Bản đồ thế giới. Mỗi chấm là một map; bấm vào thì hỏi chạy bộ hay dịch chuyển, hoặc mở danh sách NPC trên map đó để chọn một người. Khung tự dựng theo <see cref="HudLayout.Safe"/>.</summary>
    public sealed class WorldMapPanel : IFramedPanel
    {
        /// <summary>
        /// Scale subtracts and Bounds adds the same chrome: Pad twice and TabInset once across,
        /// plus Header, TabHeight and Footer down, so changing one value shifts both sums together.
        /// </summary>
        private const float Pad = 12f, TabHeight = 28f, TabGap = 8f, TabInset = 10f, CardPad = 5f, Header = 30f, Footer = 30f, NodeRadius = 6f;

        private string _here = "";                                         // mapKey dang dung
        private bool _visible;
        private int _realm;
        /// <summary>
        /// _free non-zero means free teleports are available; FreeText shows a non-negative value
        /// as a remaining count and a negative one as unlimited.
        /// </summary>
        private int _ticketCount, _free;
        /// <summary>
        /// A teleport request written by DrawAsk together with _travelRealm, _travelNode and
        /// _travelNpc, and consumed by TakeTravel.
        /// </summary>
        private bool _wantTravel;
        private int _travelRealm, _travelNode;
        private bool _npcList;
        private Vector2 _npcScroll;
        private NpcDefinition _confirmNpc;                // rẽ đến NPC cụ thể trên map tới
        private NpcDefinition _walkTo;                    // NPC sẽ ghé khi tới nơi
        private string _travelNpc = "";
        /// <summary>
        /// An index into the viewed realm's Nodes, or -1; Draw checks it against Nodes.Count before
        /// use.
        /// </summary>
        private int _confirmNode = -1;                     // dang hoi "tu toi nay bang gi"
        /// <summary>
        /// Empty means no walk is pending; TakeWalk uses its length as the signal.
        /// </summary>
        private string _walkMap = "";
        private Texture2D _dot;
        private GUIStyle _title, _label, _paperLabel, _center;
        private static readonly Color TabOn = UiFrame.TabOn;
        private static readonly Color AskFill = UiFrame.PaperFill;
        /// <summary>
        /// Allowed with any free use (a count or unlimited) or at least one ticket.
        /// </summary>
        private bool CanTeleport { get { return _free != 0 || _ticketCount > 0; } }
        private string FreeText { get { return _free >= 0 ? _free + Loc.T(" lượt") : Loc.T("không giới hạn"); } }

        public string Name { get { return Loc.T("bản đồ thế giới"); } }
        public bool Visible { get { return _visible; } }

        private static GUIStyle _tabStyle, _footStyle;

        /// <summary>
        /// If the catalog isn't loaded, it returns with the panel still hidden. Otherwise the tab
        /// starts on the realm holding the current map, and tab 0 when RealmOf finds none.
        /// </summary>
        public void Open(string currentMapKey, int ticketCount, int freeTeleports = 0)
        {
            if (!WorldMapCatalog.IsLoaded)
            {
                return;
            }

            _visible = true;
            _here = currentMapKey ?? "";
            _ticketCount = ticketCount;
            _free = freeTeleports;
            ResetChoice();
            int realm = WorldMapCatalog.Current.RealmOf(_here);
            _realm = realm >= 0 ? realm : 0;
        }

        /// <summary>Cập nhật số đá khi số lượng thay đổi trong lúc mở.</summary>
        public void SetTickets(int count, int freeTeleports = 0)
        {
            // The open question is kept, so the next Draw rebuilds the card text with the new
            // counts.
            _ticketCount = count;
            _free = freeTeleports;
        }

        public void Close()
        {
            _visible = false;
            ResetChoice();
        }

        private void ResetChoice()
        {
            _confirmNode = -1;                             // mở bản đồ thì quên mọi câu hỏi dang dở
            _npcList = false;
            _confirmNpc = null;
            _npcScroll = Vector2.zero;
        }

        /// <summary>
        /// Outputs are copied before the fields are cleared, so a second call returns false with an
        /// empty key and a null NPC. The NPC may be null when the walk had no chosen NPC.
        /// </summary>
        public bool TakeWalk(out string mapKey, out NpcDefinition npc)
        {
            mapKey = _walkMap;
            npc = _walkTo;
            _walkMap = "";
            _walkTo = null;
            return mapKey.Length > 0;
        }

        /// <summary>
        /// Decides whether walking is offered; only reached from DrawAsk, after Draw has checked
        /// that the catalog is loaded.
        /// </summary>
        private bool SameRealm { get { return WorldMapCatalog.Current.RealmOf(_here) == _realm; } }

        public void BringToFront()
        {
            // Khung tay vẽ không vào hàng nổi lên trên.
        }

        /// <summary>
        /// The outputs are written even when it returns false, and only _wantTravel is cleared, so
        /// callers should read them only on true.
        /// </summary>
        public bool TakeTravel(out int realm, out int node, out string npcKey)
        {
            realm = _travelRealm; node = _travelNode; npcKey = _travelNpc;
            if (!_wantTravel) return false;
            _wantTravel = false;
            return true;
        }

        /// <summary>
        /// Clamping keeps an out-of-range tab index on a real realm; null only when the catalog has
        /// no realms.
        /// </summary>
        private WorldMapRealm Realm
        {
            get
            {
                IReadOnlyList<WorldMapRealm> realms = WorldMapCatalog.Current.Realms;
                return realms.Count == 0 ? null : realms[Mathf.Clamp(_realm, 0, realms.Count - 1)];
            }
        }

        /// <summary>
        /// Width and height maxima are taken separately, so realms of 800x400 and 600x500 give
        /// 800x500. Sizing the frame to this keeps it from changing size between tabs.
        /// </summary>
        private static Vector2 Largest
        {
            get
            {
                float w = 0, h = 0;
                IReadOnlyList<WorldMapRealm> realms = WorldMapCatalog.Current.Realms;
                for (int i = 0; i < realms.Count; i++) { w = Mathf.Max(w, realms[i].Width); h = Mathf.Max(h, realms[i].Height); }
                return new Vector2(w, h);
            }
        }

        /// <summary>
        /// Fits Largest inside the safe area less a 40-pixel margin and the chrome, then clamps it
        /// to 0.3–1.4. Example: safe 1280x720 and largest 800x500 give min(1206/800, 558/500) =
        /// 1.116. Returns 1 when there is no realm width.
        /// </summary>
        private float Scale
        {
            get
            {
                Vector2 large = Largest;
                if (large.x <= 0)
                {
                    return 1f;
                }
                Rect safe = HudLayout.Safe;
                float fit = Mathf.Min((safe.width - 40f - Pad * 2 - TabInset) / large.x,
                                      (safe.height - 40f - Pad * 2 - Header - TabHeight - TabInset - Footer) / large.y);
                return Mathf.Clamp(fit, 0.3f, 1.4f);
            }
        }

        /// <summary>
        /// Centred in the safe area; without a realm it is a fixed 400x200 box.
        /// </summary>
        public Rect Bounds
        {
            get
            {
                WorldMapRealm realm = Realm;
                Rect safe = HudLayout.Safe;
                if (realm == null)
                {
                    return new Rect(safe.center.x - 200, safe.center.y - 100, 400, 200);
                }
                Vector2 large = Largest;
                float w = large.x * Scale + Pad * 2 + TabInset;
                float h = large.y * Scale + Pad * 2 + Header + TabHeight + TabInset + Footer;
                return new Rect(safe.center.x - w * 0.5f, safe.center.y - h * 0.5f, w, h);
            }
        }

        public bool ContainsMouse(Vector2 mouse)
        {
            return _visible && Bounds.Contains(mouse);
        }

        /// <summary>
        /// Realm is read before the tabs, so a tab click this frame resets the question and draws
        /// the old realm once; the new tab shows on the next frame. The close check runs first and
        /// returns, so nothing else is drawn after closing.
        /// </summary>
        public void Draw()
        {
            if (!_visible || !WorldMapCatalog.IsLoaded)
            {
                return;
            }
            EnsureStyles();
            WorldMapCatalog catalog = WorldMapCatalog.Current;
            WorldMapRealm realm = Realm;

            Rect rect = Bounds;
            UiFrame.Paint(rect, Loc.T("Bản đồ thế giới"), Header);
            float x = rect.x + Pad, y = rect.y + Pad, w = rect.width - Pad * 2;
            if (UiFrame.Close(rect))
            {
                Close();
                return;
            }
            y += Header;

            // Max(1) avoids a divide by zero with no realms. With three realms and w = 800, each
            // tab is (800 - 20 - 16) / 3 ≈ 254.7 wide.
            int rows = Mathf.Max(1, catalog.Realms.Count);
            float cell = (w - TabInset * 2 - TabGap * (rows - 1)) / rows;
            for (int i = 0; i < catalog.Realms.Count; i++)
            {
                if (UiFrame.Tab(new Rect(x + TabInset + i * (cell + TabGap), y, cell, TabHeight), catalog.Realms[i].DisplayName, i == _realm))
                {
                    _realm = i;
                    ResetChoice();
                }
            }
            y += TabHeight;
            if (realm == null)
            {
                return;
            }

            float scale = Scale;
            Vector2 large = Largest;
            Rect map = new Rect(x, y, large.x * scale + TabInset, large.y * scale + TabInset);
            UiShape.Rounded(map, TabOn, new Vector4(6, 6, 6, 6), null);
            // The box is sized for the largest realm, so this scale stretches a smaller realm to
            // fill it while keeping its aspect. Example: box content 800x500 and a 400x400 realm
            // give scale 1.25, drawn 500x500 and centred horizontally.
            scale = Mathf.Min((map.width - TabInset) / realm.Width, (map.height - TabInset) / realm.Height);
            float mapW = realm.Width * scale, mapH = realm.Height * scale;
            Rect mapRect = new Rect(map.x + (map.width - mapW) * 0.5f, map.y + (map.height - mapH) * 0.5f, mapW, mapH);

            Texture2D background = Background(realm);
            if (background != null)
            {
                GUI.DrawTexture(mapRect, background, ScaleMode.StretchToFill);
            }

            // The hit square is 24 pixels wide (Pad * 2), larger than the dot; when squares
            // overlap, the last node wins the hover.
            int hovered = -1;
            Vector2 mouse = Event.current.mousePosition;
            for (int i = 0; i < realm.Nodes.Count; i++)
            {
                WorldMapNode node = realm.Nodes[i];
                Vector2 at = new Vector2(mapRect.x + node.X * scale, mapRect.y + node.Y * scale);
                // The player's own node is drawn 2 pixels larger, in gold, with an animated flag.
                bool current = node.MapKey == _here;
                float sz = current ? NodeRadius + 2 : NodeRadius;
                Rect dot = new Rect(at.x - sz, at.y - sz, sz * 2f, sz * 2f);
                Color previous = GUI.color;
                GUI.color = current ? new Color(1f, 0.85f, 0.2f) : new Color(0.35f, 0.85f, 1f, 0.95f);
                GUI.DrawTexture(dot, Dot());
                GUI.color = previous;
                if (current)
                {
                    DrawFlag(at);
                }
                Rect hit = new Rect(at.x - Pad, at.y - Pad, Pad * 2, Pad * 2);
                if (hit.Contains(mouse))
                {
                    hovered = i;
                }
                // Đang hỏi thì không nhận bấm vào các chấm khác trên bản đồ.
                if (_confirmNode < 0 && GUI.Button(hit, GUIContent.none, GUIStyle.none))
                {
                    // Clears any NPC list or chosen NPC left over from a previous question before
                    // the new node is asked about.
                    ResetChoice();
                    _confirmNode = i;
                }
            }

            if (hovered >= 0)
            {
                DrawName(mapRect, map, realm.Nodes[hovered], scale);
            }
            // Đang hỏi thì giữ lại tên nút này sau khi rời chuột.
            if (_confirmNode >= 0 && _confirmNode < realm.Nodes.Count)
            {
                DrawName(mapRect, map, realm.Nodes[_confirmNode], scale);
            }

            // The free-use part appears only when _free is non-zero.
            GUI.Label(UiFrame.Footer(rect, Footer),
                Loc.T("Đá dịch chuyển: ") + _ticketCount + (_free != 0 ? Loc.T("     Miễn phí hôm nay (VIP): ") + FreeText : ""), FootStyle());

            // Drawn last so the card sits over the dots and labels. Once an NPC on another map is
            // chosen, _confirmNpc is set and the card returns, naming that NPC.
            if (_confirmNode >= 0 && _confirmNode < realm.Nodes.Count)
            {
                WorldMapNode target = realm.Nodes[_confirmNode];
                // Đang mở bảng chọn NPC thì không vẽ lại câu hỏi đè lên danh sách.
                if (_npcList && _confirmNpc == null)
                {
                    DrawNpcList(mapRect, target);
                    return;
                }
                DrawAsk(mapRect, target);
            }
        }

        /// <summary>
        /// Built on the first call rather than at construction because it copies GUI.skin.label,
        /// then shared by all instances.
        /// </summary>
        private static GUIStyle TabStyle()
        {
            if (_tabStyle != null) return _tabStyle;
            _tabStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 15, wordWrap = false, clipping = TextClipping.Clip };
            _tabStyle.padding = new RectOffset(0, 0, 0, 0);
            _tabStyle.normal.textColor = Color.white;
            return _tabStyle;
        }

        private static GUIStyle FootStyle()
        {
            if (_footStyle != null) return _footStyle;
            _footStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
            _footStyle.padding = new RectOffset(0, 0, 0, 0);
            _footStyle.normal.textColor = UiInk.Text;
            return _footStyle;
        }

        /// <summary>
        /// The text comes from a first-match chain. Example: the node is in another realm, _free is
        /// 0 and there are 2 tickets, so it asks to use one stone. The same-realm case lays out
        /// four 84-wide buttons with gaps of (380 - 336) / 5 = 8.8; otherwise it lays out three
        /// 110-wide buttons with gaps of 12.5.
        /// </summary>
        private void DrawAsk(Rect mapRect, WorldMapNode target)
        {
            // Nhấp vào chính chỗ đang đứng là để hỏi "NPC ở đây" — không phải để đi đâu mất hoặc nhắn "bạn đã ở đó".
            bool here = target.MapKey == _here;
            string where = MonsterLevels(target.MapKey);
            string place = where.Length == 0 ? target.DisplayName : target.DisplayName + ", " + where.ToLowerInvariant();
            string placeNow = _confirmNpc != null ? _confirmNpc.DisplayName + " (" + place + ")" : place;
            // Walking needs a different node inside the player's own realm; the current node
            // itself never counts.
            bool sameMap = !here && SameRealm;
            bool free = _free != 0;                     // free > 0 lượt cụ thể, -1 không giới hạn
            string text = here && _confirmNpc == null ? Loc.T("Bạn đang ở ") + target.DisplayName + "."
                : sameMap && free ? Loc.T("Chạy bộ tới ") + placeNow + Loc.T(", hay dịch chuyển miễn phí (còn ") + FreeText + ")?"
                : sameMap && _ticketCount > 0 ? Loc.T("Chạy bộ tới ") + placeNow + Loc.T(", hay dùng 1 Đá dịch chuyển?")
                : sameMap ? Loc.T("Chạy bộ tới ") + placeNow + Loc.T("? Muốn dịch chuyển thì cần Đá dịch chuyển (mua ở Thần Y các thành trấn).")
                : free ? Loc.T("Dịch chuyển miễn phí tới ") + placeNow + Loc.T("? Hôm nay còn ") + FreeText + "."
                : _ticketCount > 0 ? Loc.T("Dùng 1 Đá dịch chuyển để tới ") + placeNow + "?"
                : Loc.T("Cần Đá dịch chuyển (mua ở Thần Y các thành trấn) để tới ") + placeNow + ".";
            Rect card = new Rect(mapRect.center.x - 190, mapRect.center.y - 50, 380, 100);
            UiShape.Rounded(card, AskFill, Vector4.zero, null);
            GUI.Box(card, GUIContent.none);
            GUI.Label(new Rect(card.x + TabInset, card.y + 8, card.width - TabInset * 2, 44), text, _center);
            int columns = sameMap ? 4 : 3;
            float wide = sameMap ? 84 : 110;
            float y = card.yMax - 38, gap = (card.width - wide * columns) / (columns + 1);
            float x = card.x + gap;
            if (sameMap)
            {
                // Close runs ResetChoice, which leaves _walkMap and _walkTo alone, so the walk
                // survives until TakeWalk. The return stops the later buttons from drawing against
                // the closed state.
                if (UiButton.Draw(new Rect(x, y, wide, TabHeight), Loc.T("Tới"))) { _walkMap = target.MapKey; _walkTo = _confirmNpc; Close(); return; }
                x += wide + gap;
            }
            bool was = GUI.enabled;
            // Teleport is disabled on the current node and when there are neither free uses nor
            // tickets; GUI.enabled is restored on both the click path and the normal path.
            GUI.enabled = !here && CanTeleport;
            if (UiButton.Draw(new Rect(x, y, wide, TabHeight), free ? Loc.T("Miễn phí") : Loc.T("Dùng đá")))
            {
                // Realm, node and NPC are copied before Close resets _confirmNode and _confirmNpc;
                // an empty _travelNpc means no NPC.
                _wantTravel = true; _travelRealm = _realm; _travelNode = _confirmNode;
                _travelNpc = _confirmNpc != null ? _confirmNpc.Key : "";
                Close(); GUI.enabled = was; return;
            }
            GUI.enabled = was;
            x += wide + gap;
            if (UiButton.Draw(new Rect(x, y, wide, TabHeight), Loc.T("Tìm NPC"))) { _npcList = true; _confirmNpc = null; _npcScroll = Vector2.zero; }
            x += wide + gap;
            if (UiButton.Draw(new Rect(x, y, wide, TabHeight), Loc.T("Thôi"))) { ResetChoice(); }
        }

        /// <summary>Danh sách NPC trên map — chọn một người: cùng map thì đi bộ tới ngay, khác map thì quay lại câu hỏi kèm NPC đó.</summary>
        private void DrawNpcList(Rect mapRect, WorldMapNode target)
        {
            // Falls back to an empty list when the NPC catalog isn't loaded. The list's own close
            // only drops back to the question card, and the node stays selected.
            List<NpcDefinition> npcs = NpcCatalog.IsLoaded ? NpcCatalog.Current.OnMap(target.MapKey) : new List<NpcDefinition>();
            Rect card = new Rect(mapRect.center.x - 170, mapRect.y + 20, 340, Mathf.Min(mapRect.height - 40, 360));
            UiFrame.Paint(card, Loc.T("NPC ở ") + target.DisplayName, 18);
            if (UiFrame.Close(card))
            {
                _npcList = false;
                return;
            }
            Rect body = new Rect(card.x + 8, card.y + 34, card.width - 16, card.height - 42);
            // The view is at least one row tall so the empty message fits; rows are TabHeight
            // apart while buttons are 26 tall, which leaves a 2-pixel gap.
            Rect view = new Rect(0, 0, body.width - 16, Mathf.Max(TabHeight, npcs.Count * TabHeight));
            // The close check returns before Begin, and every path after Begin reaches End.
            _npcScroll = TouchScroll.Begin(body, _npcScroll, view);
            if (npcs.Count == 0)
            {
                GUI.Label(new Rect(0, 0, view.width, TabHeight), Loc.T("Không có NPC nào."), _paperLabel);
            }
            for (int npcIndex = 0; npcIndex < npcs.Count; npcIndex++)
            {
                NpcDefinition npc = npcs[npcIndex];
                if (UiButton.Draw(new Rect(0, npcIndex * TabHeight, view.width, 26), npc.DisplayName))
                {
                    // On the current map the walk is recorded at once; on another map the chosen
                    // NPC goes back to the question card.
                    if (target.MapKey == _here)
                    {
                        _walkMap = target.MapKey;
                        _walkTo = npc;
                        Close();
                    }
                    else
                    {
                        _confirmNpc = npc;
                    }
                }
            }
            TouchScroll.End(true);
        }

        /// <summary>Mô tả cấp quái của map theo <see cref="MapCatalog"/>. Trả về "" khi không có bảng hoặc map không có quái.</summary>
        public static string MonsterLevels(string mapKey)
        {
            // Returns empty for an empty key, a missing catalog, an unknown map, or a maximum of 0
            // or less. A range is shown only when min < max: 5 and 12 give "5-12", while 10 and 10
            // give just "10".
            MapDefinition map;
            if (string.IsNullOrEmpty(mapKey) || !MapCatalog.IsLoaded || !MapCatalog.Current.TryGet(mapKey, out map) || map.MonsterMaxLevel <= 0)
            {
                return "";
            }
            return map.MonsterMinLevel < map.MonsterMaxLevel
                ? Loc.T("Quái cấp ") + map.MonsterMinLevel + "-" + map.MonsterMaxLevel
                : Loc.T("Quái cấp ") + map.MonsterMaxLevel;
        }

        private static string NodeLabel(WorldMapNode node)
        {
            string level = MonsterLevels(node.MapKey);
            return level.Length == 0 ? node.DisplayName : node.DisplayName + " · " + level;
        }

        /// <summary>
        /// Placed above the dot, flipped below when it would cross the top of the map box, then
        /// clamped horizontally inside the box with a 2-pixel margin, over a 75% black backing.
        /// </summary>
        private void DrawName(Rect mapRect, Rect card, WorldMapNode node, float scale)
        {
            Vector2 at = new Vector2(mapRect.x + node.X * scale, mapRect.y + node.Y * scale);
            string text = NodeLabel(node);
            Vector2 size = _label.CalcSize(new GUIContent(text));
            Rect label = new Rect(at.x - size.x * 0.5f - 4, at.y - NodeRadius - size.y - 6, size.x + 8, size.y + 2);
            if (label.y < card.y + 2)
            {
                label.y = at.y + NodeRadius + 6;
            }
            label.x = Mathf.Max(card.x + 2, Mathf.Min(label.x, card.xMax - 2 - label.width));
            Color previous = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.DrawTexture(label, Texture2D.whiteTexture);
            GUI.color = previous;
            GUI.Label(new Rect(label.x + 4, label.y + 1, size.x, size.y), text, _label);
        }

        /// <summary>
        /// Animation 0 steps every 0.15 s of unscaled time, so it keeps moving when Time.timeScale
        /// is 0. The sprite is scaled to 16 pixels per unit and placed so its pivot lands on the
        /// node.
        /// </summary>
        private static void DrawFlag(Vector2 at)
        {
            SheetSource flag = SheetSource.Load("Ui/InGame", "flag", "flag");
            if (flag == null || flag.Sheet.Animations.Count == 0) return;
            int frames = Mathf.Max(1, flag.Sheet.Animations[0].FrameCount);
            Sprite sprite = flag.Frame(flag.Sheet.FrameOf(0, (int)(Time.unscaledTime / 0.15f) % frames));
            if (sprite == null) return;
            float scale = 16f / sprite.pixelsPerUnit;
            Rect crop = sprite.rect;
            Vector2 pivot = sprite.pivot;
            GUI.DrawTexture(new Rect(at.x - pivot.x * scale, at.y - (crop.height - pivot.y) * scale, crop.width * scale, crop.height * scale), sprite.texture);
        }

        /// <summary>Nền của realm. Chỉ frame 0.</summary>
        private static Texture2D Background(WorldMapRealm realm)
        {
            SheetSource source = SheetSource.Load("Ui/InGame", realm.Png, realm.Anu);
            // A null return makes Draw skip the background and leave only the rounded box.
            if (source == null || source.Sheet.Animations.Count == 0) return null;
            Sprite sprite = source.Frame(source.Sheet.FrameOf(0, 0));
            return sprite != null ? sprite.texture : null;
        }

        /// <summary>
        /// Built once per panel: a 16x16 disc, white inside a black ring about 2.5 pixels wide.
        /// Alpha fades over the last pixel, so d = 7.5 gives 0.5 and the corners give 0. GUI.color
        /// tints only the white part, and the ring stays black.
        /// </summary>
        private Texture2D Dot()
        {
            if (_dot != null) return _dot;
            _dot = new Texture2D(16, 16, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            float center = 7.5f;
            for (int qy = 0; qy < 16; qy++)
            {
                for (int qx = 0; qx < 16; qx++)
                {
                    float d = Mathf.Sqrt((qx - center) * (qx - center) + (qy - center) * (qy - center));
                    float a = Mathf.Clamp01(center - d + 0.5f);
                    bool ring = d > center - 2.5f;
                    _dot.SetPixel(qx, qy, ring ? new Color(0f, 0f, 0f, a) : new Color(1f, 1f, 1f, a));
                }
            }
            _dot.Apply();
            return _dot;
        }

        private void EnsureStyles()
        {
            // _title alone marks that all four styles exist; they are built on the first Draw
            // because they copy GUI.skin.label.
            if (_title != null) return;
            _title = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold };
            _label = new GUIStyle(GUI.skin.label) { fontSize = 14 };
            _label.normal.textColor = Color.white;
            _paperLabel = new GUIStyle(_label);
            _paperLabel.normal.textColor = UiInk.Dim;                       // hàng trong danh sách NPC nằm trên nền giấy, dùng chữ trắng thì nát mắt
            _center = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            _center.normal.textColor = UiInk.Text;
        }
    }
}
