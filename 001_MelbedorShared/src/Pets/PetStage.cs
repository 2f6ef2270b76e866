namespace Melbedor.Shared.Pets;

/// <summary>
/// The stage of a pet's life: an egg hatches into a child, which evolves into an adult. Saved and
/// sent as one byte; a saved stage above 2 is rejected, so there are exactly these three values.
/// </summary>
public enum PetStage : byte
{
    Egg = 0,
    Child = 1,
    Baby = Child,

    /// <summary>The battle pet: fights, gains levels and ability points.</summary>
    Adult = 2,
    Battle = Adult,
}
