/*
 * Shows a short-lived target marker on the floor where a move was ordered. Show places it and
 * picks one of eight animations from the direction of the move and the parity of the click. Tick,
 * called each frame, plays it and hides it after Lifetime seconds or soon after arrival. When the
 * sheet fails to load, it falls back to a fading generated ring.
 */
using UnityEngine;
using Melbedor.Client.View.Framework;

namespace Melbedor.Client.View.World
{
	/// <summary>
	/// Dấu đích khi bấm chạy, vẽ nằm trên sàn. Mỗi hướng có hai hình, mỗi lần bấm đổi luân phiên.
	/// </summary>
	public sealed class MoveMarker
	{
		private const float Lifetime = 1.2f;

		private GameObject _body;
		private SpriteRenderer _renderer;
		private SheetPlayer _player;
		private float _age = Lifetime;
		private int _animation;
		private int _clicks;

		public void Show(Vector3 point, Vector3 from, Transform root)
		{
			if (_body == null)
			{
				_body = new GameObject("Dấu chân");
				_renderer = _body.AddComponent<SpriteRenderer>();
				_renderer.sortingOrder = -10;
			}
			_body.transform.SetParent(root, false);
			_body.transform.position = new Vector3(point.x, 0.03f, point.z);
			_body.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
			_body.transform.localScale = Vector3.one;

			SheetSource source = SheetSource.Load("Ui/InGame", "mousepoint", "mousepoint");
			_player = source != null ? new SheetPlayer(source) : null;
			// Hướng lấy theo hình chiếu trên sàn của đoạn đi.
			float dx = point.x - from.x;
			float dz = point.z - from.z;
			// Horizontal wins only when strictly larger, so ties and a zero-length move take the
			// vertical branch and yield direction 1.
			int direction = Mathf.Abs(dx) > Mathf.Abs(dz)
				? (dx < 0f ? 2 : 3)
				: (dz > 0f ? 0 : 1);
			// Each direction owns two adjacent animations, and the click count alternates between
			// them: moving right on the third click gives 3·2 + 0 = 6. The clamp keeps a shorter
			// sheet from getting an out-of-range index.
			_animation = direction * 2 + (_clicks++ % 2);
			if (_player != null)
				_animation = Mathf.Min(_animation, source.AnimationCount - 1);
			_age = 0f;
			_body.SetActive(true);
		}

		public void Tick(float deltaTime, bool arrived)
		{
			if (_body == null || !_body.activeSelf)
				return;
			_age += deltaTime;
			// Arrival hides the marker only once it has been shown for a quarter second.
			if (_age >= Lifetime || (arrived && _age > 0.25f))
			{
				_body.SetActive(false);
				return;
			}
			if (_player != null)
			{
				_renderer.sprite = _player.Tick(_animation, deltaTime);
				_renderer.color = Color.white;
				return;
			}
			// Dự phòng khi thiếu ảnh: vòng vẽ sẵn thu nhỏ rồi tan.
			float t = _age / Lifetime;
			_renderer.sprite = Ring();
			_renderer.color = new Color(1f, 1f, 1f, 1f - t);
			// The scale starts at Lifetime (1.2) and shrinks to 0.5 as the ring fades. Show resets
			// the scale on the next click.
			_body.transform.localScale = Vector3.one * Mathf.Lerp(Lifetime, 0.5f, t);
		}

		public void Hide()
		{
			if (_body != null)
				_body.SetActive(false);
		}

		// Vòng vẽ bằng thuật toán, một lần cho cả cảnh.
		private static Sprite _ring;

		private static Sprite Ring()
		{
			if (_ring != null)
				return _ring;
			const int size = 32;
			var texture = new Texture2D(size, size, TextureFormat.ARGB32, false);
			texture.filterMode = FilterMode.Point;
			texture.wrapMode = TextureWrapMode.Clamp;
			var pixels = new Color32[size * size];
			const float half = (size - 1) * 0.5f;
			for (int y = 0; y < size; y++)
			{
				for (int x = 0; x < size; x++)
				{
					float d = Mathf.Sqrt((x - half) * (x - half) + (y - half) * (y - half)) / half;
					// d is the distance from the centre as a fraction of the radius. Pixels in the
					// band 0.72–0.95 form the ring and those under 0.18 form the centre dot, and
					// the rest stay transparent.
					bool mark = (d > 0.72f && d < 0.95f) || d < 0.18f;
					pixels[y * size + x] = mark ? new Color32(255, 240, 150, 230) : new Color32(0, 0, 0, 0);
				}
			}
			texture.SetPixels32(pixels);
			texture.Apply(false, false);
			// At 16 pixels per unit, the 32-pixel ring spans two world units around a centred
			// pivot.
			_ring = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 16f);
			return _ring;
		}
	}
}
