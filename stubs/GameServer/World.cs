// Stand-in for the game's servers: the UDP game server the client connects to (LiteNetLib).
// It checks the ticket of the plaintext handshake, seals everything after it with the session
// key, sends what the client needs to show a world, shows the players of a map to each other,
// answers Ping, echoes moves, relays chat and party and guild invites, opens the storage and shops
// from config/, quotes the blacksmith's prices, answers the guild panel from its settings and drops a
// player on Leave. Every other packet is printed, not acted on: it is not a game server.
using System.Net;
using LiteNetLib;
using Melbedor.Shared.Auth;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Skills;
using DisconnectReason = Melbedor.Shared.Protocol.DisconnectReason;

namespace Melbedor.Stubs.GameServer
{
    public sealed class World
    {
        /// <summary>Must equal the client's LiteNetLibTransport.ConnectionKey.</summary>
        private const string ConnectionKey = "melbedor/1";
        private const int BufferSize = 1224;
        /// <summary>Monster entity ids start here, clear of the players'.</summary>
        private const int FirstMonsterId = 100000;

        private readonly Settings _settings;
        private readonly GameData _data;
        private readonly Accounts _accounts;
        private readonly EventBasedNetListener _listener = new EventBasedNetListener();
        private readonly NetManager _manager;
        private readonly Dictionary<int, Session> _sessions = new Dictionary<int, Session>();
        private readonly byte[] _received = new byte[BufferSize];
        private readonly byte[] _opened = new byte[BufferSize];
        private readonly byte[] _written = new byte[BufferSize];
        private readonly byte[] _sealed = new byte[BufferSize];
        private int _nextEntityId = 1;

        public World(Settings settings, GameData data, Accounts accounts)
        {
            _settings = settings;
            _data = data;
            _accounts = accounts;
            _manager = new NetManager(_listener) { IPv6Enabled = false, DisconnectTimeout = 60000 };
            _listener.ConnectionRequestEvent += request => request.AcceptIfKey(ConnectionKey);
            _listener.PeerConnectedEvent += peer => Console.WriteLine("UDP peer " + peer.Id + " connected from " + peer);
            _listener.PeerDisconnectedEvent += (peer, info) => Drop(peer, info.Reason.ToString());
            _listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                var length = reader.AvailableBytes;
                if (length > 0 && length <= BufferSize)
                {
                    reader.GetBytes(_received, length);
                    Receive(peer, length);
                }
                reader.Recycle();
            };
        }

        public void Start()
        {
            _manager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, _settings.UdpPort);
        }

        /// <summary>Runs the network events on the caller's thread.</summary>
        public void Poll()
        {
            _manager.PollEvents();
        }

        private void Receive(NetPeer peer, int length)
        {
            if (!_sessions.TryGetValue(peer.Id, out var session))
            {
                Handshake(peer, length);
                return;
            }

            length = session.Crypto.Open(_received, 0, length, _opened, 0);
            if (length < 1)
            {
                Console.WriteLine("UDP " + session.Character.Name + ": datagram refused (does not open with the session key)");
                return;
            }

            var r = new PacketReader(_opened, 1, length - 1);
            switch ((ClientOpcode)_opened[0])
            {
                case ClientOpcode.Ping:
                {
                    var w = new PacketWriter(_written);
                    w.WriteByte((byte)ServerOpcode.Pong);
                    w.WriteLong(r.ReadLong());
                    Send(session, w, DeliveryMethod.Unreliable);
                    break;
                }

                case ClientOpcode.MoveInput:
                {
                    var move = MoveInputPacket.Read(ref r);
                    var moved = move.X != session.X || move.Y != session.Y;
                    (session.X, session.Y, session.Direction) = (move.X, move.Y, move.Direction);
                    var w = new PacketWriter(_written);
                    // StateId 1 plays the run animation, 0 idle (the client's CharacterState).
                    new EntityStatePacket
                    {
                        EntityId = session.EntityId, Tick = move.Tick, X = move.X, Y = move.Y,
                        Direction = move.Direction, StateId = (byte)(moved ? 1 : 0),
                    }.Write(ref w);
                    // To the mover and to everyone in its map.
                    foreach (var to in _sessions.Values.Where(x => x.MapKey == session.MapKey))
                        Send(to, w, DeliveryMethod.Unreliable);
                    break;
                }

                case ClientOpcode.ChatMessage:
                    Relay(session, ChatMessagePacket.Read(ref r));
                    break;

                case ClientOpcode.PartyIntent:
                    Console.WriteLine("UDP " + session.Character.Name + ": " + PacketPrinter.Describe(_opened, length));
                    PassInvite(session, PartyIntentPacket.Read(ref r));
                    break;

                case ClientOpcode.StorageIntent:
                    Console.WriteLine("UDP " + session.Character.Name + ": " + PacketPrinter.Describe(_opened, length));
                    OpenStorage(session, StorageIntentPacket.Read(ref r));
                    break;

                case ClientOpcode.ShopIntent:
                    Console.WriteLine("UDP " + session.Character.Name + ": " + PacketPrinter.Describe(_opened, length));
                    OpenShop(session, ShopIntentPacket.Read(ref r));
                    break;

                case ClientOpcode.Blacksmith:
                    Console.WriteLine("UDP " + session.Character.Name + ": " + PacketPrinter.Describe(_opened, length));
                    Quote(session, BlacksmithIntentPacket.Read(ref r));
                    break;

                case ClientOpcode.GuildIntent:
                    Console.WriteLine("UDP " + session.Character.Name + ": " + PacketPrinter.Describe(_opened, length));
                    AnswerGuild(session, GuildIntentPacket.Read(ref r));
                    break;

                case ClientOpcode.Leave:
                    Console.WriteLine("UDP " + session.Character.Name + ": Leave");
                    peer.Disconnect();
                    Drop(peer, "Leave");
                    break;

                default:
                    Console.WriteLine("UDP " + session.Character.Name + ": " + PacketPrinter.Describe(_opened, length));
                    break;
            }
        }

        /// <summary>The first datagram of a peer is the plaintext handshake with its ticket.</summary>
        private void Handshake(NetPeer peer, int length)
        {
            if ((ClientOpcode)_received[0] != ClientOpcode.Handshake)
            {
                Console.WriteLine("UDP peer " + peer.Id + ": before its handshake: " + PacketPrinter.Describe(_received, length));
                return;
            }

            var r = new PacketReader(_received, 1, length - 1);
            var handshake = HandshakePacket.Read(ref r);
            Console.WriteLine("UDP peer " + peer.Id + ": " + PacketPrinter.Describe(_received, length));
            var ticket = _accounts.TakeTicket(handshake.Ticket);
            var refusal = ticket == null || ticket.Character.ServerId != handshake.ServerId ? DisconnectReason.BadTicket
                : ticket.Character.Id != handshake.CharacterId ? DisconnectReason.CharacterMismatch
                : (DisconnectReason?)null;
            if (refusal != null)
            {
                // No key is known for a bad ticket, so the refusal goes out in plaintext, which the
                // client still accepts while it waits for this answer.
                var w = new PacketWriter(_written);
                new HandshakeResultPacket { Accepted = false, Rejection = refusal.Value }.Write(ref w);
                peer.Send(_written, 0, w.Position, DeliveryMethod.ReliableOrdered);
                Console.WriteLine("UDP peer " + peer.Id + ": handshake refused, " + refusal.Value);
                return;
            }

            var character = ticket.Character;
            var home = _data.Maps.HomeFor(character.FactionKey);
            var (x, y) = home.EntryPoint;
            var session = new Session
            {
                Peer = peer,
                Crypto = new PacketCrypto(Convert.FromBase64String(ticket.SessionKey), true),
                Character = character,
                EntityId = _nextEntityId++,
                MapKey = home.Key,
                X = x,
                Y = y,
            };
            _sessions[peer.Id] = session;
            _data.Servers.TryGet(character.ServerId, out var server);
            Console.WriteLine("UDP " + character.Name + ": entered " + home.Key + " at " + x + "," + y + " as entity " + session.EntityId);

            var hello = new PacketWriter(_written);
            new HandshakeResultPacket
            {
                Accepted = true,
                EntityId = session.EntityId,
                ServerId = character.ServerId,
                ServerDisplayName = server?.DisplayName ?? character.ServerId,
                MapKey = home.Key,
                MapDisplayName = home.DisplayName,
                // Zones count from 1; the stand-in has one.
                ZoneIndex = 1,
                ReconnectGraceSeconds = _settings.ReconnectGraceSeconds,
            }.Write(ref hello);
            Send(session, hello, DeliveryMethod.ReliableOrdered);
            SendWorld(session);

            // Each player sees the others in its map: the newcomer them, and they the newcomer.
            foreach (var other in _sessions.Values)
            {
                if (other == session || other.MapKey != session.MapKey)
                    continue;
                SendSpawn(session, other);
                SendSpawn(other, session);
            }
        }

        /// <summary>
        /// What the client needs to show its world: its own body, sheet, a starting bag without a
        /// PIN (unless the settings lock it), full HP and MP, one skill, VIP 0, an empty mailbox,
        /// the login state of its daily gifts, chaos and scripture, its titles, pets and mounts, the
        /// running events, its guild, a pile of loot and a few monsters of monsters.json near the entry
        /// point. Level, gold, gems, skill points, chaos turns, opened meridian points, what it owns, the
        /// events and the guild come from the settings; the other numbers are fixed stand-in values.
        /// </summary>
        private void SendWorld(Session session)
        {
            var character = session.Character;
            var start = _settings.NewCharacter;
            SendSpawn(session, session);

            var w = new PacketWriter(_written);
            new CharacterStatsPacket
            {
                EntityId = session.EntityId, Level = start.Level,
                MinPhysicalAttack = 5, MaxPhysicalAttack = 8, MagicAttack = 5, Defense = 5,
                HitLevel = 5, CriticalLevel = 1, DuckLevel = 1, MagicCriticalLevel = 1,
                Strength = 5, Agility = 5, Stamina = 5, Intellect = 5, Spirit = 5, Lucky = 5,
                MaxHp = 100, MaxMp = 50, AttackRange = 1.5f, AttackInterval = 1f,
            }.Write(ref w);
            Send(session, w, DeliveryMethod.ReliableOrdered);

            w = new PacketWriter(_written);
            WriteStartingInventory(ref w, character);
            Send(session, w, DeliveryMethod.ReliableOrdered);

            // The bag's lock as the settings give it: no PIN set, a PIN set and the bag locked, or unlocked.
            w = new PacketWriter(_written);
            _settings.BagLock.Write(ref w);
            Send(session, w, DeliveryMethod.ReliableOrdered);

            // Full HP and MP, so a skill's mana cost is met.
            w = new PacketWriter(_written);
            new StatChangedPacket { EntityId = session.EntityId, Level = start.Level, Hp = 100, MaxHp = 100, Mp = 50, MaxMp = 50 }.Write(ref w);
            Send(session, w, DeliveryMethod.ReliableOrdered);

            // One skill learned at level 1 and on bar slot 0, the points of the settings left.
            var skill = StartingSkill(character);
            w = new PacketWriter(_written);
            new SkillListPacket { SkillPoints = start.SkillPoints }.WriteHeader(ref w, 1);
            SkillListPacket.WriteSkill(ref w, skill.Id, 1);
            Send(session, w, DeliveryMethod.ReliableOrdered);

            w = new PacketWriter(_written);
            SkillBarPacket.Write(ref w, new[] { skill.Id });
            Send(session, w, DeliveryMethod.ReliableOrdered);

            w = new PacketWriter(_written);
            new VipStatePacket().Write(ref w);
            Send(session, w, DeliveryMethod.ReliableOrdered);

            w = new PacketWriter(_written);
            new MailBadgePacket().Write(ref w);
            Send(session, w, DeliveryMethod.ReliableOrdered);

            // A new character's first day: both gifts ready.
            w = new PacketWriter(_written);
            new DailyGiftStatePacket { AttendanceReady = true, AttendanceDay = 1, OnlineReady = true }.Write(ref w);
            Send(session, w, DeliveryMethod.ReliableOrdered);

            w = new PacketWriter(_written);
            _settings.Chaos.Write(ref w);
            Send(session, w, DeliveryMethod.ReliableOrdered);

            // The settings' opened meridian points, in the role the body carries.
            var scripture = _settings.Scripture;
            scripture.ActiveRole = scripture.HomeRole = Role(character);
            w = new PacketWriter(_written);
            scripture.Write(ref w);
            Send(session, w, DeliveryMethod.ReliableOrdered);

            // What it owns and the running events, as the settings give them: titles, pets, mounts,
            // the events, then each event's detail, which names the NPCs that hold it.
            w = new PacketWriter(_written);
            _settings.Titles.Write(ref w);
            Send(session, w, DeliveryMethod.ReliableOrdered);
            w = new PacketWriter(_written);
            _settings.Pets.Write(ref w);
            Send(session, w, DeliveryMethod.ReliableOrdered);
            w = new PacketWriter(_written);
            _settings.Mount.Write(ref w);
            Send(session, w, DeliveryMethod.ReliableOrdered);
            w = new PacketWriter(_written);
            _settings.LiveEvents.Write(ref w);
            Send(session, w, DeliveryMethod.ReliableOrdered);
            foreach (var detail in _settings.EventDetails)
            {
                w = new PacketWriter(_written);
                detail.Write(ref w);
                Send(session, w, DeliveryMethod.ReliableOrdered);
            }

            // The guild it is in, if any, as the settings give it.
            w = new PacketWriter(_written);
            _settings.Guild.Write(ref w);
            Send(session, w, DeliveryMethod.ReliableOrdered);

            // A pile of five HP potions a step east of the entry point.
            _data.Goods.TryGet("BinhHPBe", out var potion);
            w = new PacketWriter(_written);
            new LootPilePacket { PileId = 1, X = session.X + 1f, Y = session.Y, Count = 1 }.WriteHeader(ref w);
            LootPilePacket.WriteEntry(ref w, ItemKind.Goods, potion.Id, 5);
            Send(session, w, DeliveryMethod.ReliableOrdered);

            // Two of each kind, a few steps around the entry point.
            var monsters = _data.Monsters.All();
            for (var i = 0; i < monsters.Count * 2 && i < 6; i++)
            {
                var monster = monsters[i % monsters.Count];
                w = new PacketWriter(_written);
                new EntitySpawnPacket
                {
                    EntityId = FirstMonsterId + i,
                    Kind = EntityKind.Monster,
                    ArchetypeId = monster.Id,
                    SpriteId = monster.SpriteId,
                    AnimId = monster.AnimId,
                    Name = monster.DisplayName,
                    Level = monster.Level,
                    X = session.X + 3f * MathF.Cos(i * MathF.PI / 3f),
                    Y = session.Y + 3f * MathF.Sin(i * MathF.PI / 3f),
                    Hp = 100,
                    MaxHp = 100,
                    GuildIcon = monster.ScalePercent,
                }.Write(ref w);
                Send(session, w, DeliveryMethod.ReliableOrdered);
            }
        }

        /// <summary>The body of player <paramref name="of"/>, sent to <paramref name="to"/>.</summary>
        private void SendSpawn(Session to, Session of)
        {
            var character = of.Character;
            var w = new PacketWriter(_written);
            new EntitySpawnPacket
            {
                EntityId = of.EntityId,
                Kind = EntityKind.Player,
                ArchetypeId = Role(character).Value,
                Name = character.Name,
                Level = _settings.NewCharacter.Level,
                X = of.X,
                Y = of.Y,
                Direction = of.Direction,
                Hp = 100,
                MaxHp = 100,
                Faction = _data.Ids.Factions.ByKey(character.FactionKey),
                BaseClass = _data.Ids.BaseClasses.ByKey(character.BaseClassKey),
                Sex = SexNames.Parse(character.SexKey),
            }.Write(ref w);
            Send(to, w, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>The character's role once it has taken it (settings' newCharacter.advanced), else none.</summary>
        private RoleId Role(Character character)
        {
            return _settings.NewCharacter.Advanced ? _data.Ids.Roles.ByKey(character.RoleKey) : RoleId.None;
        }

        /// <summary>A party invite (or a Together) goes on to the player it names, as a whisper does; answers are only printed.</summary>
        private void PassInvite(Session from, PartyIntentPacket intent)
        {
            if (intent.Action != PartyAction.Invite && intent.Action != PartyAction.Together)
                return;
            var w = new PacketWriter(_written);
            new PartyInvitePacket { FromName = from.Character.Name }.Write(ref w);
            foreach (var to in _sessions.Values.Where(x => string.Equals(x.Character.Name, intent.Target, StringComparison.OrdinalIgnoreCase)))
                Send(to, w, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Opening the storage opens it with the settings' goods and capacity; nothing else is answered.</summary>
        private void OpenStorage(Session session, StorageIntentPacket intent)
        {
            if (intent.Action != StorageAction.Open)
                return;
            var w = new PacketWriter(_written);
            StorageSnapshotPacket.WriteHeader(ref w, StorageRejection.None, _settings.StorageCapacity, (byte)_settings.Storage.Count);
            for (var i = 0; i < _settings.Storage.Count; i++)
            {
                _data.Goods.TryGet(_settings.Storage[i].Goods, out var goods);
                InventorySnapshotPacket.WriteSlot(ref w, (byte)i, ItemKind.Goods, goods.Id, _settings.Storage[i].Quantity, 0);
            }
            Send(session, w, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Opening a shop or its exchange sends that NPC's list of shops.json, and a shop then the
        /// settings' buy-back list; nothing else is answered.
        /// </summary>
        private void OpenShop(Session session, ShopIntentPacket intent)
        {
            if ((intent.Action != ShopAction.Open && intent.Action != ShopAction.OpenExchange) ||
                !_data.Shops.TryGet(intent.NpcKey, out var shop))
                return;
            var entries = intent.Action == ShopAction.Open ? shop.Entries() : shop.Exchange();
            foreach (var page in ShopContentsPacket.Pages(shop.NpcKey, entries))
            {
                var w = new PacketWriter(_written);
                page.Write(ref w);
                Send(session, w, DeliveryMethod.ReliableOrdered);
            }
            if (intent.Action != ShopAction.Open)
                return;
            var list = new PacketWriter(_written);
            _settings.Buyback.Write(ref list);
            Send(session, list, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Asking for the guild list, a guild's page (by its name) or a tab of the own guild gets the
        /// settings' packet for it, on one page; an invite goes on to the player it names, from the
        /// settings' guild, as a party invite does. Nothing else is answered.
        /// </summary>
        private void AnswerGuild(Session session, GuildIntentPacket intent)
        {
            var w = new PacketWriter(_written);
            switch (intent.Action)
            {
                case GuildAction.RequestList:
                    new GuildListPacket { PageCount = 1, Count = (byte)_settings.GuildList.Count }.WriteHeader(ref w);
                    foreach (var guild in _settings.GuildList)
                        GuildListPacket.WriteGuild(ref w, guild.Name, guild.Level, guild.MemberCount, guild.Capacity,
                                                   guild.PresidentName, guild.Applied, guild.Icon, guild.Faction);
                    break;

                case GuildAction.RequestProfile:
                    var profile = _settings.GuildProfiles.FirstOrDefault(
                        x => string.Equals(x.Guild.GuildName, intent.Target, StringComparison.OrdinalIgnoreCase));
                    if (profile == null)
                        return;
                    var header = profile.Guild;
                    (header.PageCount, header.Count) = (1, (byte)profile.Members.Count);
                    header.WriteHeader(ref w);
                    foreach (var member in profile.Members)
                        GuildProfilePacket.WriteMember(ref w, member.Name, member.Rank, member.Level, member.Online,
                                                       member.OfflineMinutes, member.Contributed);
                    break;

                case GuildAction.RequestRoster:
                    new GuildRosterPacket { PageCount = 1, Count = (byte)_settings.GuildRoster.Count }.WriteHeader(ref w);
                    foreach (var member in _settings.GuildRoster)
                        GuildRosterPacket.WriteMember(ref w, member.Name, member.Rank, member.Level, member.Online,
                                                      member.OfflineMinutes, member.Contributed);
                    break;

                case GuildAction.RequestApplications:
                    new GuildApplicationsPacket { PageCount = 1, Count = (byte)_settings.GuildApplications.Count }.WriteHeader(ref w);
                    foreach (var application in _settings.GuildApplications)
                        GuildApplicationsPacket.WriteApplication(ref w, application.Name, application.Level, application.WaitedSeconds);
                    break;

                case GuildAction.RequestLog:
                    new GuildLogPacket { PageCount = 1, Count = (byte)_settings.GuildLog.Count }.WriteHeader(ref w);
                    foreach (var row in _settings.GuildLog)
                        GuildLogPacket.WriteRow(ref w, row.Kind, row.Actor, row.Amount, row.Detail, row.MinutesAgo);
                    break;

                case GuildAction.RequestShop:
                    _settings.GuildShop.Write(ref w);
                    break;

                case GuildAction.RequestWar:
                    _settings.GuildWar.Write(ref w);
                    break;

                case GuildAction.Invite:
                    new GuildInvitePacket { FromName = session.Character.Name, GuildName = _settings.Guild.GuildName }.Write(ref w);
                    foreach (var to in _sessions.Values.Where(x => string.Equals(x.Character.Name, intent.Target, StringComparison.OrdinalIgnoreCase)))
                        Send(to, w, DeliveryMethod.ReliableOrdered);
                    return;

                default:
                    return;
            }
            Send(session, w, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The last active skill of skills.json that strikes an enemy and needs no other skill, of
        /// the role the body carries, or of its base class before it takes one.
        /// </summary>
        private SkillDefinition StartingSkill(Character character)
        {
            var baseClass = _data.Ids.BaseClasses.ByKey(character.BaseClassKey);
            return _data.Skills.All().Last(x => x.Active && x.RequiresSkillId == 0 && x.LearnableBy(Role(character), baseClass)
                                                && x.Levels[0].Target == SkillTarget.Enemy);
        }

        /// <summary>A piece of the starting bag: its slot, in the bag or worn, what it is, how many and its durability.</summary>
        private readonly record struct Piece(byte Slot, bool Worn, ItemKind Kind, ushort Id, ushort Quantity, ushort Durability);

        /// <summary>
        /// A small starting bag from the config tables, the same for every entry: the first weapon
        /// of the class's starter type worn; in the bag the first armour the class may wear, HP and
        /// MP potions, newbie chests and the legendary weapon of the starter type (one to dismantle),
        /// then, past the empty slot 5, loudspeakers, a rename card, a heavenly book, a teleport
        /// stone, meridian cores, exchange shards, the three pet foods, a title card, event leaves,
        /// drill and inlay stones. The worn weapon is at half its durability. Nothing the client
        /// asks changes it.
        /// </summary>
        private List<Piece> StartingBag(Character character)
        {
            _data.Ids.BaseClasses.TryByKey(character.BaseClassKey, out var baseClass);
            var weapons = _data.Weapons.All().Where(x => x.Type.Key == baseClass.StarterWeapon).ToList();
            var starter = weapons.First();
            var legendary = weapons.First(x => x.Quality.Key == LegendaryDismantle.QualityKey);
            var armour = _data.Items.All().First(x => x.Type.Allows(_data.Ids, baseClass.Id));
            _data.Goods.TryGet("BinhHPBe", out var hp);
            _data.Goods.TryGet("BinhMPBe", out var mp);
            _data.Goods.TryGet("RuongTanThu", out var chest);
            _data.Goods.TryGet("LoaNho", out var speaker);
            _data.Goods.TryGet("TheDoiTen", out var rename);
            _data.Goods.TryGet("SachKyNangSo", out var book);
            _data.Goods.TryGet("DaDichChuyen", out var stone);
            _data.Goods.TryGet("ChanNguyen", out var core);
            _data.Goods.TryGet("ManhVoDiaCau", out var shard);
            _data.Goods.TryGet("ThucAnPet", out var food);
            _data.Goods.TryGet("ThucAnTruongThanh", out var growthFood);
            _data.Goods.TryGet("DaiDiaTinhHoa", out var essence);
            _data.Goods.TryGet("TheDanhHieuTanThu7", out var titleCard);
            _data.Goods.TryGet("LaPhongDo", out var leaf);
            _data.Goods.TryGet("DaDucLo", out var drill);
            _data.Goods.TryGet("NgocKham", out var gem);
            _data.Items.TryGetSlot("VuKhi", out var weaponSlot);

            return new List<Piece>
            {
                new Piece(0, false, ItemKind.Armor, armour.Id, 1, (ushort)armour.Durability),
                new Piece(1, false, ItemKind.Goods, hp.Id, 20, 0),
                new Piece(2, false, ItemKind.Goods, mp.Id, 20, 0),
                new Piece(3, false, ItemKind.Goods, chest.Id, 3, 0),
                new Piece(4, false, ItemKind.Weapon, legendary.Id, 1, (ushort)legendary.Durability),
                new Piece(6, false, ItemKind.Goods, speaker.Id, 5, 0),
                new Piece(7, false, ItemKind.Goods, rename.Id, 1, 0),
                new Piece(8, false, ItemKind.Goods, book.Id, 1, 0),
                new Piece(9, false, ItemKind.Goods, stone.Id, 1, 0),
                new Piece(10, false, ItemKind.Goods, core.Id, 10, 0),
                new Piece(11, false, ItemKind.Goods, shard.Id, 100, 0),
                new Piece(12, false, ItemKind.Goods, food.Id, 10, 0),
                new Piece(13, false, ItemKind.Goods, growthFood.Id, 10, 0),
                new Piece(14, false, ItemKind.Goods, essence.Id, 10, 0),
                new Piece(15, false, ItemKind.Goods, titleCard.Id, 1, 0),
                new Piece(16, false, ItemKind.Goods, leaf.Id, 10, 0),
                new Piece(17, false, ItemKind.Goods, drill.Id, 3, 0),
                new Piece(18, false, ItemKind.Goods, gem.Id, 3, 0),
                new Piece((byte)weaponSlot.Index, true, ItemKind.Weapon, starter.Id, 1, (ushort)(starter.Durability / 2)),
            };
        }

        /// <summary>The starting bag, with the settings' gold and gems.</summary>
        private void WriteStartingInventory(ref PacketWriter w, Character character)
        {
            var pieces = StartingBag(character);
            var start = _settings.NewCharacter;
            InventorySnapshotPacket.WriteHeader(ref w, 30, (byte)pieces.Count(x => !x.Worn), start.Gold, start.Gems);
            foreach (var x in pieces.Where(x => !x.Worn))
                InventorySnapshotPacket.WriteSlot(ref w, x.Slot, x.Kind, x.Id, x.Quantity, x.Durability);
            InventorySnapshotPacket.WriteEquipCount(ref w, (byte)pieces.Count(x => x.Worn));
            foreach (var x in pieces.Where(x => x.Worn))
                InventorySnapshotPacket.WriteSlot(ref w, x.Slot, x.Kind, x.Id, x.Quantity, x.Durability);
        }

        /// <summary>
        /// A Quote is answered with the blacksmith's prices, by the rules of enhance.json, for the
        /// piece of the starting bag it names (worn or in a bag slot; none when that slot holds no
        /// piece): its repair, the repair of all it wears, its holes as the settings' pieceHoles give
        /// them (none by default) with their inlay and removal prices and the inlay stones that fit
        /// each, the drill of its next hole, the drill stones for that hole, and the stones the bag
        /// holds with the odds of the inlay ones. Nothing else is answered.
        /// </summary>
        private void Quote(Session session, BlacksmithIntentPacket intent)
        {
            if (intent.Action != BlacksmithAction.Quote)
                return;
            var enhance = _data.Enhance;
            var pieces = StartingBag(session.Character);
            var at = pieces.FindIndex(x => x.Slot == intent.Slot && x.Worn == intent.Equipped && x.Kind != ItemKind.Goods);
            var holes = at >= 0 ? _settings.PieceHoles : new List<sbyte>();
            var level = at >= 0 ? Table(pieces[at]).Level : 0;
            List<ushort> StonesFor(StoneUse use, int hole) => _data.Goods.All()
                .Where(x => enhance.TryGetStone(x.Key, out var s) && s.Use == use && s.Fits(hole)).Select(x => x.Id).ToList();
            var quote = new BlacksmithQuotePacket
            {
                Slot = intent.Slot, Equipped = intent.Equipped, Found = at >= 0,
                RepairCost = at >= 0 ? RepairCost(pieces[at]) : 0,
                RepairAllWornCost = pieces.Where(x => x.Worn).Sum(RepairCost),
                NextHole = (byte)holes.Count,
                DrillCost = at >= 0 ? enhance.DrillCost(holes.Count, level) : 0,
                DrillStoneIds = StonesFor(StoneUse.Drill, holes.Count),
                Holes = holes.Select((gem, hole) => new BlacksmithHoleQuote
                {
                    Level = gem, InlayCost = enhance.InlayCost(hole, level), RemoveCost = enhance.RemoveCost(hole, level),
                    GemStoneIds = StonesFor(StoneUse.Inlay, hole),
                }).ToList(),
                Stones = new List<BlacksmithStone>(),
                Odds = new List<BlacksmithStoneOdds>(),
            };
            foreach (var x in pieces.Where(x => x.Kind == ItemKind.Goods))
            {
                _data.Goods.TryGetById(x.Id, out var goods);
                if (!enhance.TryGetStone(goods.Key, out var stone))
                    continue;
                quote.Stones.Add(new BlacksmithStone
                {
                    ItemId = x.Id, Drill = stone.Use == StoneUse.Drill, HoleFrom = (byte)stone.HolesFrom, HoleTo = (byte)stone.HolesTo,
                    Count = x.Quantity,
                });
                if (stone.Use == StoneUse.Inlay)
                    quote.Odds.Add(new BlacksmithStoneOdds
                    {
                        ItemId = x.Id, Chipped = (byte)stone.ChanceChipped, Success = (byte)stone.ChanceSuccess,
                        Flash = (byte)stone.ChanceFlash,
                    });
            }

            var w = new PacketWriter(_written);
            quote.Write(ref w);
            Send(session, w, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>A piece's price, full durability and level in weapons.json or items.json.</summary>
        private (int Price, int Durability, int Level) Table(Piece piece)
        {
            if (piece.Kind == ItemKind.Weapon && _data.Weapons.TryGetById(piece.Id, out var weapon))
                return (weapon.Price, weapon.Durability, weapon.NeedLevel);
            _data.Items.TryGetById(piece.Id, out var item);
            return (item.Price, item.Durability, item.NeedLevel);
        }

        /// <summary>
        /// Mending a piece to full: its price over enhance.json's repairPriceDivisor, by the share of
        /// its durability it lacks, rounded half up and never below 1 (as ShopRules.SellPrice prices
        /// a sale by the share it keeps); nothing for a whole piece.
        /// </summary>
        private long RepairCost(Piece piece)
        {
            var (price, durability, _) = Table(piece);
            if (piece.Durability >= durability)
                return 0;
            var lacking = durability - piece.Durability;
            return Math.Max(1, (long)((double)price / _data.Enhance.RepairPriceDivisor * lacking / durability + 0.5));
        }

        /// <summary>
        /// Chat goes to every connected player; a whisper only to its sender and the one it names
        /// (who sees an empty target: an incoming whisper).
        /// </summary>
        private void Relay(Session from, ChatMessagePacket message)
        {
            Console.WriteLine("UDP " + from.Character.Name + ": chat " + message.Channel + " \"" + message.Text + "\"");
            foreach (var to in _sessions.Values)
            {
                var target = message.Target;
                if (message.Channel == ChatChannel.Whisper && to != from)
                {
                    if (!string.Equals(to.Character.Name, message.Target, StringComparison.OrdinalIgnoreCase))
                        continue;
                    target = "";
                }

                var w = new PacketWriter(_written);
                new ChatBroadcastPacket
                {
                    Channel = message.Channel, Sender = from.Character.Name, Target = target, Text = message.Text,
                }.Write(ref w);
                Send(to, w, DeliveryMethod.ReliableOrdered);
            }
        }

        private void Send(Session session, PacketWriter w, DeliveryMethod method)
        {
            var length = session.Crypto.Seal(w.Buffer, 0, w.Position, _sealed, 0, method != DeliveryMethod.Unreliable);
            session.Peer.Send(_sealed, 0, length, method);
        }

        private void Drop(NetPeer peer, string reason)
        {
            if (!_sessions.Remove(peer.Id, out var session))
                return;
            session.Crypto.Dispose();
            Console.WriteLine("UDP " + session.Character.Name + ": dropped (" + reason + ")");

            var w = new PacketWriter(_written);
            new EntityDespawnPacket { EntityId = session.EntityId, Reason = DespawnReason.OutOfRange }.Write(ref w);
            foreach (var to in _sessions.Values.Where(x => x.MapKey == session.MapKey))
                Send(to, w, DeliveryMethod.ReliableOrdered);
        }
    }
}
