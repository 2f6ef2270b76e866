using System;
using System.Collections.Generic;
using System.IO;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Art;
using UnityEngine;

namespace Melbedor.Client.View.World
{
	/// <summary>
	/// Picture payloads of a sprite/animation pair, each baked once into world sprites at its own
	/// size and pivot. Everything that wears that sprite or animation shares it through the cache.
	/// </summary>
	public sealed class SheetSource
	{
		/// <summary>Art pixels per world unit at 1x.</summary>
		public const float PixelsPerUnit = 16f;

		private readonly Pixels _image;
		private readonly Sprite[] _frames;
		private int _generation;

		/// <summary>
		/// Switch from edge-tamed bitmaps to the original 16 px art. Mobile builds turn it on so the
		/// OS bilinear pass has nothing sub-pixel to work on; tests and the desktop keep the authored
		/// colours.
		/// </summary>
		public static bool LightArt;

		public SpriteSheet Sheet { get; private set; }
		public string Key { get; private set; }
		public static int Generation { get; private set; }
		private SheetSource(SpriteSheet sheet, Pixels image, ArtScale scale)
		{
			Sheet = sheet;
			_image = image;
			_frames = new Sprite[sheet.Frames.Count];
			Scale = scale;
			_generation = Generation;
		}

		/// <summary>
		/// Native enlargement of the picture: 4x for art authored to fill 64 px. Resolved once when it
		/// is loaded so every frame and bubble of the set agrees on it.
		/// </summary>
		public ArtScale Scale { get; private set; }

		/// <summary>
		/// Pixel multiplier the frames are actually rasterised at, fractions included. Only the
		/// source's own up-sampling is clean enough to carry a fraction: taming bitmap art to a
		/// non-integer multiple frames a different number of art pixels every period, so the picture
		/// trembles when it moves. The original-art path leaves the art alone instead and is unchanged.
		/// </summary>
		public double Output
		{
			get { return LightArt ? 1.0 : Scale.Max; }
		}

		public int AnimationCount { get { return Sheet.Animations.Count; } }
		public Pixels Image { get { return _image; } }

		/// <summary>Whether a state still shows the animation this source was loaded with.</summary>
		public static bool Is(SheetSource source, string folder, int spriteId, int animId)
		{
			return source != null && source.Key == folder + "/" + spriteId + "/" + animId;
		}

		/// <summary>
		/// The display spelling is authoritative where it has one: 110/11.sdb is declared at its true
		/// 4/3 size, which a width heuristic would have named 1.5x.
		/// </summary>
		private static ArtScale ScaleFor(string folder, string spriteName, SpriteSheet sheet, Pixels image)
		{
			if (ArtLibrary.KnowsSize(folder, spriteName))
			{
				return ArtLibrary.ScaleOf(folder, spriteName, image.Width, image.Height);
			}
			int guess = sheet.ScaleFor(image);
			if (guess <= 1) return ArtScale.One;
			return new ArtScale(guess, guess);
		}

		/// <summary>Resource names for unit sprites: "Mesh/1/5".</summary>
		public static SheetSource Load(string folder, int spriteId, int animId)
		{
			// Non-positive ids return null without touching the cache.
			if (spriteId <= 0 || animId <= 0) return null;
			return Load(folder, spriteId.ToString(), animId.ToString());
		}

		/// <summary>Resource names for set pieces: "Gloves/608/698".</summary>
		public static SheetSource Load(string folder, string spriteName, string animName)
		{
			string key = folder + "/" + spriteName + "/" + animName;
			SheetSource cached;
			// Failed loads are cached as null too, so a missing or bad sheet is not retried until
			// Clear.
			if (Cache.TryGetValue(key, out cached)) return cached;

			cached = null;
			byte[] sdb = ArtLibrary.Frames(folder, animName);
			// The picture is only loaded when frame data exists.
			Pixels image = sdb == null ? null : ArtLibrary.LoadPixels(folder, spriteName);
			if (image != null)
			{
				try
				{
					SpriteSheet sheet = SpriteSheet.Parse(sdb);
					cached = new SheetSource(sheet, image, ScaleFor(folder, spriteName, sheet, image)) { Key = key };
				}
				catch (InvalidDataException exception)
				{
					Debug.LogWarning("[Melbedor] khung hình " + key + " hỏng: " + exception.Message);
				}
			}
			Cache[key] = cached;
			return cached;
		}

		/// <summary>A single frame of an animation, baked on first use.</summary>
		public Sprite Frame(int index)
		{
			if (index < 0 || index >= _frames.Length) return null;
			// An emptied cache sweeps the frames it handed out, so they come from here again.
			if (_generation != Generation)
			{
				DropFrames();
				_generation = Generation;
			}
			if (_frames[index] != null) return _frames[index];

			SpriteSheet.Baked baked = Sheet.Bake(index, _image, Scale, Output);
			Texture2D texture = ArtLibrary.ToTexture(baked.Image, !Scale.IsOne && !LightArt);
			float width = baked.Image.Width;
			float height = baked.Image.Height;
			_frames[index] = Sprite.Create(
				texture,
				new Rect(0, 0, width, height),
				new Vector2(baked.OriginX / width, 1f - baked.OriginY / height),
				PixelsPerUnit * (float)Output);
			return _frames[index];
		}

		/// <summary>Bakes every frame of an animation up front, for moments that must not hitch later.</summary>
		public void WarmUp(int animation)
		{
			if (animation < 0 || animation >= Sheet.Animations.Count) return;
			// At least one frame is baked, even when the animation declares none.
			int count = Math.Max(1, Sheet.Animations[animation].FrameCount);
			for (int i = 0; i < count; i++) Frame(Sheet.FrameOf(animation, i));
		}

		/// <summary>
		/// Empties the sprite cache, e.g. after Resources.UnloadUnusedAssets destroyed its
		/// textures while Unity still held them. A Texture2D can come back already-destroyed
		/// (null-but-not-really), so the cache must be rebuilt rather than patched.
		/// </summary>
		public static void Clear()
		{
			// Bumped before the sweep so every swept source is stamped with the new generation and
			// does not drop again.
			Generation++;
			foreach (SheetSource source in Cache.Values)
			{
				if (source == null) continue;
				source.DropFrames();
				source._generation = Generation;
			}
			Cache.Clear();
		}

		private static readonly Dictionary<string, SheetSource> Cache = new Dictionary<string, SheetSource>();

		/// <summary>
		/// Destroys sprites already handed out. A sheet can keep being built after the authoritative
		/// clear, for instance when a face bubble warms up a new set, so its frames have to follow.
		/// </summary>
		private void DropFrames()
		{
			for (int i = 0; i < _frames.Length; i++)
			{
				Sprite sprite = _frames[i];
				if (sprite == null) continue;
				// Each frame owns the texture made for it in Frame, so the texture goes with the
				// sprite.
				UnityEngine.Object.Destroy(sprite.texture);
				UnityEngine.Object.Destroy(sprite);
				_frames[i] = null;
			}
		}
	}
}
