using Melbedor.Client.View.Social;
using Melbedor.Client.View.World;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Social;
using UnityEngine;

namespace Melbedor.Client.Core
{
    /// <summary>
    /// Follow the leader: a party member who is not the leader can have the character walk after
    /// the leader. In the same zone it walks up to the leader once they are more than
    /// FollowStartDistance away and stops within FollowStopDistance; in another zone of the same
    /// map it asks to be moved into the leader's zone. Any move of the player's own ends it.
    /// </summary>
    public sealed partial class MelbedorClient
    {
        /// <summary>The party HUD's follow button.</summary>
        private void ToggleFollowLeader()
        {
            if (_followLeader)
            {
                // Turning it off also stops a walk that following started.
                if (_followMoving) CommandMove(null);
                StopFollowLeader();
                return;
            }
            if (!PartyHud.CanFollow(_social, MyCharacterName)) return;
            // Auto-fight and auto travel would issue moves of their own against the leader's.
            _autoFight.Stop();
            StopAutoTravel();
            _followLeader = true;
            _followMoving = false;
            _followTraveling = false;
            _followReplanAt = 0f;
            // A zone change may go out at once.
            _followZoneAt = -FollowZoneRetrySeconds;
        }

        private void StopFollowLeader()
        {
            _followLeader = false;
            _followMoving = false;
            _followTraveling = false;
        }

        private void TickFollowLeader()
        {
            if (!_followLeader) return;
            // Out of the party, or the leader now: there is no one to follow.
            if (!PartyHud.CanFollow(_social, MyCharacterName) || !LeaderToFollow(out PartyMemberView leader))
            {
                StopFollowLeader();
                return;
            }
            EntityView me = _world != null ? _world.Get(_myEntityId) : null;
            if (me == null || !me.IsAlive) return;

            if (!leader.SameZone)
            {
                HaltFollowWalk();
                // Another map has no zone to ask for; the note says where the leader is.
                if (leader.MapKey != _mapKey) return;
                // Another zone of this map: ask to be moved into the leader's, again every
                // FollowZoneRetrySeconds while still apart.
                if (Time.time - _followZoneAt < FollowZoneRetrySeconds) return;
                _followZoneAt = Time.time;
                _followTraveling = true;
                SendChangeZone(leader.ZoneIndex);
                return;
            }
            _followTraveling = false;

            // Same zone, but outside what the server shows us: nowhere to walk to.
            EntityView body = _world.Get(leader.EntityId);
            if (body == null)
            {
                HaltFollowWalk();
                return;
            }
            Vector3 goal = body.ServerPosition;
            Vector3 gap = goal - _intendedPosition;
            gap.y = 0f;
            float distance = gap.magnitude;
            if (!_followMoving)
            {
                if (distance > FollowStartDistance) FollowWalkTo(goal);
                return;
            }
            if (distance <= FollowStopDistance)
            {
                HaltFollowWalk();
                return;
            }
            // The walk is re-aimed at most every FollowReplanSeconds, once the leader has moved
            // FollowReplanDistance from where it was aimed or the path has run out.
            if (Time.time >= _followReplanAt
                && (!_moveTarget.HasValue || (goal - _followGoal).magnitude > FollowReplanDistance))
                FollowWalkTo(goal);
        }

        /// <summary>What the follow button adds after its label while following; empty when nothing.</summary>
        private string FollowNote
        {
            get
            {
                if (!_followLeader || !LeaderToFollow(out PartyMemberView leader)) return "";
                if (leader.MapKey != _mapKey) return Loc.T("bản đồ khác");
                if (!leader.SameZone) return _followTraveling ? Loc.T("đang sang khu") : Loc.T("khu khác");
                if (_world == null || _world.Get(leader.EntityId) == null) return Loc.T("ở xa");
                return "";
            }
        }

        /// <summary>
        /// A zone change was refused. If following asked for it, following ends; the refusal
        /// notice has already said why.
        /// </summary>
        private void OnFollowTravelRejected()
        {
            if (!_followLeader || !_followTraveling) return;
            StopFollowLeader();
        }

        private bool LeaderToFollow(out PartyMemberView leader)
        {
            for (int i = 0; i < _social.Party.Count; i++)
            {
                if (_social.Party[i].Rank == PartyRank.Leader)
                {
                    leader = _social.Party[i];
                    return true;
                }
            }
            leader = default;
            return false;
        }

        private void FollowWalkTo(Vector3 goal)
        {
            _followMoving = true;
            _followGoal = goal;
            _followReplanAt = Time.time + FollowReplanSeconds;
            // Steered, so the walk does not count as the player's own move.
            Steer(goal);
        }

        private void HaltFollowWalk()
        {
            if (!_followMoving) return;
            _followMoving = false;
            CommandMove(null);
        }
    }
}
