namespace Melbedor.Shared.Social
{
    /// <summary>Nhóm người chơi — mỗi nhóm tối đa 10 người. Trưởng nhóm và phó nhóm
    /// (<see cref="PartyRank.Assistant"/>) đều mời được.</summary>
    public static class PartyRules
    {
        /// <summary>
        /// MembersPerSubGroup equals this, so one sub-group can hold a whole party. CanInvite
        /// compares byte values, so Leader's value must be at least Assistant's.
        /// </summary>
        public const int MaxMembers = 10;
        /// <summary>Số phó nhóm tối đa — dùng ở CẢ server lẫn client.</summary>
        public const int MaxAssistants = 2;
        /// <summary>Số người tối đa mỗi đội con.</summary>
        public const int MembersPerSubGroup = 10;

        /// <summary>Trưởng nhóm VÀ phó nhóm đều mời được — khách không.</summary>
        public static bool CanInvite(PartyRank rank) => (byte)rank >= (byte)PartyRank.Assistant;

        /// <summary>Chỉ trưởng nhóm được đuổi người ra khỏi nhóm.</summary>
        public static bool CanKick(PartyRank rank) => rank == PartyRank.Leader;
    }
}
