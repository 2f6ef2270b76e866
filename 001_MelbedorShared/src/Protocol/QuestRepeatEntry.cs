namespace Melbedor.Shared.Protocol;

/// <summary>
/// A task the character has run earlier today.
/// </summary>
public struct QuestRepeatEntry
{
    public ushort QuestId;
    /// <summary>
    /// TimesToday is a byte, so it tops out at 255.
    /// </summary>
    public byte TimesToday;
}
