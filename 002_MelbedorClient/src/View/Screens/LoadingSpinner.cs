using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;
using UnityEngine;

namespace Melbedor.Client.View.Screens
{
    /// <summary>The turtle swimming in a loop — the one loading indicator the whole client
    /// uses. It reads Ui/Login/Sprite/tortoise straight from Resources instead of the art bundle.</summary>
    public static class LoadingSpinner
    {
        const int Frames = 4;
        const float SecondsPerFrame = 0.12f;
        const float Scale = 2f;

        static Texture2D _texture;
        static bool _loaded;
        static GUIStyle _caption;

        /// <summary>Dims an area and puts the turtle with a caption under it. The caption is left out for
        /// the brief switches, which pass "" — a word flashed for one frame is noise, not status.</summary>
        public static void DrawOverlay(Rect area, string caption, bool dim = true)
        {
            if (dim)
            {
                var c = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.55f);
                GUI.DrawTexture(area, Texture2D.whiteTexture);
                GUI.color = c;
            }

            // The turtle sits 14 above the centre and the caption starts 22 below it.
            Draw(new Vector2(area.center.x, area.center.y - 14f));

            if (_caption == null)
            {
                _caption = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter,
                    fontSize = 15,
                    fontStyle = FontStyle.Bold,
                };
                _caption.normal.textColor = new Color(1f, 0.93f, 0.78f);
            }
            if (!string.IsNullOrEmpty(caption))
                GUI.Label(new Rect(area.x, area.center.y + 22f, area.width, 24f), caption, _caption);

            // Swallows clicks on whatever lies behind the overlay.
            GUI.Button(area, GUIContent.none, GUIStyle.none);
        }

        /// <summary>Draws the turtle centred on <paramref name="center"/>. Call from OnGUI only — it
        /// reads Time.unscaledTime, so it keeps swimming while the game is paused.</summary>
        public static void Draw(Vector2 center)
        {
            // Loaded only once. A missing texture is not retried, and Draw then shows nothing.
            if (!_loaded)
            {
                _loaded = true;
                _texture = Resources.Load<Texture2D>("Ui/Login/Sprite/tortoise");
            }
            if (_texture == null) return;

            // Four frames at 0.12 s each loop every 0.48 s, so at 1.0 s the count is 8 and frame 0
            // shows.
            int frame = (int)(Time.unscaledTime / SecondsPerFrame) % Frames;
            // The sheet holds the frames side by side. Each is drawn at twice its size.
            float cell = _texture.width / (float)Frames;
            float w = cell * Scale, h = _texture.height * Scale;
            GUI.DrawTextureWithTexCoords(
                new Rect(center.x - w * 0.5f, center.y - h * 0.5f, w, h),
                _texture,
                new Rect(frame / (float)Frames, 0f, 1f / Frames, 1f));
        }
    }
}
