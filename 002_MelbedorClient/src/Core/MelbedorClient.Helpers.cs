using Melbedor.Client.View.World;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using UnityEngine;

namespace Melbedor.Client.Core
{
    /// <summary>
    /// Small pieces the packet handlers share: placing my own body where the server says, noticing
    /// my own fall, turning inventory rows into slots, spotting gear that just broke, hitting a
    /// nameplate, and the words for a refused skill.
    /// </summary>
    public sealed partial class MelbedorClient
    {
        /// <summary>
        /// Puts my own body where the server placed it (spawn, zone change, a correction). The old
        /// path started elsewhere, so it is dropped and replanned from here; the position also
        /// counts as sent, since it is the server's own.
        /// </summary>
        private void SnapToServer(Vector3 position)
        {
            _intendedPosition = position;
            _lastSentPosition = position;
            _movePath.Clear();
            _movePathFor = null;
        }

        /// <summary>
        /// Follows whether my own character is alive, from stats and from hits on me. The moment
        /// it falls, what the living body was doing ends: its cast bar and following the leader.
        /// </summary>
        private void TrackOwnLife(bool alive)
        {
            if (alive == _wasAlive) return;
            _wasAlive = alive;
            if (alive) return;
            EndCast(_myEntityId);
            StopFollowLeader();
        }

        /// <summary>One inventory row as a slot. A row with item id 0 is an empty slot, whatever kind it names.</summary>
        private static SlotView ToSlotView((byte index, ItemKind kind, ushort id, ushort quantity, ushort refine, ushort gem) entry)
        {
            if (entry.id == 0) return default(SlotView);
            return new SlotView
            {
                Kind = entry.kind,
                Id = entry.id,
                Quantity = entry.quantity,
                Durability = entry.refine,
                Gems = entry.gem,
            };
        }

        /// <summary>
        /// The name of a worn piece that was whole before this snapshot and is broken in it, or
        /// null when none. Only the same item in the same slot counts, so putting on a piece that
        /// was already broken says nothing.
        /// </summary>
        private static string JustBroke(SlotView[] before, SlotView[] after)
        {
            for (int i = 0; i < after.Length && i < before.Length; i++)
            {
                if (after[i].LooksBroken && !before[i].LooksBroken && before[i].Id == after[i].Id
                    && before[i].Kind == after[i].Kind)
                    return ItemView.FullName(after[i]);
            }
            return null;
        }

        /// <summary>
        /// The nameplate under a GUI point, from the rects the last DrawNameplates laid out. Later
        /// plates are drawn over earlier ones, so the search runs from the last.
        /// </summary>
        private bool NameplateAt(Vector2 guiPoint, out int entityId, out EntityKind kind)
        {
            for (int i = _nameplates.Count - 1; i >= 0; i--)
            {
                if (_nameplates[i].Box.Contains(guiPoint))
                {
                    entityId = _nameplates[i].EntityId;
                    kind = _nameplates[i].Kind;
                    return true;
                }
            }
            entityId = 0;
            kind = default(EntityKind);
            return false;
        }

        private static string DescribeSkill(SkillRejection reason)
        {
            return reason switch
            {
                SkillRejection.UnknownSkill => Loc.T("Không có kỹ năng này."),
                SkillRejection.WrongRole => Loc.T("Hệ phái của bạn không dùng được kỹ năng này."),
                SkillRejection.MaxLevel => Loc.T("Kỹ năng đã đạt cấp tối đa."),
                SkillRejection.NotEnoughSkillPoints => Loc.T("Không đủ điểm kỹ năng."),
                SkillRejection.NotEnoughMoney => Loc.T("Không đủ vàng."),
                SkillRejection.MissingPrerequisite => Loc.T("Chưa học kỹ năng cần có trước."),
                SkillRejection.NotLearned => Loc.T("Chưa học kỹ năng này."),
                SkillRejection.OnCooldown => Loc.T("Kỹ năng đang hồi."),
                SkillRejection.NotEnoughMana => Loc.T("Không đủ mana."),
                SkillRejection.OutOfRange => Loc.T("Mục tiêu ở ngoài tầm."),
                SkillRejection.NoTarget => Loc.T("Chưa chọn mục tiêu."),
                SkillRejection.WrongTarget => Loc.T("Không dùng kỹ năng này lên mục tiêu đó được."),
                SkillRejection.PvpForbidden => Loc.T("Ở đây không đánh người chơi được."),
                SkillRejection.Dead => Loc.T("Đang nằm xuống thì không làm được."),
                SkillRejection.Passive => Loc.T("Kỹ năng bị động, không cần dùng."),
                SkillRejection.Stunned => Loc.T("Đang bị choáng."),
                SkillRejection.Silenced => Loc.T("Đang bị câm lặng, chưa dùng kỹ năng được."),
                SkillRejection.Casting => Loc.T("Đang niệm một kỹ năng khác."),
                SkillRejection.Interrupted => Loc.T("Kỹ năng bị ngắt."),
                _ => Loc.T("Server từ chối kỹ năng.")
            };
        }
    }
}
