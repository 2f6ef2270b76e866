using System.Collections.Generic;
using System;
using System.Globalization;
using System.Text;
namespace Melbedor.Shared.Titles
{
    /// <summary>Danh hiệu người chơi sở hữu — tối đa <see cref="TitleRules.MaxTitles"/> cái,
    /// trùng thì cộng dồn hạn, còn hạn mới đeo được.</summary>
    public sealed class TitleBook
    {
        /// <summary>
        /// 0 means nothing is worn. This may still hold a title whose time has run out, so read it
        /// through Usable.
        /// </summary>
        public ushort Active { get; private set; }
        public int Count { get { return _entries.Count; } }

        private sealed class Entry
        {
            /// <summary>
            /// Unix seconds; Permanent (0) means it never expires.
            /// </summary>
            public long Until = 0;
            // 3 lượt chọn THEO TỪNG DANH HIỆU, không dùng chung một bộ cho cả sở hữu.
            public byte[] Picks = new byte[3];
        }
        /// <summary>Từng danh hiệu một lần, mỗi cái giữ hạn dùng RIÊNG.</summary>
        private readonly SortedDictionary<ushort, Entry> _entries = new SortedDictionary<ushort, Entry>();

        public const long Permanent = 0;

        private const long SecondsPerDay = 24L * 3600;

        /// <summary>Đã đủ số danh hiệu tối đa mà danh hiệu này chưa có trong sách.</summary>
        public bool IsFullFor(ushort title)
            => _entries.Count >= TitleRules.MaxTitles && !_entries.ContainsKey(title);

        /// <summary>Có danh hiệu này và còn hạn.</summary>
        public bool Owns(ushort title, long nowUnix)
            => title != 0 && _entries.TryGetValue(title, out var e) && (e.Until == Permanent || e.Until > nowUnix);

        /// <summary>Cộng dồn đồng hồ. Số dư đã hết hạn tính lại từ hiện tại; con số cộng nối
        /// vào số dư còn lại, nên mua sớm không làm mất ngày. Không sở hữu mà đã đủ
        /// <see cref="TitleRules.MaxTitles"/> thì từ chối. Chưa đeo danh hiệu nào còn hạn thì
        /// danh hiệu vừa nhận trở thành danh hiệu đang đeo.</summary>
        public bool Grant(ushort title, int days, long nowUnix, int optionCount)
        {
            // Title 0 is the "none" value of Active, so it can never be owned. A new entry starts
            // its clock at nowUnix, so the days below count from now.
            if (title == 0 || IsFullFor(title)) return false;

            // Bộ lượt chọn phải luôn hợp lệ với số dòng của danh hiệu này, nếu không thì về mặc định.
            if (!_entries.TryGetValue(title, out Entry e)) { e = new Entry { Until = nowUnix }; _entries[title] = e; e.Picks = TitleRules.DefaultPicks(optionCount); }
            else if (!TitleRules.ValidPicks(e.Picks, optionCount)) { e.Picks = TitleRules.DefaultPicks(optionCount); }

            // Zero or negative days makes the title permanent. A permanent title stays permanent
            // whatever days later grants add.
            if (days <= 0) e.Until = Permanent;
            else if (e.Until != Permanent) { long baseTime = e.Until > nowUnix ? e.Until : nowUnix; e.Until = baseTime + days * SecondsPerDay; }
            // Only takes over when nothing usable is worn, so a still-valid choice is kept.
            if (Usable(nowUnix) == 0) Active = title;
            return true;
        }

        /// <summary>Hạn dùng của danh hiệu, nếu có trong sách.</summary>
        public bool TryGetUntil(ushort title, out long until)
        {
            bool ok = _entries.TryGetValue(title, out Entry e);
            // A missing title also yields 0, the Permanent value, so check the return value.
            until = ok ? e.Until : 0;
            return ok;
        }

        /// <summary>Đang đeo cái gì mà vẫn còn hạn — 0 thì chưa đeo hoặc vừa hết hạn.
        /// Không ghi lại Active nếu hết hạn: lúc hồi phục lại là tự hiện.</summary>
        public ushort Usable(long nowUnix)
            => Owns(Active, nowUnix) ? Active : (ushort)0;

        public bool Select(ushort title, long nowUnix)
        {
            if (!Owns(title, nowUnix)) return false;
            Active = title;
            return true;
        }
        public void Unselect() => Active = 0;

        /// <summary>Bản sao để phía giao diện xem — không để lộ mảng bên trong.</summary>
        public byte[] Picks(ushort title) => _entries.TryGetValue(title, out Entry e) ? (byte[])e.Picks.Clone() : null;

        /// <summary>Chỉ nhận khi DANH HIỆU NÀY đang còn hạn.</summary>
        public bool SetPicks(ushort title, byte[] picks, int optionCount, long nowUnix)
        {
            if (!Owns(title, nowUnix) || !TitleRules.ValidPicks(picks, optionCount)) return false;
            // Stored as a copy so the caller cannot change the array after it was validated.
            _entries[title].Picks = (byte[])picks.Clone();
            return true;
        }

        public void CopyValid(long nowUnix, List<KeyValuePair<ushort, long>> into)
        {
            // The list is emptied first, and entries come out in ascending title id order.
            into.Clear();
            foreach (var kv in _entries)
                if (kv.Value.Until == Permanent || kv.Value.Until > nowUnix)
                    into.Add(new KeyValuePair<ushort, long>(kv.Key, kv.Value.Until));
        }

        /// <summary>Dạng lưu: <c>Active|id=until:p.p.p;…</c>.</summary>
        public string Format()
        {
            // Example: "5|5=0:0.1.2;9=86400:1.0.2". Parse accepts exactly three picks per entry,
            // and every stored Picks array has three.
            var sb = new StringBuilder();
            sb.Append(Active.ToString(CultureInfo.InvariantCulture)).Append('|');
            bool first = true;
            foreach (var kv in _entries)
            {
                if (!first) sb.Append(';');
                first = false;
                sb.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append('=')
                  .Append(kv.Value.Until.ToString(CultureInfo.InvariantCulture)).Append(':');
                for (int i = 0; i < kv.Value.Picks.Length; i++)
                {
                    if (i > 0) sb.Append('.');
                    sb.Append(kv.Value.Picks[i].ToString(CultureInfo.InvariantCulture));
                }
            }
            return sb.ToString();
        }
        public static TitleBook Parse(string text)
        {
            var book = new TitleBook();
            if (string.IsNullOrEmpty(text)) return book;
            int bar = text.IndexOf('|');
            if (bar < 0) return book;

            // A bad or missing active part leaves 0. NumberStyles.None refuses signs and spaces.
            ushort.TryParse(text.Substring(0, bar), NumberStyles.None, CultureInfo.InvariantCulture, out ushort active);

            // Phần nào hỏng thì bỏ qua riêng phần đó.
            string[] parts = text.Substring(bar + 1).Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                int eq = parts[i].IndexOf('='), colon = parts[i].IndexOf(':');
                // Needs a non-empty id and the first ':' placed after '='. Id 0 is dropped, as in
                // Grant.
                if (eq <= 0 || colon <= eq
                    || !ushort.TryParse(parts[i].Substring(0, eq), NumberStyles.None, CultureInfo.InvariantCulture, out ushort id)
                    || id == 0
                    || !long.TryParse(parts[i].Substring(eq + 1, colon - eq - 1), NumberStyles.None, CultureInfo.InvariantCulture, out long until))
                    continue;
                string[] pick = parts[i].Substring(colon + 1).Split('.');
                // Picks are not checked against the option count here; Grant does that when the
                // title is granted again.
                if (pick.Length != 3) continue;
                var picks = new byte[3];
                bool ok = true;
                for (int p = 0; p < pick.Length && ok; p++) ok = byte.TryParse(pick[p], NumberStyles.None, CultureInfo.InvariantCulture, out picks[p]);
                if (!ok) continue;
                // A repeated id overwrites the earlier entry.
                book._entries[id] = new Entry { Until = until, Picks = picks };
            }
            // An expired active title is kept, which matches Usable; an id without an entry is
            // dropped.
            if (book._entries.ContainsKey(active)) book.Active = active;
            return book;
        }
    }
}
