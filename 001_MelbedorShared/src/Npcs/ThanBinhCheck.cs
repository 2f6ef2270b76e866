namespace Melbedor.Shared.Npcs
{
    /// <summary>
    /// Kết quả kiểm tra rèn Thần Binh (<see cref="ThanBinhForge.Check"/>). The checks run in the
    /// order the failures are listed.
    /// </summary>
    public enum ThanBinhCheck
    {
        Ok = 0,

        /// <summary>Not a legendary item, or not found.</summary>
        NotLegendary,

        /// <summary>Below ThanBinhForge.MinLevel.</summary>
        LevelTooLow,
        TooLow = LevelTooLow,

        /// <summary>Already the top tier, or the family has a single tier.</summary>
        AlreadyMax,
        Done = AlreadyMax,

        /// <summary>Only the tier right below the top can be forged.</summary>
        NotNearMax,
        NotTop = NotNearMax,
    }
}
