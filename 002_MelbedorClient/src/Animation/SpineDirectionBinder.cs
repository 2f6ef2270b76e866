using Melbedor.Client.Simulation;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Protocol;
using UnityEngine;

namespace Melbedor.Client.Animation
{
    /// <summary>
    /// Maps a character's state and facing to the Spine animation to play,
    /// and reports whether the skeleton is drawn mirrored on X for that
    /// facing.  The name is rebuilt only when state or direction changes.
    /// </summary>
    public class SpineDirectionBinder : MonoBehaviour
    {
        /// <summary>
        /// Fields start at their defaults. A first Set with Idle and default(Direction8) therefore
        /// returns early, keeping "idle_S" and FlipX false.
        /// </summary>
        private CharacterState _state;
        private Direction8 _direction;

        /// <summary>True when the active direction wants the skeleton drawn
        /// mirrored on X.</summary>
        public bool FlipX { get; private set; }

        /// <summary>Cached animation name; default before the first Set() call
        /// is "idle_S" (front-facing idle).</summary>
        public string AnimationName { get; private set; } = "idle_S";

        public void Set(CharacterState state, Direction8 direction)
        {
            // Skipping unchanged input avoids rebuilding the name string every frame.
            if (_state == state && _direction == direction) return;
            _state = state;
            _direction = direction;
            Rebuild();
        }

        private void Rebuild()
        {
            FlipX = DirectionUtil.FlipX(_direction);
            AnimationName = BuildName(_state, _direction);
        }

        /// <summary>
        /// Idle and run have one clip per visual direction (the mirrored
        /// directions reuse theirs through FlipX); the other states have a
        /// single clip.
        /// </summary>
        public static string BuildName(CharacterState state, Direction8 direction)
        {
            // Computed for every state but used only by idle, run and the fallback.
            string s = DirectionUtil.VisualSuffix(direction);
            switch (state)
            {
                case CharacterState.Idle: return "idle_" + s;
                case CharacterState.Run: return "run_" + s;
                case CharacterState.Jump: return "jump_loop";
                case CharacterState.Fall: return "fall";
                case CharacterState.Attack: return "attack_01";
                case CharacterState.Hit: return "hit";
                case CharacterState.Death: return "death";
                case CharacterState.Skill: return "skill_01";
                // Any state not listed falls back to the idle clip for the direction.
                default: return "idle_" + s;
            }
        }
    }
}
