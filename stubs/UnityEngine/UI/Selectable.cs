// Stand-in for the Unity engine: Selectable, a uGUI control that can be pressed and selected. Its look
// (colours, sprites, transition) is held; navigation is held.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        /// <summary>
        /// Only held: setting it changes no look here, while Unity's setter moves the control to or
        /// from its disabled state.
        /// </summary>
        public bool interactable { get; set; } = true;
        /// <summary>
        /// Defaults to mode None; Unity starts a Selectable with Automatic navigation.
        /// </summary>
        public Navigation navigation { get; set; }
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;

        internal override bool NeedsRectTransform { get { return true; } }

        public enum Transition
        {
            None = 0,
            ColorTint = 1,
            SpriteSwap = 2
        }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        internal static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    normalColor = Color.white,
                    highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
                    pressedColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 1f),
                    selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
                    disabledColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 0.5019608f),
                    colorMultiplier = 1f,
                    fadeDuration = 0.1f
                };
            }
        }
    }

    public struct Navigation
    {
        public Mode mode { get; set; }

        public enum Mode
        {
            None = 0
        }
    }

    public struct SpriteState
    {
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
    }
}
