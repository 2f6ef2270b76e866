using System.Collections.Generic;

namespace Melbedor.Shared.Protocol;

/// <summary>
/// The blacksmith's prices for one drilled hole, with the stones that can be inlaid there.
/// </summary>
public struct BlacksmithHoleQuote
{
    /// <summary>The gem tier in the hole: 0 an empty drilled hole, 1–3 a gem's tier, -1 (0xFF on the wire) no hole.</summary>
    public sbyte Level;

    public int InlayCost;
    public int RemoveCost;

    /// <summary>Stone ids that can be inlaid in this hole.</summary>
    public List<ushort> GemStoneIds;
}
