using System;
using System.Collections.Generic;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Skills;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// The ten-slot quick bar, with the slot → skill assignment and cooldown model.
    ///
    /// This is the pure core of the feature: it says which skill sits where, whether a skill may be
    /// cast, and how long its cooldown has left. It holds no references to the screen.
    ///
    /// `AutoAssign` fills empty slots with learned skills; it never moves one the player placed.
    /// </summary>
    public sealed class SkillBar
    {
        public const int Slots = 10;

        /// <summary>The default page width.</summary>
        public const int DesktopPageSize = 5;

        public const int TouchPageSize = 5;

        /// <summary>
        /// The page width, changed through <see cref="SetPageSize"/>.
        /// </summary>
        public int PageSize { get; private set; } = DesktopPageSize;

        private readonly Slot[] _slots = new Slot[Slots];
        private readonly int[] _assigned = new int[Slots];

        /// <summary>Per cooldown-group expiry, in client time. Two skills sharing a group share one.</summary>
        private readonly Dictionary<int, Cooldown> _cooldowns = new Dictionary<int, Cooldown>();

        private readonly HashSet<int> _known = new HashSet<int>();

        public IReadOnlyList<Slot> All { get { return _slots; } }

        public Slot this[int index] { get { return _slots[index]; } }

        /// <summary>How many pages the bar spans. Always at least 1.</summary>
        public int Pages { get { return (Slots + PageSize - 1) / PageSize; } }

        /// <summary>Current page, 0-based. Never points past the last page.</summary>
        public int Page { get; private set; }

        /// <summary>
        /// Switches the page width. The current page is clamped to the last page.
        /// </summary>
        public void SetPageSize(int size)
        {
            // A non-positive width would break the division in Pages, so it is ignored.
            if (size <= 0 || size == PageSize) return;
            PageSize = size;
            // E.g. width 3 gives four pages. Going back to 5 leaves two, so page 3 becomes page 1.
            if (Page >= Pages) Page = Pages - 1;
        }

        /// <summary>Advances to the next page, wrapping. No-op when everything fits on one page.</summary>
        public void NextPage() { Page = (Page + 1) % Pages; }

        /// <summary>Steps back a page, wrapping. No-op when everything fits on one page.</summary>
        public void PreviousPage() { Page = (Page + Pages - 1) % Pages; }

        /// <summary>
        /// Bar slot shown by a hot zone on the current page, or -1 when that zone has nothing to show.
        /// </summary>
        public int VisibleSlot(int position)
        {
            if (position < 0 || position >= PageSize) return -1;
            // With width 3, page 3 position 1 gives slot 10, which is past the bar and is reported
            // as -1.
            int slot = Page * PageSize + position;
            return slot >= Slots ? -1 : slot;
        }

        /// <summary>
        /// Hotkey label "1".."5" for a hot zone position on a page.
        /// </summary>
        public static string HotkeyLabel(int position)
        {
            // Bounded by DesktopPageSize, not by the current PageSize, so only positions 0..4 ever
            // get a label.
            if (position < 0 || position >= DesktopPageSize) return "";
            return (position + 1).ToString();
        }

        /// <summary>Label of any bar slot: "1".."10" for slots 1..10.</summary>
        public static string SlotLabel(int index)
        {
            if (index < 0 || index >= Slots) return "";
            return (index + 1).ToString();
        }

        /// <summary>
        /// True once the player has arranged the bar by hand. While false, <see cref="AutoAssign"/>
        /// keeps it filled from the learned list, so the bar tracks new skills on its own. Once true,
        /// only newly learned skills are placed — a cleared slot is not refilled with a known skill.
        /// </summary>
        public bool PlayerHasAssigned { get; private set; }

        /// <summary>
        /// Puts a skill into a slot. A skill already sitting in another slot is moved here instead of
        /// being duplicated. Passing skill 0 clears the slot.
        /// </summary>
        public void Assign(int slot, int skillId)
        {
            if (slot < 0 || slot >= Slots) return;
            // Set even when the call only clears a slot, which ends the auto-rebuild.
            PlayerHasAssigned = true;

            // Read before the swap loop so the source slot can take it.
            int previous = _assigned[slot];
            if (skillId != 0)
            {
                // Move-with-swap, so dragging never destroys content. The source slot takes whatever
                // sat in the target; if nothing did it is cleared.
                for (int i = 0; i < Slots; i++)
                {
                    // The target slot itself is skipped. Assigning a skill to the slot that
                    // already holds it falls through and leaves it as is.
                    if (i == slot) continue;
                    if (_assigned[i] == skillId)
                    {
                        // E.g. slot 2 holds 7 and slot 5 holds 9: Assign(2, 9) leaves 9 in slot 2
                        // and 7 in slot 5.
                        _assigned[i] = previous;
                        _assigned[slot] = skillId;
                        return;
                    }
                }
            }
            _assigned[slot] = skillId;
        }

        /// <summary>
        /// Fills empty slots from the learned skills, in the order of <paramref name="learned"/>.
        /// Existing assignments are never overwritten, and once the player has arranged the
        /// bar by hand only skills not seen before are placed — a cleared slot stays empty.
        ///
        /// Re-running this is safe and is how learning a new skill makes it appear.
        /// </summary>
        /// <param name="usable">
        /// True when the skill may sit in the bar. Null means every learned skill qualifies.
        /// </param>
        public void AutoAssign(SkillCatalog catalog, IReadOnlyDictionary<int, int> learned, Func<SkillDefinition, bool> usable = null)
        {
            // Until the player arranges the bar by hand, it is rebuilt from scratch each time.
            if (!PlayerHasAssigned)
                for (int i = 0; i < Slots; i++) _assigned[i] = 0;

            // The wipe above has already run, so with no catalog or learned list a bar not yet
            // arranged by hand ends up empty.
            if (catalog == null || learned == null) return;
            bool first = _baselinePending;
            // The restore baseline lasts exactly one pass.
            _baselinePending = false;

            // An assigned skill the requester may no longer use leaves the bar.
            if (usable != null)
            {
                bool any = false;
                for (int i = 0; i < Slots; i++)
                {
                    // Skills the catalog no longer knows are not checked and stay in place.
                    if (_assigned[i] != 0 && catalog.TryGet(_assigned[i], out var current) && !usable(current))
                        _assigned[i] = 0;
                    if (_assigned[i] != 0) any = true;
                }
                // An emptied bar gets auto-fill back.
                if (!any && PlayerHasAssigned)
                {
                    PlayerHasAssigned = false;
                    // first is dropped too, so this same pass refills the bar even right after a
                    // restore. Clearing _known lets every learned skill count as new.
                    first = false;
                    _known.Clear();
                }
            }

            int next = 0;
            foreach (var entry in learned)
            {
                // Unlearned entries are skipped before they are recorded as known.
                if (entry.Value <= 0) continue;
                // Recorded before any filter. A skill skipped now as passive, unusable or for lack
                // of room is not placed on a later pass once the bar is arranged by hand.
                bool isNew = _known.Add(entry.Key);
                if (first || (PlayerHasAssigned && !isNew)) continue;

                if (!catalog.TryGet(entry.Key, out var skill)) continue;

                // Auto-fill only active skills.
                if (!skill.Active) continue;
                if (usable != null && !usable(skill)) continue;

                if (IndexOf(entry.Key) >= 0) continue;
                while (next < Slots && _assigned[next] != 0) next++;
                // continue rather than break, so the remaining skills still get recorded as known.
                if (next >= Slots) continue;
                // Slots before next are always filled, so the scan resumes there. Fill order
                // follows the dictionary's enumeration order.
                _assigned[next++] = entry.Key;
            }
        }

        /// <summary>
        /// Set by <see cref="Restore"/>: the next auto-fill only records the learned skills as known
        /// instead of placing them, so the restored layout stays as saved. Cleared after that pass.
        /// </summary>
        private bool _baselinePending;

        /// <summary>Copy of the current assignments, in slot order, for persistence.</summary>
        public int[] Export() { return (int[])_assigned.Clone(); }

        /// <summary>
        /// Restores a saved layout. Rejected when the length is wrong or any entry is negative.
        /// The restored layout counts as arranged by hand.
        /// </summary>
        public bool Restore(int[] saved)
        {
            if (saved == null || saved.Length != Slots) return false;
            // Every entry is checked before any write, so a rejected layout leaves the bar
            // untouched.
            for (int i = 0; i < Slots; i++) if (saved[i] < 0) return false;
            for (int i = 0; i < Slots; i++)
            {
                _assigned[i] = saved[i];
                // When the saved layout has the same skill in two slots, the later one stays empty.
                for (int j = 0; j < i; j++)
                {
                    // Compares against slots already deduplicated, e.g. {4, 0, 4, ...} keeps skill
                    // 4 in slot 0 and empties slot 2.
                    if (saved[i] != 0 && _assigned[j] == saved[i])
                        _assigned[i] = 0;
                }
            }
            PlayerHasAssigned = true;
            _baselinePending = true;
            return true;
        }

        /// <summary>
        /// Empties the bar and restores auto-fill, then applies <paramref name="saved"/> when given.
        /// </summary>
        public void SwitchClass(int[] saved)
        {
            // Unlike Forget, this keeps running cooldowns.
            for (int i = 0; i < Slots; i++) _assigned[i] = 0;
            PlayerHasAssigned = false;
            _known.Clear();
            _baselinePending = false;
            Page = 0;
            // The result is ignored. A rejected layout leaves the bar empty with auto-fill live.
            if (saved != null) Restore(saved);
        }

        /// <summary>
        /// Returns the bar to a brand-new character's state: every slot empty, auto-fill live, keys back
        /// on page one, and no cooldowns carried over from the previous character.
        /// </summary>
        public void Forget()
        {
            for (int i = 0; i < Slots; i++) _assigned[i] = 0;
            PlayerHasAssigned = false;
            _known.Clear();
            _baselinePending = false;
            Page = 0;
            ResetCooldowns();
        }

        /// <summary>The slot holding a skill, or -1.</summary>
        public int IndexOf(int skillId)
        {
            if (skillId == 0) return -1;
            for (int i = 0; i < Slots; i++)
                if (_assigned[i] == skillId) return i;
            return -1;
        }

        /// <summary>
        /// Clears every running cooldown.
        /// </summary>
        public void ResetCooldowns() { _cooldowns.Clear(); }

        /// <summary>Starts a skill's cooldown at client time <paramref name="now"/>.</summary>
        public void StartCooldown(SkillCatalog catalog, int skillId, float now, float seconds)
        {
            // A new start replaces any cooldown already running in the group.
            _cooldowns[GroupOf(catalog, skillId)] = new Cooldown { ReadyAt = now + seconds, Length = seconds };
        }

        /// <summary>
        /// Skills sharing a cooldown group are one cooldown, not two that race each other. An
        /// ungrouped skill is its own group, keyed on the negated id so it can never collide with a
        /// real group number.
        /// </summary>
        private static int GroupOf(SkillCatalog catalog, int skillId)
        {
            // A skill missing from the catalog gets the same key it would have if ungrouped.
            if (catalog == null || !catalog.TryGet(skillId, out var skill)) return -skillId;
            // E.g. skill 42 with no group keys on -42. With group 3 it shares key 3 with every
            // other skill in that group.
            return skill.CooldownGroup == 0 ? -skill.Id : skill.CooldownGroup;
        }

        /// <summary>Skill id in a bar slot, or 0 when empty.</summary>
        public int SkillAt(int index)
        {
            if (index < 0 || index >= Slots) return 0;
            return _assigned[index];
        }

        /// <summary>
        /// Recomputes per-slot state. <paramref name="learned"/> maps skill id → current level.
        /// A skill reports its remaining cooldown and whether mana permits casting it now.
        /// </summary>
        public void Refresh(SkillCatalog catalog, IReadOnlyDictionary<int, int> learned, int mana, float now)
        {
            for (int i = 0; i < Slots; i++)
            {
                // Blocked starts as "" so the Length test below never meets null.
                var slot = new Slot { Empty = true, Blocked = "" };
                int id = _assigned[i];
                SkillDefinition skill = null;
                int level = 0;

                // Level stays 0 for a skill absent from learned, so the slot is drawn empty while
                // the assignment is kept.
                if (id != 0 && catalog != null && catalog.TryGet(id, out skill))
                {
                    if (learned == null || !learned.TryGetValue(id, out level)) level = 0;
                }

                if (skill != null && level > 0)
                {
                    SkillLevel row = skill.At(level);
                    slot.Empty = false;
                    slot.SkillId = id;
                    slot.Name = skill.DisplayName;
                    slot.IconId = skill.IconId;
                    slot.Level = level;
                    slot.ManaCost = row == null ? 0 : row.ManaCost;

                    // Expired entries are never removed. A ReadyAt in the past just yields a
                    // non-positive remainder.
                    float remaining = _cooldowns.TryGetValue(GroupOf(catalog, id), out var cd) ? cd.ReadyAt - now : 0f;
                    if (remaining > 0f)
                    {
                        slot.CooldownSeconds = remaining;
                        // E.g. cast at 8 for 4 seconds, now 10: 2 seconds left, fraction 0.5. A
                        // zero length shows as full.
                        slot.CooldownFraction = cd.Length > 0f ? remaining / cd.Length : 1f;
                        slot.Blocked = Loc.T("hồi chiêu");
                    }
                    else if (row != null && mana < row.ManaCost)
                    {
                        // The cooldown takes priority, so only one reason shows. Without a level
                        // row, mana is never checked.
                        slot.Blocked = Loc.T("thiếu MP");
                    }
                    // Empty slots keep Ready false.
                    slot.Ready = slot.Blocked.Length == 0;
                }

                _slots[i] = slot;
            }
        }

        /// <summary>
        /// ReadyAt and Length use the same client time as the now passed to Refresh.
        /// </summary>
        private struct Cooldown
        {
            public float ReadyAt;
            public float Length;
        }

        public struct Slot
        {
            /// <summary>Skill in this slot, or 0 when the slot is drawn empty.</summary>
            public int SkillId;

            public string Name;
            public int IconId;
            public int Level;
            public bool Empty;

            /// <summary>0 = ready, 1 = just cast, for a radial overlay that shrinks.</summary>
            public float CooldownFraction;

            public float CooldownSeconds;
            public double ManaCost;

            public bool Ready;

            /// <summary>
            /// Why the slot cannot cast right now; empty when Ready.
            /// </summary>
            public string Blocked;
        }
    }
}
