/*
 * Holds the client's copy of social data (party, guild roster and economy, friends and invites,
 * blocklist, enemies, guild list, guild profile, log, shop and war state) and the text helpers
 * that display it. Data comes in through the Apply and Set methods and is read back through
 * read-only list views and derived flags such as InParty and InGuild, which treat an id of 0 as
 * none. Most lists are paged: page 0 clears the list and every other page appends, so pages must
 * be applied in order starting from 0. The row structs format elapsed time with integer division
 * into the largest whole unit. SocialText maps party and guild rejection codes to messages,
 * concatenating numbers between fragments that are each passed to Loc.T.
 */
using System;
using System.Collections.Generic;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Social;

namespace Melbedor.Client.View.Social
{
    /// <summary>
    /// One roster row, used for the player's own guild roster and for the roster shown in another
    /// guild's profile.
    /// </summary>
    public struct GuildMemberView
    {
        public string Name;
        public GuildRank Rank;
        public int Level;
        /// <summary>
        /// When true, LastSeen ignores OfflineMinutes entirely.
        /// </summary>
        public bool Online;
        /// Minutes offline.
        public int OfflineMinutes;
        /// Lifetime contribution.
        public long Contributed;

        /// <summary>
        /// Picks the largest whole unit with integer division, so values are truncated, never
        /// rounded. For example, 119 minutes gives h = 1 and the hour wording, and 1500 minutes
        /// gives h = 25 and d = 1, so it shows 1 day. At 8 days or more (11520 minutes gives d = 8)
        /// the number is dropped and a fixed text is returned instead.
        /// </summary>
        public string LastSeen
        {
            get
            {
                if (Online) return Melbedor.Shared.Localization.Loc.T("đang online");
                // A value below 1 takes this branch, including zero and any negative count.
                if (OfflineMinutes < 1) return Melbedor.Shared.Localization.Loc.T("vừa xong");
                if (OfflineMinutes < 60) return $"{OfflineMinutes}" + Melbedor.Shared.Localization.Loc.T(" phút trước");
                var h = OfflineMinutes / 60;
                if (h < 24) return $"{h}" + Melbedor.Shared.Localization.Loc.T(" tiếng trước");
                var d = h / 24;
                return d <= 7 ? $"{d}" + Melbedor.Shared.Localization.Loc.T(" ngày trước") : Melbedor.Shared.Localization.Loc.T("quá 7 ngày");
            }
        }
    }

    /// A pending guild application.
    public struct ApplicantView
    {
        /// <summary>
        /// Used both for guild applicants and for party applicants; see the two lists in
        /// SocialState.
        /// </summary>
        public string Name;
        public int Level;
        /// How long the application has been waiting.
        public int WaitedSeconds;

        /// <summary>
        /// Cuts over at 60, 3600 and 86400 seconds, truncating each time. For example, 3599 seconds
        /// shows 59 minutes and 90000 seconds shows 1 day. Unlike the minute-based helpers there is
        /// no upper cap, so 30 days still shows the number 30.
        /// </summary>
        public string Waited
        {
            get
            {
                if (WaitedSeconds < 60) return $"{WaitedSeconds}" + Melbedor.Shared.Localization.Loc.T(" giây");
                if (WaitedSeconds < 3600) return $"{WaitedSeconds / 60}" + Melbedor.Shared.Localization.Loc.T(" phút");
                if (WaitedSeconds < 86400) return $"{WaitedSeconds / 3600}" + Melbedor.Shared.Localization.Loc.T(" giờ");
                return $"{WaitedSeconds / 86400}" + Melbedor.Shared.Localization.Loc.T(" ngày");
            }
        }
    }

    /// <summary>
    /// A row in the browsable list of guilds, filled one page at a time by ApplyGuildListPage.
    /// </summary>
    public struct GuildListRow
    {
        public string Name;
        public int Level;
        public int MemberCount;
        public int Capacity;
        public string President;
        /// <summary>
        /// Set from the incoming row data; nothing in SocialState changes it after a row is stored.
        /// </summary>
        public bool Applied;
        public int Icon;
        public string Faction;

        /// <summary>
        /// Strict less-than, so a guild at exactly its capacity (20 of 20) has no room, and a
        /// Capacity of 0 never has room.
        /// </summary>
        public bool HasRoom => MemberCount < Capacity;
    }

    /// <summary>
    /// Shared by the friends list and both invite lists, so Minutes means time since last online
    /// for friends and time waiting for invites.
    /// </summary>
    public struct FriendView
    {
        public string Name;
        public int Level;
        public string ClassName;
        public bool Online;
        public int Minutes;

        /// <summary>
        /// Offline friends get Humanise's text with a separately localized suffix appended; online
        /// friends ignore Minutes.
        /// </summary>
        public string LastSeen => Online
            ? Melbedor.Shared.Localization.Loc.T("đang online")
            : Humanise(Minutes) + Melbedor.Shared.Localization.Loc.T(" trước");

        /// How long an invite has been sitting unanswered.
        public string Waited => Humanise(Minutes);

        /// <summary>
        /// Uses the same cutoffs as GuildMemberView.LastSeen (under 1 minute, under 60 minutes,
        /// under 24 hours, at most 7 days), but with bare unit words so that callers can append
        /// their own suffix.
        /// </summary>
        static string Humanise(int minutes)
        {
            if (minutes < 1) return Melbedor.Shared.Localization.Loc.T("vừa xong");
            if (minutes < 60) return $"{minutes}" + Melbedor.Shared.Localization.Loc.T(" phút");
            var h = minutes / 60;
            if (h < 24) return $"{h}" + Melbedor.Shared.Localization.Loc.T(" tiếng");
            var d = h / 24;
            return d <= 7 ? $"{d}" + Melbedor.Shared.Localization.Loc.T(" ngày") : Melbedor.Shared.Localization.Loc.T("quá 7 ngày");
        }
    }

    /// The client's view of party, guild, friends and related social lists.
    public sealed class SocialState
    {
        /// <summary>
        /// Current party members in the order they were added; rebuilt by BeginParty followed by
        /// AddPartyMember calls.
        /// </summary>
        readonly List<PartyMemberView> _party = new List<PartyMemberView>();
        /// <summary>
        /// 0 means no party; BeginParty is the only writer.
        /// </summary>
        public int PartyId { get; private set; }
        public IReadOnlyList<PartyMemberView> Party => _party;
        public bool InParty => PartyId != 0;

        /// <summary>
        /// Checks InParty first, so a stale member list is ignored once PartyId is 0. The name
        /// match is case-insensitive, and a null or empty name is never a mate.
        /// </summary>
        public bool IsPartyMate(string name)
        {
            if (!InParty || string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < _party.Count; i++)
                if (string.Equals(_party[i].Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Initialised to empty and reset to empty rather than null, so callers can compare or
        /// display it without null checks.
        /// </summary>
        public string GuildName { get; private set; } = "";
        public string GuildMotto { get; private set; } = "";

        /// Same guild as mine.
        public bool IsMyGuild(string guildName)
            => InGuild && !string.IsNullOrEmpty(guildName)
               && string.Equals(GuildName, guildName, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// 0 means no guild; InGuild and SetGuild's cleanup both depend on this value.
        /// </summary>
        public long GuildId { get; private set; }
        public int GuildLevel { get; private set; }
        public GuildRank GuildRank { get; private set; }
        public int GuildMemberCount { get; private set; }
        public bool InGuild => GuildId != 0;
        /// <summary>
        /// The player's own guild roster, filled by ApplyRosterPage and emptied when SetGuild is
        /// given id 0.
        /// </summary>
        readonly List<GuildMemberView> _roster = new List<GuildMemberView>();
        public IReadOnlyList<GuildMemberView> Roster => _roster;

        /// <summary>
        /// Three separate paged lists; ApplyFriendInvitePage picks between the two invite lists by
        /// direction.
        /// </summary>
        readonly List<FriendView> _friends = new List<FriendView>();
        readonly List<FriendView> _invitesIn = new List<FriendView>();
        readonly List<FriendView> _invitesOut = new List<FriendView>();
        public IReadOnlyList<FriendView> Friends => _friends;
        public IReadOnlyList<FriendView> FriendInvitesIn => _invitesIn;
        public IReadOnlyList<FriendView> FriendInvitesOut => _invitesOut;

        /// <summary>
        /// Page 0 replaces the list and any other page appends to it. A non-zero page that arrives
        /// before page 0 is added to whatever was already there. rows must not be null.
        /// </summary>
        public void ApplyFriendPage(int page, IReadOnlyList<FriendView> rows)
        {
            if (page == 0) _friends.Clear();
            for (int i = 0; i < rows.Count; i++) _friends.Add(rows[i]);
        }

        /// <summary>
        /// Only the list selected by incoming is touched, so loading outgoing invites leaves the
        /// incoming count in FriendInviteCount as it was.
        /// </summary>
        public void ApplyFriendInvitePage(int page, bool incoming, IReadOnlyList<FriendView> rows)
        {
            var target = incoming ? _invitesIn : _invitesOut;
            if (page == 0) target.Clear();
            for (int i = 0; i < rows.Count; i++) target.Add(rows[i]);
        }

        /// Incoming invites pending.
        public int FriendInviteCount => _invitesIn.Count;

        /// The clicked guild-list row's full profile, roster included.
        readonly List<GuildMemberView> _profileMembers = new List<GuildMemberView>();
        /// <summary>
        /// A read-only view of the profile roster; it is separate from Roster, so browsing another
        /// guild's profile does not disturb the player's own roster.
        /// </summary>
        public IReadOnlyList<GuildMemberView> ProfileMembers => _profileMembers;
        public string ProfileName { get; private set; } = "";
        public int ProfileLevel { get; private set; }
        public int ProfileMemberCount { get; private set; }
        public int ProfileCapacity { get; private set; }
        public string ProfilePresident { get; private set; } = "";
        public string ProfileMotto { get; private set; } = "";

        /// <summary>
        /// The header fields are overwritten on every page, not only on page 0, so the most recent
        /// page decides the name, counts and motto, while the member rows follow the
        /// clear-then-append rule. Null strings are stored as empty.
        /// </summary>
        public void ApplyGuildProfilePage(int page, string name, int level, int memberCount,
                                          int capacity, string president, string motto,
                                          IReadOnlyList<GuildMemberView> rows)
        {
            if (page == 0) _profileMembers.Clear();
            ProfileName = name ?? "";
            ProfileLevel = level;
            ProfileMemberCount = memberCount;
            ProfileCapacity = capacity;
            ProfilePresident = president ?? "";
            ProfileMotto = motto ?? "";
            for (int i = 0; i < rows.Count; i++) _profileMembers.Add(rows[i]);
        }

        /// <summary>
        /// Resets both the roster and the header fields, for example when a profile panel is
        /// closed, so that the next profile starts from empty values.
        /// </summary>
        public void ClearGuildProfile()
        {
            _profileMembers.Clear();
            ProfileName = ""; ProfileLevel = 0; ProfileMemberCount = 0; ProfileCapacity = 0;
            ProfilePresident = ""; ProfileMotto = "";
        }

        readonly List<GuildListRow> _guildList = new List<GuildListRow>();
        public IReadOnlyList<GuildListRow> GuildList => _guildList;

        /// <summary>
        /// Same paging rule as the other lists: page 0 clears the list, and later pages append rows
        /// in the order received.
        /// </summary>
        public void ApplyGuildListPage(int page, IReadOnlyList<GuildListRow> rows)
        {
            if (page == 0) _guildList.Clear();
            for (int i = 0; i < rows.Count; i++) _guildList.Add(rows[i]);
        }

        /// <summary>
        /// Guild applicants arrive in pages, but party applicants are always replaced as a whole
        /// list; see SetPartyApplicants.
        /// </summary>
        readonly List<ApplicantView> _guildApplicants = new List<ApplicantView>();
        readonly List<ApplicantView> _partyApplicants = new List<ApplicantView>();
        public IReadOnlyList<ApplicantView> GuildApplicants => _guildApplicants;
        public IReadOnlyList<ApplicantView> PartyApplicants => _partyApplicants;

        public void ApplyGuildApplicantPage(int page, IReadOnlyList<ApplicantView> rows)
        {
            if (page == 0) _guildApplicants.Clear();
            for (int i = 0; i < rows.Count; i++) _guildApplicants.Add(rows[i]);
        }

        /// <summary>
        /// Not paged: every call clears the list before copying rows, so an empty rows list empties
        /// it.
        /// </summary>
        public void SetPartyApplicants(IReadOnlyList<ApplicantView> rows)
        {
            _partyApplicants.Clear();
            for (int i = 0; i < rows.Count; i++) _partyApplicants.Add(rows[i]);
        }

        /// <summary>
        /// The pending application being shown, held apart from the GuildApplicants list.
        /// </summary>
        public string GuildApplicantFrom { get; private set; } = "";
        public int GuildApplicantLevel { get; private set; }

        /// <summary>
        /// A null name is stored as empty.
        /// </summary>
        public void SetGuildApplication(string from, int level)
        {
            GuildApplicantFrom = from ?? "";
            GuildApplicantLevel = level;
        }

        /// <summary>
        /// Resets only the name; GuildApplicantLevel keeps its last value.
        /// </summary>
        public void ClearGuildApplication()
        {
            GuildApplicantFrom = "";
        }

        /// <summary>
        /// These hold at most one pending invite of each kind; a new Set call replaces the previous
        /// one.
        /// </summary>
        public string PartyInviteFrom { get; private set; } = "";
        public string GuildInviteFrom { get; private set; } = "";
        public string GuildInviteName { get; private set; } = "";

        /// <summary>
        /// Blocked names are plain strings; IsBlocked compares them case-insensitively.
        /// </summary>
        readonly List<string> _blocked = new List<string>();
        readonly List<EnemyView> _enemies = new List<EnemyView>();
        public IReadOnlyList<string> Blocked => _blocked;

        /// <summary>
        /// Paged in the same way as the other lists, so an empty page 0 clears the blocklist.
        /// </summary>
        public void ApplyBlockPage(int page, IReadOnlyList<string> names)
        {
            if (page == 0) _blocked.Clear();
            for (int i = 0; i < names.Count; i++) _blocked.Add(names[i]);
        }
        public IReadOnlyList<EnemyView> Enemies => _enemies;

        /// <summary>
        /// Paged in the same way: page 0 replaces the enemy list and later pages append.
        /// </summary>
        public void ApplyEnemyPage(int page, IReadOnlyList<EnemyView> rows)
        {
            if (page == 0) _enemies.Clear();
            for (int i = 0; i < rows.Count; i++) _enemies.Add(rows[i]);
        }

        /// Case-insensitive blocklist check.
        public bool IsBlocked(string name)
        {
            // A null or empty name is never treated as blocked.
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < _blocked.Count; i++)
                if (string.Equals(_blocked[i], name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Sets the same empty-string values as the property initialisers, so every string property
        /// starts out non-null.
        /// </summary>
        public SocialState()
        {
            GuildName = "";
            GuildMotto = "";
            PartyInviteFrom = "";
            GuildInviteFrom = "";
            GuildInviteName = "";
            GuildApplicantFrom = "";
        }

        /// <summary>
        /// Log rows are paged; shop entries are replaced as a whole by ApplyGuildShop.
        /// </summary>
        readonly List<GuildLogView> _guildLog = new List<GuildLogView>();
        readonly List<GuildShopEntry> _guildShop = new List<GuildShopEntry>();
        public IReadOnlyList<GuildLogView> GuildLog => _guildLog;
        public void ApplyGuildLogPage(int page, IReadOnlyList<GuildLogView> rows)
        {
            if (page == 0) _guildLog.Clear();
            for (int i = 0; i < rows.Count; i++) _guildLog.Add(rows[i]);
        }

        public IReadOnlyList<GuildShopEntry> GuildShop => _guildShop;
        /// <summary>
        /// The whole shop is replaced by each packet, and a null Entries leaves it empty. The call
        /// also sets MyContribution, which SetGuildEconomy sets too, so whichever of the two runs
        /// last decides the value shown.
        /// </summary>
        public void ApplyGuildShop(GuildShopPacket packet)
        {
            _guildShop.Clear();
            if (packet.Entries != null) _guildShop.AddRange(packet.Entries);
            MyContribution = packet.Contribution;
        }

        /// <summary>
        /// A separate flag, because a default WarState cannot by itself show that no packet has
        /// arrived yet.
        /// </summary>
        public bool HasWarState { get; private set; }
        public GuildWarStatePacket WarState { get; private set; }
        public float WarStateAt { get; private set; }
        /// <summary>
        /// Stores the packet together with the caller's time, so later code can measure elapsed
        /// time against WarStateAt in the same units as the now value passed in.
        /// </summary>
        public void ApplyWarState(GuildWarStatePacket packet, float now)
        {
            WarState = packet;
            WarStateAt = now;
            HasWarState = true;
        }

        /// <summary>
        /// Always clears the member list, so the caller must then add every member through
        /// AddPartyMember. Passing 0 also drops the party applicants.
        /// </summary>
        public void BeginParty(int partyId)
        {
            PartyId = partyId;
            _party.Clear();
            if (partyId == 0) _partyApplicants.Clear(); // disbanded — applications go too
        }

        /// <summary>
        /// Appends without checking for duplicates; the list is only cleared by BeginParty.
        /// </summary>
        public void AddPartyMember(PartyMemberView member) => _party.Add(member);

        /// <summary>
        /// Every field is overwritten on each call, with null strings stored as empty. An id of 0
        /// also clears the roster and the guild applicants, but leaves the guild list, profile, log
        /// and shop as they are.
        /// </summary>
        public void SetGuild(long id, string name, int level, GuildRank rank, int memberCount, string motto)
        {
            GuildId = id; GuildName = name ?? ""; GuildLevel = level;
            GuildMotto = motto ?? "";
            GuildRank = rank; GuildMemberCount = memberCount;
            if (id == 0) { _roster.Clear(); _guildApplicants.Clear(); }
        }

        /// Replaces the roster on the first page, like the other paged lists.
        public void ApplyRosterPage(int page, IReadOnlyList<GuildMemberView> rows)
        {
            if (page == 0) _roster.Clear();
            for (int i = 0; i < rows.Count; i++) _roster.Add(rows[i]);
        }

        /// <summary>
        /// Null becomes empty, and an empty string is what the Clear methods also store.
        /// </summary>
        public void SetPartyInvite(string from) { PartyInviteFrom = from ?? ""; }
        public void SetGuildInvite(string from, string guildName)
        {
            GuildInviteFrom = from ?? ""; GuildInviteName = guildName ?? "";
        }
        /// <summary>
        /// Clearing means setting the field to empty, not null.
        /// </summary>
        public void ClearPartyInvite() => PartyInviteFrom = "";
        public void ClearGuildInvite() { GuildInviteFrom = ""; GuildInviteName = ""; }

        /// Fund / icon / my contribution.
        public long GuildFund { get; private set; }
        /// <summary>
        /// The icon value is stored exactly as received and never checked here.
        /// </summary>
        public int GuildIcon { get; private set; }
        public long MyContribution { get; private set; }
        public long MyContributedTotal { get; private set; }
        public long MyDonatedToday { get; private set; }

        /// <summary>
        /// Overwrites all five values together, including MyContribution, which ApplyGuildShop can
        /// also change.
        /// </summary>
        public void SetGuildEconomy(long fund, int icon, long contribution, long total, long donatedToday)
        {
            GuildFund = fund;
            GuildIcon = icon;
            MyContribution = contribution;
            MyContributedTotal = total;
            MyDonatedToday = donatedToday;
        }

        /// <summary>
        /// Unlike the other properties, this setter is public, so any caller can change it.
        /// </summary>
        public int ProfileIcon { get; set; }

        /// Everyone in my party except me.
        public void MatesInto(List<PartyMemberView> destination, string myName)
        {
            destination.Clear();
            for (int i = 0; i < _party.Count; i++)
            {
                var m = _party[i];
                if (m.Name == myName) continue;
                destination.Add(m);
            }
        }
    }

    /// <summary>
    /// Maps social enums and counts to display text, with each fixed fragment passed to Loc.T and
    /// numbers concatenated in between.
    /// </summary>
    public static class SocialText
    {
        /// An AlreadyInParty rejection is worded by the action that caused it.
        public static string Describe(PartyRejection reason, PartyAction action, bool selfInParty)
        {
            // Only AlreadyInParty is worded by action, and every other reason goes to the
            // single-argument overload. selfInParty matters only for Accept, where it picks
            // between the message about oneself and the one about the other player.
            if (reason != PartyRejection.AlreadyInParty) return Describe(reason);
            switch (action)
            {
                case PartyAction.Invite:
                case PartyAction.Apply:
                    return Melbedor.Shared.Localization.Loc.T("Bạn đã ở trong một tổ đội rồi — rời đội trước đã");
                // AcceptApplication has its own wording no matter what selfInParty is; any action
                // not listed falls to the default wording.
                case PartyAction.AcceptApplication:
                    return Melbedor.Shared.Localization.Loc.T("Người xin đã vào một tổ đội khác");
                case PartyAction.Accept:
                    return selfInParty
                        ? Melbedor.Shared.Localization.Loc.T("Bạn đã ở trong một tổ đội rồi — rời đội trước đã")
                        : Melbedor.Shared.Localization.Loc.T("Người này đã ở trong một tổ đội khác");
                default:
                    return Melbedor.Shared.Localization.Loc.T("Người này đã ở trong một tổ đội khác");
            }
        }

        /// <summary>
        /// The general AlreadyInParty wording here is used only when a caller does not go through
        /// the overload that takes an action. Any reason not listed gets the generic failure text.
        /// </summary>
        public static string Describe(PartyRejection reason)
        {
            switch (reason)
            {
                case PartyRejection.TargetNotFound: return Melbedor.Shared.Localization.Loc.T("Không tìm thấy người này đang online");
                case PartyRejection.AlreadyInParty: return Melbedor.Shared.Localization.Loc.T("Một trong hai người đã ở trong tổ đội khác");
                case PartyRejection.NotInParty: return Melbedor.Shared.Localization.Loc.T("Bạn chưa ở tổ đội nào");
                // The number sits outside Loc.T, so only the text on each side of it goes through
                // localization.
                case PartyRejection.PartyFull: return Melbedor.Shared.Localization.Loc.T("Tổ đội đã đủ ") + 10 + Melbedor.Shared.Localization.Loc.T(" người");
                case PartyRejection.NoPermission: return Melbedor.Shared.Localization.Loc.T("Bạn không có quyền làm việc này");
                case PartyRejection.NoInvitePending: return Melbedor.Shared.Localization.Loc.T("Không có lời mời nào đang chờ");
                case PartyRejection.CannotInviteSelf: return Melbedor.Shared.Localization.Loc.T("Không tự rủ mình được");
                case PartyRejection.TooManyAssistants: return Melbedor.Shared.Localization.Loc.T("Mỗi đội chỉ có tối đa ") + 2 + Melbedor.Shared.Localization.Loc.T(" trợ thủ");
                case PartyRejection.TargetHasNoParty: return Melbedor.Shared.Localization.Loc.T("Người đó chưa ở tổ đội nào — rủ họ thay vì xin vào");
                case PartyRejection.AlreadyApplied: return Melbedor.Shared.Localization.Loc.T("Bạn đã xin vào đội đó rồi");
                case PartyRejection.NoApplicationPending: return Melbedor.Shared.Localization.Loc.T("Lá đơn đó không còn nữa");
                case PartyRejection.Blocked: return Melbedor.Shared.Localization.Loc.T("Người này không nhận lời mời của bạn");
                case PartyRejection.OtherFaction: return Melbedor.Shared.Localization.Loc.T("Không thể lập tổ đội với người khác phe");
                case PartyRejection.CannotTeleport: return Melbedor.Shared.Localization.Loc.T("Không dịch chuyển tới người này được (đang ở phó bản, chiến trường bang, hoặc bạn đang gục)");
                default: return Melbedor.Shared.Localization.Loc.T("Thao tác tổ đội không thành");
            }
        }

        /// <summary>
        /// One case for each guild rejection code handled here; any other value returns the generic
        /// guild failure text. The numbers in several messages are literals written into this
        /// method.
        /// </summary>
        public static string Describe(GuildRejection reason)
        {
            switch (reason)
            {
                case GuildRejection.TargetNotFound: return Melbedor.Shared.Localization.Loc.T("Không tìm thấy người này");
                case GuildRejection.AlreadyInGuild: return Melbedor.Shared.Localization.Loc.T("Người này đã có bang");
                case GuildRejection.NotInGuild: return Melbedor.Shared.Localization.Loc.T("Bạn chưa vào bang nào");
                case GuildRejection.GuildFull: return Melbedor.Shared.Localization.Loc.T("Bang đã đủ người — phải nâng cấp bang trước");
                case GuildRejection.NoPermission: return Melbedor.Shared.Localization.Loc.T("Bạn không có quyền làm việc này");
                case GuildRejection.NoInvitePending: return Melbedor.Shared.Localization.Loc.T("Không có lời mời nào đang chờ");
                case GuildRejection.LevelTooLow: return Melbedor.Shared.Localization.Loc.T("Phải đạt cấp ") + 20 + Melbedor.Shared.Localization.Loc.T(" mới lập bang được");
                case GuildRejection.NotEnoughGold: return Melbedor.Shared.Localization.Loc.T("Không đủ vàng");
                case GuildRejection.NotEnoughGems: return Melbedor.Shared.Localization.Loc.T("Không đủ Ngọc");
                case GuildRejection.NeedFoundingCard: return Melbedor.Shared.Localization.Loc.T("Cần 1 Thẻ Thành Lập Bang (Thần Y bán, ") + 1080L + Melbedor.Shared.Localization.Loc.T(" ngọc) để lập bang");
                case GuildRejection.NameTaken: return Melbedor.Shared.Localization.Loc.T("Tên bang này đã có người dùng");
                case GuildRejection.NameInvalid: return Melbedor.Shared.Localization.Loc.T("Tên bang phải dài từ ") + 2 + Melbedor.Shared.Localization.Loc.T(" tới ") + 24 + Melbedor.Shared.Localization.Loc.T(" ký tự");
                case GuildRejection.TooManyOfficers: return Melbedor.Shared.Localization.Loc.T("Bang chỉ có tối đa ") + 5 + Melbedor.Shared.Localization.Loc.T(" phó bang");
                case GuildRejection.PresidentMustDisband: return Melbedor.Shared.Localization.Loc.T("Bang chủ không rời bang được — phải giải tán bang");
                case GuildRejection.MaxLevel: return Melbedor.Shared.Localization.Loc.T("Bang đã đạt cấp cao nhất");
                case GuildRejection.GuildNotFound: return Melbedor.Shared.Localization.Loc.T("Không tìm thấy bang đó");
                case GuildRejection.AlreadyApplied: return Melbedor.Shared.Localization.Loc.T("Bạn đã xin bang này rồi — chờ họ trả lời");
                case GuildRejection.TooManyApplications: return Melbedor.Shared.Localization.Loc.T("Đang xin quá nhiều bang — tối đa ") + 5
                       + Melbedor.Shared.Localization.Loc.T(". Rút bớt một đơn rồi thử lại");
                case GuildRejection.NoApplicationPending: return Melbedor.Shared.Localization.Loc.T("Lá đơn đó không còn nữa");
                case GuildRejection.MottoTooLong: return Melbedor.Shared.Localization.Loc.T("Khẩu hiệu dài quá — tối đa ") + 60 + Melbedor.Shared.Localization.Loc.T(" ký tự");
                case GuildRejection.Blocked: return Melbedor.Shared.Localization.Loc.T("Người này không nhận lời mời của bạn");
                case GuildRejection.NotEnoughFund: return Melbedor.Shared.Localization.Loc.T("Quỹ bang không đủ");
                case GuildRejection.DonateLimit: return Melbedor.Shared.Localization.Loc.T("Hôm nay đã góp đủ trần");
                case GuildRejection.NotEnoughContribution: return Melbedor.Shared.Localization.Loc.T("Không đủ điểm cống hiến");
                case GuildRejection.ShopItemUnknown: return Melbedor.Shared.Localization.Loc.T("Cửa hàng bang không bán món ấy");
                case GuildRejection.BagFull: return Melbedor.Shared.Localization.Loc.T("Túi không còn chỗ");
                case GuildRejection.WarClosed: return Melbedor.Shared.Localization.Loc.T("Giải bang chiến đang đánh — báo danh lại sau khi giải kết thúc");
                case GuildRejection.WarAlreadyRegistered: return Melbedor.Shared.Localization.Loc.T("Bang đã báo danh buổi bang chiến kế tiếp");
                case GuildRejection.WarNotJoinable: return Melbedor.Shared.Localization.Loc.T("Bang mình không có trận nào đang đếm ngược — cửa chiến trường đã khoá hoặc chưa tới lượt");
                case GuildRejection.WarNoBoxes: return Melbedor.Shared.Localization.Loc.T("Bang không còn hộp quà bang chiến nào để phát");
                case GuildRejection.IconInvalid: return Melbedor.Shared.Localization.Loc.T("Icon không hợp lệ");
                case GuildRejection.AmountInvalid: return Melbedor.Shared.Localization.Loc.T("Số không hợp lệ — góp ít nhất ") + 100L + Melbedor.Shared.Localization.Loc.T(" vàng");
                case GuildRejection.GuildLevelTooLow: return Melbedor.Shared.Localization.Loc.T("Cấp bang chưa đủ để mua món này");
                case GuildRejection.InGuildWar: return Melbedor.Shared.Localization.Loc.T("Bang đang trong trận bang chiến — không thể rời bang, đuổi thành viên hay giải tán cho tới khi trận kết thúc");
                case GuildRejection.OtherFaction: return Melbedor.Shared.Localization.Loc.T("Bang chỉ nhận người cùng phe");
                default: return Melbedor.Shared.Localization.Loc.T("Thao tác bang hội không thành");
            }
        }

        /// A recent joiner cannot take part in guild war until the lock runs out.
        public static string EventLocked(int minutesLeft)
        {
            // Never show zero minutes left.
            if (minutesLeft < 1) minutesLeft = 1;
            // A count below one hour shows minutes only. For example, 125 gives hours = 2 and mins
            // = 5, and both parts are shown. Exactly 60 gives 1 hour and 0 minutes, and the 0 is
            // still printed. Input clamped up from 0 or below shows 1 minute.
            int hours = minutesLeft / 60, mins = minutesLeft % 60;
            string when = hours > 0 ? $"{hours}" + Melbedor.Shared.Localization.Loc.T(" giờ ") + $"{mins}" + Melbedor.Shared.Localization.Loc.T(" phút") : $"{mins}" + Melbedor.Shared.Localization.Loc.T(" phút");
            return Melbedor.Shared.Localization.Loc.T("Bạn vào bang chưa đủ ") + 24
                   + Melbedor.Shared.Localization.Loc.T(" giờ sau khi rời bang cũ — còn ") + when
                   + Melbedor.Shared.Localization.Loc.T(" nữa mới được tham gia bang chiến");
        }

        /// <summary>
        /// Any rank other than Assistant or Leader falls to the default member label.
        /// </summary>
        public static string Name(PartyRank rank)
        {
            switch (rank)
            {
                case PartyRank.Assistant: return Melbedor.Shared.Localization.Loc.T("Trợ thủ");
                case PartyRank.Leader: return Melbedor.Shared.Localization.Loc.T("Đội trưởng");
                default: return Melbedor.Shared.Localization.Loc.T("Thành viên");
            }
        }

        /// <summary>
        /// Any rank other than Officer or President falls to the default member label.
        /// </summary>
        public static string Name(GuildRank rank)
        {
            switch (rank)
            {
                case GuildRank.Officer: return Melbedor.Shared.Localization.Loc.T("Phó bang");
                case GuildRank.President: return Melbedor.Shared.Localization.Loc.T("Bang chủ");
                default: return Melbedor.Shared.Localization.Loc.T("Thành viên");
            }
        }
    }
}
