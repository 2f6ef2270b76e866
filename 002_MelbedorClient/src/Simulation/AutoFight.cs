using System;
using System.Collections.Generic;
using Melbedor.Client.View.Panels;
using Melbedor.Shared.Items;
using Melbedor.Shared.Skills;

namespace Melbedor.Client.Simulation
{
    /// <summary>
    /// The client-side auto hunt. MelbedorClient.TickAutoFight drives it every frame and does the
    /// sending; this class only decides: which monster to take, when to fight back, when to give up
    /// a chase, which bar slot to cast and when to drink. Times are client seconds (Time.time).
    /// </summary>
    public sealed class AutoFight
    {
        /// <summary>A monster the hunt may take. Cost is the walk to it; 0 = not measured.</summary>
        public struct Candidate
        {
            public int EntityId;
            public float X;
            public float Y;
            public float Cost;
        }

        /// <summary>A party mate standing in view.</summary>
        public struct Mate
        {
            public int EntityId;
            public float X;
            public float Y;
        }

        /// <summary>What PickSlot needs to know about this frame.</summary>
        public struct Situation
        {
            public float TargetDistance;
            public float AttackRange;
            public int Hp;
            public int MaxHp;
            public bool Silenced;
            public Func<int, bool> HasEffect;
            public Func<int, bool> IsAura;
        }

        /// <summary>A monster a stranger hit this recently is his; the hunt leaves it alone.</summary>
        private const float ClaimSeconds = 8f;

        /// <summary>Having hit the current target this recently means the hunt is busy with it.</summary>
        private const float EngagedSeconds = 3f;

        /// <summary>How long an unreachable monster is passed over.</summary>
        private const float UnreachableSeconds = 15f;

        /// <summary>A chase that has not closed in by ChaseStep for this long is given up.</summary>
        private const float ChaseGiveUpSeconds = 5f;

        private const float ChaseStep = 0.5f;

        /// <summary>A better target must cost at most this share of the current one.</summary>
        private const float BetterRatio = 0.7f;

        /// <summary>Waits between auto casts, and for the server's cooldown of the same skill.</summary>
        private const float CastGapSeconds = 0.5f;

        private const float SameSkillHoldSeconds = 1f;

        /// <summary>A rejection is the hunt's own when it sent the skill this recently.</summary>
        private const float SentWindowSeconds = 3f;

        /// <summary>A skill the server refused is skipped this long, so the next one is tried.</summary>
        private const float RejectedSeconds = 5f;

        /// <summary>Self heals are cast below this share of max hp.</summary>
        private const int HealBelowPercent = 50;

        /// <summary>After a potion use, wait for the server's cooldown; with none in the bag, wait longer.</summary>
        private const float PotionWaitSeconds = 1.5f;

        private const float NoPotionWaitSeconds = 10f;

        private readonly Dictionary<int, float> _unreachableUntil = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _claimedAt = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _sentAt = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _rejectedUntil = new Dictionary<int, float>();
        private readonly HashSet<int> _mates = new HashSet<int>();

        private int _hpPercent = LootFilter.DefaultPotionPercent;
        private int _mpPercent = LootFilter.DefaultPotionPercent;
        private float _hpPotionAt;
        private float _mpPotionAt;

        private int _myHitTarget;
        private float _myHitAt;

        private int _chaseId;
        private float _chaseBest;
        private float _chaseProgressAt;

        private float _nextCastAt;

        public bool Active { get; private set; }

        /// <summary>The player who hit us (or the foe we were set on) and is fought back; 0 = none.</summary>
        public int AvengeId { get; private set; }

        /// <summary>The foe was chosen by the player, so the hunt ends with him.</summary>
        public bool PlayerFocus { get; private set; }

        public void Start()
        {
            Reset();
            Active = true;
        }

        /// <summary>Starts the hunt on one foe the player chose.</summary>
        public void StartOnPlayer(int entityId)
        {
            Start();
            AvengeId = entityId;
            PlayerFocus = true;
        }

        public void Stop()
        {
            Active = false;
            Reset();
        }

        private void Reset()
        {
            AvengeId = 0;
            PlayerFocus = false;
            _unreachableUntil.Clear();
            _claimedAt.Clear();
            _sentAt.Clear();
            _rejectedUntil.Clear();
            _mates.Clear();
            _myHitTarget = 0;
            _chaseId = 0;
            _nextCastAt = 0f;
            _hpPotionAt = 0f;
            _mpPotionAt = 0f;
        }

        // ---- Potions -----------------------------------------------------------------------------

        /// <summary>The loot filter's "drink below" percentages; 0 turns that potion off.</summary>
        public void SetPotionThresholds(int hpPercent, int mpPercent)
        {
            _hpPercent = hpPercent;
            _mpPercent = mpPercent;
        }

        /// <summary>Hp comes before mp. Neither while its item cooldown or our own wait runs.</summary>
        public PotionNeed NeedPotion(int hp, int maxHp, int mp, int maxMp, float now, float hpCooldownEnd, float mpCooldownEnd)
        {
            if (Below(hp, maxHp, _hpPercent) && now >= hpCooldownEnd && now >= _hpPotionAt)
            {
                return PotionNeed.Hp;
            }
            if (Below(mp, maxMp, _mpPercent) && now >= mpCooldownEnd && now >= _mpPotionAt)
            {
                return PotionNeed.Mp;
            }
            return PotionNeed.None;
        }

        private static bool Below(int value, int max, int percent)
        {
            // E.g. 30%: 299 of 1000 drinks, 300 does not.
            return max > 0 && percent > 0 && (long)value * 100 < (long)percent * max;
        }

        /// <summary>
        /// A sent use waits for the server's cooldown to arrive; an empty bag waits longer, so the
        /// "out of potions" notice is not repeated every frame.
        /// </summary>
        public void NotePotion(PotionNeed need, float now, bool used)
        {
            float until = now + (used ? PotionWaitSeconds : NoPotionWaitSeconds);
            if (need == PotionNeed.Hp) _hpPotionAt = until;
            else if (need == PotionNeed.Mp) _mpPotionAt = until;
        }

        // ---- Fighting back -----------------------------------------------------------------------

        /// <summary>
        /// Every player hit on a monster. Ours mark what we are busy with; a stranger's claims the
        /// monster; a party mate's claims nothing.
        /// </summary>
        public void NoteHit(int attackerId, int targetId, int myEntityId, float now)
        {
            if (attackerId == myEntityId)
            {
                _myHitTarget = targetId;
                _myHitAt = now;
            }
            else if (!_mates.Contains(attackerId))
            {
                _claimedAt[targetId] = now;
            }
        }

        public void NoteMates(List<Mate> mates, int myEntityId)
        {
            _mates.Clear();
            foreach (Mate mate in mates)
            {
                if (mate.EntityId != myEntityId) _mates.Add(mate.EntityId);
            }
        }

        /// <summary>
        /// A monster hit us: turn on it unless we already fight it, or we are busy hitting the
        /// current target.
        /// </summary>
        public bool ShouldTurnOn(int attackerId, int currentTargetId, float now)
        {
            if (attackerId == currentTargetId)
            {
                return false;
            }
            return currentTargetId == 0 || _myHitTarget != currentTargetId || now - _myHitAt > EngagedSeconds;
        }

        /// <summary>A foe hit us: fight him back, unless another one is already being fought.</summary>
        public bool NoteAttackedBy(int attackerId)
        {
            if (AvengeId != 0 && AvengeId != attackerId)
            {
                return false;
            }
            AvengeId = attackerId;
            return true;
        }

        /// <summary>The player set us on a foe: he is fought until he falls, then the hunt ends.</summary>
        public bool FocusFoe(int entityId)
        {
            if (!Active)
            {
                return false;
            }
            AvengeId = entityId;
            PlayerFocus = true;
            return true;
        }

        public void ClearAvenge()
        {
            AvengeId = 0;
            PlayerFocus = false;
        }

        // ---- Targets -----------------------------------------------------------------------------

        public void NoteUnreachable(int entityId, float now)
        {
            _unreachableUntil[entityId] = now + UnreachableSeconds;
        }

        public bool IsUnreachable(int entityId, float now)
        {
            if (!_unreachableUntil.TryGetValue(entityId, out float until))
            {
                return false;
            }
            if (now < until)
            {
                return true;
            }
            _unreachableUntil.Remove(entityId);
            return false;
        }

        public void ClearUnreachable(int entityId)
        {
            _unreachableUntil.Remove(entityId);
        }

        /// <summary>The cheapest candidate to walk to, or 0.</summary>
        public int PickNextTarget(List<Candidate> candidates, float myX, float myY, float now)
        {
            return Cheapest(candidates, 0, myX, myY, now, out _);
        }

        /// <summary>
        /// Another candidate clearly cheaper than the current target, or 0. When the current one is
        /// no longer a candidate, the cheapest other one.
        /// </summary>
        public int BetterTarget(List<Candidate> candidates, int currentId, float myX, float myY, float now)
        {
            int best = Cheapest(candidates, currentId, myX, myY, now, out float bestCost);
            if (best == 0)
            {
                return 0;
            }
            foreach (Candidate candidate in candidates)
            {
                if (candidate.EntityId == currentId)
                {
                    return bestCost <= CostOf(candidate, myX, myY) * BetterRatio ? best : 0;
                }
            }
            return best;
        }

        private int Cheapest(List<Candidate> candidates, int skipId, float myX, float myY, float now, out float bestCost)
        {
            int best = 0;
            bestCost = float.MaxValue;
            foreach (Candidate candidate in candidates)
            {
                if (candidate.EntityId == skipId || IsUnreachable(candidate.EntityId, now) || Claimed(candidate.EntityId, now))
                {
                    continue;
                }
                float cost = CostOf(candidate, myX, myY);
                if (cost < bestCost)
                {
                    best = candidate.EntityId;
                    bestCost = cost;
                }
            }
            return best;
        }

        private static float CostOf(Candidate candidate, float myX, float myY)
        {
            if (candidate.Cost > 0f)
            {
                return candidate.Cost;
            }
            float dx = candidate.X - myX, dy = candidate.Y - myY;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        private bool Claimed(int entityId, float now)
        {
            return _claimedAt.TryGetValue(entityId, out float at) && now - at < ClaimSeconds;
        }

        /// <summary>
        /// True = give up the chase: the target is out of reach and we have not closed in for
        /// ChaseGiveUpSeconds. It is then remembered as unreachable.
        /// </summary>
        public bool NoteChase(int entityId, float distance, bool reachable, float now)
        {
            if (entityId != _chaseId || reachable || distance < _chaseBest - ChaseStep)
            {
                _chaseId = entityId;
                _chaseBest = distance;
                _chaseProgressAt = now;
                return false;
            }
            if (now - _chaseProgressAt < ChaseGiveUpSeconds)
            {
                return false;
            }
            NoteUnreachable(entityId, now);
            _chaseId = 0;
            return true;
        }

        // ---- Skills ------------------------------------------------------------------------------

        /// <summary>
        /// The bar slot to cast now, or -1. In bar order within each rung: a self heal when hp is
        /// low, then a missing aura (any time) or buff (only with the target in reach), then an
        /// attack whose range covers the target. Passive, unready, just-sent and refused skills are
        /// skipped, and nothing is cast while silenced.
        /// </summary>
        public int PickSlot(IReadOnlyList<SkillBar.Slot> slots, SkillCatalog skills, Situation situation, float now)
        {
            if (situation.Silenced || skills == null || now < _nextCastAt)
            {
                return -1;
            }
            bool lowHp = Below(situation.Hp, situation.MaxHp, HealBelowPercent);
            int best = -1, bestRung = int.MaxValue;
            for (int i = 0; i < slots.Count; i++)
            {
                SkillBar.Slot slot = slots[i];
                if (slot.Empty || !slot.Ready || !skills.TryGet(slot.SkillId, out SkillDefinition definition) || !definition.Active)
                {
                    continue;
                }
                if (_sentAt.TryGetValue(slot.SkillId, out float sent) && now - sent < SameSkillHoldSeconds)
                {
                    continue;
                }
                if (_rejectedUntil.TryGetValue(slot.SkillId, out float until) && now < until)
                {
                    continue;
                }
                SkillLevel level = definition.At(slot.Level);
                int rung = level == null ? -1 : RungOf(level, situation, lowHp);
                if (rung >= 0 && rung < bestRung)
                {
                    best = i;
                    bestRung = rung;
                }
            }
            return best;
        }

        /// <summary>0 heal, 1 buff, 2 attack, -1 not now.</summary>
        private static int RungOf(SkillLevel level, Situation situation, bool lowHp)
        {
            bool damages = level.PhysicalDamage > 0 || level.MagicDamage > 0 || level.WeaponDamageMultiplier > 0;
            if (level.Target == SkillTarget.Enemy || level.Target == SkillTarget.Target
                || (level.Target == SkillTarget.Self && damages))
            {
                // An attack around the caster reaches its area; an aimed one its distance;
                // one with neither, the weapon's reach.
                double range = level.Target == SkillTarget.Self && level.AreaRadius > 0 ? level.AreaRadius
                    : level.Distance > 0 ? level.Distance : situation.AttackRange;
                return situation.TargetDistance <= range ? 2 : -1;
            }
            if (level.Target != SkillTarget.Self)
            {
                return -1; // allies, corpses and owners are not the hunt's to aim at
            }
            if (level.HealHp > 0 || level.HealHpPercent > 0)
            {
                return lowHp ? 0 : -1;
            }
            bool inReach = situation.TargetDistance <= situation.AttackRange;
            foreach (SkillEffectRef effect in level.Effects)
            {
                if (situation.HasEffect(effect.EffectId))
                {
                    continue;
                }
                if (inReach || situation.IsAura(effect.EffectId))
                {
                    return 1;
                }
            }
            return -1;
        }

        public void NoteCast(int skillId, float now)
        {
            _sentAt[skillId] = now;
            _nextCastAt = now + CastGapSeconds;
        }

        public bool SentByAuto(int skillId, float now)
        {
            return _sentAt.TryGetValue(skillId, out float sent) && now - sent <= SentWindowSeconds;
        }

        public void NoteRejected(int skillId, float now)
        {
            _rejectedUntil[skillId] = now + RejectedSeconds;
        }
    }
}
