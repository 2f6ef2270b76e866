namespace Melbedor.Shared.Pets;

/// <summary>
/// What a pet skill does, the "kind" word of a pet skill in the pet catalog. It decides which
/// numbers the skill carries.
/// </summary>
public enum PetSkillKind
{
    /// <summary>A strike: Multiply, Value, and Radius when declared.</summary>
    Physical,
    Button = Physical,

    /// <summary>A spell on one target: Element and Value.</summary>
    Magic,
    FadeSingle = Magic,

    /// <summary>A spell on an area: Element, Value and Radius.</summary>
    MagicArea,
    FadeArea = MagicArea,

    HealHp,
    HealMp,

    /// <summary>A stat bonus; the only kind that is never used actively.</summary>
    Passive,
}
