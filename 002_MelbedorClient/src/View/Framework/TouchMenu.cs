using UnityEngine;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.View.Framework
{
    // The touchscreen menu: a row of labelled buttons for the panels at the
    // bottom right, and, when touch controls are wanted, one round action button
    // above it. A double tap on the action button while attacking reports
    // auto-attack.
    public sealed class TouchMenu
    {
        public struct Entry
        {
            public string Label;
            public TouchAction Action;
            public string Key;
            public int Icon;             // the icon slot, or -1
        }

        // Bag, guild and friends.
        public static readonly Entry[] Entries = new[]
        {
            new Entry { Label = Loc.N("Túi"), Action = TouchAction.ToggleSheet, Key = "B", Icon = 14 },
            new Entry { Label = Loc.N("Bang"), Action = TouchAction.ToggleGuild, Key = "G", Icon = 6 },
            new Entry { Label = Loc.N("Bạn"), Action = TouchAction.ToggleFriends, Key = "H", Icon = 11 }
        };

        // On touch screens the buttons take the HUD layout's side-button size.
        private static float ButtonWidth => Wanted ? HudLayout.SideButtonWidth : 48f;
        /// <summary>
        /// Without touch, the row buttons are 48 px squares.
        /// </summary>
        private static float ButtonHeight => Wanted ? HudLayout.SideButtonHeight : 48f;
        public static float RowButtonSize => ButtonWidth;
        private static float ActionWidth => HudLayout.ActionSize;
        private static float ActionHeight => ActionWidth;
        private static float ActionLift => HudLayout.MobileActionLift;

        public static bool Wanted => TouchInput.Wanted;

        public const float RowGap = 6f;
        private const float KeyHintRoom = 8f;
        private const float Gap = 6f;
        private const float Margin = 8f;
        private const float DoubleTapSeconds = 0.35f;   // the auto-attack pair

        public UnityEngine.Rect Bounds
        {
            get
            {
                var safe = UiScale.SafeArea;
                float w = Wanted ? ActionWidth : RowWidth;
                float h = Wanted ? ActionHeight : ButtonHeight;
                float liftedBottom = HudLayout.BottomOfContent(safe) - (Wanted ? ActionLift : 0f);
                // With touch, this is the action button, lifted by ActionLift and kept 24 px off
                // the safe area's right edge. Otherwise it covers the row, 8 px in.
                return new UnityEngine.Rect(safe.xMax - (Wanted ? 24f : Margin) - w, liftedBottom - h, w, h);
            }
        }

        // The attack/act button, tested separately from the row: they are not
        // one rectangle, because the button is lifted while the row stays at
        // the rank button's line. A touch on empty air between the two must
        // still fall to the game.
        public UnityEngine.Rect ActionRect
        {
            get
            {
                // This is zero when touch is off, so the hit test cannot land in it.
                if (!Wanted) return UnityEngine.Rect.zero;
                var b = Bounds;
                return new UnityEngine.Rect(b.xMax - ActionWidth, b.y, ActionWidth, ActionHeight);
            }
        }

        // The row of panel buttons, for the scene to hide in place while one of
        // the panels it opens is on screen.
        public bool RowHidden { get; set; }

        public UnityEngine.Rect RowRect
        {
            get
            {
                if (Wanted)
                {
                    // On touch screens the row sits left of the rank button, on its line.
                    var rank = HudLayout.RankButton(UiScale.SafeArea);
                    // The row's right edge sits Gap to the left of the rank button, sharing its
                    // top.
                    return new UnityEngine.Rect(rank.x - Gap - RowWidth, rank.y, RowWidth, ButtonHeight);
                }
                var b = Bounds;
                return new UnityEngine.Rect(
                    b.xMax - RowWidth,
                    b.yMax - ButtonHeight - Margin,
                    RowWidth,
                    ButtonHeight);
            }
        }

        public bool Contains(UnityEngine.Vector2 point)
        {
            // A hidden row takes no touches. The action button counts only while a mode is active,
            // and uses the round test, so the corners of its square fall through to the game.
            if (!RowHidden && RowRect.Contains(point)) return true;
            return Wanted && _mode != ActionMode.Hidden && RoundButton.Contains(ActionRect, point);
        }

        // Pips shown on the friends and guild buttons.
        public bool FriendBadge { get; set; }
        public bool GuildBadge { get; set; }

        /// <summary>
        /// With three 48 px buttons and two 6 px gaps, the row is 156 px.
        /// </summary>
        private static float RowWidth => Entries.Length * ButtonWidth + (Entries.Length - 1) * RowGap;
        public ActionMode Mode => _mode;
        public bool AttackHeld { get; private set; }

        private ActionMode _mode;
        private bool _attackWasHeld;
        private float _lastAttackDownAt = -10f;     // long ago, so the first press never pairs

        // Call once per frame: reports auto-attack on the second press of a
        // double tap, and exposes AttackHeld while the finger stays down on the
        // action button in attack mode.
        public TouchAction Feed(ActionMode mode, bool attackHeld)
        {
            var reported = TouchAction.None;
            // The mode is stored for Contains, so the hit test follows the most recent Feed.
            _mode = mode;
            // Off touch, or outside attack mode, this stays false even with the finger down.
            AttackHeld = Wanted && mode == ActionMode.Attack && attackHeld;
            // Only the press itself counts toward a double tap; frames spent held do not.
            if (AttackHeld && !_attackWasHeld)
            {
                float now = UnityEngine.Time.unscaledTime;
                // Presses at 10.00 s and 10.30 s are 0.30 apart, within 0.35, so the second
                // reports auto-attack. Unscaled time keeps timeScale from stretching the window.
                if (now - _lastAttackDownAt <= DoubleTapSeconds)
                {
                    reported = TouchAction.AutoAttack;
                    now = -10f;                     // a third press is a first again
                }
                _lastAttackDownAt = now;
            }
            _attackWasHeld = AttackHeld;
            return reported;
        }

        /// <summary>
        /// This clears the held state so the next press counts as new, but it keeps the last press
        /// time, so taps either side of Idle within 0.35 s still pair.
        /// </summary>
        public void Idle()
        {
            AttackHeld = false;
            _attackWasHeld = false;
        }
    }
}
