namespace Melbedor.Shared.Combat
{
    /// <summary>
    /// Một vũ khí trong bảng.
    /// </summary>
    public sealed class WeaponDefinition
    {
        public string Key { get; private set; }
        public ushort Id { get; private set; }
        public string DisplayName { get; private set; }
        public WeaponTypeInfo Type { get; private set; }

        /// <summary>Phẩm chất, cùng key với phẩm chất trang bị ("TruyenThuyet", ...).</summary>
        public ItemQuality Quality { get; private set; }

        /// <summary>Cấp để cầm.</summary>
        public int NeedLevel { get; private set; }

        /// <summary>Công vật lý.</summary>
        public int MinAttack { get; private set; }

        public int MaxAttack { get; private set; }

        /// <summary>Sát thương phép (<c>0</c> nếu vũ khí không có).</summary>
        public int MagicMinDamage { get; private set; }

        public int MagicMaxDamage { get; private set; }

        /// <summary>Tầm đánh, tính bằng ô.</summary>
        public double AttackRange { get; private set; }

        /// <summary>Thời gian một đòn (SH), giây.</summary>
        public double ImmobilityTime { get; private set; }

        /// <summary>Độ bền.</summary>
        public int Durability { get; private set; }

        /// <summary>Giá bán.</summary>
        public int Price { get; private set; }

        /// <summary>Có trao đổi được không.</summary>
        public bool Exchangeable { get; private set; }

        public BindType Bind { get; private set; }

        /// <summary>Ảnh và hoạt ảnh khi cầm.</summary>
        public int SpriteId { get; internal set; }

        public int AnimId { get; internal set; }

        /// <summary>Ảnh trong hành trang và cửa hàng.</summary>
        public int IconId { get; internal set; }

        /// <summary>Vệt sáng theo đường chém; <c>0</c> là không có.</summary>
        public int LightId { get; internal set; }

        public int LightAnimId { get; internal set; }

        /// <summary>Thuộc tính cầm lên.</summary>
        public int Strength { get; private set; }

        public int Agility { get; private set; }

        public int Stamina { get; private set; }

        public int Intellect { get; private set; }

        public int Spirit { get; private set; }

        public int Lucky { get; private set; }

        /// <summary>Đẳng cấp chí mạng.</summary>
        public int PhysicalCriticalLevel { get; private set; }

        public int MagicCriticalLevel { get; private set; }

        /// <summary>Bộ thuộc tính cộng.</summary>
        public Attributes Bonus
        {
            get
            {
                // Built anew on every read from the six primary stats, like ItemDefinition.Bonus.
                return new Attributes(Strength, Agility, Stamina, Intellect, Spirit, Lucky);
            }
        }

        internal WeaponDefinition(
            string key,
            ushort id,
            string displayName,
            WeaponTypeInfo type,
            ItemQuality quality,
            int needLevel,
            int minAttack,
            int maxAttack,
            int magicMinDamage,
            int magicMaxDamage,
            double attackRange,
            double immobilityTime,
            int durability,
            int price,
            bool exchangeable,
            BindType bind)
        {
            Key = key;
            Id = id;
            DisplayName = displayName;
            Type = type;
            Quality = quality;
            NeedLevel = needLevel;
            MinAttack = minAttack;
            MaxAttack = maxAttack;
            MagicMinDamage = magicMinDamage;
            MagicMaxDamage = magicMaxDamage;
            AttackRange = attackRange;
            ImmobilityTime = immobilityTime;
            Durability = durability;
            Price = price;
            Exchangeable = exchangeable;
            Bind = bind;
        }

        internal void SetBonuses(int strength, int agility, int stamina, int intellect, int spirit, int lucky, int physicalCritical, int magicCritical)
        {
            Strength = strength;
            Agility = agility;
            Stamina = stamina;
            Intellect = intellect;
            Spirit = spirit;
            Lucky = lucky;
            PhysicalCriticalLevel = physicalCritical;
            MagicCriticalLevel = magicCritical;
        }

        public override string ToString()
        {
            return Key;
        }
    }
}
