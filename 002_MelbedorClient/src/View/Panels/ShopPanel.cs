using System.Collections.Generic;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Protocol;
using UnityEngine;

namespace Melbedor.Client.View.Panels
{
	/// <summary>
	/// Cửa hàng. Khung cố định như Hành trang. Mỗi item là một nút giống
	/// ô trang bị, bấm là hiện bảng chỉ số y hệt Hành trang ở phía ngoài cửa sổ. Mua/Bán là một
	/// nút trên bảng đó về đúng ô được bấm.
	/// </summary>
	public sealed class ShopPanel : IFramedPanel
	{
		const float Width = 620f, Pad = 12f, Column = 292f, Row = 30f, ListHeight = 300f;
		const float BagCell = 52f, ChipHeight = 22f, ChipGap = 2f;
		const float CellHeight = 41.6f;
		const int BuybackHours = 24;
		int _chipRows;
		/// <summary>
		/// E.g. two rows: (22 + 2) * 2 + 2 = 50. With no rows it is 0, so the shop list gets the
		/// full ListHeight.
		/// </summary>
		float ChipsHeight { get { return _chipRows == 0 ? 0f : (ChipHeight + ChipGap) * _chipRows + 2f; } }
		const float HeaderHeight = 18f;
		System.Func<WeaponType, bool> _canHold;
		System.Func<ItemDefinition, bool> _canWear;
		const float UnfitAlpha = 0.4f;
		ShelfGroup[] _groupChips = { ShelfGroup.All };
		string[] _groupLabels = { Loc.T("Tất cả") };
		/// <summary>
		/// Slot 0 stays null; that is what ShopShelf.Build receives while "Tất cả" is chosen.
		/// </summary>
		string[] _qualityChips = new string[1];
		string[] _qualityLabels = { Loc.T("Tất cả") };
		int _groupChip, _qualityChip;
		string _npcName = "";
		readonly List<ShopEntry> _entries = new List<ShopEntry>();
		List<ShelfItem> _shelf = new List<ShelfItem>();
		bool[] _unfit = new bool[0];
		SlotView[] _bag = new SlotView[0];
		long _gold, _gems;
		bool _exchange;
		static string NotMyClass { get { return Loc.T("Không hợp phái"); } }
		Vector2 _shopScroll, _bagScroll;
		float _buybackAt; // when the last list arrived, for the countdown
		int _openBuyback = -1; // hàng vừa bán đang mở thẻ (Id), -1 = không
		bool _buybackTab;
		Vector2 _buybackScroll;
		readonly List<BuybackEntry> _buyback = new List<BuybackEntry>();
		/// <summary>
		/// Far in the past, so the first press can never count as a double click.
		/// </summary>
		float _bagClickTime = -10f;
		int _selectedBag = -1;
		string _buyQuantity = "1";
		string _sellQuantity = "1";
		/// <summary>
		/// -1 means no sell confirmation is open.
		/// </summary>
		int _confirmSlot = -1;
		int _openShop = -1;
		const float DoubleClick = 0.4f;
		bool _hasBuy;
		ShopEntry _buy;
		int _buyCount;
		bool _hasBuyBack;
		ushort _buyBackId;
		bool _hasSell;
		int _sellSlot, _sellCount;
		int _confirmCount;
		// What is being sold is fixed when the click lands, not re-read when the buttons are
		// drawn: the confirmation names this, so the price and the slot it takes can't shift.
		long _confirmPrice;
		SlotView _confirmItem;
		int _confirmGems;
		// The hover popup is captured while the body is drawn and shown at the end of the frame,
		// so it sits on top of the window.
		bool _hasPopup;
		Rect _popupRect;
		SlotView _popupSlot;
		ItemDetailPacket _popupDetail;
		bool _popupHas;
		string _popupWarning;
		ItemDetailLookup _lookup;
		System.Action<byte, bool> _requestDetail;
		bool _needsPreload;
		Rect _pinAnchor;
		/// fake section key: one card per mount, below every real section; cards past the
		/// first live in _mountCards, never in _shelf
		const int MountSection = 100000;
		readonly Dictionary<int, List<int>> _mountCards = new Dictionary<int, List<int>>();
		const float CellGap = 4f; // matches the Bag
		const float BarRoom = 12f; // width of the pane's scroll bar
		GUIStyle _title, _dim, _right;
		GUIStyle _cellStyle, _nameStyle, _price;
		GUIStyle _chip, _header, _onDark;
		static readonly Color SelectedTint = new Color(0.4f, 0.8f, 1f);
		static readonly Color GemTint = UiInk.OnPaper(new Color(0.55f, 0.95f, 0.75f));
		static readonly Color ChipActive = new Color(0.45f, 0.75f, 1f);
		static readonly Color OnDark = new Color(1f, 0.93f, 0.78f);

		public bool Visible { get; private set; }
		public string Name { get { return Loc.T("cửa hàng"); } }

		public void Open(ShopContentsPacket contents, string npcName, System.Func<WeaponType, bool> canHold = null, System.Func<ItemDefinition, bool> canWear = null)
		{
			_canWear = canWear;
			_npcName = npcName ?? "";
			_entries.Clear();
			if (contents.Entries != null) _entries.AddRange(contents.Entries);
			// Exchange mode is decided by the first entry alone; an empty shop is never an
			// exchange.
			_exchange = _entries.Count > 0 && _entries[0].Currency == ShopCurrency.Material;
			_canHold = canHold;
			// Indices go back to 0 before the arrays are rebuilt: the new arrays may be shorter,
			// and RebuildShelf indexes them.
			_groupChip = 0;
			_qualityChip = 0;
			// BuildChips must run before RebuildShelf, which reads the chip arrays.
			BuildChips();
			_shopScroll = Vector2.zero;
			RebuildShelf();
			_selectedBag = -1;
			_buyQuantity = "1";
			_sellQuantity = "1";
			_openShop = -1;
			_openBuyback = -1;
			_buybackTab = false;
			_buyback.Clear();
			// The next Bind asks for the Bag's equipment details.
			_needsPreload = true;
			Visible = true;
		}

		/// <summary>What you sold at this NPC, newest first, with the reward each one gave.</summary>
		public void SetBuyback(BuybackListPacket packet)
		{
			_buyback.Clear();
			if (packet.Entries != null)
				for (int i = packet.Entries.Count - 1; i >= 0; i--) _buyback.Add(packet.Entries[i]);
			// One timestamp for the whole packet: every entry's countdown is measured from here.
			_buybackAt = Time.unscaledTime;
			// The open card is keyed by Id, so it survives a reorder and closes only when its
			// entry is gone.
			if (_openBuyback >= 0 && FindBuyback(_openBuyback) < 0) _openBuyback = -1;
		}

		int FindBuyback(int id)
		{
			for (int i = 0; i < _buyback.Count; i++) if (_buyback[i].Id == id) return i;
			return -1;
		}

		/// <summary>Seconds left, counted from the moment the list arrived.</summary>
		int BuybackLeft(BuybackEntry entry)
		{
			// SecondsLeft is as of arrival; elapsed time is truncated. E.g. 600 left and 90.7 s
			// since arrival gives 600 - 90 = 510. It goes negative after expiry; every caller
			// treats <= 0 as gone.
			return entry.SecondsLeft - (int)(Time.unscaledTime - _buybackAt);
		}

		/// <summary>How many of the list are still inside their window.</summary>
		int BuybackCount()
		{
			int count = 0;
			for (int i = 0; i < _buyback.Count; i++)
				if (BuybackLeft(_buyback[i]) > 0) count++;
			return count;
		}

		public void Bind(SlotView[] bag, long gold, long gems, ItemDetailLookup lookup, System.Action<byte, bool> requestDetail)
		{
			_bag = bag ?? new SlotView[0];
			_gold = gold;
			_gems = gems;
			_lookup = lookup;
			_requestDetail = requestDetail;
			// The selection is dropped when the Bag shrank below it or its slot emptied.
			if (_selectedBag >= _bag.Length || (_selectedBag >= 0 && _bag[_selectedBag].IsEmpty)) _selectedBag = -1;
			// The flag is cleared only when there is a callback to ask with, so a Bind without one
			// leaves the request pending.
			if (!_needsPreload || _requestDetail == null) return;
			// An equipment item's real stats come from a detail packet. The shop can be opened
			// before the Bag ever is, so ask here, once.
			_needsPreload = false;
			for (int i = 0; i < _bag.Length; i++)
				if (_bag[i].IsEquipment) _requestDetail((byte)i, false);
		}

		/// <summary>
		/// The server changed the Bag. A detail packet may already have arrived for a slot that
		/// now holds a different item, so ask again for every equipment slot.
		/// </summary>
		public void InventoryChanged()
		{
			// While hidden nothing is asked; Open sets the flag anyway.
			if (Visible) _needsPreload = true;
		}

		public void Close()
		{
			Visible = false;
			_hasBuy = false;
			_hasSell = false;
			_hasBuyBack = false;
			// Pending requests are cleared so nothing is taken after the window closes.
			_confirmSlot = -1;
		}

		/// <summary>
		/// Each Take* reports a request once and clears it. The out values are the last ones stored
		/// even when it returns false.
		/// </summary>
		public bool TakeBuy(out ShopEntry entry, out int quantity)
		{
			entry = _buy;
			quantity = _buyCount;
			bool result = _hasBuy;
			_hasBuy = false;
			return result;
		}

		public bool TakeSell(out int bagSlot, out int quantity)
		{
			bagSlot = _sellSlot;
			quantity = _sellCount;
			bool result = _hasSell;
			_hasSell = false;
			return result;
		}

		public bool TakeBuyBack(out ushort id)
		{
			id = _buyBackId;
			bool result = _hasBuyBack;
			_hasBuyBack = false;
			return result;
		}

		public Rect Bounds
		{
			get
			{
				// Fixed: header, tab row, the lists and the balance line.
				Rect k = HudLayout.Safe;
				// 12 + 28 + 22 + 308 + 22 + 12 = 404. Centered in the safe area; when taller than
				// it, the top is held at the safe area's top.
				float height = Pad + 28f + ChipHeight + 308f + ChipHeight + Pad;
				return new Rect(k.x + (k.width - Width) * 0.5f, k.y + Mathf.Max(0f, (k.height - height) * 0.5f), Width, height);
			}
		}

		public bool ContainsMouse(Vector2 mouse) { return Visible && Bounds.Contains(mouse); }
		public void BringToFront() { }

		public void Draw()
		{
			if (!Visible) return;
			EnsureStyles();
			Rect box = Bounds;
			UiFrame.Paint(box, _npcName + (_exchange ? Loc.T(" — Đổi đồ") : Loc.T(" — Mua bán")), HeaderHeight);
			// A card open for an entry that is no longer in the list would read past its end.
			if (_openShop >= _entries.Count) _openShop = -1;
			if (_selectedBag >= _bag.Length || (_selectedBag >= 0 && _bag[_selectedBag].IsEmpty)) _selectedBag = -1;
			// The confirmation closes quietly once its Bag slot no longer holds what it named.
			if (_confirmSlot >= 0 && !SameItem(_confirmSlot, _confirmItem)) _confirmSlot = -1;
			// Bán nhanh: a second press on the selected Bag cell within DoubleClick sells the whole stack.
			Event quick = Event.current;
			// Quick sell runs before DrawBody so it can Use() the second press before the Bag
			// cell's button sees it; otherwise that press would toggle the selection off.
			// _pinAnchor is the selected cell's screen rect, so the second press must land on the
			// same cell, and the whole stack goes without the confirmation step.
			if (_selectedBag >= 0 && quick.type == EventType.MouseDown && quick.button == 0
				&& Time.unscaledTime - _bagClickTime <= DoubleClick && _pinAnchor.Contains(quick.mousePosition))
			{
				_hasSell = true;
				_sellSlot = _selectedBag;
				// At least 1, so an equipment piece (quantity 0 or 1) still sells as one.
				_sellCount = Mathf.Max(1, _bag[_selectedBag].Quantity);
				_selectedBag = -1;
				// Reset so a third quick press does not count as another double click.
				_bagClickTime = -10f;
				quick.Use();
			}
			// The confirmation rests on the shielded window; a press off it cancels it.
			if (_confirmSlot >= 0)
			{
				GuiShield.Draw(true, delegate { DrawBody(box); });
				// Nothing hovers under the confirmation, so a popup captured by DrawBody this
				// frame is dropped.
				_hasPopup = false;
				DrawSellConfirm(box);
				return;
			}
			// A pinned card goes ABOVE the rest of the window: the window shows through but does not pick.
			bool pinned = _openShop >= 0 || _selectedBag >= 0 || _openBuyback >= 0;
			GuiShield.Draw(pinned, delegate { DrawBody(box); });
			// Drawn once it is above the shield, so it misses the barrier too
			if (!pinned && _hasPopup) ItemInfoPopup.Show(_popupRect, _popupSlot, _popupHas, _popupDetail, false, true, _popupWarning, false);
			// Cleared every frame, so the popup shows only while a hover was seen in this frame.
			_hasPopup = false;
			// At most one pinned card at a time. Opening one elsewhere closes the others, and shop
			// comes before Bag before buyback.
			if (_openShop >= 0) DrawBuyPinned(box);
			else if (_selectedBag >= 0) DrawSellPinned(box);
			else if (_openBuyback >= 0) DrawBuybackPinned();
			// A press off the window closes the pin. It is tested after the pinned card is drawn,
			// and a press on the info card is let past.
			if ((_openShop >= 0 || _selectedBag >= 0 || _openBuyback >= 0)
				&& !ItemInfoPopup.Under(Event.current.mousePosition) && GuiShield.EatOutside(box))
			{ _openShop = -1; _selectedBag = -1; _openBuyback = -1; }
		}

		void DrawBody(Rect box)
		{
			float x = box.x + Pad, y = box.y + Pad;
			if (UiFrame.Close(box)) Close();
			y += 28f;
			float left = x;
			float right = x + Column + Pad;
			// Hàng bán / Mua lại: đổi tab thì đóng mọi thẻ đang mở.
			int waiting = BuybackCount();
			if (TabButton(new Rect(left, y, 92f, 20f), Loc.T("Hàng bán"), !_buybackTab)) SwitchTab(false);
			if (TabButton(new Rect(left + 96f, y, 112f, 20f),
				waiting > 0 ? Loc.T("Mua lại (") + waiting + ")" : Loc.T("Mua lại"), _buybackTab)) SwitchTab(true);
			GUI.Label(new Rect(right, y, Column, 20f), Loc.T("Túi của bạn — bấm đúp để bán nhanh"), _dim);
			y += ChipHeight;
			if (_buybackTab) DrawBuyback(new Rect(left, y, Column, ListHeight));
			else
			{
				DrawChips(new Rect(left, y, Column, ChipsHeight));
				// The list loses what the chips take: with two rows, 300 - 50 = 250.
				DrawShop(new Rect(left, y + ChipsHeight, Column, ListHeight - ChipsHeight));
			}
			DrawBag(new Rect(right, y, Column, ListHeight));
			y += ListHeight + 8f;
			GUI.Label(new Rect(left, y, Column, ChipHeight), _exchange ? MaterialLine() : Loc.T("Vàng: ") + Money.Format(_gold) + Loc.T("     Ngọc: ") + Money.Format(_gems));
		}

		/// <summary>A tab button that lights when it is the one shown. Returns true on the press.</summary>
		bool TabButton(Rect rect, string label, bool active)
		{
			Color prev = GUI.color;
			if (active) GUI.color = ChipActive;
			bool pressed = GUI.Button(rect, label, _chip);
			GUI.color = prev;
			// The shown tab reports no press, so pressing it again does not close the open cards.
			return pressed && !active;
		}

		/// <summary>
		/// Switch between Hàng bán and Mua lại. Open detail cards and the sell selection belong to
		/// the list they were opened from, so switching tabs takes them down with it; otherwise a
		/// pinned card would sit above a list it has nothing to do with.
		/// </summary>
		void SwitchTab(bool buyback)
		{
			_buybackTab = buyback;
			_openShop = -1;
			_openBuyback = -1;
			_selectedBag = -1;
		}

		/// <summary>Captures what the Bag's detail should be, to be drawn after the shield.</summary>
		void ShowPopup(Rect screenRect, SlotView slot, bool has, ItemDetailPacket detail)
		{
			_hasPopup = true;
			_popupRect = screenRect;
			_popupSlot = slot;
			_popupHas = has;
			_popupDetail = detail;
			// Cleared here; the shop list sets its class warning after calling this.
			_popupWarning = null;
		}

		void BuildChips()
		{
			var groups = new List<ShelfGroup>();
			var quality = new List<string>();
			ShopShelf.Available(_entries, groups, quality);
			_groupChips = new ShelfGroup[groups.Count + 1];
			_groupLabels = new string[groups.Count + 1];
			_groupChips[0] = ShelfGroup.All;
			_groupLabels[0] = Loc.T("Tất cả");
			for (int i = 0; i < groups.Count; i++)
			{
				_groupChips[i + 1] = groups[i];
				_groupLabels[i + 1] = GroupName(groups[i]);
			}
			_qualityChips = new string[quality.Count + 1];
			_qualityLabels = new string[quality.Count + 1];
			_qualityLabels[0] = Loc.T("Tất cả");
			for (int i = 0; i < quality.Count; i++)
			{
				_qualityChips[i + 1] = quality[i];
				_qualityLabels[i + 1] = QualityName(quality[i]);
			}
			// One row per axis that has more than one choice, and nothing when neither does.
			_chipRows = (groups.Count > 1 ? 1 : 0) + (quality.Count > 1 ? 1 : 0);
		}

		static string GroupName(ShelfGroup group)
		{
			switch (group)
			{
				case ShelfGroup.Weapon: return Loc.T("Vũ khí");
				case ShelfGroup.Armour: return Loc.T("Giáp");
				case ShelfGroup.Jewelry: return Loc.T("Trang sức");
				case ShelfGroup.Goods: return Loc.T("Vật phẩm");
				default: return Loc.T("Tất cả");
			}
		}

		static string QualityName(string key)
		{
			switch (key)
			{
				case "PhoThong": return Loc.T("Phổ Thông");
				case "UuTu": return Loc.T("Ưu Tú");
				case "TinhXao": return Loc.T("Tinh Xảo");
				case "SuThi": return Loc.T("Sử Thi");
				case "TruyenThuyet": return Loc.T("Truyền Thuyết");
				// An unknown quality key is shown as it stands.
				default: return key;
			}
		}

		void RebuildShelf()
		{
			// Reads the current chip indices, so these must be in range for the arrays built by
			// BuildChips.
			_shelf = ShopShelf.Build(_entries, _canHold, _groupChips[_groupChip], _qualityChips[_qualityChip], _canWear);
			GroupMountCards();
			// Indexed by entry, not by shelf position. Entries off the shelf, including mount
			// rentals folded into a card, stay false.
			_unfit = new bool[_entries.Count];
			for (int i = 0; i < _shelf.Count; i++)
				if (_shelf[i].Unfit) _unfit[_shelf[i].Entry] = true;
		}

		/// <summary>
		/// The GoodsUse of an entry the shop sells as a mount goods, or null. A goods the client
		/// does not know (catalog not loaded here) is not a mount card, it keeps the plain goods path.
		/// </summary>
		static GoodsUse MountUseOf(ShopEntry entry)
		{
			// Without the goods catalog no entry is a mount, so grouping depends on the catalog
			// being loaded when the shelf is rebuilt.
			if (entry.Kind != ItemKind.Goods || !GoodsCatalog.IsLoaded) return null;
			GoodsDefinition def;
			if (!GoodsCatalog.Current.TryGetById(entry.ItemId, out def)) return null;
			return def.Use != null && def.Use.Kind == GoodsUseKind.Mount ? def.Use : null;
		}

		/// <summary>
		/// Mount goods rows are ONE card per MountSprite: the rentals of one mount become one card
		/// whose popup lists them, shortest first and permanent last. The cards move to their own
		/// section after every other one, cheapest first.
		/// </summary>
		void GroupMountCards()
		{
			_mountCards.Clear();
			var byKey = new Dictionary<ushort, List<int>>();
			for (int i = 0; i < _entries.Count; i++)
			{
				GoodsUse use = MountUseOf(_entries[i]);
				if (use == null) continue;
				List<int> group;
				// Rentals are grouped by MountSprite: the same sprite makes one card.
				if (!byKey.TryGetValue(use.MountSprite, out group)) byKey[use.MountSprite] = group = new List<int>();
				group.Add(i);
			}
			if (byKey.Count == 0) return;
			foreach (List<int> g in byKey.Values)
			{
				// Ascending rental days, permanent last; card entry = lowest rank.
				g.Sort(delegate(int a, int b) { return MountDaysRank(_entries[a]).CompareTo(MountDaysRank(_entries[b])); });
				// Keyed by the card's entry index; DrawShop and DrawBuyPinned look the card up by
				// that index.
				_mountCards[g[0]] = g;
			}
			var outside = new List<ShelfItem>(_shelf.Count);
			var mounts = new List<ShelfItem>();
			for (int i = 0; i < _shelf.Count; i++)
			{
				ShelfItem slot = _shelf[i];
				if (MountUseOf(_entries[slot.Entry]) == null) { outside.Add(slot); continue; }
				if (!_mountCards.ContainsKey(slot.Entry)) continue; // a non-card pool member
				slot.Section = MountSection;
				slot.SectionTitle = Loc.T("Thú cưỡi");
				mounts.Add(slot);
			}
			mounts.Sort(delegate(ShelfItem a, ShelfItem b)
			{
				// Sorted by the card entry's price, i.e. the shortest rental. Ties fall back to
				// entry index so the order does not shift between rebuilds.
				int cmp = _entries[a.Entry].Price.CompareTo(_entries[b.Entry].Price);
				return cmp != 0 ? cmp : a.Entry.CompareTo(b.Entry);
			});
			// Appended last; the shared MountSection gives them one "Thú cưỡi" header.
			outside.AddRange(mounts);
			_shelf = outside;
		}

		/// <summary>Mount sort rank: rental days, permanent after every rental.</summary>
		static int MountDaysRank(ShopEntry entry)
		{
			GoodsUse use = MountUseOf(entry);
			// MountDays of zero or less counts as permanent.
			return use != null && use.MountDays > 0 ? use.MountDays : int.MaxValue;
		}

		/// <summary>One rental's button on the mount card: "N ngày" or "Vĩnh viễn".</summary>
		static string MountDaysLabel(ShopEntry entry)
		{
			GoodsUse use = MountUseOf(entry);
			return use != null && use.MountDays > 0 ? use.MountDays + Loc.T(" ngày") : Loc.T("Vĩnh viễn");
		}

		/// <summary>
		/// The mount card: one button per rental, then Đóng. A press buys that rental at the typed
		/// quantity if the gems cover it. When even the cheapest is out of reach its button is
		/// disabled and the price reads red.
		/// </summary>
		void DrawMountPinned(List<int> cards)
		{
			SlotView shown = ToSlot(_entries[cards[0]]);
			// Parsed every frame. Empty or bad text gives 0, which is raised to 1.
			int count = Mathf.Max(1, ParseCount(_buyQuantity));
			var labels = new string[cards.Count + 1];
			string prices = "";
			for (int i = 0; i < cards.Count; i++)
			{
				ShopEntry entry = _entries[cards[i]];
				labels[i] = MountDaysLabel(entry);
				// Multiplied as long: 2,000,000 × 999 would pass int's range.
				prices += (i > 0 ? " / " : "") + Money.Format((long)entry.Price * count);
			}
			prices = Loc.T("Giá: ") + prices + Loc.T(" ngọc");
			labels[cards.Count] = Loc.T("Đóng");
			// Only the cheapest rental is checked ahead; each other rental is checked when its
			// button is pressed.
			bool affordCheapest = (long)_entries[cards[0]].Price * count <= _gems;
			ItemInfoPopup.ShowPinned(_pinAnchor, _openShop, shown, true, ItemInfoPopup.Pristine(shown), labels, delegate(int clicked)
			{
				// Buttons 0 to Count-1 are the rentals; index Count is Đóng.
				if (clicked == cards.Count) { _openShop = -1; return; }
				if (clicked < 0 || clicked > cards.Count) return;
				ShopEntry target = _entries[cards[clicked]];
				if ((long)target.Price * count > _gems) return;
				_hasBuy = true;
				_buy = target;
				_buyCount = count;
				_openShop = -1;
			}, -1, affordCheapest ? -1 : 0, delegate(Rect r)
			{
				Color prev = GUI.color;
				if (!affordCheapest) GUI.color = new Color(1f, 0.5f, 0.5f);
				GUI.Label(new Rect(r.x, r.y + 4f, r.width - 110f, ChipHeight),
					prices + (affordCheapest ? "" : Loc.T("  — không đủ")));
				GUI.color = prev;
				GUI.Label(new Rect(r.xMax - 100f, r.y + 4f, 40f, ChipHeight), "SL", _right);
				_buyQuantity = UiInput.Text(new Rect(r.xMax - 56f, r.y + 2f, 56f, 24f), _buyQuantity, 3);
			}, false, false);
		}

		/// <summary>
		/// Bounds-checked because callers pass _openShop, which may be -1.
		/// </summary>
		bool Unfit(int entry) { return entry >= 0 && entry < _unfit.Length && _unfit[entry]; }

		/// <summary>
		/// The group and quality rows. Nothing is drawn for an axis with a single choice: a chip
		/// would name a filter that is not there to be made, and to say "all" is all it could do.
		/// </summary>
		void DrawChips(Rect area)
		{
			int group = _groupChip, quality = _qualityChip;
			float y = area.y;
			// Length > 2 means more than one real choice besides "Tất cả".
			if (_groupChips.Length > 2)
			{
				group = ChipRow(new Rect(area.x, y, area.width, ChipHeight), _groupLabels, _groupChip);
				y += ChipHeight + ChipGap;
			}
			if (_qualityChips.Length > 2)
				quality = ChipRow(new Rect(area.x, y, area.width, ChipHeight), _qualityLabels, _qualityChip);
			// Only a change this frame rebuilds. The card is closed and the scroll reset because
			// shelf positions shift.
			if (group == _groupChip && quality == _qualityChip) return;
			_groupChip = group;
			_qualityChip = quality;
			_openShop = -1;
			_shopScroll = Vector2.zero;
			RebuildShelf();
		}

		int ChipRow(Rect row, string[] labels, int active)
		{
			// Equal widths across the row; ChipGap is taken off each chip for spacing.
			float cell = row.width / labels.Length;
			int chosen = active;
			for (int i = 0; i < labels.Length; i++)
			{
				Color prev = GUI.color;
				if (i == active) GUI.color = ChipActive;
				if (GUI.Button(new Rect(row.x + i * cell, row.y, cell - ChipGap, ChipHeight), labels[i], _chip)) chosen = i;
				GUI.color = prev;
			}
			return chosen;
		}

		/// <summary>
		/// E.g. width 292: (292 - 12 + 4) / (52 + 4) = 5.07, so 5 columns. Pitch is then 284 / 5 =
		/// 56.8, and each cell is 52.8 wide after the gap.
		/// </summary>
		static int Columns(float width) { return Mathf.Max(1, (int)((width - BarRoom + CellGap) / (BagCell + CellGap))); }
		static float Pitch(float width, int columns) { return (width - BarRoom + CellGap) / columns; }

		void DrawShop(Rect area)
		{
			float cellH = CellHeight;
			// A cell plus its 14-high price label plus a gap: 41.6 + 14 + 6 = 61.6.
			float pitch = cellH + 14f + 6f;
			int columns = Columns(area.width);
			float width = Pitch(area.width, columns);
			if (_shelf.Count == 0 && _entries.Count > 0)
				GUI.Label(new Rect(area.x, area.y + 4f, area.width, 20f), Loc.T("Không có món nào khớp bộ lọc."), _dim);
			// Content height: a header per section, then a row for every full or partial line.
			float totalHeight = 0f;
			int column = 0;
			for (int i = 0; i < _shelf.Count; i++)
			{
				if (i == 0 || _shelf[i].Section != _shelf[i - 1].Section)
				{
					if (column > 0) totalHeight += pitch;
					totalHeight += HeaderHeight; column = 0;
				}
				column++;
				if (column == columns) { totalHeight += pitch; column = 0; }
			}
			if (column > 0) totalHeight += pitch;
			Rect content = new Rect(0f, 0f, area.width - BarRoom, totalHeight);
			_shopScroll = TouchScroll.Begin(area, _shopScroll, content);
			float y = 0f;
			column = 0;
			for (int i = 0; i < _shelf.Count; i++)
			{
				if (i == 0 || _shelf[i].Section != _shelf[i - 1].Section)
				{
					if (column > 0) y += pitch;
					GUI.Label(new Rect(0f, y, content.width, HeaderHeight), _shelf[i].SectionTitle, _header);
					y += HeaderHeight; column = 0;
				}
				int index = _shelf[i].Entry;
				bool unfit = _shelf[i].Unfit;
				ShopEntry entry = _entries[index];
				SlotView shown = ToSlot(entry);
				bool gems = entry.Currency == ShopCurrency.Gems;
				Rect cell = new Rect(column * width, y, width - CellGap, cellH);
				column++;
				if (column == columns) { y += pitch; column = 0; }
				if (ItemView.DrawCell(cell, shown, true, _openShop == index, "", unfit ? UnfitAlpha : 1f))
				{
					// A second press on the open cell closes it.
					_openShop = _openShop == index ? -1 : index;
					// The card is drawn at the end of the frame, in window coordinates
					_pinAnchor = ItemInfoPopup.ToScreen(cell, area, _shopScroll);
					_selectedBag = -1;
					_openBuyback = -1;
					// Every card starts at quantity 1.
					_buyQuantity = "1";
				}
				// The hover popup, with the class warning for an item the hero cannot use.
				if (ItemInfoPopup.HoverPreview && ItemInfoPopup.Hovering(ItemInfoPopup.ToScreen(cell, area, _shopScroll), ItemInfoPopup.ToScreen(Event.current.mousePosition, area, _shopScroll)))
				{ ShowPopup(ItemInfoPopup.ToScreen(cell, area, _shopScroll), shown, true, ItemInfoPopup.Pristine(shown)); _popupWarning = unfit ? NotMyClass : null; }
				Color prev = GUI.color;
				Color coin = gems ? GemTint : UiInk.Gold;
				// An item the hero cannot use still shows, dimmed along with its price.
				GUI.color = new Color(coin.r, coin.g, coin.b, prev.a);
				if (unfit) GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, GUI.color.a * UnfitAlpha);
				// Materials show the count needed. A mount card shows "từ" with its shortest
				// rental's price. Gem prices carry "ngọc", gold prices nothing.
				GUI.Label(new Rect(cell.x - 2f, cell.yMax + 1f, width, 14f), entry.Currency == ShopCurrency.Material
					? "×" + entry.Price : (_mountCards.ContainsKey(index)
					? Loc.T("từ ") + Money.Format(entry.Price) : Money.Format(entry.Price) + (gems ? Loc.T(" ngọc") : "")), _price);
				GUI.color = prev;
			}
			TouchScroll.End(true);
		}

		static SlotView ToSlot(BuybackEntry entry)
		{
			return new SlotView { Kind = entry.Kind, Id = entry.ItemId, Quantity = entry.Quantity, Durability = entry.Durability, Gems = entry.Gems };
		}

		static string TimeLeft(int seconds)
		{
			int hours = seconds / 3600, minutes = seconds % 3600 / 60;
			// Under an hour shows at least 1 minute: 45 s reads "1 phút". 3700 s reads "1 giờ 1
			// phút".
			if (hours <= 0) return Mathf.Max(1, minutes) + Loc.T(" phút");
			return hours + Loc.T(" giờ ") + minutes + Loc.T(" phút");
		}

		/// <summary>
		/// Hàng vừa bán, trong hai mươi bốn giờ. Ô vẽ y như ô hàng bán; mở ra là nút Mua lại, phủ đúng
		/// phần hàng đó. Bấm một lần mở, bấm lại hoặc bấm ra ngoài là đóng — y như Hàng bán.
		/// </summary>
		void DrawBuyback(Rect area)
		{
			float cellH = CellHeight;
			float pitch = cellH + 14f + 6f;
			int columns = Columns(area.width);
			float width = Pitch(area.width, columns);
			int waiting = BuybackCount();
			GUI.Label(new Rect(area.x, area.y, area.width, 20f),
				waiting == 0 ? Loc.T("Chưa bán món nào trong ") + BuybackHours + Loc.T(" giờ qua.")
				: Loc.T("Giữ ") + BuybackHours + Loc.T(" giờ · mua lại đúng giá đã bán"), _dim);
			Rect scroll = new Rect(area.x, area.y + 20f + 2f, area.width, area.height - 20f - 2f);
			// Sized from live entries only. E.g. 7 waiting with 5 columns: 2 rows × 61.6 = 123.2.
			Rect content = new Rect(0f, 0f, scroll.width - BarRoom, (waiting + columns - 1) / columns * pitch);
			_buybackScroll = TouchScroll.Begin(scroll, _buybackScroll, content);
			int shown = 0;
			for (int i = 0; i < _buyback.Count; i++)
			{
				BuybackEntry entry = _buyback[i];
				// Expired entries do not advance shown, so the grid stays packed.
				if (BuybackLeft(entry) <= 0) continue;
				SlotView slot = ToSlot(entry);
				Rect cell = new Rect(shown % columns * width, shown / columns * pitch, width - CellGap, cellH);
				shown++;
				if (ItemView.DrawCell(cell, slot, true, _openBuyback == entry.Id))
				{
					// Keyed by entry Id, not list position, so a new list does not move the card
					// to another item.
					_openBuyback = _openBuyback == entry.Id ? -1 : entry.Id;
					_pinAnchor = ItemInfoPopup.ToScreen(cell, scroll, _buybackScroll);
					_openShop = -1;
					_selectedBag = -1;
				}
				if (ItemInfoPopup.HoverPreview && ItemInfoPopup.Hovering(ItemInfoPopup.ToScreen(cell, scroll, _buybackScroll), ItemInfoPopup.ToScreen(Event.current.mousePosition, scroll, _buybackScroll)))
					ShowPopup(ItemInfoPopup.ToScreen(cell, scroll, _buybackScroll), slot, false, default(ItemDetailPacket));
				Color prev = GUI.color;
				// The price reads red when gold does not cover it.
				Color coin = entry.Price > _gold ? UiInk.Bad : UiInk.Gold;
				GUI.color = new Color(coin.r, coin.g, coin.b, prev.a);
				GUI.Label(new Rect(cell.x - 2f, cell.yMax + 1f, width, 14f), Money.Format(entry.Price), _price);
				GUI.color = prev;
			}
			TouchScroll.End(true);
		}

		/// <summary>Mua lại: một nút, đúng vàng có hay không. Không hiện chỉ số chi tiết.</summary>
		void DrawBuybackPinned()
		{
			int at = FindBuyback(_openBuyback);
			// An entry that expires while open closes its card.
			if (at < 0 || BuybackLeft(_buyback[at]) <= 0) { _openBuyback = -1; return; }
			BuybackEntry entry = _buyback[at];
			bool afford = entry.Price <= _gold;
			int left = BuybackLeft(entry);
			ItemInfoPopup.ShowPinned(_pinAnchor, 2000 + entry.Id, ToSlot(entry), false, default(ItemDetailPacket), new[] { Loc.T("Mua lại"), Loc.T("Đóng") },
				delegate(int clicked)
				{
					// Buying back needs the gold; either button closes the card.
					if (clicked == 0 && afford) { _hasBuyBack = true; _buyBackId = entry.Id; }
					_openBuyback = -1;
				}, -1, afford ? -1 : 0, delegate(Rect r)
				{
					Color prev = GUI.color;
					if (!afford) GUI.color = new Color(1f, 0.5f, 0.5f);
					GUI.Label(new Rect(r.x, r.y + 4f, r.width, ChipHeight),
						Loc.T("Giá: ") + Money.Format(entry.Price) + Loc.T(" vàng") + (afford ? "" : Loc.T(" — không đủ"))
						+ Loc.T("  ·  còn ") + TimeLeft(left));
					GUI.color = prev;
				}, false, true);
		}

		void DrawBag(Rect area)
		{
			int columns = Columns(area.width);
			float width = Pitch(area.width, columns);
			// Rounded up: a partial last row still takes room.
			int rows = (_bag.Length + columns - 1) / columns;
			Rect content = new Rect(0f, 0f, area.width - BarRoom, rows * (CellHeight + CellGap));
			_bagScroll = TouchScroll.Begin(area, _bagScroll, content);
			for (int i = 0; i < _bag.Length; i++)
			{
				int row = i / columns, column = i % columns;
				Rect cell = new Rect(column * width, row * (CellHeight + CellGap), width - CellGap, CellHeight);
				SlotView slot = _bag[i];
				if (slot.IsEmpty)
				{
					// Empty slots are drawn but never selectable.
					UiSkin.DrawSlot(cell); // the well is the grid
					continue;
				}
				if (ItemView.DrawCell(cell, slot, true, _selectedBag == i))
				{
					_selectedBag = _selectedBag == i ? -1 : i;
					_pinAnchor = ItemInfoPopup.ToScreen(cell, area, _bagScroll);
					_bagClickTime = Time.unscaledTime;
					_openShop = -1;
					_openBuyback = -1; // two info cards are one too many
					// Sell quantity starts at the whole stack.
					_sellQuantity = slot.Quantity > 1 ? slot.Quantity.ToString() : "1";
				}
				// The same panel the Bag draws on hover
				if (ItemInfoPopup.HoverPreview && ItemInfoPopup.Hovering(ItemInfoPopup.ToScreen(cell, area, _bagScroll), ItemInfoPopup.ToScreen(Event.current.mousePosition, area, _bagScroll)))
				{
					ItemDetailPacket detail = default(ItemDetailPacket);
					bool has = _lookup != null && _lookup((byte)i, false, out detail);
					// On a failed lookup the detail goes back to default, whatever the out
					// parameter held.
					if (!has) detail = default(ItemDetailPacket);
					ShowPopup(ItemInfoPopup.ToScreen(cell, area, _bagScroll), slot, has, detail);
				}
			}
			TouchScroll.End(true);
		}

		/// <summary>How many of a goods item the hero carries, to decide whether the exchange is open.</summary>
		int MaterialCount(string goodsKey)
		{
			GoodsDefinition def;
			// Without the catalog the count is 0, so every exchange reads as not affordable.
			if (!GoodsCatalog.IsLoaded || !GoodsCatalog.Current.TryGet(goodsKey, out def)) return 0;
			int count = 0;
			for (int i = 0; i < _bag.Length; i++)
				if (!_bag[i].IsEmpty && _bag[i].Kind == ItemKind.Goods && _bag[i].Id == def.Id)
					count += _bag[i].Quantity;
			return count;
		}

		static string MaterialName(string goodsKey)
		{
			GoodsDefinition def;
			return GoodsCatalog.IsLoaded && GoodsCatalog.Current.TryGet(goodsKey, out def) ? def.DisplayName : goodsKey;
		}

		/// <summary>The hero's count of each exchange material, for the balance line.</summary>
		string MaterialLine()
		{
			var parts = new System.Collections.Generic.List<string>();
			for (int i = 0; i < MaterialExchangeRules.MaterialKeys.Length; i++)
				parts.Add(MaterialName(MaterialExchangeRules.MaterialKeys[i]) + ": " + MaterialCount(MaterialExchangeRules.MaterialKeys[i]));
			return string.Join("     ", parts.ToArray());
		}

		void DrawExchangePinned(ShopEntry entry)
		{
			SlotView shown = ToSlot(entry);
			GoodsDefinition gold = null;
			// For an exchange entry GoldPrice is read as the id of the material goods. Zero or an
			// unknown id leaves gold null.
			if (entry.GoldPrice > 0 && GoodsCatalog.IsLoaded) GoodsCatalog.Current.TryGetById((ushort)entry.GoldPrice, out gold);
			bool afford;
			string price;
			if (gold != null)
			{
				// Here Price is the number of that material needed.
				afford = MaterialCount(gold.Key) >= entry.Price;
				price = entry.Price + " " + gold.DisplayName;
			}
			else
			{
				// Without a named material, any of the exchange materials is accepted
				afford = false;
				var parts = new System.Collections.Generic.List<string>();
				for (int i = 0; i < MaterialExchangeRules.MaterialKeys.Length; i++)
				{
					string key = MaterialExchangeRules.MaterialKeys[i];
					// Affordable when any one material reaches the price alone; counts of
					// different materials are not added together.
					if (MaterialCount(key) >= entry.Price) afford = true;
					parts.Add(entry.Price + " " + MaterialName(key));
				}
				price = string.Join(Loc.T(" hoặc "), parts.ToArray());
			}
			string warning = Unfit(_openShop) ? NotMyClass : null;
			MaterialExchangeRules.Offer offer = default(MaterialExchangeRules.Offer);
			// A claim with random tiers lists the bonuses it can land on.
			if (gold != null && MaterialExchangeRules.TryOffer(gold.Key, out offer) && offer.RandomTier
				&& WeaponCatalog.IsLoaded && ItemCatalog.IsLoaded)
			{
				var rows = MaterialExchange.RandomTiersOf(entry.Kind, entry.ItemId, offer.QualityKey,
					WeaponCatalog.Current, ItemCatalog.Current);
				var bonuses = new System.Collections.Generic.List<string>();
				for (int i = 0; i < rows.Count; i++)
					if (rows[i].BonusPercent > 0) bonuses.Add("+" + rows[i].BonusPercent + "%");
				string tierNote = bonuses.Count == 0 ? Loc.T("Chỉ số NGẪU NHIÊN, không ra bậc cao nhất.")
					: Loc.T("Chỉ số NGẪU NHIÊN: bằng bản đang xem, hoặc cao hơn ")
					+ string.Join(", ", bonuses.ToArray()) + ".";
				// Tiers past the random ones are named with the way to reach them.
				if (MaterialExchange.TiersOf(entry.Kind, entry.ItemId, offer.QualityKey,
						WeaponCatalog.Current, ItemCatalog.Current).Count > rows.Count)
					tierNote += Loc.T(" Bậc cao nhất: ghép bậc kề cao nhất + Mảnh Thần Binh ở Thợ Rèn (tab Thần Binh).");
				warning = warning == null ? tierNote : warning + " " + tierNote;
			}
			// A claim with a level floor says what a claim buys
			else if (gold != null && MaterialExchangeRules.TryOffer(gold.Key, out offer) && offer.MinLevel > 0)
			{
				string tierNote = Loc.T("Bậc chỉ số CAO NHẤT.");
				warning = warning == null ? tierNote : warning + " " + tierNote;
			}
			ItemInfoPopup.ShowPinned(_pinAnchor, _openShop, shown, true, ItemInfoPopup.Pristine(shown), new[] { Loc.T("Đổi"), Loc.T("Đóng") }, delegate(int clicked)
			{
				// An exchange is always for one item.
				if (clicked == 0 && afford) { _hasBuy = true; _buy = entry; _buyCount = 1; }
				_openShop = -1;
			}, -1, afford ? -1 : 0, delegate(Rect r)
			{
				Color prev = GUI.color;
				if (!afford) GUI.color = new Color(1f, 0.5f, 0.5f);
				GUI.Label(new Rect(r.x, r.y + 4f, r.width, ChipHeight),
					Loc.T("Giá: ") + price + (afford ? "" : Loc.T("  — không đủ")));
				GUI.color = prev;
			}, false, true, warning);
		}

		void DrawBuyPinned(Rect box)
		{
			// Draw has already dropped an _openShop past the end of _entries.
			ShopEntry entry = _entries[_openShop];
			if (entry.Currency == ShopCurrency.Material)
			{
				DrawExchangePinned(entry);
				return;
			}
			// Several rentals of one mount show as ONE card, with a button per rental.
			// Anything that is not a mount card keeps the normal path.
			List<int> cards;
			if (_mountCards.TryGetValue(_openShop, out cards)) { DrawMountPinned(cards); return; }
			SlotView shown = ToSlot(entry);
			bool stack = entry.Kind == ItemKind.Goods;
			bool gems = entry.Currency == ShopCurrency.Gems;
			long balance = gems ? _gems : _gold;
			long price = entry.Price;
			// Only goods take a quantity, capped by ParseCount.
			int count = stack ? Mathf.Max(1, ParseCount(_buyQuantity)) : 1;
			bool afford = price * count <= balance;
			// An item sold for gems may also be sold for gold: both prices are stated
			// and the button pressed names the currency paid.
			bool dual = gems && entry.GoldPrice > 0;
			long goldPrice = entry.GoldPrice;
			bool affordGold = dual && goldPrice * count <= _gold;
			string[] labels = dual ? new[] { Loc.T("Mua bằng ngọc"), Loc.T("Mua bằng vàng"), Loc.T("Đóng") } : new[] { Loc.T("Mua"), Loc.T("Đóng") };
			int closeIndex = labels.Length - 1;
			ItemInfoPopup.ShowPinned(_pinAnchor, _openShop, shown, true, ItemInfoPopup.Pristine(shown), labels, delegate(int clicked)
			{
				if (clicked == 0 && afford && count >= 1)
				{
					_hasBuy = true; _buy = entry; _buyCount = count;
					_openShop = -1;
				}
				else if (dual && clicked == 1 && affordGold && count >= 1)
				{
					ShopEntry paid = entry;
					// The request carries Gold and the gold price, so the purchase is charged in
					// gold.
					paid.Currency = ShopCurrency.Gold;
					paid.Price = entry.GoldPrice;
					_hasBuy = true; _buy = paid; _buyCount = count;
					_openShop = -1;
				}
				else if (clicked == closeIndex) _openShop = -1;
			}, -1, afford ? (dual && !affordGold ? 1 : -1) : 0, delegate(Rect r)
			{
				Color prev = GUI.color;
				if (!afford && !affordGold) GUI.color = new Color(1f, 0.5f, 0.5f);
				GUI.Label(new Rect(r.x, r.y + 4f, r.width - 110f, ChipHeight),
					Loc.T("Giá: ") + Money.Format(price * count) + (gems ? Loc.T(" ngọc") : Loc.T(" vàng"))
					+ (dual ? "  ·  " + Money.Format(goldPrice * count) + Loc.T(" vàng") : "") + (afford || affordGold ? "" : Loc.T("  — không đủ")));
				GUI.color = prev;
				if (stack)
				{
					GUI.Label(new Rect(r.xMax - 100f, r.y + 4f, 40f, ChipHeight), "SL", _right);
					_buyQuantity = UiInput.Text(new Rect(r.xMax - 56f, r.y + 2f, 56f, 24f), _buyQuantity, 3);
				}
			}, false, true, Unfit(_openShop) ? NotMyClass : null);
		}

		void DrawSellPinned(Rect box)
		{
			SlotView slot = _bag[_selectedBag];
			// Captured so the callback uses this slot even after _selectedBag is reset.
			int slotIndex = _selectedBag;
			bool stack = slot.Kind == ItemKind.Goods;
			// E.g. typing 50 while holding 12 sells 12; equipment always sells 1.
			int count = stack ? Mathf.Clamp(ParseCount(_sellQuantity), 1, slot.Quantity) : 1;
			long price = SellPrice(slot, count);
			ItemDetailPacket detail = default(ItemDetailPacket);
			bool has = _lookup != null && _lookup((byte)_selectedBag, false, out detail);
			if (!has) detail = default(ItemDetailPacket);
			ItemInfoPopup.ShowPinned(_pinAnchor, 1000 + _selectedBag, slot, has, detail, new[] { Loc.T("Bán"), Loc.T("Đóng") }, delegate(int clicked)
			{
				if (clicked == 0)
				{
					// Selling always asks first; the confirmation keeps what was chosen here,
					// with the socketed gems that do not count toward the price.
					_confirmSlot = slotIndex;
					_confirmCount = count;
					_confirmPrice = price;
					_confirmItem = slot;
					// Gems are counted only when the item's detail is known; otherwise the warning
					// line is not shown.
					_confirmGems = has ? GemsIn(detail.Holes) : 0;
				}
				_selectedBag = -1;
			}, -1, -1, delegate(Rect r)
			{
				GUI.Label(new Rect(r.x, r.y + 4f, r.width - 110f, ChipHeight), Loc.T("Bán được ") + Money.Format(price) + Loc.T(" vàng"));
				if (stack)
				{
					GUI.Label(new Rect(r.xMax - 100f, r.y + 4f, 40f, ChipHeight), "SL", _right);
					_sellQuantity = UiInput.Text(new Rect(r.xMax - 56f, r.y + 2f, 56f, 24f), _sellQuantity, 3);
				}
			}, false, true);
		}

		static int ParseCount(string text)
		{
			int value;
			// Capped at 999 to match the 3-character field. A negative parse comes back as typed;
			// callers raise it to at least 1.
			return int.TryParse(text, out value) ? Mathf.Min(value, 999) : 0;
		}

		/// <summary>
		/// A blade carries blessings and socketed gems, and once sold these do not come back. What is
		/// being sold is fixed at the moment the prompt opens, and named here.
		/// </summary>
		void DrawSellConfirm(Rect box)
		{
			// Taller when the gem warning line is shown.
			float height = _confirmGems > 0 ? 150f : 124f;
			var rect = new Rect(box.x + (box.width - 360f) * 0.5f, box.y + (box.height - height) * 0.5f, 360f, height);
			UiSkin.DrawSlot(rect);
			UiSkin.DrawSlot(rect);
			float x = rect.x + 12f, w = 360f - 24f;
			float y = rect.y + 12f;
			Color prev = GUI.color;
			GUI.color = ItemView.QualityColor(_confirmItem);
			GUI.Label(new Rect(x, y, w, 24f), Loc.T("Bán ") + ItemView.FullName(_confirmItem) + (_confirmCount > 1 ? " ×" + _confirmCount : "") + "?", _title);
			GUI.color = prev;
			y += 28f;
			GUI.Label(new Rect(x, y, w, 20f), Loc.T("Nhận ") + Money.Format(_confirmPrice) + Loc.T(" vàng. Mua lại được trong ") + BuybackHours + Loc.T(" giờ."), _onDark);
			y += ChipHeight;
			if (_confirmGems > 0)
			{
				GUI.color = new Color(1f, 0.55f, 0.45f);
				GUI.Label(new Rect(x, y, w, 20f), _confirmGems + Loc.T(" viên ngọc phụ ma không tính vào giá, hết hạn mua lại là mất."), _onDark);
				GUI.color = prev;
			}
			// The buttons sit at the bottom whatever the height.
			y = rect.yMax - 12f - 26f;
			if (UiButton.Draw(new Rect(x, y, 120f, 26f), Loc.T("Bán")))
			{
				_hasSell = true;
				_sellSlot = _confirmSlot;
				_sellCount = _confirmCount;
				// The request uses the slot and count fixed when the prompt opened, not the
				// current selection.
				_confirmSlot = -1;
				_selectedBag = -1;
			}
			if (UiButton.Draw(new Rect(rect.xMax - 12f - 120f, y, 120f, 26f), Loc.T("Thôi"))) _confirmSlot = -1;
			// The press outside closes it, and is taken so it does not act on what is under it.
			if (_confirmSlot >= 0 && GuiShield.EatOutside(box) && !rect.Contains(Event.current.mousePosition))
				_confirmSlot = -1;
		}

		/// <summary>Still the slot the confirmation was asked about: same thing, same amount left.</summary>
		bool SameItem(int index, SlotView item)
		{
			if (index < 0 || index >= _bag.Length) return false;
			SlotView now = _bag[index];
			// A stack that grew still matches; one that fell below the chosen count, or a
			// different item, closes the prompt. Durability is not compared.
			return now.Kind == item.Kind && now.Id == item.Id && now.Quantity >= _confirmCount;
		}

		/// <summary>Socketed gems, for the warning.</summary>
		static int GemsIn(sbyte[] holes)
		{
			int count = 0;
			if (holes != null)
				for (int i = 0; i < holes.Length; i++) if (holes[i] >= 1) count++;
			return count;
		}

		/// <summary>What the server will credit, so the panel does not promise a number it does not keep.</summary>
		public static long SellPrice(SlotView slot, int count)
		{
			// A missing definition sells for 0.
			switch (slot.Kind)
			{
				case ItemKind.Armor:
					ItemDefinition armour = ItemStatsText.Armor(slot.Id);
					return armour == null ? 0 : ShopRules.SellPrice(armour.Price, slot.Durability, armour.Durability);
				case ItemKind.Weapon:
					WeaponDefinition weapon = ItemStatsText.Weapon(slot.Id);
					return weapon == null ? 0 : ShopRules.SellPrice(weapon.Price, (int)slot.Durability, weapon.Durability);
				default:
					GoodsDefinition goods = ItemStatsText.Goods(slot.Id);
					if (goods == null) return 0;
					// Goods with a Use are priced by ConsumableSellPrice, plain goods by
					// GoodsPrice.
					return goods.Use == null ? ShopRules.GoodsPrice(goods.Price, count) : ShopRules.ConsumableSellPrice(goods.Price, count);
			}
		}

		/// <summary>An equipment item's required level, as a tag.</summary>
		static string LevelTag(SlotView slot)
		{
			if (slot.Kind == ItemKind.Weapon)
			{
				WeaponDefinition weapon = ItemStatsText.Weapon(slot.Id);
				return weapon == null ? "" : Loc.T("  (cấp ") + weapon.NeedLevel + ")";
			}
			if (slot.Kind == ItemKind.Armor)
			{
				ItemDefinition armour = ItemStatsText.Armor(slot.Id);
				return armour == null ? "" : Loc.T("  (cấp ") + armour.NeedLevel + ")";
			}
			return "";
		}

		/// <summary>
		/// Shows the item as it will actually be bought: equipment at its full durability.
		/// </summary>
		static SlotView ToSlot(ShopEntry entry)
		{
			var slot = new SlotView { Kind = entry.Kind, Id = entry.ItemId, Quantity = 1 };
			if (entry.Kind == ItemKind.Weapon)
			{
				WeaponDefinition weapon = ItemStatsText.Weapon(entry.ItemId);
				// Clamped into ushort's range and to at least 1; an unknown weapon shows
				// durability 1.
				slot.Durability = (ushort)(weapon == null ? 1 : Mathf.Clamp(weapon.Durability, 1, 65535));
			}
			else if (entry.Kind == ItemKind.Armor)
			{
				ItemDefinition armour = ItemStatsText.Armor(entry.ItemId);
				slot.Durability = (ushort)(armour == null ? 1 : Mathf.Clamp(armour.Durability, 1, 65535));
			}
			return slot;
		}

		void EnsureStyles()
		{
			// Made once, on the first Draw: GUI.skin can only be read during OnGUI.
			if (_title != null) return;
			_chip = new GUIStyle(GUI.skin.button) { fontSize = 12, clipping = TextClipping.Clip };
			_chip.padding = new RectOffset(2, 2, 1, 1);
			_header = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold };
			_header.normal.textColor = UiInk.Gold;
			_title = new GUIStyle(GUI.skin.label) { fontSize = 16 };
			_title.normal.textColor = Color.white;
			_nameStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft };
			_onDark = new GUIStyle(GUI.skin.label);
			_onDark.normal.textColor = OnDark;
			_dim = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = false, clipping = TextClipping.Clip };
			_dim.normal.textColor = UiInk.Dim;
			_right = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperRight };
			_right.normal.textColor = OnDark;
			_price = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontSize = 12, clipping = TextClipping.Clip };
			_price.normal.textColor = Color.white;
			_cellStyle = new GUIStyle(GUI.skin.button) { fontSize = 12, wordWrap = true };
		}
	}
}
