using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Art;
using Melbedor.Shared.Maps;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Melbedor.Client.View.Screens
{
    /// <summary>Bright banner on the login screen, with panning city pictures behind it when there is none.
    /// Every city picture is kept as a PNG on disk; one that is missing is baked from its map once and
    /// saved there. A still background is the fallback when no city can be loaded.</summary>
    public sealed class CityBackdrop
    {
        /// <summary>
        /// Each city stays 18 s, and its pan spans all of it. The first 1.6 s of that is the
        /// cross-fade from the city before.
        /// </summary>
        const float SecondsPerCity = 18f;
        const float FadeSeconds = 1.6f;
        const float Zoom = 0.62f;
        const float Shade = 0.35f;
        static readonly string[] Cities =
        {
            "LongThanh", "MaThanh", "NguyetAnhTran", "UHonTran", "ManTocThon", "CuongThiThon"
        };

        /// <summary>
        /// Starts at -1 so the first Advance lands on index 0.
        /// </summary>
        int _cityIndex = -1;
        /// <summary>
        /// Negative means nothing has been shown yet, and Draw then advances at once.
        /// </summary>
        float _startedAt = -1f;
        Texture2D _current, _previous;
        Vector2 _from, _to, _prevAt;
        /// <summary>
        /// While no city is loaded, this is the earliest time Draw may try again.
        /// </summary>
        float _nextTry;
        Texture _fallback;

        /// <summary>Free to bake a city from the map on this machine when its picture is not on disk.
        /// Off for a downloaded take: only a picture that shipped resolves.</summary>
        public bool CanBake { get; set; } = true;

        // The banner ships with the client, so the first screen of the first run is already the picture.
        static Texture2D _solid;
        const float BannerShade = 0.12f;
        static Texture _banner;
        static bool _bannerTried;
        public static Texture Banner
        {
            get
            {
                // Looked up only once, so a missing banner stays null without a lookup every
                // frame.
                if (!_bannerTried)
                {
                    _bannerTried = true;
                    var sprite = ArtLibrary.Bundled("Ui/Login", "banner");
                    if (sprite != null) _banner = sprite.texture;
                }
                return _banner;
            }
        }

        /// <summary>May this backdrop walk the cities? Only the login screen is empty of world meshes, so
        /// it is the only place where the per-city readback spikes cannot be charged against gameplay.
        /// The still background covers every path where this stays false.</summary>
        public bool Live { get; set; }

        public void Draw()
        {
            GUI.matrix = Matrix4x4.identity;
            var screen = new Rect(0, 0, Screen.width, Screen.height);

            // When the banner exists nothing else is drawn: no city is loaded and Live has no
            // effect.
            if (Banner != null)
            {
                GUI.DrawTexture(screen, Banner, ScaleMode.ScaleAndCrop);
                var saved = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, BannerShade);
                GUI.DrawTexture(screen, Solid());
                GUI.color = saved;
                return;
            }

            // A city that is already loaded keeps panning after Live turns off; only an empty
            // backdrop falls back to the still picture.
            if (!Live && _current == null)
            {
                DrawFallback(screen); DrawShade(screen);
                return;
            }

            var now = Time.unscaledTime;
            // With a city on screen, advance when its 18 s are up; with none, only once the retry
            // delay has passed.
            bool useGround = _current == null ? now >= _nextTry : _startedAt < 0f || now - _startedAt >= SecondsPerCity;
            if (useGround)
            {
                _nextTry = now + 0.5f;       // a city can fail to load; do not retry every frame
                Advance(now);
            }

            if (_current == null) DrawFallback(screen);
            else if (now - _startedAt < FadeSeconds)
            {
                // The outgoing city is held still where its pan ended, fully opaque, while the new
                // one fades in over it.
                if (_previous != null) DrawPan(screen, _previous, _prevAt, _prevAt, 0f, 1f);
                else DrawFallback(screen);
                // Alpha rises from 0 to 1 over FadeSeconds, so 0.8 s in gives 0.5.
                DrawPan(screen, _current, _from, _to, Progress(now), (now - _startedAt) / FadeSeconds);
            }
            else DrawPan(screen, _current, _from, _to, Progress(now), 1f);

            DrawShade(screen);
        }

        static void DrawShade(Rect screen)
        {
            var saved = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, Shade);
            GUI.DrawTexture(screen, Solid());
            GUI.color = saved;
        }

        float Progress(float now)
        {
            // Smoothstep eases both ends: t = 0.25 gives 0.15625, and t = 0.5 gives 0.5.
            float t = Mathf.Clamp01((now - _startedAt) / SecondsPerCity);
            return t * t * (3f - 2f * t);
        }

        void Advance(float now)
        {
            // At most one full round. If every city fails, the index ends where it began and the
            // current picture stays.
            for (int attempt = 0; attempt < Cities.Length; attempt++)
            {
                _cityIndex = (_cityIndex + 1) % Cities.Length;
                var next = LoadCity(Cities[_cityIndex], CanBake);
                if (next == null) continue;           // try the next city

                _startedAt = now;
                // Only two textures are alive at once. The oldest is destroyed before the current
                // one becomes the previous one.
                if (_previous != null) UnityEngine.Object.Destroy(_previous);
                _previous = _current; _prevAt = _to;
                _current = next;
                next.filterMode = FilterMode.Bilinear;
                // Pan from a random corner towards the opposite one.
                _from = new Vector2(Random.value < 0.5f ? 0.1f : 0.9f, Random.value < 0.5f ? 0.1f : 0.9f);
                // Mirrored through the centre, so (0.1, 0.9) pans to (0.9, 0.1).
                _to = new Vector2(1f - _from.x, 1f - _from.y);
                return;
            }
        }

        static void DrawPan(Rect screen, Texture2D texture, Vector2 from, Vector2 to, float t, float alpha)
        {
            // Max(1, ·) keeps the aspect finite when the screen reports zero height.
            float screenAspect = screen.width / Mathf.Max(1f, screen.height);
            // The crop window is Zoom of the texture width at the screen's aspect, shrunk to fit.
            // A 2000×1000 picture on a 1920×1080 screen gives 1240×697.5.
            float w = texture.width * Zoom, h = w / screenAspect;
            if (h > texture.height) { h = texture.height; w = h * screenAspect; }
            if (w > texture.width) { w = texture.width; h = w / screenAspect; }

            var pos = Vector2.Lerp(from, to, t);
            // pos places the window in the spare margin: 0 puts it at one edge, 1 at the other.
            float x = (texture.width - w) * pos.x, y = (texture.height - h) * pos.y;
            var uv = new Rect(x / texture.width, y / texture.height, w / texture.width, h / texture.height);

            var saved = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTextureWithTexCoords(screen, texture, uv);
            GUI.color = saved;
        }

        void DrawFallback(Rect screen)
        {
            if (_fallback == null)
            {
                var sprite = ArtLibrary.Bundled("Ui/Login", "background");
                if (sprite != null) _fallback = sprite.texture;
            }
            if (_fallback == null)
            {
                GUI.DrawTexture(screen, Solid()); return;
            }
            GUI.DrawTexture(screen, _fallback, ScaleMode.ScaleAndCrop);
        }

        static Texture2D Solid()
        {
            if (_solid != null) return _solid;
            // HideAndDontSave keeps this 1×1 white texture out of the scene and alive across scene
            // loads.
            _solid = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            _solid.SetPixel(0, 0, Color.white);
            _solid.Apply();
            return _solid;
        }

        // The disk cache is the one source of truth: whatever is not there is baked once through the
        // renderer and saved back to it.
        static string CacheDirectory => Path.Combine(Application.persistentDataPath, "MelbedorBackdrop");
        static string CacheFile(string city) => Path.Combine(CacheDirectory, city + ".png");

        /// <summary>Every city is already on disk — the backdrop never has to walk the world again.</summary>
        public static bool IsCached
        {
            // Checks only that all the files exist, not that they decode.
            get { foreach (var city in Cities) if (!File.Exists(CacheFile(city))) return false; return true; }
        }

        /// <summary>The city's picture: the disk cache when it has one, else — if this is allowed to — the
        /// same <see cref="MapGroundView.BakePixels"/> produces, written to disk for every run after.
        /// Null when neither works; the caller walks on.</summary>
        static Texture2D LoadCity(string city, bool bake)
        {
            string file = CacheFile(city);
            try
            {
                if (File.Exists(file))
                {
                    var cached = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // LoadImage resizes the 2×2 placeholder to the PNG and drops the CPU copy. A
                    // file that fails to decode falls through to baking.
                    if (cached.LoadImage(File.ReadAllBytes(file), true)) return cached;
                    UnityEngine.Object.Destroy(cached);
                }
            }
            catch (Exception ex) { Debug.LogWarning("[Melbedor] nền thành trì: không đọc được " + file + " — " + ex.Message); }

            // With bake off, only a picture already on disk resolves.
            if (!bake || !BakeAndSave(city)) return null;
            // Reloads with bake off, so a saved file that will not decode cannot start another
            // bake.
            return LoadCity(city, false);
        }

        /// <summary>Renders one city now, on the main thread, through the same path as the map ground.
        /// Null when the map catalogue is not loaded or has no such city. The readback fences the GPU,
        /// so this must never run from a hot path.</summary>
        static Pixels BakeCity(string city)
        {
            if (!MapCatalog.IsLoaded || !MapCatalog.Current.TryGet(city, out var map)) return null;
            return MapGroundView.BakePixels(map);
        }

        /// <summary>PNG to disk; null when it wrote, otherwise the failure.</summary>
        static string SavePng(Pixels pixels, string directory, string file)
        {
            try
            {
                int w = pixels.Width, h = pixels.Height;
                var rgba = new byte[w * h * 4];
                for (int y = 0; y < h; y++)
                {
                    // Source row 0 becomes the last PNG row. The low byte goes to R and the high
                    // byte to A, so 0x80FF0000 gives R 0, G 0, B 255, A 128.
                    int o = (h - 1 - y) * w * 4;    // rows flipped, format R8G8B8A8
                    for (int x = 0; x < w; x++)
                    {
                        uint c = pixels.Data[y * w + x];
                        rgba[o] = (byte)c; rgba[o + 1] = (byte)(c >> 8);
                        rgba[o + 2] = (byte)(c >> 16); rgba[o + 3] = (byte)(c >> 24);
                        o += 4;
                    }
                }
                var png = ImageConversion.EncodeArrayToPNG(rgba, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm, (uint)w, (uint)h);
                // Needed on the first save; it does nothing when the folder exists.
                Directory.CreateDirectory(directory);
                File.WriteAllBytes(file, png);
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        static bool BakeAndSave(string city)
        {
            var pixels = BakeCity(city);
            if (pixels == null) return false;
            var error = SavePng(pixels, CacheDirectory, CacheFile(city));
            if (error != null) Debug.LogWarning("[Melbedor] nền thành trì: không lưu được ảnh " + city + " — " + error);
            return error == null;
        }

        /// <summary>Bakes every city missing from disk, the encode pushed to a worker thread so the stall
        /// per city is only the readback. Progress is reported per city; cities already on disk are skipped.</summary>
        public static IEnumerator Prebake(Action<int, int> onProgress)
        {
            string directory = CacheDirectory;
            for (int i = 0; i < Cities.Length; i++)
            {
                // Reported before each city, skipped ones included, so i + 1 counts the city in
                // hand.
                onProgress?.Invoke(i + 1, Cities.Length);
                string file = CacheFile(Cities[i]);
                if (!File.Exists(file))
                {
                    var pixels = BakeCity(Cities[i]);
                    // Yields after the readback so the stalled frame finishes before the encode
                    // starts.
                    yield return null;
                    if (pixels != null)
                    {
                        string city = Cities[i];
                        // Only the encode and the write run on the worker; the pixels were read on
                        // the main thread.
                        var save = Task.Run(() => SavePng(pixels, directory, file));
                        while (!save.IsCompleted) yield return null;
                        // SavePng returns its own failures. This unwraps anything that still
                        // escapes the task.
                        string error = save.IsFaulted ? save.Exception.GetBaseException().Message : save.Result;
                        if (error != null) Debug.LogWarning("[Melbedor] nền thành trì: không lưu được ảnh " + city + " — " + error);
                    }
                }
                yield return null;
            }
        }

        /// <summary>Drops the whole cache.</summary>
        public static void ClearCache()
        {
            // A failed delete is ignored, and deleting a missing file does nothing.
            foreach (var city in Cities) { try { File.Delete(CacheFile(city)); } catch (Exception) { } }
        }

        public void Release()
        {
            if (_current != null) UnityEngine.Object.Destroy(_current);
            if (_previous != null) UnityEngine.Object.Destroy(_previous);
            // _cityIndex is kept, so the next load continues with the following city.
            _current = _previous = null; _startedAt = -1f;
        }
    }
}
