/*
 * Keeps an account's mounts as a map from key to expiry in unix seconds, where 0 means permanent.
 * Keys below ExtraKeyBase are the mount images themselves. A repeat permanent grant of an image is
 * stored under a spare key at or above ExtraKeyBase, and _images records which image that key
 * shows. Active is the chosen mount and Stowed hides it without giving up ownership; Grant, Usable
 * and Parse keep Active pointing at a held key. Format and Parse turn the book into one text line
 * and back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Melbedor.Shared.Mounts
{
    // Sách mount → hạn sở hữu (unix giây) của acc. 0 = vĩnh viễn; gia hạn cộng dồn từ max(hạn cũ, now).
    public sealed class MountBook
    {
        public const long Permanent = 0;
        private const long SecondsPerDay = 86400;

        public const ushort ExtraKeyBase = 61440; // key ảo 61440..65535 (0xF000..0xFFFF)

        /// <summary>
        /// Sorted by key, so the fallback in Usable picks the lowest valid key and Format writes
        /// keys in ascending order.
        /// </summary>
        private readonly SortedDictionary<ushort, long> _until = new SortedDictionary<ushort, long>();
        private readonly Dictionary<ushort, ushort> _images = new Dictionary<ushort, ushort>();

        public ushort Active { get; private set; }
        // Cất bia: acc có mount nhưng không cưỡi.
        public bool Stowed { get; private set; }

        // Cất bia = Unselect.
        public void Unselect()
        {
            Stowed = true;
        }

        public int Count { get { return _until.Count; } }

        public ushort ImageOf(ushort key)
        {
            // Key 0 means no mount; a spare key with no recorded image also maps to 0.
            if (key == 0) return 0;
            if (key < ExtraKeyBase) return key;
            ushort img;
            return _images.TryGetValue(key, out img) ? img : (ushort)0;
        }

        public ushort Grant(ushort image, int days, long nowUnix)
        {
            // Zero and spare-range images are refused and return 0.
            if (image == 0 || image >= ExtraKeyBase) return 0;
            long cur;
            var owned = _until.TryGetValue(image, out cur);
            var tKey = image;
            // A permanent mount granted again permanently gets a spare key. A permanent mount
            // granted with days is left unchanged, and the image key is returned.
            if (owned && cur == 0)
            {
                if (days <= 0)
                {
                    // Returns 0 once every spare key is taken, and the grant is refused.
                    tKey = NextExtraKey();
                    if (tKey == 0) return 0;
                    _until[tKey] = 0;
                    _images[tKey] = image;
                }
            }
            else if (days <= 0)
            {
                // A permanent grant overwrites any timed or expired expiry on the same key.
                _until[image] = 0;
            }
            else
            {
                // An expiry 100 seconds ahead plus 2 days gives now+100+172800, while an expired
                // entry restarts from now and gives now+172800. The multiply widens days to long.
                _until[image] = (owned && cur > nowUnix ? cur : nowUnix) + days * SecondsPerDay;
            }
            // Moves Active to the granted key only when the current one is unset or has lapsed.
            if (!Owns(Active, nowUnix)) Active = tKey;
            return tKey;
        }

        /// <summary>
        /// Mirrors Grant: true when Grant would add a key, either for an unowned image or for a
        /// second permanent copy. An expired timed entry reuses its key, so it returns false.
        /// </summary>
        public bool NeedsRoom(ushort image, int days)
        {
            long cur;
            if (!_until.TryGetValue(image, out cur)) return true;
            return cur == 0 && !(days > 0);
        }

        public bool IsFull { get { return _until.Count >= 51; } }

        // Số mount dùng được (vĩnh viễn hoặc còn hạn) có cùng hình.
        public int CountOf(ushort image, long nowUnix)
        {
            int n = 0;
            // Spare keys count under the image they show.
            foreach (var kv in _until)
                if (ImageOf(kv.Key) == image && (kv.Value == 0 || kv.Value > nowUnix)) n++;
            return n;
        }

        private ushort NextExtraKey()
        {
            // The counter is an int so that the bound 0xFFFF can be reached without a ushort
            // wrapping; the loop returns the lowest free spare key.
            for (var k = (int)ExtraKeyBase; k <= 0xFFFF; k++)
                if (!_until.ContainsKey((ushort)k)) return (ushort)k;
            return 0;
        }

        public bool Owns(ushort mount, long nowUnix)
        {
            long until;
            // Expired entries stay in the book but are not owned.
            return mount != 0 && _until.TryGetValue(mount, out until) && (until == 0 || until > nowUnix);
        }

        public ushort Usable(long nowUnix)
        {
            // When stowed, returns 0 without touching Active.
            if (Stowed) return 0; // sách giữ sở hữu, cưỡi = 0.
            if (Owns(Active, nowUnix)) return Active;
            // When Active has lapsed, falls back to the lowest valid key and stores it as Active;
            // returns 0 when nothing is valid.
            foreach (var kv in _until)
                if (kv.Value == 0 || kv.Value > nowUnix) { Active = kv.Key; return Active; }
            return 0;
        }

        public bool Select(ushort mount, long nowUnix)
        {
            if (!Owns(mount, nowUnix)) return false;
            Active = mount;
            Stowed = false; // chủ động cưỡi = thu hồi cất bia.
            return true;
        }

        /// <summary>
        /// Returns the stored expiry even if it has already passed.
        /// </summary>
        public bool TryGetUntil(ushort mount, out long untilUnix) { return _until.TryGetValue(mount, out untilUnix); }

        public void CopyValid(long nowUnix, List<KeyValuePair<ushort, long>> into)
        {
            // Appends to the list without clearing it first.
            foreach (var kv in _until)
                if (kv.Value == 0 || kv.Value > nowUnix) into.Add(kv);
        }

        public string Format()
        {
            // An empty book writes "" even when stowed, so the stowed flag does not survive.
            if (_until.Count == 0) return "";
            var sb = new StringBuilder();
            if (Stowed) sb.Append('!'); // cờ cất bia.
            // The layout is an optional "!", then Active, then "|", then key=expiry items, with
            // "@image" added on spare keys, for example "!5|5=0,61440=0@5".
            sb.Append(Active.ToString(CultureInfo.InvariantCulture)).Append('|');
            var first = true;
            foreach (var kv in _until)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append('=').Append(kv.Value.ToString(CultureInfo.InvariantCulture));
                ushort img;
                if (_images.TryGetValue(kv.Key, out img)) sb.Append('@').Append(img.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static MountBook Parse(string text)
        {
            var b = new MountBook();
            if (string.IsNullOrEmpty(text)) return b;
            if (text[0] == '!') { b.Stowed = true; text = text.Substring(1); } // cờ cất bia ở đầu.
            var bar = text.IndexOf('|');
            // Without a "|" the book stays empty, keeping only a stowed flag already read.
            if (bar < 0) return b;
            // Each malformed item is skipped on its own instead of failing the whole text.
            var items = text.Substring(bar + 1).Split(',');
            foreach (var item in items)
            {
                var eq = item.IndexOf('=');
                if (eq <= 0) continue;
                ushort id;
                ushort img = 0;
                long until;
                var tail = item.Substring(eq + 1);
                var at = tail.IndexOf('@');
                // The "@image" suffix is split off before the expiry is read.
                if (at >= 0) { if (!ushort.TryParse(tail.Substring(at + 1), NumberStyles.None, CultureInfo.InvariantCulture, out img)) continue; tail = tail.Substring(0, at); }
                if (!ushort.TryParse(item.Substring(0, eq), NumberStyles.None, CultureInfo.InvariantCulture, out id)) continue;
                if (!long.TryParse(tail, NumberStyles.None, CultureInfo.InvariantCulture, out until) || id == 0) continue;
                // Key ảo PHẢI có @; key thường KHÔNG được có @.
                if (id >= ExtraKeyBase) { if (img == 0 || img >= ExtraKeyBase) continue; b._images[id] = img; }
                else if (at >= 0) continue;
                b._until[id] = until;
            }
            ushort act;
            // Active is taken only if it names a key that survived parsing; otherwise it stays 0.
            if (ushort.TryParse(text.Substring(0, bar), NumberStyles.None, CultureInfo.InvariantCulture, out act) && b._until.ContainsKey(act)) b.Active = act;
            return b;
        }
    }
}
