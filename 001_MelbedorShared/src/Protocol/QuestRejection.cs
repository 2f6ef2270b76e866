/*
 * Lists why a quest request can be refused. None is zero, and each later member takes the next
 * byte value in declaration order.
 */
namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a quest request changed nothing.
/// </summary>
public enum QuestRejection : byte
{
    None = 0,
    UnknownQuest,
    NotNearNpc,
    LevelTooLow,
    RequiresPrevious,
    AlreadyActive,
    AlreadyCompleted,
    NotActive,
    NotFinished,
    TooManyActive,
    Dead,
    BagFull,
    NotOpen,
    DailyLimit,
    EscortBusy,
    ChoiceInvalid,
    WrongFaction,
    NotHere,
    SpotEmpty,
    Outgrown,
}
