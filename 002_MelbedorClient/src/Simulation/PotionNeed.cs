namespace Melbedor.Client.Simulation
{
    /// <summary>Which potion a character currently needs.</summary>
    public enum PotionNeed : byte
    {
        /// <summary>
        /// None is 0, so a default value means no potion is needed.
        /// </summary>
        None = 0,
        Hp = 1,
        Mp = 2,
    }
}
