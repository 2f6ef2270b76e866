using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Pets;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.World
{
    /// <summary>The stat-line side of ItemView, split out to keep that file readable.</summary>
    public static class ItemStatsText
    {
        private static Dictionary<ushort, WeaponDefinition> _weaponsById;
        private static Dictionary<ushort, GoodsDefinition> _goodsById;

        /// <summary>The owned-item block of the inventory tooltip: stat lines first,
        /// then the level / class requirement, the upgrade hint and the price.</summary>
        public static void Append(SlotView slot, List<string> lines, bool inspect = false)
        {
            if (lines == null || slot.IsEmpty) return;
            AppendBaseStats(slot, lines, inspect);
            int need = RequiredLevel(slot);
            // Zero covers goods, an unknown id and no requirement alike; none of them gets a line.
            if (need > 0) lines.Add(Loc.T("Cấp yêu cầu ") + need);
            string Tier = TierHint(slot);
            if (Tier != null) lines.Add(Tier);
            // The tier hint still shows when inspecting; only the price and trade lines are
            // withheld.
            if (inspect) return;       // the other hero's tooltips show no personal data

            long price = Price(slot);
            if (price > 0) lines.Add(Loc.T("Giá bán ") + Money.Format(price));
            AppendBindLines(slot, lines);
        }

        /// <summary>Just the stat block, the lines shared with the shop, chamber
        /// and trade tooltips.</summary>
        public static void AppendBaseStats(SlotView slot, List<string> lines, bool inspect = false)
        {
            if (lines == null || slot.IsEmpty) return;
            if (slot.Kind == ItemKind.Armor)
            {
                ItemDefinition armour = Armor(slot.Id);
                if (armour == null) return;
                // Defence is always listed, even at zero. Every other armour stat is left out at
                // zero.
                lines.Add(Loc.T("Phòng thủ ") + armour.Defense);
                AppendResistances(armour.Resistances, lines);
                AppendBonus(lines, "HP", armour.Hp);
                AppendBonus(lines, "MP", armour.Mp);
                AppendBonus(lines, Loc.T("Sức mạnh"), armour.Strength);
                AppendBonus(lines, Loc.T("Nhanh nhẹn"), armour.Agility);
                AppendBonus(lines, Loc.T("Thể lực"), armour.Stamina);
                AppendBonus(lines, Loc.T("Trí tuệ"), armour.Intellect);
                AppendBonus(lines, Loc.T("Tinh thần"), armour.Spirit);
                AppendBonus(lines, Loc.T("May mắn"), armour.Lucky);
                AppendBonus(lines, Loc.T("Bậc chí mạng"), armour.PhysicalCriticalLevel);
                AppendBonus(lines, Loc.T("Bậc chí mạng phép"), armour.MagicCriticalLevel);
                AppendBonus(lines, Loc.T("Bậc chính xác"), armour.HitLevel);
                AppendBonus(lines, Loc.T("Bậc né"), armour.DuckLevel);
                AppendPercent(lines, Loc.T("Sát thương vật lý"), armour.PhysicalDamagePercent);
                AppendPercent(lines, Loc.T("Sát thương phép"), armour.MagicDamagePercent);
                if (armour.Type != null) lines.Add(Loc.T("Loại giáp: ") + armour.Type.DisplayName);
            }
            else if (slot.Kind == ItemKind.Weapon)
            {
                WeaponDefinition weapon = Weapon(slot.Id);
                if (weapon == null) return;
                lines.Add(Loc.T("Sát thương ") + weapon.MinAttack + "–" + weapon.MaxAttack);
                if (weapon.MagicMaxDamage > 0)
                    lines.Add(Loc.T("Sát thương phép ") + weapon.MagicMinDamage + "–" + weapon.MagicMaxDamage);
                // Range and tempo are left out of another hero's tooltip.
                if (!inspect)
                    lines.Add(Loc.T("Tầm đánh ") + weapon.AttackRange.ToString("0.#")
                        + Loc.T("  ·  nhịp ") + weapon.ImmobilityTime.ToString("0.#") + "s");
                AppendBonus(lines, Loc.T("Sức mạnh"), weapon.Strength);
                AppendBonus(lines, Loc.T("Nhanh nhẹn"), weapon.Agility);
                AppendBonus(lines, Loc.T("Thể lực"), weapon.Stamina);
                AppendBonus(lines, Loc.T("Trí tuệ"), weapon.Intellect);
                AppendBonus(lines, Loc.T("Tinh thần"), weapon.Spirit);
                AppendBonus(lines, Loc.T("May mắn"), weapon.Lucky);
                AppendBonus(lines, Loc.T("Bậc chí mạng"), weapon.PhysicalCriticalLevel);
                AppendBonus(lines, Loc.T("Bậc chí mạng phép"), weapon.MagicCriticalLevel);
            }
            else if (slot.Kind == ItemKind.Goods)
            {
                GoodsDefinition goods = Goods(slot.Id);
                if (goods == null) return;
                if (!string.IsNullOrEmpty(goods.Description)) lines.Add(goods.Description);
                if (goods.StackSize > 1) lines.Add(Loc.T("Xếp chồng tối đa ") + goods.StackSize);
            }
        }

        public static int RequiredLevel(SlotView slot)
        {
            if (slot.Kind == ItemKind.Armor) { ItemDefinition a = Armor(slot.Id); return a == null ? 0 : a.NeedLevel; }
            if (slot.Kind == ItemKind.Weapon) { WeaponDefinition w = Weapon(slot.Id); return w == null ? 0 : w.NeedLevel; }
            return 0;
        }

        public static long Price(SlotView slot)
        {
            if (slot.Kind == ItemKind.Armor) { ItemDefinition a = Armor(slot.Id); return a == null ? 0 : a.Price; }
            if (slot.Kind == ItemKind.Weapon) { WeaponDefinition w = Weapon(slot.Id); return w == null ? 0 : w.Price; }
            if (slot.Kind == ItemKind.Goods) { GoodsDefinition g = Goods(slot.Id); return g == null ? 0 : g.Price; }
            return 0;
        }

        /// <summary>The trade rule shared by weapons and goods, with the same fixed
        /// Vietnamese the client's item_equip_by_* tooltips use.</summary>
        public static void AppendBindLines(SlotView slot, List<string> lines)
        {
            // Armour adds no trade lines; only weapons carry a bind type.
            if (slot.Kind == ItemKind.Weapon)
            {
                WeaponDefinition w = Weapon(slot.Id);
                if (w == null) return;
                if (w.Bind == BindType.Acquire) lines.Add(Loc.T("Khoá khi nhặt"));
                else if (w.Bind == BindType.Equip) lines.Add(Loc.T("Khoá khi mặc"));
                if (!w.Exchangeable) lines.Add(Loc.T("Không trao đổi được"));
            }
            else if (slot.Kind == ItemKind.Goods)
            {
                GoodsDefinition g = Goods(slot.Id);
                if (g != null && !g.Exchangeable) lines.Add(Loc.T("Không trao đổi được"));
            }
        }

        /// <summary>Who can wield this: an armour is worn by the classes its armour
        /// type allows; a weapon, by the roles that can hold its type.
        /// An EMPTY string means the data offers nothing to say, so the caller
        /// draws no line rather than an empty one.</summary>
        public static string RolesFor(SlotView slot)
        {
            if (slot.Kind == ItemKind.Armor) return ClassesFor(Armor(slot.Id));
            if (slot.Kind != ItemKind.Weapon) return "";
            WeaponDefinition weapon = Weapon(slot.Id);
            // An unloaded catalog or an unknown weapon gives empty, so the caller skips the line.
            if (weapon == null || !IdCatalog.IsLoaded) return "";
            IdCatalog ids = IdCatalog.Current;
            IReadOnlyList<RoleDefinition> roles = ids.AllRoles();
            var names = new List<string>();
            for (int i = 0; i < roles.Count; i++)
            {
                if (ids.CanHoldWeapon(roles[i].Role, roles[i].BaseClass, weapon.Type.Type))
                    names.Add(roles[i].DisplayName);
            }
            // "No class" and "every class" are spelled out rather than listing nothing or every
            // role.
            if (names.Count == 0) return Loc.T("không phái nào");
            if (names.Count == roles.Count) return Loc.T("Mọi phái");
            return string.Join(", ", names.ToArray());
        }

        /// <summary>Which classes can wear this piece: the empty set (an older row)
        /// allows them all, and the result is spelled the way the tooltip spells it.</summary>
        private static string ClassesFor(ItemDefinition armour)
        {
            // A missing armour or type also answers "all classes". This runs before the catalog
            // test, so these rows get an answer even before IdCatalog loads.
            if (armour == null || armour.Type == null || armour.Type.BaseClasses.Count == 0)
                return Loc.T("Mọi phái");
            // Empty tells the caller to draw no class line.
            if (!IdCatalog.IsLoaded) return "";
            IdCatalog ids = IdCatalog.Current;
            IReadOnlyList<IdEntry<BaseClassId>> classes = ids.BaseClasses.All();
            var names = new List<string>();
            for (int i = 0; i < classes.Count; i++)
            {
                if (armour.Type.Allows(ids, classes[i].Id)) names.Add(classes[i].DisplayName);
            }
            if (names.Count == 0) return Loc.T("không phái nào");
            if (names.Count == classes.Count) return Loc.T("Mọi phái");
            return string.Join(", ", names.ToArray());
        }

        private static void AppendBonus(List<string> lines, string label, int value)
        {
            // Positive values get an explicit "+", and negatives keep their own "-", so 5 reads
            // "+5" and -3 reads "-3". Zero adds no line.
            if (value != 0) lines.Add(label + " " + (value > 0 ? "+" : "") + value);
        }

        /// <summary>The top-tier hint: only a TruyenThuyet piece of level 75 or more
        /// gets one. Null when the item is not that tier or its exchange family is
        /// too small.</summary>
        public static string TierHint(SlotView slot)
        {
            // Both catalogs must be loaded because the exchange family lookup reads both.
            if (slot.IsEmpty || !WeaponCatalog.IsLoaded || !ItemCatalog.IsLoaded) return null;
            string quality = null;
            int need = 0;
            if (slot.Kind == ItemKind.Armor)
            {
                ItemDefinition a = Armor(slot.Id);
                if (a != null) { quality = a.Quality.Key; need = a.NeedLevel; }
            }
            else if (slot.Kind == ItemKind.Weapon)
            {
                WeaponDefinition w = Weapon(slot.Id);
                if (w != null) { quality = w.Quality.Key; need = w.NeedLevel; }
            }
            // A null quality (goods, or an unknown id) fails this test, so goods never get a hint.
            if (quality != "TruyenThuyet" || need < 75) return null;
            List<ExchangeTier> Tiers = MaterialExchange.TiersOf(
                slot.Kind, slot.Id, quality, WeaponCatalog.Current, ItemCatalog.Current);
            // A family of one has no higher tier to point to.
            if (Tiers.Count < 2) return null;
            // The last entry counts as the top tier. Any other member gets the hint on how to
            // reach it, and the last one is told it is already there.
            return Tiers[Tiers.Count - 1].ItemId != slot.Id
                ? Loc.T("Bậc chỉ số cao nhất chỉ có khi ghép món bậc kề cao nhất với Mảnh Thần Binh ở Thợ Rèn (tab Thần Binh).")
                : Loc.T("Bậc chỉ số CAO NHẤT (ghép Thần Binh).");
        }

        private static void AppendPercent(List<string> lines, string label, double value)
        {
            // Only positive percentages show, unlike AppendBonus, which shows negatives too. The
            // number is formatted invariantly and then given a decimal comma: 12.5 becomes
            // "+12,5%", 7 becomes "+7%".
            if (value > 0)
                lines.Add(label + " +" + value.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',') + "%");
        }

        private static void AppendResistances(MagicResistances resistances, List<string> lines)
        {
            AppendBonus(lines, Loc.T("Kháng Thần Thánh"), resistances.Sanctity);
            AppendBonus(lines, Loc.T("Kháng Ám Ảnh"), resistances.Umbra);
            AppendBonus(lines, Loc.T("Kháng Băng"), resistances.Water);
            AppendBonus(lines, Loc.T("Kháng Hoả"), resistances.Fire);
            AppendBonus(lines, Loc.T("Kháng Thổ"), resistances.Soil);
        }

        /// <summary>
        /// Armour uses the catalog's own lookup with no local index, so ForgetIndexes has nothing
        /// to clear for it.
        /// </summary>
        public static ItemDefinition Armor(ushort id)
            => ItemCatalog.IsLoaded && ItemCatalog.Current.TryGetById(id, out ItemDefinition a) ? a : null;

        public static WeaponDefinition Weapon(ushort id)
        {
            // No index is built before the catalog loads, so an early call can't freeze an empty
            // table.
            if (!WeaponCatalog.IsLoaded) return null;
            // Built on the first lookup after the catalog loads and kept until ForgetIndexes runs.
            // A reload without that call leaves lookups returning the old entries. Rows sharing an
            // id keep the later one.
            if (_weaponsById == null)
            {
                var byId = new Dictionary<ushort, WeaponDefinition>();
                IReadOnlyList<WeaponDefinition> all = WeaponCatalog.Current.All();
                for (int i = 0; i < all.Count; i++) byId[all[i].Id] = all[i];
                _weaponsById = byId;
            }
            return _weaponsById.TryGetValue(id, out WeaponDefinition w) ? w : null;
        }

        public static GoodsDefinition Goods(ushort id)
        {
            if (!GoodsCatalog.IsLoaded) return null;
            if (_goodsById == null)
            {
                var byId = new Dictionary<ushort, GoodsDefinition>();
                IReadOnlyList<GoodsDefinition> all = GoodsCatalog.Current.All();
                for (int i = 0; i < all.Count; i++) byId[all[i].Id] = all[i];
                _goodsById = byId;
            }
            return _goodsById.TryGetValue(id, out GoodsDefinition g) ? g : null;
        }

        /// <summary>Catalogs replace their entries every time they re-load, so the
        /// lookup tables have to rebuild on that event.</summary>
        public static void ForgetIndexes()
        {
            _weaponsById = null;
            _goodsById = null;
        }
    }

    /// <summary>
    /// Draws one item as its quality colour, with a hover tooltip and a click /
    /// right-click callback. This is the shape the merchant, inventory, chamber
    /// and exchange grids all want.
    /// </summary>
    public static class ItemView
    {
        public static readonly Color SelectedTint = new Color(0.4f, 0.8f, 1f);

        private static readonly Color GemChipped = new Color(0.3f, 0.62f, 1f);
        private static readonly Color GemSuccess = new Color(1f, 0.82f, 0.3f);
        private static readonly Color GemFlash = Color.white;
        private static GUIStyle _cellStyle;
        // How long the gem dots take to lap one cell.
        private const float GemLapSeconds = 270f / 60f;
        private const int GemsPerStreak = 3;
        private const int GemTrail = 12;
        private const float GemTrailStep = 3f;
        private const float GemDotHead = 14f;
        private const float GemDotTail = 6f;
        private static GUIStyle _countStyle;
        private static Texture2D _cross;

        /// <summary>The item's quality colour, the default for every grid.</summary>
        public static Color QualityColor(SlotView slot)
        {
            ItemQuality quality = QualityOf(slot);
            // A missing or unparsable colour string falls back to white, the same as no quality.
            return quality == null ? Color.white
                : ColorUtility.TryParseHtmlString(quality.Color, out Color c) ? c : Color.white;
        }

        /// <summary>The quality tint that every grid shares: empty cells fade.</summary>
        public static Color SlotTint(SlotView slot)
        {
            return slot.IsEmpty
                ? new Color(1f, 1f, 1f, 0.45f)
                : QualityColor(slot);
        }

        public static GUIStyle CellStyle
        {
            get
            {
                // Created on first use because GUI.skin can only be read inside OnGUI.
                if (_cellStyle == null)
                    _cellStyle = new GUIStyle(GUI.skin.button) { fontSize = 12, wordWrap = true };
                return _cellStyle;
            }
        }

        /// <summary>Draws a cell and returns whether it was left-clicked.</summary>
        public static bool DrawCell(Rect rect, SlotView slot, bool clickable = true,
            bool selected = false, string emptyLabel = "", float alpha = 1f)
        {
            // GUI.color is shared by every later draw call, so it is restored before returning.
            Color prev = GUI.color;
            // The selection colour replaces only the frame tint. The inner wash below still uses
            // the quality colour.
            Color c = selected ? SelectedTint : SlotTint(slot);
            // Multiplies rather than sets, so an empty cell's 0.45 survives a lower alpha.
            c.a *= alpha;
            GUI.color = c;
            Sprite icon = slot.IsEmpty ? null : Icon(slot);
            // With an icon the cell is the picture alone; the name only stands in
            // for one, the same way the client draws either a rect or a sprite.
            string label = slot.IsEmpty ? emptyLabel : icon != null ? "" : ShortName(slot);
            bool clicked = false;
            // Only the button reports clicks. A Box draws the same cell but leaves clicked false.
            if (clickable)
                clicked = GUI.Button(rect, label, CellStyle);
            else
                GUI.Box(rect, label, CellStyle);
            // A second quality tint, a hair inside the cell border.
            if (!slot.IsEmpty)
            {
                Color q = QualityColor(slot);
                GUI.color = new Color(q.r, q.g, q.b, 0.38f * alpha);
                GUI.DrawTexture(new Rect(rect.x + 3, rect.y + 3, rect.width - 6, rect.height - 6),
                    Texture2D.whiteTexture);
            }
            if (icon != null)
            {
                GUI.color = new Color(1f, 1f, 1f, alpha);
                // A little more inset than the frame: an icon touching the cell edges
                // reads as cramped rather than artistic.
                DrawIcon(rect, icon, Mathf.Max(4f, rect.width * 0.17f));
                if (slot.Kind == ItemKind.Goods && slot.Quantity > 1)
                {
                    GUI.color = new Color(1f, 1f, 1f, alpha);
                    var countR = new Rect(rect.x + 2, rect.yMax - 16, rect.width - 5, GemDotHead);
                    GUI.color = new Color(0f, 0f, 0f, 0.85f * alpha);
                    // A black copy one pixel down and right sits under the white one, so the count
                    // stays legible on bright icons.
                    GUI.Label(new Rect(countR.x + 1, countR.y + 1, countR.width, countR.height),
                        slot.Quantity.ToString(), CountStyle);
                    GUI.color = new Color(1f, 1f, 1f, alpha);
                    GUI.Label(countR, slot.Quantity.ToString(), CountStyle);
                }
            }
            // The gem dots ride the cell border, so a carved item shows them even
            // without a tooltip being held over the cell.
            if (!slot.IsEmpty && slot.Gems != 0)
                DrawGems(rect, slot.Gems, alpha);
            // Drawn last, so the cross lies over the icon, the count and the gem dots.
            if (slot.LooksBroken)
                DrawCross(rect);
            GUI.color = prev;
            return clicked;
        }

        /// <summary>Draws the carved record's gem dots around a cell's border: one
        /// dot rides for every three gems, white for flashed ones, gold for
        /// successful ones and blue for chipped ones. `gems` is the item's packed
        /// gem field. The position follows `Time.unscaledTime`, so `Time.timeScale`
        /// does not slow it down.
        /// </summary>
        public static void DrawGems(Rect rect, ushort gems, float alpha = 1f)
        {
            // IMGUI calls this for layout and input events too. Drawing only counts in Repaint,
            // and leaving early skips the whole loop.
            if (gems == 0 || Event.current.type != EventType.Repaint) return;
            int flash = GemPack.Flash(gems);
            int success = GemPack.Success(gems);
            int chipped = GemPack.Chipped(gems);
            int total = flash + success + chipped;
            // One dot for every started group of three gems, rounding up: 7 gems give 3 dots, 3
            // gems give 1, and a field whose counts sum to zero draws nothing.
            int dots = (total + GemsPerStreak - 1) / GemsPerStreak;
            if (dots == 0) return;
            // Drawn inside the cell, a hair in from the border the dots ride.
            var lap = new Rect(rect.x + 1, rect.y + 1, rect.width - 2, rect.height - 2);
            float circuit = (lap.width + lap.height) * 2;
            // The fraction of the current lap, turned into a distance along the border. A lap
            // takes 4.5 s, so on a 248-px circuit the first dot reaches 124 px, the bottom-right
            // corner, at 2.25 s.
            float at = Mathf.Repeat(Time.unscaledTime / GemLapSeconds, 1) * circuit;
            float spacing = circuit / dots;
            // Trail length in steps. It is capped so a trail covers at most 60% of the spacing and
            // stops short of the next dot. A 64-px cell has a 248-px circuit, so 3 dots sit 82.7
            // px apart, giving 16 steps, clamped to 12. With 10 dots the trail is 4 steps.
            int gap = Mathf.Clamp((int)(spacing * 0.6f / GemTrailStep), 1, GemTrail);
            for (int stone = 0; stone < dots; stone++)
            {
                // The index of the last gem in this dot's group. Gems count as flash first, then
                // success, then chipped, so a mixed group takes the colour of its last gem. With 2
                // flash, 4 success and 1 chipped, the three dots come out gold, gold, blue.
                int heads = Mathf.Min((stone + 1) * GemsPerStreak, total) - 1;
                Color span = heads < flash ? GemFlash
                    : heads < flash + success ? GemSuccess
                    : GemChipped;
                float head = at + stone * spacing;
                // Tail first and head last, so the largest, brightest dot is painted over its own
                // trail.
                for (int step = gap - 1; step >= 0; step--)
                {
                    // The alpha below is fade squared, so the trail fades out faster than it
                    // shrinks.
                    float fade = 1f - (float)step / gap;   // 1 at the head, 0 at the tail
                    float size = Mathf.Lerp(GemDotTail, GemDotHead, fade);
                    // Repeat wraps trail points that fall behind the start onto the end of the
                    // border, which keeps s inside [0, circuit) as BorderPoint needs.
                    UiShape.Dot(BorderPoint(lap, Mathf.Repeat(head - step * GemTrailStep, circuit)),
                        size, new Color(span.r, span.g, span.b, fade * fade * alpha));
                }
            }
        }

        /// <summary>s pixels along the rectangle's border, starting from its top-left
        /// corner and walking clockwise.</summary>
        private static Vector2 BorderPoint(Rect rect, float s)
        {
            // s must lie in [0, perimeter). A value past the last side is not clamped and lands
            // above the top-left corner. Clockwise holds because GUI y grows downward.
            if (s < rect.width) return new Vector2(rect.x + s, rect.y);
            s -= rect.width;
            if (s < rect.height) return new Vector2(rect.xMax, rect.y + s);
            s -= rect.height;
            if (s < rect.width) return new Vector2(rect.xMax - s, rect.yMax);
            s -= rect.width;
            return new Vector2(rect.x, rect.yMax - s);
        }

        private static GUIStyle CountStyle
        {
            get
            {
                if (_countStyle == null)
                    _countStyle = new GUIStyle(UiSkin.Get().label)
                    {
                        fontSize = 12,
                        alignment = TextAnchor.LowerRight,
                        padding = new RectOffset()
                    };
                return _countStyle;
            }
        }

        /// <summary>The catalog sprite this item wears (the client's `s_icon`),
        /// or null when neither the entry nor the art provides one.</summary>
        public static Sprite Icon(SlotView slot)
        {
            int icon = 0;
            if (slot.Kind == ItemKind.Armor)
            {
                ItemDefinition a = ItemStatsText.Armor(slot.Id);
                if (a != null) icon = a.IconId;
            }
            else if (slot.Kind == ItemKind.Weapon)
            {
                WeaponDefinition w = ItemStatsText.Weapon(slot.Id);
                if (w != null) icon = w.IconId;
            }
            else if (slot.Kind == ItemKind.Goods)
            {
                GoodsDefinition g = ItemStatsText.Goods(slot.Id);
                if (g != null) icon = g.IconId;
            }
            return icon <= 0 ? null : ArtLibrary.Sprite("Icon/Item", icon);
        }

        /// <summary>Draws a sprite the way the client stretches `s_icon` into a
        /// slot: aspect kept, centred, with a small margin. Icons are icons, not
        /// picture cards at full bleed (btnshop.gd 'stretch_mode').</summary>
        public static void DrawIcon(Rect rect, Sprite icon, float inset = 4f)
        {
            if (icon == null) return;
            Texture2D tex = icon.texture;
            Rect uv = icon.textureRect;
            // textureRect is in pixels, while DrawTextureWithTexCoords takes 0–1 coordinates. This
            // way an atlas sprite draws only its own region of the shared texture.
            var coords = new Rect(uv.x / tex.width, uv.y / tex.height,
                uv.width / tex.width, uv.height / tex.height);
            GUI.DrawTextureWithTexCoords(IconFit(rect, icon, inset), tex, coords);
        }

        /// <summary>The rect an icon occupies, so overlays can share the
        /// picture's footprint.</summary>
        public static Rect IconFit(Rect rect, Sprite icon, float inset = 4f)
        {
            var area = new Rect(rect.x + inset, rect.y + inset,
                rect.width - inset * 2, rect.height - inset * 2);
            Rect uv = icon.textureRect;
            // The smaller ratio fits the whole sprite with its aspect kept, scaling up as well as
            // down. A 32×48 sprite in a 56×56 area scales by 1.167 to about 37×56, centred.
            float scale = Mathf.Min(area.width / uv.width, area.height / uv.height);
            float w = uv.width * scale, h = uv.height * scale;
            return new Rect(0, 0, w, h) { center = area.center };
        }

        public static void DrawCross(Rect rect)
        {
            Color prev = GUI.color;
            GUI.color = new Color(0.85f, 0.2f, 0.2f, 0.85f);
            // A 64-px cell gives a 9-px pad; below about 29 px the pad stays at 4.
            float pad = Mathf.Max(4f, rect.width * 0.14f);
            GUI.DrawTexture(new Rect(rect.x + pad, rect.y + pad,
                    rect.width - pad * 2, rect.height - pad * 2),
                CrossTexture(), ScaleMode.StretchToFill);
            GUI.color = prev;
        }

        /// <summary>A red X as a soft antialiased two-bar band, the same trick as
        /// UiShape.Dot: flat 1-pixel diagonals read as rasterised rather than
        /// drawn, and never came out even either way.</summary>
        private static Texture2D CrossTexture()
        {
            if (_cross != null) return _cross;
            // HideAndDontSave keeps the texture out of saving and out of unused-asset unloading.
            // It is built once and reused through _cross.
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            _cross = tex;
            var pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Both diagonals of a 64-px square, scaled to its side.
                    float d = Mathf.Min(Mathf.Abs(x - y), Mathf.Abs(x + y - 63))
                        * Mathf.Sqrt(0.5f);
                    // Fully opaque within 2.7 px of a diagonal and clear at 3.7 px, so each bar is
                    // about 7 px wide with a one-pixel soft edge.
                    float edge = Mathf.Clamp01(3.7f - d);   // a band a few pixels wide, soft edge
                    // The texture is white and carries only alpha. DrawCross supplies the red
                    // through GUI.color.
                    pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(edge * 255));
                }
            }
            _cross.SetPixels32(pixels);
            // No mipmaps, and the CPU copy is released. After this the pixels can't be read or
            // rewritten, so a different cross needs a new texture.
            _cross.Apply(false, true);
            return _cross;
        }

        /// <summary>The quality key, or empty for an empty slot.</summary>
        public static string QualityKey(SlotView slot)
        {
            ItemQuality quality = slot.IsEmpty ? null : QualityOf(slot);
            // Empty slots and unknown ids both give "", never null.
            return quality == null ? "" : quality.Key;
        }

        private static ItemQuality QualityOf(SlotView slot)
        {
            if (slot.Kind == ItemKind.Armor)
            {
                ItemDefinition a = ItemStatsText.Armor(slot.Id);
                return a == null ? null : a.Quality;    // quality lives on the definition
            }
            if (slot.Kind == ItemKind.Weapon)
            {
                WeaponDefinition w = ItemStatsText.Weapon(slot.Id);
                return w == null ? null : w.Quality;
            }
            if (slot.Kind == ItemKind.Goods)
            {
                GoodsDefinition g = ItemStatsText.Goods(slot.Id);
                return g == null ? null : PetGoodsLook.Quality(g);
            }
            return null;
        }

        /// <summary>Full name for a tooltip.</summary>
        public static string FullName(SlotView slot)
        {
            if (slot.IsEmpty) return "";
            if (slot.Kind == ItemKind.Armor) { ItemDefinition a = ItemStatsText.Armor(slot.Id); if (a != null) return a.DisplayName; }
            else if (slot.Kind == ItemKind.Weapon) { WeaponDefinition w = ItemStatsText.Weapon(slot.Id); if (w != null) return w.DisplayName; }
            else if (slot.Kind == ItemKind.Goods) { GoodsDefinition g = ItemStatsText.Goods(slot.Id); if (g != null) return g.DisplayName; }
            // An id the catalogs don't know shows as "#" and its number, so the cell still has a
            // label.
            return "#" + slot.Id;
        }

        /// <summary>Short name for a cell: goods show their quantity, and a name
        /// too long for the cell is cut with an ellipsis.</summary>
        public static string ShortName(SlotView slot)
        {
            if (slot.IsEmpty) return "";
            string name = FullName(slot);
            if (slot.Kind == ItemKind.Goods && slot.Quantity > 1)
                name = name + " ×" + slot.Quantity;
            const int max = 16;
            // Names over 16 characters are cut to 15 plus an ellipsis, 16 in all. The "×n" is
            // appended first and counts toward the limit.
            return name.Length <= max ? name : name.Substring(0, max - 1) + "…";
        }

        public static string Description(SlotView slot)
        {
            if (slot.Kind == ItemKind.Armor)
            {
                ItemDefinition a = ItemStatsText.Armor(slot.Id);
                if (a != null) return a.Quality.DisplayName;
            }
            else if (slot.Kind == ItemKind.Weapon)
            {
                WeaponDefinition w = ItemStatsText.Weapon(slot.Id);
                if (w != null) return w.Quality.DisplayName;
            }
            else if (slot.Kind == ItemKind.Goods)
            {
                GoodsDefinition g = ItemStatsText.Goods(slot.Id);
                // The quantity is shown even when it is 1.
                if (g != null) return g.Category.DisplayName + " · " + PetGoodsLook.Quality(g).DisplayName
                    + " · ×" + slot.Quantity;
            }
            return "";
        }

        /// <summary>Stat lines for an item's own data: both hero tooltips and
        /// the pet stat window share it.</summary>
        public static void AppendStats(SlotView slot, List<string> lines, bool inspect = false)
            => ItemStatsText.Append(slot, lines, inspect);

        /// <summary>Slot gem codes as an icon row.</summary>
        public static string Holes(sbyte[] holes)
        {
            return EnhanceText.Gems(holes);
        }

        /// <summary>Catalogs replace their entries every time they re-load, so the
        /// lookup tables have to rebuild on that event.</summary>
        public static void ForgetIndexes()
        {
            // Both indexes drop together; the next Weapon or Goods call rebuilds from the current
            // catalog.
            ItemStatsText.ForgetIndexes();
        }
    }
}
