/*
 * Bakes a character look into animated portrait frames through PlayerAvatar.BakePortrait, then
 * draws the frame due at the current unscaled time with its foot row anchored in a GUI area.
 * Render picks or bakes the frames for a look and makes them current. Texture chooses the frame
 * and DrawAnchored places it. With rememberLooks, each baked look stays in a dictionary keyed by
 * the look's string form, so Prebake can fill it ahead of time. A change of SheetSource.Generation
 * destroys every held texture before the next bake.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melbedor.Client.View.World
{
    /// <summary>Hiển thị được tạo từ sheet nhân vật.</summary>
    public sealed class CharacterPortrait
    {
        public CharacterPortrait(bool rememberLooks = false)
        {
            if (rememberLooks) _remembered = new Dictionary<string, Baked>();
        }

        /// <summary>Khung hình hiện tại trên nền trong suốt, hoặc <c>null</c> khi chưa có hình.</summary>
        public Texture Texture
        {
            get
            {
                // The frame comes from unscaled time modulo the summed durations. With Seconds
                // {0.2, 0.3} the cycle is 0.5, and time 1.35 leaves 0.35, which passes frame 0
                // (leaving 0.15) and stops at frame 1. The last frame also takes up any time left
                // over.
                if (_current == null || _current.Frames.Length == 0) return null;
                float[] seconds = _current.Seconds;
                float cycle = 0f;
                for (int i = 0; i < seconds.Length; i++) cycle += seconds[i];
                float at = cycle > 0f ? Time.unscaledTime % cycle : 0f;
                int frame = 0;
                while (frame < _current.Frames.Length - 1 && at >= seconds[frame])
                {
                    at -= seconds[frame];
                    frame++;
                }
                return _current.Frames[frame];
            }
        }

        public void Render(AvatarLook? look, bool active)
        {
            if (!active || !look.HasValue) return;
            // Textures baked from an older sheet generation are destroyed and forgotten, so the
            // look is baked again from the current sheets.
            if (_generation != SheetSource.Generation)
            {
                Release();
                _generation = SheetSource.Generation;
            }
            string key = look.Value.ToString();
            if (key == _key && _current != null) return;

            if (_remembered != null && _remembered.TryGetValue(key, out Baked cached))
            {
                _current = cached;
                _key = key;
                return;
            }

            // Without the cache, the old textures go before baking, so a failed bake clears the
            // portrait. With the cache, a failed bake leaves the previous look on screen.
            if (_remembered == null) Release();
            Baked baked = Bake(look.Value);
            if (baked != null && _remembered != null) _remembered[key] = baked;
            if (baked != null || _remembered == null)
            {
                _current = baked;
                _key = baked != null ? key : null;
            }
        }

        public bool IsBaked(AvatarLook look) => _remembered != null && _remembered.ContainsKey(look.ToString());

        /// <summary>
        /// Bakes into the cache without changing what is shown. Returns false when not caching or
        /// when no frames come back.
        /// </summary>
        public bool Prebake(AvatarLook look)
        {
            if (_remembered == null) return false;
            string key = look.ToString();
            if (_remembered.ContainsKey(key)) return true;

            Baked baked = Bake(look);
            if (baked == null) return false;

            _remembered[key] = baked;
            return true;
        }

        private static Baked Bake(AvatarLook look)
        {
            Baked baked = new Baked();
            // BakePortrait fills durations, foot row and pixel density through out parameters; a
            // null frame array marks failure.
            baked.Frames = PlayerAvatar.BakePortrait(look, out baked.Seconds, out baked.FootFromTop, out baked.PixelsPerPoint);
            return baked.Frames == null ? null : baked;
        }

        private static void Destroy(Baked baked)
        {
            if (baked == null) return;
            foreach (Texture2D frame in baked.Frames)
            {
                if (frame != null) Object.Destroy(frame);
            }
        }

        private void Release()
        {
            // In cache mode the current bake is always one of the cached values, so destroying the
            // values covers it.
            if (_remembered != null)
            {
                foreach (Baked baked in _remembered.Values) Destroy(baked);
                _remembered.Clear();
            }
            else
            {
                Destroy(_current);
            }
            _current = null;
            _key = null;
        }

        public void Dispose() => Release();

        public void DrawAnchored(Rect area, float pixelScale, float footMargin)
        {
            Texture texture = Texture;
            if (texture == null) return;
            // pixelScale 2 with PixelsPerPoint 2 gives scale 1. In an area 120 high with
            // footMargin 10 and FootFromTop 90, the top lands at 20 and the foot row at 110.
            float scale = pixelScale / Mathf.Max(1f, _current.PixelsPerPoint);
            float width = texture.width * scale;
            float height = texture.height * scale;
            GUI.BeginGroup(area);
            GUI.DrawTexture(new Rect(area.width * 0.5f - width * 0.5f, area.height - footMargin - _current.FootFromTop * scale, width, height), texture);
            GUI.EndGroup();
        }

        private sealed class Baked
        {
            public Texture2D[] Frames;
            public float[] Seconds;
            public int FootFromTop;
            public float PixelsPerPoint = 1f;
        }

        private Baked _current;
        private string _key;
        private readonly Dictionary<string, Baked> _remembered;
        /// <summary>
        /// Starts at the current generation, so a fresh instance does not release on its first
        /// Render.
        /// </summary>
        private int _generation = SheetSource.Generation;
    }
}
