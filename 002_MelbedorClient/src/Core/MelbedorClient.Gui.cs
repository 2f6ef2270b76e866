/*
 * Draws the client's immediate-mode GUI each OnGUI event and keeps the targeting, HUD-layout and
 * notice helpers that drawing relies on. OnGUI picks what to draw from the flow screen. During
 * play it binds the panels to current game state, then draws the panels, chat, notices and the
 * centred notice. While a mouse event lies over a menu, panel or notice, the event is marked used
 * so the binds ignore it, and its type is restored before the layer that owns it draws. A focus
 * lock lets Tab or the focus button cycle through nearby duel opponents and monsters, and
 * TickFocus drops the lock once its target dies or vanishes. NoticePlate measures the centred
 * notice and stores its text and size in static fields that DrawNoticeWindow then reads.
 */
using System;
using System.Collections.Generic;
using Melbedor.Client.Config;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Panels;
using Melbedor.Client.View.Screens;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Protocol;
using UnityEngine;
using Loc = Melbedor.Shared.Localization.Loc;

namespace Melbedor.Client.Core
{
    public sealed partial class MelbedorClient : MonoBehaviour
    {
        /// <summary>
        /// Animates three sparks around the circle inscribed in rect and calls dot for nine trail
        /// points per spark, tail first. It uses unscaled time, so it keeps moving when the time
        /// scale is zero. If _giftTickedAt is negative, or more than a second has passed since the
        /// last call, the state is reset: the sparks are spaced 120 degrees apart, all move
        /// forward, and a new turn time is drawn.
        /// </summary>
        private void StepGiftSparks(Rect rect, Action<Vector2, float, Color> dot)
        {
            float now = Time.unscaledTime;
            if (_giftTickedAt < 0f || now - _giftTickedAt > 1f)
            {
                for (int i = 0; i < 3; i++)
                {
                    _giftAngle[i] = i * Mathf.PI * 2f / 3f;
                    _giftDirection[i] = 1f;
                    _giftTurnAt[i] = now + UnityEngine.Random.Range(GiftTurnMin, GiftTurnMax);
                }
                _giftTickedAt = now;
            }
            // Seconds since the previous call. On a reset frame this is zero, because
            // _giftTickedAt was just set to now.
            float advance = now - _giftTickedAt;
            _giftTickedAt = now;

            float radius = Mathf.Min(rect.width, rect.height) * 0.5f;
            Vector2 centre = rect.center;
            // Angular speed in radians per second: π/3 per second means one full lap takes six
            // seconds.
            float sweep = Mathf.PI / 3f;
            // Converts the trail spacing from a distance along the circle into an angle. For
            // example, with radius 50 each trail point sits GiftTrailStep/50 radians behind the
            // one before it. Max(1, radius) avoids a divide by zero on a zero-size rect.
            float trailDrop = GiftTrailStep / Mathf.Max(1f, radius);
            // At the turn time all three reverse together and are spaced
            // evenly again around the first.
            if (now >= _giftTurnAt[0])
            {
                // Only the first spark's turn time decides when the turn happens, and only that
                // entry is renewed below.
                float reversed = -_giftDirection[0];
                for (int i = 0; i < 3; i++)
                {
                    _giftDirection[i] = reversed;
                    _giftAngle[i] = _giftAngle[0] + i * Mathf.PI * 2f / 3f;
                }
                _giftTurnAt[0] = now + UnityEngine.Random.Range(GiftTurnMin, GiftTurnMax);
            }

            for (int star = 0; star < 3; star++)
            {
                // Repeat wraps the angle into [0, 2π), so repeated additions never grow it without
                // bound. The sign of the direction decides which way the spark travels.
                _giftAngle[star] = Mathf.Repeat(_giftAngle[star] + _giftDirection[star] * sweep * advance, Mathf.PI * 2f);
                // Trail index 8 is the tail and 0 is the head. Drawing from the tail down paints
                // the head last, on top of the others.
                for (int trail = 8; trail >= 0; trail--)
                {
                    // Fade runs from 1/9 at the tail (trail 8 gives about 0.11) up to 1 at the
                    // head.
                    float fade = 1f - trail / 9f;
                    // Stepping back against the current direction keeps the trail behind the head
                    // whichever way the spark is moving.
                    float angle = _giftAngle[star] - _giftDirection[star] * trail * trailDrop;
                    Vector2 at = new Vector2(centre.x + Mathf.Cos(angle) * radius, centre.y + Mathf.Sin(angle) * radius);
                    // Dot size goes from 9 at the tail to GiftDotHead at the head. Alpha is fade
                    // squared, so the tail dims faster: trail 4 gives fade 0.556 and alpha 0.309.
                    dot(at, Mathf.Lerp(9f, GiftDotHead, fade), new Color(1f, 0.96f, 0.78f, fade * fade));
                }
            }
        }

        // ---- First top-up bonus ------------------------------------------------------------

        private void ResetFirstTopUp()
        {
            // Clears the cached bonus and the wanted and busy flags.
            _firstTopUp = null;
            _firstTopUpWanted = false;
            _firstTopUpBusy = false;
            // Bumping the generation makes any value captured before this reset differ from the
            // current one.
            _firstTopUpGeneration++;
        }

        // ---- Targeting -------------------------------------------------------------------------

        /// <summary>
        /// The focus lock holds only while it is set and its target is still
        /// alive in the world.
        /// </summary>
        private bool FocusHolds
        {
            get
            {
                // An id of 0 means there is no target.
                if (!_focusLocked || _targetEntityId == 0 || _world == null)
                {
                    return false;
                }
                EntityView view = _world.Get(_targetEntityId);
                return view != null && view.IsAlive;
            }
        }

        /// <summary>
        /// Builds the candidates, nearest first: duel opponents, then monsters. It then locks onto
        /// the nearest, keeps the current target, or steps to the next one, depending on the lock
        /// and on whether the current target is among the candidates. It runs from both the Tab key
        /// and the focus button.
        /// </summary>
        private void CycleFocus()
        {
            // Nothing is focused unless the local player exists and is alive.
            EntityView me = _world != null ? _world.Get(_myEntityId) : null;
            if (me == null || !me.IsAlive)
            {
                return;
            }

            // Both lists are fields reused on every press, so they are cleared first.
            _focusPlayers.Clear();
            _focusMonsters.Clear();
            // Distances are measured from _intendedPosition, not from the player entity's server
            // position.
            Vector3 here = _intendedPosition;
            // Only targets within 12 units on the ground plane count.
            const float Reach = 12f * 12f;
            foreach (EntityView view in _world.All)
            {
                if (view.EntityId == _myEntityId || !view.IsAlive)
                {
                    continue;
                }
                Vector3 away = view.ServerPosition - here;
                // Flattening y means height differences never push a target out of reach. The
                // squared reach of 144 is compared against sqrMagnitude, which avoids a square
                // root.
                away.y = 0f;
                if (away.sqrMagnitude > Reach)
                {
                    continue;
                }
                // Entities that are neither monsters nor duel opponents are skipped.
                if (view.Kind == EntityKind.Monster)
                {
                    _focusMonsters.Add(view);
                }
                else if (IsDuelOpponent(view.EntityId))
                {
                    _focusPlayers.Add(view);
                }
            }

            // Nearest first.
            Comparison<EntityView> nearest = (a, b) =>
                Vector3.SqrMagnitude(a.ServerPosition - here).CompareTo(Vector3.SqrMagnitude(b.ServerPosition - here));
            // This ordering uses the full 3D distance, including height, unlike the flat reach
            // check above.
            _focusPlayers.Sort(nearest);
            _focusMonsters.Sort(nearest);
            // With a duel opponent near, only the nearest monster stays in the cycle.
            if (_focusPlayers.Count > 0 && _focusMonsters.Count > 1)
            {
                // Keeps index 0, the nearest monster, and removes the rest.
                _focusMonsters.RemoveRange(1, _focusMonsters.Count - 1);
            }
            // Monsters are appended after the players, so candidates is the same list object as
            // _focusPlayers and holds every candidate.
            _focusPlayers.AddRange(_focusMonsters);
            List<EntityView> candidates = _focusPlayers;
            // Stays -1 when the current target is not among the candidates.
            int at = -1;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].EntityId == _targetEntityId)
                {
                    at = i;
                    break;
                }
            }

            // Stepping forward happens only when a lock is held and the locked target is still a
            // candidate.
            bool cycling = _focusLocked && at >= 0;
            // Either nothing is in reach, or the only candidate is the one already locked, so
            // there is nothing to switch to. The notice differs depending on whether a lock was
            // held. Only the lock is cleared; _targetEntityId keeps its value.
            if (candidates.Count == 0 || (cycling && candidates.Count == 1))
            {
                if (_focusLocked)
                {
                    ShowNotice(Loc.T("Bỏ khoá mục tiêu — không còn mục tiêu nào khác quanh đây."));
                }
                else
                {
                    ShowNotice(Loc.T("Không có mục tiêu nào đánh được quanh đây."));
                }
                _focusLocked = false;
                return;
            }

            // If the current target is not a candidate, the nearest candidate is chosen. If locked
            // and present, the next candidate is chosen, wrapping around: with 3 candidates and
            // the target at index 2, index 0 is chosen. If present but not locked, the same target
            // is kept and becomes locked.
            EntityView target = candidates[at < 0 ? 0 : (cycling ? (at + 1) % candidates.Count : at)];
            _targetEntityId = target.EntityId;
            // A focused target is pinned and no longer the auto picker's.
            _targetPinned = true;
            _focusLocked = true;
            // Clearing the auto-picked id hands the target over from the auto picker to the
            // player.
            _autoPickedTarget = 0;
            // Focusing ends any chase.
            _chaseTarget = false;
        }

        /// <summary>
        /// Runs every frame. The dead-target check comes before the input guards, so a stale lock
        /// is dropped even while Tab is being ignored.
        /// </summary>
        private void TickFocus()
        {
            if (_focusLocked && !FocusHolds)
            {
                _focusLocked = false;
            }
            // Tab is ignored under the touch menu, before the player entity is known, while a text
            // field is being typed in, and while the smith panel is open.
            if (TouchMenu.Wanted || _myEntityId == 0 || TypingInTextField() || _smith.Visible)
            {
                return;
            }
            if (MelbedorInput.KeyDown(KeyCode.Tab))
            {
                CycleFocus();
            }
        }

        /// <summary>
        /// Clears only the lock; the selected target id stays as it is.
        /// </summary>
        private void ClearFocus()
        {
            _focusLocked = false;
        }

        // ---- Focus button ---------------------------------------------------------------------

        /// <summary>The touch focus button, created as a child of the given layer.</summary>
        private void BuildFocusHud(Transform layer)
        {
            // Tapping the button runs the same CycleFocus as the Tab key.
            _focusButton = UiRoundButton.Create(UiPlace.Child(layer, "Focus"), "FocusButton");
            _focusButton.Clicked = CycleFocus;
        }

        /// <summary>
        /// On touch the button takes the mobile corner slot. On desktop it sits 6 to the right of
        /// quick-use slot 1. If that would pass within 8 of the safe area's right edge, it moves to
        /// the left of slot 0. For example, with slot 1 ending at 900, width 52 and the safe edge
        /// at 950: x becomes 906, and 958 &gt; 942, so the button goes to the left of slot 0.
        /// </summary>
        private Rect FocusButtonRect()
        {
            if (TouchMenu.Wanted)
            {
                return MobileCornerButtonRect();
            }
            Rect attack = QuickUseRect(0);
            Rect auto = QuickUseRect(1);
            float x = auto.xMax + 6f;
            if (x + auto.width > HudLayout.Safe.xMax - 8f)
            {
                x = attack.x - 6f - attack.width;
            }
            return new Rect(x, auto.y, auto.width, auto.height);
        }

        /// <summary>
        /// Whether a point lands on the focus button: a round hit area on
        /// touch, the plain rect otherwise.
        /// </summary>
        private bool PointerOverFocus(Vector2 point)
        {
            if (!_focusShown)
            {
                return false;
            }
            // Touch uses a round hit test, so the corners of the square rect do not count.
            return TouchMenu.Wanted ? RoundButton.Contains(_focusRect, point) : _focusRect.Contains(point);
        }

        /// <summary>Updates the layout-owned plate under the same showing rule.</summary>
        private void TickFocusHud(bool hud)
        {
            if (_focusButton == null)
            {
                return;
            }
            // Shown only when the HUD is on, the player entity is known, a world exists and the
            // world map is closed.
            _focusShown = hud && _myEntityId != 0 && _world != null && !_worldMap.Visible;
            // The uGUI button is used only on touch. On desktop the action bar draws the focus
            // control instead.
            bool touchShown = _focusShown && TouchMenu.Wanted;
            // SetActive is called only when the state actually changes, not on every frame.
            if (_focusButton.gameObject.activeSelf != touchShown)
            {
                _focusButton.gameObject.SetActive(touchShown);
            }
            if (_focusShown)
            {
                // The rect is refreshed only while shown; otherwise it keeps its last value.
                _focusRect = FocusButtonRect();
            }
            Sprite icon = ArtLibrary.Bundled("Ui/Common", "rotate");
            // The action bar's click handler is hooked up once, the first time it is found empty.
            if (_actionBar != null && _actionBar.FocusClicked == null)
            {
                _actionBar.FocusClicked = CycleFocus;
            }
            if (_actionBar != null)
            {
                _actionBar.ShowFocus(_focusShown && !TouchMenu.Wanted, _focusRect, icon, _focusLocked);
            }
            if (touchShown)
            {
                _focusButton.Show(_focusRect, icon, null, null, _focusLocked);
            }
        }

        /// <summary>
        /// Unity calls OnGUI once for each GUI event, so the bindings and drawing below run several
        /// times per frame: for layout, repaint and input events.
        /// </summary>
        private void OnGUI()
        {
            // While minimised, nothing is drawn and no input events are recorded.
            if (_minimizedNoDraw)
            {
                return;
            }
            // Records the current event for MelbedorInput before any drawing consumes it.
            if (!TypingInTextField())
            {
                // Events are not passed to MelbedorInput while a text field has keyboard focus.
                MelbedorInput.NoteGuiEvent(Event.current);
            }
            TouchScroll.ReleaseStuckBar();
            GUI.skin = UiSkin.Get();
            UiInput.End();
            // The backdrop may bake only once booting has finished.
            _backdrop.CanBake = !_booting;
            // The clear-data dialog replaces every screen. The backdrop is drawn behind it except
            // during play, where the world is already showing.
            if (ClearDataDialog.IsOpen)
            {
                if (_flow.Screen != AppScreen.Playing)
                {
                    _backdrop.Draw();
                }
                ClearDataDialog.Draw();
                return;
            }
            switch (_flow.Screen)
            {
                case AppScreen.Splash:
                    _backdrop.Draw();
                    _splash.Draw();
                    return;
                case AppScreen.ServerSelect:
                    _backdrop.Draw();
                    _serverSelect.Draw();
                    return;
                case AppScreen.Login:
                    _backdrop.Draw();
                    _loginScreen.Draw(_flow.Message);
                    DrawOutsideCorner();
                    break;
                case AppScreen.Register:
                    _backdrop.Draw();
                    _registerScreen.Draw(_registerFailure);
                    DrawOutsideCorner();
                    break;
                case AppScreen.CreateCharacter:
                    _backdrop.Draw();
                    _createScreen.Draw(_createFailure);
                    break;
                case AppScreen.Connecting:
                    _backdrop.Draw();
                    DrawConnecting();
                    break;
                case AppScreen.Disconnected:
                    // The disconnected screen is drawn without the backdrop.
                    _disconnectedScreen.Draw(_flow.Message);
                    break;
                // Playing, and any screen not listed above, draws the in-game HUD.
                default:
                    if (WeatherOn)
                    {
                        _weather.Draw();
                    }
                    UiScale.Apply();
                    // A one-shot request: keyboard focus is released once and the flag is cleared.
                    if (_releaseKeyboardFocus)
                    {
                        GUI.FocusControl(null);
                        GUIUtility.keyboardControl = 0;
                        _releaseKeyboardFocus = false;
                    }
                    // A mouse event over an open menu, a panel or the notice
                    // layer is marked used while the panels bind, and restored
                    // afterwards.
                    Rect safe = HudLayout.Safe;
                    EntityView me = _world != null ? _world.Get(_myEntityId) : null;
                    Event overlayEvent = Event.current;
                    // True for a mouse event while any menu is open, or when the pointer lies over
                    // a panel or the notice layer.
                    bool onOverlay = overlayEvent != null && GuiShield.IsMouse(overlayEvent.type)
                        && (_panels.AnyMenuOpen || _panels.ContainsMouse(overlayEvent.mousePosition)
                            || NoticeLayerContains(overlayEvent.mousePosition, me));
                    // The original type is saved so it can be restored later. Used is only a
                    // placeholder for when there is no current event.
                    EventType overlayType = overlayEvent != null ? overlayEvent.type : EventType.Used;
                    if (onOverlay)
                    {
                        // Marking the event used hides the click from the Bind calls below.
                        overlayEvent.type = EventType.Used;
                    }

                    // Notices start below the player lines.
                    _noticeTop = HudLayout.PlayerLine(safe, PlayerHudLines).y;

                    if (ShowDebug)
                    {
                        DrawNetworkReadout(safe);
                    }

                    // Without a world or a camera, the event is restored and the rest of the
                    // in-game drawing is skipped.
                    if (_world == null || _camera == null)
                    {
                        if (onOverlay)
                        {
                            overlayEvent.type = overlayType;
                        }
                        break;
                    }
                    _trade.Bind(_bag);
                    if (ShowDebug)
                    {
                        GUI.Label(new Rect(12f, UiScale.Height - GroundLootIcon, 900f, 22f),
                            string.Format(Loc.T("entity: {0} · của tôi: {1} · mục tiêu: {2} · nối: {3} · rtt: {4}ms · hoà giải: {5}"), _world.Count, _myEntityId, _targetEntityId,
                                _transport != null && _transport.IsConnected, _rttMs, _reconcileCount));
                    }

                    // ---- Character sheet ----
                    if (me != null)
                    {
                        _sheet.GuildName = me.GuildName ?? "";
                        _sheet.Bind(_worn, _bag, me.Name, me.ClassName, FactionNameOf(me),
                            me.Sex, me.Level, me.MaxHp, _myMaxMp);
                    }

                    // ---- Map and character panels ----
                    _zonePanel.Bind(_zoneBoard, _mapKey, Time.time);
                    _skillPanel.Bind(_skillBoard, SkillCatalogs.Skills, _skillBar);

                    _books.Bind(_bag);

                    _socialPanel.VipLevel = _vipLevel;
                    _socialPanel.Bind(_social, me != null ? me.Name : "");
                    _guildPanel.Bind(_social);
                    _friendPanel.Bind(_social);

                    // The binds are done, so the event goes back to its real type.
                    if (onOverlay)
                    {
                        overlayEvent.type = overlayType;
                    }

                    // A click on the notice layer is hidden again, so the panels drawn beneath it
                    // cannot take the click.
                    bool onNoticeLayer = overlayEvent != null && GuiShield.IsMouse(overlayType) &&
                        NoticeLayerContains(overlayEvent.mousePosition, me);
                    if (onNoticeLayer)
                    {
                        overlayEvent.type = EventType.Used;
                    }
                    _panels.DrawAll();
                    _socialPanel.DrawInvites(_social);

                    DrawFeaturesHud(safe);
                    _chatPanel.Bind(_social);
                    _leaderboard.Bind(_social, MyCharacterName);
                    _chatPanel.NoticeShowing = _notices.Any;
                    // Chat overlays are not drawn over the world map or an open panel.
                    if (!_worldMap.Visible && !_panels.Overlaps(_chatPanel.Bounds))
                    {
                        _chatPanel.DrawOverlays();
                    }

                    // A nonzero box width means the notice box has a drawn area that the click
                    // should go to.
                    bool noticeShown = _notices.BoxBounds.width > 0f;
                    // With no box, the event is restored before the notice button draws, so the
                    // button receives the click.
                    if (onNoticeLayer && !noticeShown)
                    {
                        overlayEvent.type = overlayType;
                    }
                    _notices.DrawButton(_chatPanel.Bounds, _chatPanel.ReplyShowing(_chatLog, me != null ? me.Name : ""));
                    ItemInfoPopup.DrawLayer();
                    DrawReviveDialog(safe);
                    // With a box showing, the event is restored only after the button, item popup
                    // and revive dialog, just before the box itself draws, so the box gets the
                    // click.
                    if (onNoticeLayer && noticeShown)
                    {
                        overlayEvent.type = overlayType;
                    }

                    _notices.DrawBox();
                    DrawPowerChangeLayer();
                    DrawNoticeLayer();
                    break;
            }
        }

        // ---- Centred notice --------------------------------------------------------------

        private static GUIStyle CentredNotice()
        {
            // Built on first use, which must happen inside an OnGUI call because it copies
            // GUI.skin's label. It is then cached in a static field.
            if (_centredNotice != null)
            {
                return _centredNotice;
            }
            _centredNotice = new GUIStyle(GUI.skin.label);
            _centredNotice.alignment = TextAnchor.MiddleCenter;
            _centredNotice.fontSize = 15;
            _centredNotice.fontStyle = FontStyle.Bold;
            _centredNotice.wordWrap = true;
            _centredNotice.clipping = TextClipping.Overflow;
            _centredNotice.normal.textColor = new Color(1.0f, 0.93f, 0.78f);
            return _centredNotice;
        }

        private void DrawNoticeLayer()
        {
            // The notice stays up until _noticeUntil. An empty message draws nothing.
            if (Time.time >= _noticeUntil || string.IsNullOrEmpty(_noticeMessage))
            {
                return;
            }
            // NoticePlate also stores the content and plate size that DrawNoticeWindow reads, so
            // it has to run first.
            Rect rect = NoticePlate(_noticeTop, _noticeMessage);
            // Fades out over the final half second: with 0.25 s left, alpha is 0.5. Before that it
            // is clamped to 1.
            _noticeAlpha = Mathf.Clamp01((_noticeUntil - Time.time) / 0.5f);
            // The same window is brought to the front both before and after it is declared, to
            // keep it above the other GUI windows.
            GUI.BringWindowToFront(9121);
            GUI.Window(9121, rect, DrawNoticeWindow, GUIContent.none, GUIStyle.none);
            GUI.BringWindowToFront(9121);
        }

        /// <summary>
        /// The notice's own window: the plate, its gold top and bottom edges,
        /// and the centred text inside it.
        /// </summary>
        private static void DrawNoticeWindow(int id)
        {
            GUIStyle centred = CentredNotice();
            // The window draws in its own coordinates, so the plate starts at the origin and uses
            // the size NoticePlate stored.
            Rect local = new Rect(0f, 0f, _noticePlateSize.x, _noticePlateSize.y);
            float alpha = _noticeAlpha;
            Color baseColor = GUI.color;
            // Plate fill using HudPlateColor, with alpha BootBackdropFrom scaled by the fade,
            // followed by one-pixel gold lines along the top and bottom.
            UiGradient.FadeEdges(local, new Color(HudPlateColor.r, HudPlateColor.g, HudPlateColor.b, BootBackdropFrom * alpha));
            UiGradient.FadeEdges(new Rect(0f, 0f, local.width, 1f), new Color(0.93f, 0.66f, 0.24f, alpha));
            UiGradient.FadeEdges(new Rect(0f, local.height - 1f, local.width, 1f), new Color(0.93f, 0.66f, 0.24f, alpha));
            // GUI.color is saved and restored, so the faded alpha does not leak into later
            // drawing.
            GUI.color = new Color(1f, 1f, 1f, alpha);
            // The label is inset by NoticePadX on the left and 7 at the top and bottom. Its width
            // is reduced by the same 192 that NoticePlate adds around the text.
            GUI.Label(new Rect(NoticePadX, 7f, local.width - 192f, local.height - 14f), _noticeContent, centred);
            GUI.color = baseColor;
        }

        /// <summary>
        /// Trims characters off the end until what remains, with an ellipsis,
        /// is no taller than two lines.
        /// </summary>
        private static string ClampNoticeLines(GUIStyle style, string message, float width)
        {
            // The two-line limit is measured from one line of "Ag", doubled, plus one unit of
            // slack for rounding.
            float maxHeight = style.CalcHeight(new GUIContent("Ag"), width) * 2f + 1f;
            if (style.CalcHeight(new GUIContent(message), width) <= maxHeight)
            {
                return message;
            }
            // Binary search over prefix length. mid rounds up, so setting low = mid always makes
            // progress. The loop ends with low as the longest prefix that fits with its ellipsis,
            // or 0, which leaves only "…". For example, with length 10 the first test is mid 5.
            int low = 0;
            int high = message.Length;
            while (low < high)
            {
                int mid = (low + high + 1) / 2;
                // Trailing spaces are trimmed, so the ellipsis never follows a space.
                string candidate = message.Substring(0, mid).TrimEnd() + "…";
                if (style.CalcHeight(new GUIContent(candidate), width) <= maxHeight)
                {
                    low = mid;
                }
                else
                {
                    high = mid - 1;
                }
            }
            return message.Substring(0, low).TrimEnd() + "…";
        }

        private static Rect NoticePlate(float top, string message)
        {
            GUIStyle centred = CentredNotice();
            // Text width is capped at 760, or at the screen width less 16, minus 192 of padding.
            // For example, on a width of 600 it is 584 − 192 = 392.
            float textWidth = Mathf.Min(760f, UiScale.Width - 16f) - 192f;
            GUIContent content = new GUIContent(ClampNoticeLines(centred, message, textWidth));
            // Short messages shrink the plate to their single-line width plus 4, instead of always
            // using the full width.
            float textAllowed = Mathf.Min(textWidth, Mathf.Ceil(centred.CalcSize(content).x) + 4f);
            float plateWidth = textAllowed + 192f;
            // The wrapped text height at the allowed width, plus 2, plus 14 for the label's 7-unit
            // top and bottom insets.
            float plateHeight = Mathf.Ceil(centred.CalcHeight(content, textAllowed)) + 2f + 14f;
            _noticeContent = content;
            // Both sizes grow by 2 for a one-pixel border on every side, which is why the rect
            // also starts 1 earlier in x and y.
            _noticePlateSize = new Vector2(plateWidth + 2f, plateHeight + 2f);
            return new Rect((UiScale.Width - plateWidth) * 0.5f - 1f, top - 1f, plateWidth + 2f, plateHeight + 2f);
        }

        /// <summary>
        /// Counts 0 to 2 lines: the effect bar when the player has effects, and the combat line
        /// while it is showing.
        /// </summary>
        private int PlayerHudLines
        {
            get
            {
                EntityView me = _world != null ? _world.Get(_myEntityId) : null;
                int lines = 0;
                if (me != null && _effectBar.HasAny)
                {
                    lines++;
                }
                if (CombatLineShowing)
                {
                    lines++;
                }
                return lines;
            }
        }

        private static float MobileSkillSize { get { return HudLayout.MobileSkillSize; } }

        /// <summary>The notice's box or its answer button lies on this point.</summary>
        private bool NoticeLayerContains(Vector2 point, EntityView me)
        {
            // With no notices, nothing on the layer can be hit.
            if (!_notices.Any)
            {
                return false;
            }
            if (_notices.BoxBounds.Contains(point))
            {
                return true;
            }
            string zone = me != null ? me.Name : "";
            return _notices.ButtonBounds(_chatPanel.Bounds, _chatPanel.ReplyShowing(_chatLog, zone)).Contains(point);
        }

        /// <summary>
        /// The label above the action bar, centred; on touch, above the chat
        /// panel.
        /// </summary>
        private Rect AutoFightLabelRect(Rect safe)
        {
            // On touch the label sits above the chat panel, 4 clear of it. On desktop it sits
            // above the action bar, 2 clear. In both cases it starts 80 to the left of the centre.
            if (TouchMenu.Wanted)
            {
                Rect chat = _chatPanel.Bounds;
                return new Rect(chat.center.x - 80f, chat.y - AutoFightLabelHeight - 4f,
                    AutoFightLabelWidth, AutoFightLabelHeight);
            }
            Rect bar = DesktopBarRect(safe);
            return new Rect(bar.center.x - 80f, bar.y - AutoFightLabelHeight - 2f,
                AutoFightLabelWidth, AutoFightLabelHeight);
        }

        /// <summary>
        /// On touch the anchor sits 18 above the chat panel, raised further by UnderActionApart
        /// while auto-fight is active. A visible pickup button overrides that raise. For example,
        /// with chat at y 500 and the pickup button at y 420, raise = 84 and the anchor y is 500 −
        /// 18 − 84 = 398.
        /// </summary>
        private Vector2 GainAnchor(Rect safe)
        {
            if (TouchMenu.Wanted)
            {
                Rect chat = _chatPanel.Bounds;
                // A button standing between the bar and the chat panel becomes
                // part of what has to clear the entry, so the anchor is raised
                // above it.
                float raise = _autoFight.Active ? UnderActionApart : 0f;
                if (_pickupShown)
                {
                    raise = chat.y - PickupButtonRect(safe).y + 4f;
                }
                return new Vector2(chat.center.x, chat.y - 12f - 6f - raise);
            }
            Rect bar = DesktopBarRect(safe);
            return new Vector2(bar.center.x, bar.y - 28f - 12f);
        }

        private float DesktopPageWidth { get { return Mathf.Round(63.142857f); } }

        /// <summary>
        /// Negative, so the page control and the first slot overlap. With a page width of 63 the
        /// gap is −47, and the slots start 16 after the bar's x.
        /// </summary>
        private float DesktopPageGap { get { return -Mathf.Round(DesktopPageWidth * 0.75f); } }

        /// <summary>
        /// Slots step by 58 (a 52 slot plus a 6 gap) after that 16-unit offset. Position 2 starts
        /// at bar.x + 16 + 116.
        /// </summary>
        private Rect DesktopSlotRect(Rect safe, int position)
        {
            Rect bar = DesktopBarRect(safe);
            return new Rect(bar.x + DesktopPageWidth + DesktopPageGap + position * 58f, bar.y,
                52f, 52f);
        }

        private Rect DesktopPageRect(Rect safe)
        {
            Rect bar = DesktopBarRect(safe);
            return new Rect(bar.x, bar.y, DesktopPageWidth, 52f);
        }

        /// <summary>
        /// The five slots span 5·52 + 4·6 = 284, and the page adds 16, for a total of 300. x
        /// centres the slots themselves in the safe area, so the page sticks out to their left. The
        /// floor keeps the bar at least 12 to the right of the chat panel, which can push it off
        /// centre.
        /// </summary>
        private Rect DesktopBarRect(Rect safe)
        {
            const int Slots = 5;
            float width = Slots * 52f + (Slots - 1) * 6f;
            float page = DesktopPageWidth + DesktopPageGap;
            float total = width + page;
            float x = safe.x + (safe.width - width) * 0.5f - page;
            float floor = _chatPanel.Bounds.xMax + 12f;
            if (x < floor)
            {
                x = floor;
            }
            return new Rect(x, HudLayout.BottomOfContent(safe) - 52f, total, 52f);
        }

        /// <summary>
        /// Touch skill slots are placed around the action button's centre at each position's arc
        /// offset.
        /// </summary>
        private Rect MobileSlotRect(int position)
        {
            Rect action = _touchMenu.ActionRect;
            Vector2 offset = HudLayout.SkillArcOffset(position);
            return new Rect(action.center.x + offset.x - MobileSkillSize * 0.5f,
                action.center.y + offset.y - MobileSkillSize * 0.5f, MobileSkillSize, MobileSkillSize);
        }

        /// <summary>The row below the action button, where the two buttons sit.</summary>
        private Rect MobileUnderActionRow()
        {
            // A row as wide as the action button, 6 below it, one mount-button high.
            Rect action = _touchMenu.ActionRect;
            return new Rect(action.x, action.yMax + 6f, action.width, HudLayout.MountButtonSize);
        }

        private Rect MobileMountRect()
        {
            Rect row = MobileUnderActionRow();
            float size = row.height;
            // The mount button sits to the left of the row's centre and the page button to the
            // right, each 12 from the centre.
            return new Rect(row.center.x - 12f - size, row.y, size, size);
        }

        private Rect MobilePageRect()
        {
            Rect row = MobileUnderActionRow();
            float size = row.height;
            return new Rect(row.center.x + 12f, row.y, size, size);
        }

        /// <summary>In combat, holding a living hostile target, or hovering over one.</summary>
        private bool InCombatMode
        {
            // True on any of three conditions, checked in order: the combat timer, a living
            // hostile target, or the pointer hovering a hostile tag.
            get
            {
                if (Time.time < _combatUntil)
                {
                    return true;
                }
                if (HasLivingMonsterTarget)
                {
                    return true;
                }
                return HoveringMonster;
            }
        }

        /// <summary>
        /// The pointer is over a hostile name tag, measured against the tags as
        /// they were last drawn.
        /// </summary>
        private bool HoveringMonster
        {
            get
            {
                if (_world == null || _nameplates.Count == 0)
                {
                    return false;
                }
                // The pointer's y is flipped from screen space (origin at the bottom) to GUI space
                // (origin at the top), then scaled into GUI units.
                Vector2 guiPoint = UiScale.ToGui(new Vector2(MelbedorInput.PointerPosition.x, Screen.height - MelbedorInput.PointerPosition.y));
                // A pointer over a panel never counts as hovering a tag underneath it.
                if (PointerOverPanel())
                {
                    return false;
                }
                int entityId;
                EntityKind kind;
                if (!NameplateAt(guiPoint, out entityId, out kind))
                {
                    return false;
                }
                return kind == EntityKind.Monster || IsDuelOpponent(entityId);
            }
        }

        /// <summary>The current target exists, is alive and is hostile.</summary>
        private bool HasLivingMonsterTarget
        {
            get
            {
                if (_targetEntityId == 0 || _world == null)
                {
                    return false;
                }
                EntityView target = _world.Get(_targetEntityId);
                return target != null && target.IsAlive && IsHostile(target);
            }
        }

        /// <summary>A monster or a duel opponent.</summary>
        private bool IsHostile(EntityView view)
        {
            if (view == null)
            {
                return false;
            }
            return view.Kind == EntityKind.Monster || IsDuelOpponent(view.EntityId);
        }

        // ---- Pre-game screens ----------------------------------------------------------

        private void DrawConnecting()
        {
            // Scaling is applied first so the spinner fills the scaled screen.
            UiScale.Apply();
            // Spin the logo until the world is reachable, with the current
            // status as its note.
            string note = string.IsNullOrEmpty(_status) ? Loc.T("Đang nối...") : _status;
            LoadingSpinner.DrawOverlay(new Rect(0f, 0f, UiScale.Width, UiScale.Height), note, true);
        }

        /// <summary>Build tag on the pre-game screens, and the status while booting.</summary>
        private void DrawOutsideCorner()
        {
            UiScale.Apply();
            Rect safe = UiScale.SafeArea;
            BuildInfo.Draw(safe);
            if (_booting && !string.IsNullOrEmpty(_status))
            {
                // The status line is shown only while booting.
                GUI.Label(new Rect(safe.x + 10f, safe.yMax - GroundLootIcon, safe.width - AutoFightLabelHeight, 22f), _status);
            }
        }

        /// <summary>
        /// Reasons without their own message fall through to the default, which appends the enum
        /// value's name.
        /// </summary>
        private static string DescribeKick(DisconnectReason reason)
        {
            switch (reason)
            {
                case DisconnectReason.TransportFailure:
                    return Loc.T("Mất kết nối");
                case DisconnectReason.Kicked:
                    return Loc.T("Bạn bị quản trị viên ngắt kết nối.");
                case DisconnectReason.TimedOut:
                    return Loc.T("Bạn đã đứng yên quá lâu nên bị ngắt kết nối.");
                case DisconnectReason.DuplicateLogin:
                    return Loc.T("Nhân vật này vừa được đăng nhập ở máy khác.");
                case DisconnectReason.ConnectionReplaced:
                    return Loc.T("Tài khoản của bạn vừa được đăng nhập ở một thiết bị khác.");
                default:
                    return Loc.T("Lý do: ") + reason;
            }
        }

        // ---- Top-row collapse button -------------------------------------------------------

        /// <summary>
        /// Restored on launch, so the player's choice survives a restart.
        /// </summary>
        private void LoadTopButtonsCollapsed()
        {
            // Stored as the int 1 or 0. A missing key reads as 0, so the row starts expanded.
            _topButtonsCollapsed = PlayerPrefs.GetInt(TopButtonsCollapsedKey, 0) == 1;
        }

        private void SetTopButtonsCollapsed(bool collapsed)
        {
            _topButtonsCollapsed = collapsed;
            PlayerPrefs.SetInt(TopButtonsCollapsedKey, collapsed ? 1 : 0);
            // Save writes the choice to disk now, instead of waiting for Unity's own save.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Whether any panel behind the top buttons has something waiting for
        /// the player.
        /// </summary>
        private bool TopButtonsHaveBadge
        {
            get
            {
                // A closed row must still announce that a panel it is hiding has
                // something for the player: the dot is the only sign left once
                // the buttons are out of sight.
                if (_mail.HasBadge || _news.HasBadge)
                {
                    return true;
                }
                if (_attendanceReady || _onlineGiftReady)
                {
                    return true;
                }
                // Friend invites and guild applicants light the dot only on touch.
                if (TouchMenu.Wanted && _social != null)
                {
                    if (_social.FriendInviteCount > 0 || _social.GuildApplicants.Count > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>The coin, for a prize or price line that does not name an item.</summary>
        private static Sprite GoldIcon()
        {
            return ArtLibrary.Bundled("Ui/Common", "money");
        }

        /// <summary>The gem, for the same kind of line, taken from the item icons.</summary>
        private static Sprite GemIcon()
        {
            return ArtLibrary.Sprite("Icon/Item", 99);
        }

        private static Rect RankButtonRect(Rect safe)
        {
            return HudLayout.RankButton(safe);
        }

        /// <summary>The map the player is standing in; the mini-map draws from nothing else.</summary>
        private MapDefinition MiniMapMap
        {
            get
            {
                MapDefinition map;
                // An empty map key, a catalog that has not loaded, or an unknown key all give
                // null.
                if (_world == null || !MapCatalog.IsLoaded || _mapKey.Length == 0
                    || !MapCatalog.Current.TryGet(_mapKey, out map))
                {
                    return null;
                }
                return map;
            }
        }

        /// <summary>Somewhere to draw: a known map and someone to draw there.</summary>
        private bool MiniMapShowing
        {
            // Evaluation order matters here: MiniMapMap is null whenever _world is null, so
            // _world.Get is reached only with a world.
            get { return MiniMapMap != null && _world.Get(_myEntityId) != null; }
        }

        private bool CombatLineShowing
        {
            get { return Time.time < _combatLineUntil && !string.IsNullOrEmpty(_lastCombatLine); }
        }

        /// <summary>Panels shut, and a body to hang the theatre on: there is nothing for a menu to do otherwise.</summary>
        private bool TouchMenuShowing
        {
            get { return !_panels.AnyOpen && _myEntityId != 0; }
        }

        /// <summary>
        /// What the bottom button does right now: hidden until the player is in
        /// the world, attack otherwise.
        /// </summary>
        private ActionMode ActionButtonMode
        {
            get
            {
                // Hidden until both the player id and the world are known.
                if (_myEntityId == 0 || _world == null)
                {
                    return ActionMode.Hidden;
                }
                return ActionMode.Attack;
            }
        }

        /// <summary>Latency and measured incoming traffic, or nothing if neither has been measured yet.</summary>
        private void DrawNetworkReadout(Rect safe)
        {
            // A negative value means that quantity has not been measured yet; with both
            // unmeasured, nothing is drawn.
            if (_rttMs < 0 && _bytesPerSecond < 0f)
            {
                return;
            }

            // For example, 45 ms and 2048 B/s read as "45 ms  ·  2.0 KB/s". The separator appears
            // only when both parts are present.
            string readout = _rttMs >= 0 ? _rttMs + " ms" : "";
            if (_bytesPerSecond >= 0f)
            {
                readout = readout + (readout.Length > 0 ? "  ·  " : "") + FormatRate(_bytesPerSecond);
            }
            GUI.Label(HudLayout.NetworkReadout(safe), readout, RightAligned());
        }

        /// <summary>The plate's rect where it has been drawn; otherwise the place it would go.</summary>
        private Rect ZoneLabelRect
        {
            get { return _zonePlate.width > 0f ? _zonePlate : HudLayout.ZoneLabel(HudLayout.Safe); }
        }

        /// <summary>Under the target's name plate.</summary>
        private static Rect TargetEffectLine(Rect safe)
        {
            Rect plate = HudLayout.TargetPlate(safe);
            return new Rect(plate.x, plate.yMax + 2f, plate.width, 22f);
        }

        /// <summary>
        /// Asks the server to replicate the effects of the current target
        /// whenever the target changes.
        /// </summary>
        private void TickTargetEffects()
        {
            // Sends only when the target differs from the one last watched. Updating
            // _watchedTarget first keeps later frames from sending again. Clearing the target also
            // sends, with EntityId 0.
            if (_myEntityId == 0 || _targetEntityId == _watchedTarget)
            {
                return;
            }
            _watchedTarget = _targetEntityId;
            _targetEffects.Clear();
            // The packet is written into the shared _sendBuffer and sent reliably.
            PacketWriter writer = new PacketWriter(_sendBuffer);
            new WatchEffectsIntentPacket { EntityId = _watchedTarget }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>
        /// Whether the zone label should be offered as a button: not while the
        /// zone panel or the sheet covers it, and not on a map with no zones.
        /// </summary>
        private bool ZoneLabelIsButton
        {
            get
            {
                return !_zonePanel.Visible && !_sheet.Visible && !MapHasNoZones;
            }
        }

        // ---- Formatting helpers ------------

        private static string FormatRate(float bytesPerSecond)
        {
            // Below 1024 KB/s the rate is shown in KB with one decimal; at or above it, in MB with
            // two. For example, 1,572,864 B/s is 1536 KB, shown as 1.50 MB/s.
            float kilobytes = bytesPerSecond / 1024f;
            if (kilobytes < 1024f)
            {
                return kilobytes.ToString("F1") + " KB/s";
            }
            return (kilobytes / 1024f).ToString("F2") + " MB/s";
        }

        private static GUIStyle RightAligned()
        {
            // Built lazily from the skin's label and cached in a static field, so it too must
            // first be requested inside OnGUI.
            if (_rightAligned == null)
            {
                _rightAligned = new GUIStyle(GUI.skin.label);
                _rightAligned.alignment = TextAnchor.UpperRight;
            }
            return _rightAligned;
        }
    }
}
