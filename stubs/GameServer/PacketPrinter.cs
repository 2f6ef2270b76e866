// Stand-in for the game's servers: prints a client packet it does not act on, decoded with its
// shared packet class, on one line: the opcode name and the fields, nested ones in braces.
using System.Collections;
using System.Reflection;
using Melbedor.Shared.Protocol;

namespace Melbedor.Stubs.GameServer
{
    public static class PacketPrinter
    {
        private static readonly Dictionary<ClientOpcode, Type> Packets = new Dictionary<ClientOpcode, Type>
        {
            [ClientOpcode.Handshake] = typeof(HandshakePacket),
            [ClientOpcode.MoveInput] = typeof(MoveInputPacket),
            [ClientOpcode.AttackIntent] = typeof(AttackIntentPacket),
            [ClientOpcode.UseSkillIntent] = typeof(UseSkillIntentPacket),
            [ClientOpcode.LearnSkillIntent] = typeof(LearnSkillIntentPacket),
            [ClientOpcode.SkillBarIntent] = typeof(SkillBarIntentPacket),
            [ClientOpcode.WatchEffectsIntent] = typeof(WatchEffectsIntentPacket),
            [ClientOpcode.ChatMessage] = typeof(ChatMessagePacket),
            [ClientOpcode.RequestZoneList] = typeof(RequestZoneListPacket),
            [ClientOpcode.ChangeZone] = typeof(ChangeZoneIntentPacket),
            [ClientOpcode.WorldTravelIntent] = typeof(WorldTravelIntentPacket),
            [ClientOpcode.ReviveIntent] = typeof(ReviveIntentPacket),
            [ClientOpcode.EquipItem] = typeof(EquipIntentPacket),
            [ClientOpcode.UnequipItem] = typeof(UnequipIntentPacket),
            [ClientOpcode.UseItem] = typeof(UseItemIntentPacket),
            [ClientOpcode.DropItem] = typeof(DropItemIntentPacket),
            [ClientOpcode.SwapBagIntent] = typeof(SwapBagIntentPacket),
            [ClientOpcode.SplitBagIntent] = typeof(SplitBagIntentPacket),
            [ClientOpcode.RequestItemDetail] = typeof(RequestItemDetailPacket),
            [ClientOpcode.StorageIntent] = typeof(StorageIntentPacket),
            [ClientOpcode.BagLock] = typeof(BagLockIntentPacket),
            [ClientOpcode.PartyIntent] = typeof(PartyIntentPacket),
            [ClientOpcode.GuildIntent] = typeof(GuildIntentPacket),
            [ClientOpcode.FriendIntent] = typeof(FriendIntentPacket),
            [ClientOpcode.DuelIntent] = typeof(DuelIntentPacket),
            [ClientOpcode.TradeIntent] = typeof(TradeIntentPacket),
            [ClientOpcode.RequestPlayerInfo] = typeof(RequestPlayerInfoPacket),
            [ClientOpcode.ClassAdvanceIntent] = typeof(ClassAdvanceIntentPacket),
            [ClientOpcode.ClassChangeIntent] = typeof(ClassChangeIntentPacket),
            [ClientOpcode.RenameIntent] = typeof(RenameIntentPacket),
            [ClientOpcode.TitleIntent] = typeof(TitleIntentPacket),
            [ClientOpcode.ShopIntent] = typeof(ShopIntentPacket),
            [ClientOpcode.Blacksmith] = typeof(BlacksmithIntentPacket),
            [ClientOpcode.BookEquip] = typeof(BookIntentPacket),
            [ClientOpcode.QuestIntent] = typeof(QuestIntentPacket),
            [ClientOpcode.QuizIntent] = typeof(QuizIntentPacket),
            [ClientOpcode.DungeonIntent] = typeof(DungeonIntentPacket),
            [ClientOpcode.ScriptureIntent] = typeof(ScriptureIntentPacket),
            [ClientOpcode.MountIntent] = typeof(MountIntentPacket),
            [ClientOpcode.PetIntent] = typeof(PetIntentPacket),
            [ClientOpcode.ChaosIntent] = typeof(ChaosIntentPacket),
            [ClientOpcode.Pickup] = typeof(PickupIntentPacket),
            [ClientOpcode.Mail] = typeof(MailIntentPacket),
            [ClientOpcode.GiftcodeIntent] = typeof(GiftcodeIntentPacket),
            [ClientOpcode.DailyGiftIntent] = typeof(DailyGiftIntentPacket),
            [ClientOpcode.EventIntent] = typeof(EventIntentPacket),
            [ClientOpcode.EventRankingIntent] = typeof(EventRankingIntentPacket),
            [ClientOpcode.Leaderboard] = typeof(LeaderboardIntentPacket),
            [ClientOpcode.ExchangeIntent] = typeof(ExchangeIntentPacket),
            [ClientOpcode.ApplyPickupFilter] = typeof(LootFilterIntentPacket),
        };

        /// <summary>
        /// "Opcode Packet Field=value ..." through the class's static Read. An opcode without a
        /// class (SortBag, BuyBagSlot...) has no fields; an unknown byte prints as a number.
        /// </summary>
        public static string Describe(byte[] buffer, int length)
        {
            var opcode = (ClientOpcode)buffer[0];
            if (!Packets.TryGetValue(opcode, out var type))
                return Enum.IsDefined(opcode) ? opcode + " (" + (length - 1) + " bytes)" : "unknown opcode " + buffer[0];

            var args = new object[] { new PacketReader(buffer, 1, length - 1) };
            try
            {
                var packet = type.GetMethod("Read", BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
                return opcode + " " + type.Name + " " + Fields(packet);
            }
            catch (TargetInvocationException e)
            {
                return opcode + " " + type.Name + " unreadable: " + e.InnerException?.Message;
            }
        }

        private static string Fields(object packet)
        {
            if (packet is IEnumerable list and not string)
                return "[" + string.Join(",", list.Cast<object>().Select(Value)) + "]";
            return string.Join(" ", packet.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Select(f => f.Name + "=" + Value(f.GetValue(packet))));
        }

        /// <summary>A value whose type has no ToString of its own (a LootFilter...) prints its fields.</summary>
        private static string Value(object value)
        {
            return value switch
            {
                null => "null",
                string text => "\"" + text + "\"",
                IEnumerable list => "[" + string.Join(",", list.Cast<object>().Select(Value)) + "]",
                _ when value.GetType().GetMethod("ToString", Type.EmptyTypes).DeclaringType is var type &&
                       (type == typeof(object) || type == typeof(ValueType)) => "{" + Fields(value) + "}",
                _ => value.ToString(),
            };
        }
    }
}
