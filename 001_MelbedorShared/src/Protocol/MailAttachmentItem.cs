namespace Melbedor.Shared.Protocol;

/// <summary>
/// One item an attachment grants - the client only displays these.
/// </summary>
public struct MailAttachmentItem
{
    /// <summary>
    /// Kind picks the catalog for Id. Count tops out at 65535.
    /// </summary>
    public ItemKind Kind;
    public ushort Id;
    public ushort Count;
}
