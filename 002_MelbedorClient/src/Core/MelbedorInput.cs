using System.Collections.Generic;
using UnityEngine;

namespace Melbedor.Client.Core
{
    /// <summary>
    /// Keyboard and pointer reads that are safe while typing Vietnamese with a
    /// Telex/VNI IME.  ALL key and pointer reads in the game MUST go through
    /// here, never Unity's Input API directly.  Adding a new file that calls
    /// Input.GetKeyDown etc. will silently reintroduce the bug where a
    /// diacritic keystroke fires a game shortcut.
    /// </summary>
    public static class MelbedorInput
    {
        /// <summary>
        /// Starts true, so a first SetTyping(true) leaves Input.imeCompositionMode as it is. Only a
        /// change of state writes the mode.
        /// </summary>
        private static bool _imeOn = true;
        /// <summary>
        /// Last frame each KeyCode arrived as a real key event. Entries are overwritten and never
        /// removed, so their age is judged by comparing frame numbers.
        /// </summary>
        private static readonly Dictionary<KeyCode, int> PhysicalFrame = new Dictionary<KeyCode, int>();
        /// <summary>
        /// Frame in which a character-only IME event was mapped to its Telex key. KeyDown honours
        /// an entry only in the following frame.
        /// </summary>
        private static readonly Dictionary<KeyCode, int> AliasFrame = new Dictionary<KeyCode, int>();

        public static void SetTyping(bool typing)
        {
            if (typing == _imeOn) return;
            _imeOn = typing;
            Input.imeCompositionMode = typing
                ? IMECompositionMode.On
                : IMECompositionMode.Off;
        }

        /// <summary>
        /// True on the frame the given key was pressed.  F-keys, Esc, Slash
        /// etc. go straight through.  A letter key that the IME consumed
        /// (because it was a Telex diacritic trigger like the 's' in "beos" or
        /// the second 'd' in "ddam") comes back true here one frame later
        /// because the GUI event handler registered it as an alias.  The window
        /// is exactly one frame - long enough to follow from Event to Update,
        /// short enough that a stuck alias can never fire a real keystroke later.
        /// </summary>
        public static bool KeyDown(KeyCode key)
        {
            // The alias is checked first, so a key the IME swallowed still reads as pressed, one
            // frame after its character arrived.
            if (AliasedLastFrame(key)) return true;
            return Input.GetKeyDown(key);
        }

        /// <summary>
        /// Called for every GUI event.  Remembers the frame each KeyCode was
        /// actually delivered (PhysicalFrame).  A character-only key event
        /// (keyCode None, as an IME sends for composed text) records the
        /// character's Telex trigger as an alias (AliasFrame), unless that key
        /// was itself delivered this frame or the one before.
        /// </summary>
        public static void NoteGuiEvent(Event e)
        {
            if (e == null || e.type != EventType.KeyDown) return;
            int frame = Time.frameCount;
            if (e.keyCode != KeyCode.None)
            {
                PhysicalFrame[e.keyCode] = frame;
                return;
            }
            KeyCode trigger = TelexTrigger(e.character);
            if (trigger == KeyCode.None) return;
            // The key itself reached Input this frame or the last one, so an alias would report
            // the same press twice.
            if (PhysicalFrame.TryGetValue(trigger, out int down) && frame - down <= 1) return;
            AliasFrame[trigger] = frame;
        }

        /// <summary>
        /// True only when the alias was recorded in the previous frame, so an
        /// older alias can never resurrect into a keystroke.
        /// </summary>
        private static bool AliasedLastFrame(KeyCode key)
            => AliasFrame.TryGetValue(key, out int frame) && frame == Time.frameCount - 1;

        /// <summary>
        /// The Telex keystroke that types a character: đ -> d, a tone mark ->
        /// s/f/r/x/j, a breve or horn -> w, a circumflex -> the base letter;
        /// any other character maps to its own letter.
        /// </summary>
        public static KeyCode TelexTrigger(char c)
        {
            if (c == 'đ' || c == 'Đ') return KeyCode.D;
            // FormD splits a precomposed letter into its base plus combining marks. For example,
            // 'ế' becomes 'e', U+0302 and U+0301. The loop starts at 1 to skip the base letter.
            string decomposed = c.ToString().Normalize(System.Text.NormalizationForm.FormD);
            KeyCode trigger = KeyCode.None;
            for (int i = 1; i < decomposed.Length; i++)
            {
                switch (decomposed[i])
                {
                    case '\u0304': case '\u0305': case '\u0307': case '\u0308':
                        continue;                                               // marks Telex does not type
                    // A tone mark returns at once and wins over any earlier shape mark. For
                    // example, 'ế' gives S, not E.
                    case '\u0301': return KeyCode.S;                            // ´ sắc
                    case '\u0300': return KeyCode.F;                            // ` huyền
                    case '\u0309': return KeyCode.R;                            // hỏi
                    case '\u0303': return KeyCode.X;                            // ˜ ngã
                    case '\u0323': return KeyCode.J;                            // . nặng
                    case '\u0306': case '\u031B': trigger = KeyCode.W; continue; // ˘ ă, horn ơ ư
                    case '\u0302': break;                                       // ^ â ê ô
                    default: continue;
                }
                // Reached only through the circumflex case, so 'â' gives A and 'ô' gives O.
                trigger = Letter(decomposed[0]);
            }
            // A character with no mark maps to its own letter. Anything outside a-z, such as
            // digits or punctuation, gives None, and NoteGuiEvent then records no alias.
            return trigger != KeyCode.None ? trigger : Letter(decomposed.Length > 0 ? decomposed[0] : c);
        }

        private static KeyCode Letter(char c)
        {
            c = char.ToLowerInvariant(c);
            // Relies on KeyCode.A through KeyCode.Z being consecutive, so 'c' gives KeyCode.A + 2.
            return c is >= 'a' and <= 'z' ? KeyCode.A + (c - 'a') : KeyCode.None;
        }

        /// <summary>True every frame the key is held down.  Replaces raw
        /// Input.GetKey.</summary>
        public static bool KeyHeld(KeyCode key) => Input.GetKey(key);

        /// <summary>Mouse/pointer position in screen pixels (origin bottom-left,
        /// matches Unity's convention).</summary>
        public static Vector2 PointerPosition => Input.mousePosition;

        /// <summary>True on the frame the primary pointer was pressed.  Routed
        /// through MelbedorInput so input has a single point of control.</summary>
        public static bool PointerDown => Input.GetMouseButtonDown(0);

        /// <summary>True while the primary pointer's button is held.</summary>
        public static bool PointerHeld => Input.GetMouseButton(0);

        /// <summary>
        /// True while the secondary pointer button (mouse right) is held.
        /// Ignored while there's an active touch so touch drags don't read
        /// as a right-button hold.
        /// </summary>
        public static bool RightPointerHeld
            => Input.touchCount == 0 && Input.GetMouseButton(1);
    }
}
