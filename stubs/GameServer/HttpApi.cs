// Stand-in for the game's servers: the HTTP auth/API and config files the client calls
// (Net/AuthApi.cs, Config/ConfigCache.cs, Config/AssetCache.cs). Answers with the JSON and error
// codes the client reads; keeps everything in memory; billing never gets paid.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Melbedor.Shared.Auth;
using Melbedor.Shared.Config;
using Melbedor.Shared.Data;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Social;

namespace Melbedor.Stubs.GameServer
{
    public sealed class HttpApi
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            IncludeFields = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        private readonly Settings _settings;
        private readonly GameData _data;
        private readonly Accounts _accounts;
        private readonly HttpListener _listener = new HttpListener();
        // payCode → the order's account and fields; orders stay "pending".
        private readonly Dictionary<string, (string account, JsonObject order, DateTime created)> _orders =
            new Dictionary<string, (string, JsonObject, DateTime)>();

        public HttpApi(Settings settings, GameData data, Accounts accounts)
        {
            _settings = settings;
            _data = data;
            _accounts = accounts;
        }

        public void Start()
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + _settings.HttpPort + "/");
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await _listener.GetContextAsync();
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status;
            string body;
            try
            {
                (status, body) = Route(request.HttpMethod, request.Url.AbsolutePath, request);
            }
            catch (Exception e)
            {
                Console.WriteLine("HTTP error: " + e);
                (status, body) = Error(500, "server_error");
            }

            Console.WriteLine("HTTP " + request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + status);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        private (int, string) Route(string method, string path, HttpListenerRequest request)
        {
            switch (method + " " + path)
            {
                case "POST /auth/register": return Register(Body(request, new LoginRequestDto()));
                case "POST /auth/login": return Login(Body(request, new LoginRequestDto()));
                case "GET /servers": return Ok(new ServerListDto { servers = ServerRows() });
                case "GET /config/manifest": return (200, ConfigFiles.Read(_settings.ConfigDirectory).manifest.ToJson());
                // No art is shipped: the client draws its blank placeholders.
                case "GET /assets/manifest": return (200, new ConfigManifest("none", null).ToJson());
            }

            if (method == "GET" && path.StartsWith("/config/", StringComparison.Ordinal))
            {
                var files = ConfigFiles.Read(_settings.ConfigDirectory).files;
                return files.TryGetValue(path.Substring("/config/".Length), out var file)
                    ? (200, Encoding.UTF8.GetString(file))
                    : Error(404, "not_found");
            }

            // Everything below needs a live login token.
            var account = _accounts.AccountOf(BearerOf(request));
            if (account == null)
                return Error(401, "invalid_token");

            switch (method + " " + path)
            {
                case "POST /auth/enter": return Enter(account, Body(request, new EnterRequestDto()));
                case "POST /characters": return CreateCharacter(account, Body(request, new CreateCharacterRequestDto()));
                case "GET /payments/packs": return (200, new JsonObject { ["enabled"] = true, ["items"] = _settings.TopUpPacks.DeepClone() }.ToJsonString(Json));
                case "POST /payments/orders": return CreateOrder(account, Body(request, new JsonObject()));
                case "GET /vip": return (200, _settings.Vip.ToJsonString(Json));
                case "GET /first-topup": return (200, _settings.FirstTopUp.ToJsonString(Json));
            }

            if (method == "GET" && path.StartsWith("/payments/orders/", StringComparison.Ordinal))
                return Order(account, WebUtility.UrlDecode(path.Substring("/payments/orders/".Length)));

            return Error(404, "not_found");
        }

        private (int, string) Register(LoginRequestDto login)
        {
            if (string.IsNullOrEmpty(login.username) || string.IsNullOrEmpty(login.password))
                return Error(400, "missing_credentials");
            var account = AccountRules.Normalize(login.username);
            var problem = AccountRules.UsernameProblem(account) ?? AccountRules.PasswordProblem(login.password);
            if (problem != null)
                return Error(400, problem);
            if (!_accounts.Register(account, login.password))
                return Error(409, "username_taken");
            return Token(account);
        }

        private (int, string) Login(LoginRequestDto login)
        {
            if (string.IsNullOrEmpty(login.username) || string.IsNullOrEmpty(login.password))
                return Error(400, "missing_credentials");
            var account = AccountRules.Normalize(login.username);
            return _accounts.PasswordMatches(account, login.password)
                ? Token(account)
                : Error(401, "invalid_credentials");
        }

        private (int, string) Token(string account)
        {
            var (token, expires) = _accounts.IssueToken(account, _settings.TokenHours);
            return Ok(new LoginResponseDto { token = token, tokenExpiresUnix = expires });
        }

        private ServerSummaryDto[] ServerRows()
        {
            return _data.Servers.All().Select(s => new ServerSummaryDto
            {
                serverId = s.ServerId,
                displayName = s.DisplayName,
                status = s.InitialStatus.ToString().ToLowerInvariant(),
            }).ToArray();
        }

        private (int, string) Enter(string account, EnterRequestDto enter)
        {
            if (!_data.Servers.TryGet(enter.serverId, out var server))
                return Error(404, "unknown_server");
            if (server.InitialStatus == ServerStatus.Full)
                return Error(503, "server_full");
            if (server.InitialStatus != ServerStatus.Online)
                return Error(503, "server_unavailable");

            var character = _accounts.CharacterOf(account, server.ServerId);
            if (character == null)
                return Ok(new EnterResponseDto { status = "need_character" });

            var ticket = _accounts.IssueTicket(character);
            return Ok(new EnterResponseDto
            {
                status = "ok",
                ticket = new GameTicketDto
                {
                    // One UDP stand-in serves every server of servers.json.
                    endpoint = "127.0.0.1:" + _settings.UdpPort,
                    ticket = ticket.Value,
                    sessionKey = ticket.SessionKey,
                    displayName = server.DisplayName,
                },
                character = Summary(character),
            });
        }

        private (int, string) CreateCharacter(string account, CreateCharacterRequestDto create)
        {
            if (!_data.Servers.TryGet(create.serverId, out var server))
                return Error(404, "unknown_server");
            var name = CharacterNameRules.Normalize(create.name);
            if (!CharacterNameRules.IsValid(name))
                return Error(400, "invalid_name");
            if (create.factionKey == null || !_data.Ids.Factions.TryByKey(create.factionKey, out var faction))
                return Error(400, "unknown_faction");
            if (create.baseClassKey == null || !_data.Ids.BaseClasses.TryByKey(create.baseClassKey, out var baseClass))
                return Error(400, "unknown_base_class");
            var sex = SexNames.Parse(create.sexKey);
            if (sex == Sex.None)
                return Error(400, "unknown_sex");
            // A new character starts in the first role of its faction and base class.
            var role = _data.Ids.RolesOf(faction.Id, baseClass.Id).FirstOrDefault();
            if (role == null)
                return Error(400, "unknown_base_class");

            var character = new Character
            {
                Account = account,
                ServerId = server.ServerId,
                Name = name,
                RoleKey = role.Key,
                FactionKey = faction.Key,
                BaseClassKey = baseClass.Key,
                SexKey = SexNames.Key(sex),
            };
            var problem = _accounts.Add(character);
            return problem != null ? Error(409, problem) : Ok(Summary(character));
        }

        private static CharacterSummaryDto Summary(Character character)
        {
            return new CharacterSummaryDto { characterId = character.Id, name = character.Name, roleKey = character.RoleKey };
        }

        private (int, string) CreateOrder(string account, JsonObject body)
        {
            var serverId = (string)body["serverId"];
            var packKey = (string)body["packKey"];
            if (string.IsNullOrEmpty(serverId))
                return Error(400, "missing_server");
            var pack = _settings.TopUpPacks.FirstOrDefault(p => (string)p["key"] == packKey);
            if (pack == null)
                return Error(404, "unknown_pack");
            if (_accounts.CharacterOf(account, serverId) == null)
                return Error(400, "no_character");

            var payCode = "MB" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            var order = new JsonObject
            {
                ["payCode"] = payCode,
                ["packKey"] = packKey,
                ["amountVnd"] = pack["amountVnd"].DeepClone(),
                ["gems"] = pack["gems"].DeepClone(),
                ["status"] = "pending",
                ["qrUrl"] = "",
            };
            foreach (var field in _settings.Bank)
                order[field.Key] = field.Value.DeepClone();
            lock (_orders) _orders[payCode] = (account, order, DateTime.UtcNow);
            return Order(account, payCode);
        }

        /// <summary>The order with its countdown; it stays "pending" whatever happens.</summary>
        private (int, string) Order(string account, string payCode)
        {
            lock (_orders)
            {
                if (!_orders.TryGetValue(payCode, out var kept) || kept.account != account)
                    return Error(404, "not_found");
                var left = _settings.OrderSeconds - (int)(DateTime.UtcNow - kept.created).TotalSeconds;
                kept.order["secondsLeft"] = Math.Max(0, left);
                return (200, kept.order.ToJsonString(Json));
            }
        }

        private static string BearerOf(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"];
            return header != null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : null;
        }

        private static string Read(HttpListenerRequest request)
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        /// <summary>An unreadable or empty body reads as an empty request, which the checks refuse.</summary>
        private static T Body<T>(HttpListenerRequest request, T empty) where T : class
        {
            try
            {
                return JsonSerializer.Deserialize<T>(Read(request), Json) ?? empty;
            }
            catch (JsonException)
            {
                return empty;
            }
        }

        private static (int, string) Ok<T>(T value) => (200, JsonSerializer.Serialize(value, Json));

        private static (int, string) Error(int status, string code) => (status, new JsonObject { ["error"] = code }.ToJsonString(Json));
    }
}
