namespace Melbedor.Shared.Pets;

/// <summary>
/// Where a pet item is worn, the "equip" word of a goods item's pet use (PetRecord.EquipSlots).
/// </summary>
public enum PetEquipSlot : byte
{
    Head = 0,
    Body = 1,
    Claw = 2,
    Tail = 3,
}
