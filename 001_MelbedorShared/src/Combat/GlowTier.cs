/*
 * Maps an item's summed gem modulus to a glow tier. Each GlowTier pairs a threshold with weapon
 * and armor sprite and animation ids, and GlowCatalog reads the tiers from JSON and picks the one
 * with the highest threshold that the sum reaches. Load publishes the parsed catalog for Current,
 * which throws until a load has happened; Parse on its own only returns a new catalog.
 */
using System.Collections.Generic;
using System.IO;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Combat
{
    public sealed class GlowTier
    {
        public int Level { get; private set; }
        /// <summary>
        /// Threshold in 0..1000 that the summed modulus must reach; each sprite and animation id
        /// lies in 1..65535.
        /// </summary>
        public double From { get; private set; }
        public ushort WeaponSprite { get; private set; }
        public ushort WeaponAnim { get; private set; }
        public ushort ArmorSprite { get; private set; }
        public ushort ArmorAnim { get; private set; }

        internal GlowTier(int level, double from, ushort weaponSprite, ushort weaponAnim,
            ushort armorSprite, ushort armorAnim)
        {
            Level = level;
            From = from;
            WeaponSprite = weaponSprite;
            WeaponAnim = weaponAnim;
            ArmorSprite = armorSprite;
            ArmorAnim = armorAnim;
        }
    }

    public sealed class GlowCatalog
    {
        public const string FileName = "config/glow.json";

        /// <summary>
        /// Set only by Load; Current throws while it is null.
        /// </summary>
        private static GlowCatalog _current;
        private readonly List<GlowTier> _tiers;

        private GlowCatalog(List<GlowTier> tiers)
        {
            _tiers = tiers;
        }

        public static GlowCatalog Current
        {
            get
            {
                GlowCatalog catalog = _current;
                if (catalog == null)
                    throw new ConfigException(FileName, "GlowCatalog chưa được nạp.");
                return catalog;
            }
        }

        public static bool IsLoaded { get { return _current != null; } }
        public IReadOnlyList<GlowTier> Tiers { get { return _tiers; } }

        /// <summary>
        /// Picks the largest From not above sumModulus, and the 1e-9 slack lets a sum that
        /// floating-point error leaves a hair under a threshold still count. Example: tiers from
        /// 0.5 and 1.0 with a sum of 0.9999999999 give the 1.0 tier, and a sum below every
        /// threshold gives null. File order does not matter; on equal From the tier listed first is
        /// kept.
        /// </summary>
        public GlowTier For(double sumModulus)
        {
            GlowTier result = null;
            for (int i = 0; i < _tiers.Count; i++)
                if (sumModulus + 1e-9 >= _tiers[i].From)
                    if (result == null || _tiers[i].From > result.From) result = _tiers[i];
            return result;
        }

        /// <summary>Tier theo cấp. Null nếu cấp đó không tồn tại trong bảng.</summary>
        public GlowTier At(int level)
        {
            // When two tiers share a level, the one listed first is returned.
            for (int i = 0; i < _tiers.Count; i++)
                if (_tiers[i].Level == level) return _tiers[i];
            return null;
        }

        public static GlowCatalog LoadFromFile(string path)
        {
            // Checked first so a missing file is reported through ConfigException.
            if (!File.Exists(path)) throw new ConfigException(FileName, "không tìm thấy file: " + path);
            return Load(File.ReadAllText(path));
        }

        /// <summary>
        /// origin replaces the file label in error messages; the assignment happens only after
        /// Parse returns, so a failed parse keeps the previous catalog.
        /// </summary>
        public static GlowCatalog Load(string json, string origin = null)
        {
            return _current = Parse(json, origin);
        }

        public static GlowCatalog Parse(string json, string origin = null)
        {
            // LoadFromFile passes no origin, so its errors carry FileName rather than the real
            // path.
            string file = origin ?? FileName;
            JsonValue root = ConfigReader.ParseObject(file, json);
            var tiers = new List<GlowTier>();
            // Each glow element needs weapon and armor objects; because tiers have no key, errors
            // are labelled with table and key "glow".
            foreach (JsonValue e in ConfigReader.RequireArray(file, root, "glow").Items())
            {
                JsonValue weapon = ConfigReader.RequireField(file, e, "weapon");
                JsonValue armor = ConfigReader.RequireField(file, e, "armor");
                tiers.Add(new GlowTier(
                    (int)ConfigReader.ReadInt(file, e, "level", "glow", "glow", 1, 100),
                    ConfigReader.ReadNumber(file, e, "from", "glow", "glow", 0d, 1000d),
                    (ushort)ConfigReader.ReadInt(file, weapon, "spriteId", "glow", "glow", 1, 65535),
                    (ushort)ConfigReader.ReadInt(file, weapon, "animId", "glow", "glow", 1, 65535),
                    (ushort)ConfigReader.ReadInt(file, armor, "spriteId", "glow", "glow", 1, 65535),
                    (ushort)ConfigReader.ReadInt(file, armor, "animId", "glow", "glow", 1, 65535)));
            }
            return new GlowCatalog(tiers);
        }
    }
}
