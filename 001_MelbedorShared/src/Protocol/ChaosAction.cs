namespace Melbedor.Shared.Protocol;

/// <summary>
/// A request for the chaos feature.
/// </summary>
public enum ChaosAction : byte
{
    /// <summary>Spends a turn.</summary>
    Use = 0,

    /// <summary>Pays gems instead of a turn (GemCost).</summary>
    UseWithGem,

    BuyTurn,

    /// <summary>Invites the friends named in the intent.</summary>
    Invite,
}
