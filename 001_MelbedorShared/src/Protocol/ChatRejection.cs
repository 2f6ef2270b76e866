namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a chat message was dropped.
/// </summary>
public enum ChatRejection : byte
{
    None = 0,

    /// <summary>The sender is muted; the client puts the draft back.</summary>
    Muted,
}
