using System;

namespace Melbedor.Shared.Auth
{
    /// <summary>One character: the reply of POST /characters and the character of an enter.</summary>
    [Serializable]
    public class CharacterSummaryDto
    {
        public long characterId;
        public string name;
        public string roleKey;
    }
}
