/*
 * A social command carries optional party, guild and friend actions, each paired with a Has flag,
 * plus a target string.
 */
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Social
{
    public struct SocialCommand
    {
        public bool HasParty;
        public PartyAction PartyAction;

        public bool HasGuild;
        public GuildAction GuildAction;

        public bool HasFriend;
        public FriendAction FriendAction;

        public string Target;
    }
}
