using System;
using Melbedor.Client.Config;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Panels;
using Melbedor.Client.View.Social;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.Ugui.Hud;
using Melbedor.Client.View.Ugui.World;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Skills;
using UnityEngine;

namespace Melbedor.Client.Core
{
    /// <summary>
    /// The bag's password lock, the local player's cast bar, and the Chaos button and panel.
    /// </summary>
    public sealed partial class MelbedorClient
    {
        // --- bag password lock ---------------------------------------------------------------------

        void ApplyBagLockState(BagLockStatePacket packet)
        {
            // Every answer carries the full lock state, so the three flags are overwritten before
            // the result is acted on.
            _bagLockKnown = true;
            _bagHasPassword = packet.HasPassword;
            _bagUnlocked = packet.Unlocked;
            // A demand to unlock leaves a pending submit waiting; every other answer settles it.
            if (packet.Result != BagLockResult.Required) _bagLockWaiting = false;

            switch (packet.Result)
            {
                case BagLockResult.Required:
                    // The prompt opens in unlock mode only when it is closed or open in another
                    // mode, so a repeated demand leaves an open unlock prompt as it is.
                    if (!_bagLockOpen || _bagLockMode != BagLockMode.Unlock) OpenBagLockPrompt(true);
                    return;
                case BagLockResult.Ok:
                    // An Ok with no action is a plain state report: the prompt stays as it is and
                    // no notice shows.
                    if (packet.Action == BagLockAction.None) return;
                    CloseBagLockPrompt();
                    ShowNotice(BagLockDoneText(packet.Action));
                    return;
                case BagLockResult.WrongPassword:
                    // The prompt stays open for another try: _bagPw1 is emptied and focus is asked
                    // back.
                    _bagPw1 = "";
                    _bagLockFocus = true;
                    ShowNotice(Loc.T("Sai mật khẩu rương — còn ") + packet.TriesLeft + Loc.T(" lần thử."));
                    return;
                case BagLockResult.LockedOut:
                    _bagPw1 = "";
                    // SecondsLeft rounds up to whole minutes: 61 seconds shows 2, and anything
                    // from 1 to 60 shows 1.
                    ShowNotice(Loc.T("Nhập sai quá nhiều lần — ") + Mathf.CeilToInt(packet.SecondsLeft / 60f)
                        + Loc.T(" phút nữa mới thử lại được."));
                    return;
                case BagLockResult.NotSet:
                    CloseBagLockPrompt();
                    // The same result reads differently by action. A Lock request points at
                    // setting a password first; any other action means the character has no
                    // password and the bag is open.
                    ShowNotice(packet.Action == BagLockAction.Lock
                        ? Loc.T("Chưa đặt mật khẩu rương — bấm Đặt mã ở đầu túi đồ.")
                        : Loc.T("Nhân vật không còn mật khẩu rương — rương đang mở."));
                    return;
                case BagLockResult.AlreadySet:
                    CloseBagLockPrompt();
                    ShowNotice(Loc.T("Nhân vật đã có mật khẩu rương."));
                    return;
                case BagLockResult.BadFormat:
                    // The required length goes into the notice as a fixed 6.
                    ShowNotice(Loc.T("Mật khẩu rương gồm đúng ") + 6 + Loc.T(" chữ số."));
                    return;
                case BagLockResult.Busy:
                    ShowNotice(Loc.T("Đang xử lý lần bấm trước, thử lại sau giây lát."));
                    return;
                default:
                    ShowNotice(Loc.T("Chưa làm được, thử lại sau."));
                    return;
            }
        }

        static string BagLockDoneText(BagLockAction action)
        {
            switch (action)
            {
                case BagLockAction.Set: return Loc.T("Đã đặt mật khẩu rương. Rương đang mở tới khi thoát game.");
                case BagLockAction.Unlock: return Loc.T("Đã mở khoá rương tới khi thoát game.");
                case BagLockAction.Lock: return Loc.T("Đã khoá rương.");
                case BagLockAction.Change: return Loc.T("Đã đổi mật khẩu rương.");
                case BagLockAction.Remove: return Loc.T("Đã bỏ mật khẩu rương.");
                // Any other action has no text of its own and gives an empty string.
                default: return "";
            }
        }

        /// <summary>Drawn a little past the physical cast so the bar does not blink between casts.</summary>
        const float CastGraceSeconds = 1f;

        /// <summary>The skill whose bar is up now. Zero means the bar is empty and stays hidden.</summary>
        int _castSkillId;

        /// <summary>Local clock the bar was started on — drives the fill.</summary>
        float _castStartedAt;

        /// <summary>Local clock the cast is due to end on.</summary>
        float _castEndsAt;

        /// <summary>Whether my own cast bar is on screen.</summary>
        bool MeCasting => _castSkillId != 0 && Time.time < _castEndsAt + CastGraceSeconds;

        // --- skill cast: a new cast starts, or an in-flight one is told to stop -------------------

        /// <summary>
        /// Starts the bar for anyone, mine included; an end packet stops it. Every caster's bar is
        /// shown in the world; only my own also drives the personal bar.
        /// </summary>
        void OnSkillCast(SkillCastPacket packet)
        {
            // An end packet carries no duration that is used; it goes straight to EndCast and
            // leaves the cast clocks alone.
            if (packet.Phase == SkillCastPhase.Cancel)
            {
                EndCast(packet.CasterEntityId);
                return;
            }

            // DurationMs becomes seconds, so 1500 ms gives 1.5 s. The world bar is set for every
            // caster before the check for mine.
            float seconds = packet.DurationMs / 1000f;
            if (_world != null)
                _world.SetCasting(packet.CasterEntityId, seconds);

            // Other casters stop here, once their world bar is set.
            if (packet.CasterEntityId != _myEntityId) return;

            _castSkillId = packet.SkillId;
            _castStartedAt = Time.time;
            // A 1.5 s cast started at 10.0 ends at 11.5, and MeCasting stays true until 12.5
            // because of the grace second.
            _castEndsAt = Time.time + seconds;

            // A cast counts as combat.
            _combatUntil = Time.time + 6f;
        }

        /// <summary>Retires a caster's bar in the world, and my own bar when the caster is me.</summary>
        void EndCast(int casterEntityId)
        {
            if (_world != null)
                _world.SetCasting(casterEntityId, 0f);

            // Only my own personal bar is cleared. A zero skill id hides it at once, without
            // waiting out the grace second.
            if (casterEntityId == _myEntityId)
                _castSkillId = 0;
        }

        /// <summary>Draws my own cast bar, filling as the cast runs, with the skill's name on it.</summary>
        void DrawCastBar(WorldBand band, Rect safe)
        {
            // Past the end but inside the grace second the bar still draws, and it draws full
            // because t clamps to 1.
            if (!MeCasting) return;

            // The 0.01 floor keeps a zero-length cast from dividing by zero. Such a cast fills at
            // once.
            float total = Mathf.Max(0.01f, _castEndsAt - _castStartedAt);
            float t = Mathf.Clamp01((Time.time - _castStartedAt) / total);

            // A 240 by 16 bar, centred across the safe area and two thirds of the way down it.
            var bar = new Rect(safe.center.x - 120f, safe.y + safe.height * 0.66f, 240f, 16f);
            band.Fill(bar, new Color(0f, 0f, 0f, 0.6f));
            // The fill is inset one pixel on each side, so the dark backing shows as a frame. Its
            // width scales with t, from 0 to 238.
            band.Fill(new Rect(bar.x + 1f, bar.y + 1f, (bar.width - 2f) * t, bar.height - 2f),
                new Color(0.55f, 0.7f, 1f));

            SkillDefinition definition;
            // The label falls back to a generic one while the skill catalog is unloaded or lacks
            // the id.
            string label = SkillCatalogs.Skills != null && SkillCatalogs.Skills.TryGet(_castSkillId, out definition)
                ? definition.DisplayName : Loc.T("Niệm chiêu");
            band.Text(bar, label, 8f, new Color(0.92f, 0.94f, 0.96f), TMPro.TextAlignmentOptions.Center);
        }

        // ==================================================================================================
        // Chaos — the turn window, the roll, the spark
        // ==================================================================================================

        void ClearChaos()
        {
            // With no known state, ChaosButtonShowing is false, so the button hides on the next
            // tick.
            _chaosKnown = false;
            _chaosGlow = false;
            _chaosPanel.Close();
        }

        void ApplyChaosState(ChaosStatePacket packet)
        {
            // The whole packet replaces the previous state. Fresh can only turn the glow on;
            // opening the panel is what turns it off.
            _chaos = packet;
            _chaosKnown = true;
            if (packet.Fresh) _chaosGlow = true;

            string why = ChaosText.Rejection(packet.Rejection);
            // An empty rejection text means nothing was refused, so no notice shows.
            if (why.Length > 0) ShowNotice(why);

            // A count of zero means no one was invited, and no notice shows.
            if (packet.Invited > 0)
                ShowNotice(Loc.T("Đã mời ") + packet.Invited + Loc.T(" bạn cùng thu thập — phần thưởng tới họ qua thư."));
        }

        void SendChaosIntent(ChaosAction action, string[] names = null)
        {
            // Nothing is sent before the player's own entity is known.
            if (_myEntityId == 0) return;
            var writer = new PacketWriter(_sendBuffer);
            new ChaosIntentPacket { Action = action, Names = names }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        void BuildChaosHud(Transform layer)
        {
            // Its own layer for the sparks that rise from the button.
            RectTransform deck = UiPlace.Child(layer, "Chaos");
            _chaosSparks = new WorldBand(UiPlace.Child(deck, "Sparks"));
            // The dot painter draws into the sparks band, so the sparks live and die with that
            // band's Begin and End.
            _chaosDot = (centre, size, color) => HudPaint.Dot(_chaosSparks, centre, size, color);

            _chaosButton = UiRoundButton.Create(deck, "ChaosButton");
            _chaosButton.Clicked = OpenChaosPanel;
        }

        void OpenChaosPanel()
        {
            _chaosGlow = false;
            // The friend list is asked for only on the way to opening, so the invite field gets
            // names. Closing sends nothing.
            if (!_chaosPanel.Visible) SendFriendIntent(FriendAction.RequestList, "");
            _chaosPanel.Toggle();
        }

        /// <summary>Where the Chaos button sits — in line with the other HUD buttons.</summary>
        Rect ChaosButtonRect()
        {
            // In touch mode the button sits left of the quest button; otherwise it closes the button
            // row, left of the gift button while that one shows.
            if (TouchMenu.Wanted)
            {
                Rect quest = HudLayout.QuestButton(HudLayout.Safe);
                // One button width plus a 6 gap left of the quest button, at the same height and
                // size.
                return new Rect(quest.x - quest.width - 6f, quest.y, quest.width, quest.height);
            }
            Rect row = _touchMenu.RowRect;
            float size = TouchMenu.RowButtonSize;
            // The anchor is the mount button while that shows, or else the start of the row. The
            // button sits one size plus a 6 gap further left.
            return new Rect((MountHudShowing ? MountButtonRect().x : row.x) - 6f - size,
                row.y, size, size);
        }

        /// <summary>
        /// The button shows only once a state with at least one turn has arrived, never over the
        /// world map, and in touch mode only while the top buttons are expanded.
        /// </summary>
        bool ChaosButtonShowing => _myEntityId != 0 && _chaosKnown && _chaos.TurnsTotal > 0 && !_worldMap.Visible
            && (!TouchMenu.Wanted || !_topButtonsCollapsed);

        /// <summary>
        /// This uses the flag and rect from the last tick, so a hit test matches what was last
        /// drawn.
        /// </summary>
        bool PointerOverChaos(Vector2 point) => _chaosShown && RoundButton.Contains(_chaosRect, point);

        void TickChaosHud(bool hud)
        {
            if (_chaosButton == null) return;

            // SetActive is called only when the wanted state differs from the current one.
            _chaosShown = hud && ChaosButtonShowing;
            if (_chaosButton.gameObject.activeSelf != _chaosShown)
                _chaosButton.gameObject.SetActive(_chaosShown);

            // Begin and End bracket the sparks band on every tick, whether the button shows or
            // not.
            _chaosSparks.Begin();
            if (_chaosShown)
            {
                _chaosRect = ChaosButtonRect();
                _chaosButton.Show(_chaosRect, ArtLibrary.Sprite("Icon/Item", ChaosIcon), Loc.T("Hỗn Độn"),
                    TouchMenu.Wanted ? null : "N", false);
                if (_chaosGlow) StepGiftSparks(_chaosRect, _chaosDot);
            }
            _chaosSparks.End();
        }

        /// <summary>
        /// N opens the panel off touch mode; while open, the panel gets the state and the friend
        /// names, and its requests are sent on.
        /// </summary>
        void TickChaosPanel()
        {
            // N is ignored while typing in a text field. Because OpenChaosPanel toggles, a second
            // N closes the panel.
            if (!TouchMenu.Wanted && _myEntityId != 0 && !TypingInTextField() && MelbedorInput.KeyDown(KeyCode.N))
                OpenChaosPanel();
            if (!_chaosPanel.Visible) return;

            // Friend names offered to the invite field.
            var friends = new System.Collections.Generic.List<string>();
            if (_social != null)
                foreach (FriendView friend in _social.Friends) friends.Add(friend.Name);
            // The panel is bound on every tick while open, so the state and the friend names
            // follow their latest values.
            _chaosPanel.Bind(_chaos, _chaosKnown, friends);

            // At most one request is sent per tick.
            if (!_chaosPanel.TakeRequest(out ChaosPanel.Request request)) return;
            SendChaosIntent(request.Action, request.Names);
        }
    }
}
