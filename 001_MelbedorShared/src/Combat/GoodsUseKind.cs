namespace Melbedor.Shared.Combat
{
    /// <summary>
    /// Công dụng của một món hàng. Chuỗi "use.kind" trong <c>config/goods.json</c> là đúng tên các
    /// giá trị này.
    /// </summary>
    public enum GoodsUseKind
    {
        /// <summary>Restores Hp and/or Mp.</summary>
        Heal,
        Potion = Heal,
        Recover = Heal,

        /// <summary>Sends a message on the speaker channel.</summary>
        Speaker,

        /// <summary>Gives gems between GemsMin and GemsMax, or resets skills.</summary>
        Chest,

        /// <summary>Gives a percent of a level's experience.</summary>
        Exp,
        ExpPill = Exp,

        /// <summary>A chest whose content the player picks from Choices (or ByLevel).</summary>
        Choice,
        ChoiceChest = Choice,

        EventBox,

        /// <summary>Rolls its loot table.</summary>
        LootBox,

        /// <summary>Boosts experience or damage for a number of minutes.</summary>
        ExpBoost,

        /// <summary>A mount card: MountSprite, MountName, MountDays.</summary>
        Mount,
        Image = Mount,

        Rename,
        ClassChange,

        /// <summary>A title card.</summary>
        Title,
    }
}
