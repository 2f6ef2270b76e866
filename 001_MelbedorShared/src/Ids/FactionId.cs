namespace Melbedor.Shared.Ids
{
    /// <summary>
    /// Id của một phe. 0 (None) nghĩa là "chưa chọn"/"không liên quan"; các số khác
    /// là id trong bảng factions của <see cref="IdCatalog"/>.
    /// </summary>
    public readonly struct FactionId : System.IEquatable<FactionId>, System.IComparable<FactionId>
    {
        /// <summary>
        /// default(FactionId) has Value 0, so None is also what an unset field holds.
        /// </summary>
        public static readonly FactionId None = default(FactionId);

        public readonly byte Value;

        public FactionId(byte value) { Value = value; }

        public bool IsNone { get { return Value == 0; } }

        public bool Equals(FactionId other) { return Value == other.Value; }
        public override bool Equals(object obj) { return obj is FactionId && Equals((FactionId)obj); }
        public override int GetHashCode() { return Value; }
        /// <summary>
        /// Orders by number, not by the order rows are declared in the table.
        /// </summary>
        public int CompareTo(FactionId other) { return Value.CompareTo(other.Value); }
        public static bool operator ==(FactionId a, FactionId b) { return a.Value == b.Value; }
        public static bool operator !=(FactionId a, FactionId b) { return a.Value != b.Value; }

        /// <summary>
        /// Prints the table key once a catalog is loaded, the number before that, and "None" for 0.
        /// </summary>
        public override string ToString() { return IdCatalog.DescribeFaction(this); }
    }
}
