namespace Melbedor.Shared.Skills;

/// <summary>
/// Why a meridian may or may not be opened right now.
/// </summary>
public enum MeridianOpenCheck : byte
{
    Ok = 0,
    LevelTooLow,
    Finished,

    /// <summary>Opening would put the character too far past the one already
    /// under them.</summary>
    LeadExceeded,
}
