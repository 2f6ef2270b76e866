using System;

namespace Melbedor.Shared.Auth
{
    /// <summary>Body of POST /characters; the keys are those of roles.json.</summary>
    [Serializable]
    public class CreateCharacterRequestDto
    {
        public string serverId;
        public string name;
        public string factionKey;
        public string baseClassKey;
        public string sexKey;
    }
}
