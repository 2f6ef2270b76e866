namespace Melbedor.Shared.Json
{
    /// <summary>Loại của một <see cref="JsonValue"/>. Không đi qua mạng, nên thứ tự không quan trọng.</summary>
    public enum JsonKind
    {
        Null,
        Bool,
        Number,
        String,
        Array,
        Object,

        /// <summary>
        /// An absent value. The reader never produces it; callers treat it like a null member.
        /// </summary>
        Missing,
    }
}
