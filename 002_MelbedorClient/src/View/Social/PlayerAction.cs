/*
 * Lists player actions as explicit byte values from 0 to 11, with None as zero, the default.
 */
namespace Melbedor.Client.View.Social
{
    public enum PlayerAction : byte
    {
        None = 0,
        Whisper = 1,
        InviteParty = 2,
        InviteGuild = 3,
        Duel = 4,
        Trade = 5,
        Befriend = 6,
        Inspect = 7,
        ApplyParty = 8,
        PartyTogether = 9,
        Block = 10,
        Unblock = 11,
    }
}
