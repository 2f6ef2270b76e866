using System;

namespace Melbedor.Shared.Auth
{
    /// <summary>One row of the server picker.</summary>
    [Serializable]
    public class ServerSummaryDto
    {
        public string serverId;
        public string displayName;
        /// <summary>"online" means it can be entered; anything else is shown closed.</summary>
        public string status;
    }
}
