/*
 * Defines three small id types: BaseClassId and WeaponType wrap a byte, and RoleId wraps a ushort.
 * Raw value 0 means None in each, and equality, hashing, ordering and the operators all compare
 * the raw value only. ToString gets its text from IdCatalog. SexNames converts the Sex enum to
 * localized display text and to a fixed key, and parses that key back.
 */
using System;
using Melbedor.Shared.Localization;

namespace Melbedor.Shared.Ids
{
    public readonly struct BaseClassId : IEquatable<BaseClassId>, IComparable<BaseClassId>
    {
        /// <summary>
        /// A default struct has Value 0, so None, IsNone and a freshly declared variable all agree.
        /// </summary>
        public static readonly BaseClassId None = default(BaseClassId);

        public readonly byte Value;

        public BaseClassId(byte value)
        {
            Value = value;
        }

        public bool IsNone
        {
            get { return Value == 0; }
        }

        public bool Equals(BaseClassId other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is BaseClassId && Equals((BaseClassId)obj);
        }

        public override int GetHashCode()
        {
            // The byte itself is the hash, so distinct ids never collide.
            return Value;
        }

        public int CompareTo(BaseClassId other)
        {
            return Value.CompareTo(other.Value);
        }

        public static bool operator ==(BaseClassId a, BaseClassId b) { return a.Value == b.Value; }
        public static bool operator !=(BaseClassId a, BaseClassId b) { return a.Value != b.Value; }

        public override string ToString()
        {
            // The text comes from IdCatalog, not from this struct.
            return IdCatalog.DescribeBaseClass(this);
        }
    }

    /// <summary>
    /// Same shape as BaseClassId but with a ushort, so up to 65535 non-None roles fit.
    /// </summary>
    public readonly struct RoleId : IEquatable<RoleId>, IComparable<RoleId>
    {
        public static readonly RoleId None = default(RoleId);

        public readonly ushort Value;

        public RoleId(ushort value)
        {
            Value = value;
        }

        public bool IsNone
        {
            get { return Value == 0; }
        }

        public bool Equals(RoleId other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is RoleId && Equals((RoleId)obj);
        }

        public override int GetHashCode()
        {
            return Value;
        }

        public int CompareTo(RoleId other)
        {
            return Value.CompareTo(other.Value);
        }

        public static bool operator ==(RoleId a, RoleId b) { return a.Value == b.Value; }
        public static bool operator !=(RoleId a, RoleId b) { return a.Value != b.Value; }

        public override string ToString()
        {
            return IdCatalog.DescribeRole(this);
        }
    }

    /// <summary>
    /// Same pattern again over a byte. Only the ToString lookup differs.
    /// </summary>
    public readonly struct WeaponType : IEquatable<WeaponType>, IComparable<WeaponType>
    {
        public static readonly WeaponType None = default(WeaponType);

        public readonly byte Value;

        public WeaponType(byte value)
        {
            Value = value;
        }

        public bool IsNone
        {
            get { return Value == 0; }
        }

        public bool Equals(WeaponType other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is WeaponType && Equals((WeaponType)obj);
        }

        public override int GetHashCode()
        {
            return Value;
        }

        public int CompareTo(WeaponType other)
        {
            return Value.CompareTo(other.Value);
        }

        public static bool operator ==(WeaponType a, WeaponType b) { return a.Value == b.Value; }
        public static bool operator !=(WeaponType a, WeaponType b) { return a.Value != b.Value; }

        public override string ToString()
        {
            return IdCatalog.DescribeWeapon(this);
        }
    }

    /// <summary>Tên hiển thị và key của giới tính.</summary>
    public static class SexNames
    {
        /// <summary>
        /// Male and Female go through Loc.T. Any other value, including None, shows "—".
        /// </summary>
        public static string DisplayName(Sex sex)
        {
            if (sex == Sex.Male) return Loc.T("Nam");
            if (sex == Sex.Female) return Loc.T("Nữ");
            return "—";
        }

        public static string Key(Sex sex)
        {
            if (sex == Sex.Male) return "Male";
            if (sex == Sex.Female) return "Female";
            // None and any other value give "". Parse maps such a string back to Sex.None.
            return "";
        }

        /// <summary>
        /// Comparison ignores case, so "male" and "MALE" both give Male. Null or unknown text gives
        /// Sex.None.
        /// </summary>
        public static Sex Parse(string key)
        {
            if (string.Equals(key, "Male", StringComparison.OrdinalIgnoreCase)) return Sex.Male;
            if (string.Equals(key, "Female", StringComparison.OrdinalIgnoreCase)) return Sex.Female;
            return Sex.None;
        }

        /// <summary>
        /// Only the two concrete values pass, so Sex.None and any cast integer fail.
        /// </summary>
        public static bool IsValid(Sex sex)
        {
            return sex == Sex.Male || sex == Sex.Female;
        }
    }
}
