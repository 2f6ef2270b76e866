using System;

namespace Melbedor.Shared.Auth
{
    /// <summary>Reply of GET /servers.</summary>
    [Serializable]
    public class ServerListDto
    {
        public ServerSummaryDto[] servers;
    }
}
