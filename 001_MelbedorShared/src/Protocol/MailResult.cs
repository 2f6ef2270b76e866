namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a mail request did nothing.
/// </summary>
public enum MailResult : byte
{
    /// <summary>
    /// Ok is zero. The other results count up from 1 in declaration order.
    /// </summary>
    Ok = 0,
    NotFound,
    AlreadyClaimed,

    /// <summary>No room in the bag.</summary>
    BagFull,

    /// <summary>The letter is past its lifetime.</summary>
    Expired,
    Locked,

    /// <summary>A request came sooner than the limiter allows.</summary>
    TooFast,

    NotLoaded,
    Broken,
    PartlyClaimed,
    NothingToDo,
}
