namespace Melbedor.Client.Net
{
    /// <summary>One reward row of the first top-up offer.</summary>
    public struct FirstTopUpRow
    {
        public FirstTopUpRowKind Kind;
        public string Key;
        public long Count;
    }

    /// <summary>
    /// Byte-backed, with explicit values that stay fixed when members are reordered.
    /// </summary>
    public enum FirstTopUpRowKind : byte
    {
        Gold = 0,
        Gems = 1,
        Item = 2,
    }
}
