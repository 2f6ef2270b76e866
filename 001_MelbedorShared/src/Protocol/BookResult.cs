namespace Melbedor.Shared.Protocol;

/// <summary>
/// The answer carried by a book slots packet.
/// </summary>
public enum BookResult : byte
{
    /// <summary>The book was put into the row.</summary>
    Socketed = 0,

    /// <summary>A snapshot of the rows, not an answer to a request.</summary>
    Sockets,

    /// <summary>The book row does not exist.</summary>
    BadSlot,

    /// <summary>The book is no longer in the bag, or is being traded.</summary>
    NoBook,
}
