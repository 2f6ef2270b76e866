using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Melbedor.Shared.Art;

namespace Melbedor.Client.View.Framework
{
    /// <summary>
    /// The client's one door to the art the download delivered: sprites, ground-contact frames,
    /// map layouts and decoded pictures, each read with a single <c>File.ReadAllBytes</c>.
    /// The interface never holds an asset path of its own.
    ///
    /// Sprites and round icons are cached per folder and name, so each file is decoded once.
    /// </summary>
    public static class ArtLibrary
    {
        // The game draws art at 16 pixels per world unit; a sprite's size table scale multiplies it.
        private const float PixelsPerUnit = 16f;

        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        // One round avatar per id, for the chrome: a 64 px circle cut from the centre of the sprite.
        private static readonly Dictionary<string, Texture2D> RoundIcons = new Dictionary<string, Texture2D>();

        // Mipmap bias for smooth textures: a negative bias keeps the sharper levels longer when
        // a texture is drawn scaled down, without additional draw calls or prescaling.
        public const float SharpMipBias = -0.75f;

        public static Sprite Sprite(string folder, int id) => Sprite(folder, id.ToString());

        public static Sprite Sprite(string folder, string name)
        {
            string key = folder + "/" + name;
            Sprite cached;
            if (Sprites.TryGetValue(key, out cached))
            {
                return cached;
            }

            cached = LoadSprite(Path.Combine(Config.AssetCache.CacheDirectory, folder, "Sprite", name + ".png"), folder, name);
            // A missing file is cached as null too, so it is not read again until Clear.
            Sprites[key] = cached;
            return cached;
        }

        public static Texture2D RoundIcon(string folder, int id)
        {
            string key = folder + "/" + id;
            Texture2D cached;
            if (RoundIcons.TryGetValue(key, out cached)) { return cached; }

            Sprite sprite = Sprite(folder, id);
            if (sprite != null)
            {
                var bound = sprite.texture; int w = bound.width, h = bound.height;
                const int size = 64;
                var icon = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                cached = icon;
                var pixels = new Color32[size * size];
                // Nearest-sampled down to 64 px; alpha fades over the last texel of the circle,
                // so the edge stays soft instead of stepped.
                float radius = (size - 1) * 0.5f;
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        // This is integer nearest sampling. For a 128 px wide sprite, icon column
                        // x reads source column 2x.
                        Color32 pixel = bound.GetPixel(x * w / size, y * h / size);
                        float fromCenter = Mathf.Sqrt((x - radius) * (x - radius) + (y - radius) * (y - radius));
                        // Coverage is 1 inside the circle, 0 past the radius, and linear in
                        // between. With a radius of 31.5, a pixel 31 from the centre keeps half
                        // its alpha.
                        float cover = Mathf.Clamp01(radius - fromCenter);
                        pixel.a = (byte)(pixel.a * cover);
                        pixels[y * size + x] = pixel;
                    }
                }
                icon.SetPixels32(pixels);
                // Applied without mipmaps, matching the texture created without them. The icon
                // stays readable.
                icon.Apply(false, false);
            }
            // Null is cached here as well when there is no sprite.
            RoundIcons[key] = cached;
            return cached;
        }

        /// The cached ground-contact frames for a name, or null before the download has finished.
        public static byte[] Frames(string folder, int id) => Frames(folder, id.ToString());

        public static byte[] Frames(string folder, string name)
        {
            return ReadOrNull(Path.Combine(Config.AssetCache.CacheDirectory, folder, "Anu", name + ".bytes"));
        }

        /// The cached terrain of one layout, or null before the download has finished.
        public static byte[] MapLayout(int id)
        {
            return ReadOrNull(Path.Combine(Config.AssetCache.CacheDirectory, "Map", "Layout", id + ".bytes"));
        }

        /// The cached ground layer under a layout, or null before the download has finished.
        public static byte[] MapGround(int layoutId)
        {
            return ReadOrNull(Path.Combine(Config.AssetCache.CacheDirectory, "Map", "Ground", layoutId + ".bytes"));
        }

        /// The cached PNG as a decoded, top-down picture, for a caller that composes asset bytes into
        /// something else than a Unity sprite. Null before the download has finished.
        public static Pixels LoadPixels(string folder, int id) => LoadPixels(folder, id.ToString());

        public static Pixels LoadPixels(string folder, string name)
        {
            return DecodePixels(ReadOrNull(Path.Combine(Config.AssetCache.CacheDirectory, folder, "Sprite", name + ".png")));
        }

        /// Any PNG as a top-down Pixels picture, or null when there are no bytes or they do not decode.
        public static Pixels DecodePixels(byte[] bytes)
        {
            if (bytes == null) { return null; }

            // A 2×2 placeholder; LoadImage resizes it to the PNG's size.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                // The finally destroys the scratch texture on every path, including a failed
                // decode.
                if (!ImageConversion.LoadImage(texture, bytes)) { return null; }

                int width = texture.width, height = texture.height;
                // Unity's rows run bottom-up; Pixels runs top-down like the files sprites ship as.
                Color32[] flipped = texture.GetPixels32();
                uint[] data = new uint[width * height];
                for (int y = 0; y < height; y++)
                {
                    // Example with a height of 4: output row 0 takes Unity's row 3.
                    int source = (height - 1 - y) * width;
                    for (int x = 0; x < width; x++)
                    {
                        Color32 c = flipped[source + x];
                        data[y * width + x] = Pixels.Rgba(c.r, c.g, c.b, c.a);
                    }
                }
                return new Pixels(width, height, data);
            }
            finally { UnityEngine.Object.Destroy(texture); }
        }

        /// The top-down Pixels as a texture a UI board draws. Pixel art wants <paramref name="smooth"/>
        /// false (point sampling, no mip chain); true gives trilinear sampling with a mip chain.
        public static Texture2D ToTexture(Pixels pixels, bool smooth = false)
        {
            int width = pixels.Width, height = pixels.Height;
            Color32[] down = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                // Here source indexes the destination row: top-down row y lands at Unity row
                // height − 1 − y.
                int source = (height - 1 - y) * width;   // Unity wants bottom-up where Pixels is top-down
                for (int x = 0; x < width; x++)
                {
                    uint rgba = pixels.Data[y * width + x];
                    // Red is read from the lowest byte and alpha from the highest.
                    down[source + x] = new Color32((byte)rgba, (byte)(rgba >> 8), (byte)(rgba >> 16), (byte)(rgba >> 24));
                }
            }

            var texture = new Texture2D(width, height, TextureFormat.RGBA32, smooth);
            texture.filterMode = smooth ? FilterMode.Trilinear : FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            // Only the mipped, trilinear texture gets the bias; a point texture has no levels for
            // it to act on.
            if (smooth)
            {
                texture.mipMapBias = SharpMipBias;
            }

            if (smooth)
            {
                // Linear sampling needs a chain or it shimmers once scaled.
                LinearMips.Upload(texture, down, width, height, false);
            }
            else
            {
                // Point never reads the chain past level 0, so none is built.
                texture.SetPixels32(down);
                // Apply's second argument drops the CPU copy, so this texture cannot be read back
                // with GetPixels.
                texture.Apply(false, true);
            }
            return texture;
        }

        /// A sprite this client ships inside itself (the login page's arrow), loaded from
        /// Resources rather than the download cache.
        public static Sprite Bundled(string folder, string name)
        {
            return Resources.Load<Sprite>(folder + "/Sprite/" + name);
        }

        /// Releases every cached sprite and its texture, and forgets the size tables.
        public static void Clear()
        {
            foreach (var sprite in Sprites.Values)
            {
                if (sprite == null) { continue; }
                // The texture was created in LoadSprite and belongs to this cache, so it is
                // destroyed with its sprite.
                UnityEngine.Object.Destroy(sprite.texture);
                UnityEngine.Object.Destroy(sprite);
            }
            Sprites.Clear();
            foreach (var icon in RoundIcons.Values)
            {
                if (icon != null) { UnityEngine.Object.Destroy(icon); }
            }
            RoundIcons.Clear();
            // Size tables are dropped along with the sprites, so the next load rereads Sizes.bytes
            // and a rescaled sprite gets its new scale.
            SizeTables.Clear();
        }

        private static Sprite LoadSprite(string path, string folder, string name)
        {
            byte[] bytes = ReadOrNull(path);
            if (bytes == null) { return null; }

            // Decoded first without mipmaps, which is all an unscaled, point-filtered sprite needs.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, bytes))
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }

            // The scale is looked up with the decoded size, so a table entry can depend on the
            // real width and height.
            ArtScale scale = ScaleOf(folder, name, texture.width, texture.height);
            if (!scale.IsOne)
            {
                // A scaled sprite is decoded again with a mip chain and drawn trilinear, so it
                // does not alias. The result is cached by the caller.
                UnityEngine.Object.Destroy(texture);
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                // The same bytes are decoded again. The first texture was only needed for its
                // size.
                ImageConversion.LoadImage(texture, bytes);
                texture.filterMode = FilterMode.Trilinear;
                texture.mipMapBias = SharpMipBias;
                // The pixels just decoded are uploaded again through LinearMips, which builds the
                // chain.
                LinearMips.Upload(texture, texture.GetPixels32(), texture.width, texture.height, true);
            }
            else
            {
                // Point at full scale: every texel lands on its own pixel.
                texture.filterMode = FilterMode.Point;
            }
            texture.wrapMode = TextureWrapMode.Clamp;

            // Pixels per unit is 16 times the scale. A 64 px sprite at scale 2 uses 32 and spans 2
            // world units instead of 4.
            return UnityEngine.Sprite.Create(texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), PixelsPerUnit * (float)scale.X);
        }

        /// Sprite-name → art-pixel scale for a folder, read once from Sizes.bytes. Absent before
        /// the download has finished, and then every sprite is drawn at its own size.
        public static ArtSizes Sizes(string folder)
        {
            ArtSizes cached;
            if (SizeTables.TryGetValue(folder, out cached)) { return cached; }

            // An absent or unparsable table is cached as Empty, so the file is not reread until
            // Clear.
            cached = ArtSizes.Empty;
            byte[] bytes = ReadOrNull(Path.Combine(Config.AssetCache.CacheDirectory, folder, "Sizes.bytes"));
            if (bytes != null)
            {
                // A table that does not parse keeps every sprite at its own size rather than
                // throwing: art being wrongly sized is a visual bug, a login screen being down is not.
                try { cached = ArtSizes.Parse(System.Text.Encoding.UTF8.GetString(bytes)); }
                catch (FormatException ex) { UnityEngine.Debug.LogWarning("[Melbedor] " + folder + "/Sizes.bytes hỏng: " + ex.Message); }
            }
            SizeTables[folder] = cached;
            return cached;
        }

        public static ArtScale ScaleOf(string folder, string name, int width, int height) =>
            Sizes(folder).ScaleOf(name, width, height);

        /// Whether the size table for the folder knows that sprite's real footprint.
        public static bool KnowsSize(string folder, string name)
        {
            int w, h;
            return Sizes(folder).TryGet(name, out w, out h);
        }

        private static readonly Dictionary<string, ArtSizes> SizeTables = new Dictionary<string, ArtSizes>();

        /// Missing and still-downloading both read as "not there yet".
        private static byte[] ReadOrNull(string path)
        {
            try { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
            catch (IOException) { return null; }   // downloader writing right now
        }
    }
}
