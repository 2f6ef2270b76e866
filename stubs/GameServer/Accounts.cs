// Stand-in for the game's servers: accounts, login tokens, characters and tickets, in memory
// only (gone when the stand-in stops). Shared by the HTTP threads and the UDP loop.
using System.Security.Cryptography;

namespace Melbedor.Stubs.GameServer
{
    public sealed class Accounts
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _passwords = new Dictionary<string, string>();
        private readonly Dictionary<string, (string account, long expiresUnix)> _tokens =
            new Dictionary<string, (string, long)>();
        private readonly List<Character> _characters = new List<Character>();
        private readonly Dictionary<string, Ticket> _tickets = new Dictionary<string, Ticket>();
        private long _nextCharacterId = 1000;

        /// <summary>False when the (normalized) name is taken.</summary>
        public bool Register(string account, string password)
        {
            lock (_lock) return _passwords.TryAdd(account, password);
        }

        public bool PasswordMatches(string account, string password)
        {
            lock (_lock) return _passwords.TryGetValue(account, out var kept) && kept == password;
        }

        public (string token, long expiresUnix) IssueToken(string account, int hours)
        {
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            var expires = DateTimeOffset.UtcNow.AddHours(hours).ToUnixTimeSeconds();
            lock (_lock) _tokens[token] = (account, expires);
            return (token, expires);
        }

        /// <summary>The account a live token belongs to, or null.</summary>
        public string AccountOf(string token)
        {
            lock (_lock)
                return token != null && _tokens.TryGetValue(token, out var t) &&
                       t.expiresUnix > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? t.account : null;
        }

        public Character CharacterOf(string account, string serverId)
        {
            lock (_lock) return _characters.Find(c => c.Account == account && c.ServerId == serverId);
        }

        /// <summary>Adds the character with a new id; or gives the error code that stopped it.</summary>
        public string Add(Character character)
        {
            lock (_lock)
            {
                if (_characters.Exists(c => c.Account == character.Account && c.ServerId == character.ServerId))
                    return "already_has_character";
                if (_characters.Exists(c => c.ServerId == character.ServerId &&
                                            string.Equals(c.Name, character.Name, StringComparison.OrdinalIgnoreCase)))
                    return "name_taken";
                character.Id = _nextCharacterId++;
                _characters.Add(character);
                return null;
            }
        }

        public Ticket IssueTicket(Character character)
        {
            var ticket = new Ticket
            {
                Value = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                SessionKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                Character = character,
            };
            lock (_lock) _tickets[ticket.Value] = ticket;
            return ticket;
        }

        /// <summary>A ticket works once: taking it removes it. Null when unknown.</summary>
        public Ticket TakeTicket(string value)
        {
            lock (_lock) return value != null && _tickets.Remove(value, out var ticket) ? ticket : null;
        }
    }
}
