using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    /// <summary>
    /// The triangle the login page hangs its next and previous buttons on, and that any caller
    /// that wants an arrow glyph can borrow, drawn from the one bundled sprite.
    /// </summary>
    public static class ArrowArt
    {
        // Narrower than tall: the arrow's width is 0.6 of its height.
        private const float Aspect = 0.6f;

        private static GUIStyle _fallback;

        /// Draws the bundled arrow centred in <paramref name="rect"/>, pointing right or left
        /// by flipping the sprite's texture coordinates, with <paramref name="heightFraction"/> of the
        /// rect's height as the arrow's height. <paramref name="yOffset"/> moves the drawn rect
        /// in GUI pixels (positive is down), so a caller can line the arrow up with the letters
        /// beside it without changing what counts as its centre.
        public static void Draw(Rect rect, bool pointsRight, float heightFraction, float yOffset = 0f)
        {
            // The sprite is looked up on every call; nothing is kept here.
            Sprite sprite = ArtLibrary.Bundled("Ui/Login", "triangle");
            // Example: a 40 px rect at 0.5 gives an arrow 20 px tall and 12 px wide.
            float height = Mathf.Round(rect.height * heightFraction);
            float width = Mathf.Round(height * Aspect);
            // Rounded, like width and height already are, so the arrow lands on the pixel grid.
            Rect draw = new Rect(
                Mathf.Round(rect.center.x - width * 0.5f),
                Mathf.Round(rect.center.y - height * 0.5f + yOffset),
                width,
                height);

            // The fallback fills the whole rect, so heightFraction and yOffset do not apply to it.
            if (sprite == null)
            {
                // The art is not in the build; a plain glyph keeps the button labelled.
                GUI.Label(rect, pointsRight ? ">" : "<", FallbackStyle());
                return;
            }

            // For left the sprite is drawn as stored; for right it is mirrored horizontally (u
            // runs from 1 to 0). So the bundled art points left.
            GUI.DrawTextureWithTexCoords(draw, sprite.texture,
                pointsRight ? new Rect(1f, 0f, -1f, 1f) : new Rect(0f, 0f, 1f, 1f));
        }

        private static GUIStyle FallbackStyle()
        {
            if (_fallback != null) { return _fallback; }
            // Built once, on the first draw without art, since GUI.skin is only readable inside
            // OnGUI.
            _fallback = new GUIStyle(GUI.skin.label)
            {
                fontSize = 22,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
            };
            _fallback.normal.textColor = new Color(1f, 0.9f, 0.55f);
            return _fallback;
        }
    }
}
