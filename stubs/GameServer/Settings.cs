// Stand-in for the game's servers: the settings file beside this project (settings.json).
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Melbedor.Stubs.GameServer
{
    public sealed class Settings
    {
        public int HttpPort { get; set; }
        public int UdpPort { get; set; }
        public string ConfigDirectory { get; set; }
        public int TokenHours { get; set; }
        public ushort ReconnectGraceSeconds { get; set; }
        public int OrderSeconds { get; set; }
        /// <summary>Sent as they are: GET /payments/packs items, the bank of an order, GET /vip, GET /first-topup.</summary>
        public JsonArray TopUpPacks { get; set; }
        public JsonObject Bank { get; set; }
        public JsonObject Vip { get; set; }
        public JsonObject FirstTopUp { get; set; }

        /// <summary>
        /// Reads settings.json from the project folder (stamped into the build), so the start
        /// command works from any working directory; ConfigDirectory becomes a full path.
        /// </summary>
        public static Settings Load()
        {
            var folder = typeof(Settings).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .First(a => a.Key == "ProjectDirectory").Value;
            var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(folder, "settings.json")),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            settings.ConfigDirectory = Path.GetFullPath(Path.Combine(folder, settings.ConfigDirectory));
            // Test runs put each stand-in on ports of their own.
            if (int.TryParse(Environment.GetEnvironmentVariable("MELBEDOR_HTTP_PORT"), out int http)) settings.HttpPort = http;
            if (int.TryParse(Environment.GetEnvironmentVariable("MELBEDOR_UDP_PORT"), out int udp)) settings.UdpPort = udp;
            return settings;
        }
    }
}
