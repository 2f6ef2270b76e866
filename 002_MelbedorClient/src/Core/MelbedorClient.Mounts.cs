/*
 * Per-frame input and panel handlers for the client cover ground pickup, the player context menu,
 * social panels, chat, zones, skills, bag and settings, and mounts, along with handshake, ping and
 * bandwidth helpers. Panels queue requests, and each tick drains them through Take calls, then
 * turns them into network intents or local notices. Mount state is kept in parallel lists that
 * share one index per owned mount. Each MountStatePacket rebuilds those lists as a whole, and the
 * mount panel is bound to them on every frame it is visible. Most handlers return early until the
 * own entity id is known.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.Config;
using Melbedor.Client.Core;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Panels;
using Melbedor.Client.View.Social;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Items;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Skills;
using Melbedor.Shared.Mounts;
namespace Melbedor.Client.Core
{
    public sealed partial class MelbedorClient : MonoBehaviour
    {
        /// <summary>
        /// X to lift an item off the ground or gather a quest spot. Nearest loot within 2.5 units.
        /// </summary>
        void TickPickup()
        {
            // The hotkey is ignored while a text field has focus, so typing X in chat does not
            // trigger a pickup.
            if (TypingInTextField() || !MelbedorInput.KeyDown(KeyCode.X)) return;
            var me = _world?.Get(_myEntityId);
            if (me == null || me.GameObject == null) return;
            var p = me.GameObject.transform.position;
            // Nearest works on the horizontal x and z position and returns 0 when no loot lies
            // within 2.5 units. Any loot found wins over quest gathering, so one press does only
            // one of the two.
            int id = _groundLoot.Nearest(p.x, p.z, 2.5f);
            if (id != 0) { SendPickup(id); return; }
            TryGatherQuestSpot(p);
        }

        void TickPlayerMenu()
        {
            if (_playerMenu.Visible)
            {
                // While the menu is open, its entity id is copied every frame. The menu closes
                // once the selected target changes, the world is gone, or that entity is no longer
                // present, for example after the player walks out of view.
                _playerMenuEntityId = _playerMenu.EntityId;
                if (_playerMenu.EntityId != _targetEntityId || _world == null || _world.Get(_playerMenu.EntityId) == null)
                    _playerMenu.Close();
            }
            string who;
            // TakeAction hands over at most one pending menu choice per frame, together with the
            // chosen player's name.
            var action = _playerMenu.TakeAction(out who);
            // A choice with an empty name is dropped, so no intent is sent without a target.
            if (action == PlayerAction.None || who.Length == 0) return;
            switch (action)
            {
                case PlayerAction.Whisper: _chatPanel.BeginWhisper(_chatLog, who); break;
                // InviteToParty below sends the same MenuMateLeader action, cast to PartyAction.
                // Guild invites, Block, Unblock and Inspect show no notice from this switch.
                case PlayerAction.PartyTogether: SendPartyIntent((PartyAction)MenuMateLeader, who); ShowNotice(Melbedor.Shared.Localization.Loc.T("Đã ngỏ lời đi chung đội với ") + who + "."); break;
                case PlayerAction.InviteParty: SendPartyIntent(PartyAction.Invite, who); ShowNotice(Melbedor.Shared.Localization.Loc.T("Đã gửi lời mời tổ đội tới ") + who + "."); break;
                case PlayerAction.InviteGuild: SendGuildIntent(GuildAction.Invite, who); break;
                case PlayerAction.ApplyParty: SendPartyIntent(PartyAction.Apply, who); ShowNotice(Melbedor.Shared.Localization.Loc.T("Đã gửi lời xin vào đội của ") + who + "."); break;
                case PlayerAction.Trade: SendTradeIntent(TradeAction.Invite, who); ShowNotice(Melbedor.Shared.Localization.Loc.T("Đã gửi lời mời giao dịch tới ") + who + "."); break;
                case PlayerAction.Duel: SendDuelIntent(DuelAction.Invite, who); ShowNotice(Melbedor.Shared.Localization.Loc.T("Đã gửi lời khiêu chiến tới ") + who + "."); break;
                case PlayerAction.Befriend: SendFriendIntent(FriendAction.Invite, who); ShowNotice(Melbedor.Shared.Localization.Loc.T("Đã gửi lời mời kết bạn tới ") + who + "."); break;
                case PlayerAction.Block: SendFriendIntent(FriendAction.Block, who); break;
                case PlayerAction.Unblock: SendFriendIntent(FriendAction.Unblock, who); break;
                case PlayerAction.Inspect: InspectByName(who); break;
            }
        }

        void TickSocialPanel()
        {
            // Only the panel hotkeys wait for text focus to clear. The panel ticks and all the
            // answer and request drains below run every frame.
            if (!TypingInTextField())
            {
                if (MelbedorInput.KeyDown(KeyCode.G)) ToggleGuildPanel();
                if (MelbedorInput.KeyDown(KeyCode.H)) ToggleFriendPanel();
                if (MelbedorInput.KeyDown(KeyCode.L)) ToggleQuestLog();
                if (MelbedorInput.KeyDown(KeyCode.C)) _chatPanel.OpenByKey(_chatLog, KeyCode.C);
            }
            _guildPanel.Tick();
            _friendPanel.Tick();
            NoticeBoard.Action noticeAction; bool accepted; string noticeWho;
            // Duel and trade answers carry the inviter's name. Party and guild answers send an
            // empty target and also clear the stored invite in _social.
            if (_notices.TakeAnswer(out noticeAction, out accepted, out noticeWho))
            {
                if (noticeAction == NoticeBoard.Action.DuelInvite) SendDuelIntent(accepted ? DuelAction.Accept : DuelAction.Refuse, noticeWho);
                if (noticeAction == NoticeBoard.Action.TradeInvite) SendTradeIntent(accepted ? TradeAction.Accept : TradeAction.Decline, noticeWho);
                if (noticeAction == NoticeBoard.Action.PartyInvite)
                {
                    SendPartyIntent(accepted ? PartyAction.Accept : PartyAction.Decline, "");
                    _social.ClearPartyInvite();
                }
                else if (noticeAction == NoticeBoard.Action.GuildInvite)
                {
                    SendGuildIntent(accepted ? GuildAction.Accept : GuildAction.Decline, "");
                    _social.ClearGuildInvite();
                }
            }
            // One string serves as the out slot for every drain. Each Take call consumes only its
            // own panel's pending request, so all sources are polled each frame and several may
            // fire in the same frame.
            string whisper;
            if (_friendPanel.TakeWhisper(out whisper)) _chatPanel.BeginWhisper(_chatLog, whisper);
            if (_guildPanel.TakeWhisper(out whisper)) _chatPanel.BeginWhisper(_chatLog, whisper);
            if (_chatPanel.TakeWhisperRequest(out whisper)) _chatPanel.BeginWhisper(_chatLog, whisper);
            if (_friendPanel.TakeInspect(out whisper)) InspectByName(whisper);
            if (_guildPanel.TakeInspect(out whisper)) InspectByName(whisper);
            if (_chatPanel.TakeInspect(out whisper)) InspectByName(whisper);
            if (_friendPanel.TakePartyInvite(out whisper)) InviteToParty(whisper);
            if (_guildPanel.TakePartyInvite(out whisper)) InviteToParty(whisper);
            if (_chatPanel.TakePartyInvite(out whisper)) InviteToParty(whisper);
            if (_guildPanel.TakeBefriend(out whisper)) Befriend(whisper);
            if (_chatPanel.TakeBefriend(out whisper)) Befriend(whisper);
            bool block;
            if (_chatPanel.TakeBlock(out whisper, out block)) SendFriendIntent(block ? FriendAction.Block : FriendAction.Unblock, whisper);
            // The guild panel gets the own name every frame, which is an empty string while the
            // own entity is not in the world.
            _guildPanel.SetMyName(MyCharacterName);

            SocialCommand command;
            // These loops drain every queued command within the frame, not just one. Each command
            // goes through Send, which also echoes a notice.
            while (_socialPanel.TakeCommand(out command))
            {
                // An invite answered in the box is taken off the notice button too.
                if (command.HasParty && (command.PartyAction == PartyAction.Accept || command.PartyAction == PartyAction.Decline)) _notices.DropInvites(NoticeBoard.Action.PartyInvite);
                if (command.HasGuild && (command.GuildAction == GuildAction.Accept || command.GuildAction == GuildAction.Decline)) _notices.DropInvites(NoticeBoard.Action.GuildInvite);
                Send(command);
            }
            while (_guildPanel.TakeCommand(out command)) Send(command);
            while (_friendPanel.TakeCommand(out command)) Send(command);
        }

        void CloseRowMenus()   // a click elsewhere retreats the action pill to its face
        {
            // Every row menu of the four list panels is closed together, whatever menu was open.
            _friendPanel.CloseMenu();
            _guildPanel.CloseMenu();
            _chatPanel.CloseMenu();
            _leaderboard.CloseMenu();
        }

        /// <summary>
        /// Opening either panel hands it the current social state.
        /// </summary>
        void ToggleGuildPanel() { if (_guildPanel.Visible) _guildPanel.Close(); else _guildPanel.Open(_social); }
        void ToggleFriendPanel() { if (_friendPanel.Visible) _friendPanel.Close(); else _friendPanel.Open(_social); }

        string MyCharacterName
        {
            // This is empty when the world is missing or the own entity is not loaded, never null.
            get { var e = _world?.Get(_myEntityId); return e == null ? "" : e.Name; }
        }

        void InspectByName(string name)
        {
            // The info panel opens at once, with id 0 when the player is not in view. The server
            // is then asked by entity id when the player is visible and by name otherwise.
            int id = EntityIdOfPlayer(name);
            _playerInfo.Open(id, name);
            if (id != 0) SendRequestPlayerInfo(id); else SendRequestPlayerInfoByName(name);
        }

        bool AlreadyFriend(string name)
        {
            // The match is case-insensitive. A null or empty name, or missing social state, counts
            // as not a friend.
            if (_social == null || string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < _social.Friends.Count; i++)
                if (string.Equals(_social.Friends[i].Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// This shares its action and notice text with the PartyTogether menu case.
        /// </summary>
        void InviteToParty(string name)
        {
            SendPartyIntent((PartyAction)MenuMateLeader, name);
            ShowNotice(Melbedor.Shared.Localization.Loc.T("Đã ngỏ lời đi chung đội với ") + name + ".");
        }

        void Befriend(string name)
        {
            SendFriendIntent(FriendAction.Invite, name);
            ShowNotice(Melbedor.Shared.Localization.Loc.T("Đã gửi lời mời kết bạn tới ") + name + ".");
        }

        int EntityIdOfPlayer(string name)
        {
            // This is a linear scan of all entities. The first player whose name matches
            // case-insensitively wins, and 0 means no visible player has that name.
            if (_world == null || string.IsNullOrEmpty(name)) return 0;
            foreach (var e in _world.All)
                if (e.Kind == EntityKind.Player && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) return e.EntityId;
            return 0;
        }

        void Send(SocialCommand command)
        {
            // Only one intent is sent, with priority party, then guild, then friend. Echo still
            // runs afterwards.
            if (command.HasParty) SendPartyIntent(command.PartyAction, command.Target);
            else if (command.HasGuild) SendGuildIntent(command.GuildAction, command.Target);
            else if (command.HasFriend) SendFriendIntent(command.FriendAction, command.Target);
            Echo(command);
        }

        void Echo(SocialCommand command)   // confirm the intent — invites and applications answer in a toast
        {
            // The target is trimmed, and a blank target shows nothing. Only guild invites, guild
            // applications and friend invites produce a toast, so party commands are never echoed
            // here.
            string who = (command.Target ?? "").Trim();
            if (who.Length == 0) return;
            if (command.HasGuild && command.GuildAction == GuildAction.Invite) { ShowNotice(Melbedor.Shared.Localization.Loc.T("Đã mời ") + who + Melbedor.Shared.Localization.Loc.T(" vào bang.")); return; }
            if (command.HasGuild && command.GuildAction == GuildAction.Apply) { ShowNotice(Melbedor.Shared.Localization.Loc.T("Đã gửi đơn xin vào bang ") + who + "."); return; }
            if (command.HasFriend && command.FriendAction == FriendAction.Invite) ShowNotice(Melbedor.Shared.Localization.Loc.T("Đã gửi lời mời kết bạn tới ") + who + ".");
        }

        void ToggleSkillPanel()
        {
            // Closing only hides the panel. Opening places it once and rebuilds the board, so it
            // shows the current skills, points and gold.
            _skillPanel.Visible = !_skillPanel.Visible;
            if (!_skillPanel.Visible) return;
            _skillPanel.PlaceOnce();
            RebuildSkillBoard();
        }

        void RebuildSkillBoard()
        {
            var me = _world?.Get(_myEntityId);
            // The rebuild is skipped while the own entity or the skill catalog is missing, and the
            // board then keeps its earlier content.
            if (me == null || SkillCatalogs.Skills == null) return;
            _skillBoard.Rebuild(SkillCatalogs.Skills, me.Role, me.BaseClass,
                _learnedSkills, _skillPoints, _myGold, ScriptureCatalog.Current);
        }

        void ToggleZonePanel()
        {
            // With _zoneIndex at 0 nothing happens. On a map without zones the panel is forced
            // hidden instead of toggled.
            if (_zoneIndex == 0) return;
            if (MapHasNoZones) { _zonePanel.Visible = false; return; }
            _zonePanel.Visible = !_zonePanel.Visible;
            if (_zonePanel.Visible) _zonePanel.PlaceOnce();
        }

        void TickChat()
        {
            // Enter is read once. While the smith window is visible and no field has focus, the
            // arrows and Tab move its selection and Escape goes to it. If KeyEnter reports it used
            // Enter, chat does not open.
            bool wantsOpen = MelbedorInput.KeyDown(KeyCode.Return) || MelbedorInput.KeyDown(KeyCode.KeypadEnter);
            if (_smith.Visible && !TypingInTextField())
            {
                if (MelbedorInput.KeyDown(KeyCode.LeftArrow) || MelbedorInput.KeyDown(KeyCode.RightArrow) || MelbedorInput.KeyDown(KeyCode.Tab)) _smith.KeyMove();
                if (MelbedorInput.KeyDown(KeyCode.Escape)) _smith.KeyEscape();
                if (wantsOpen && _smith.KeyEnter()) wantsOpen = false;
            }
            // Enter either sends what is in the chat box or, when RequestSend returns false, opens
            // the box.
            if (wantsOpen && !_chatPanel.RequestSend()) _chatPanel.Open(_chatLog);
            // TakeDraft yields an empty string when nothing is pending, and only non-empty drafts
            // are sent.
            string draft = _chatPanel.TakeDraft();
            if (draft.Length > 0) SendChat(draft);
        }

        void TickZonePanel()
        {
            // The label press flag is consumed in the same frame it is seen, so each press toggles
            // the panel once.
            if (_zoneLabelPressed) { _zoneLabelPressed = false; ToggleZonePanel(); }
            int pick = _zonePanel.Tick();
            // A positive value from Tick is the zone the player picked.
            if (pick > 0) SendChangeZone(pick);
            if (!_zonePanel.Visible || _myEntityId == 0) return;
            // The zone list is requested only while the panel is open and the player is logged in,
            // and the request rate is paced by the board against scaled game time.
            if (!_zoneBoard.NeedsRefresh(Time.time)) return;
            SendRequestZoneList();
        }

        static bool TypingInTextField()   // don't fire hotkeys while a field has focus
            => GUIUtility.keyboardControl != 0 || UiControls.AnyInputFocused;

        bool HasMount
        {
            get
            {
                // An entry counts when its end time is 0 or still ahead in real time. For example,
                // 30 seconds left received at t=100 gives an end of 130: the check is true at
                // 129.9 and false at 130. An empty list gives false.
                float now = Time.realtimeSinceStartup;
                for (int i = 0; i < _mountIds.Count; i++)
                    if (_mountEndsAt[i] == 0f || _mountEndsAt[i] > now) return true;   // lifetime-less owns forever
                return false;
            }
        }

        void ClearMounts()
        {
            // This resets all seven parallel lists and both the active and the riding key to 0.
            _mountIds.Clear(); _mountImages.Clear(); _mountEndsAt.Clear();
            _mountOpened.Clear(); _mountLocks.Clear(); _mountCapacity.Clear(); _mountTraits.Clear();
            _mountActive = 0;
            _mountRiding = 0;
        }

        void ApplyMountState(MountStatePacket packet)
        {
            float now = Time.realtimeSinceStartup;
            // The state is replaced outright, not merged. Every packet array except Images is read
            // at the index of its entry in Mounts, so these arrays line up with the mount list.
            _mountIds.Clear();
            _mountImages.Clear();
            _mountEndsAt.Clear();
            _mountOpened.Clear(); _mountLocks.Clear(); _mountCapacity.Clear(); _mountTraits.Clear();
            for (int i = 0; i < packet.Mounts.Length; i++)
            {
                _mountIds.Add(packet.Mounts[i]);
                // When Images is null or shorter than Mounts, the mount id stands in as its own
                // image.
                _mountImages.Add(packet.Images != null && i < packet.Images.Length ? packet.Images[i] : packet.Mounts[i]);
                // Seconds left become an absolute real-time end, while 0 stays 0 and means no
                // expiry. For example, 600 received at now=50 gives an end of 650.
                _mountEndsAt.Add(packet.SecondsLeft[i] == 0 ? 0f : now + packet.SecondsLeft[i]);
                _mountOpened.Add(packet.Opened[i]); _mountLocks.Add(packet.Locks[i]); _mountCapacity.Add(packet.Capacity[i]);
            }
            // Traits are copied as one flat list, not split per mount.
            _mountTraits.AddRange(packet.Traits);
            _mountActive = packet.Active;
            _mountRiding = packet.Riding;
            // The own entity's look is set from the image of the mount being ridden. A riding key
            // of 0 maps to 0 unless 0 is itself an owned id.
            if (_world != null) _world.SetMount(_myEntityId, MountImageOf(packet.Riding));
            // An empty rejection text means no notice is shown.
            var text = MountRejectionText(packet.Rejection);
            if (text.Length > 0) ShowNotice(text);
        }

        static string MountRejectionText(MountRejection rejection)
        {
            switch (rejection)
            {
                case MountRejection.NoMount: return Melbedor.Shared.Localization.Loc.T("Bạn chưa có toạ kỵ nào còn hạn — mua thẻ ở Thần Y hoặc Tiệm Tạp Hóa.");
                case MountRejection.Dead: return Melbedor.Shared.Localization.Loc.T("Đang nằm gục thì không lên thú được.");
                case MountRejection.JustAttacked: return Melbedor.Shared.Localization.Loc.T("Vừa ra đòn — chờ một lát mới lên thú được.");
                case MountRejection.NotOwned: return Melbedor.Shared.Localization.Loc.T("Con thú này đã hết hạn.");
                case MountRejection.NotEnoughFragments: return Melbedor.Shared.Localization.Loc.T("Chưa đủ Mảnh Toạ Kỵ để ghép con này.");
                case MountRejection.CannotForge: return Melbedor.Shared.Localization.Loc.T("Con này không ghép được bằng mảnh.");
                case MountRejection.BookFull: return Melbedor.Shared.Localization.Loc.T("Sổ toạ kỵ đã đầy — không nhận thêm con mới được (mảnh vẫn còn nguyên).");
                case MountRejection.NotEnoughGold: return Melbedor.Shared.Localization.Loc.T("Không đủ vàng để tẩy luyện.");
                case MountRejection.NotEnoughGems: return Melbedor.Shared.Localization.Loc.T("Không đủ ngọc.");
                case MountRejection.BadLocks: return Melbedor.Shared.Localization.Loc.T("Khoá quá số dòng cho phép — phải chừa ít nhất một dòng để luyện.");
                case MountRejection.LinesFull: return Melbedor.Shared.Localization.Loc.T("Con này đã mở đủ dòng tẩy luyện.");
            }
            // Any rejection not listed, including a success value if one exists, maps to an empty
            // string.
            return "";
        }

        void SendMountIntent(MountAction action, ushort mount, ushort option = 0)
        {
            // Nothing is sent before the own entity id is known. The packet is written into the
            // shared send buffer and sent reliably.
            if (_myEntityId == 0) return;
            var w = new PacketWriter(_sendBuffer);
            new MountIntentPacket { Action = action, Mount = mount, Option = option }.Write(ref w);
            _transport.SendReliable(w.Written());
        }

        /// <summary>
        /// Ride and Dismount both pass mount 0. The choice between them follows only the local
        /// riding key.
        /// </summary>
        void ToggleMount() => SendMountIntent(_mountRiding != 0 ? MountAction.Dismount : MountAction.Ride, 0);

        void TickMount()   // K mounts, or brings you down from one
        {
            // Without a mount that is still valid, the NoMount text is shown locally and nothing
            // is sent.
            if (_myEntityId == 0 || TypingInTextField() || !MelbedorInput.KeyDown(KeyCode.K)) return;
            if (!HasMount) { ShowNotice(MountRejectionText(MountRejection.NoMount)); return; }
            ToggleMount();
        }

        Rect MountButtonRect()
        {
            // On a desktop layout the button is a square the size of a row button, placed 6 units
            // left of the touch menu row and aligned to its top. For example, a row at x=400 with
            // a size of 48 puts the button at x=346.
            if (TouchMenu.Wanted) return MobileMountRect();   // beside the busy corner, never on top of it
            Rect r = _touchMenu.RowRect;   // left of the same row as the social launchers
            float size = TouchMenu.RowButtonSize;
            return new Rect(r.x - 6f - size, r.y, size, size);
        }

        /// <summary>The empty corner of mobile — above the slot cluster, clear of the row and map.</summary>
        Rect MobileCornerButtonRect()
        {
            float size = HudLayout.MountButtonSize;
            // This takes the slot with the smallest y among slots 0 to 4. The button's right edge
            // lines up with that slot's right edge, and the button sits 6 units above the slot's
            // top.
            Rect high = MobileSlotRect(0);
            for (int i = 1; i < 5; i++)
            {
                Rect r = MobileSlotRect(i);
                if (r.y < high.y) high = r;
            }
            return new Rect(high.xMax - size, high.y - 6f - size, size, size);
        }

        /// <summary>The button shows to anyone who can ride, with an active mount and the world map closed.</summary>
        bool MountHudShowing => _myEntityId != 0 && HasMount && _mountActive != 0 && !_worldMap.Visible;

        bool PointerOverMount(UnityEngine.Vector2 point)
            => MountHudShowing && RoundButton.Contains(MountButtonRect(), point);

        ushort MountImageOf(ushort key)   // the character's look lives on the activation line, not the owned line
        {
            int i = _mountIds.IndexOf(key);
            // This falls back to the key itself when the key is not owned or has no image entry.
            return i >= 0 && i < _mountImages.Count ? _mountImages[i] : key;
        }

        /// <summary>The mount's own loot icon — the goods each one is awarded as.</summary>
        Sprite MountIcon(ushort mount)
        {
            // The result is null for mount 0 or while the goods catalog is not loaded.
            if (mount == 0 || !GoodsCatalog.IsLoaded) return null;
            int icon;
            if (!_mountIconIds.TryGetValue(mount, out icon))
            {
                // The first goods entry whose use is Mount and whose MountSprite matches is taken.
                // The icon id is cached per mount, with 0 meaning no match, so a miss is not
                // scanned again.
                icon = 0;
                foreach (var goods in GoodsCatalog.Current.All())
                    if (goods.Use != null && goods.Use.Kind == GoodsUseKind.Mount && goods.Use.MountSprite == mount)
                    { icon = goods.IconId; break; }
                _mountIconIds[mount] = icon;
            }
            return icon > 0 ? ArtLibrary.Sprite("Icon/Item", icon) : null;
        }

        int MountFragmentCount()
        {
            GoodsDefinition goods;
            // The count is 0 while the catalog is unloaded or has no "ManhToaKy" entry. Otherwise
            // it is the bag count of that goods id.
            if (!GoodsCatalog.IsLoaded || !GoodsCatalog.Current.TryGet("ManhToaKy", out goods)) return 0;
            return BagGoodsCount(goods.Id);
        }

        void TickMountPanel()
        {
            if (_sheet.TakeMountPanelRequest()) _mountPanel.Toggle();
            if (!_mountPanel.Visible) return;
            var me = _world?.Get(_myEntityId);
            // The panel is rebound every visible frame with the live lists, look and fragment
            // count, so it reflects each new state packet.
            _mountPanel.Bind(_mountIds, _mountImages, _mountEndsAt, _mountActive, _mountRiding,
                me != null ? AvatarLook.Of(me) : (AvatarLook?)null, MountFragmentCount(),
                _mountOpened, _mountTraits, _mountLocks, _mountCapacity);
            MountAction action; ushort mount, option;
            // At most one panel request is handled per frame.
            if (!_mountPanel.TakeRequest(out action, out mount, out option)) return;
            if (action == MountAction.Dismount) { SendMountIntent(MountAction.Dismount, 0); return; }
            if (action == MountAction.Unselect)
            { SendMountIntent(MountAction.Unselect, 0); return; }
            // These actions are forwarded with both the mount and the option value. Dismount and
            // Unselect always pass mount 0.
            if (action == MountAction.Refine || action == MountAction.SetLocks
                || action == MountAction.Unlock || action == MountAction.Forge)
            { SendMountIntent(action, mount, option); return; }
            // Any other action counts as picking a mount. Select is sent when the pick differs
            // from the active one, then Ride when not riding, and both may go out in the same
            // frame, Select first.
            if (mount != _mountActive) SendMountIntent(MountAction.Select, mount);
            if (_mountRiding == 0) SendMountIntent(MountAction.Ride, 0);
        }

        void SendHandshake(string ticket, long characterId)
        {
            var w = new PacketWriter(_sendBuffer);
            // The view radius is clamped into the ushort range, 0 to 65535. Plaintext is accepted
            // on the transport before the handshake is sent.
            new HandshakePacket { ProtocolVersion = ProtocolInfo.Version, Ticket = ticket, ServerId = ServerId, CharacterId = characterId, ViewRadius = (ushort)Mathf.Clamp(ViewRadius, 0, ushort.MaxValue) }.Write(ref w);
            _transport.AcceptPlaintext = true;
            _transport.SendHandshake(w.Written());
        }

        void SendPingIfDue()
        {
            if (Time.time < _nextPingTime) return;
            // Pings are sent at most once per second of scaled game time. Each carries the current
            // UTC time in Unix milliseconds.
            _nextPingTime = Time.time + 1f;
            var w = new PacketWriter(_sendBuffer);
            w.WriteByte((byte)ClientOpcode.Ping);
            w.WriteLong(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            _pingSentAt = Time.realtimeSinceStartup;   // the pong comes back unreliably; keep the frame stamp for pacing
            _transport.SendUnreliable(w.Written());
        }

        /// <summary>Transport counters into a per-second rate, refreshed at most once a second.</summary>
        void SampleBandwidth()
        {
            if (_transport == null) return;
            // The rate covers received and sent bytes together.
            long total = _transport.BytesReceived + _transport.BytesSent;
            float now = Time.realtimeSinceStartup;
            // A mark time of 0 or less means no sample yet, so the first call only sets the mark.
            if (_bandwidthMarkTime <= 0f)
            {
                _bandwidthMarkTime = now;
                _bytesAtMark = total;
                return;
            }
            float seconds = now - _bandwidthMarkTime;
            if (seconds < 1f) return;
            // For example, 1,200,000 bytes at the mark and 1,230,000 bytes 1.5 seconds later give
            // 20,000 bytes per second.
            _bytesPerSecond = (total - _bytesAtMark) / seconds;
            _bytesAtMark = total;
            _bandwidthMarkTime = now;
        }

        void TickSkillPanel()
        {
            if (!TypingInTextField() && MelbedorInput.KeyDown(KeyCode.S)) ToggleSkillPanel();
            if (_sheet.TakeSkillPanelRequest()) ToggleSkillPanel();
            if (_sheet.TakeBookPanelRequest()) _books.Toggle();
            if (_sheet.TakeBagBuyRequest()) SendBuyBagSlot();
            if (_sheet.TakeBagSortRequest()) SendSortBag();
            bool graphicsSaving;
            // A change from the settings panel is applied first. The panel is then given the live
            // value every frame, so it shows the actual state even when nothing changed.
            if (_settings.TakeGraphicsChange(out graphicsSaving)) SetGraphicsSaving(graphicsSaving);
            _settings.Saving = GraphicsSaving;
            bool weatherOn;
            if (_settings.TakeWeatherChange(out weatherOn)) SetWeatherOn(weatherOn);
            _settings.Weather = WeatherOn;
            bool autoParty;
            if (_settings.TakeAutoPartyChange(out autoParty)) SetAutoParty(autoParty);
            _settings.AutoParty = AutoPartyOn;
            LootFilter filter;
            if (_lootFilter.TakeSave(out filter)) SendLootFilter(filter);
            var me = _world != null ? _world.Get(_myEntityId) : null;
            // The loot filter is bound only while the own entity exists, using the bag and the own
            // level, role and base class.
            if (me != null) _lootFilter.Bind(_bag, me.Level, me.Role, me.BaseClass);
            _sheet.BagLockLabel = BagLockButtonLabel;
            if (_sheet.TakeBagLockRequest()) OpenBagLockPrompt(false);
            _sheet.VipLevel = _vipLevel;
            int vipStep = _sheet.TakeBagVipRequest();
            if (vipStep != 0) OpenVipPanel(vipStep);
            DockStorage();
            int splitSlot, splitAmount;
            // Slots are cast to byte and the split amount to ushort for the packets.
            if (_sheet.TakeBagSplitRequest(out splitSlot, out splitAmount)) SendSplitBag((byte)splitSlot, (ushort)splitAmount);
            int fromSlot, toSlot;
            if (_sheet.TakeBagSwapRequest(out fromSlot, out toSlot)) SendSwapBag((byte)fromSlot, (byte)toSlot);
            if (_skillPanel.TakeCloseRequest()) { _skillPanel.Visible = false; _skillPanel.CloseMenu(); }
            int assignId, assignSlot, learnId;
            if (_skillPanel.TakeAssignRequest(out assignId, out assignSlot))
            {
                var self = _world != null ? _world.Get(_myEntityId) : null;
                SkillDefinition def;
                // Id 0 clears the slot without checks. Any other id is assigned and sent only when
                // the catalog knows the skill and the own role and base class can learn it. The
                // board is rebuilt either way.
                if (assignId == 0 || (self != null && SkillCatalogs.Skills != null
                    && SkillCatalogs.Skills.TryGet(assignId, out def) && def.LearnableBy(self.Role, self.BaseClass)))
                { _skillBar.Assign(assignSlot, assignId); SendSkillBar(); }
                RebuildSkillBoard();
            }
            // TakeLearnRequest returns 0 when no learn request is pending.
            learnId = _skillPanel.TakeLearnRequest();
            if (learnId != 0) SendLearnSkill(learnId);
        }

        void TargetNearestMonster()
        {
            var me = _world != null ? _world.Get(_myEntityId) : null;
            if (me == null || me.GameObject == null || !me.IsAlive) return;
            var from = me.GameObject.transform.position;
            // A starting bound of 144 limits the search to 12 units of horizontal distance, and a
            // monster counts only when strictly closer. For example, a monster 5 units off in x
            // and 9 in z gives 106, which is below 144.
            int best = 0; float bestSq = 144f;
            foreach (var entity in _world.All)
            {
                if (entity.Kind != EntityKind.Monster || !entity.IsAlive) continue;
                // Monsters are measured at their server position, while the player is measured at
                // their own transform position, with height ignored.
                var delta = entity.ServerPosition - from; delta.y = 0f;
                if (delta.sqrMagnitude >= bestSq) continue;
                bestSq = delta.sqrMagnitude; best = entity.EntityId;
            }
            if (best == 0) return;
            // The found monster is pinned as the target and marked for chasing.
            _targetEntityId = best; _targetPinned = true; _chaseTarget = true;
        }
    }
}
