/*
 * Structs for enemy entries, guild log entries and party members, holding display fields such as
 * level and kills, amounts and minutes ago, HP and MP with maxima, and zone data.
 */
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Social;

namespace Melbedor.Client.View.Social
{
    public struct EnemyView
    {
        public string Name;
        public int Level;
        public int Kills;
        public long LastKilledUnix;
    }

    public struct GuildLogView
    {
        public GuildLogKind Kind;
        public string Actor;
        public long Amount;
        public string Detail;
        public int MinutesAgo;
    }

    public struct PartyMemberView
    {
        public int EntityId;
        public string Name;
        public PartyRank Rank;
        public int Level;
        public int Hp;
        public int MaxHp;
        public int Mp;
        public int MaxMp;
        public bool SameZone;
        public string MapKey;
        public int ZoneIndex;
    }
}
