/*
 * Stores refined trait lines per mount id; each entry holds up to eight slots, how many are
 * opened, and a bit mask of locked slots. Refine, EnsureFirst and Unlock roll new lines through a
 * caller-supplied next(bound) and MountRefine.Roll, creating an entry on first use. Lock masks are
 * checked by ValidLocks against the opened count before any reroll. Bonus and Resist read the
 * lines back as totals, and Format and Parse carry the whole book as one text line, with Parse
 * clamping or dropping bad parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Melbedor.Shared.Combat;

namespace Melbedor.Shared.Mounts
{
    // Bảng line tinh chế theo mount ở server. Trần 8 ô/mount. Format 'mountId=opened[+locks]:a.q.v,a.q.v,...;'.
    public sealed class MountTraitBook
    {
        private sealed class Entry
        {
            public int Locks; // bit i = ô i đang khóa.
            /// <summary>
            /// Starts at 1, the same count that Opened reports for a mount with no entry.
            /// </summary>
            public int Opened = 1;

            /// <summary>
            /// Always MaxLines long; slots at or past Opened stay empty.
            /// </summary>
            public readonly MountTrait[] Lines = new MountTrait[MountRefine.MaxLines];
        }

        /// <summary>
        /// Sorted, so Format writes mounts in ascending id order.
        /// </summary>
        private readonly SortedDictionary<ushort, Entry> _entries = new SortedDictionary<ushort, Entry>();

        public int Count { get { return _entries.Count; } }

        public int Opened(ushort mount) { Entry e; return _entries.TryGetValue(mount, out e) ? e.Opened : 1; }

        public MountTrait Line(ushort mount, int line)
        {
            Entry e;
            // Out-of-range slots and unknown mounts read as an empty line.
            return line < 0 || line >= MountRefine.MaxLines || !_entries.TryGetValue(mount, out e) ? default(MountTrait) : e.Lines[line];
        }

        public int Locks(ushort mount) { Entry e; return _entries.TryGetValue(mount, out e) ? e.Locks : 0; }

        // set cờ khóa; mask 0 cho mount chưa có entry không tạo entry rỗng.
        public bool SetLocks(ushort mount, int lockMask)
        {
            // An unknown mount counts as one opened slot, and a single slot cannot be locked, so
            // any nonzero mask fails here. As a result, EntryOf below only ever finds an existing
            // entry.
            if (mount == 0 || !ValidLocks(Opened(mount), lockMask)) return false;
            if (lockMask == 0 && !_entries.ContainsKey(mount)) return true;
            EntryOf(mount).Locks = lockMask;
            return true;
        }

        public Attributes Bonus(ushort mount)
        {
            Entry e;
            // Mount 0 and unknown mounts give Attributes.Zero.
            return mount != 0 && _entries.TryGetValue(mount, out e) ? MountRefine.Sum(e.Lines) : Attributes.Zero;
        }

        // tổng line kháng ngũ hành của mount.
        public int Resist(ushort mount)
        {
            Entry e;
            return mount != 0 && _entries.TryGetValue(mount, out e) ? MountRefine.SumResist(e.Lines) : 0;
        }

        // mask hợp lệ: không bit nào vượt số ô đã mở, số ô khóa ≤ MaxLocks và luôn còn ít nhất một ô không khóa.
        public static bool ValidLocks(int opened, int lockMask)
        {
            // Rejects negative masks and any bit at or above opened. With 3 opened, mask 3 locks
            // two slots and passes, mask 7 locks all three and fails, and mask 8 names slot 3 and
            // fails.
            if (lockMask < 0 || (lockMask >> opened) != 0) return false;
            var n = 0;
            for (var i = 0; i < opened; i++) if ((lockMask & (1 << i)) != 0) n++;
            // Requiring n < opened keeps at least one slot rerollable.
            return n <= MountRefine.MaxLocks && n < opened;
        }

        // lăn mount: line bị khóa GIỮ nguyên, line không khóa được thay bằng roll mới.
        // next(bound) = roller server (test inject seed).
        public bool Refine(ushort mount, int lockMask, Func<int, int> next, bool gems = false)
        {
            if (mount == 0 || !ValidLocks(Opened(mount), lockMask)) return false;
            var rec = EntryOf(mount);
            // The mask replaces the old lock state.
            rec.Locks = lockMask;
            // Rerolls the unlocked opened slots in ascending order, each taking three draws from
            // next, so a seeded roller gives repeatable lines.
            for (var i = 0; i < rec.Opened; i++)
                if ((lockMask & (1 << i)) == 0) rec.Lines[i] = MountRefine.Roll(next, gems);
            return true;
        }

        // roll line 0 nếu còn trống. Không đổi Opened. Trả false nếu đã có.
        public bool EnsureFirst(ushort mount, Func<int, int> next)
        {
            // Uses gold weights, and creates the entry if needed but leaves Opened at its default.
            if (mount == 0 || !Line(mount, 0).IsEmpty) return false;
            EntryOf(mount).Lines[0] = MountRefine.Roll(next, false);
            return true;
        }

        // mở ô kế với roll cổng Ngọc. capacity = sức chứa; next(bound) = roller server (test inject seed).
        public bool Unlock(ushort mount, int capacity, Func<int, int> next)
        {
            // Capacity above MaxLines is capped at 8, so the written index never passes 7. With 3
            // opened and capacity 5, the roll goes into slot 3 and Opened becomes 4.
            if (mount == 0 || Opened(mount) >= Math.Min(capacity, MountRefine.MaxLines)) return false;
            var rec = EntryOf(mount);
            // Uses gem weights; the new slot is unlocked, so the existing mask stays valid.
            rec.Lines[rec.Opened] = MountRefine.Roll(next, true);
            rec.Opened++;
            return true;
        }

        private Entry EntryOf(ushort mount)
        {
            Entry rec;
            if (!_entries.TryGetValue(mount, out rec))
            {
                rec = new Entry();
                _entries[mount] = rec;
            }
            return rec;
        }

        public string Format()
        {
            var b = new StringBuilder();
            foreach (var kv in _entries)
            {
                if (b.Length > 0) b.Append(';');
                b.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append('=').Append(kv.Value.Opened.ToString(CultureInfo.InvariantCulture));
                // A zero mask writes no "+" part.
                if (kv.Value.Locks != 0) b.Append('+').Append(kv.Value.Locks.ToString(CultureInfo.InvariantCulture)); // không khóa giữ format cũ.
                b.Append(':');
                // Pads the output to at least three slots, and an empty slot is written as nothing
                // between commas, so one opened line gives "12=1:0.2.45,,".
                var show = Math.Max(MountRefine.StandardLines, kv.Value.Opened); // luôn ghi tối thiểu 3 ô.
                for (var i = 0; i < show; i++)
                {
                    if (i > 0) b.Append(',');
                    var line = kv.Value.Lines[i];
                    if (!line.IsEmpty) b.Append(line.Attribute.ToString(CultureInfo.InvariantCulture)).Append('.').Append(line.Quality.ToString(CultureInfo.InvariantCulture)).Append('.').Append(line.Value.ToString(CultureInfo.InvariantCulture));
                }
            }
            return b.ToString();
        }

        public static MountTraitBook Parse(string text)
        {
            var book = new MountTraitBook();
            if (string.IsNullOrEmpty(text)) return book;
            foreach (var entryText in text.Split(';'))
            {
                var eq = entryText.IndexOf('=');
                var colon = entryText.IndexOf(':');
                // Skips entries without "=" or with ":" not after it; when a mount id repeats, the
                // later entry is kept.
                if (eq <= 0 || colon <= eq) continue;
                ushort mount;
                int opened;
                int locks = 0;
                if (!ushort.TryParse(entryText.Substring(0, eq), NumberStyles.None, CultureInfo.InvariantCulture, out mount) || mount == 0) continue;
                var head = entryText.Substring(eq + 1, colon - eq - 1);
                var plus = head.IndexOf('+');
                if (plus >= 0)
                {
                    // A lock mask that fails to parse leaves locks at 0.
                    int.TryParse(head.Substring(plus + 1), NumberStyles.None, CultureInfo.InvariantCulture, out locks);
                    head = head.Substring(0, plus);
                }
                if (!int.TryParse(head, NumberStyles.None, CultureInfo.InvariantCulture, out opened)) continue;
                // Opened is clamped to 1..MaxLines, so 0 becomes 1 and 12 becomes 8.
                var entry = new Entry { Opened = Math.Max(1, Math.Min(MountRefine.MaxLines, opened)) };
                if (ValidLocks(entry.Opened, locks)) entry.Locks = locks; // mask lệch số ô = bỏ qua, không vứt cả entry.
                var parts = entryText.Substring(colon + 1).Split(',');
                // Only the first Opened parts are read, so padding slots are ignored, and a part
                // that fails to parse leaves its slot empty.
                for (var i = 0; i < parts.Length && i < entry.Opened; i++)
                {
                    MountTrait line;
                    if (TryParseLine(parts[i], out line)) entry.Lines[i] = line;
                }
                book._entries[mount] = entry;
            }
            return book;
        }

        private static bool TryParseLine(string text, out MountTrait line)
        {
            line = default(MountTrait);
            var parts = text.Split('.');
            // Needs exactly three dot-separated numbers; an empty padding part gives one field and
            // fails.
            if (parts.Length != 3) return false;
            byte a, q;
            ushort v;
            if (!byte.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out a)) return false;
            if (!byte.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out q)) return false;
            if (!ushort.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out v)) return false;
            // A value of 0 passes and yields an empty line.
            if (a >= MountRefine.AttributeNames.Length || q >= MountRefine.QualityCount) return false;
            line = new MountTrait(a, q, v);
            return true;
        }
    }
}
