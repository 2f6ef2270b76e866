namespace Melbedor.Shared.Npcs
{
    /// <summary>
    /// Một bậc trong dãy bậc trao đổi của <see cref="MaterialExchange"/>: món, phần hơn bậc yếu
    /// nhất và tỉ lệ bốc.
    /// </summary>
    public struct ExchangeTier
    {
        public ushort ItemId;

        /// <summary>How much stronger than the weakest tier, in percent.</summary>
        public int BonusPercent;

        /// <summary>Weight when a tier is picked at random.</summary>
        public int Weight;
    }
}
