namespace Melbedor.Shared.Protocol;

/// <summary>
/// One row of the mail list.
/// </summary>
public struct MailHeader
{
    public long MailId;
    public MailKind Kind;
    public MailFlags Flags;
    public string Title;
    public string Sender;
    /// <summary>
    /// Both times are Unix timestamps. The gap between them is the letter's lifetime.
    /// </summary>
    public long SentAtUnix;
    public long ExpiresAtUnix;
}
