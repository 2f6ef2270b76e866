namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a handshake was refused or a session was ended. Travels as one byte; the client turns it
/// into its own words.
/// </summary>
public enum DisconnectReason : byte
{
    /// <summary>The client's protocol version is not the server's.</summary>
    BadVersion = 0,

    /// <summary>The entry ticket is unknown or expired.</summary>
    BadTicket,
    InvalidTicket = BadTicket,

    /// <summary>The login behind the ticket is no longer valid.</summary>
    BadLogin,

    /// <summary>The character does not belong to this server.</summary>
    CharacterMismatch,

    NoCharacter,
    Banned,
    Maintenance,
    Full,
    ServerFull = Full,

    /// <summary>The server cannot take the session right now; worth retrying.</summary>
    Busy,

    /// <summary>The server failed; worth retrying.</summary>
    ServerError,

    /// <summary>The session is still being set up on the server; worth retrying.</summary>
    SessionNotReady,

    /// <summary>This login took over a session that was playing on another device.</summary>
    SessionReplaced,

    /// <summary>Another device took over this session.</summary>
    SessionReplacedElsewhere,
    ConnectionReplaced = SessionReplacedElsewhere,

    /// <summary>The character was logged in on another machine.</summary>
    DuplicateLogin,

    /// <summary>An administrator ended the session.</summary>
    Kicked,

    /// <summary>Standing still too long.</summary>
    Idle,
    TimedOut = Idle,

    /// <summary>The connection itself failed.</summary>
    TransportFailure,
}
