/*
 * Draws the per-frame HUD layers of the client and runs its VIP data fetch. Each Tick method takes
 * a hud flag and decides visibility from it plus world state. It then pushes rects, icons and
 * labels built from HudLayout into a view object, with band drawing kept between Begin and End
 * calls. TickMobileBar and TickActionBar are the phone and desktop variants: their show tests
 * depend on TouchMenu.Wanted in opposite ways, and both write the shared flags _skillBarShown,
 * _quickUseShown and _mountShown. VIP data flows from TickVip, which starts the LoadVip coroutine,
 * into _vip, which DrawVipBadge reads, while ResetVip bumps a generation counter so older fetches
 * drop their results.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Melbedor.Client.Net;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.Ugui.World;
using Melbedor.Client.View.Ugui.Hud;
using Melbedor.Client.View.Panels;
using Melbedor.Client.View.Screens;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Npcs;

namespace Melbedor.Client.Core
{
    /// <summary>
    /// The HUD and its one-per-frame ticks (mini-map, corner, mobile bar,
    /// ...).
    /// </summary>
    public sealed partial class MelbedorClient
    {
        private void TickMiniMapHud(bool hud)
        {
            // The mini-map needs both a loaded map and the local player's entity; without either
            // the whole layer is hidden and nothing below runs.
            EntityView mine = _world != null ? _world.Get(_myEntityId) : null;
            MapDefinition map = MiniMapMap;
            bool show = hud && map != null && mine != null;
            _miniHud.SetVisible(show);
            if (!show)
            {
                return;
            }
            Rect safe = HudLayout.Safe;
            _miniHud.Begin();
            // An entity with no GameObject passes a zero forward vector to Draw instead of
            // failing.
            Vector3 forward = mine.GameObject != null ? mine.GameObject.transform.forward : Vector3.zero;
            _miniMap.Draw(_miniHud.Inside, _miniHud.Frame, map, _intendedPosition, forward, mine.Level,
                _world.All, _myEntityId, ViewRadius, _npcs.Npcs, QuestSignFor);
            // ZoneBadge is empty only when _zoneIndex is 0, so this branch hides the zone plate
            // outside a zone.
            if (ZoneBadge.Length > 0)
            {
                Rect plate = HudLayout.ZoneLabel(safe);
                float size = TouchMenu.Wanted ? 12f : VipRadius;
                float textW = plate.width - 8f;
                // The plate grows to fit wrapped text: the measured height is rounded up plus 1,
                // and the plate keeps 4 more px. Example: a plate 20 tall and a measured height of
                // 29.3 give need 31 and a plate 35 tall; a measured height of 14 keeps the plate
                // at 20.
                float need = Mathf.Ceil(_miniHud.ZoneTextHeight(ZoneBadge, textW, size)) + 1f;
                Rect wider = new Rect(plate.x, plate.y, plate.width, Mathf.Max(plate.height, need + 4f));
                _zonePlate = wider;
                // The text rect is inset 4 px on the left and is 8 px narrower than the plate, the
                // same width the height was measured at.
                _miniHud.Zone(true, wider,
                    new Rect(wider.x + 4f, wider.y, textW, wider.height), ZoneBadge, ZoneLabelColor, ZoneLabelIsButton);
            }
            else
            {
                _miniHud.Zone(false, Rect.zero, Rect.zero, null, Color.white, false);
            }
            Rect minimap = MiniMapPanel.Bounds;
            // When the zone label is a button, the map's press zone starts
            // below it.
            Rect press = minimap;
            if (ZoneLabelIsButton && ZoneLabel.Length > 0)
            {
                // The clamp keeps yMin inside the map: a label ending above the map leaves the
                // press zone whole, and one ending below the map's bottom collapses it to zero
                // height.
                press.yMin = Mathf.Clamp(ZoneLabelRect.yMax, press.yMin, press.yMax);
            }
            _miniHud.Map(minimap, press);
            if (_worldMap.Visible)
            {
                // The ticket count and free teleports are pushed to the world map each frame, but
                // only while it is open.
                _worldMap.SetTickets(TicketCount(), _vipFreeTeleports);
            }
            // The intended position is converted to server coordinates and each axis rounded, so
            // (12.4, 46.6) reads as "12, 47".
            WorldView.ToServer(_intendedPosition, out float x, out float y);
            float strip = TouchMenu.Wanted ? AutoFightLabelHeight : GroundLootIcon;
            // The coordinate strip sits inside the map's bottom edge, 2 px above yMax; its height
            // and font size each pick one of two constants by TouchMenu.Wanted.
            _miniHud.Coords(new Rect(minimap.x, minimap.yMax - strip - 2f, minimap.width, strip),
                Mathf.RoundToInt(x) + ", " + Mathf.RoundToInt(y),
                TouchMenu.Wanted ? ConfigTimeoutSeconds : AutoFightLabelHeight);
            _exchange.Bind(_myGems);
            float moneySize = TouchMenu.Wanted ? ConfigTimeoutSeconds : 12f;
            // Gold uses the short money form and gems the full format; rows 0 and 1 share one font
            // size.
            _miniHud.MoneyRow(0, HudLayout.MoneyRow(safe, 0), GoldIcon(), Money.Short(_myGold), MoneyGold, moneySize);
            _miniHud.MoneyRow(1, HudLayout.MoneyRow(safe, 1), GemIcon(), Money.Format(_myGems), MoneyGem, moneySize);
            // The ribbon toggles the top buttons; its badge flag is raised only while they are
            // collapsed and one of them has a badge, so a hidden badge still shows.
            _miniHud.Ribbon(HudLayout.TopButtonsToggle(safe), _topButtonsCollapsed ? Loc.T("Mở") : Loc.T("Ẩn"),
                _topButtonsCollapsed && TopButtonsHaveBadge);
            // When collapsed, none of the rank, mail, news or gift calls below run this frame.
            _miniHud.Buttons(!_topButtonsCollapsed);
            if (!_topButtonsCollapsed)
            {
                _miniHud.Rank(RankButtonRect(safe),
                    ArtLibrary.Sprite("Icon/Item", 793));
                _miniHud.Mail(HudLayout.MailButton(safe), ArtLibrary.Sprite("Icon/System", 19), _mail.HasBadge);
                _miniHud.News(HudLayout.NewsButton(safe), ArtLibrary.Sprite("Icon/System", 10), _news.HasBadge);
                // stackSlot stacks the gift buttons: attendance takes slot 0 and advances it, so
                // the online gift lands in slot 1 when both show and in slot 0 when it shows
                // alone.
                int stackSlot = 0;
                bool attendanceShown = DailyGiftShowing && _attendanceReady;
                bool onlineShown = DailyGiftShowing && _onlineGiftReady;
                if (attendanceShown)
                {
                    Rect slot = DailyGiftRect(safe, stackSlot++);
                    _miniHud.Gift(0, true, slot, ArtLibrary.Sprite("Icon/System", 26),
                        Loc.T("Điểm danh"));
                    StepGiftSparks(slot, _miniHud.Spark);
                }
                else
                {
                    // A hidden gift gets Rect.zero and no art, so each gift index is updated on
                    // every frame the buttons are open.
                    _miniHud.Gift(0, false, Rect.zero, null, null);
                }
                if (onlineShown)
                {
                    Rect slot = DailyGiftRect(safe, stackSlot);
                    // The online gift's label appends _onlineGiftMinutes and a short minutes
                    // suffix to the localized text.
                    _miniHud.Gift(1, true, slot, ArtLibrary.Sprite("Icon/Item", 324),
                        Loc.T("Quà ") + _onlineGiftMinutes + "ph");
                    StepGiftSparks(slot, _miniHud.Spark);
                }
                else
                {
                    _miniHud.Gift(1, false, Rect.zero, null, null);
                }
            }
            // End closes the Begin above; the early return for a hidden map skips both.
            _miniHud.End();
        }

        private void TickPlayerCorner(bool hud)
        {
            Rect safe = HudLayout.Safe;
            // With hud off, mine is null, so the plate, VIP badge, effect bar and first top-up
            // button are all hidden while the three bands still get their Begin and End pair.
            EntityView mine = hud ? _world.Get(_myEntityId) : null;
            _corner.Begin();
            _cornerSparks.Begin();
            _cornerHits.Begin();
            if (mine != null)
            {
                // The experience fraction is computed in double and clamped to 0..1; -1 is passed
                // when the requirement is 0 or less. Example: 250 of 1000 gives 0.25, and 1200 of
                // 1000 clamps to 1.
                float exp = _experienceRequired > 0
                    ? Mathf.Clamp01((float)((double)_experience / _experienceRequired)) : -1f;
                _playerHud.Draw(_corner, safe, mine.Name, mine.Level, mine.Hp, mine.MaxHp,
                    _myMp, _myMaxMp, mine.IsAlive, exp);
                // Hit ids tell the two regions apart: 0 for the player plate, 1 for the VIP badge
                // added below.
                _cornerHits.Add(PlayerHud.Bounds(safe), 0);
                // The VIP badge on the plate's corner, with its own hit id.
                Rect vip = HudLayout.VipBadge(safe);
                DrawVipBadge(_corner, _cornerSparks, vip);
                _cornerHits.Add(vip, 1);
            }
            // The first top-up button hides with the top buttons and needs the player entity as
            // well as FirstTopUpState's own test.
            bool firstTopUpShown = mine != null && !_topButtonsCollapsed
                && FirstTopUpState.ShowButton(_firstTopUp);
            // SetActive is only called when the active state differs, so a steady state causes no
            // toggling each frame.
            if (_topUpButton.gameObject.activeSelf != firstTopUpShown)
            {
                _topUpButton.gameObject.SetActive(firstTopUpShown);
            }
            if (firstTopUpShown)
            {
                Rect buttonRect = HudLayout.FirstTopUpButton(safe);
                _topUpButton.Show(buttonRect,
                    ArtLibrary.Sprite("Icon/Item", 352), Loc.T("Quà"), null, false);
                StepGiftSparks(buttonRect, _cornerDot);
            }
            // line counts the stacked rows under the plate: the effect bar takes row 0 when it has
            // entries, the combat line the next free row, and the party list starts after both.
            // Example: effects and a combat line shown put the party at row 2; neither puts it at
            // row 0.
            int line = 0;
            bool effectsShown = mine != null && _effectBar.HasAny;
            // Tick runs even when the bar is not shown, given false; the row only advances if it
            // showed.
            _effectBar.Tick(effectsShown, HudLayout.PlayerLine(safe, line));
            if (effectsShown)
            {
                line += 1;
            }
            if (hud && CombatLineShowing)
            {
                _corner.Text(HudLayout.PlayerLine(safe, line), _lastCombatLine,
                    14f, global::Melbedor.Client.View.Ugui.Hud.HudPaint.SkinText,
                    TextAlignmentOptions.TopLeft);
                line += 1;
            }
            _partyHud.Tick(hud, _social, mine != null ? mine.Name : "", safe, line, _followLeader, FollowNote);
            // The target plate needs hud, a nonzero target id and an entity the world still
            // returns; _targetEffects is ticked with the same outcome.
            EntityView target = hud && _targetEntityId != 0 ? _world.Get(_targetEntityId) : null;
            if (target != null)
            {
                DrawTargetPlate(safe, target);
            }
            _targetEffects.Tick(target != null, TargetEffectLine(safe));
            // The bands end in the same order they began.
            _corner.End();
            _cornerSparks.End();
            _cornerHits.End();
        }

        private void DrawTargetPlate(Rect safe, EntityView target)
        {
            Rect plate = HudLayout.TargetPlate(safe);
            // Touch mode uses smaller fonts and a slightly shorter bar.
            bool wide = TouchMenu.Wanted;
            float nameSize = wide ? 14f : 16f;
            float levelSize = wide ? 13f : 14f;
            float nameH = wide ? 22f : UnderActionApart;
            float barH = wide ? 16f : 18f;
            // A dead target gets a localized suffix appended to its name.
            string name = target.Name + (target.IsAlive ? "" : Loc.T(" — đã gục"));
            _corner.Text(new Rect(plate.x, plate.y, plate.width, nameH), name,
                nameSize, Color.white, TextAlignmentOptions.Center);
            // The level sits to the left of the bar, on the bar's line.
            string lvText = "Lv." + target.Level;
            // The level text's width is measured, rounded up and padded by 2 px, and its rect ends
            // 6 px left of the plate so it stays clear of the bar.
            float lvW = Mathf.Ceil(_corner.Width(lvText, levelSize)) + 2f;
            float barY = plate.y + nameH + 2f;
            _corner.Text(new Rect(plate.x - 6f - lvW, barY, lvW, barH),
                lvText, levelSize, TargetLevelColor, TextAlignmentOptions.MidlineLeft);
            Rect bar = new Rect(plate.x, barY, plate.width, barH);
            // A MaxHp of 0 or less draws an empty bar; otherwise hp over max is clamped, so 30 of
            // 120 gives 0.25 and hp above max stays at 1.
            float fraction = target.MaxHp > 0 ? Mathf.Clamp01((float)target.Hp / target.MaxHp) : 0f;
            // A 60% black backing is filled first so the unfilled part of the bar reads dark under
            // the gradient.
            _corner.Fill(bar, new Color(0f, 0f, 0f, 0.6f));
            global::Melbedor.Client.View.Ugui.Hud.HudPaint.Gradient(_corner, bar, fraction,
                UiGradient.EnemyTexture, Color.white);
            _corner.Text(bar, target.Hp + "/" + target.MaxHp, 13f,
                global::Melbedor.Client.View.Ugui.Hud.HudPaint.SkinText, TextAlignmentOptions.Center);
        }

        private void TickMobileBar(bool hud)
        {
            // The soft nav is standalone and phone-only: PC keeps the desktop HUD.
            bool show = hud && TouchMenu.Wanted;
            _mobileBar.SetVisible(show);
            if (!show)
            {
                // On a phone the touch menu still gets its Idle call while the bar is hidden, the
                // same call it gets below when the menu is closed.
                if (TouchMenu.Wanted)
                {
                    _touchMenu.Idle();
                }
                return;
            }
            Rect safe = HudLayout.Safe;
            EntityView mine = _world != null ? _world.Get(_myEntityId) : null;
            // Skills show only once the player has an entity id and the world map is closed; this
            // flag is shared with the desktop bar.
            bool loaded = _myEntityId != 0 && !_worldMap.Visible;
            _skillBarShown = loaded;
            _mobileBar.ShowSkills(loaded);
            if (loaded)
            {
                // Five screen slots are mapped through the current page; a negative visible slot
                // draws the NoSlot placeholder.
                for (int slot = 0; slot < 5; slot++)
                {
                    int visibleSlot = _skillBar.VisibleSlot(slot);
                    _mobileBar.ShowSkill(slot, SkillSlotRect(slot),
                        visibleSlot >= 0 ? _skillBar[visibleSlot] : NoSlot);
                }
                _mobileBar.ShowPage(MobilePageRect(), _skillBar.Page, _skillBar.Pages);
            }
            _mobileBar.ShowAutoFight(loaded && _autoFight.Active,
                AutoFightLabelRect(safe));
            // Quick-use needs the player entity because the best potion is chosen by the player's
            // level.
            _quickUseShown = QuickUseShowing && !_worldMap.Visible && mine != null;
            if (_quickUseShown)
            {
                for (int slot = 0; slot < 2; slot++)
                {
                    bool health = slot == 0;
                    BestPotionSlot(health, mine.Level, out GoodsDefinition held, out int count);
                    GoodsDefinition shown = held;
                    // With no potion held, the icon falls back to the catalog entry for that stat,
                    // while the held flag passed below stays false.
                    if (shown == null
                        && GoodsCatalog.IsLoaded
                        && GoodsCatalog.Current.TryGet(health ? "BinhHPBe" : "BinhMPBe", out GoodsDefinition kit))
                    {
                        shown = kit;
                    }
                    Texture2D icon = shown != null && shown.IconId > 0
                        ? ArtLibrary.RoundIcon("Icon/Item", shown.IconId)
                        : null;
                    // Cooldown left is the stored end time minus Time.time; it goes negative after
                    // expiry and is 0 when that potion type has no entry.
                    float cooling = _itemCooldownEnds.TryGetValue(health ? "hp" : "mp", out float until)
                        ? until - Time.time : 0f;
                    _mobileBar.ShowQuick(health, QuickUseRect(slot), icon, held != null, count, cooling);
                }
            }
            else
            {
                _mobileBar.HideQuick();
            }
            _mountShown = MountHudShowing;
            if (_mountShown)
            {
                // While riding, the button shows the ridden mount's image and one label; otherwise
                // the active mount's image and the other label.
                ushort mountImage = _mountRiding != 0 ? _mountRiding : _mountActive;
                _mobileBar.ShowMount(true, MountButtonRect(),
                    MountIcon(MountImageOf(mountImage)),
                    _mountRiding != 0 ? Loc.T("Hạ") : Loc.T("Lên"));
            }
            else
            {
                _mobileBar.ShowMount(false, Rect.zero, null, null);
            }
            bool opened = TouchMenuShowing;
            // When the touch menu is closed the action button falls back to Attack mode and the
            // menu is idled instead of fed.
            ActionMode mode = opened ? ActionButtonMode : ActionMode.Attack;
            _mobileBar.ShowAction(mode, _touchMenu.ActionRect,
                ArtLibrary.Bundled("Ui/Common", "attack_button"));
            if (opened)
            {
                TouchAction played = _touchMenu.Feed(mode, _mobileBar.AttackHeld);
                // Only a real action replaces _touchAction; a None result keeps whatever value it
                // held.
                if (played != TouchAction.None)
                {
                    _touchAction = played;
                }
            }
            else
            {
                _touchMenu.Idle();
            }
            // On phones the touch row hides along with the top buttons.
            _touchMenu.RowHidden = _topButtonsCollapsed;
            _mobileBar.ShowRow(opened && !_topButtonsCollapsed, _touchMenu.RowRect, TouchMenu.RowButtonSize, 6f,
                _social != null && _social.FriendInviteCount > 0,
                _social != null && _social.GuildApplicants.Count > 0);
            Rect ring = HudLayout.JoystickRing(safe);
            // The knob sits at the ring's center unless the joystick is active, then it is offset
            // by the joystick's current deflection.
            Vector2 knob = ring.center + (_joystick.Active
                ? new Vector2(_joystick.OffsetX, _joystick.OffsetY) : Vector2.zero);
            _mobileBar.ShowJoystick(true, ring, knob, 0.5f, _joystick.Active);
            // The quest button needs expanded top buttons, a mini-map map and the player entity;
            // its badge is raised only while it is shown.
            bool questShown = !_topButtonsCollapsed && MiniMapMap != null && mine != null;
            _mobileBar.ShowQuest(questShown, HudLayout.QuestButton(safe),
                ArtLibrary.Sprite("Icon/Item", 127), questShown && AnyQuestReady);
        }

        private void TickActionBar(bool hud)
        {
            // The desktop bar is the complement of the mobile bar: when hud is true, only one of
            // the two passes its show test.
            bool show = hud && !TouchMenu.Wanted;
            _actionBar.SetVisible(show);
            if (!show)
            {
                return;
            }
            Rect safe = HudLayout.Safe;
            bool loaded = _myEntityId != 0 && !_worldMap.Visible;
            _skillBarShown = loaded;
            _actionBar.ShowSkills(loaded);
            if (loaded)
            {
                for (int slot = 0; slot < 5; slot++)
                {
                    int visibleSlot = _skillBar.VisibleSlot(slot);
                    // Desktop slots also carry the hotkey label for the screen slot index, not the
                    // paged slot.
                    _actionBar.ShowSkill(slot, SkillSlotRect(slot),
                        visibleSlot >= 0 ? _skillBar[visibleSlot] : NoSlot,
                        Melbedor.Client.View.Panels.SkillBar.HotkeyLabel(slot));
                }
                _actionBar.ShowPage(DesktopPageRect(safe));
            }
            _actionBar.ShowAutoFight(loaded && _autoFight.Active,
                AutoFightLabelRect(safe));
            // Same potion plate as the mobile bar.
            EntityView mine = _world != null ? _world.Get(_myEntityId) : null;
            _quickUseShown = QuickUseShowing && !_worldMap.Visible && mine != null;
            if (_quickUseShown)
            {
                for (int slot = 0; slot < 2; slot++)
                {
                    bool health = slot == 0;
                    BestPotionSlot(health, mine.Level, out GoodsDefinition held, out int count);
                    float cooling = _itemCooldownEnds.TryGetValue(health ? "hp" : "mp", out float until)
                        ? until - Time.time : 0f;
                    // Unlike the mobile bar, the icon comes from PotionIcon, given the held potion
                    // or null.
                    _actionBar.ShowQuick(health, QuickUseRect(slot), PotionIcon(health, held),
                        held != null, count, cooling);
                }
            }
            else
            {
                _actionBar.HideQuick();
            }
            _mountShown = MountHudShowing;
            if (_mountShown)
            {
                // Aboard, the button names what tapping it would do.
                ushort mountImage = _mountRiding != 0 ? _mountRiding : _mountActive;
                _actionBar.ShowMount(true, MountButtonRect(),
                    MountIcon(MountImageOf(mountImage)),
                    _mountRiding != 0 ? Loc.T("Hạ") : Loc.T("Lên"));
            }
            else
            {
                _actionBar.ShowMount(false, Rect.zero, null, null);
            }
            bool opened = TouchMenuShowing;
            // The desktop row follows only TouchMenuShowing, without the collapsed top-buttons
            // check the mobile row has.
            _actionBar.ShowRow(opened, _touchMenu.RowRect, TouchMenu.RowButtonSize, 6f,
                _social != null && _social.FriendInviteCount > 0,
                _social != null && _social.GuildApplicants.Count > 0);
        }

        private void RequestVipRefresh()
        {
            // Only raises the flag; TickVip starts the fetch once none is running and a login
            // token exists.
            _vipWanted = true;
        }

        /// <summary>
        /// TakeOpened is called on every tick before the age test; after ResetVip the stored fetch
        /// time makes any open count as stale.
        /// </summary>
        private void TickVip()
        {
            // Opening the panel re-reads data older than 30 seconds.
            if (_vipPanel.TakeOpened() && Time.realtimeSinceStartup - _vipFetchedAt > 30f)
            {
                RequestVipRefresh();
            }
            // A retry refreshes whatever the data's age.
            if (_vipPanel.TakeRetry())
            {
                RequestVipRefresh();
            }
            if (_vipPanel.TakeTopUp())
            {
                // The VIP panel is closed before the top-up screen opens.
                _vipPanel.Close();
                _topUp.Open();
            }
            // LoadVip clears _vipWanted and sets _vipBusy before its first yield, and
            // StartCoroutine runs it up to that yield at once, so the next tick cannot start a
            // second fetch.
            if (_vipWanted && !_vipBusy && !string.IsNullOrEmpty(_loginToken))
            {
                StartCoroutine(LoadVip(_vipGeneration));
            }
        }

        private IEnumerator LoadVip(int generation)
        {
            _vipWanted = false;
            _vipBusy = true;
            // The loading state shows only when nothing has been fetched yet, so a refresh keeps
            // the old figures on screen until new ones arrive.
            if (_vip == null)
            {
                _vipPanel.SetLoading();
            }
            VipDto vip = null;
            // The error callback is ignored; a failed request leaves vip null and is reported
            // through the null check below.
            yield return AuthApi.GetVip(AuthUrl, _loginToken, ServerId,
                v => vip = v, _ => { });
            // ResetVip bumps _vipGeneration, so a fetch that returns after a reset drops its
            // result and leaves _vipBusy as the reset set it.
            if (generation != _vipGeneration)
            {
                yield break;
            }
            _vipBusy = false;
            if (vip == null)
            {
                _vipPanel.SetError(Loc.T("Không tải được thông tin VIP."));
                yield break;
            }
            _vip = vip;
            // Stamps the time used by TickVip's 30-second age test.
            _vipFetchedAt = Time.realtimeSinceStartup;
            _vipPanel.SetVip(vip);
        }

        /// <summary>
        /// Draws the VIP level badge. <paramref name="sparks"/> is the band the
        /// running highlight is drawn on.
        /// </summary>
        private void DrawVipBadge(WorldBand band, WorldBand sparks, Rect rect)
        {
            // Before the first fetch the badge draws at 70% alpha with "0"; a fetched level of 0
            // looks the same, and only a level above 0 gets the VIP colours and sparks.
            bool fetched = _vip != null;
            bool vip = fetched && _vip.level > 0;
            Color scale = vip ? Color.white : new Color(1f, 1f, 1f, 0.7f);
            global::Melbedor.Client.View.Ugui.Hud.HudPaint.Leaf(band, rect,
                (vip ? VipEdge : VipBadgeIdle) * scale, VipRadius);
            // The inner leaf is inset 1.5 px on each side and uses a fixed radius of 9.5.
            global::Melbedor.Client.View.Ugui.Hud.HudPaint.Leaf(band,
                new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width - 3f, rect.height - 3f),
                VipFill * scale, 9.5f);
            Color number = (vip ? VipNumber : VipBadgeIdle) * scale;
            // The number takes the top 60% of the badge and the caption the rest, pulled up 3 px.
            // Example: a 40 px badge gives the number 24 px starting 2 px down and the caption a
            // rect from y + 21.
            float splitY = rect.height * 0.6f;
            band.Text(new Rect(rect.x, rect.y + 2f, rect.width, splitY),
                fetched ? _vip.level.ToString() : "0", 19f, number, TextAlignmentOptions.Center);
            band.Text(new Rect(rect.x, rect.y + splitY - 3f, rect.width, rect.height - splitY),
                "VIP", 9f, number, TextAlignmentOptions.Center);
            if (vip)
            {
                DrawVipSparks(sparks, rect);
            }
        }

        /// <summary>
        /// Two highlights running the badge's perimeter on opposite sides, each
        /// with a fading trail.
        /// </summary>
        private static void DrawVipSparks(WorldBand band, Rect rect)
        {
            float perimeter = VipPerimeter(rect);
            // The phase is the fraction of the current lap times the perimeter, using unscaled
            // time so time scale does not slow it. Example: with a 3-second lap, 4.5 s gives
            // fraction 0.5, halfway round.
            float phase = Mathf.Repeat(Time.unscaledTime / VipLapSeconds, 1f) * perimeter;
            for (int fleck = 0; fleck < 2; fleck++)
            {
                // The second fleck starts half a perimeter ahead, so the two run on opposite
                // sides.
                float head = phase + fleck * perimeter * 0.5f;
                // Each trail is nine dots spaced 4 units back along the path, drawn tail first so
                // the head is drawn last.
                for (int step = 8; step >= 0; step--)
                {
                    // life runs from 1/9 at the tail to 1 at the head; size lerps from 6 to 14 and
                    // alpha is life squared, so step 8 gives size about 6.9 and alpha about 0.01.
                    float life = 1f - step / 9f;
                    // Repeat wraps points behind the start back onto the end of the path.
                    Vector2 at = VipPoint(rect, Mathf.Repeat(head - step * 4f, perimeter));
                    global::Melbedor.Client.View.Ugui.Hud.HudPaint.Dot(band, at,
                        Mathf.Lerp(6f, 14f, life),
                        new Color(VipSpark.r, VipSpark.g, VipSpark.b, life * life));
                }
            }
        }

        private static float VipPerimeter(Rect rect)
        {
            float r = VipRadius;
            // Each side is shortened by r and two quarter arcs add π r in total, matching the two
            // rounded corners VipPoint walks. Example: r of 10 on a 40 by 40 rect gives 30·2 +
            // 30·2 + 31.4 = 151.4.
            return (rect.width - r) * 2f + (rect.height - r) * 2f
                   + Mathf.PI * 0.5f * 2f * r;
        }

        /// <summary>
        /// Clockwise from the top edge's left end.
        /// </summary>
        private static Vector2 VipPoint(Rect rect, float s)
        {
            float r = VipRadius;
            float edgeX = rect.width - r;
            float edgeY = rect.height - r;
            float quarter = Mathf.PI * 0.5f * r;
            // The top edge runs from x + r to xMax, because the corner at (x, y) is one of the
            // rounded ones.
            if (s < edgeX)
            {
                return new Vector2(rect.x + r + s, rect.y);
            }
            s -= edgeX;
            if (s < edgeY)
            {
                // The right edge runs straight from the square corner (xMax, y) to yMax - r.
                return new Vector2(rect.xMax, rect.y + s);
            }
            s -= edgeY;
            if (s < quarter)
            {
                // Quarter arc around (xMax - r, yMax - r) from angle 0 to π/2, ending at (xMax -
                // r, yMax).
                float a = s / r;
                return new Vector2(rect.xMax - r + Mathf.Cos(a) * r, rect.yMax - r + Mathf.Sin(a) * r);
            }
            s -= quarter;
            if (s < edgeX)
            {
                // The bottom edge runs from xMax - r all the way to the square corner at rect.x.
                return new Vector2(rect.xMax - r - s, rect.yMax);
            }
            s -= edgeX;
            if (s < edgeY)
            {
                // The left edge runs from yMax toward y + r.
                return new Vector2(rect.x, rect.yMax - s);
            }
            s -= edgeY;
            // The last quarter arc is centered on (x + r, y + r) from angle π, closing at (x + r,
            // y); there is no bound test because callers pass s already wrapped into the
            // perimeter.
            float b = Mathf.PI + s / r;
            return new Vector2(rect.x + r + Mathf.Cos(b) * r, rect.y + r + Mathf.Sin(b) * r);
        }

        private void ResetVip()
        {
            _vip = null;
            _vipWanted = false;
            _vipBusy = false;
            // -999 makes the next panel open read as stale, e.g. 5 - (-999) = 1004 seconds, which
            // passes the 30-second test.
            _vipFetchedAt = -999f;
            // Bumping the generation makes any fetch still in flight drop its result.
            _vipGeneration++;
        }

        private void BuildWarEnterHud(Transform layer)
        {
            _warEnterButton = UiRoundButton.Create(UiPlace.Child(layer, "WarEnter"),
                "WarEnterButton");
            // The click sends the war-enter guild intent with an empty argument.
            _warEnterButton.Clicked = () => SendGuildIntent(GuildAction.WarEnter, "");
        }

        /// <summary>
        /// Shown when the server says the player may enter the guild war,
        /// except on the war map itself or while the world map is open.
        /// </summary>
        private bool WarEnterShowing => _myEntityId != 0
                                        && _social.HasWarState
                                        && _social.WarState.CanEnter
                                        && !OnGuildWarMap
                                        && !_worldMap.Visible;

        private Rect WarEnterRect(Rect safe)
        {
            if (TouchMenu.Wanted)
            {
                // One row below the guild entry of the touch row.
                Rect row = _touchMenu.RowRect;
                float size = TouchMenu.RowButtonSize;
                int guildIndex = 0;
                // The loop keeps the last entry whose action is ToggleGuild; with none, the index
                // stays 0, the first column.
                for (int entry = 0; entry < TouchMenu.Entries.Length; entry++)
                {
                    if (TouchMenu.Entries[entry].Action == TouchAction.ToggleGuild)
                    {
                        guildIndex = entry;
                    }
                }
                // Columns are size + 6 apart, so the button lands under the guild column one row
                // down. Example: guild at index 3 with size 48 gives x offset 162 and y offset 54.
                return new Rect(row.x + guildIndex * (size + 6f),
                    row.y + size + 6f, size, size);
            }
            Rect rank = RankButtonRect(safe);
            // On desktop the button sits one rank-button width to the left of the rank button, 6
            // px apart, on the same row.
            return new Rect(rank.x - rank.width - 6f, rank.y, rank.width, rank.height);
        }

        private void TickWarEnterHud(bool hud)
        {
            // Does nothing until BuildWarEnterHud has created the button.
            if (_warEnterButton == null)
            {
                return;
            }
            _warEnterShown = hud && WarEnterShowing;
            if (_warEnterButton.gameObject.activeSelf != _warEnterShown)
            {
                _warEnterButton.gameObject.SetActive(_warEnterShown);
            }
            if (!_warEnterShown)
            {
                return;
            }
            // The rect is stored so PointerOverWarEnter tests against the last drawn position.
            _warEnterRect = WarEnterRect(HudLayout.Safe);
            _warEnterButton.Show(_warEnterRect,
                ArtLibrary.Sprite("Icon/System", 6),
                Loc.T("Bang chiến"), null, true);
        }

        /// <summary>Whether the point is over the shown war-enter button.</summary>
        private bool PointerOverWarEnter(Vector2 point)
        {
            return _warEnterShown && RoundButton.Contains(_warEnterRect, point);
        }

        private static string AuthUrl => BuildInfo.AuthUrl;

        private float FittedOrthoSize(MapDefinition map)
        {
            // The platform preset is returned as is when there is no camera.
            float preset = Application.isMobilePlatform ? OrthoSizeHandheld : OrthoSizePc;
            if (_camera == null)
            {
                return preset;
            }
            // The aspect used is never below BootArtFrom.
            float horizontal = Mathf.Max(BootArtFrom, _camera.aspect);
            // gain is the vertical part of the unit view direction, the reverse of FollowOffset; a
            // steeper view gives a larger gain.
            float gain = Mathf.Abs(Vector3.Normalize(-FollowOffset).y);
            // The first cap keeps visible width, 2 × size × aspect, within 40 units; at aspect
            // 1.78, if that is above BootArtFrom, the size is at most about 11.2.
            preset = Mathf.Min(preset, 40f / (2f * horizontal));
            // The second cap keeps the view height 2 × size within 40 × gain, and the result never
            // drops below 3.
            preset = Mathf.Min(preset, 40f * gain / 2f);
            return Mathf.Max(3f, preset);
        }

        /// <summary>
        /// Empty outside a zone; because MapHasNoZones returns true, this and ZoneBadge otherwise
        /// reduce to the bare map name.
        /// </summary>
        public string ZoneLabel => _zoneIndex != 0
            ? (MapHasNoZones ? _mapName : _mapName + " — khu " + _zoneIndex)
            : "";

        private string ZoneBadge => _zoneIndex != 0
            ? (MapHasNoZones ? _mapName : _mapName + " · K" + _zoneIndex)
            : "";

        /// <summary>
        /// Every area reads as its map name alone, without the "— khu N"
        /// suffix.
        /// </summary>
        private bool MapHasNoZones => true;

        /// <summary>
        /// False when no map key is set, the catalog is not loaded or the key is unknown; otherwise
        /// the map's Instanced flag.
        /// </summary>
        private bool InDungeon => _mapKey.Length > 0
            && MapCatalog.IsLoaded && MapCatalog.Current.TryGet(_mapKey, out MapDefinition map) && map.Instanced;

        private void ShowCombatLine(string text, float seconds = 2.5f)
        {
            // A null text becomes an empty line; the line's end time is Time.time plus seconds,
            // 2.5 by default.
            _lastCombatLine = text ?? "";
            _combatLineUntil = Time.time + seconds;
        }

        private void ShowMoveMarker(Vector3 point)
        {
            _moveMarker.Show(point, _intendedPosition, transform);
        }

        private void ApplyVipState(VipStatePacket packet)
        {
            _vipLevel = (int)packet.Level;
            // 65535 from the packet becomes -1, which is nonzero, so CanWorldTravel allows travel
            // whatever the ticket count; other values are kept as counts.
            _vipFreeTeleports = (int)packet.FreeTeleportsLeft == 65535 ? -1 : (int)packet.FreeTeleportsLeft;
            _vipRevives = (int)packet.RevivesLeft;
        }

        private void ResetVipState()
        {
            _vipLevel = 0;
            _vipFreeTeleports = 0;
            _vipRevives = 0;
        }

        private bool CanWorldTravel()
        {
            // With 0 free teleports, travel depends on tickets held in the bag.
            return _vipFreeTeleports != 0 || TicketCount() > 0;
        }

        private int TicketCount()
        {
            // With no bag or either catalog not loaded, the count is 0.
            if (_bag == null || !WorldMapCatalog.IsLoaded || !GoodsCatalog.IsLoaded)
            {
                return 0;
            }
            // The world map's ticket key is resolved to a goods id; an unknown key also gives 0.
            if (!GoodsCatalog.Current.TryGet(WorldMapCatalog.Current.TicketKey, out GoodsDefinition item))
            {
                return 0;
            }
            int total = 0;
            foreach (SlotView slot in _bag)
            {
                // Every non-empty goods slot with that id adds up, so tickets split across stacks
                // of 3 and 5 count as 8.
                if (!slot.IsEmpty && slot.Kind == ItemKind.Goods && slot.Id == item.Id)
                {
                    total += slot.Quantity;
                }
            }
            return total;
        }

        /// <summary>
        /// Boots the client without a scene: adds a persistent host unless
        /// one already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void AutoBoot()
        {
            // If any client already exists nothing is added; otherwise the new host is kept across
            // scene loads.
            if (FindAnyObjectByType<MelbedorClient>() != null)
            {
                return;
            }
            GameObject host = new GameObject("Melbedor Client");
            host.AddComponent<MelbedorClient>();
            DontDestroyOnLoad(host);
        }

        /// <summary>
        /// True when the link has been silent too long, ignoring the seconds
        /// right after the app resumed.
        /// </summary>
        private bool SilentTooLong()
        {
            // Frames right after a resume read as silence even on a healthy
            // link.
            if (Time.realtimeSinceStartup - _resumedAt < 8f)
            {
                // Example: resumed at 100 s, this returns false at 105 s even after 30 s of
                // silence; from 108 s the transport's silence counts again, against the same
                // 8-second limit.
                return false;
            }
            return _transport.SecondsSilent > 8f;
        }

        private void OnApplicationPause(bool paused)
        {
            // Resuming is what restarted the clock: an app switch backgrounds
            // the process and its frames stop with the screen.
            if (!paused)
            {
                _resumedAt = Time.realtimeSinceStartup;
            }
        }

        private void OnApplicationFocus(bool focused)
        {
            if (focused)
            {
                // Gaining focus also restarts the grace window; losing it does not, but both
                // changes are reported to DesktopWindow.
                _resumedAt = Time.realtimeSinceStartup;
            }
            DesktopWindow.NoteFocus(focused);
        }

        /// <summary>
        /// A machine with two hardware threads or fewer. Cached — core count
        /// does not change while the game runs.
        /// </summary>
        private bool WeakMachine
        {
            get
            {
                // -1 marks a value not yet read; the first call stores 1 or 0, so two cores count
                // as weak and four do not.
                if (_weakMachine < 0)
                {
                    _weakMachine = SystemInfo.processorCount <= 2 ? 1 : 0;
                }
                return _weakMachine == 1;
            }
        }

        /// <summary>
        /// Cached: the device does not change while the game runs.
        /// </summary>
        private bool SoftwareRenderer
        {
            get
            {
                if (_softwareRenderer >= 0)
                {
                    return _softwareRenderer == 1;
                }
                // A null device name is treated as empty and lowercased so the substring tests
                // ignore case.
                string device = (SystemInfo.graphicsDeviceName ?? "").ToLowerInvariant();
                // Microsoft's vendor id, a known software device name, or the
                // command-line switch.
                bool software = SystemInfo.graphicsDeviceVendorID == 0x1414
                    || device.Contains("basic render") || device.Contains("warp")
                    || device.Contains("llvmpipe") || device.Contains("swiftshader")
                    || device.Contains("software")
                    || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-melbedor-software") >= 0;
                // The log runs once, on the first read, since later reads return the cached value.
                _softwareRenderer = software ? 1 : 0;
                Debug.Log("[Melbedor] trình vẽ: " + SystemInfo.graphicsDeviceName
                    + " (0x" + SystemInfo.graphicsDeviceVendorID.ToString("X4") + ")"
                    + (software ? " — vẽ bằng phần mềm, hạ số khung" : ""));
                return software;
            }
        }

        /// <summary>
        /// Whether to save graphics: the player's stored choice, otherwise on
        /// for software renderers.
        /// </summary>
        private bool GraphicsSaving
        {
            get
            {
                if (_graphicsSaving < 0)
                {
                    // The default of -1 means no stored choice; any stored value of 0 or above
                    // wins even on a software renderer, and only a stored 1 reads as on.
                    int stored = PlayerPrefs.GetInt(GraphicsSavingKey, -1);
                    _graphicsSaving = stored >= 0
                        ? stored
                        : (SoftwareRenderer ? 1 : 0);
                }
                return _graphicsSaving == 1;
            }
        }
    }
}
