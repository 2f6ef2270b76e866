namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a mail request asks.
/// </summary>
public enum MailAction : byte
{
    /// <summary>
    /// List is zero, so an unset action only asks for the list.
    /// </summary>
    List = 0,
    Open = 1,
    Claim = 2,
    ClaimAll = 3,
    Delete = 4,
    DeleteRead = 5,
}
