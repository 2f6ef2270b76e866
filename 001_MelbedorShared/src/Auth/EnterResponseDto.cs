using System;

namespace Melbedor.Shared.Auth
{
    /// <summary>
    /// Reply of POST /auth/enter: either <see cref="status"/> "need_character" (the account has
    /// no character on that server yet), or the ticket to the game server and the character
    /// it is for.
    /// </summary>
    [Serializable]
    public class EnterResponseDto
    {
        public string status;
        public GameTicketDto ticket;
        public CharacterSummaryDto character;
    }
}
