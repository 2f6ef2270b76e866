/*
 * Draws a map's floor in the scene and keeps a flat composite image of it. Show bakes ground,
 * decorations and buildings into one image at 16 pixels per tile and exposes it through Texture.
 * It then lays the ground as a painted PNG quad, a tile mesh from TileGround, or a quad textured
 * with the baked ground alone, and adds camera-facing sprites for buildings and decorations under
 * one parent object. Animate must run each frame to turn those sprites and advance decoration
 * frames. Hide only deactivates objects so that showing the same layout again reuses them, while
 * Release destroys every Unity object the view created and forgets the layout.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Art;
using Melbedor.Shared.Maps;

namespace Melbedor.Client.View.World
{
	/// <summary>
	/// Vẽ nền của bản đồ. Nền vẽ sẵn có trước; không có mới dựng từ bộ ô.
	/// </summary>
	public sealed class MapGroundView
	{
		private GameObject _quad;
		private Material _material;
		private Texture2D _texture;
		private Texture2D _groundTexture;
		private Mesh _groundMesh;
		private GameObject _standing;

		public Texture2D Texture
		{
			get { return _texture; }
		}

		public int Width { get; private set; }
		public int Height { get; private set; }

		/// <summary>
		/// Returns false with everything hidden when the map has no layout or its layout fails to
		/// bake. Showing the layout already on screen just reactivates the existing objects without
		/// rebuilding.
		/// </summary>
		public bool Show(MapDefinition map, Transform root)
		{
			if (map == null || map.LayoutId <= 0)
			{
				Hide();
				return false;
			}
			if (map.LayoutId == _layoutId && _quad != null)
			{
				_quad.SetActive(true);
				if (_standing != null)
					_standing.SetActive(true);
				return true;
			}

			MapLayout layout;
			Pixels groundOnly;
			Pixels image = Bake(map.LayoutId, out layout, out groundOnly);
			if (image == null)
			{
				Hide();
				return false;
			}
			// Release comes only after a successful bake, so a failed load leaves the previous
			// map's objects in place, merely hidden.
			Release();
			_layoutId = map.LayoutId;
			Width = layout.Width;
			Height = layout.Height;
			_texture = ArtLibrary.ToTexture(image, false);

			// A painted PNG wins. Without one, a tile mesh is tried, and only if that declines
			// does the quad get the baked ground without buildings or decorations, which stand as
			// separate sprites instead.
			_groundTexture = PaintedGround(map.LayoutId);
			if (_groundTexture == null)
			{
				// On the mesh path, BuildTileGround has already stored the mesh object in _quad
				// and set the material, so no quad is made here.
				if (BuildTileGround(layout, root))
				{
					BuildStanding(layout, root);
					return true;
				}
				_groundTexture = ArtLibrary.ToTexture(groundOnly, false);
			}
			_quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
			_quad.name = "Nền " + map.Key;
			_quad.transform.SetParent(root, false);
			// Turned 90° about X, the quad lies on the floor. Scaled to Width by Height and
			// centred, it covers X 0..Width and Z 0..Height, one world unit per tile, at a height
			// just under the standing sprites at 0.02.
			_quad.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
			_quad.transform.position = new Vector3(Width * 0.5f, 0.01f, Height * 0.5f);
			_quad.transform.localScale = new Vector3(Width, Height, 1f);

			// Tấm nền không cần va chạm.
			Collider collider = _quad.GetComponent<Collider>();
			if (collider != null)
				Object.Destroy(collider);

			_material = TileGround.GroundMaterial(_groundTexture);
			_quad.GetComponent<Renderer>().sharedMaterial = _material;
			BuildStanding(layout, root);
			return true;
		}

		// Công trình đứng và trang trí quay theo camera; trang trí chạy hình động.
		private void BuildStanding(MapLayout layout, Transform root)
		{
			_standing = new GameObject("Công trình");
			_standing.transform.SetParent(root, false);
			var sprites = new Dictionary<long, Sprite>();
			var stretch = new Dictionary<long, float>();
			foreach (MapLayout.Placed building in layout.Buildings)
			{
				// The key packs the image id above the low 8 bits that hold the transform, so the
				// same image under different transforms gets separate sprites. Failed loads are
				// cached as null so they are not retried.
				long memo = ((long)building.ImageId << 8) | (uint)building.Transform;
				Sprite sprite;
				if (!sprites.TryGetValue(memo, out sprite))
				{
					sprite = null;
					Pixels raw = ArtLibrary.LoadPixels("Map/Building", building.ImageId);
					if (raw != null)
					{
						// Dựng tấm đã biến đổi, rồi giãn theo tỷ lệ nguồn để khớp ô đặt.
						bool swaps = RegionTransform.SwapsAxes(building.Transform);
						// When the transform swaps axes, the target buffer has width and height
						// exchanged, and the scale components below are swapped to match the shown
						// image.
						var shown = new Pixels(swaps ? raw.Height : raw.Width, swaps ? raw.Width : raw.Height);
						shown.Blit(raw, 0, 0, raw.Width, raw.Height, building.Transform, 0, 0);
						ArtScale scale = ArtLibrary.ScaleOf("Map/Building", building.ImageId.ToString(), raw.Width, raw.Height);
						float sx = (float)(swaps ? scale.Y : scale.X);
						float sy = (float)(swaps ? scale.X : scale.Y);
						Texture2D texture = ArtLibrary.ToTexture(shown, !scale.IsOne);
						_ownedTextures.Add(texture);
						// Pixels-per-unit of 16·sx maps the art back to 16 pixels per tile
						// horizontally, with a bottom-left pivot. The Y stretch sx/sy corrects
						// height when the axes were scaled differently: with sx 2 and sy 1 there
						// are 32 pixels per unit and a Y scale of 2, so an image H pixels tall
						// stands H/16 units.
						sprite = Sprite.Create(texture, new Rect(0f, 0f, shown.Width, shown.Height),
							Vector2.zero, 16f * sx);
						stretch[memo] = sx / sy;
					}
					sprites[memo] = sprite;
				}
				if (sprite == null)
					continue;
				var go = new GameObject("CT " + building.ImageId);
				go.transform.SetParent(_standing.transform, false);
				float s;
				if (stretch.TryGetValue(memo, out s) && Mathf.Abs(s - 1f) > 0.001f)
					go.transform.localScale = new Vector3(1f, s, 1f);
				// Map rows grow downward while Z grows upward, so the bottom edge of row Y lies at
				// Z = Height − (Y + 1). For example, Height 20 and Y 3 give Z 16.
				go.transform.position = new Vector3(building.X, 0.02f, Height - (building.Y + 1));
				go.AddComponent<SpriteRenderer>().sprite = sprite;
				_billboards.Add(go.transform);
			}

			foreach (MapLayout.Decoration deco in layout.Decorations)
			{
				SheetSource source = SheetSource.Load("Map/Decorate", deco.ImageId, deco.AnimId);
				if (source == null || source.Sheet.Animations.Count == 0)
					continue;
				var go = new GameObject("TT " + deco.ImageId);
				go.transform.SetParent(_standing.transform, false);
				// The half-unit X offset centres decorations in their tile, while buildings start
				// at the tile's left edge.
				go.transform.position = new Vector3(deco.X + 0.5f, 0.02f, Height - (deco.Y + 1));
				SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
				var player = new SheetPlayer(source);
				// A tick with zero time yields the first frame of animation 0, so the sprite shows
				// before the first Animate call.
				renderer.sprite = player.Tick(0, 0f);
				_billboards.Add(go.transform);
				_animated.Add(new KeyValuePair<SpriteRenderer, SheetPlayer>(renderer, player));
			}
		}

		/// <summary>Xoay vật đứng và chạy hình động trang trí; gọi mỗi khung.</summary>
		public void Animate(float deltaTime, Camera camera)
		{
			// Does nothing while the map is hidden or not built, so a hidden map's decorations
			// keep their current frame.
			if (_standing == null || !_standing.activeInHierarchy)
				return;
			// Each billboard copies the camera's full rotation so it faces the screen. With no
			// camera, they return to identity.
			Quaternion facing = camera != null ? camera.transform.rotation : Quaternion.identity;
			for (int i = 0; i < _billboards.Count; i++)
			{
				if (_billboards[i] != null)
					_billboards[i].rotation = facing;
			}
			for (int i = 0; i < _animated.Count; i++)
				_animated[i].Key.sprite = _animated[i].Value.Tick(0, deltaTime);
		}

		/// <summary>Tấm nền dựng sẵn dưới dạng ảnh.</summary>
		public static Texture2D BakeTexture(MapDefinition map)
		{
			Pixels image = BakePixels(map);
			return image != null ? ArtLibrary.ToTexture(image, false) : null;
		}

		/// <summary>Tấm nền dưới dạng số màu; vẽ đường đi lên trên trước khi thành ảnh.</summary>
		public static Pixels BakePixels(MapDefinition map)
		{
			if (map == null || map.LayoutId <= 0)
				return null;
			MapLayout layout;
			Pixels unused;
			return Bake(map.LayoutId, out layout, out unused);
		}

		/// <summary>
		/// Returns null when the layout bytes are missing, parsing throws InvalidDataException, or
		/// there is neither painted ground nor a tileset. Other parse exceptions are not caught.
		/// groundOnly is a separate copy of the ground taken before sprites are drawn.
		/// </summary>
		private static Pixels Bake(int layoutId, out MapLayout layout, out Pixels groundOnly)
		{
			layout = null;
			groundOnly = null;
			byte[] bytes = ArtLibrary.MapLayout(layoutId);
			if (bytes == null)
				return null;
			try
			{
				layout = MapLayout.Parse(bytes);
			}
			catch (InvalidDataException e)
			{
				Debug.LogWarning("[Melbedor] bố cục " + layoutId + " hỏng: " + e.Message);
				return null;
			}

			Pixels image;
			Pixels painted = ArtLibrary.DecodePixels(ArtLibrary.MapGround(layoutId));
			if (painted != null)
			{
				// Ảnh vẽ tay đưa về 16 px mỗi ô, cùng mật độ với bộ ô.
				image = painted.Resampled(layout.Width * 16, layout.Height * 16);
				// Resampling to the same size serves as a copy, so groundOnly stays free of the
				// sprites drawn onto image below.
				groundOnly = image.Resampled(image.Width, image.Height);
			}
			else
			{
				Pixels tileset = BaseTileset(layout.TilesetId);
				if (tileset == null)
					return null;
				image = layout.BakeGround(tileset);
				// Baking twice gives groundOnly its own buffer for the same reason.
				groundOnly = layout.BakeGround(tileset);
			}

			// Trang trí: gốc ở giữa ô theo chiều ngang, đáy theo sàn.
			foreach (MapLayout.Decoration deco in layout.Decorations.OrderBy(d => d.Y))
			{
				SheetSource source = SheetSource.Load("Map/Decorate", deco.ImageId, deco.AnimId);
				if (source == null || source.Sheet.Animations.Count == 0)
					continue;
				SpriteSheet.Baked baked = source.Sheet.Bake(source.Sheet.FrameOf(0, 0), source.Image, source.Scale, 1d);
				// A decoration at X 2, Y 3 with origin (10, 30) lands at (32 + 8 − 10, 64 − 30) =
				// (30, 34), which puts its origin at the bottom centre of its tile.
				image.Blit(baked.Image, 0, 0, baked.Image.Width, baked.Image.Height,
					RegionTransform.Upright, deco.X * 16 + 8 - baked.OriginX,
					(deco.Y + 1) * 16 - baked.OriginY);
			}

			// Công trình đứng cắm đáy xuống sàn.
			foreach (MapLayout.Placed building in layout.Buildings.OrderBy(b => b.Y))
			{
				Pixels raw = AtBaseSize("Map/Building", building.ImageId,
					ArtLibrary.LoadPixels("Map/Building", building.ImageId));
				if (raw == null)
					continue;
				// baseH is the height after the transform, so the image's bottom edge sits on the
				// bottom of row Y. For example, a raw height of 40 at Y 3 puts the top at 64 − 40
				// = 24.
				int baseH = RegionTransform.SwapsAxes(building.Transform) ? raw.Width : raw.Height;
				image.Blit(raw, 0, 0, raw.Width, raw.Height, building.Transform,
					building.X * 16,
					(building.Y + 1) * 16 - baseH);
			}
			return image;
		}

		/// <summary>
		/// Keeps all objects and the layout id, so the next Show of the same layout only
		/// reactivates them.
		/// </summary>
		public void Hide()
		{
			if (_quad != null)
				_quad.SetActive(false);
			if (_standing != null)
				_standing.SetActive(false);
		}

		/// <summary>
		/// Destroys every object this view created, including the per-building textures. It resets
		/// the layout id to -1 so the next Show always rebuilds.
		/// </summary>
		private void Release()
		{
			if (_quad != null)
				Object.Destroy(_quad);
			if (_standing != null)
				Object.Destroy(_standing);
			if (_material != null)
				Object.Destroy(_material);
			if (_texture != null)
				Object.Destroy(_texture);
			if (_groundTexture != null)
				Object.Destroy(_groundTexture);
			if (_groundMesh != null)
				Object.Destroy(_groundMesh);
			_groundMesh = null;
			foreach (Texture2D owned in _ownedTextures)
			{
				if (owned != null)
					Object.Destroy(owned);
			}
			_ownedTextures.Clear();
			_billboards.Clear();
			_animated.Clear();
			_quad = null;
			_standing = null;
			_material = null;
			_texture = null;
			_groundTexture = null;
			_layoutId = -1;
		}

		public void Dispose()
		{
			Release();
		}

		/// <summary>
		/// Uses a tile mesh only when the loaded tileset differs in size from its entry in the size
		/// table. A missing entry, a missing image or a unit scale returns false, and the caller
		/// falls back to a textured quad. On success the mesh object takes the place of _quad, and
		/// its texture, material and mesh are stored for Release.
		/// </summary>
		private bool BuildTileGround(MapLayout layout, Transform root)
		{
			string id = layout.TilesetId.ToString();
			int baseWidth;
			int baseHeight;
			if (!ArtLibrary.Sizes("Map/Tileset").TryGet(id, out baseWidth, out baseHeight))
				return false;
			Pixels tileset = ArtLibrary.LoadPixels("Map/Tileset", layout.TilesetId);
			if (tileset == null)
				return false;
			ArtScale scale = ArtScale.Of(tileset.Width, tileset.Height, baseWidth, baseHeight);
			if (scale.IsOne)
				return false;
			GameObject ground = TileGround.Build(layout, tileset, scale, baseWidth, baseHeight, root,
				out _groundTexture, out _material, out _groundMesh);
			if (ground == null)
				return false;
			_quad = ground;
			return true;
		}

		// Nền vẽ tay: nạp thẳng PNG, giữ điểm ảnh gốc.
		private static Texture2D PaintedGround(int layoutId)
		{
			byte[] png = ArtLibrary.MapGround(layoutId);
			if (png == null)
				return null;
			// LoadImage replaces the 2×2 size and, given true, marks the texture non-readable
			// after upload. Mipmaps are requested so that trilinear filtering and the negative
			// bias have levels to use.
			var texture = new Texture2D(2, 2, TextureFormat.RGB24, true);
			if (!texture.LoadImage(png, true))
			{
				Object.Destroy(texture);
				return null;
			}
			texture.filterMode = FilterMode.Trilinear;
			texture.wrapMode = TextureWrapMode.Clamp;
			// Ưu tiên mức mịn cho nét vẽ khỏi nhòa lúc thu nhỏ.
			texture.mipMapBias = -0.75f;
			return texture;
		}

		private static Pixels BaseTileset(int tilesetId)
		{
			return AtBaseSize("Map/Tileset", tilesetId, ArtLibrary.LoadPixels("Map/Tileset", tilesetId));
		}

		// Đưa ảnh về đúng kích thước gốc ghi trong bảng cỡ.
		private static Pixels AtBaseSize(string folder, int id, Pixels image)
		{
			if (image == null)
				return null;
			int width;
			int height;
			if (!ArtLibrary.Sizes(folder).TryGet(id.ToString(), out width, out height))
				return image;
			return image.Width == width && image.Height == height
				? image
				: image.Resampled(width, height);
		}

		private int _layoutId = -1;
		/// <summary>
		/// Transforms that Animate turns toward the camera. The lists below hold the decoration
		/// renderers paired with their players, and the building textures that Release destroys.
		/// </summary>
		private readonly List<Transform> _billboards = new List<Transform>();
		private readonly List<KeyValuePair<SpriteRenderer, SheetPlayer>> _animated
			= new List<KeyValuePair<SpriteRenderer, SheetPlayer>>();
		private readonly List<Texture2D> _ownedTextures = new List<Texture2D>();
	}
}
