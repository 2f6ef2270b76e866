namespace Melbedor.Shared.Protocol;

/// <summary>
/// Where a chat line is sent and shown.
/// </summary>
public enum ChatChannel : byte
{
    /// <summary>Everyone in the same zone.</summary>
    Zone = 0,
    World,
    Party,
    Guild,

    /// <summary>A whisper (private message); the message names its addressee.</summary>
    Whisper,
    Private = Whisper,

    /// <summary>Server notices. The text travels as a localization key.</summary>
    System,

    /// <summary>A speaker item's broadcast, shown as a banner.</summary>
    Speaker,
    Nearby = Speaker,

    /// <summary>A server announcement shown on screen.</summary>
    Notice,
}
