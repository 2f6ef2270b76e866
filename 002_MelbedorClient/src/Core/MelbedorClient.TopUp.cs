/*
 * Connects several in-game panels to the game server and to a web top-up service, and builds and
 * updates the UGUI HUD each frame. The scripture and title panels are rebound on every tick from
 * client state, and any request the player makes there becomes a reliable intent packet written
 * into the shared send buffer. The top-up store runs coroutines against AuthApi for pack lists,
 * order creation, order polling and QR images. Each of these coroutines captures _topUpGeneration,
 * so a result that arrives after the panel was closed is dropped. _topUpBusy allows one panel
 * request at a time. The UGUI layers are built once in BuildUgui, ticked through TickUgui, and
 * world text is drawn in LateUpdate after the camera has moved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LiteNetLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Melbedor.Client.Config;
using Melbedor.Client.Net;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Panels;
using Melbedor.Client.View.Screens;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Items;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Skills;

namespace Melbedor.Client.Core
{
    public sealed partial class MelbedorClient : MonoBehaviour
    {
        /// <summary>
        /// The writer wraps the shared _sendBuffer and the packet is sent at once, before anything
        /// else can write into that buffer. Nothing is sent while _myEntityId is 0.
        /// </summary>
        private void SendScriptureIntent(ScriptureAction action, byte meridian)
        {
            if (_myEntityId == 0) return; // Panel only opens while playing.
            var writer = new PacketWriter(_sendBuffer);
            new ScriptureIntentPacket { Action = action, Meridian = meridian }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        // How many of a catalog good the bag holds, with the catalog's display
        // name for it. Equipment never counts.
        private int CountGoods(string key, out string displayName)
        {
            // displayName stays null and the count is 0 when the goods catalog is not loaded, the
            // key is null or empty, or the key is not in the catalog.
            displayName = null;
            if (!GoodsCatalog.IsLoaded || string.IsNullOrEmpty(key)) return 0;
            if (!GoodsCatalog.Current.TryGet(key, out var def)) return 0;
            displayName = def.DisplayName;
            var total = 0;
            // Quantities of every non-equipment slot with the matching id are added up, so a good
            // split across stacks of 5 and 3 counts as 8. The signature matches
            // ScriptureBoard.GoodsCounter, which is why the method is also handed to the board
            // below.
            for (var i = 0; i < _bag.Length; i++)
            {
                var s = _bag[i];
                if (!s.IsEquipment && s.Quantity != 0 && s.Id == def.Id) total += s.Quantity;
            }
            return total;
        }

        // Rebuild the board on every tick while the panel is open — level,
        // role, the combat clock and the bag can all change under it.
        private void TickScripturePanel()
        {
            // The sheet's open request is consumed on every tick. The toggle happens before the
            // visibility check, so a request can open the panel in the same tick, and focus moves
            // to the active entry only when the panel has just opened.
            if (_sheet.TakeScripturePanelRequest())
            {
                _scripturePanel.Toggle();
                if (_scripturePanel.Visible) _scripturePanel.FocusActive();
            }
            if (!_scripturePanel.Visible) return;
            var self = _world?.Get(_myEntityId);
            // The tick stops here while the own entity is not in the world. In that case the
            // panel's request is not taken either.
            if (self == null) return;
            var cat = ScriptureCatalog.Current;
            string coreName = null;
            string bookName = null;
            // Without a scripture catalog both counts are 0 and both names stay null.
            var bodyCount = cat != null ? CountGoods(cat.CoreGoods, out coreName) : 0;
            var bookCount = cat != null ? CountGoods(cat.BookGoods, out bookName) : 0;
            // Seconds left until a switch is allowed, rounded up and never below zero. For
            // example, ready at 12.3 and Time.time at 10.0 gives ceil(2.3) = 3, and any time after
            // the ready point gives 0.
            var readyFor = Mathf.Max(0, Mathf.CeilToInt(_scriptureSwitchReadyAt - Time.time));
            // Until the server names the home role, fall back to the entity's current one.
            var home = _scriptureHomeRole.IsNone ? self.Role : _scriptureHomeRole;
            // The id catalog is passed only once it is loaded. The combat flag is true while
            // Time.time is before _combatUntil. CountGoods goes in as a delegate so the board can
            // count goods other than the core and book ones.
            _scriptureBoard.Rebuild(cat, IdCatalog.IsLoaded ? IdCatalog.Current : null, _scriptureOpened,
                self.Level, self.Faction, self.Role, home, readyFor,
                Time.time < _combatUntil, bodyCount, bookCount, SkillCatalogs.Skills,
                coreName, bookName, new ScriptureBoard.GoodsCounter(CountGoods));
            // Binding comes after Rebuild, so the panel always draws the board as rebuilt in this
            // tick.
            _scripturePanel.Bind(_scriptureBoard);

            // A request is taken only while the panel is visible and the own entity exists,
            // because both cases above return earlier.
            if (_scripturePanel.TakeRequest(out var action, out var meridian))
                SendScriptureIntent(action, meridian);
        }

        // Qualities outside the table take the nearest colour.
        internal static Color TitleColor(int quality) => TitleColors[Mathf.Clamp(quality, 0, TitleColors.Length - 1)];

        /// <summary>
        /// Empties all three title lists and resets the active title to 0. Unlike ApplyTitleState,
        /// it leaves the nameplate alone.
        /// </summary>
        private void ClearTitles()
        {
            _titleIds.Clear();
            _titleEndsAt.Clear();
            _titlePicks.Clear();
            _titleActive = 0;
        }

        private void ApplyTitleState(TitleStatePacket packet)
        {
            // Real time is used so that deadlines do not stretch when the game time scale changes.
            var now = Time.realtimeSinceStartup;
            _titleIds.Clear();
            _titleEndsAt.Clear();
            _titlePicks.Clear();
            // SecondsLeft is read at each index of Titles, so it must be at least as long as
            // Titles.
            for (var i = 0; i < packet.Titles.Length; i++)
            {
                _titleIds.Add(packet.Titles[i]);
                // A zero stays 0 instead of becoming the current time, which keeps it apart from a
                // real deadline. For example, 90 seconds at now = 100 gives 190.
                _titleEndsAt.Add(packet.SecondsLeft[i] == 0u ? 0f : now + packet.SecondsLeft[i]);
            }
            _titlePicks.AddRange(packet.Picks);
            _titleActive = packet.Active;
            // The own nameplate shows the worn title.
            _world?.SetTitle(_myEntityId, packet.Active);
            // An empty string means there is nothing to show. Any rejection value without a case
            // here falls through to the empty string.
            var rejection = TitleRejectionText(packet.Rejection);
            if (rejection.Length > 0) ShowNotice(rejection);
        }

        private static string TitleRejectionText(TitleRejection rejection)
        {
            switch (rejection)
            {
                case TitleRejection.NotOwned: return Loc.T("Danh hiệu này đã hết hạn.");
                case TitleRejection.BadPicks: return Loc.T("Phải chọn đúng 3 chỉ số khác nhau.");
                default: return "";
            }
        }

        /// <summary>
        /// Works like SendScriptureIntent. picks defaults to null for actions that need none.
        /// </summary>
        private void SendTitleIntent(TitleAction action, ushort title, byte[] picks = null)
        {
            if (_myEntityId == 0) return; // Panel only opens while playing.
            var writer = new PacketWriter(_sendBuffer);
            new TitleIntentPacket { Action = action, Title = title, Picks = picks }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        private void TickTitlePanel()
        {
            // The toggle request is consumed before the visibility check. The lists are rebound on
            // every tick while the panel is open, so expiry times and the active title always
            // reflect the last title state.
            if (_sheet.TakeTitlePanelRequest()) _titlePanel.Toggle();
            if (!_titlePanel.Visible) return;
            _titlePanel.Bind(_titleIds, _titleEndsAt, _titlePicks, _titleActive);
            // Requests are only read while the panel is visible.
            if (_titlePanel.TakeRequest(out var action, out var title, out var picks))
                SendTitleIntent(action, title, picks);
        }

        private void TickTopUp()
        {
            // Fetch the pack list in the background so the panel can open with it.
            if (_topUpPacks == null && !_topUpPrefetching && Time.realtimeSinceStartup >= _topUpPrefetchAfter)
                StartCoroutine(PrefetchTopUpPacks());
            // Closing the panel stops whatever it had in flight.
            if (!_topUp.Visible)
            {
                // StopTopUp runs once, on the frame the panel goes from visible to hidden, as
                // tracked by _topUpWasVisible. The prefetch check above runs even while the panel
                // is closed.
                if (_topUpWasVisible) StopTopUp();
                return;
            }
            // First frame the panel is open: put back whatever order the last
            // open page was watching, so the player sees the transfer as it
            // stands instead of a fresh menu.
            if (!_topUpWasVisible)
            {
                // Set before resuming, so the resume happens only on the first open frame.
                _topUpWasVisible = true;
                ResumeTopUpOrder();
            }
            // Opening mail closes the store and invalidates its coroutines, then returns so that
            // nothing else runs for the store this frame.
            if (_topUp.TakeOpenMail())
            {
                _topUp.Close();
                StopTopUp();
                _mail.Open();
                return;
            }
            // While a coroutine holds _topUpBusy, no pack load, order or poll starts. The prefetch
            // is not gated by this flag.
            if (_topUpBusy) return;
            if (_topUp.TakeNeedsPacks())
            {
                // A cached list is shown at once, and a fresh load still starts and replaces it
                // when it succeeds.
                if (_topUpPacks != null) _topUp.SetPacks(_topUpPacks);
                StartCoroutine(LoadTopUpPacks(_topUpGeneration));
                return;
            }
            if (_topUp.TakePack(out var pack))
            {
                // The generation is captured when the flow starts, so closing the panel
                // mid-request makes the flow discard its result.
                StartCoroutine(CreateTopUpOrderFlow(_topUpGeneration, pack));
                return;
            }
            // A poll starts only when there is an order, its next poll time has come, polling was
            // not stopped for its pay code, and ShouldPoll accepts its status, the time since the
            // last fetch and its seconds left.
            var now = Time.realtimeSinceStartup;
            if (_topUpOrder != null && now >= _topUpNextPoll && _topUpOrder.payCode != _topUpPollStopped &&
                TopUpStatus.ShouldPoll(_topUpOrder.status, now - _topUpFetchedAt, _topUpOrder.secondsLeft))
                StartCoroutine(PollTopUpOrder(_topUpGeneration, _topUpOrder.payCode));
        }

        private void ResumeTopUpOrder()
        {
            // There is nothing to resume when no order was stored. ResetTopUp is what clears the
            // stored order.
            var order = _topUpOrder;
            if (order == null) return;
            // Only an order that still needs polling is shown again.
            if (!TopUpStatus.ShouldPoll(order.status, Time.realtimeSinceStartup - _topUpFetchedAt, order.secondsLeft)) return;
            // Clearing the stop marker and setting the next poll to 0 lets TickTopUp poll the
            // resumed order on the next free frame.
            _topUpPollStopped = null;
            _topUpNextPoll = 0f;
            // The QR image is loaded only when ShowOrder reports that it took the order.
            if (_topUp.ShowOrder(order, _topUpFetchedAt))
                StartCoroutine(LoadTopUpQr(_topUpGeneration, order.payCode, order.qrUrl));
        }

        private void StopTopUp()
        {
            // Raising the generation makes every coroutine in flight exit after its yield.
            // Clearing busy here is what lets a reopened panel start new requests, because those
            // exiting coroutines never clear it. The pending QR download is aborted.
            _topUpWasVisible = false;
            _topUpBusy = false;
            _topUpGeneration++;
            if (_topUpQrRequest != null)
            {
                _topUpQrRequest.Abort();
                _topUpQrRequest = null;
            }
        }

        private void ResetTopUp()
        {
            // On top of stopping, this forgets the order, so the next open shows no resumed order.
            // The cached pack list is kept.
            StopTopUp();
            _topUpOrder = null;
            _topUpPollStopped = null;
        }

        private IEnumerator LoadTopUpPacks(int generation)
        {
            // If the generation changes before the reply, busy is left as StopTopUp already set
            // it.
            _topUpBusy = true;
            TopUpPackListDto list = null;
            AuthError error = null;
            yield return AuthApi.ListTopUpPacks(AuthUrl, _loginToken,
                l => list = l, e => error = e);
            if (generation != _topUpGeneration) yield break;
            _topUpBusy = false;
            // A failure is reported only when there is no cached list. Otherwise the player keeps
            // seeing the earlier list.
            if (list != null)
            {
                _topUpPacks = list;
                _topUp.SetPacks(list);
            }
            else if (_topUpPacks == null)
            {
                _topUp.SetPacksFailed(DescribeTopUpError(error));
            }
        }

        private IEnumerator PrefetchTopUpPacks()
        {
            // The prefetch is not tied to a generation or to the busy flag, and it discards
            // errors.
            _topUpPrefetching = true;
            TopUpPackListDto list = null;
            yield return AuthApi.ListTopUpPacks(AuthUrl, _loginToken, l => list = l, _ => { });
            _topUpPrefetching = false;
            // A list already set by LoadTopUpPacks is not overwritten.
            if (list != null && _topUpPacks == null) _topUpPacks = list;
            // After a failure, TickTopUp waits TopUpPrefetchRetrySeconds before it tries again.
            if (list == null) _topUpPrefetchAfter = Time.realtimeSinceStartup + TopUpPrefetchRetrySeconds;
        }

        private IEnumerator CreateTopUpOrderFlow(int generation, string packKey)
        {
            _topUpBusy = true;
            TopUpOrderDto order = null;
            AuthError error = null;
            // The order is created for the chosen pack key on this game server's ServerId.
            yield return AuthApi.CreateTopUpOrder(AuthUrl, _loginToken, ServerId, packKey,
                o => order = o, e => error = e);
            // The panel was closed since the request started: drop the result.
            if (generation != _topUpGeneration) yield break;
            _topUpBusy = false;
            // A null order means the request failed. DescribeTopUpError also copes with a null
            // error.
            if (order == null)
            {
                _topUp.SetError(DescribeTopUpError(error));
                yield break;
            }
            // The QR load runs nested inside this coroutine, under the same generation.
            if (AcceptTopUpOrder(order, show: true))
                yield return LoadTopUpQr(generation, order.payCode, order.qrUrl);
        }

        private IEnumerator PollTopUpOrder(int generation, string payCode)
        {
            _topUpBusy = true;
            TopUpOrderDto order = null;
            AuthError error = null;
            yield return AuthApi.GetTopUpOrder(AuthUrl, _loginToken, payCode,
                o => order = o, e => error = e);
            if (generation != _topUpGeneration) yield break;
            _topUpBusy = false;
            // The result is dropped when the stored order has since been replaced by one with
            // another pay code, for example a newly created order.
            if (_topUpOrder == null || _topUpOrder.payCode != payCode) yield break;
            if (order == null)
            {
                // Don't surface a stale checkout error for a transient failure.
                var now = Time.realtimeSinceStartup;
                // A missing or unreachable error retries in 3 seconds and shows no message.
                if (error == null || error.Unreachable)
                {
                    _topUpNextPoll = now + 3f;
                    yield break;
                }
                _topUp.SetError(DescribeTopUpError(error));
                // A 5xx status or 429 backs off for 30 seconds. Any other status, such as 404,
                // stops polling this pay code until AcceptTopUpOrder or ResumeTopUpOrder clears
                // the marker.
                if (error.Status >= 500 || error.Status == 429) _topUpNextPoll = now + 30f;
                else _topUpPollStopped = payCode;
                yield break;
            }
            if (AcceptTopUpOrder(order, show: false))
                yield return LoadTopUpQr(generation, order.payCode, order.qrUrl);
        }

        // Shared by the create and poll paths. True when the caller should go
        // on to load the order's QR image.
        private bool AcceptTopUpOrder(TopUpOrderDto order, bool show)
        {
            // Refresh VIP and first top-up state once, when an order first
            // turns up delivered.
            if (order.status == "delivered" && (_topUpOrder == null || _topUpOrder.status != "delivered"))
            {
                // These refreshes fire only on the change to delivered, compared with the
                // previously stored order, so repeated polls of a delivered order do not refresh
                // again.
                RequestVipRefresh();
                RequestFirstTopUpRefresh();
            }
            _topUpOrder = order;
            _topUpPollStopped = null;
            // Storing the fetch time anchors ShouldPoll's elapsed time and schedules the next poll
            // 3 seconds later.
            _topUpFetchedAt = Time.realtimeSinceStartup;
            _topUpNextPoll = _topUpFetchedAt + 3f;
            // The create path shows the order and the poll path updates it. A QR is loaded only if
            // the panel took the order and it is not delivered, and the status is not checked when
            // the panel declined.
            return (show ? _topUp.ShowOrder(order, _topUpFetchedAt) : _topUp.UpdateOrder(order, _topUpFetchedAt)) &&
                   order.status != "delivered";
        }

        private IEnumerator LoadTopUpQr(int generation, string payCode, string url)
        {
            // With no URL, the QR is marked failed for this pay code at once, without any request.
            if (string.IsNullOrEmpty(url))
            {
                _topUp.SetQrFailed(payCode);
                yield break;
            }
            // Only one QR download is kept. Starting a new one aborts the earlier one.
            if (_topUpQrRequest != null) _topUpQrRequest.Abort();
            // The request is disposed when this coroutine finishes.
            using var request = UnityWebRequestTexture.GetTexture(url);
            _topUpQrRequest = request;
            yield return request.SendWebRequest();
            // The field is cleared only if it still points at this request, so the handle of a
            // newer download is not lost.
            var current = _topUpQrRequest == request;
            if (current) _topUpQrRequest = null;
            // A failure is shown only for the download that is current, under the same generation,
            // while the panel still shows this pay code.
            current = current && generation == _topUpGeneration && _topUp.CurrentPayCode == payCode;
            if (request.result != UnityWebRequest.Result.Success)
            {
                if (current) _topUp.SetQrFailed(payCode);
                yield break;
            }
            _topUp.SetQr(payCode, DownloadHandlerTexture.GetContent(request));
        }

        private static string DescribeTopUpError(AuthError error)
        {
            // A null error is passed on as status 0 with an empty code. A 401 gets its own
            // re-login message, and other statuses go to TopUpStatus with the server's error code.
            if (error == null) return TopUpStatus.ErrorText(0, "");
            // Expired token: tell the player to log in again.
            if (error.Status == 401) return Loc.T("Phiên đăng nhập hết hạn — đăng nhập lại để nạp.");
            return TopUpStatus.ErrorText(error.Status, error.Code);
        }

        void BuildUgui()
        {
            // The UGUI root hangs under this object's transform. With GraphicsSaving the world
            // camera is attached with 0.5 instead of 1.
            _ugui = new Melbedor.Client.View.Ugui.Framework.UiRoot(transform);
            if (_camera != null)
                Melbedor.Client.View.World.WorldCamera.Attach(_camera, transform, GraphicsSaving ? 0.5f : 1f);
            // World labels get their own layer. Chat, the HUD and the experience bar share the Hud
            // layer.
            _worldText = new Melbedor.Client.View.Ugui.World.WorldTextLayer(_ugui.Layer(Melbedor.Client.View.Ugui.Framework.UiLayer.WorldText));
            _chatPanel.BuildUgui(_ugui.Layer(Melbedor.Client.View.Ugui.Framework.UiLayer.Hud));
            BuildUguiHud();
            _experienceBar = new Melbedor.Client.View.Ugui.Hud.ExperienceBarView(_ugui.Layer(Melbedor.Client.View.Ugui.Framework.UiLayer.Hud));
            // A screen-space overlay cannot sit above the IMGUI panels, so
            // the raycaster steps back while one is open — otherwise a panel
            // drawn over the chat box would still scroll it underneath.
            Melbedor.Client.View.Ugui.Framework.ImguiAwareRaycaster.ImguiOwns =
                gui => _panels.AnyMenuOpen || _panels.ContainsMouse(gui) || NoticeLayerContains(gui, _world?.Get(_myEntityId)) || _chatPanel.OverlayOwns(gui);
        }

        /// <summary>
        /// The HUD shows only while playing, with a world and a camera, and while the clear-data
        /// dialog is closed.
        /// </summary>
        private bool HudShowing => _flow.Screen == AppScreen.Playing && _world != null && _camera != null && !ClearDataDialog.IsOpen;

        private void TickUgui()
        {
            // Nothing is ticked before BuildUgui has run.
            if (_ugui == null) return;
            _ugui.Tick();
            // The whole UGUI root is hidden while minimized.
            _ugui.SetVisible(!_minimizedNoDraw);
            WorldCamera.Tick();
            var showing = HudShowing;
            var self = _world?.Get(_myEntityId);
            // Chat is also hidden while the world map is open or any IMGUI panel overlaps the chat
            // bounds.
            var chatVisible = showing && !_worldMap.Visible && !_panels.Overlaps(_chatPanel.Bounds);
            _chatPanel.TickUgui(_chatLog, self?.Name ?? "", chatVisible);
            TickUguiHud(showing);
            _experienceBar.SetVisible(showing);
            // The bar is only refilled while it shows, and it flashes while Time.time is before
            // _levelUpFlashUntil.
            if (showing)
                _experienceBar.Show(
                    HudLayout.ExperienceBar(HudLayout.Safe), _experience, _experienceRequired,
                    Time.time < _levelUpFlashUntil);
        }

        // World text is drawn after every Update has moved the camera, so the
        // labels follow it without lagging a frame.
        void LateUpdate()
        {
            // Nothing is drawn before BuildUgui has run or while minimized.
            if (_worldText == null || _minimizedNoDraw) return;
            var showing = HudShowing;
            _worldText.SetVisible(showing);
            if (showing)
            {
                // HudShowing guarantees a world here, but the own entity may still be missing, in
                // which case gate labels use level 0.
                var self = _world.Get(_myEntityId);
                // Labels are drawn between Begin and End, with gates, NPCs, loot and nameplates on
                // the base layer and floating text on the top layer.
                _worldText.Begin();
                _gates.DrawLabels(_camera, self?.Level ?? 0, _worldText.Base);
                _npcs.DrawLabels(_camera, QuestSignFor, _worldText.Base);
                DrawGroundLoot(_worldText.Base);
                DrawNameplates(_worldText.Base);
                _floating.Draw(_camera, Time.time, _worldText.Top);
                _worldText.End();
            }
            else
                _nameplates.Clear();
        }

        // ------------------------------------------------------------------
        // UGUI HUD
        // ------------------------------------------------------------------

        void BuildUguiHud()
        {
            // The corner, banner, quest, chaos, focus and war-enter parts are built in order
            // before the mini map and both action bars.
            var hud = _ugui.Layer(Melbedor.Client.View.Ugui.Framework.UiLayer.Hud);
            BuildPlayerCorner(hud);
            BuildBanners(hud);
            BuildQuestTracker(hud);
            BuildChaosHud(hud);
            BuildFocusHud(hud);
            BuildWarEnterHud(hud);
            _miniHud = new Melbedor.Client.View.Ugui.Hud.MiniMapHud(hud,
                () =>
                {
                    // The map opens with the current map key, the ticket count and the VIP free
                    // teleports.
                    if (_worldMap.Visible) _worldMap.Close();
                    else _worldMap.Open(_mapKey, TicketCount(), _vipFreeTeleports);
                },
                index =>
                {
                    // Button 0 is the exchange, the other one the top-up store.
                    if (index == 0)
                    {
                        // Each button toggles its panel: the exchange for index 0, the top-up
                        // store for any other index.
                        if (_exchange.Visible) _exchange.Close();
                        else _exchange.Open();
                        return;
                    }
                    if (_topUp.Visible) _topUp.Close();
                    else _topUp.Open();
                },
                () => _zoneLabelPressed = true,
                () => SetTopButtonsCollapsed(!_topButtonsCollapsed),
                () =>
                {
                    var self = _world?.Get(_myEntityId);
                    // Below level 15 a notice appears instead. For example, level 14 is refused,
                    // while a missing own entity still toggles the board.
                    if (self != null && self.Level < 15)
                    {
                        ShowNotice(Loc.T("Cấp ") + 15.ToString() + Loc.T(" mới xem được Bảng xếp hạng."));
                        return;
                    }
                    _leaderboard.Toggle();
                },
                () => _mail.Toggle(),
                () => _news.Toggle(),
                index =>
                {
                    // Presses are ignored until the unscaled time passes _dailyGiftBusyUntil.
                    // Index 0 asks for the free gift and any other index for the VIP one.
                    if (Time.unscaledTime < _dailyGiftBusyUntil) return;
                    SendDailyGift(index == 0 ? DailyGiftKind.Free : DailyGiftKind.Vip);
                });
            // Both action bars map a pressed position to a visible skill slot and mark the touch
            // action as a skill cast.
            _mobileBar = new Melbedor.Client.View.Ugui.Hud.MobileActionBar(hud,
                position =>
                {
                    _touchSkillSlot = _skillBar.VisibleSlot(position);
                    _touchAction = TouchAction.CastSkill;
                },
                () => _skillBar.NextPage(),
                QuickUse, ToggleMount,
                action => _touchAction = action,
                ToggleQuestLog);
            _actionBar = new Melbedor.Client.View.Ugui.Hud.DesktopActionBar(hud,
                position =>
                {
                    _touchSkillSlot = _skillBar.VisibleSlot(position);
                    _touchAction = TouchAction.CastSkill;
                },
                () => _skillBar.NextPage(),
                QuickUse, ToggleMount,
                action => _touchAction = action);
        }

        // The player corner: readouts, the first top-up button, effect icons,
        // the party list and the click areas that open the self menu or VIP.
        void BuildPlayerCorner(Transform layer)
        {
            // Tips is created first but moved to the end at the bottom of this method.
            var corner = Melbedor.Client.View.Ugui.Framework.UiPlace.Child(layer, "PlayerCorner");
            var tips = Melbedor.Client.View.Ugui.Framework.UiPlace.Child(corner, "Tips");
            _corner = new Melbedor.Client.View.Ugui.World.WorldBand(Melbedor.Client.View.Ugui.Framework.UiPlace.Child(corner, "Corner"));
            _cornerSparks = new Melbedor.Client.View.Ugui.World.WorldBand(Melbedor.Client.View.Ugui.Framework.UiPlace.Child(corner, "Sparks"));
            // Corner dots are painted on the sparks band.
            _cornerDot = (centre, size, color) => Melbedor.Client.View.Ugui.Hud.HudPaint.Dot(_cornerSparks, centre, size, color);
            _topUpButton = Melbedor.Client.View.Ugui.Framework.UiRoundButton.Create(corner, "FirstTopUp");
            // This button toggles the first top-up panel, not the store.
            _topUpButton.Clicked = () => _firstTopUpPanel.Toggle();
            _effectBar.Build(corner, tips, "Effects");
            _partyHud.Build(corner);
            _targetEffects.Build(corner, tips, "TargetEffects");
            // Hit code 0 opens the self menu at the player HUD bounds when the own entity exists,
            // and code 1 toggles the VIP panel.
            _cornerHits = new Melbedor.Client.View.Ugui.Framework.UiHits(corner, "Hits", code =>
            {
                var self = _world?.Get(_myEntityId);
                if (code == 0 && self != null) OpenSelfMenu(self, PlayerHud.Bounds(HudLayout.Safe));
                else if (code == 1) _vipPanel.Toggle();
            });
            tips.SetAsLastSibling(); // tooltips draw above the rest of the corner
        }

        void BuildBanners(Transform layer)
        {
            var banners = Melbedor.Client.View.Ugui.Framework.UiPlace.Child(layer, "Banners");
            _banners = new Melbedor.Client.View.Ugui.World.WorldBand(Melbedor.Client.View.Ugui.Framework.UiPlace.Child(banners, "Band"));
            // The RectMask2D clips speaker text to the clip rect, which starts at Rect.zero.
            _speakerClip = Melbedor.Client.View.Ugui.Framework.UiPlace.Child(banners, "SpeakerClip");
            Melbedor.Client.View.Ugui.Framework.UiPlace.At(_speakerClip, Rect.zero);
            _speakerClip.gameObject.AddComponent<RectMask2D>();
            _speakerText = new Melbedor.Client.View.Ugui.World.WorldBand(Melbedor.Client.View.Ugui.Framework.UiPlace.Child(_speakerClip, "Text"));
            _duelBar.Build(banners);
            // Leaving a war sends the guild intent with an empty argument.
            _warLeave = Melbedor.Client.View.Ugui.Framework.UiControls.Button(banners, "WarLeave", Loc.T("Rời"), 14, () => SendGuildIntent(GuildAction.WarLeave, ""));
            _pickup = Melbedor.Client.View.Ugui.Framework.UiControls.Button(banners, "Pickup", Loc.T("Nhặt"), 14, PressPickup);
            _pickupKey = new Melbedor.Client.View.Ugui.Framework.UiKeyHint(_pickup.Root);
        }

        void TickBanners(bool hud)
        {
            // Both bands are begun and ended on every tick, but they are only filled while the HUD
            // shows.
            var safe = HudLayout.Safe;
            _banners.Begin();
            _speakerText.Begin();
            var showWarLeave = false;
            if (hud)
            {
                _gains.Draw(_banners, GainAnchor(safe), Time.time);
                DrawCastBar(_banners, safe);
                showWarLeave = DrawWarScore(_banners, safe);
                DrawSpeakerBanner(_banners, _speakerClip, _speakerText, safe);
                DrawEscortLine(_banners, safe);
            }
            _banners.End();
            _speakerText.End();

            // The duel bar's surrender button sends the intent.
            if (_duelBar.TakeSurrender()) SendDuelIntent(DuelAction.Surrender, "");
            // The duel bar shows only with the HUD and an opponent. The time left is passed
            // unclamped.
            _duelBar.Tick(hud && _duelOpponentId != 0, _duelOpponentName, _duelEndsAt - Time.time);
            SetShown(_warLeave.Root, showWarLeave);
            if (showWarLeave)
            {
                // The label is set where shown, so it follows a language chosen after the build.
                Melbedor.Client.View.Ugui.Framework.UiText.Set(_warLeave.Label, Loc.T("Rời"));
                Melbedor.Client.View.Ugui.Framework.UiPlace.At(_warLeave.Root, WarLeaveRect(safe));
            }

            // The pickup button and its X hint show only when there is loot to pick up.
            var pickupVisible = hud && UpdatePickupButton(_world.Get(_myEntityId));
            SetShown(_pickup.Root, pickupVisible);
            if (pickupVisible)
            {
                var r = PickupButtonRect(safe);
                Melbedor.Client.View.Ugui.Framework.UiText.Set(_pickup.Label, Loc.T("Nhặt"));
                Melbedor.Client.View.Ugui.Framework.UiPlace.At(_pickup.Root, r);
                _pickupKey.Show(r.size, "X", false, 1f);
            }
        }

        // Skips the toggle when the state already matches.
        static void SetShown(Component c, bool shown)
        {
            // Also leaves an inactive parent's state out of the check, since activeSelf reads only
            // this object.
            if (c.gameObject.activeSelf != shown) c.gameObject.SetActive(shown);
        }

        void TickUguiHud(bool hud)
        {
            // Every HUD part gets the same flag, so all of them hide together when the HUD is not
            // showing.
            TickPlayerCorner(hud);
            TickBanners(hud);
            TickQuestTracker(hud);
            TickMiniMapHud(hud);
            TickActionBar(hud);
            TickMobileBar(hud);
            TickChaosHud(hud);
            TickFocusHud(hud);
            TickWarEnterHud(hud);
        }

    }
}
