using System;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using Melbedor.Client.Config;
using Melbedor.Client.Net;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.Panels;
using Melbedor.Client.View.Social;
using Melbedor.Client.View.World;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Quests;
using Melbedor.Shared.Social;
using Melbedor.Shared.Items;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Auth;

namespace Melbedor.Client.Core
{
    /// <summary>
    /// Ties the transport, the protocol and the world view together.
    ///
    /// This is the ONLY component that talks to the server: it owns the
    /// connection, feeds inbound packets into <see cref="WorldView"/>, and sends
    /// the local player's intent a few times per second.
    /// </summary>
    public sealed partial class MelbedorClient : MonoBehaviour
    {
        /// <summary>
        /// What every ranking board asks the server for, inspects and lets be
        /// invited; then the travel, quest-goto and walk requests of the map and
        /// quest windows, the code, quiz, mail, exchange and book sends, and the
        /// top-up and other small windows.
        /// </summary>
        private void TickRankingPanels()
        {
            if (_leaderboard.TakeRequest(out LeaderboardBoard board, out byte category))
                SendLeaderboardIntent(board, category);
            if (_leaderboard.TakeInspect(out string name)) InspectByName(name);
            if (_leaderboard.TakeWhisper(out name)) _chatPanel.BeginWhisper(_chatLog, name);
            if (_leaderboard.TakeBefriend(out name)) Befriend(name);
            if (_leaderboard.TakeBlock(out name, out bool unblock))
                SendFriendIntent(unblock ? FriendAction.Unblock : FriendAction.Block, name);

            // TakeTravel is called before the id test, so a travel request made before the player
            // has an entity id is used up and dropped.
            if (_worldMap.TakeTravel(out int realm, out int node, out string travelNpc) && _myEntityId != 0)
            {
                PacketWriter writer = new PacketWriter(_sendBuffer);
                WorldTravelIntentPacket travel = default(WorldTravelIntentPacket);
                // The realm is narrowed to a byte and the node to a ushort for the packet.
                travel.Realm = (byte)realm;
                travel.Node = (ushort)node;
                travel.NpcKey = travelNpc;
                travel.Write(ref writer);
                _transport.SendReliable(writer.Written());
            }
            if (_questPanel.TakeGoTo(out QuestDefinition quest, out string questNpc))
            {
                // With no NPC named, the quest is only tracked. With an NPC the catalog can't
                // find, nothing happens and both windows stay open.
                if (string.IsNullOrEmpty(questNpc))
                {
                    _questPanel.Close();
                    _npcDialog.Close();
                    TrackQuest(quest);
                }
                else if (NpcCatalog.IsLoaded && NpcCatalog.Current.TryGet(questNpc, out NpcDefinition giver))
                {
                    _questPanel.Close();
                    _npcDialog.Close();
                    TravelOrAsk(giver.MapKey, giver.X, giver.Y, giver, null, false);
                }
            }
            if (_worldMap.TakeWalk(out string walkMap, out NpcDefinition walkNpc))
            {
                // A named NPC wins over the map. Without one the walk heads for the map's entry
                // point.
                if (walkNpc != null)
                    StartAutoTravel(walkNpc.MapKey, walkNpc.X, walkNpc.Y, walkNpc);
                else if (MapCatalog.IsLoaded && MapCatalog.Current.TryGet(walkMap, out MapDefinition map))
                    StartAutoTravel(map.Key, map.EntryX, map.EntryY, null);
            }
            if (_giftcode.TakeSend(out string code, out bool codeFlag)) SendGiftcodeIntent(code, codeFlag);
            if (_quiz.TakeSend(out QuizAction quizAction, out byte quizIndex, out byte quizChoice))
                SendQuizIntent(quizAction, "", quizChoice, quizIndex);
            while (_mail.TakeSend(out MailAction mailAction, out long mailId)) SendMailIntent(mailAction, mailId);
            if (_exchange.TakeSend(out int exchangeAmount)) SendExchangeIntent(exchangeAmount);
            if (_exchange.TakeTopUp())
            {
                // The exchange window is closed before top-up opens, so only one of the two shows.
                _exchange.Close();
                _topUp.Open();
            }
            TickTopUp();
            TickVip();
            TickFirstTopUp();
            TickChoiceChest();
            TickClassChange();
            if (_books.TakeSocket(out byte book, out byte socket)) SendBookIntent(book, socket);
        }

        /// <summary>
        /// Hide every NPC-opened window and forget which NPC had it open.
        ///
        /// Used when the player opens the bag / the panel sheet, because those read
        /// the same screen space the NPC panels sit in. Without this the two sets are
        /// drawn on top of each other - the merchant's shop floats up through the bag.
        /// </summary>
        private void CloseNpcPanels()
        {
            _shop.Close();
            _storage.Close();
            _smith.Close();
            _questPanel.Close();
            // Forget the speech too, so closing a panel the player opened on
            // purpose doesn't reset its input as though they'd walked away.
            _npcAtPanels = null;
            _npcRemote = false;
        }

        /// <summary>
        /// Decide where the storage box sits when it opens from a VIP button.
        ///
        /// Opening it on a phone must not hide the sheet: the two share one place on
        /// the screen, so doing that trades the bag away for the box and gives the
        /// player nothing to move the box with. Instead the sheet is put on the side
        /// the box opens onto, and the box is drawn beside it.
        ///
        /// The two windows keep their state of their own accord - the sheet in
        /// particular must not simply stay open behind, because its icon-only skill
        /// row then covers the left edge of the box's docking area. While the box is
        /// not open the sheet is free to follow its own rule again.
        /// </summary>
        private bool _storageWasDocked;

        /// <summary>
        /// Choose where the storage box sits and, when it is up beside the sheet,
        /// send the deposit the player dragged from the bag.
        /// </summary>
        private void DockStorage()
        {
            // This is read before the block below can close the box. The block only closes it when
            // the sheet is hidden, so the pairing further down still fails that frame.
            bool remote = _storage.Visible && _npcRemote;
            // These branches only run on the frame after a docked one. Once either window has
            // gone, the sheet is moved back to the horizontal centre: with safe width 1280 and
            // sheet width 400 it goes to x = 440, and its height stays where it was.
            if (_storageWasDocked)
            {
                if (!_sheet.Visible && _storage.Visible)
                {
                    // The box's own title-bar close, the Stash key or the BAG button.
                    _storage.Close();
                    _npcRemote = false;
                    Rect safe = HudLayout.Safe;
                    Rect sheetRect = _sheet.Window.Rect;
                    _sheet.Window.PlaceAt(safe.x + (safe.width - sheetRect.width) * 0.5f, sheetRect.y);
                }
                else if (_sheet.Visible && !_storage.Visible)
                {
                    Rect safe = HudLayout.Safe;
                    Rect sheetRect = _sheet.Window.Rect;
                    _sheet.Window.PlaceAt(safe.x + (safe.width - sheetRect.width) * 0.5f, sheetRect.y);
                }
            }

            bool docked = false;
            if (remote && _sheet.Visible)
            {
                Rect safe = HudLayout.Safe;
                UiWindow sheet = _sheet.Window;
                // Room for the window's own strip next to it, or it would hide
                // behind the box drawn on top.
                sheet.CompanionWidth = TouchInput.Wanted ? 322f : 0f;
                // Settled before measuring, or the sheet it is reading is ending the
                // frame one scale behind the box drawn beside it - and overflowing by
                // exactly the difference.
                sheet.SettleTouch();
                float scale = sheet.Scale;
                Rect r = sheet.Rect;
                // The pair needs the sheet, a 6-unit gap and a box 316 units wide at the sheet's
                // scale. With a sheet 400 wide at scale 1 that is 400 + 6 + 316 = 722, so both fit
                // only if the safe area is at least 730 wide (722 plus 4 units of margin on each
                // side).
                float needed = r.width + 6f + 316f * scale;
                if (needed <= safe.width - 8f)
                {
                    // This is the rightmost left edge that still keeps the pair inside the safe
                    // area. With safe.x 0 and width 1280 it is 1280 - 4 - 722 = 554.
                    float maxX = safe.xMax - 4f - needed;
                    if (!_storageWasDocked)
                    {
                        // On the first docked frame the pair is centred as one unit. With the
                        // numbers above the sheet goes to (1280 - 722) * 0.5 = 279, and the box
                        // starts 6 units past its right edge.
                        sheet.PlaceAt(safe.x + (safe.width - needed) * 0.5f, r.y);   // centre the pair
                        r = sheet.Rect;
                    }
                    else if (r.x > maxX)
                    {
                        // Growing wider moved the left edge; keep the pair on screen.
                        sheet.PlaceAt(Mathf.Max(safe.x + 4f, maxX), r.y);
                        r = sheet.Rect;
                    }
                    // The box reads the sheet's rect after any move, so it docks against where the
                    // sheet is this frame and not where it was before.
                    _storage.DockBeside = r;
                    _storage.DockScale = scale;   // the same scale, or it checks against the wrong needed width
                    docked = true;
                }
                else
                    _sheet.Visible = false;      // no room for both - box wins
            }
            // The strip width is kept only while docked, so a sheet shown on its own never keeps
            // room for a box that isn't there.
            if (!docked) _sheet.Window.CompanionWidth = 0f;
            _storage.Docked = docked;
            _storageWasDocked = docked;
            _sheet.BagDepositMode = docked;
            // The deposit is taken every frame whether docked or not. A drag made while the box is
            // not docked is used up here and never sent.
            int give = _sheet.TakeBagDeposit();
            if (docked && give >= 0)
                SendStorageIntent(StorageAction.Deposit, (byte)give);
        }

        /// <summary>
        /// Open a service the player bought against their VIP level.
        ///
        /// These reuse the windows tied to talking to an NPC - the shop, the chest,
        /// the mender - because those already know how to talk to the server and to
        /// show a price. The NPC speech box is closed first: a shop drawn over the
        /// top of a speech box reads as the NPC opening a shop, which he isn't.
        ///
        /// The service rides on the same three-slot button the NPC speech uses, 1-3
        /// in this order - the mender does not depend on which NPC the player has open.
        /// </summary>
        private void OpenVipPanel(int which)
        {
            CloseNpcPanels();
            _npcDialog.Close();

            // Each button has its own VIP minimum: storage needs 2, the shop and the smith need 4.
            // A press below the minimum still closes the NPC panels but opens nothing.
            if (which == 1 && _vipLevel >= 2)
            {
                _npcRemote = true;                 // closing it doesn't leave NPC 0 waiting
                _storageAsked = true;              // ...so nothing re-opens it on top
                SendStorageIntent(StorageAction.Open, 0);
                return;
            }
            if (which == 2 && _vipLevel >= 4)
            {
                NpcDefinition shop = PortableShopNpc();
                if (shop == null) { ShowNotice(Loc.T("Không tìm thấy tiệm nào.")); return; }
                // The two layers are exclusive. CloseNpcPanels only hides the NPC
                // popups; the bag sheet still holds the middle of the screen, and
                // down there its bottom edge passes through the shop's buy/sell
                // buttons - so a shop opened with the sheet up is half covered by a
                // window the player did not ask to see.
                _sheet.Visible = false;
                _npcAtPanels = shop;
                _npcRemote = true;             // not at a counter - closing it needs no "step away"
                // One request now, for the first page - the rest as the player pages.
                SendShopIntent(ShopAction.Open, ItemKind.Everything, 0, 0, 1);
                return;
            }
            if (which == 3 && _vipLevel >= 4)
            {
                _sheet.Visible = false;
                _npcRemote = true;
                // The two squires are the same office, so the higher level gets both
                // tabs at once instead of sending a 0 back and forth to pick them.
                bool both = _vipLevel >= 5;
                _smith.ShowTabs = both;
                _smith.Open(!both);
            }
        }

        /// <summary>
        /// The NPC the portable shop trades as, wherever he is.
        ///
        /// One on the player's own map is preferred; otherwise the first one found
        /// answers, and the hop to reach him is handled where the shop is asked
        /// *from* (BuyOrUse) - refusing here would close the very window that knows
        /// how to make the hop.
        ///
        /// He is found by his shown name and by what he offers.
        /// </summary>
        private NpcDefinition PortableShopNpc()
        {
            if (!NpcCatalog.IsLoaded) return null;
            NpcDefinition found = null;
            foreach (NpcDefinition n in NpcCatalog.Current.All())
            {
                // The match is against the localised display name, so it depends on the current
                // language's text.
                if (n.DisplayName != Loc.T("Thần Y") || !n.Offers(NpcFunction.Shop)) continue;
                // An NPC on the player's own map is returned at once. Otherwise the first match in
                // catalog order is kept.
                if (n.MapKey == _mapKey) return n;
                if (found == null) found = n;
            }
            return found;
        }

        /// <summary>
        /// Toggle the active-quest panel, opened on the player's quest log at the
        /// player's level.
        /// </summary>
        private void ToggleQuestLog()
        {
            if (_questPanel.Visible) { _questPanel.Close(); return; }
            EntityView me = _world != null ? _world.Get(_myEntityId) : null;
            if (me == null) return;                 // nothing to read but the story, which is in no panel
            _npcAtPanels = null;                    // not at an NPC - closing it needs no step-away line
            _questPanel.OpenLog(_questLog, me.Level);
        }

        /// <summary>
        /// True while the pointer is over one of our panels, or - on a touch layout -
        /// over the place the on-screen joystick claims.
        /// </summary>
        private bool PointerOverHud()
        {
            if (PointerOverPanel()) return true;
            if (!TouchMenu.Wanted) return false;
            Vector2 g = UiScale.ToGui(new Vector2(MelbedorInput.PointerPosition.x,
                    Screen.height - MelbedorInput.PointerPosition.y));
            return JoystickClaims(g);
        }

        /// <summary>
        /// The on-screen joystick has first claim on the pointer where it is.
        ///
        /// A panel the player has opened is still one of our own and still draws
        /// over it - half a panel showing is not worth honouring. But a nameplate,
        /// body, exit arrow, or label floating above the world is none of the
        /// joystick's business, and answering for it is what walked the player away
        /// from someone who was clearly standing there: the speech box of a guide
        /// stands over his feet, over precisely where the thumb of the left hand
        /// goes, so reading that as "over a panel" keeps every touch that lands on
        /// him for one.
        ///
        /// Judged against the stick ring, not against the separate point that may
        /// gate a grab: a combat touch may not walk you toward a thing you did not
        /// name, but the thumb still planted where the ring is, takes priority. A
        /// claim any wider than the ring left a black tile of world the player
        /// could neither walk into nor touch.
        /// </summary>
        private bool JoystickClaims(Vector2 guiPoint)
        {
            Rect ring = HudLayout.JoystickRing(HudLayout.Safe);
            // Captures is the outer gate. A point it rejects is never the stick's, however empty
            // the world there may be.
            if (!Joystick.Captures(ring.center.x, ring.center.y, guiPoint.x, guiPoint.y)) return false;
            // With a radius of 60 the hard claim reaches 84 units, tested as 7056 against the
            // squared distance so no square root is needed.
            float r = Joystick.Radius * 1.4f;                 // a little forgiving
            if ((guiPoint - ring.center).sqrMagnitude <= r * r) return true;
            // Where the ring and the stick's full travel cannot reach, a thing
            // being hit keeps the touch. Anywhere else, nothing is there to
            // steal - and a claim of it would leave a black tile the stick
            // owns, shows nothing, and ignores the thumb outright.
            return !HitsSomethingAt(guiPoint);
        }

        private bool HitsSomethingAt(Vector2 guiPoint)
        {
            if (_world == null || _camera == null) return false;
            // The player's own nameplate does not count as something hit, so it never gives up the
            // joystick's space.
            if (NameplateAt(guiPoint, out int hitId, out _) && hitId != _myEntityId) return true;
            if (_npcs.LabelAt(guiPoint, 0f) != null) return true;
            // This undoes UiScale.ToGui: it scales GUI units back to pixels and flips y back to
            // Unity's screen origin at the bottom.
            Vector2 screen = new Vector2(guiPoint.x * UiScale.Factor,
                                         Screen.height - guiPoint.y * UiScale.Factor);
            return SpriteAt(screen, 0f, out _) != null
                || _npcs.BodyAt(_camera, screen, 0f, out _) != null;
        }

        private bool PointerOverPanel()
        {
            Vector2 g = UiScale.ToGui(new Vector2(MelbedorInput.PointerPosition.x,
                    Screen.height - MelbedorInput.PointerPosition.y));
            // An open right-click menu is tested first, so it takes the click anywhere on the
            // screen, even away from its own rows.
            if (_panels.AnyMenuOpen) return true;                  // an open right-click menu owns clicks
            if (UguiPointer.OverUi) return true;
            if (_panels.ContainsMouse(g)) return true;
            if (ItemInfoPopup.LayerRect.Contains(g)) return true;
            if (_reviveOpen && ReviveDialogRect().Contains(g)) return true;
            if (_chatPanel.ContainsMouse(g)) return true;
            EntityView myView = _world != null ? _world.Get(_myEntityId) : null;
            if (_notices.ButtonBounds(_chatPanel.Bounds,
                    _chatPanel.ReplyShowing(_chatLog, myView != null ? myView.Name : "")).Contains(g)) return true;
            if (_notices.BoxBounds.Contains(g)) return true;
            if (_duelOpponentId != 0 && _duelBar.Bounds.Contains(g)) return true;
            Rect safe = HudLayout.Safe;
            if (PlayerHud.Bounds(safe).Contains(g)) return true;
            if (WarPreparing && WarLeaveRect(safe).Contains(g)) return true;
            if (HudLayout.VipBadge(safe).Contains(g)) return true;
            // First-top-up gift button.
            if (!_topButtonsCollapsed && FirstTopUpState.ShowButton(_firstTopUp) && HudLayout.FirstTopUpButton(safe).Contains(g)) return true;
            if (_partyHud.Contains(g, _social, myView != null ? myView.Name : "", safe, PlayerHudLines)) return true;
            if (_targetEntityId != 0 && HudLayout.TargetPlate(safe).Contains(g)) return true;
            if (_pickupShown && PickupButtonRect(HudLayout.Safe).Contains(g)) return true;
            if (_socialPanel.InviteBoxContains(g, _social)) {
                    return true;
            }
            if (ZoneLabelIsButton && ZoneLabel.Length > 0 && ZoneLabelRect.Contains(g)) {
                                return true; }
            if (MiniMapShowing && MiniMapPanel.Bounds.Contains(g)) return true;
            if (_targetEntityId != 0 && _world != null && _world.Get(_targetEntityId) != null
                && _targetEffects.Bounds.Contains(g)) return true;
            if (MiniMapShowing && HudLayout.TopButtonsToggle(HudLayout.Safe).Contains(g)) return true;
            bool topShown = MiniMapShowing && !_topButtonsCollapsed;
            if (topShown && RankButtonRect(HudLayout.Safe).Contains(g)) return true;
            if (topShown && HudLayout.MailButton(HudLayout.Safe).Contains(g)) return true;
            if (topShown && TouchMenu.Wanted && HudLayout.QuestButton(HudLayout.Safe).Contains(g)) return true;
            if (topShown && HudLayout.NewsButton(HudLayout.Safe).Contains(g)) return true;
            // The two currency rows.
            if (MiniMapShowing) {
                if (HudLayout.MoneyRow(HudLayout.Safe, 0).Contains(g) || HudLayout.MoneyRow(HudLayout.Safe, 1).Contains(g)) {
                                        return true;
                }
            }
            // On touch the bar counts only while it actually shows: the player is in the world,
            // the world map is closed and the action button is in attack mode. The desktop uses
            // its own shown flag.
            bool barShown = TouchMenu.Wanted
                ? _myEntityId != 0 && !_worldMap.Visible && ActionButtonMode == ActionMode.Attack
                : _skillBarShown;
            // The desktop bar.
            if (barShown && !TouchMenu.Wanted && DesktopBarRect(safe).Contains(g)) return true;
            for (int i = 0; barShown && TouchMenu.Wanted && i < 5; i++)   // TouchMenu.Wanted narrows this to the five-slot mobile bar; desktops fall through to false
                if (RoundButton.Contains(SkillSlotRect(i), g)) return true;
            if (barShown && TouchMenu.Wanted && RoundButton.Contains(MobilePageRect(), g)) return true;
            if (_autoFight.Active && AutoFightLabelRect(safe).Contains(g)) return true;
            if (PointerOverQuickUse(g)) return true;
            if (PointerOverMount(g)) return true;
            if (PointerOverDailyGift(g)) return true;
            if (PointerOverWarEnter(g)) return true;
            if (PointerOverChaos(g)) return true;
            if (PointerOverFocus(g)) return true;
            if (PointerOverSpeakerPrompt(g)) return true;
            if (PointerOverRenamePrompt(g)) return true;
            if (PointerOverBagLockPrompt(g)) return true;
            if (PointerOverUseCount(g)) return true;
            if (PointerOverTracker(g)) return true;
            return TouchMenuShowing && _touchMenu.Contains(g);
        }

        private void OpenSelfMenu(EntityView me, Rect anchor)
        {
            // Rows show in the order they are added. The ids, not their positions, are what the
            // switch in TickSelfMenu matches on.
            MenuBuffer.Clear();
            MenuBuffer.Add(new MenuItem(2, Loc.T("Xem thông tin"), ""));
            if (_social.InParty) MenuBuffer.Add(new MenuItem(4, Loc.T("Rời tổ đội"), ""));
            MenuBuffer.Add(new MenuItem(6, Loc.T("Nhập giftcode"), ""));
            MenuBuffer.Add(new MenuItem(7, Loc.T("Cài đặt"), ""));
            MenuBuffer.Add(new MenuItem(5, Loc.T("Đăng xuất"), ""));
            // Only one of the self and party menus is open at a time, and each closes the other
            // before opening.
            _partyMenu.Close();
            _selfMenu.Open(new Vector2(anchor.x + 6f, anchor.yMax + 4f), me.Name, me.Name, MenuBuffer);
        }

        private void TickSelfMenu()
        {
            int choice = _selfMenu.TakeChoice(out _);
            if (choice == 0) return;
            EntityView me = _world != null ? _world.Get(_myEntityId) : null;
            // The choice has already been taken, so one made before the player's entity exists is
            // lost.
            if (me == null) return;
            switch (choice)
            {
                case 5: ReturnToLogin(); break;
                case 2:
                    _playerInfo.Open(_myEntityId, me.Name);
                    SendRequestPlayerInfo(_myEntityId);
                    break;
                case 4: SendPartyIntent(PartyAction.Leave); break;
                case 6: _giftcode.Open(); break;
                case 7: _settings.Open(); break;
            }
        }

        private void TickPartyHud()
        {
            if (_partyHud.TakeHeaderPressed()) _socialPanel.OpenParty();
            if (_partyHud.TakeFollowPressed()) ToggleFollowLeader();
            if (_partyHud.TakePressed(out string name, out PartyRank rank, out Rect anchor))
            {
                MenuBuffer.Clear();
                MenuBuffer.Add(new MenuItem(10, Loc.T("Xem thông tin"), ""));
                MenuBuffer.Add(new MenuItem(MenuMateWhisper, Loc.T("Nhắn riêng"), ""));
                if (MyPartyRank == PartyRank.Leader)
                {
                    MenuBuffer.Add(new MenuItem(MenuMateLeader, Loc.T("Đổi trưởng nhóm"), ""));
                    MenuBuffer.Add(new MenuItem(MenuMateKick, Loc.T("Đuổi khỏi đội"), ""));
                }
                _selfMenu.Close();
                _partyMenu.Open(new Vector2(anchor.xMax + 4f, anchor.y), name, name, MenuBuffer);
            }

            int choice = _partyMenu.TakeChoice(out string who);
            // A choice with an empty name is dropped.
            if (choice == 0 || who.Length == 0) return;
            // Cases 11-13 are literal numbers, so MenuMateWhisper, MenuMateLeader and MenuMateKick
            // must carry these values for their rows to work.
            switch (choice)
            {
                case 10:
                    // Inspected by name, not by id: the member list carries no entity
                    // id, and this is how inspection works from a chat link too.
                    _playerInfo.Open(0, who);
                    SendRequestPlayerInfoByName(who);
                    break;
                case 11: _chatPanel.BeginWhisper(_chatLog, who); break;
                case 12: SendPartyIntent(PartyAction.SetLeader, who); break;
                case 13: SendPartyIntent(PartyAction.Kick, who); break;
            }
        }

        /// <summary>Your own rank in the party, read from the member list.</summary>
        private PartyRank MyPartyRank
        {
            get
            {
                EntityView me = _world != null ? _world.Get(_myEntityId) : null;
                if (me == null) return PartyRank.Member;
                for (int i = 0; i < _social.Party.Count; i++)
                    if (_social.Party[i].Name == me.Name) return _social.Party[i].Rank;
                return PartyRank.Member;
            }
        }

        private void TickClassAdvance()
        {
            // The player-info window ticks on every call, even when no class advance was chosen.
            _playerInfo.Tick();
            RoleId advanceTo = _classAdvance.TakeChoice();
            if (advanceTo.IsNone) return;
            SendClassAdvance(advanceTo);
            _classAdvance.Close();
        }

        /// <summary>Toggle the player panels. Char Info + Equipment live in the bag.</summary>
        private void TogglePanels()
        {
            _sheet.Visible = !_sheet.Visible;
            // PlaceOnce runs each time the sheet opens.
            if (_sheet.Visible) _sheet.PlaceOnce();
        }

        /// <summary>
        /// Nearest other player, cycling on repeat.
        /// Re-pressing while one is targeted moves to the next-nearest so the key can
        /// sweep every player in the zone one after another.
        /// </summary>
        private void PickNearestPlayer()
        {
            if (_world == null) return;
            EntityView nearest = null;
            float best = float.MaxValue;
            EntityView next = null;
            float nextBest = -1f;        // nearest player farther than the current target
            foreach (EntityView e in _world.All)
            {
                if (e.Kind != EntityKind.Player || e.EntityId == _myEntityId) continue;
                float d = (e.ServerPosition - _intendedPosition).sqrMagnitude;
                // The current target is not a candidate. Its squared distance becomes the floor
                // for the second pass.
                if (e.EntityId == _targetEntityId) { nextBest = d; continue; }
                if (d < best) { best = d; nearest = e; }
            }
            if (nextBest >= 0f)
            {
                float closestBeyond = float.MaxValue;
                foreach (EntityView e in _world.All)
                {
                    if (e.Kind != EntityKind.Player || e.EntityId == _myEntityId || e.EntityId == _targetEntityId) continue;
                    float d = (e.ServerPosition - _intendedPosition).sqrMagnitude;
                    // The comparison is strict, so a player at exactly the target's distance is
                    // skipped. Example: players at 3, 5 and 8 units with the target at 5 gives a
                    // floor of 25, and the pick is the one at 64 (8 units).
                    if (d > nextBest && d < closestBeyond) { closestBeyond = d; next = e; }
                }
            }
            // When no player is farther than the target, next stays null and the nearest is
            // picked, so repeated presses wrap back to the start.
            EntityView pick = next ?? nearest;
            if (pick == null) { ShowNotice(Loc.T("Không có người chơi nào quanh đây.")); return; }
            _autoFight.Stop();
            _targetEntityId = pick.EntityId;
            _targetPinned = true;
            _chaseTarget = false;
            OpenPlayerMenu(pick.EntityId, pick.Name);
        }

        /// <summary>
        /// Find the nearest live monster in the loaded zone and focus it, so any
        /// player-targeted skill (a heal, a buff, a debuff) picks it up. A player
        /// target that has died gets dropped first or the slots would read as
        /// "out of range" against a corpse.
        ///
        /// A monster the player picked themselves is left alone while it lives.
        /// </summary>
        private void TickAutoTarget()
        {
            if (_world == null || _myEntityId == 0) return;
            // Auto-fight picks its own targets, so this whole pass is skipped while it runs.
            if (_autoFight.Active) return;
            EntityView current = _targetEntityId != 0 ? _world.Get(_targetEntityId) : null;
            // A dead target, player or monster, or an id the world no longer holds, unpins the
            // target and starts a new search.
            if (current != null && current.IsAlive)
            {
                // Hands off a pick the player made - or one a skill led the client
                // to, which is still not the monster standing nearest (a hostile-
                // fire hit must not yank the target back off the player's own pick).
                if (_targetPinned) return;
                // Live players are never auto-adopted; they stay until the player
                // retargets them or presses Esc / Tab.
                if (current.Kind == EntityKind.Player) return;
            }
            else
            {
                _targetPinned = false;
            }   // gone stale - look again below

            EntityView nearest = null;
            // Distances are squared, so 49 limits the search to 7 world units.
            float best = 49f;
            foreach (EntityView e in _world.All)
            {
                if (e.Kind != EntityKind.Monster || !e.IsAlive) continue;
                float d = (e.ServerPosition - _intendedPosition).sqrMagnitude;
                // Because of the strict test, a later monster at exactly the best distance
                // replaces the earlier one.
                if (d > best) continue;
                best = d;
                nearest = e;
            }
            // This also drops an unpinned live monster that has walked past 7 units, since such a
            // target falls through to this search.
            if (nearest == null) { _targetEntityId = 0; return; }   // nothing engageable in range
            if (nearest.EntityId == _targetEntityId) return;        // already on the nearest one
            _targetEntityId = nearest.EntityId;
            _targetPinned = false;
            _chaseTarget = false;
        }

        /// <summary>
        /// Steps back one level: a pending teleport question first, then the topmost
        /// window; with nothing left to close, keyboard focus is let go.
        /// </summary>
        private void ClosePanels()
        {
            // A pending teleport question takes one press on its own. The windows are only looked
            // at on the next press.
            if (_teleportAsk) { _teleportAsk = false; return; }   // asked first - it owns the click

            // What Esc steps back through comes from the same registry the windows
            // live in, so a window opened since is in it without this method growing
            // a case.
            if (_panels.CloseTopmost()) return;
            // The flag is only set once no window was left to close.
            _releaseKeyboardFocus = true;
        }

        /// <summary>Set when Esc finds no window left to close.</summary>
        private bool _releaseKeyboardFocus;

        /// <summary>
        /// Let the on-screen joystick come and go with the mode, then steer from
        /// it. Below the mobile breakpoint this does nothing and the keyboard
        /// steers exactly as it always did.
        /// </summary>
        private void TickJoystick()
        {
            if (!TouchMenu.Wanted) return;
            // The radius is refreshed every tick, so a change of layout takes effect without
            // restarting the stick.
            Joystick.Radius = HudLayout.JoystickRadius;
            // Several fingers at once go to the per-finger path from here on:
            // steering and fighting are different hands.
            if (Input.touchCount > 0 || _joystickFinger >= 0)
            {
                TickJoystickTouches();
                return;
            }
            Vector2 pointer = UiScale.ToGui(new Vector2(MelbedorInput.PointerPosition.x,
                Screen.height - MelbedorInput.PointerPosition.y));
            // Begin needs the pointer to be pressed this frame. A press that starts on a panel and
            // then drags onto the stick never steers.
            if (MelbedorInput.PointerDown && JoystickClaims(pointer) && !PointerOverPanel())
            {
                _joystick.Begin(pointer.x, pointer.y);
            }
            else if (_joystick.Active && MelbedorInput.PointerHeld)
            {
                _joystick.Move(pointer.x, pointer.y);
            }
            else if (_joystick.Active && !MelbedorInput.PointerHeld)
            {
                _joystick.End();
            }
        }

        /// <summary>
        /// Steering by touches: one finger - the first one that lands on the
        /// stick - standing on the joystick, read from Input.touches. A second
        /// or third finger off a window is never read, which is what leaves the
        /// right thumb free for the skill buttons across the screen.
        /// </summary>
        private void TickJoystickTouches()
        {
            bool stood = false;
            int mobileBarFinger = _mobileBar?.BusyPointer ?? -1;
            for (int i = 0; i < Input.touchCount; i++)
            {
                Touch t = Input.GetTouch(i);
                Vector2 g = UiScale.ToGui(new Vector2(t.position.x, Screen.height - t.position.y));
                if (t.fingerId == _joystickFinger)
                {
                    // A finger that has ended or been cancelled leaves stood false, and the
                    // release below ends the stick.
                    if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) continue;
                    stood = true;
                    _joystick.Move(g.x, g.y);
                }
                else if (_joystickFinger < 0 && t.phase == TouchPhase.Began
                         && t.fingerId != mobileBarFinger && JoystickClaims(g)
                         && !TouchOverPanel(g, t.fingerId))
                {
                    _joystickFinger = t.fingerId;
                    _joystick.Begin(g.x, g.y);
                    stood = true;
                }
            }
            // This ends the stick both for a lifted finger and for a finger id that no longer
            // shows up in Input.touches.
            if (!stood && _joystickFinger >= 0)
            {
                _joystickFinger = -1;
                if (_joystick.Active) _joystick.End();
            }
        }

        /// <summary>
        /// Panel test for a touch that is not the stick's own: the one check the
        /// mouse pointer gets for free, run against a finger's position and - for
        /// uGUI - against that finger's own EventSystem entry.
        /// </summary>
        private bool TouchOverPanel(Vector2 point, int fingerId)
        {
            // A menu of our own is open: the touch on its rows is not the stick's
            // to steer with, and Begin's first Move would drag it off them.
            if (_panels.AnyMenuOpen) return true;
            EventSystem es = EventSystem.current;
            // IsPointerOverGameObject is given the finger id, so uGUI is asked about this one
            // touch and not about the mouse pointer.
            if (es != null && es.IsPointerOverGameObject(fingerId)) return true;
            if (_panels.ContainsMouse(point)) return true;
            if (ItemInfoPopup.LayerRect.Contains(point)) return true;
            if (_reviveOpen && ReviveDialogRect().Contains(point)) return true;
            if (_chatPanel.ContainsMouse(point)) return true;
            return _notices.BoxBounds.Contains(point);
        }

        /// <summary>
        /// Where a shortcut square sits: on the mobile bar under the mobile
        /// breakpoint, on the desktop bar otherwise.
        /// </summary>
        private Rect SkillSlotRect(int position)
        {
            Rect safe = HudLayout.Safe;
            // The safe rect above is only used by the desktop bar.
            if (TouchMenu.Wanted) return MobileSlotRect(position);
            return DesktopSlotRect(safe, position);
        }

        /// <summary>
        /// Pressing a 1-9 key fires the matching shortcut slot by index.
        ///
        /// Slots are the 10 shortcut buttons by position, not by skill level.
        /// </summary>
        private void TickSkillBar()
        {
            // The refresh runs before the typing check, so cooldowns and MP go on updating while a
            // text field has focus.
            _skillBar.Refresh(SkillCatalogs.Skills, _learnedSkills, _myMp, Time.time);
            _skillBar.SetPageSize(5);

            // Q and E page the bar.
            if (TypingInTextField()) return;
            if (MelbedorInput.KeyDown(KeyCode.Q)) _skillBar.PreviousPage();
            if (MelbedorInput.KeyDown(KeyCode.E)) _skillBar.NextPage();
            // Only as many keys as the page has slots are read. The break fires at most one slot
            // per frame.
            for (int i = 0; i < SkillKeys.Length && i < _skillBar.PageSize; i++)
            {
                if (MelbedorInput.KeyDown(SkillKeys[i])) { CastSlot(_skillBar.VisibleSlot(i)); break; }
            }
            // A tap on a skill square and a click on a desktop square are the same
            // press - both land here as the focused target and fire together.
            if (_touchAction == TouchAction.CastSkill)
            {
                _touchAction = TouchAction.None;
                CastSlot(_touchSkillSlot);
            }
        }

        /// <summary>Casts the shortcut at a full-bar slot (0-9), a no-op on an empty one.</summary>
        private void CastSlot(int index)
        {
            // Indexes outside 0-9 are ignored, which covers -1 and slot numbers from a page that
            // doesn't exist.
            if (index < 0 || index >= 10) return;
            Melbedor.Client.View.Panels.SkillBar.Slot slot = _skillBar[index];
            if (slot.Empty) return;
            // The deadline is set before the readiness check, so a refused press still keeps the
            // bar up for 6 seconds.
            _combatUntil = Time.time + 6f;   // keep the bar up into the rest after
            if (!slot.Ready) { ShowNotice(slot.Name + ": " + slot.Blocked); return; }
            if (MeCasting) { ShowNotice(Loc.T("Đang niệm chiêu khác.")); return; }
            ChaseDuelOpponentIfIdle();
            SendUseSkill(slot.SkillId, _targetEntityId);
        }
    }
}
