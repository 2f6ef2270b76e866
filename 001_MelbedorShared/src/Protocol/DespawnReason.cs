namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why an entity left the client's view.
/// </summary>
public enum DespawnReason : byte
{
    /// <summary>Left the view or the zone; the body goes at once.</summary>
    OutOfRange = 0,

    /// <summary>Died; the client may hold and fade the corpse.</summary>
    Dead,
}
