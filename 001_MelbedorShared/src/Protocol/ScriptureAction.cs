namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a scripture request does.
/// </summary>
public enum ScriptureAction : byte
{
    /// <summary>Asking - the reply is the current state.</summary>
    State,

    /// <summary>
    /// State has no explicit value, so it is 0. OpenNode is 1 and Switch is 2.
    /// </summary>
    OpenNode,

    /// <summary>Make a learned meridian active.</summary>
    Switch,
}
