using System;

namespace Melbedor.Shared.Auth
{
    /// <summary>
    /// GET /characters. The server sends a bare array; the client wraps it as {"items":[...]}
    /// before reading it.
    /// </summary>
    [Serializable]
    public class CharacterListDto
    {
        public CharacterSummaryDto[] items;
    }
}
