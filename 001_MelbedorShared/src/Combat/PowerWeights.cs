using System;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Combat
{
    /// <summary>
    /// Hệ số quy đổi thuộc tính thành Sức mạnh chiến đấu.
    /// 
    /// Các key đọc từ cấu hình:
    ///   powerStrength, powerAgility, powerStamina, powerIntellect, powerSpirit, powerLucky
    ///   Không có cột "Power tổng" — nó là kết quả, không phải đầu vào.
    /// </summary>
    public sealed class PowerWeights
    {
        public double Strength { get; private set; }
        public double Agility { get; private set; }
        public double Stamina { get; private set; }
        public double Intellect { get; private set; }
        public double Spirit { get; private set; }
        public double Lucky { get; private set; }

        private PowerWeights()
        {
        }

        /// <summary>
        /// Each of the six weights is read with bounds 0 to 1000, so no weight is ever negative.
        /// The table and key are passed unchanged to every read.
        /// </summary>
        internal static PowerWeights Read(string fileName, JsonValue element, string table, string key)
        {
            return new PowerWeights
            {
                Strength = ConfigReader.ReadNumber(fileName, element, "powerStrength", table, key, 0d, 1000d),
                Agility = ConfigReader.ReadNumber(fileName, element, "powerAgility", table, key, 0d, 1000d),
                Stamina = ConfigReader.ReadNumber(fileName, element, "powerStamina", table, key, 0d, 1000d),
                Intellect = ConfigReader.ReadNumber(fileName, element, "powerIntellect", table, key, 0d, 1000d),
                Spirit = ConfigReader.ReadNumber(fileName, element, "powerSpirit", table, key, 0d, 1000d),
                Lucky = ConfigReader.ReadNumber(fileName, element, "powerLucky", table, key, 0d, 1000d),
            };
        }
    }

    public static class CombatPower
    {
        /// <summary>Power = Σ (thuộc tính × hệ số). Làm tròn xuống, không âm.</summary>
        public static int Compute(PowerWeights weights, Attributes a)
        {
            // A null weight set yields 0 rather than throwing.
            if (weights == null)
                return 0;

            double raw = a.Strength * weights.Strength + a.Agility * weights.Agility
                         + a.Intellect * weights.Intellect + a.Spirit * weights.Spirit
                         + a.Stamina * weights.Stamina + a.Lucky * weights.Lucky;

            // The sum is truncated, not rounded, and clamped at int.MaxValue before the cast.
            // Example: strength 10 at 1.5 plus agility 4 at 2.3 gives 24.2, returned as 24. Any
            // sum at or below 0 returns 0.
            return raw <= 0d ? 0 : (int)Math.Min(int.MaxValue, raw);
        }
    }
}
