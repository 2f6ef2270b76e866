/*
 * Handles client-side item and HUD features: using bag goods, the class-change, choice-chest and
 * quantity prompts, the HP/MP quick-use buttons, the server-wide speaker prompt and its scrolling
 * banner, the guild-war score bar, the escort timer, and loading first top-up reward data.
 * SendUseItem is the entry point for using a bag slot. Depending on the goods' use kind, it either
 * opens a panel or prompt whose result is later sent by a Tick or window method, or it writes a
 * UseItemIntentPacket straight away. Every outgoing packet here is built in the shared _sendBuffer
 * and sent reliably over _transport. Prompts are IMGUI windows drawn from DrawFeaturesHud, while
 * the banner, war score and escort line are painted into WorldBand layers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Melbedor.Client.Net;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Panels;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.Ugui.Hud;
using Melbedor.Client.View.Ugui.World;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Pets;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Quests;

namespace Melbedor.Client.Core
{
    public sealed partial class MelbedorClient
    {
        /// <summary>
        /// Decides what using a bag slot does. It returns silently when the player is not yet in
        /// the world, the index is out of range, the slot holds equipment or is empty, or the goods
        /// id has no catalog entry with a use block. Branches are checked in order and each one
        /// returns, so a Speaker item never reaches the pet, chest or quantity checks.
        /// </summary>
        private void SendUseItem(int bagSlot)
        {
            if (_myEntityId == 0 || bagSlot < 0 || bagSlot >= _bag.Length) return;
            SlotView slot = _bag[bagSlot];
            if (slot.IsEquipment || slot.Quantity == 0) return;
            if (!GoodsCatalog.IsLoaded || !GoodsCatalog.Current.TryGetById(slot.Id, out GoodsDefinition goods) || goods.Use is null) return;
            if (goods.Use.Kind == GoodsUseKind.Speaker)
            {
                // Speaker goods send nothing here. The prompt opens with an empty draft and asks
                // for keyboard focus, and DrawSpeakerWindow later sends the text through
                // SendSpeaker.
                _speakerPromptOpen = true;
                _speakerDraft = "";
                _speakerFocus = true;
                return;
            }
            if (goods.Use.Kind == GoodsUseKind.ClassChange)
            {
                EntityView me = _world != null ? _world.Get(_myEntityId) : null;
                if (me == null) return;
                // If the player is below the goods' NeedLevel, the notice names the required level
                // and the item, and no panel opens.
                if (me.Level < goods.Use.NeedLevel)
                {
                    ShowNotice(Loc.T("Cần cấp ") + goods.Use.NeedLevel.ToString() + Loc.T(" để dùng ") + goods.DisplayName + ".");
                    return;
                }
                if (ClassChangePanel.IsHiddenRole(me.Role))
                {
                    ShowNotice(ClassChangePanel.Describe(ClassChangeResult.HiddenRole, ""));
                    return;
                }
                // The panel opens with the current faction and role; the role picked there is sent
                // later by TickClassChange.
                _classChange.Open(me.Faction, me.Role);
                return;
            }
            if (goods.Use.Kind == GoodsUseKind.Rename)
            {
                OpenRenamePrompt();
                return;
            }
            if (goods.Use.Pet is not null)
            {
                // Eggs are sent directly with choice 0; every other pet goods kind is handed to
                // UsePetGoods.
                if (goods.Use.Pet.Kind == PetGoodsKind.Egg) SendUseItemPacket(bagSlot, goods.Id, 0);
                else UsePetGoods(bagSlot, goods);
                return;
            }
            // This marks a 3-second window in which an EXP gain is expected from the pill. The
            // ExpPill and Choice kinds never overlap, so this does not affect the chest branch.
            if (goods.Use.Kind == GoodsUseKind.ExpPill) _pillExpExpectedUntil = Time.time + 3f;
            // The picker opens only for a chest with more than one choice that is not ByLevel. A
            // single-choice or ByLevel chest falls through to the quantity check and is sent with
            // choice 0.
            if (goods.Use.Kind == GoodsUseKind.Choice && ((IReadOnlyCollection<GoodsChoice>)goods.Use.Choices).Count > 1 && !goods.Use.ByLevel)
            {
                _choiceChest.Open(bagSlot, goods);
                return;
            }
            // A count is asked for only when the stack holds more than one and the use kind allows
            // it; otherwise one unit is sent.
            if (slot.Quantity > 1 && ItemUseRules.AsksQuantity(goods.Use.Kind))
            {
                OpenUseCount(bagSlot, goods);
                return;
            }
            SendUseItemPacket(bagSlot, goods.Id, 0);
        }

        /// <summary>
        /// Serializes one use intent into the shared send buffer. bagSlot is narrowed to a byte, so
        /// callers check it against _bag first. count defaults to 1.
        /// </summary>
        private void SendUseItemPacket(int bagSlot, ushort goodsId, byte choice, byte count = 1)
        {
            var writer = new PacketWriter(_sendBuffer);
            var packet = new UseItemIntentPacket { BagSlot = (byte)bagSlot, GoodsId = goodsId, Choice = choice, Count = count };
            packet.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        private void TickClassChange()
        {
            // TakeChoice hands over the role picked in the panel; a none role means nothing was
            // picked, so nothing is sent.
            RoleId role = _classChange.TakeChoice();
            if (role.IsNone || _myEntityId == 0) return;
            var writer = new PacketWriter(_sendBuffer);
            var packet = new ClassChangeIntentPacket { Role = role };
            packet.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        private void ApplyClassChangeResult(ClassChangeResultPacket packet)
        {
            // Any reply clears the panel's waiting state. On success the panel is finished via
            // Done; on failure the described reason is stored on the panel and also shown as a
            // notice.
            _classChange.Waiting = false;
            if (packet.Result == ClassChangeResult.Ok)
            {
                _classChange.Done();
                // Without the id catalog the role name is left empty, and the notice still shows.
                string roleName = IdCatalog.IsLoaded ? IdCatalog.Current.Roles.DisplayName(packet.Role) : "";
                ShowNotice(Loc.T("Đã chuyển sang phái ") + roleName + Loc.T(". Mở bảng Kỹ năng để học lại chiêu."));
                return;
            }
            string failure = ClassChangePanel.Describe(packet.Result, packet.ItemName);
            _classChange.Failure = failure;
            ShowNotice(failure);
        }

        private void TickChoiceChest()
        {
            // The bag can change while the chest picker is open, so the slot is checked again. It
            // must still be in range, hold non-equipment, be non-empty and carry the same goods
            // id; otherwise a slot-changed rejection notice is shown instead of sending.
            if (!_choiceChest.TakeChoice(out int slot, out ushort goodsId, out byte choice)) return;
            if (_myEntityId == 0 || slot < 0 || slot >= _bag.Length || _bag[slot].IsEquipment || _bag[slot].Quantity == 0 || _bag[slot].Id != goodsId)
            {
                ShowNotice(NpcFunctionText.ItemUseRejected(ItemUseRejection.SlotChanged, 0f));
                return;
            }
            SendUseItemPacket(slot, goodsId, choice);
        }

        /// <summary>
        /// Sums quantities over every non-equipment, non-empty slot whose catalog definition has
        /// the given key, so split stacks count together. Returns 0 for an empty key or when the
        /// catalog is not loaded.
        /// </summary>
        private int CountBagGoods(string goodsKey)
        {
            if (!GoodsCatalog.IsLoaded || string.IsNullOrEmpty(goodsKey)) return 0;
            int total = 0;
            foreach (SlotView slot in _bag)
            {
                if (!slot.IsEquipment && slot.Quantity != 0 && GoodsCatalog.Current.TryGetById(slot.Id, out GoodsDefinition goods) && goods.Key == goodsKey)
                    total += slot.Quantity;
            }
            return total;
        }

        /// <summary>
        /// Returns the slot of the Potion goods restoring the most HP, or the most MP when hp is
        /// false, or -1 when none qualifies. Only a strictly larger amount replaces the current
        /// best, so on a tie the lowest slot wins; for example, slots 2 and 5 both restoring 500 HP
        /// return 2. count is the total of that goods across all stacks.
        /// </summary>
        private int BestPotionSlot(bool hp, int level, out GoodsDefinition best, out int count)
        {
            best = null;
            count = 0;
            int bestSlot = -1;
            if (!GoodsCatalog.IsLoaded) return -1;
            for (int i = 0; i < _bag.Length; i++)
            {
                SlotView slot = _bag[i];
                if (slot.IsEquipment || slot.Quantity == 0) continue;
                if (!GoodsCatalog.Current.TryGetById(slot.Id, out GoodsDefinition goods) || goods.Use is null || goods.Use.Kind != GoodsUseKind.Potion) continue;
                int amount = hp ? goods.Use.Hp : goods.Use.Mp;
                if (amount <= 0) continue;
                if (best is not null && amount <= (hp ? best.Use.Hp : best.Use.Mp)) continue;
                best = goods;
                bestSlot = i;
            }
            if (best is not null) count = CountBagGoods(best.Key);
            return bestSlot;
        }

        private void QuickUse(bool hp)
        {
            // The chosen slot still goes through SendUseItem, so the same checks and prompts apply
            // as for a manual use.
            EntityView me = _world != null ? _world.Get(_myEntityId) : null;
            if (me == null) return;
            int slot = BestPotionSlot(hp, me.Level, out _, out _);
            if (slot < 0)
            {
                ShowNotice(hp ? Loc.T("Hết bình HP — mua ở Thần Y.") : Loc.T("Hết bình MP — mua ở Thần Y."));
                return;
            }
            SendUseItem(slot);
        }

        private void TickQuickUse()
        {
            // Skipped while a text field has focus, so typing D or F does not trigger a potion.
            if (TypingInTextField()) return;
            if (MelbedorInput.KeyDown(KeyCode.D)) QuickUse(true);
            if (MelbedorInput.KeyDown(KeyCode.F)) QuickUse(false);
        }

        private static float QuickSize => HudLayout.QuickUseSize;

        /// <summary>
        /// Places quick-use buttons 0 and 1. On desktop they sit right of the action bar with 6 px
        /// gaps when both fit inside the safe area less 8 px; for example, size 48 and bar.xMax 500
        /// give x 506 and 560, needing 608 to fit. Otherwise they sit above the bar, right-aligned
        /// to its end, at x 398 and 452 with y = bar.y - 8 - 48.
        /// </summary>
        private Rect QuickUseRect(int index)
        {
            float size = QuickSize;
            if (!TouchMenu.Wanted)
            {
                Rect safe = HudLayout.Safe;
                Rect bar = DesktopBarRect(safe);
                float right = bar.xMax + 6f;
                if (right + size * 2f + 6f <= safe.xMax - 8f)
                    return new Rect(right + index * (size + 6f), bar.y, size, size);
                return new Rect(bar.xMax - (2 - index) * size - (1 - index) * 6f, bar.y - 8f - size, size, size);
            }
            // On touch layouts the pair goes 12 px left of the leftmost of the five mobile slots,
            // right-aligned to that edge with the same 6 px gap and bottom-aligned with the row
            // under the action buttons.
            float leftmost = float.MaxValue;
            for (int i = 0; i < 5; i++) leftmost = Mathf.Min(leftmost, MobileSlotRect(i).x);
            float edge = leftmost - 12f;
            float y = MobileUnderActionRow().yMax - size;
            return new Rect(edge - (2 - index) * size - (1 - index) * 6f, y, size, size);
        }

        /// <summary>
        /// The quick-use buttons count as showing, and capture the pointer, whenever the player has
        /// an entity id.
        /// </summary>
        private bool QuickUseShowing => _myEntityId != 0;

        private bool PointerOverQuickUse(Vector2 point)
        {
            if (!QuickUseShowing) return false;
            return QuickUseRect(0).Contains(point) || QuickUseRect(1).Contains(point);
        }

        private static Sprite PotionIcon(bool hp, GoodsDefinition goods)
        {
            // With no goods given, it looks up a fixed HP or MP potion key in the catalog instead.
            // It returns null when nothing is found or the icon id is not positive.
            if (goods is null && GoodsCatalog.IsLoaded)
                GoodsCatalog.Current.TryGet(hp ? "BinhHPBe" : "BinhMPBe", out goods);
            if (goods is null || goods.IconId <= 0) return null;
            return ArtLibrary.Sprite("Icon/Item", goods.IconId);
        }

        private void QueueSpeaker(string sender, string text)
        {
            // Keeps at most 20 pending banner lines; when the queue is full, the oldest is dropped
            // before the new one is added.
            if (_speakerQueue.Count >= 20) _speakerQueue.Dequeue();
            _speakerQueue.Enqueue(sender + ": " + text);
        }

        /// <summary>
        /// Touch layouts draw the quantity prompt 1.5 times larger; every size in that prompt is
        /// multiplied by this value.
        /// </summary>
        private static float UseCountScale => TouchMenu.Wanted ? 1.5f : 1f;

        private Rect UseCountRect
        {
            get
            {
                Rect safe = HudLayout.Safe;
                float scale = UseCountScale;
                // The width is 360 scaled, capped at the safe width less 32. The box is centred
                // horizontally with its top at 26% of the safe height.
                float width = Mathf.Min(360f * scale, safe.width - 32f);
                return new Rect(safe.x + (safe.width - width) * 0.5f, safe.y + safe.height * 0.26f, width, Mathf.Round(132f * scale));
            }
        }

        private bool PointerOverUseCount(Vector2 point) => _useCountOpen && UseCountRect.Contains(point);

        /// <summary>
        /// Upper bound for the quantity prompt. It is 0 when the remembered slot is out of range,
        /// now holds equipment, or holds a different goods id; otherwise it is the stack size
        /// capped at 99.
        /// </summary>
        private int UseCountMax()
        {
            if (_useCountSlot < 0 || _useCountSlot >= _bag.Length) return 0;
            SlotView slot = _bag[_useCountSlot];
            if (slot.IsEquipment || slot.Id != _useCountGoods) return 0;
            return Mathf.Min((int)slot.Quantity, 99);
        }

        private void OpenUseCount(int bagSlot, GoodsDefinition goods)
        {
            _useCountOpen = true;
            _useCountSlot = bagSlot;
            _useCountGoods = goods.Id;
            _useCountName = goods.DisplayName;
            _useCount = 1;
            _useCountText = "1";
            // Keyboard focus is requested only on non-touch layouts and is applied on the window's
            // next repaint.
            _useCountFocus = !TouchMenu.Wanted;
        }

        private void CloseUseCount()
        {
            _useCountOpen = false;
            // Clearing keyboardControl drops focus from the count field once the window is gone.
            GUIUtility.keyboardControl = 0;
        }

        private void DrawUseCountPrompt()
        {
            if (!_useCountOpen) return;
            // A zero max means the stack was used up or changed since the prompt opened, so the
            // prompt closes itself.
            if (UseCountMax() <= 0)
            {
                CloseUseCount();
                return;
            }
            GUI.BringWindowToFront(UseCountWindowId);
            GUI.Window(UseCountWindowId, UseCountRect, DrawUseCountWindow, GUIContent.none, GUIStyle.none);
            GUI.BringWindowToFront(UseCountWindowId);
        }

        private void DrawUseCountWindow(int id)
        {
            int max = UseCountMax();
            if (max <= 0) return;
            float scale = UseCountScale;
            Rect frame = new Rect(0f, 0f, UseCountRect.width, UseCountRect.height);
            GUI.Box(frame, GUIContent.none);
            GUI.Box(frame, GUIContent.none);
            GUIStyle titleStyle = UseCountTitleStyle();
            titleStyle.fontSize = Mathf.RoundToInt(15f * scale);
            float x = 12f * scale;
            float width = frame.width - 24f * scale;
            float y = 8f * scale;
            GUI.Label(new Rect(x, y, width, 26f * scale), _useCountName + Loc.T(" — dùng bao nhiêu?"), titleStyle);
            y += 32f * scale;
            Event e = Event.current;
            bool enterKey = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
            bool escapeKey = e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape;
            float rowHeight = 34f * scale;
            float labelWidth = Mathf.Round(width * 0.3f);
            float maxWidth = Mathf.Round(width * 0.24f);
            UiInput.Begin(scale);
            try
            {
                UiInput.Label(new Rect(x, y, labelWidth, rowHeight), Loc.T("Số lượng"));
                GUI.SetNextControlName(UseCountField);
                _useCountText = UiInput.Digits(new Rect(x + labelWidth, y, width - labelWidth - maxWidth - 8f, rowHeight), _useCountText, 3);
                _useCount = UiInput.ClampNumber(ref _useCountText, 1, max);
                UiInput.Label(new Rect(x + width - maxWidth, y, maxWidth, rowHeight), "/ " + max.ToString());
            }
            finally { UiInput.End(); }
            // Focus is applied only during a Repaint, after the field has been drawn, and only
            // once; clearing the flag lets the user move focus afterwards.
            if (_useCountFocus && e.type == EventType.Repaint)
            {
                GUI.FocusWindow(UseCountWindowId);
                GUI.FocusControl(UseCountField);
                _useCountFocus = false;
            }
            y += rowHeight + 10f * scale;
            float buttonWidth = (width - 12f) / 3f;
            float buttonHeight = 32f * scale;
            // Enter acts as OK and Escape, further down, acts as cancel; both are read only from
            // KeyDown events.
            bool confirm = UiButton.Large(new Rect(x, y, buttonWidth, buttonHeight), "OK") | enterKey;
            // The max button fills in the whole capped stack without sending anything.
            if (UiButton.Large(new Rect(x + buttonWidth + 6f, y, buttonWidth, buttonHeight), Loc.T("Tối đa")))
            {
                _useCount = max;
                _useCountText = max.ToString();
            }
            bool cancel = UiButton.Large(new Rect(x + (buttonWidth + 6f) * 2f, y, buttonWidth, buttonHeight), Loc.T("Huỷ")) | escapeKey;
            if (confirm)
            {
                // The goods are looked up again by id at confirm time. If the lookup fails,
                // nothing is sent, but the prompt still closes.
                if (GoodsCatalog.IsLoaded && GoodsCatalog.Current.TryGetById(_useCountGoods, out GoodsDefinition goods) && goods.Use is not null)
                {
                    // This sets the same EXP-expectation window as SendUseItem, because a counted
                    // pill use is sent from here rather than through that path.
                    if (goods.Use.Kind == GoodsUseKind.ExpPill) _pillExpExpectedUntil = Time.time + 3f;
                    // The count is clamped to 1..max again before the byte cast, so the value sent
                    // never exceeds the limit from UseCountMax.
                    SendUseItemPacket(_useCountSlot, _useCountGoods, 0, (byte)Mathf.Clamp(_useCount, 1, max));
                }
                CloseUseCount();
                // The Enter event is consumed so it does not also reach other GUI handlers this
                // frame.
                if (enterKey) e.Use();
            }
            else if (cancel)
            {
                CloseUseCount();
                if (escapeKey) e.Use();
            }
        }

        private static GUIStyle UseCountTitleStyle()
        {
            // The style is built once, on first use, from the current skin's label style and
            // cached in a static field. The caller sets fontSize each time, so the cached instance
            // keeps the last size.
            if (_useCountTitle is not null) return _useCountTitle;
            _useCountTitle = new GUIStyle(GUI.skin.label) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
            return _useCountTitle;
        }

        private Rect SpeakerPromptRect
        {
            get
            {
                Rect safe = HudLayout.Safe;
                float width = Mathf.Min(460f, safe.width - 32f);
                // The box is a fixed 118 px tall and up to 460 wide, centred, with its top at 32%
                // of the safe height. Unlike the quantity prompt, it is not scaled on touch
                // layouts.
                return new Rect(safe.x + (safe.width - width) * 0.5f, safe.y + safe.height * 0.32f, width, 118f);
            }
        }

        private bool PointerOverSpeakerPrompt(Vector2 point) => _speakerPromptOpen && SpeakerPromptRect.Contains(point);

        private void DrawSpeakerPrompt()
        {
            if (!_speakerPromptOpen) return;
            Rect rect = SpeakerPromptRect;
            GUI.BringWindowToFront(SpeakerWindowId);
            GUI.Window(SpeakerWindowId, rect, DrawSpeakerWindow, GUIContent.none, GUIStyle.none);
            GUI.BringWindowToFront(SpeakerWindowId);
        }

        private void DrawSpeakerWindow(int id)
        {
            Rect frame = new Rect(0f, 0f, SpeakerPromptRect.width, SpeakerPromptRect.height);
            GUI.Box(frame, GUIContent.none);
            GUI.Box(frame, GUIContent.none);
            float x = frame.x + 10f;
            float width = frame.width - 20f;
            float y = frame.y + 8f;
            Color oldColor = GUI.color;
            GUI.color = new Color(1f, 0.65f, 0.25f);
            GUI.Label(new Rect(x, y, width, 22f), Loc.T("📢 Loa — cả máy chủ thấy, chạy chữ trên đỉnh màn hình (tốn 1 Loa nhỏ)"));
            GUI.color = oldColor;
            y += 26f;
            Event e = Event.current;
            bool enterKey = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
            bool escapeKey = e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape;
            GUI.SetNextControlName(SpeakerField);
            // The draft is limited to 200 characters, and a null draft is treated as empty.
            _speakerDraft = UiInput.Text(new Rect(x, y, width, 26f), _speakerDraft ?? "", 200);
            if (_speakerFocus && e.type == EventType.Repaint)
            {
                GUI.FocusWindow(SpeakerWindowId);
                GUI.FocusControl(SpeakerField);
                _speakerFocus = false;
            }
            y += 34f;
            float buttonWidth = (width - 6f) * 0.5f;
            // Enter sends only when the trimmed draft is not blank. The check below also blocks a
            // Send click on a blank draft, which leaves the prompt open.
            bool send = GUI.Button(new Rect(x, y, buttonWidth, 30f), Loc.T("Gửi")) || enterKey && _speakerDraft.Trim().Length > 0;
            bool cancel = GUI.Button(new Rect(x + buttonWidth + 6f, y, buttonWidth, 30f), Loc.T("Huỷ")) | escapeKey;
            if (send && _speakerDraft.Trim().Length > 0)
            {
                // The trimmed text is sent and the prompt closes, which also clears the draft.
                SendSpeaker(_speakerDraft.Trim());
                CloseSpeakerPrompt();
                if (enterKey || escapeKey) e.Use();
            }
            else if (cancel)
            {
                CloseSpeakerPrompt();
                if (escapeKey) e.Use();
            }
        }

        private void CloseSpeakerPrompt()
        {
            _speakerPromptOpen = false;
            _speakerDraft = "";
            GUIUtility.keyboardControl = 0;
        }

        private void SendSpeaker(string text)
        {
            // Nothing is sent before entering the world or for empty text. The line goes out as a
            // chat message on the Speaker channel with an empty target.
            if (_myEntityId == 0 || string.IsNullOrEmpty(text)) return;
            var writer = new PacketWriter(_sendBuffer);
            var packet = new ChatMessagePacket { Channel = ChatChannel.Speaker, Target = "", Text = text, ShowItem = false };
            packet.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        private void DrawSpeakerBanner(WorldBand band, RectTransform clipRect, WorldBand clip, Rect safe)
        {
            // Each line shows for 8 seconds. Once it expires the next queued line is taken, and
            // when the queue is empty nothing is drawn.
            if (Time.time >= _speakerUntil)
            {
                if (_speakerQueue.Count == 0) return;
                _speakerLine = _speakerQueue.Dequeue();
                _speakerUntil = Time.time + 8f;
            }
            float width = Mathf.Min(safe.width - 40f, 640f);
            Rect rect = new Rect(safe.x + (safe.width - width) * 0.5f, safe.y + 44f, width, 28f);
            band.Fill(rect, new Color(0f, 0f, 0f, 0.6f));
            UiPlace.At(clipRect, rect);
            string line = "📢 " + _speakerLine;
            float textWidth = band.Width(line, 14f);
            // progress runs from 0 to 1 over the line's 8 seconds. Text wider than the box minus
            // 16 scrolls left until its end sits inside; for example, width 640 and text width 900
            // give a final scroll of 292, so the text spans -284 to 616.
            float progress = 1f - Mathf.Clamp01((_speakerUntil - Time.time) / 8f);
            float scroll = textWidth > width - 16f ? Mathf.Lerp(0f, textWidth - width + 32f, progress) : 0f;
            clip.Text(new Rect(8f - scroll, 0f, Mathf.Max(textWidth + 20f, width), rect.height), line, 14f, HudPaint.SkinText * new Color(1f, 0.65f, 0.25f), TextAlignmentOptions.MidlineLeft, null, false);
        }

        private bool DrawWarScore(WorldBand band, Rect safe)
        {
            if (!_hasWarScore) return false;
            // The bar hides itself 8 seconds after the war has ended, or at once while the war is
            // still running if the player is not on the guild war map.
            if (_warScore.Ended ? Time.time - _warScoreAt > 8f : !OnGuildWarMap)
            {
                _hasWarScore = false;
                return false;
            }
            // Time left counts down locally from the SecondsLeft value received at _warScoreAt and
            // is floored at 0; for example, 125.4 seconds shows as 2:05.
            float left = Mathf.Max(0f, _warScore.SecondsLeft - (Time.time - _warScoreAt));
            string clock = Mathf.FloorToInt(left / 60f).ToString() + ":" + Mathf.FloorToInt(left % 60f).ToString("00");
            bool preparing = _warScore.Preparing && !_warScore.Ended;
            // During preparation the bar shows alive counts around the countdown. Otherwise it
            // shows alive and kill counts, with the clock replaced by an end marker once the war
            // has ended.
            string text = preparing
                ? _warScore.MyGuild + "  " + _warScore.MyAlive.ToString() + Loc.T(" người     ⏳ khoá cửa sau ") + clock + " ⏳     " + _warScore.EnemyAlive.ToString() + Loc.T(" người  ") + _warScore.EnemyGuild
                : _warScore.MyGuild + "  " + _warScore.MyAlive.ToString() + Loc.T(" sống · ") + _warScore.MyKills.ToString() + Loc.T(" hạ") + "     ⚔ " + (_warScore.Ended ? Loc.T("HẾT") : clock) + " ⚔     " + _warScore.EnemyKills.ToString() + Loc.T(" hạ · ") + _warScore.EnemyAlive.ToString() + Loc.T(" sống  ") + _warScore.EnemyGuild;
            Rect rect = WarScoreRect(safe);
            band.Fill(rect, preparing ? new Color(0.05f, 0.12f, 0.25f, 0.75f) : new Color(0.25f, 0f, 0f, 0.7f));
            band.Text(rect, text, 14f, Color.white, TextAlignmentOptions.Center, null, false);
            // Returns true only while the war is preparing and not ended, matching WarPreparing.
            return preparing;
        }

        private static Rect WarScoreRect(Rect safe)
        {
            float width = Mathf.Min(safe.width - 40f, 620f);
            return new Rect(safe.x + (safe.width - width) * 0.5f, safe.y + 8f, width, 32f);
        }

        private static Rect WarLeaveRect(Rect safe)
        {
            // The leave button is 64 by 26 px, right-aligned under the score bar with a 4 px gap.
            Rect score = WarScoreRect(safe);
            return new Rect(score.xMax - 64f, score.yMax + 4f, 64f, 26f);
        }

        private bool WarPreparing => _hasWarScore && _warScore.Preparing && !_warScore.Ended;

        private void DrawEscortLine(WorldBand band, Rect safe)
        {
            float left = _questPanel.EscortSecondsLeft(Time.time);
            // A negative time left from the quest panel means no escort is running; without an
            // escort NPC id nothing is drawn either.
            if (left < 0f || _myEscortNpcId == 0) return;
            EntityView npc = _world != null ? _world.Get(_myEscortNpcId) : null;
            // The HP percent is rounded to the nearest whole number, so 350 of 1000 shows 35%.
            // When the NPC is not in the world view, the name falls back to NPC and no HP is
            // shown.
            string hp = npc != null && npc.MaxHp > 0 ? Loc.T(" · máu ") + Mathf.RoundToInt(100f * npc.Hp / npc.MaxHp).ToString() + "%" : "";
            string name = npc != null ? npc.Name : "NPC";
            string text = Loc.T("Hộ tống ") + name + hp + Loc.T(" · còn ") + Mathf.FloorToInt(left / 60f).ToString() + ":" + Mathf.FloorToInt(left % 60f).ToString("00");
            float width = 360f;
            Rect rect = new Rect(safe.x + (safe.width - width) * 0.5f, safe.y + 78f, width, 24f);
            band.Fill(rect, new Color(0f, 0.15f, 0.05f, 0.65f));
            band.Text(rect, text, 14f, new Color(0.7f, 1f, 0.7f), TextAlignmentOptions.Center, null, false);
        }

        private void DrawFeaturesHud(Rect safe)
        {
            // The teleport ask is drawn only once the player is in the world and the quest catalog
            // is loaded; the speaker and quantity prompts return at once when closed.
            if (_myEntityId != 0 && QuestCatalog.IsLoaded) DrawTeleportAsk(safe);
            DrawSpeakerPrompt();
            DrawRenamePrompt();
            DrawBagLockPrompt();
            DrawUseCountPrompt();
        }

        private void ResetFeatures()
        {
            // Clears the state shared by these features so nothing carries into the next session.
            // Every prompt is closed here without sending anything.
            _itemCooldownEnds.Clear();
            _speakerQueue.Clear();
            _speakerUntil = 0f;
            _hasWarScore = false;
            _myEscortNpcId = 0;
            _useCountOpen = false;
            _useCountFocus = false;
            _speakerPromptOpen = false;
            _renamePromptOpen = false;
            _renameWaiting = false;
            ResetBagLock();
            _autoTravel = false;
            _teleportAsk = false;
        }

        private void RequestFirstTopUpRefresh()
        {
            // Once the reward is known to be granted, no further refresh is requested.
            if (_firstTopUp != null && _firstTopUp.granted) return;
            _firstTopUpWanted = true;
        }

        private void TickFirstTopUp()
        {
            // Requests come from RequestFirstTopUpRefresh or the panel's retry. A load starts only
            // when none is running and a login token exists. Choosing to top up closes this panel
            // and opens the top-up panel.
            if (_firstTopUpPanel.TakeRetry()) _firstTopUpWanted = true;
            if (_firstTopUpPanel.TakeTopUp())
            {
                _firstTopUpPanel.Close();
                _topUp.Open();
            }
            if (_firstTopUpWanted && !_firstTopUpBusy && !string.IsNullOrEmpty(_loginToken))
                StartCoroutine(LoadFirstTopUp(_firstTopUpGeneration));
        }

        /// <summary>
        /// generation is captured when the load starts, so a reply that arrives after
        /// _firstTopUpGeneration has changed is dropped.
        /// </summary>
        private IEnumerator LoadFirstTopUp(int generation)
        {
            _firstTopUpWanted = false;
            _firstTopUpBusy = true;
            // The loading state shows only when no earlier data exists, so a refresh keeps the old
            // data on screen until the reply arrives.
            if (_firstTopUp == null) _firstTopUpPanel.SetLoading();
            FirstTopUpDto dto = null;
            // The error callback does nothing; a failed request leaves dto null, which is reported
            // as a load error below.
            yield return AuthApi.GetFirstTopUp(AuthUrl, _loginToken, ServerId, new Action<FirstTopUpDto>(v => dto = v), new Action<AuthError>(_ => { }));
            if (generation != _firstTopUpGeneration) yield break;
            _firstTopUpBusy = false;
            if (dto == null)
            {
                _firstTopUpPanel.SetError(Loc.T("Không tải được thông tin quà nạp lần đầu."));
                yield break;
            }
            _firstTopUp = dto;
            _firstTopUpPanel.SetData(dto);
            // When the data says the button should not show, an open panel is closed.
            if (!FirstTopUpState.ShowButton(dto) && _firstTopUpPanel.Visible) _firstTopUpPanel.Close();
        }
    }
}
