// Stand-in for the game's servers: the settings file beside this project (settings.json).
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Social;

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
        public NewCharacter NewCharacter { get; set; }
        /// <summary>The chaos state a character gets at login, as it is.</summary>
        public ChaosStatePacket Chaos { get; set; }
        public byte StorageCapacity { get; set; }
        /// <summary>What the character owns, sent at login as it is: its titles, pets and fragments, mounts.</summary>
        public TitleStatePacket Titles { get; set; }
        public PetStatePacket Pets { get; set; }
        public MountStatePacket Mount { get; set; }
        /// <summary>The running events, sent at login as they are, then each one's detail (its NPCs).</summary>
        public LiveEventsPacket LiveEvents { get; set; }
        public List<EventDetailPacket> EventDetails { get; set; }
        /// <summary>The bag's lock sent at login, as it is (no PIN set by default: nothing asks for the PIN then).</summary>
        public BagLockStatePacket BagLock { get; set; }
        /// <summary>The scripture state a character gets at login (its opened points), in the role its body carries.</summary>
        public ScriptureStatePacket Scripture { get; set; }
        /// <summary>The gem in each drilled hole of a piece the blacksmith quotes: 0 an empty hole, 1–3 a gem's tier.</summary>
        public List<sbyte> PieceHoles { get; set; }
        /// <summary>What the storage holds when it is opened.</summary>
        public List<StoredGoods> Storage { get; set; }
        /// <summary>What was sold lately, sent as it is when a shop opens, after its contents.</summary>
        public BuybackListPacket Buyback { get; set; }
        /// <summary>The guild the character is in at login, as it is (a guildId of 0: in none).</summary>
        public GuildStatePacket Guild { get; set; }
        /// <summary>
        /// What a guild request that opens the list, a guild's page or a tab gets, each the packet the
        /// client reads, as it is, on one page: the guilds, their pages (members after the header),
        /// the own guild's roster, applications, log, shop and war state.
        /// </summary>
        public List<GuildRow> GuildList { get; set; }
        public List<GuildProfile> GuildProfiles { get; set; }
        public List<GuildMember> GuildRoster { get; set; }
        public List<GuildApplicant> GuildApplications { get; set; }
        public List<GuildLogRow> GuildLog { get; set; }
        public GuildShopPacket GuildShop { get; set; }
        public GuildWarStatePacket GuildWar { get; set; }

        /// <summary>
        /// Reads settings.json from the project folder (stamped into the build), so the start
        /// command works from any working directory, then the fields of the file
        /// MELBEDOR_SETTINGS names, if any, over it; ConfigDirectory becomes a full path.
        /// </summary>
        public static Settings Load()
        {
            var folder = typeof(Settings).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .First(a => a.Key == "ProjectDirectory").Value;
            var json = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "settings.json"))).AsObject();
            var other = Environment.GetEnvironmentVariable("MELBEDOR_SETTINGS");
            if (!string.IsNullOrEmpty(other))
                foreach (var field in JsonNode.Parse(File.ReadAllText(other)).AsObject())
                    json[field.Key] = field.Value?.DeepClone();
            var settings = json.Deserialize<Settings>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, IncludeFields = true,
                                            Converters = { new JsonStringEnumConverter(), new ByteList() } });
            settings.ConfigDirectory = Path.GetFullPath(Path.Combine(folder, settings.ConfigDirectory));
            // Test runs put each stand-in on ports of their own.
            if (int.TryParse(Environment.GetEnvironmentVariable("MELBEDOR_HTTP_PORT"), out int http)) settings.HttpPort = http;
            if (int.TryParse(Environment.GetEnvironmentVariable("MELBEDOR_UDP_PORT"), out int udp)) settings.UdpPort = udp;
            return settings;
        }
    }

    /// <summary>What a character starts with at each entry.</summary>
    public sealed class NewCharacter
    {
        public int Level { get; set; }
        public long Gold { get; set; }
        public long Gems { get; set; }
        public int SkillPoints { get; set; }
        /// <summary>Whether it has already taken its role, which its body then carries; if not, it can still advance.</summary>
        public bool Advanced { get; set; }
    }

    /// <summary>A byte array in the settings is a list of numbers, not base64. Settings are only read.</summary>
    public sealed class ByteList : JsonConverter<byte[]>
    {
        public override byte[] Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            JsonSerializer.Deserialize<List<byte>>(ref reader).ToArray();

        public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options) =>
            throw new NotSupportedException();
    }

    /// <summary>A stack of goods.json in the storage.</summary>
    public sealed class StoredGoods
    {
        public string Goods { get; set; }
        public ushort Quantity { get; set; }
    }

    /// <summary>A guild of the guild list, as GuildListPacket.WriteGuild writes it.</summary>
    public sealed class GuildRow
    {
        public string Name { get; set; }
        public byte Level { get; set; }
        public ushort MemberCount { get; set; }
        public ushort Capacity { get; set; }
        public string PresidentName { get; set; }
        public bool Applied { get; set; }
        public int Icon { get; set; }
        public string Faction { get; set; }
    }

    /// <summary>A guild's page: the packet's header (its page and count set when sent), then its members.</summary>
    public sealed class GuildProfile
    {
        public GuildProfilePacket Guild { get; set; }
        public List<GuildMember> Members { get; set; }
    }

    /// <summary>A member row of the roster or a guild's page, as GuildRosterPacket.WriteMember writes it.</summary>
    public sealed class GuildMember
    {
        public string Name { get; set; }
        public GuildRank Rank { get; set; }
        public int Level { get; set; }
        public bool Online { get; set; }
        public int OfflineMinutes { get; set; }
        public long Contributed { get; set; }
    }

    /// <summary>An application to the own guild, as GuildApplicationsPacket.WriteApplication writes it.</summary>
    public sealed class GuildApplicant
    {
        public string Name { get; set; }
        public ushort Level { get; set; }
        public int WaitedSeconds { get; set; }
    }

    /// <summary>A line of the guild's log, as GuildLogPacket.WriteRow writes it.</summary>
    public sealed class GuildLogRow
    {
        public GuildLogKind Kind { get; set; }
        public string Actor { get; set; }
        public long Amount { get; set; }
        public string Detail { get; set; }
        public int MinutesAgo { get; set; }
    }
}
