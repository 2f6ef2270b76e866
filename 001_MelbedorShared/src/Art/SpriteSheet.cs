using System;
using System.Collections.Generic;
using System.IO;

namespace Melbedor.Shared.Art
{
    /// <summary>
    /// Frame data of one picture (the .bytes beside a sprite): clips cut from the picture, pools
    /// of modules placing clips around the frame's origin, frames (a pool and a delay) and
    /// animations (lists of frames).
    ///
    /// Blob, little-endian: "MBSS"; u16 clip count, each i16 x, i16 y, u16 width, u16 height
    /// (authored pixels); u16 pool count, each u16 module count, each u8 kind (0 = image),
    /// u16 clip, i16 x, i16 y, u8 flag (low three bits a <see cref="RegionTransform"/>);
    /// u16 frame count, each u16 pool, i16 delay; u16 animation count, each u16 step count,
    /// each u16 frame. Nothing may follow.
    /// </summary>
    public sealed class SpriteSheet
    {
        public sealed class Clip
        {
            public int X { get; }
            public int Y { get; }
            public int Width { get; }
            public int Height { get; }

            internal Clip(int x, int y, int width, int height)
            {
                X = x;
                Y = y;
                Width = width;
                Height = height;
            }
        }

        public sealed class Module
        {
            /// <summary>Only image modules draw; the others are markers with no picture.</summary>
            public bool IsImage { get; }
            public int Clip { get; }
            public int X { get; }
            public int Y { get; }
            public int Flag { get; }

            internal Module(bool isImage, int clip, int x, int y, int flag)
            {
                IsImage = isImage;
                Clip = clip;
                X = x;
                Y = y;
                Flag = flag;
            }
        }

        public sealed class Frame
        {
            public int Pool { get; }
            /// <summary>Extra ticks the frame holds.</summary>
            public int Delay { get; }

            internal Frame(int pool, int delay)
            {
                Pool = pool;
                Delay = delay;
            }
        }

        public sealed class Animation
        {
            internal readonly int[] Steps;

            public int FrameCount => Steps.Length;

            internal Animation(int[] steps)
            {
                Steps = steps;
            }
        }

        /// <summary>One frame drawn into its own picture; the origin is where the frame's (0, 0)
        /// falls in it.</summary>
        public sealed class Baked
        {
            public Pixels Image { get; }
            public int OriginX { get; }
            public int OriginY { get; }

            internal Baked(Pixels image, int originX, int originY)
            {
                Image = image;
                OriginX = originX;
                OriginY = originY;
            }
        }

        public IReadOnlyList<Clip> Clips { get; }
        public IReadOnlyList<IReadOnlyList<Module>> Pools { get; }
        public IReadOnlyList<Frame> Frames { get; }
        public IReadOnlyList<Animation> Animations { get; }

        private SpriteSheet(Clip[] clips, IReadOnlyList<Module>[] pools, Frame[] frames, Animation[] animations)
        {
            Clips = clips;
            Pools = pools;
            Frames = frames;
            Animations = animations;
        }

        /// <exception cref="InvalidDataException">The blob is short, too long, or points at a
        /// clip, pool or frame it does not have.</exception>
        public static SpriteSheet Parse(byte[] data)
        {
            var read = new BlobReader(data, "MBSS");
            var clips = new Clip[read.U16()];
            for (int i = 0; i < clips.Length; i++)
                clips[i] = new Clip(read.I16(), read.I16(), read.U16(), read.U16());
            var pools = new IReadOnlyList<Module>[read.U16()];
            for (int p = 0; p < pools.Length; p++)
            {
                var modules = new Module[read.U16()];
                for (int i = 0; i < modules.Length; i++)
                {
                    modules[i] = new Module(read.U8() == 0, read.U16(), read.I16(), read.I16(), read.U8());
                    if (modules[i].IsImage && modules[i].Clip >= clips.Length)
                        throw new InvalidDataException("mảnh trỏ tới ô cắt " + modules[i].Clip + " không có");
                }
                pools[p] = modules;
            }
            var frames = new Frame[read.U16()];
            for (int i = 0; i < frames.Length; i++)
            {
                frames[i] = new Frame(read.U16(), read.I16());
                if (frames[i].Pool >= pools.Length) throw new InvalidDataException("khung trỏ tới nhóm " + frames[i].Pool + " không có");
            }
            var animations = new Animation[read.U16()];
            for (int a = 0; a < animations.Length; a++)
            {
                var steps = new int[read.U16()];
                for (int i = 0; i < steps.Length; i++)
                {
                    steps[i] = read.U16();
                    if (steps[i] >= frames.Length) throw new InvalidDataException("hoạt ảnh trỏ tới khung " + steps[i] + " không có");
                }
                animations[a] = new Animation(steps);
            }
            read.End();
            return new SpriteSheet(clips, pools, frames, animations);
        }

        /// <summary>The frame shown at a step of an animation; steps past the end loop round.
        /// An animation without steps shows frame 0.</summary>
        public int FrameOf(int animation, int step)
        {
            int[] steps = Animations[animation].Steps;
            if (steps.Length == 0) return 0;
            return steps[(step % steps.Length + steps.Length) % steps.Length];
        }

        /// <summary>
        /// The whole-number enlargement of a picture against the authored extent of the clips:
        /// clips reaching 64 px in a 256 px picture give 4. At least 1.
        /// </summary>
        public int ScaleFor(Pixels image)
        {
            int right = 0, bottom = 0;
            foreach (Clip clip in Clips)
            {
                right = Math.Max(right, clip.X + clip.Width);
                bottom = Math.Max(bottom, clip.Y + clip.Height);
            }
            if (right <= 0 || bottom <= 0) return 1;
            return Math.Max(1, Math.Min(image.Width / right, image.Height / bottom));
        }

        /// <summary>
        /// Draws one frame from the picture. scale is the picture's pixels per authored pixel
        /// (default means One); output is the result's pixels per authored pixel. A frame with no
        /// image module bakes to a clear 1 × 1 picture.
        /// </summary>
        public Baked Bake(int frame, Pixels image, ArtScale scale = default, double output = 1)
        {
            if (scale.X <= 0 || scale.Y <= 0) scale = ArtScale.One;
            IReadOnlyList<Module> modules = Pools[Frames[frame].Pool];
            int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;
            foreach (Module module in modules)
            {
                if (!module.IsImage) continue;
                Place(module, output, out int l, out int t, out int r, out int b);
                left = Math.Min(left, l);
                top = Math.Min(top, t);
                right = Math.Max(right, r);
                bottom = Math.Max(bottom, b);
            }
            if (left == int.MaxValue) return new Baked(new Pixels(1, 1), 0, 0);

            var result = new Pixels(Math.Max(1, right - left), Math.Max(1, bottom - top));
            foreach (Module module in modules)
            {
                if (!module.IsImage) continue;
                Clip clip = Clips[module.Clip];
                int transform = module.Flag & 7;
                bool swaps = RegionTransform.SwapsAxes(transform);
                Place(module, output, out int l, out int t, out int r, out int b);
                // The piece before turning, in output pixels.
                int width = swaps ? b - t : r - l;
                int height = swaps ? r - l : b - t;
                if (width <= 0 || height <= 0) continue;
                double sx = clip.X * scale.X, sy = clip.Y * scale.Y;
                double sw = clip.Width * scale.X, sh = clip.Height * scale.Y;
                if (sw == width && sh == height && sx == Math.Floor(sx) && sy == Math.Floor(sy))
                    result.Blit(image, (int)sx, (int)sy, width, height, transform, l - left, t - top);
                else
                    result.Blit(Pixels.Resample(image, sx, sy, sw, sh, width, height), 0, 0, width, height, transform, l - left, t - top);
            }
            return new Baked(result, -left, -top);
        }

        // The drawn rectangle of a module in output pixels around the frame's origin.
        private void Place(Module module, double output, out int left, out int top, out int right, out int bottom)
        {
            Clip clip = Clips[module.Clip];
            bool swaps = RegionTransform.SwapsAxes(module.Flag & 7);
            left = (int)Math.Round(module.X * output);
            top = (int)Math.Round(module.Y * output);
            right = (int)Math.Round((module.X + (swaps ? clip.Height : clip.Width)) * output);
            bottom = (int)Math.Round((module.Y + (swaps ? clip.Width : clip.Height)) * output);
        }
    }
}
