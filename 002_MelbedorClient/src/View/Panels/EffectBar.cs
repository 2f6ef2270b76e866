/*
 * Shows the player's active effects as a row of chips, led by chips for the experience and
 * strength potions. Incoming seconds-left values become absolute Time.time end points on arrival,
 * so countdowns run locally until the next Apply, Clear or Set call. Build must run before Tick.
 * Each Tick restarts the chip band, the hit regions and the tooltip band, then draws the chips and
 * records their hit regions. Hover and pin state decide a single tooltip, queued during drawing
 * and drawn by DrawTips. Clicks arrive through Press and toggle pinned tooltips, and the last
 * packet's flags and speed factor are exposed as well.
 */
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.Config;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.Ugui.Hud;
using Melbedor.Client.View.Ugui.World;
using Melbedor.Client.View.World;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Skills;
using TMPro;

namespace Melbedor.Client.View.Panels
{
    /// <summary>Own active effects, led by the experience and strength potion chips. Durations are timed on the
    /// client from the seconds the server sent.</summary>
    public sealed class EffectBar
    {
        private const float ChipWidth = 96f;
        private const float ChipGap = 3f;
        private const int MaxNameLength = 11;
        private const float ChipFont = 13f;
        private const float TimeFont = 11f;
        private const float TipFont = 14f;
        private const float TipWidth = 260f;
        private const float BoxPad = 4f;
        /// <summary>
        /// Negative hit codes for the two potion chips, so they can never clash with effect chips,
        /// which use their non-negative list index.
        /// </summary>
        private const int BoostCode = -1;
        private const int DamageCode = -2;
        private static readonly Color BuffTint = new Color(0.45f, 0.9f, 0.5f);
        private static readonly Color DebuffTint = new Color(1f, 0.45f, 0.4f);
        private readonly List<Item> _items = new List<Item>();
        private WorldBand _band;
        private WorldBand _tipBand;
        private UiHits _hits;
        private Vector2 _mouse;
        /// <summary>
        /// Index into _items of the effect whose tooltip a click pinned, or -1 for none.
        /// </summary>
        private int _pinnedTip = -1;
        /// <summary>
        /// Absolute Time.time at which the experience potion ends; 0 means no potion.
        /// </summary>
        private float _boostEndsAt;
        private int _boostMultiplier = 2;
        private float _damageEndsAt;
        private int _damageMultiplier = 2;

        public EffectStateFlags Flags { get; private set; }
        public bool Stunned { get { return (Flags & EffectStateFlags.Stunned) != 0; } }
        public bool Rooted { get { return (Flags & EffectStateFlags.Rooted) != 0; } }
        public bool Silenced { get { return (Flags & EffectStateFlags.Silenced) != 0; } }
        /// <summary>The movement speed multiplier from effects; 1 when none.</summary>
        public float SpeedFactor { get; private set; } = 1f;

        private bool BoostActive { get { return _boostEndsAt > 0f && Time.time < _boostEndsAt; } }
        private bool DamageBoostActive { get { return _damageEndsAt > 0f && Time.time < _damageEndsAt; } }
        public bool HasAny { get { return _items.Count > 0 || BoostActive || DamageBoostActive; } }

        public void SetDamageBoost(uint secondsLeft, byte multiplier)
        {
            // A value of 0 turns the chip off; otherwise the end is counted from now, so 600
            // seconds received at Time.time 100 ends at 700. A multiplier of 0 or 1 is shown as 2.
            _damageEndsAt = secondsLeft == 0 ? 0f : Time.time + secondsLeft;
            _damageMultiplier = multiplier <= 1 ? 2 : multiplier;
        }

        private float DrawDamageBoost(Rect line, float x)
        {
            if (!DamageBoostActive)
            {
                return 0f;
            }
            float remaining = _damageEndsAt - Time.time;
            string label = "SM x" + _damageMultiplier + " " + Clock(remaining);
            Rect rect = new Rect(x, line.y + 1f, BoostChipWidth(label), line.height - 2f);
            Chip(rect, label, new Color(1f, 0.55f, 0.45f));
            _hits.Add(rect, DamageCode);
            // The tooltip shows while the chip is hovered or while a click has pinned it.
            if (rect.Contains(_mouse) || _damageTip)
            {
                string tip = Loc.T("Bình Sức Mạnh x") + _damageMultiplier + Loc.T("  (có lợi)\nSát thương lên quái x") + _damageMultiplier
                    + Loc.T(" (đòn thường và chiêu). Thời gian trôi cả lúc thoát game.\nCòn ") + Clock(remaining);
                QueueTip(line, tip);
            }
            // Returns the chip width plus the gap so the caller can move x along; an inactive
            // potion returns 0 and adds no gap.
            return rect.width + ChipGap;
        }

        public void SetExpBoost(uint secondsLeft, byte multiplier)
        {
            _boostEndsAt = secondsLeft == 0 ? 0f : Time.time + secondsLeft;
            _boostMultiplier = multiplier <= 1 ? 2 : multiplier;
        }

        private float BoostChipWidth(string label)
        {
            // At least ChipWidth, widened to the measured label plus 8 of padding and 6 more, so
            // long labels are never cut.
            return Mathf.Max(ChipWidth, Mathf.Ceil(_band.Width(label, ChipFont)) + BoxPad * 2f + 6f);
        }

        private void Chip(Rect rect, string label, Color tint)
        {
            _band.Sliced(rect, UiSprites.Box, tint);
            // Icon chips pass an empty label, so only the box is drawn beneath the icon.
            if (label.Length > 0)
            {
                _band.Text(rect, label, ChipFont, HudPaint.SkinText * tint, TextAlignmentOptions.Center);
            }
        }

        private static string Clock(float seconds)
        {
            // Rounds up and clamps to 0: 3725.2 seconds becomes 3726, shown as 1:02:06, and 65
            // shows as 1:05. Below an hour, minutes are not padded.
            int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
            int hours = total / 3600;
            int minutes = (total / 60) % 60;
            int secs = total % 60;
            return hours > 0 ? hours + ":" + minutes.ToString("00") + ":" + secs.ToString("00") : minutes + ":" + secs.ToString("00");
        }

        private float DrawBoost(Rect line)
        {
            if (!BoostActive)
            {
                return 0f;
            }
            string label = "KN x" + _boostMultiplier + " " + Clock(_boostEndsAt - Time.time);
            Rect rect = new Rect(line.x, line.y + 1f, BoostChipWidth(label), line.height - 2f);
            Chip(rect, label, new Color(1f, 0.85f, 0.35f));
            _hits.Add(rect, BoostCode);
            if (rect.Contains(_mouse) || _boostTip)
            {
                string tip = Loc.T("Bình Kinh Nghiệm x") + _boostMultiplier + Loc.T("  (có lợi)\nKinh nghiệm hạ quái x") + _boostMultiplier
                    + Loc.T(", nhân chồng lên sự kiện. Thời gian trôi cả lúc thoát game.\nCòn ") + Clock(_boostEndsAt - Time.time);
                QueueTip(line, tip);
            }
            return rect.width + ChipGap;
        }

        public bool Has(int effectId)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                // An EndsAt of 0 means the effect has no expiry, so it counts as present for as
                // long as it stays in the list.
                if (_items[i].Id == effectId && (_items[i].EndsAt == 0f || _items[i].EndsAt > Time.time)) return true;
            }
            return false;
        }

        public void Apply(EffectListPacket packet)
        {
            Flags = packet.Flags;
            // A speed factor at or below 0.05 is read as 1.
            SpeedFactor = packet.SpeedFactor > 0.05f ? packet.SpeedFactor : 1f;
            Apply(packet.Entries);
        }

        /// <summary>Replace with the server's authoritative list.</summary>
        public void Apply(List<ActiveEffectEntry> entries)
        {
            // The whole list is replaced. _pinnedTip is kept, so it then points at whatever entry
            // sits at that index in the new list; a null list leaves none.
            _items.Clear();
            if (entries == null)
            {
                return;
            }
            foreach (ActiveEffectEntry entry in entries)
            {
                _items.Add(new Item
                {
                    Id = entry.EffectId,
                    EndsAt = entry.SecondsLeft == 0 ? 0f : Time.time + entry.SecondsLeft,
                    Stacks = entry.Stacks,
                    Absorb = entry.AbsorbLeft
                });
            }
        }

        /// <summary>Drop every effect, potion and flag at once.</summary>
        public void Clear()
        {
            _items.Clear();
            _pinnedTip = -1;
            _boostEndsAt = 0f;
            _boostTip = false;
            _damageEndsAt = 0f;
            _damageTip = false;
            Flags = 0;
            SpeedFactor = 1f;
        }

        /// <summary>
        /// One effect as received. EndsAt is absolute Time.time, or 0 for no expiry.
        /// </summary>
        private struct Item
        {
            public int Id;
            public float EndsAt;
            public int Stacks;
            public int Absorb;
        }

        /// <summary>
        /// Set on every Tick: zero size at the line's origin when nothing is drawn, otherwise the
        /// span of the chips drawn.
        /// </summary>
        public Rect Bounds { get; private set; }

        public void Build(Transform parent, Transform tips, string name)
        {
            _band = new WorldBand(UiPlace.Child(parent, name));
            // Each region added in a frame calls Press with its code when clicked.
            _hits = new UiHits(parent, name + "Hits", Press);
            _tipBand = new WorldBand(UiPlace.Child(tips, name + "Tip"));
        }

        private void Press(int code)
        {
            if (code == BoostCode)
            {
                _boostTip = !_boostTip;
                return;
            }
            if (code == DamageCode)
            {
                _damageTip = !_damageTip;
                return;
            }
            // Clicking the pinned chip again unpins it; clicking another effect moves the pin
            // there.
            _pinnedTip = _pinnedTip == code ? -1 : code;
        }

        private bool _boostTip;
        private bool _damageTip;
        private string _queuedTip;
        private Rect _queuedTipLine;

        /// <summary>Draw effect chips from the layout bar; tooltips draw later on the front canvas.</summary>
        public void Tick(bool visible, Rect line)
        {
            _band.Begin();
            _hits.Begin();
            _tipBand.Begin();
            // The queued tip is cleared every frame, so a tooltip shows only while something
            // queues it again.
            _queuedTip = null;
            Bounds = new Rect(line.x, line.y, 0f, 0f);
            if (visible && HasAny)
            {
                Draw(line);
            }
            DrawTips();
            _band.End();
            _hits.End();
            _tipBand.End();
        }

        private void Draw(Rect line)
        {
            _mouse = HudPaint.Mouse;
            var catalog = SkillCatalogs.Effects;
            int hovered = -1;
            float x = line.x;
            // Potion chips come first and are not checked against the line's width; effect chips
            // follow from where they end.
            x += DrawBoost(line);
            x += DrawDamageBoost(line, x);
            for (int i = 0; i < _items.Count; i++)
            {
                Item item = _items[i];
                // Expired entries are skipped but stay in the list, and hit codes remain list
                // indices, so a skipped entry leaves a gap in the codes.
                if (item.EndsAt > 0f && Time.time >= item.EndsAt)
                {
                    continue;
                }
                EffectDefinition def = null;
                if (catalog != null)
                {
                    catalog.TryGet(item.Id, out def);
                }
                Sprite icon = def != null && def.IconId > 0 ? ArtLibrary.Sprite("Icon/State", def.IconId) : null;
                // Icon chips are square, with a side of at least 18; chips without an icon are
                // ChipWidth wide and a little shorter than the line.
                float size = Mathf.Max(18f, line.height + 4f);
                Rect rect = icon != null ? new Rect(x, line.y, size, size) : new Rect(x, line.y + 1f, ChipWidth, line.height - 2f);
                // Stops at the first chip that would pass the line's right edge, so every later
                // effect goes undrawn that frame.
                if (rect.xMax > line.x + line.width)
                {
                    break;
                }
                // An effect with no known definition is tinted as a buff.
                Chip(rect, icon != null ? "" : Label(def, item), def == null || def.IsBuff ? BuffTint : DebuffTint);
                if (icon != null)
                {
                    // Stacks or seconds left in the icon's bottom-right corner.
                    Rect iconRect = new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f);
                    _band.Image(ItemView.IconFit(iconRect, icon, BoxPad), icon, Color.white);
                    // More than one stack shows the stack count; otherwise a timed effect shows
                    // whole seconds left, rounded up; an untimed single effect shows nothing.
                    string v = item.Stacks > 1 ? "×" + item.Stacks : (item.EndsAt > 0f ? Mathf.CeilToInt(item.EndsAt - Time.time).ToString() : "");
                    if (v.Length > 0)
                    {
                        Rect right = new Rect(rect.x, rect.y, rect.width - 1f, rect.height);
                        // A black copy offset by 1 pixel is drawn first as a shadow under the
                        // white text.
                        _band.Text(new Rect(right.x + 1f, right.y + 1f, right.width, right.height), v, TimeFont, Color.black, TextAlignmentOptions.BottomRight);
                        _band.Text(right, v, TimeFont, Color.white, TextAlignmentOptions.BottomRight);
                    }
                }
                if (rect.Contains(_mouse))
                {
                    hovered = i;
                }
                _hits.Add(rect, i);
                x += rect.width + ChipGap;
            }
            // The width runs to the last chip, without its trailing gap: two 96-wide chips from x
            // 0 leave x at 198, giving 195. With nothing drawn it clamps to 0.
            Bounds = new Rect(line.x, line.y, Mathf.Max(0f, x - ChipGap - line.x),
                Mathf.Max(18f, line.height + BoxPad));
            // A pin beyond the end of a shorter list is dropped.
            if (_pinnedTip >= _items.Count)
            {
                _pinnedTip = -1;
            }
            // A hovered chip's tooltip takes the place of the pinned one.
            int detail = hovered >= 0 ? hovered : _pinnedTip;
            if (detail >= 0 && detail < _items.Count)
            {
                DrawTip(line, _items[detail], catalog);
            }
        }

        private static string Label(EffectDefinition def, Item item)
        {
            // Names longer than 11 characters are cut to 10 and an ellipsis.
            string name = def != null ? def.Name : Loc.T("Hiệu ứng");
            if (name.Length > MaxNameLength)
            {
                name = name.Substring(0, 10) + "…";
            }
            string text = name;
            if (item.Stacks > 1)
            {
                text += " ×" + item.Stacks;
            }
            if (item.EndsAt > 0f)
            {
                text += " " + Mathf.CeilToInt(item.EndsAt - Time.time) + "s";
            }
            return text;
        }

        /// <summary>
        /// Only one tooltip is kept per frame: a later call replaces an earlier one, so an effect
        /// tooltip takes the place of a potion tooltip queued before it.
        /// </summary>
        private void QueueTip(Rect line, string text)
        {
            _queuedTip = text;
            _queuedTipLine = line;
        }

        private void DrawTips()
        {
            if (string.IsNullOrEmpty(_queuedTip))
            {
                return;
            }
            // Measured at TipWidth less 8, then padded on both sides; the box adds one more BoxPad
            // below the text.
            float textHeight = Mathf.Ceil(_tipBand.Height(_queuedTip, TipFont, TipWidth - 8f)) + BoxPad * 2f;
            // Below the chip line; drawn after all sprites so icons never cover the words.
            Rect box = new Rect(_queuedTipLine.x, _queuedTipLine.yMax + 2f, TipWidth, textHeight + BoxPad);
            _tipBand.Sliced(box, UiSprites.Box, Color.white);
            _tipBand.Sliced(box, UiSprites.Box, Color.white);
            _tipBand.Text(new Rect(box.x + BoxPad, box.y + BoxPad, box.width - BoxPad * 2f, box.height - BoxPad * 2f),
                _queuedTip, TipFont, HudPaint.SkinText, TextAlignmentOptions.TopLeft, null, true);
        }

        private void DrawTip(Rect line, Item item, EffectCatalog catalog)
        {
            EffectDefinition def = null;
            if (catalog != null)
            {
                catalog.TryGet(item.Id, out def);
            }
            // Effects without a catalog entry get no tooltip.
            if (def == null)
            {
                return;
            }
            string text = def.Name + (def.IsBuff ? Loc.T("  (có lợi)") : Loc.T("  (bất lợi)"));
            if (!string.IsNullOrEmpty(def.Description))
            {
                text += "\n" + def.Description;
            }
            // The remaining shield amount appears only while it is above zero.
            if (item.Absorb > 0)
            {
                text += Loc.T("\nKhiên còn hút: ") + item.Absorb;
            }
            if (item.EndsAt > 0f)
            {
                text += Loc.T("\nCòn ") + Mathf.CeilToInt(item.EndsAt - Time.time) + Loc.T(" giây");
            }
            QueueTip(line, text);
        }
    }
}
