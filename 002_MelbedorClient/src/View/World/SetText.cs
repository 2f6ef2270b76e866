using System.Collections.Generic;

using Loc = Melbedor.Shared.Localization.Loc;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.World
{
	/// <summary>
	/// Set-item readout for the equipment tooltip and the change messages. Pure over the
	/// catalogue handed in, so it runs in the off-device suite.
	/// </summary>
	public static class SetText
	{
		/// <summary>The mark the tooltip prints before the pieces the character wears.</summary>
		public const string Tick = "✓";

		/// <summary>Set catalogue the pieces resolve against -- empty until the server sends one.</summary>
		public static SetCatalog Catalog
		{
			// Before a catalogue arrives this is the empty one, so callers never see null.
			get { return SetCatalog.IsLoaded ? SetCatalog.Current : SetCatalog.Empty; }
		}

		/// <summary>
		/// Set a slot's armour belongs to, or null for an empty or non-armour slot. Unknown pieces
		/// resolve to null, so a malformed definition never drags bonus text into the tooltip.
		/// </summary>
		public static SetDefinition Of(SetCatalog sets, SlotView slot)
		{
			if (sets == null || slot.IsEmpty || slot.Kind != ItemKind.Armor) return null;
			ItemDefinition item = ItemStatsText.Armor(slot.Id);
			return item == null ? null : sets.SetOf(item.Key);
		}

		/// <summary>
		/// The pieces and bonuses of <paramref name="set"/> as flat lines for the detail panel:
		/// each piece by name, the wearer's with a tick, then every non-zero bonus.
		/// Null <paramref name="worn"/> omits the status rows.
		/// </summary>
		public static SetLines Lines(SetCatalog sets, SetDefinition set, IEnumerable<WornPiece> worn)
		{
			var result = new SetLines();
			if (set == null) return result;

			// Copied once so the enumerable is read a single time.
			var pieces = worn == null ? null : new List<WornPiece>(worn);
			if (pieces == null)
			{
				result.Title = set.DisplayName;
			}
			else
			{
				int worn_ = sets.WornCount(set, pieces);
				// The denominator counts every slot key, not only the slots this set fills. Three
				// pieces worn with six slot keys reads "(3/6)".
				result.Title = set.DisplayName + " (" + worn_ + "/" + SetCatalog.SlotKeys.Count + ")";
				result.Active = sets.ActiveSet(pieces) == set;
			}

			// Rows follow the fixed SlotKeys order, and slots the set has no piece for are
			// skipped.
			for (int s = 0; s < SetCatalog.SlotKeys.Count; s++)
			{
				string slot = SetCatalog.SlotKeys[s];
				string itemKey;
				if (!set.Pieces.TryGetValue(slot, out itemKey)) continue;
				bool won = pieces != null && WornAt(sets, set, pieces, slot);
				result.Pieces.Add(new SetPieceLine
				{
					Text = (won ? Tick + " " : "    ") + PieceName(slot, itemKey),
					Worn = won,
				});
			}

			IReadOnlyList<KeyValuePair<string, int>> bonus = set.Bonus.NonZero();
			for (int b = 0; b < bonus.Count; b++)
				result.Bonus.Add(Label(bonus[b].Key) + " +" + bonus[b].Value);
			return result;
		}

		/// <summary>
		/// Text of a bonus field. Set bonus rides the same StatBlock the character panel reads, so
		/// these keys match BaseStatsView's stat rows.
		/// </summary>
		public static string Label(string field)
		{
			switch (field)
			{
				case "strength": return Loc.T("Sức mạnh");
				case "agility": return Loc.T("Nhanh nhẹn");
				case "stamina": return Loc.T("Thể lực");
				case "intellect": return Loc.T("Trí tuệ");
				case "spirit": return Loc.T("Tinh thần");
				case "lucky": return Loc.T("May mắn");
				case "hp": return "HP";
				case "mp": return "MP";
				case "defense": return Loc.T("Phòng thủ");
				case "physicalCriticalLevel": return Loc.T("Bậc chí mạng");
				case "magicCriticalLevel": return Loc.T("Bậc chí mạng phép");
				case "hitLevel": return Loc.T("Bậc chính xác");
				case "duckLevel": return Loc.T("Bậc né");
				case "sanctity": return Loc.T("Kháng Thần Thánh");
				case "umbra": return Loc.T("Kháng Ám Ảnh");
				case "water": return Loc.T("Kháng Băng");
				case "fire": return Loc.T("Kháng Hoả");
				case "soil": return Loc.T("Kháng Thổ");
				default: return field;
			}
		}

		/// <summary>
		/// Sidebar name of a set: lower-case like the server's own sentence and like the altar's
		/// sockets ("bộ mạ vàng"), so both readouts name the set the same way. English already reads
		/// lower-case, so it passes through untouched.
		/// </summary>
		public static string LowerName(SetDefinition set)
		{
			if (set == null) return "";
			string name = set.DisplayName ?? "";
			if (Loc.Active) return name;
			// "Giáp" becomes "bộ Giáp", and "Bộ mạ vàng" drops its three-character prefix to
			// become "bộ mạ vàng".
			if (!name.StartsWith("Bộ ", System.StringComparison.Ordinal)) return "bộ " + name;
			return "bộ " + name.Substring(3);
		}

		/// <summary>
		/// Whether putting <paramref name="candidate"/> in its slot completes <paramref name="completes"/>
		/// or breaks <paramref name="breaks"/> against <paramref name="worn"/>. Both null leaves the
		/// set as it is, which is the common case: swapping one weapon of a complete set for another.
		/// </summary>
		public static void Change(SetCatalog sets, IEnumerable<WornPiece> worn, WornPiece candidate, out SetDefinition completes, out SetDefinition breaks)
		{
			completes = null;
			breaks = null;
			if (sets == null || sets.Count == 0 || candidate.SlotKey == null) return;

			var current = worn == null ? new List<WornPiece>() : new List<WornPiece>(worn);
			var after = new List<WornPiece>();
			// Whatever sits in the candidate's slot is replaced by the candidate, with keys
			// compared ordinally.
			for (int i = 0; i < current.Count; i++)
				if (!string.Equals(current[i].SlotKey, candidate.SlotKey, System.StringComparison.Ordinal)) after.Add(current[i]);
			after.Add(candidate);

			SetDefinition before = sets.ActiveSet(current);
			SetDefinition now = sets.ActiveSet(after);
			// The same set before and after, including none both times, leaves both outputs null.
			if (before == now) return;
			// Trading one set for another fills both outputs.
			if (now != null) completes = now;
			if (before != null) breaks = before;
		}

		/// <summary>
		/// The chat line for a set change, named against the whole wearing before the swap.
		/// <paramref name="gain"/> picks the colour the caller puts it in. Null when the set is
		/// untouched.
		/// </summary>
		public static string ChangeLine(SetCatalog sets, IEnumerable<WornPiece> worn, WornPiece candidate, out bool gain)
		{
			SetDefinition completes, breaks;
			Change(sets, worn, candidate, out completes, out breaks);
			gain = completes != null;
			// When a swap both completes one set and breaks another, only the completion is
			// announced.
			if (completes != null) return Loc.T("Hoàn thành ") + LowerName(completes);
			if (breaks != null) return Loc.T("Mất hiệu ứng ") + LowerName(breaks);
			return null;
		}

		/// <summary>
		/// The wearing as the set model reads it: every set item by its equipment slot, whether bound
		/// or borrowed, and whether it is broken. Slots without set armour contribute
		/// nothing.
		/// </summary>
		public static List<WornPiece> WornPieces(SlotView[] ring, IReadOnlyList<EquipmentSlot> slots, System.Func<int, bool> brokenAt = null)
		{
			var worn = new List<WornPiece>();
			if (ring == null || slots == null) return worn;
			// Ring entry i pairs with slots[i], so the walk stops at the shorter of the two.
			for (int i = 0; i < ring.Length && i < slots.Count; i++)
			{
				SlotView slot = ring[i];
				if (slot.IsEmpty || slot.Kind != ItemKind.Armor) continue;
				ItemDefinition item = ItemStatsText.Armor(slot.Id);
				if (item == null) continue;
				bool broken = slot.LooksBroken || (brokenAt != null && brokenAt(i));
				worn.Add(new WornPiece(slots[i].Key, item.Key, broken));
			}
			return worn;
		}

		/// <summary>
		/// The set in effect from the character's own equipment ring, which is the wearing the
		/// server counts (<paramref name="slots"/> is presentation metadata only, never sent).
		/// </summary>
		public static SetDefinition ActiveOf(SetCatalog sets, SlotView[] ring, IReadOnlyList<EquipmentSlot> slots, System.Func<int, bool> brokenAt = null)
		{
			if (sets == null || sets.Count == 0) return null;
			return sets.ActiveSet(WornPieces(ring, slots, brokenAt));
		}

		/// <summary>
		/// The candidate piece for the slot a set item goes into, broken when either flag says so
		/// (the slot's own repair status, or the wearer's readiness). Null for a non-set slot.
		/// </summary>
		public static WornPiece PieceOf(SlotView slot, bool broken)
		{
			// Change returns early on a candidate whose SlotKey is null.
			if (slot.IsEmpty || slot.Kind != ItemKind.Armor) return default(WornPiece);
			ItemDefinition item = ItemStatsText.Armor(slot.Id);
			if (item == null || item.Slot == null) return default(WornPiece);
			return new WornPiece(item.Slot.Key, item.Key, broken || slot.LooksBroken);
		}

		private static bool WornAt(SetCatalog sets, SetDefinition set, List<WornPiece> pieces, string slotKey)
		{
			// One slot holds at most one piece, so any entry naming it says the same thing.
			for (int i = 0; i < pieces.Count; i++)
			{
				if (!string.Equals(pieces[i].SlotKey, slotKey, System.StringComparison.Ordinal)) continue;
				// Tests that single piece against the set, so only a piece that belongs to it
				// counts.
				if (sets.WornCount(set, new[] { pieces[i] }) == 1) return true;
			}
			return false;
		}

		/// <summary>Type name and display name of a set item, as the drop tables name them.</summary>
		private static string PieceName(string slotKey, string itemKey)
		{
			ItemDefinition item;
			if (ItemCatalog.IsLoaded && ItemCatalog.Current.TryGet(itemKey, out item))
				return (item.Slot != null ? item.Slot.DisplayName + ": " : "") + item.DisplayName;
			return itemKey;
		}
	}
}
