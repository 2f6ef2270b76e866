namespace Melbedor.Shared.Protocol;

/// <summary>
/// A job for the blacksmith. The result packet echoes it.
/// </summary>
public enum BlacksmithAction : byte
{
    /// <summary>No job picked yet.</summary>
    None = 0,

    /// <summary>Asks for the prices of one item (or none), answered by a quote.</summary>
    Quote,

    Repair,

    /// <summary>Repairs every worn item.</summary>
    RepairAll,

    DrillHole,
    Drill = DrillHole,

    /// <summary>Inlays a stone in a hole; the result carries the gem tier it gave.</summary>
    InlayGem,
    Enhance = InlayGem,

    RemoveGem,

    /// <summary>Forges a legendary item next to the top tier up to the top tier (Thần Binh).</summary>
    ForgeThanBinh,
    ForgeItem = ForgeThanBinh,

    /// <summary>Breaks a legendary item or chest into fragments.</summary>
    Dismantle,
    SalvageRelic = Dismantle,

    /// <summary>Repairs worn gear with materials instead of gold; names no slot.</summary>
    RepairMaterials,
}
