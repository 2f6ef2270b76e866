using UnityEngine;
using UnityEngine.UI;
using Melbedor.Client.View.World;

namespace Melbedor.Client.View.World
{
    /// <summary>
    /// Khung hình thế giới vẽ ở độ phân giải giảm: camera thế giới vẽ vào `RenderTexture`, một
    /// `RawImage` phủ màn hình hiện lại nó. Chỉ thế giới bị co; thanh, hộp thoại và minimap vẽ
    /// thẳng ở độ phân giải cửa sổ. RenderTexture lọc point.
    ///
    /// Khi độ phân giải cửa sổ đổi (kéo giãn, xoay), RenderTexture được TẠO LẠI cho khớp ở lần
    /// <see cref="Tick"/> kế tiếp.
    /// </summary>
    public static class WorldCamera
    {
        /// <summary>
        /// 1 means off. While below 1, the world draws into _texture.
        /// </summary>
        public static float Scale { get; private set; } = 1f;

        static Camera _camera;
        static RenderTexture _texture;
        static RawImage _image;
        static Camera _display;

        /// <summary>Gọi một lần lúc dựng màn hình thế giới.</summary>
        public static void Attach(Camera camera, Transform parent, float scale)
        {
            _camera = camera;
            var root = new GameObject("World Image", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sits behind other overlay canvases, so bars and dialogs draw over the world image.
            canvas.sortingOrder = -100;
            var rect = new GameObject("Image", typeof(RectTransform));
            rect.transform.SetParent(root.transform, false);
            var layout = (RectTransform)rect.transform;
            layout.anchorMin = Vector2.zero;
            layout.anchorMax = Vector2.one;
            layout.offsetMin = Vector2.zero;
            layout.offsetMax = Vector2.zero;
            _image = rect.AddComponent<RawImage>();
            // Clicks pass through to the UI and to world picking.
            _image.raycastTarget = false;
            // Camera hiển thị không vẽ gì (cullingMask 0); chỉ bật khi đang giảm độ phân giải.
            var display = new GameObject("World Display Camera");
            display.transform.SetParent(parent, false);
            _display = display.AddComponent<Camera>();
            _display.cullingMask = 0;
            _display.clearFlags = CameraClearFlags.Nothing;
            // Ordered just before the world camera.
            _display.depth = camera.depth - 1f;
            _display.enabled = false;
            SetScale(scale);
        }

        /// <summary>Đặt mức giảm (0.25–1). Nhỏ hơn hẳn 0.25 là rất khó đọc, bỏ luôn cho đỡ mất công hỗ trợ.</summary>
        public static void SetScale(float scale)
        {
            // Before Attach this does nothing, and Scale keeps its value.
            if (_camera == null) return;
            // Example: 0.1 becomes 0.25, and 1 or more turns downscaling off.
            Scale = Mathf.Clamp(scale, 0.25f, 1f);
            bool on = Scale < 1f;
            _image.enabled = on;
            if (_display != null) _display.enabled = on;
            if (!on)
            {
                // The camera is detached before its texture is released.
                _camera.targetTexture = null;
                if (_texture != null)
                {
                    _texture.Release();
                    Object.Destroy(_texture);
                    _texture = null;
                }
                return;
            }
            // Creates the texture right away rather than waiting a frame.
            Tick();
        }

        /// <summary>Gọi một lần mỗi khung: tạo/tạo lại RenderTexture nếu cần — nếu không gọi, RenderTexture đã tạo tiếp tục dùng.</summary>
        public static void Tick()
        {
            if (_camera == null || Scale >= 1f) return;
            // Tự tạo lại RenderTexture khi độ phân giải cửa sổ đổi.
            int width = Mathf.Max(1, Mathf.RoundToInt(Screen.width * Scale));
            int height = Mathf.Max(1, Mathf.RoundToInt(Screen.height * Scale));
            // Example: 1920 × 1080 at 0.5 gives 960 × 540. An unchanged size keeps the existing
            // texture.
            if (_texture != null && _texture.width == width && _texture.height == height) return;
            if (_texture != null)
            {
                _camera.targetTexture = null;
                _texture.Release();
                Object.Destroy(_texture);
            }
            // 24-bit depth buffer. Point filtering keeps pixels hard-edged when stretched.
            _texture = new RenderTexture(width, height, 24)
            {
                name = "World (downscaled)",
                filterMode = FilterMode.Point
            };
            _texture.Create();
            _camera.targetTexture = _texture;
            _image.texture = _texture;
        }

        /// <summary>Chiếu toạ độ thế giới về pixel màn hình — đổi theo <see cref="Scale"/> khi bật giảm.</summary>
        public static Vector3 ToScreen(Camera camera, Vector3 world)
        {
            Vector3 point = camera.WorldToScreenPoint(world);
            if (camera == _camera && Scale < 1f)
            {
                // The world camera reports texture pixels, and dividing returns window pixels.
                // Example at 0.5: (480, 270) becomes (960, 540).
                point.x /= Scale;
                point.y /= Scale;
            }
            return point;
        }

        /// <summary>Dùng cho TIA NGƯỢC (chọn trên thế giới): đưa toạ độ màn hình về khung đang giảm chất lượng.</summary>
        public static Ray Ray(Camera camera, Vector2 screen)
        {
            // The reverse of ToScreen: window pixels become texture pixels.
            if (camera == _camera && Scale < 1f) screen *= Scale;
            return camera.ScreenPointToRay(screen);
        }
    }
}
