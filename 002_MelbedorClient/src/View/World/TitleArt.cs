/*
 * Draws a title as one frame of a horizontal sprite strip, animated over time, with snowflakes
 * falling across it, either into a WorldBand or through IMGUI. Both Draw overloads take the same
 * path: Strip loads the sprite, FrameUv picks the current frame's uv slice, and Flake places each
 * flake. Every random-looking value comes from Unit, so a given seed always gives the same layout
 * and timing offsets, while Time.unscaledTime drives the motion.
 */
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Ugui.World;
using Melbedor.Shared.Titles;

namespace Melbedor.Client.View.World
{
    /// <summary>
    /// Danh hiệu bằng dải <b>ngang</b> (các khung kề nhau) và tuyết rơi trên đó (<c>snow</c>).
    /// Vẽ hai tầng: uGUI qua <see cref="WorldBand"/> và IMGUI (pass OnGUI).
    /// </summary>
    public static class TitleArt
    {
        public const string Folder = "Title";
        const string SnowName = "snow";
        const float FramesPerSecond = 4f;
        const int Flakes = 6;
        const float FlakeMin = 0.07f, FlakeMax = 0.13f; // tỉ lệ theo chiều cao dải
        const float FallMin = 2.4f, FallMax = 4.2f; // chu kỳ rơi
        const float Sway = 0.035f;

        /// <summary>Tỉ lệ khung (rộng/cao) — 0 nếu không có dải.</summary>
        public static float Aspect(GoodsTitleUse title)
        {
            Sprite strip = Strip(title);
            if (strip == null) return 0f;
            Rect rect = strip.textureRect;
            // One frame is the strip width split evenly by Frames, so a 300×40 strip with 3 frames
            // gives 100/40 = 2.5; height is floored at 1.
            return (rect.width / Frames(title)) / Mathf.Max(1f, rect.height);
        }

        public static bool Draw(WorldBand band, Rect rect, GoodsTitleUse title, int seed)
        {
            Sprite strip = Strip(title);
            if (strip == null) return false;
            band.Raw(rect, strip.texture, FrameUv(strip, Frames(title), seed), Color.white);
            Sprite snow = ArtLibrary.Sprite(Folder, SnowName);
            // A missing snow sprite still returns true because the strip was drawn.
            if (snow == null) return true;
            for (int k = 0; k < Flakes; k++)
            {
                if (!Flake(rect, seed, k, out Rect flake, out float alpha)) continue;
                band.Image(flake, snow, new Color(1f, 1f, 1f, alpha));
            }
            return true;
        }

        /// <summary>Bản IMGUI: chỉ vẽ ở lượt Repaint, tuyết nhân alpha vào màu GUI hiện tại.</summary>
        public static bool Draw(Rect rect, GoodsTitleUse title, int seed)
        {
            Sprite strip = Strip(title);
            if (strip == null) return false;
            // On every non-Repaint event this returns true without drawing, so the result reports
            // only whether a strip exists.
            if (Event.current.type != EventType.Repaint) return true;
            GUI.DrawTextureWithTexCoords(rect, strip.texture, FrameUv(strip, Frames(title), seed));
            Sprite snow = ArtLibrary.Sprite(Folder, SnowName);
            if (snow == null) return true;
            Rect snowUv = Normalized(snow);
            Color previous = GUI.color;
            for (int k = 0; k < Flakes; k++)
            {
                if (!Flake(rect, seed, k, out Rect flake, out float alpha)) continue;
                // Each flake's alpha multiplies the colour in force on entry, which is restored
                // after the loop.
                GUI.color = new Color(previous.r, previous.g, previous.b, previous.a * alpha);
                GUI.DrawTextureWithTexCoords(flake, snow.texture, snowUv);
            }
            GUI.color = previous;
            return true;
        }

        static Sprite Strip(GoodsTitleUse title)
        {
            return title != null && title.Sprite > 0 ? ArtLibrary.Sprite(Folder, title.Sprite) : null;
        }

        static int Frames(GoodsTitleUse title)
        {
            // Floored at 1 so the frame-width divisions in Aspect and FrameUv never divide by
            // zero.
            return Mathf.Max(1, title.Frames);
        }

        // ---------------- Dùng chung: rút gọn uv ----------------

        static Rect Normalized(Sprite sprite)
        {
            Rect rect = sprite.textureRect;
            float width = ((Texture2D)sprite.texture).width, height = ((Texture2D)sprite.texture).height;
            return new Rect(rect.x / width, rect.y / height, rect.width / width, rect.height / height);
        }

        static Rect FrameUv(Sprite sprite, int frames, int seed)
        {
            Rect uv = Normalized(sprite);
            // The seed shifts the animation phase per title; with 4 frames at 2.3 s and Unit 0.5,
            // 9.2 + 2 = 11.2 repeats into 0–4 as 3.2, so frame 3, whose slice starts three frame
            // widths right.
            int frame = frames <= 1 ? 0 : (int)Mathf.Repeat(Time.unscaledTime * FramesPerSecond + Unit(seed, 99) * frames, frames);
            float width = uv.width / frames;
            return new Rect(uv.x + width * frame, uv.y, width, uv.height);
        }

        /// <summary>Bông tuyết: rơi lặp mỗi chu kỳ, lắc nhẹ đều đặn, hiện/tắt mờ ở hai đầu.</summary>
        static bool Flake(Rect rect, int seed, int k, out Rect flake, out float alpha)
        {
            // Salts k*4 to k*4+3 give each flake four separate values: position, size, fall period
            // and phase.
            float x = Mathf.Lerp(0.08f, 0.92f, Unit(seed, k * 4));
            float size = rect.height * Mathf.Lerp(FlakeMin, FlakeMax, Unit(seed, k * 4 + 1));
            float period = Mathf.Lerp(FallMin, FallMax, Unit(seed, k * 4 + 2));
            float phase = Unit(seed, k * 4 + 3);
            float progress = Mathf.Repeat(Time.unscaledTime / period + phase, 1f);
            float left = rect.x + rect.width * (x + Sway * Mathf.Sin((progress * 2f + phase) * Mathf.PI * 2f));
            float top = rect.y + rect.height * progress;
            // Fades in over the first 15% of the fall and out over the last 30%; at progress 0.9
            // alpha is 0.1/0.3 ≈ 0.33, and flakes at 0.02 or less are skipped.
            alpha = Mathf.Clamp01(progress / 0.15f) * Mathf.Clamp01((1f - progress) / 0.3f);
            flake = new Rect(left - size * 0.5f, top - size * 0.5f, size, size);
            return alpha > 0.02f;
        }

        static float Unit(int seed, int salt)
        {
            // Mixes seed and salt with wrapping multiplies and shifts; the same pair always gives
            // the same value, and the low 24 bits over 2^24 fall in [0, 1).
            int h = seed * unchecked((int)0x9E3779B1) ^ salt * unchecked((int)0x85EBCA77);
            h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x2C1B3C6D);
            h = (h ^ (int)((uint)h >> 12)) * unchecked((int)0x297A2D39);
            return (float)(((uint)(h ^ (int)((uint)h >> 15))) & 0xFFFFFF) / 0x1000000;
        }
    }
}
