using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Melbedor.Shared.Items;
using Melbedor.Shared.Localization;
using Melbedor.Client.Config;
using Melbedor.Shared.Auth;
using Melbedor.Shared.Ids;
using Melbedor.Client.Net;
using Melbedor.Client.View.Social;
using Melbedor.Client.View.World;
using Melbedor.Shared.Protocol;
using DisconnectReason = Melbedor.Shared.Protocol.DisconnectReason;
using Melbedor.Shared.Skills;

namespace Melbedor.Client.Core
{
    /// <summary>
    /// Melbedor Client — MonoBehaviour chính: vòng đời kết nối, xử lý gói tin, gửi intent.
    /// </summary>
    public sealed partial class MelbedorClient : MonoBehaviour
    {
        private void ReportPacketFailure(Exception ex)
        {
            // The signature is the exception type plus only the first stack line, so the same type
            // thrown from two different places is reported twice, while a repeat from the same
            // place is caught by the set below.
            string signature = ex.GetType().Name + "|" + (ex.StackTrace ?? "").Split('\n')[0];
            // Một lỗi lặp lại 60 lần/giây không được lặp lại 60 dòng log — Debug.LogWarning cạnh
            // vòng lặp nhận gói tin đủ làm đứng game, nên chữ ký lỗi giống nhau chỉ báo đúng một lần.
            if (!_reportedFailures.Add(signature))
            {
                // A repeat only refreshes the status line, so the player still sees that something
                // is failing after the first full log.
                _status = Loc.T("có gói hỏng — xem console");
                return;
            }

            // Đầy đủ ngữ cảnh để đoán nguyên nhân: trong menu, camera/myEntityId đều bằng 0.
            Debug.LogError($"[Melbedor] Gói hỏng — màn={_flow.Screen} world={(_world == null ? "NULL" : _world.Count.ToString())} camera={(_camera == null ? "NULL" : "ok")} myEntity={_myEntityId} target={_targetEntityId} zone={_zoneIndex}\n{ex}");
        }

        // ----- Tiến trình nhân vật -------------------------------------------

        private void ApplyStats(StatChangedPacket packet)
        {
            // Every entity's stats go into the world view. Only the player's own packet also
            // updates the cached MP pair and the alive flag.
            _world.ApplyStats(packet);
            if (packet.EntityId == _myEntityId)
            {
                _myMp = packet.Mp;
                _myMaxMp = packet.MaxMp;
                TrackOwnLife(packet.Hp > 0);
            }
        }

        private void Reconcile(EntityStatePacket state)
        {
            if (state.EntityId != _myEntityId)
            {
                return;
            }

            // The intended position is converted to server map coordinates so the distance below
            // is measured in the same units as state.X and state.Y.
            WorldView.ToServer(_intendedPosition, out float mapX, out float mapY);
            // Lệch không quá 1,5 mét so với đường vừa đi thì không có gì để chỉnh
            if (_moveTrail.DistanceTo(Time.time, state.X, state.Y, mapX, mapY) <= 1.5f)
            {
                return;
            }

            Vector3 authored = WorldView.ToWorld(state.X, state.Y);
            // Only a correction past the tolerance moves the player. _reconcileCount counts these
            // snaps.
            SnapToServer(authored);
            _reconcileCount++;
        }

        private void ApplyZoneChanged(ZoneChangedPacket packet)
        {
            // The map fields change before the reset and before ShowNotice at the end, so the
            // notice is built after the new zone values are in place.
            _mapKey = packet.MapKey;
            _mapName = packet.MapDisplayName;
            _zoneIndex = packet.ZoneIndex;
            if (_world != null)
            {
                _world.Reset();
            }
            // Everything tied to the old zone is dropped here: loot piles, auto fight, duel and
            // selected targets, chase and move target. None of it can carry across maps.
            _groundLoot.Clear();
            _autoFight.Stop();
            _duelAutoAttackTarget = 0;
            _targetEntityId = 0;
            _chaseTarget = false;
            _moveTarget = null;
            // The player is placed at the server's spawn point, not at the old intended position.
            SnapToServer(WorldView.ToWorld(packet.X, packet.Y));
            _zoneBoard.Forget();
            _zonePanel.Visible = false;
            RefreshGates();
            ShowNotice(ZoneLabel);
        }

        // ----- Mất kết nối ---------------------------------------------------

        private void BeginReconnect()
        {
            // Auto fight and the duel auto-attack are stopped first, so nothing keeps issuing
            // attacks while there is no live link.
            _autoFight.Stop();
            _duelAutoAttackTarget = 0;
            _flow.ToConnecting();
            _reconnectAttempt = 0;
            // Số lần thử phải phủ đến cuối ân hạn
            _reconnectAttempts = ReconnectPolicy.AttemptsToCover(_graceSeconds);
            _lostAt = Time.time;
            _status = Loc.T("Mất kết nối");
            _targetEntityId = 0;
            CommandMove(null);
            StartCoroutine(ReconnectFlow());
        }

        // _handshakeOutcome: 0 = đang chờ, 1 = thành công, -1 = bị từ chối
        private IEnumerator ReconnectFlow()
        {
            for (int attempt = 0; attempt < _reconnectAttempts; attempt++)
            {
                _reconnectAttempt = attempt + 1;
                // attempt is 0-based for the delay schedule, while _reconnectAttempt above is
                // 1-based. The ready time is kept in a field rather than a local, so code outside
                // this coroutine can read it.
                _reconnectReadyAt = Time.time + ReconnectPolicy.DelayBefore(attempt);
                while (Time.time < _reconnectReadyAt)
                {
                    _status = ReconnectPolicy.Describe(_reconnectAttempt, _reconnectAttempts, _reconnectReadyAt - Time.time);
                    yield return null;
                }
                _status = ReconnectPolicy.Describe(_reconnectAttempt, _reconnectAttempts, 0f);

                // The previous attempt's link is disposed before each new try, so at most one
                // transport is alive. AttemptReconnect only assigns _transport after a successful
                // connect.
                if (_transport != null)
                {
                    _transport.Dispose();
                    _transport = null;
                }
                // Reset before every attempt. AttemptReconnect waits for this to leave 0, and a
                // value left over from an earlier attempt would end that wait at once.
                _handshakeOutcome = 0;
                yield return AttemptReconnect();

                if (_handshakeOutcome == 1)
                {
                    ResumeAfterReconnect();
                    yield break;
                }

                // Server bác thẳng: thử tiếp cũng vô ích, rơi về đăng nhập sớm thay vì treo tới hết ân hạn
                if (_handshakeOutcome == -1 && !WorthRetrying(_handshakeRejection))
                {
                    break;
                }
            }

            // The rejection text is shown whenever the last attempt ended in -1, even if the loop
            // ran out on a retryable rejection rather than breaking early.
            _flow.ToDisconnected(_handshakeOutcome == -1
                ? ScreenFlow.Describe(_handshakeRejection)
                : Melbedor.Shared.Localization.Loc.T("Mất kết nối và không nối lại được. Đăng nhập lại để chơi tiếp."));
        }

        // Bị server từ chối nhưng vẫn đáng thử lại: server đang lỗi/bận hoặc phiên chưa sẵn sàng.
        // Mọi lý do còn lại thì thử lại cũng vô ích
        private static bool WorthRetrying(DisconnectReason reason)
        {
            return reason == DisconnectReason.ServerError
                || reason == DisconnectReason.Busy
                || reason == DisconnectReason.SessionNotReady;
        }

        /// <summary>
        /// Một lần thử nối lại: xin vé vào mới bằng token đăng nhập rồi bắt tay lại, không hỏi lại người chơi.
        /// </summary>
        private IEnumerator AttemptReconnect()
        {
            EnterResponseDto enter = null;
            AuthError failure = null;
            yield return AuthApi.Enter(AuthUrl, _loginToken, ServerId,
                response => enter = response,
                error => failure = error);

            // Only "banned" and "invalid_token" mark the attempt as rejected. Any other failure,
            // or neither callback firing, leaves the outcome at 0, so ReconnectFlow waits and
            // tries again.
            if (enter is null)
            {
                // Bị nói rõ là bị cấm thì khỏi đợi tới hết giờ — đằng nào cũng không nối lại được
                if (failure != null && failure.Is("banned"))
                {
                    RejectReconnect(DisconnectReason.Banned);
                }
                else if (failure != null && failure.Is("invalid_token"))
                {
                    // Token đã hết giá trị: thả nhanh về đăng nhập, không giữ người chơi treo tới hết ân hạn.
                    RejectReconnect(DisconnectReason.InvalidTicket);
                }
                yield break;
            }

            // A ticket without a session key ends this attempt with the outcome still 0, which
            // counts as a retryable failure.
            if (enter.ticket is null || string.IsNullOrEmpty(enter.ticket.sessionKey))
            {
                yield break;
            }

            _characterId = enter.character.characterId;
            var transport = new LiteNetLibTransport();
            transport.Connect(enter.ticket.endpoint, enter.ticket.ticket, ServerId, _characterId);

            // The connect gets 5 seconds. On timeout the new transport is disposed here and
            // _transport stays null.
            float deadline = Time.time + 5f;
            while (!transport.IsConnected && Time.time < deadline)
            {
                yield return null;
            }
            if (!transport.IsConnected)
            {
                transport.Dispose();
                yield break;
            }

            // The session key is set before _transport is published and the handshake is sent, so
            // the handshake goes out on a keyed link.
            transport.UseSessionKey(Convert.FromBase64String(enter.ticket.sessionKey));
            // Entity state from before the drop is discarded before the handshake goes out: the
            // server sends the world again on the new link, and its reply is handled in Update.
            if (_world != null)
            {
                _world.Reset();
            }
            _targetEntityId = 0;
            _transport = transport;
            SendHandshake(enter.ticket.ticket, _characterId);

            // This is a second 5 second window, for the handshake reply. If it runs out,
            // _handshakeOutcome stays 0 and _transport stays assigned; the next pass of
            // ReconnectFlow disposes it before trying again.
            deadline = Time.time + 5f;
            while (_handshakeOutcome == 0 && Time.time < deadline)
            {
                yield return null;
            }
        }

        private void RejectReconnect(DisconnectReason reason)
        {
            // Clearing the login token means no later Enter call reuses a token the server has
            // already refused.
            _loginToken = "";
            _handshakeOutcome = -1;
            _handshakeRejection = reason;
        }

        private void ResumeAfterReconnect()
        {
            _flow.ToPlaying();
            _releaseKeyboardFocus = true;
            _backdrop.Release();
            CommandMove(null);
            _zoneBoard.Forget();
            _zonePanel.Visible = false;
            // Reset so a drop while alive does not look like a death on the first stat update
            // after resuming.
            _wasAlive = true;
            // Ping and bandwidth counters go back to their starting values, so samples from the
            // dead link are not mixed with the new one.
            _rttMs = -1;
            _pingSentAt = -1f;
            _bytesAtMark = 0;
            _bandwidthMarkTime = 0f;
            ShowNotice(Loc.T("Đã nối lại — ") + ZoneLabel);
        }

        // ----- Chat ----------------------------------------------------------

        private void SendChat(string text)
        {
            // _myEntityId is 0 until the player is in the world. Every Send method uses it as the
            // guard that a session exists.
            if (_myEntityId == 0 || string.IsNullOrEmpty(text))
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new ChatMessagePacket
            {
                Channel = _chatPanel.SendChannel,
                Target = _chatPanel.PrivateTarget,
                Text = text,
                ShowItem = false,
            }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>
        /// 【Món đồ】— khoe một món trong túi hoặc đang mặc lên kênh thế giới.
        /// </summary>
        private void SendShowOff(byte slot, bool equipped)
        {
            if (_myEntityId == 0)
            {
                return;
            }

            SlotView[] pocket = equipped ? _worn : _bag;
            // The slot must be within the chosen array, hold an item, and be equipment. Anything
            // else is ignored without a message.
            if (slot >= pocket.Length || pocket[slot].IsEmpty || !pocket[slot].IsEquipment)
            {
                return;
            }

            var writer = new PacketWriter(_sendBuffer);
            new ChatMessagePacket
            {
                Channel = ChatChannel.World,
                Target = "",
                Text = "『" + ItemView.FullName(pocket[slot]) + "』",
                ShowItem = true,
                ShowSlot = slot,
                ShowEquipped = equipped,
            }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        private void SendLearnSkill(int skillId)
        {
            if (_myEntityId == 0 || skillId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new LearnSkillIntentPacket { SkillId = skillId }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>
        /// Gửi bộ lọc nhặt — chỉ là cài đặt cá nhân của người chơi.
        /// </summary>
        private void SendLootFilter(LootFilter filter)
        {
            // Unlike most senders, this one also checks _transport, so it can be called before a
            // link exists.
            if (_myEntityId == 0 || _transport == null)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new LootFilterIntentPacket { Filter = filter }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>
        /// Tự lấp thanh kỹ năng bằng các kỹ năng đã học mà nhân vật dùng được.
        /// Nhân vật chưa có trong thế giới thì đợi tới khi có.
        /// </summary>
        private void FillSkillBar()
        {
            EntityView mine = _world?.Get(_myEntityId);
            if (mine is null)
            {
                // The flag records that the bar must be filled once the player's entity arrives.
                _skillBarWaitsForMe = true;
                return;
            }
            _skillBarWaitsForMe = false;

            RoleId role = mine.Role;
            BaseClassId baseClass = mine.BaseClass;
            // The layout is captured before auto-assign so a change can be detected. For example,
            // if the export is the same before and after, nothing is sent.
            int[] before = _skillBar.Export();
            _skillBar.AutoAssign(SkillCatalogs.Skills, _learnedSkills,
                skill => skill.LearnableBy(role, baseClass));

            // Đã gợi nhưng vẫn đúng như trước thì đừng gửi intent lên server
            if (_skillBar.PlayerHasAssigned && !Enumerable.SequenceEqual(before, _skillBar.Export()))
            {
                SendSkillBar();
            }
        }

        /// <summary>
        /// Gửi thanh kỹ năng lên server để nhớ — cách sắp xếp ô là thói quen của người chơi,
        /// nên đăng nhập lại vẫn còn đúng như cũ.
        /// </summary>
        private void SendSkillBar()
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            SkillBarIntentPacket.Write(ref writer, _skillBar.Export());
            _transport.SendReliable(writer.Written());
        }

        /// <summary>
        /// Rời thế giới hẳn. Chỉ gửi khi đang kết nối và đã vào trò;
        /// đẩy gói đi ngay để tới kịp trước khi đóng kết nối.
        /// </summary>
        private void SendLeave()
        {
            if (_transport == null || !_transport.IsConnected || _myEntityId == 0)
            {
                return;
            }
            try
            {
                var writer = new PacketWriter(_sendBuffer);
                writer.WriteByte((byte)ClientOpcode.Leave);
                _transport.SendReliable(writer.Written());
                _transport.Flush();
            }
            catch
            {
                // Thoát rồi, còn cằn nhằn làm gì.
            }
        }

        private void SendPickup(int pileId)
        {
            if (_myEntityId == 0 || pileId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new PickupIntentPacket { PileId = pileId }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        private static string DescribePickup(PickupRejection reason)
        {
            return reason switch
            {
                PickupRejection.BagFull => Melbedor.Shared.Localization.Loc.T("Túi đầy — đồ đã rơi xuống đất. Bỏ bớt một món rồi nhặt lại."),
                PickupRejection.TooFar => Melbedor.Shared.Localization.Loc.T("Đứng gần hơn mới nhặt được."),
                PickupRejection.Gone => Melbedor.Shared.Localization.Loc.T("Không còn gì ở đó nữa."),
                _ => Melbedor.Shared.Localization.Loc.T("Không nhặt được.")
            };
        }

        /// <summary>
        /// Gửi yêu cầu mua/bán tới shop đang mở. Server tự đối chiếu dòng shop đó có đúng thứ ấy không.
        /// </summary>
        private void SendShopIntent(ShopAction action,
            ItemKind kind = ItemKind.Goods, ushort itemId = 0, byte bagSlot = 0,
            int amount = 1, ShopCurrency currency = ShopCurrency.Gold)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new ShopIntentPacket
            {
                Action = action,
                Kind = kind,
                ItemId = itemId,
                BagSlot = bagSlot,
                Quantity = (ushort)Mathf.Clamp(amount, 0, ushort.MaxValue),
                PayWith = currency,
                NpcKey = _npcAtPanels is null ? "" : _npcAtPanels.Key,
            }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        private void SendStorageIntent(StorageAction action, byte slot = 0)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new StorageIntentPacket
            {
                Action = action,
                Slot = slot,
                Quantity = 0,
                NpcKey = _npcAtPanels is null ? "" : _npcAtPanels.Key,
            }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>Gửi một yêu cầu Lò rèn lên server — server tự kiểm mọi thứ.</summary>
        private void SendBlacksmithIntent(BlacksmithIntentPacket request)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            request.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>
        /// Gửi yêu cầu phân giải. `expected` là số mảnh vỡ ô đó đang báo giá lúc bấm, dùng cho thông báo.
        /// </summary>
        private void SendDismantle(int bagSlot, int expected)
        {
            // This checks the link, not _myEntityId. SendBlacksmithIntent still applies the
            // _myEntityId guard.
            if (_transport is null || !_transport.IsConnected)
            {
                return;
            }
            string name = _bag != null
                && (uint)bagSlot < (uint)_bag.Length
                    ? ItemView.FullName(_bag[bagSlot]) : "";
            // The notice is prepared before sending, using the price quoted at click time. With no
            // item name it falls back to a 1-based slot, so slot 0 shows as 1.
            _dismantleNotice = Loc.T("Phân giải ") + (name.Length > 0
                ? name
                : Loc.T("món ở ô ") + (bagSlot + 1)) + ": +" + expected + Loc.T(" Mảnh Vỡ Địa Cầu.");
            SendBlacksmithIntent(new BlacksmithIntentPacket { Action = BlacksmithAction.Dismantle, Slot = (byte)bagSlot });
        }

        /// <summary>Yêu cầu một trang bảng xếp hạng.</summary>
        private void SendLeaderboardIntent(LeaderboardBoard board, byte page)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new LeaderboardIntentPacket { Board = board, Page = page }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>
        /// Đổi gems lấy vàng.
        /// </summary>
        private void SendExchangeIntent(int gems)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new ExchangeIntentPacket { Gems = gems }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>Một hành động lên hộp thư.</summary>
        private void SendMailIntent(MailAction action, long mailId)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new MailIntentPacket { Action = action, MailId = mailId }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>Gửi một hành động về câu đố lên server. Mọi kiểm tra và tính thưởng nằm ở bên đó.</summary>
        private void SendQuizIntent(QuizAction action, string npcKey, byte choice, byte index = 0)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new QuizIntentPacket { Action = action, NpcKey = npcKey, Choice = choice, Index = index }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>Gửi một mã vào. Client không biết mã hợp lệ là gì — chỉ server biết.</summary>
        private void SendGiftcodeIntent(string code, bool confirm)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new GiftcodeIntentPacket { Code = code, Confirm = confirm }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>Gửi yêu cầu dùng sách lên server.</summary>
        private void SendBookIntent(byte slot, byte bagSlot)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new BookIntentPacket { Slot = slot, BagSlot = bagSlot }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>Xin vào một hầm. Client không tự kiểm — server quyết định.</summary>
        private void SendDungeonIntent(ushort dungeonId, bool hard)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new DungeonIntentPacket { DungeonId = dungeonId, Hard = hard }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>
        /// Gửi một bước nhiệm vụ lên server. Client không giữ trạng thái nhiệm vụ — giữ thì lệch
        /// với server mỗi lần đến kỳ reset.
        /// </summary>
        private void SendQuestIntent(QuestAction action, ushort questId, byte choice = 0)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            // Vừa gửi lệnh trả nhiệm vụ: chờ phần thưởng trong 3 giây tới
            if (action == QuestAction.Submit)
            {
                // The window is opened before the packet is sent, so a reward that arrives quickly
                // still falls inside it.
                _questRewardExpectedUntil = Time.time + 3f;
            }
            var writer = new PacketWriter(_sendBuffer);
            new QuestIntentPacket { Action = action, QuestId = questId, Choice = choice }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>Gửi lệnh đến server. Server tự kiểm khoảng cách và trạng thái hai bên.</summary>
        private void SendTradeIntent(TradeAction action, string target = "", List<byte> slots = null,
            long gold = 0, List<ushort> quantities = null)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new TradeIntentPacket
            {
                Action = action,
                TargetName = target ?? "",
                Gold = gold,
                Slots = slots,
                Quantities = quantities,
            }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>Gửi một bước thách đấu lên server — luật đấu nằm ở bên đó, không phải đây.</summary>
        private void SendDuelIntent(DuelAction action, string target)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new DuelIntentPacket { Action = action, TargetName = target ?? "" }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>
        /// Gửi một hành động tổ đội lên server. `target` bỏ trống với những thao tác không cần người nhận.
        /// </summary>
        private void SendPartyIntent(PartyAction action, string target = "")
        {
            if (_myEntityId == 0)
            {
                return;
            }
            // The action is remembered before sending, so it is recorded even though the reply
            // arrives later.
            _lastPartyAction = action;
            var writer = new PacketWriter(_sendBuffer);
            new PartyIntentPacket { Action = action, Target = target ?? "" }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>Gửi một hành động lên server. Quyền hạn thực sự kiểm ở bên đó.</summary>
        private void SendGuildIntent(GuildAction action, string target)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new GuildIntentPacket { Action = action, Target = target ?? "" }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        private static string DescribeFriend(FriendRejection reason)
        {
            return reason switch
            {
                FriendRejection.NotFound => Melbedor.Shared.Localization.Loc.T("Không có nhân vật nào tên như vậy."),
                FriendRejection.Self => Melbedor.Shared.Localization.Loc.T("Không tự kết bạn với chính mình được."),
                FriendRejection.AlreadyFriends => Melbedor.Shared.Localization.Loc.T("Hai người đã là bạn rồi."),
                FriendRejection.AlreadyInvited => Melbedor.Shared.Localization.Loc.T("Đã mời người này rồi, đang chờ họ trả lời."),
                FriendRejection.NoRequest => Melbedor.Shared.Localization.Loc.T("Không còn lời mời nào với người này."),
                FriendRejection.ListFull => Melbedor.Shared.Localization.Loc.T("Danh sách bạn đã đầy (") + 50 + Melbedor.Shared.Localization.Loc.T("). Xoá bớt rồi thử lại."),
                FriendRejection.TargetListFull => Melbedor.Shared.Localization.Loc.T("Danh sách bạn của người kia đã đầy."),
                FriendRejection.TooManyPending => Melbedor.Shared.Localization.Loc.T("Đang có quá nhiều lời mời chờ trả lời (") + 20 + ").",
                FriendRejection.NameInvalid => Melbedor.Shared.Localization.Loc.T("Tên không hợp lệ."),
                FriendRejection.AlreadyBlocked => Melbedor.Shared.Localization.Loc.T("Đã chặn người này rồi."),
                FriendRejection.NotBlocked => Melbedor.Shared.Localization.Loc.T("Người này không có trong sổ chặn."),
                FriendRejection.BlockListFull => Melbedor.Shared.Localization.Loc.T("Sổ chặn đã đầy (") + 50 + Melbedor.Shared.Localization.Loc.T("). Bỏ chặn bớt rồi thử lại."),
                FriendRejection.Blocked => Melbedor.Shared.Localization.Loc.T("Người này không nhận lời mời của bạn."),
                FriendRejection.OtherFaction => Melbedor.Shared.Localization.Loc.T("Không thể kết bạn với người khác phe."),
                _ => Melbedor.Shared.Localization.Loc.T("Không làm được.")
            };
        }

        /// <summary>Gửi yêu cầu sắp xếp lại rương đồ lên server.</summary>
        private void SendSortBag()
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            writer.WriteByte((byte)ClientOpcode.SortBag);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>Tách quantity khỏi chồng ở bag[slot] thành một chồng riêng. Server tự kiểm cả hai.</summary>
        private void SendSplitBag(byte slot, ushort quantity)
        {
            // Splitting off zero items is dropped on the client.
            if (_myEntityId == 0 || quantity == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new SplitBagIntentPacket { Slot = slot, Quantity = quantity }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>Đổi chỗ hai ô trong rương đồ. Server tự kiểm.</summary>
        private void SendSwapBag(byte from, byte to)
        {
            // Swapping a slot with itself is dropped on the client.
            if (_myEntityId == 0 || from == to)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new SwapBagIntentPacket { From = from, To = to }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>Mua thêm một ô rương đồ. Server tự kiểm giá và vàng.</summary>
        private void SendBuyBagSlot()
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            writer.WriteByte((byte)ClientOpcode.BuyBagSlot);
            _transport.SendReliable(writer.Written());
        }

        private void AddNotice(NoticeKind kind, string subject)
        {
            switch (kind)
            {
                case NoticeKind.GuildDisbanded:
                case NoticeKind.KickedFromGuild:
                    _notices.Add(Melbedor.Shared.Localization.Loc.T("Thông báo"), Melbedor.Shared.Localization.Loc.T("Bạn đã rời khỏi bang ") + subject + ".");
                    break;
                case NoticeKind.PartyDisbanded:
                case NoticeKind.KickedFromParty:
                    _notices.Add(Melbedor.Shared.Localization.Loc.T("Thông báo"), Melbedor.Shared.Localization.Loc.T("Bạn đã rời khỏi tổ đội."));
                    break;
                case NoticeKind.GuildEventLocked:
                    // If subject does not parse, ch is 0 and the notice is still added. NoticeKind
                    // values not listed here add nothing.
                    int.TryParse(subject, out int ch);
                    _notices.Add(Melbedor.Shared.Localization.Loc.T("Thông báo"), SocialText.EventLocked(ch) + ".");
                    break;
            }
        }

        private void ShowHitNumber(int attackerId, EntityView target, int damage, Melbedor.Shared.Protocol.AttackFlags flags)
        {
            if (target == null || target.GameObject == null)
            {
                return;
            }

            // Hitting yourself sets both flags. hitsMe wins below, so the number is styled as
            // damage taken.
            bool isMine = attackerId == _myEntityId;
            bool hitsMe = target.EntityId == _myEntityId;
            if (!isMine && !hitsMe)
            {
                return; // Số nổi trên đầu người khác chỉ rối mắt
            }

            Vector3 head = WorldView.HeadAnchor(target, _camera, 0.6f);
            // A random horizontal offset of up to 22 either way keeps numbers from the same moment
            // from stacking exactly.
            float jitterX = UnityEngine.Random.Range(-22f, 22f);

            bool crit = (flags & AttackFlags.Crit) != 0;
            // Miss is checked before damage, so a miss shows "Trượt" whatever damage value came
            // with it. Crit is dropped for misses and heals.
            if ((flags & AttackFlags.Miss) != 0)
            {
                _floating.Add(head, Loc.T("Trượt"), HitMissed, Time.time, big: false, jitterX);
                return;
            }

            // Negative damage is healing and is shown as a positive number: -40 shows 40 as
            // Healed.
            if (damage < 0)
            {
                _floating.AddNumber(head, HitNumber.Healed, -damage, Time.time, critical: false, jitterX);
                return;
            }

            // Zero damage that is not a miss shows nothing.
            if (damage == 0)
            {
                return;
            }

            _floating.AddNumber(head,
                hitsMe ? HitNumber.Taken : HitNumber.Dealt,
                damage, Time.time, crit, jitterX);
        }

        private void RememberKill(EntityView victim)
        {
            Transform body = victim != null && victim.GameObject != null ? victim.GameObject.transform : null;
            // If the victim's body is already gone, the player's intended position is used
            // instead. Both are lifted one unit upward only when taken from the body.
            _lastKillAt = body != null ? body.position + Vector3.up : _intendedPosition;
        }

        private void SendFriendIntent(FriendAction action, string target)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new FriendIntentPacket { Action = action, Target = target ?? "" }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        // ----- Gửi intent ----------------------------------------------------

        private void SendClassAdvance(RoleId role)
        {
            // A role with IsNone set is never sent.
            if (_myEntityId == 0 || role.IsNone)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new ClassAdvanceIntentPacket { Role = role }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>
        /// Entity id 0 is treated as no target, and no request is sent.
        /// </summary>
        private void SendRequestPlayerInfo(int entityId)
        {
            if (_myEntityId == 0 || entityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new RequestPlayerInfoPacket { EntityId = entityId }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        private void SendUseSkill(int skillId, int targetEntityId)
        {
            if (_myEntityId == 0 || skillId == 0)
            {
                return;
            }

            // Bị choáng thì client đã không cho dùng; server vẫn tự kiểm lại
            if (_effectBar.Stunned)
            {
                ShowNotice(Loc.T("Đang bị choáng."));
                return;
            }

            var writer = new PacketWriter(_sendBuffer);
            new UseSkillIntentPacket { SkillId = skillId, TargetEntityId = targetEntityId }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

    }
}
