namespace Melbedor.Shared.Combat
{
    /// <summary>Cách quái hành xử; chuỗi "behavior" trong <c>config/monsters.json</c>.</summary>
    public enum MonsterBehavior
    {
        /// <summary>Fights only when attacked.</summary>
        Passive = 0,

        /// <summary>Attacks players who come near.</summary>
        Aggressive,
    }
}
