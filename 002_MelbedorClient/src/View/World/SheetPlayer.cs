using System;
using Melbedor.Shared.Art;
using Melbedor.Shared.Ids;
using UnityEngine;

namespace Melbedor.Client.View.World
{
	/// <summary>
	/// Drives one body along one SpriteSheet animation, keeping the designer's per-frame timing:
	/// every frame holds for its authored delay in ticks.
	/// </summary>
	public sealed class SheetPlayer
	{
		/// <summary>Seconds one authored delay tick lasts.</summary>
		public const float SecondsPerTick = 0.06f;

		public SheetSource Source { get; private set; }

		private int _animation = -1;
		private int _frame;
		private float _clock;

		public SheetPlayer(SheetSource source)
		{
			Source = source;
		}

		/// <summary>Advances the animation and returns the frame to show.</summary>
		public Sprite Tick(int animation, float deltaTime)
		{
			SpriteSheet sheet = Source.Sheet;
			if (sheet.Animations.Count == 0) return null;
			// An out-of-range animation falls back to the nearest valid one.
			animation = Mathf.Clamp(animation, 0, sheet.Animations.Count - 1);
			// Switching animation restarts at its first frame with a fresh clock.
			if (animation != _animation)
			{
				_animation = animation;
				_frame = 0;
				_clock = 0f;
			}

			_clock += deltaTime;
			float hold = Hold(sheet, _animation, _frame);
			// A long delta can skip several frames. Every hold is at least 0.06 s, so the loop
			// ends. _frame only grows; Phase folds it into the loop with a modulo.
			while (_clock >= hold)
			{
				_clock -= hold;
				_frame++;
				hold = Hold(sheet, _animation, _frame);
			}
			return Source.Frame(sheet.FrameOf(_animation, _frame));
		}

		/// <summary>
		/// Sheet frame being shown now, for consumers that animate between two poses
		/// (interpolated attack swings).
		/// </summary>
		public int CurrentFrame
		{
			get { return Source.Sheet.Animations.Count == 0 ? -1 : Source.Sheet.FrameOf(Mathf.Max(0, _animation), _frame); }
		}

		/// <summary>
		/// How far the loop has run, 0 to 1, counting the time already spent in the frame on screen.
		/// </summary>
		public float Phase
		{
			get
			{
				if (_animation < 0) return 0f;
				SpriteSheet sheet = Source.Sheet;
				int count = Mathf.Max(1, sheet.Animations[_animation].FrameCount);
				// Keeps the result non-negative: _frame 7 with 3 frames gives 1.
				int now = ((_frame % count) + count) % count;

				float begin = 0f;
				float total = 0f;
				for (int i = 0; i < count; i++)
				{
					float hold = Hold(sheet, _animation, i);
					if (i < now) begin += hold;
					total += hold;
				}
				if (total <= 0f) return 0f;
				return Mathf.Clamp01((begin + _clock) / total);
			}
		}

		private static float Hold(SpriteSheet sheet, int animation, int frame)
		{
			// Delay plus one, at least one tick: delay 0 lasts 0.06 s, delay 4 lasts 0.30 s, and a
			// negative delay still lasts one tick.
			return Mathf.Max(1, sheet.Frames[sheet.FrameOf(animation, frame)].Delay + 1) * SecondsPerTick;
		}
	}

	/// <summary>Which animation a unit shows for a state and facing. Sheet 0 stands, 1 walks, 2 swings.</summary>
	public static class SheetAnimation
	{
		public const int Stand = 0;
		public const int Walk = 1;
		public const int Attack = 2;

		/// <summary>
		/// Each action has a pair of animations, one per facing side. Dead units and sheets with a
		/// single animation show the first one.
		/// </summary>
		public static int For(int action, Direction8 facing, bool alive, int count)
		{
			// A sheet with one animation or none always shows animation 0.
			if (count <= 1) return 0;
			if (!alive) return 0;
			bool right = facing == Direction8.E || facing == Direction8.SE || facing == Direction8.NE;
			// Action 1 facing E gives 3, facing W gives 4, each clamped to the last animation.
			return Mathf.Min(action * 2 + (right ? 1 : 2), count - 1);
		}
	}

	/// <summary>
	/// World art of skill casts and impacts. Plays the SkillLevel's
	/// sheet over its caster or marked target with the server's own frame delays.
	/// </summary>
	public sealed class SkillEffectView
	{
		/// <summary>
		/// Ceiling on live cast/impact art. Bursts on one tile stack (a marker covering several
		/// units hits -> cast + one impact per unit) and each runs to the sheet's full duration,
		/// so an unbounded swarm falls badly behind the server's combat clock before the fight ends.
		/// </summary>
		private const int MaxLive = 48;

		private sealed class Effect
		{
			public GameObject Body;
			public SpriteRenderer Renderer;
			public SheetSource Source;
			public int Animation;
			public int Frame;
			public float Clock;
			public Transform Follow;
			public float Height;
			public EntityView View;
		}

		private readonly System.Collections.Generic.List<Effect> _live = new System.Collections.Generic.List<Effect>();

		/// <summary>
		/// Plays whatever a used level declares: the cast on the caster, the impact on every target
		/// that still has a body in the world.
		/// </summary>
		public void Play(Melbedor.Shared.Skills.SkillLevel level, EntityView caster, System.Collections.Generic.IList<EntityView> targets, Transform root)
		{
			if (level == null) return;
			if (caster != null && caster.GameObject != null && level.CastSpriteId > 0)
			{
				// Directional sheets hold four facings; others play their first animation.
				int animation = level.CastDirectional ? Dir4(caster.Direction) : 0;
				// Cast layer 2 sorts at -1 and everything else at 50, so that art draws behind
				// other world sprites.
				Spawn("Skill", level.CastSpriteId, level.CastAnimId, animation, caster, level.CastHeight, level.CastLayer == 2 ? -1 : 50, root);
			}
			if (level.HitSpriteId > 0 && targets != null)
			{
				for (int i = 0; i < targets.Count; i++)
				{
					if (targets[i] == null || targets[i].GameObject == null) continue;
					float seconds = Spawn("Skill", level.HitSpriteId, level.HitAnimId, 0, targets[i], level.HitHeight, 50, root);
					// Hold the death back until the impact has played, so the death cannot hide the
					// reaction.
					targets[i].DeathHoldUntil = Mathf.Max(targets[i].DeathHoldUntil, Time.time + seconds);
				}
			}
		}

		private float Spawn(string folder, int spriteId, int animId, int animation, EntityView on, int height, int order, Transform root)
		{
			// Past the cap, no effect is spawned and no death hold is asked for.
			if (_live.Count >= MaxLive) return 0f;
			// A non-positive anim id falls back to the sprite id.
			SheetSource source = SheetSource.Load(folder, spriteId, animId > 0 ? animId : spriteId);
			if (source == null || source.AnimationCount == 0) return 0f;

			var body = new GameObject("Hiệu ứng chiêu " + spriteId);
			body.transform.SetParent(root, false);
			var renderer = body.AddComponent<SpriteRenderer>();
			renderer.sortingOrder = order;
			// Height 3 and above sits at the top of the unit, 2 at mid-height, anything else at
			// its feet.
			_live.Add(new Effect
			{
				Body = body,
				Renderer = renderer,
				Source = source,
				Animation = Mathf.Clamp(animation, 0, source.AnimationCount - 1),
				Follow = on.GameObject.transform,
				View = on,
				Height = height >= 3 ? 1f : height == 2 ? 0.5f : 0f,
			});

			// Seconds the effect keeps playing, so a death held behind the hit can wait it out.
			SpriteSheet sheet = source.Sheet;
			int animIndex = Mathf.Clamp(animation, 0, source.AnimationCount - 1);
			float duration = 0f;
			// The same per-frame hold as SheetPlayer, summed over one pass. Delays 0, 1 and 2 last
			// 6 ticks, 0.36 s.
			for (int i = 0; i < Mathf.Max(1, sheet.Animations[animIndex].FrameCount); i++)
			{
				duration += Mathf.Max(1, sheet.Frames[sheet.FrameOf(animIndex, i)].Delay + 1) * SheetPlayer.SecondsPerTick;
			}
			return duration;
		}

		/// <summary>
		/// Advances every live effect and removes it after its last frame or once what it follows
		/// is gone.
		/// </summary>
		public void Tick(float deltaTime, Camera camera)
		{
			Vector3 rise = camera != null ? camera.transform.up : Vector3.up;
			Quaternion toward = camera != null ? camera.transform.rotation : Quaternion.identity;
			// Walks backwards so RemoveAt does not skip the next effect.
			for (int i = _live.Count - 1; i >= 0; i--)
			{
				Effect effect = _live[i];
				SpriteSheet sheet = effect.Source.Sheet;
				SpriteSheet.Animation animation = sheet.Animations[effect.Animation];

				effect.Clock += deltaTime;
				float hold = Mathf.Max(1, sheet.Frames[sheet.FrameOf(effect.Animation, effect.Frame)].Delay + 1) * SheetPlayer.SecondsPerTick;
				// Effects play once and stop at FrameCount instead of looping like SheetPlayer.
				while (effect.Clock >= hold && effect.Frame < animation.FrameCount)
				{
					effect.Clock -= hold;
					effect.Frame++;
					if (effect.Frame < animation.FrameCount)
					{
						hold = Mathf.Max(1, sheet.Frames[sheet.FrameOf(effect.Animation, effect.Frame)].Delay + 1) * SheetPlayer.SecondsPerTick;
					}
				}
				if (effect.Frame >= Mathf.Max(1, animation.FrameCount) || effect.Follow == null || effect.Body == null)
				{
					if (effect.Body != null) UnityEngine.Object.Destroy(effect.Body);
					_live.RemoveAt(i);
					continue;
				}

				effect.Renderer.sprite = effect.Source.Frame(sheet.FrameOf(effect.Animation, effect.Frame));
				// Its own y, not a guess: a glow over a 4-tall hero has to stand in the middle of
				// the cast or it floats beside the model.
				float top = effect.View != null ? effect.View.LabelHeight : 0f;
				// The 0.02 lift keeps the art just above the ground plane under the unit.
				effect.Body.transform.position = effect.Follow.position + rise * (top * effect.Height) + Vector3.up * 0.02f;
				effect.Body.transform.rotation = toward;
			}
		}
		/// <summary>Destroys all live effects, e.g. when the map is torn down.</summary>
		public void Clear()
		{
			foreach (Effect effect in _live)
			{
				if (effect.Body != null) UnityEngine.Object.Destroy(effect.Body);
			}
			_live.Clear();
		}

		/// <summary>
		/// E is 0, N is 1, NE, NW and W are 2, and every other facing is 3.
		/// </summary>
		private static int Dir4(Direction8 facing)
		{
			switch (facing)
			{
				case Direction8.E: return 0;
				case Direction8.N: return 1;
				case Direction8.NE:
				case Direction8.NW:
				case Direction8.W: return 2;
				default: return 3;
			}
		}
	}

}
