using System;
using System.Collections.Generic;
using System.Globalization;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    /// <summary>Sổ sự kiện: danh sách luôn có, chi tiết từng mục.</summary>
    public sealed class EventBook
    {
        readonly List<LiveEventInfo> _events = new List<LiveEventInfo>();
        readonly Dictionary<long, EventDetailPacket> _details = new Dictionary<long, EventDetailPacket>();
        readonly Dictionary<long, TopUpGiftDetailPacket> _gifts = new Dictionary<long, TopUpGiftDetailPacket>();
        readonly Dictionary<long, TopUpStreakDetailPacket> _streaks = new Dictionary<long, TopUpStreakDetailPacket>();

        /// <summary>Xóa hết danh sách sự kiện cùng mọi chi tiết đã nhận.</summary>
        public void Clear()
        {
            _events.Clear();
            _details.Clear();
            _gifts.Clear();
            _streaks.Clear();
        }

        public void Apply(LiveEventsPacket packet)
        {
            _events.Clear();
            if (packet.Events != null) _events.AddRange(packet.Events);
            // Sự kiện đã hết / không còn trong danh sách thì bỏ chi tiết.
            var stale = new List<long>();
            foreach (var id in _details.Keys)
            {
                bool alive = false;
                for (int i = 0; i < _events.Count; i++)
                {
                    if (_events[i].Id == id) { alive = true; break; }
                }
                if (!alive) stale.Add(id);
            }
            // Keys are removed only after the loop, because changing a dictionary while
            // enumerating its Keys throws. A null Events list leaves the list empty, so every
            // stored detail is dropped.
            for (int i = 0; i < stale.Count; i++) _details.Remove(stale[i]);
            // Quà mốc nạp làm theo danh sách vẫn phát: bỏ chi tiết mốc đã hết hạn.
            stale.Clear();
            foreach (var id in _gifts.Keys)
            {
                bool alive = false;
                for (int i = 0; i < _events.Count; i++)
                {
                    if (_events[i].Id == id) { alive = true; break; }
                }
                if (!alive) stale.Add(id);
            }
            for (int i = 0; i < stale.Count; i++) _gifts.Remove(stale[i]);
            // Chuỗi nạp cũng thế: hết mùa thì bỏ chi tiết.
            stale.Clear();
            foreach (var id in _streaks.Keys)
            {
                bool alive = false;
                for (int i = 0; i < _events.Count; i++)
                {
                    if (_events[i].Id == id) { alive = true; break; }
                }
                if (!alive) stale.Add(id);
            }
            for (int i = 0; i < stale.Count; i++) _streaks.Remove(stale[i]);
        }

        public void Apply(EventDetailPacket detail)
        {
            // Replaces any earlier detail for the same id. A detail for an event not in the list
            // is kept until the next list arrives, which drops it.
            _details[detail.Id] = detail;
        }

        /// <summary>Hạng và thưởng của mốc nạp còn kiếm được.</summary>
        public void Apply(TopUpGiftDetailPacket gift)
        {
            _gifts[gift.Id] = gift;
        }

        public bool TryGetGift(long id, out TopUpGiftDetailPacket gift)
        {
            return _gifts.TryGetValue(id, out gift);
        }

        /// <summary>Mốc thưởng của chuỗi nạp.</summary>
        public void Apply(TopUpStreakDetailPacket streak)
        {
            _streaks[streak.Id] = streak;
        }

        public bool TryGetStreak(long id, out TopUpStreakDetailPacket streak)
        {
            return _streaks.TryGetValue(id, out streak);
        }

        /// <summary>Thưởng một mốc, theo thứ tự của ngôn ngữ: "Ngày 4: ...".</summary>
        public static string StreakLine(int day, TopUpStreakReward reward, System.Func<ItemKind, ushort, string> itemName)
        {
            var tier = new EventRankTier { Gold = reward.Gold, Gems = reward.Gems, Items = reward.Items };
            return Loc.T("Ngày ") + day + ": " + TierReward(tier, itemName);
        }

        /// <summary>Thưởng một mốc nạp, theo thứ tự của ngôn ngữ: "Nạp đủ N đ: ...".</summary>
        public static string GiftLine(TopUpGiftMilestone milestone,
            System.Func<ItemKind, ushort, string> itemName)
        {
            var tier = new EventRankTier
            {
                Gold = milestone.Gold,
                Gems = milestone.Gems,
                Items = milestone.Items
            };
            return Loc.T("Nạp đủ ") + Number(milestone.AmountVnd) + Loc.T(" đ: ") +
                   TierReward(tier, itemName);
        }

        /// <summary>Sau khi nhận thưởng: chỉ cập nhật số hộp của mình.</summary>
        public void Apply(EventResultPacket result)
        {
            EventDetailPacket detail;
            // A result for an event whose detail was never received, or has been dropped, is
            // ignored.
            if (!_details.TryGetValue(result.EventId, out detail)) return;
            detail.MyBoxes = result.MyBoxes;
            // Write the entry back: if the packet type is a value type, the change above affected
            // only the local copy.
            _details[result.EventId] = detail;
        }

        /// <summary>Một sự kiện cùng chi tiết (nếu đã nhận về); false nếu không.</summary>
        public bool TryGet(long id, out LiveEventInfo info, out EventDetailPacket detail)
        {
            info = default(LiveEventInfo);
            detail = default(EventDetailPacket);
            bool found = false;
            for (int i = 0; i < _events.Count; i++)
            {
                if (_events[i].Id == id) { info = _events[i]; found = true; break; }
            }
            // Returns false when the event is listed but its detail has not arrived, even though
            // info has already been filled.
            return found && _details.TryGetValue(id, out detail);
        }

        public bool TryGetDetail(long id, out EventDetailPacket detail)
        {
            return _details.TryGetValue(id, out detail);
        }

        /// <summary>Đang mở: từ lúc bắt đầu đến trước lúc kết thúc.</summary>
        public static bool IsRunning(LiveEventInfo info, long nowUnix)
        {
            // The start is inclusive and the end exclusive, so at exactly EndsAtUnix the event no
            // longer counts as running.
            return info.StartsAtUnix <= nowUnix && nowUnix < info.EndsAtUnix;
        }

        /// <summary>Các sự kiện NPC đang mở tại NPC có key này (để đánh dấu phao NPC).</summary>
        public List<LiveEventInfo> RunningAtNpc(string npcKey, long nowUnix)
        {
            var result = new List<LiveEventInfo>();
            if (string.IsNullOrEmpty(npcKey)) return result;
            for (int i = 0; i < _events.Count; i++)
            {
                var info = _events[i];
                if (info.Type != LiveEventType.CollectExchange) continue;
                if (!IsRunning(info, nowUnix)) continue;
                EventDetailPacket detail;
                // NPC events with no detail yet, or no NPC keys, are never marked.
                if (!_details.TryGetValue(info.Id, out detail) || detail.NpcKeys == null) continue;
                for (int j = 0; j < detail.NpcKeys.Count; j++)
                {
                    // Break so an event listing the same key twice is added only once.
                    if (detail.NpcKeys[j] == npcKey) { result.Add(info); break; }
                }
            }
            return result;
        }

        public static string LevelLine(EventDetailPacket detail)
        {
            var parts = new List<string>();
            // Zero fields are omitted. When all three are zero the line is empty.
            if (detail.MinLevel > 0) parts.Add(Loc.T("Nhân vật cấp ") + detail.MinLevel + "+");
            if (detail.MonsterMinLevel > 0) parts.Add(Loc.T("quái từ cấp ") + detail.MonsterMinLevel);
            if (detail.LevelWindow > 0) parts.Add(Loc.T("quái không thấp hơn bạn quá ") + detail.LevelWindow + Loc.T(" cấp"));
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>Một dòng mô tả bậc thưởng, theo thứ tự của ngôn ngữ.</summary>
        public static string TierName(EventRankTier tier)
        {
            // To of 0 marks an open-ended tier, e.g. From 11 gives "rank 11 onwards". From 4 with
            // To 10 gives "rank 4–10".
            if (tier.To == 0) return Loc.T("hạng ") + tier.From + Loc.T(" trở đi");
            if (tier.From != tier.To) return Loc.T("hạng ") + tier.From + "–" + tier.To;
            return Loc.T("hạng ") + tier.From;
        }

        /// <summary>Thưởng của một bậc, đủ cả y như thưởng thực tế:
        /// vật phẩm + ngọc + vàng.</summary>
        public static string TierReward(EventRankTier tier, System.Func<ItemKind, ushort, string> itemName)
        {
            var parts = new List<string>();
            if (tier.Items != null)
            {
                for (int i = 0; i < tier.Items.Count; i++)
                {
                    var reward = tier.Items[i];
                    string name = itemName != null ? itemName(reward.Kind, reward.ItemId) : Loc.T("Vật phẩm");
                    // A count of 1 or less shows the bare name. A count of 3 gives "3 name".
                    parts.Add(reward.Count > 1 ? (reward.Count + " " + name) : name);
                }
            }
            // Order is items, then gems, then gold. Zero amounts are left out, so an empty tier
            // yields an empty string.
            if (tier.Gems > 0) parts.Add(Number(tier.Gems) + Loc.T(" ngọc"));
            if (tier.Gold > 0) parts.Add(Number(tier.Gold) + Loc.T(" vàng"));
            return string.Join(" + ", parts.ToArray());
        }

        /// <summary>Một dòng đủ: hộp tối thiểu + thưởng cả y.</summary>
        public static string TierLine(EventRankTier tier, System.Func<ItemKind, ushort, string> itemName)
        {
            string min = tier.MinBoxes > 0 ? (Loc.T(" (từ ") + tier.MinBoxes + Loc.T(" hộp)")) : "";
            string name = TierName(tier);
            return char.ToUpper(name[0], CultureInfo.InvariantCulture) + name.Substring(1) +
                   min + ": " + TierReward(tier, itemName);
        }

        /// <summary>Ghép được bao nhiêu: nguyên liệu ít nhất chia cho mẫu của công thức.</summary>
        public static int Craftable(EventDetailPacket detail, System.Func<ushort, int> have)
        {
            if (detail.Cost == null || detail.Cost.Count == 0 || have == null) return 0;
            int limit = int.MaxValue;
            for (int i = 0; i < detail.Cost.Count; i++)
            {
                int need = detail.Cost[i].Count;
                // Entries needing zero or less are skipped. If every entry is skipped, the limit
                // stays at MaxValue and 0 is returned.
                if (need <= 0) continue;
                // Integer division rounds down. With 7 of A needing 3 and 10 of B needing 2, the
                // limits are 2 and 5, so 2 boxes can be crafted.
                limit = Math.Min(limit, have(detail.Cost[i].GoodsId) / need);
            }
            return limit == int.MaxValue ? 0 : limit;
        }

        /// <summary>Giá một hộp ghép, tính bằng ngọc theo giá nguyên liệu trong cửa hàng.</summary>
        public static long BoxPrice(EventDetailPacket detail)
        {
            if (detail.Cost == null || detail.Shop == null) return 0;
            long gems = 0;
            for (int i = 0; i < detail.Cost.Count; i++)
            {
                int price = 0;
                for (int j = 0; j < detail.Shop.Count; j++)
                {
                    if (detail.Shop[j].GoodsId == detail.Cost[i].GoodsId) { price = detail.Shop[j].Gems; break; }
                }
                // One ingredient with no positive shop price makes the whole price 0, rather than
                // a partial sum.
                if (price <= 0) return 0; // không tính được thì khỏi đoán
                // The product is widened to long so large counts cannot overflow int. A price of
                // 15 gems with a count of 3 adds 45.
                gems += (long)price * detail.Cost[i].Count;
            }
            return gems;
        }

        public static string Describe(EventRejection rejection)
        {
            switch (rejection)
            {
                // None maps to an empty string, so callers can show nothing. Unlisted values fall
                // to the generic message.
                case EventRejection.None: return "";
                case EventRejection.NotRunning: return Loc.T("Sự kiện đã kết thúc hoặc chưa bắt đầu.");
                case EventRejection.NotNearNpc: return Loc.T("Hãy đứng gần NPC sự kiện.");
                case EventRejection.NotEnoughMaterials: return Loc.T("Chưa đủ nguyên liệu.");
                case EventRejection.NotEnoughGems: return Loc.T("Không đủ ngọc.");
                case EventRejection.BagFull: return Loc.T("Túi đầy — dọn túi rồi thử lại.");
                case EventRejection.BadAmount: return Loc.T("Số lượng không hợp lệ.");
                case EventRejection.Dead: return Loc.T("Không làm được khi đã gục.");
                case EventRejection.NotSold: return Loc.T("Món này không bán trong sự kiện.");
                case EventRejection.Busy: return Loc.T("Đang giao dịch — xong rồi quay lại.");
                default: return Loc.T("Không thực hiện được.");
            }
        }

        public static string Number(long value)
        {
            // The invariant grouping comma is swapped for a space, so 1234567 becomes "1 234 567".
            return value.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', ' ');
        }
    }
}
