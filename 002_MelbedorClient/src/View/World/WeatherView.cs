/*
 * Animates screen-space weather particles in the IMGUI Repaint pass for one weather code at a
 * time. Set picks the Kind from the static table and empties the particle list; Draw tops the list
 * up to a width-scaled count, moves each particle by speed, wind and sine sway, and replaces any
 * that left the screen with one entering from an edge. Sprite frames are cached per image/frames
 * pair, and a Kind without an image draws a generated streak instead.
 */
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Art;

namespace Melbedor.Client.View.World
{
    /// <summary>
    /// Hiệu ứng thời tiết phủ màn hình theo mã thời tiết: 1 mưa (vệt tự vẽ), 2 tuyết, 3 mây trôi
    /// ngang, 4 bọt nổi lên, 5 lá rơi, 7 bong bóng nổi lên.
    /// </summary>
    public sealed class WeatherView
    {
        /// <summary>
        /// Count is the particle count at 1280 px width, MinVy/MaxVy the vertical speed range in
        /// web pixels per second (negative moves up), and a null Image means streaks.
        /// </summary>
        sealed class Kind
        {
            public string Image;
            public string Frames;
            public int Count;
            public float MinVy, MaxVy, Wind, Sway, Alpha;
            public bool Rises, Drifts;
        }

        /// <summary>
        /// One live particle in GUI screen pixels, y growing downward; Frame indexes the sprite
        /// frames, or picks a streak length when there are none.
        /// </summary>
        sealed class Flake
        {
            public float X, Y, Vy, Phase, Sway;
            public int Frame;
        }

        /// <summary>
        /// Codes absent here, such as 6, leave _kind null and nothing is drawn; code 3 has no
        /// vertical speed, so its clouds move only sideways.
        /// </summary>
        static readonly Dictionary<int, Kind> Kinds = new Dictionary<int, Kind>
        {
            [1] = new Kind { Count = 90, MinVy = 260f, MaxVy = 420f, Wind = 90f, Alpha = 0.55f },
            [2] = new Kind { Image = "wathers", Frames = "wathers", Count = 80, MinVy = 30f, MaxVy = 55f, Wind = 28f, Sway = 10f, Alpha = 0.95f },
            [3] = new Kind { Image = "yun", Frames = "yun", Count = 8, Wind = 14f, Alpha = 0.45f, Drifts = true },
            [4] = new Kind { Image = "weatherp", Frames = "weatherp", Count = 14, MinVy = -22f, MaxVy = -12f, Wind = 8f, Sway = 14f, Alpha = 0.9f, Rises = true },
            [5] = new Kind { Image = "weatherf", Frames = "weatherf", Count = 30, MinVy = 35f, MaxVy = 60f, Wind = 32f, Sway = 16f, Alpha = 0.95f },
            [7] = new Kind { Image = "bubbles", Frames = "weatherp", Count = 30, MinVy = -70f, MaxVy = -28f, Sway = 6f, Alpha = 0.75f, Rises = true },
        };

        readonly List<Flake> _flakes = new List<Flake>();
        readonly Dictionary<string, Texture2D[]> _sprites = new Dictionary<string, Texture2D[]>();
        Texture2D _streak;
        float _windSign = 1f;
        Kind _kind;
        int _code;

        public void Set(int code, int layoutId)
        {
            // The layout id is read only when the code changes; _code starts at 0, which is not in
            // the table.
            if (code == _code) return;
            _code = code;
            _kind = Kinds.TryGetValue(code, out Kind next) ? next : null;
            _windSign = layoutId % 2 == 0 ? 1f : -1f;
            _flakes.Clear();
        }

        public void Draw()
        {
            Kind kind = _kind;
            if (kind == null || Event.current.type != EventType.Repaint) return;
            Texture2D[] frames = null;
            if (kind.Image != null && (frames = Sprites(kind)) == null) return;

            // A 1080-pixel-high screen gives 3.6 screen pixels per web pixel, never below 1.
            float unit = Mathf.Max(1f, Screen.height / 300f); // pixel web
            // Mật độ theo bề rộng màn hình: giữ mật độ khi màn hình rộng hơn.
            int target = Mathf.Max(4, Mathf.RoundToInt(kind.Count * Mathf.Clamp(Screen.width / 1280f, 0.5f, 1.5f)));
            // Rain's 90 particles become 135 at 1920 px width and 45 at 640 px, never fewer than
            // 4; capping the step at 0.1 s keeps a long frame from flinging particles far.
            float delta = Mathf.Min(Time.unscaledDeltaTime, 0.1f); // bỏ qua nhịp giật (alt-tab, load)
            while (_flakes.Count < target) _flakes.Add(Spawn(kind, frames, unit, true));

            Color previousColor = GUI.color;
            Matrix4x4 previousMatrix = GUI.matrix;
            for (int i = 0; i < _flakes.Count; i++)
            {
                Flake flake = _flakes[i];
                // Speeds are in web pixels, hence the unit factor; the phase drives a sway added
                // only to the drawn x.
                flake.Y += flake.Vy * unit * delta;
                flake.X += kind.Wind * _windSign * unit * delta;
                flake.Phase += delta * 1.7f;
                float x = flake.X + Mathf.Sin(flake.Phase) * flake.Sway;
                // Khung hình theo kích thước thật của nó; vệt tự vẽ dài theo Frame.
                float width, height;
                if (frames == null)
                {
                    // A streak is at least one pixel wide and 6, 9 or 12 units tall for Frame 0, 1
                    // or 2.
                    width = Mathf.Max(1f, unit * 0.6f);
                    height = (6f + flake.Frame * 3f) * unit;
                }
                else
                {
                    width = frames[flake.Frame].width * unit;
                    height = frames[flake.Frame].height * unit;
                }
                if (Gone(kind, x, flake.Y, width, height))
                {
                    _flakes[i] = Spawn(kind, frames, unit, false);
                    continue;
                }
                float alpha = kind.Alpha;
                // Rising particles are fully visible at a third of the screen height and reach
                // zero alpha at the top edge.
                if (kind.Rises) alpha *= Mathf.Clamp01(flake.Y / (Screen.height * 0.33f)); // mờ dần ở 1/3 phía trên
                GUI.color = new Color(1f, 1f, 1f, alpha);
                if (frames != null)
                {
                    GUI.DrawTexture(new Rect(x, flake.Y, width, height), frames[flake.Frame]);
                }
                else
                {
                    // Vệt xoay theo hướng gió cộng hướng rơi.
                    float angle = -Mathf.Atan2(kind.Wind * _windSign, flake.Vy) * Mathf.Rad2Deg;
                    // RotateAroundPivot multiplies into GUI.matrix, so it is reset before each
                    // streak; rain at Vy 260 with wind 90 tilts about 19 degrees.
                    GUI.matrix = previousMatrix;
                    GUIUtility.RotateAroundPivot(angle, new Vector2(x, flake.Y));
                    GUI.DrawTexture(new Rect(x, flake.Y, width, height), Streak());
                }
            }
            GUI.matrix = previousMatrix;
            GUI.color = previousColor;
        }

        static bool Gone(Kind kind, float x, float y, float w, float h)
        {
            if (kind.Drifts)
            {
                return x > Screen.width + w || x < -w * 2f;
            }
            if (kind.Rises)
            {
                return y + h < 0f; // nổi đến khi khuất sau mép trên
            }
            // Falling particles leave below the bottom or more than 30% of the screen width beyond
            // either side.
            return y > Screen.height || x < -Screen.width * 0.3f || x > Screen.width * 1.3f;
        }

        Flake Spawn(Kind kind, Texture2D[] frames, float unit, bool scatter)
        {
            Flake flake = new Flake
            {
                Vy = Random.Range(kind.MinVy, kind.MaxVy),
                Phase = Random.Range(0f, 6.3f),
                Sway = kind.Sway * unit * Random.Range(0.5f, 1f),
                Frame = frames == null ? Random.Range(0, 3) : Random.Range(0, frames.Length),
            };
            if (kind.Drifts)
            {
                float w = frames[flake.Frame].width * unit;
                // Drifting particles re-enter just outside the upwind edge; only the first batch
                // is spread across the screen.
                flake.X = scatter ? Random.Range(0f, Screen.width) : (_windSign > 0f ? -w * 1.5f : Screen.width);
                flake.Y = Random.Range(0f, Screen.height * 0.9f);
            }
            else
            {
                // Rải rộng ngược chiều gió để gió thổi hạt vào màn hình.
                float run = Mathf.Abs(kind.Wind) * 2f * unit;
                // The range extends run pixels past the upwind edge only; for rain at unit 3.6,
                // run is 90 × 2 × 3.6 = 648.
                flake.X = Random.Range(-run * Mathf.Max(0f, _windSign), Screen.width + run * Mathf.Max(0f, -_windSign));
                if (scatter)
                {
                    flake.Y = Random.Range(0f, Screen.height);
                }
                else
                {
                    // Respawned risers start up to 30% of the screen height below the bottom,
                    // fallers 10 pixels to 30% above the top.
                    flake.Y = kind.Rises
                        ? Screen.height + Random.Range(0f, Screen.height * 0.3f)
                        : -Random.Range(10f, Screen.height * 0.3f);
                }
            }
            return flake;
        }

        Texture2D Streak()
        {
            if (_streak != null) return _streak;
            _streak = new Texture2D(1, 8, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            for (int r = 0; r < 8; r++) _streak.SetPixel(0, r, new Color(0.86f, 0.9f, 1f, 0.35f + 0.65f * r / 7f));
            _streak.Apply();
            return _streak;
        }

        Texture2D[] Sprites(Kind kind)
        {
            string key = kind.Image + "/" + kind.Frames;
            if (_sprites.TryGetValue(key, out Texture2D[] cached)) return cached;
            // The null placeholder is stored before loading, so missing or broken art is looked up
            // only once and later calls return null.
            _sprites[key] = null; // tra một lần thôi
            Pixels sheet = ArtLibrary.LoadPixels("Ui/InGame", kind.Image);
            byte[] bytes = ArtLibrary.Frames("Ui/InGame", kind.Frames);
            if (sheet == null || bytes == null) return null;
            try
            {
                SpriteSheet frames = SpriteSheet.Parse(bytes);
                // Mỗi hoạt ảnh lấy khung đầu làm một dạng hạt.
                List<Texture2D> sets = new List<Texture2D>();
                for (int s = 0; s < frames.Animations.Count; s++)
                {
                    // Only the first frame of each animation is baked, one particle shape per
                    // animation; images one pixel wide or narrower are dropped.
                    Pixels image = frames.Bake(frames.FrameOf(s, 0), sheet).Image;
                    if (image.Width > 1) sets.Add(ArtLibrary.ToTexture(image, false)); // khung 1px — bỏ
                }
                if (sets.Count == 0) return null;
                return _sprites[key] = sets.ToArray();
            }
            catch (System.IO.InvalidDataException error)
            {
                Debug.LogWarning("[Melbedor] khung hình thời tiết " + key + " hỏng: " + error.Message);
                return null;
            }
        }
    }
}
