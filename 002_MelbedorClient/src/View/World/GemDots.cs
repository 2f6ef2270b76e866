using System;
using Melbedor.Shared.Protocol;
using UnityEngine;

namespace Melbedor.Client.View.World {
    /// <summary>
    /// KHẢM NGỌC ở Unity. Web dán ảnh PNG; Unity không có CSS, nên một hốc
    /// là một CHẤM MÀU TRÒN trên mảng 12 × 22 px: trống xám, tan vỡ lam,
    /// thành công tím, bạo kích ĐỎ. Cùng kích, cùng lưới 6 × 2,
    /// cùng chỗ — đổi công nghệ vẽ chứ không đổi cách xếp.
    /// </summary>
    public static class GemDots {
        /// <summary>12 hốc, đúng một tầm trang — khớp `ITEM_HOLES.length`
        /// ở web_melbedor/src/content/items.js.</summary>
        public const int Total = 12;
        /// <summary>Sáu hốc một hàng — khớp `.gems-row { flex-wrap: wrap }`
        /// trong web_melbedor/src/screens/InventoryScreen.jsx.</summary>
        public const int PerRow = 6;
        /// <summary>22 px như web (`.gem-dot { width: 22px; height: 22px }`).</summary>
        public const float Cell = 22f;
        /// <summary>
        /// Space between neighbouring cells. Height counts it once more per strip, so one row is 1
        /// × 24 + 2 = 26 px tall.
        /// </summary>
        public const float Gap = 2f;

        const int HoleBackground = 1;
        const int FlashAnimation = 4;
        /// <summary>
        /// 0.15 s per frame is about 6.7 frames a second for the flash loop.
        /// </summary>
        const float FlashSecondsPerFrame = 0.15f;

        /// <summary>Không có vòng tròn dựng sẵn, nên một chấm là một hình tròn
        /// tô. Tâm rõ, mép mờ một điểm ảnh.</summary>
        static Texture2D _disc;

        /// <summary>Cao của dải chấm ở đáy một bảng giữ chỗ. Số hàng ×
        /// (Cell + Gap) + Gap.</summary>
        public static float Height(sbyte[] holes) {
            int drilled = Drilled(holes);
            // No drilled holes means no strip at all, not an empty row of Gap height.
            if (drilled == 0) return 0;
            // This rounds up and caps at Total. 7 drilled gives (7 + 5) / 6 = 2 rows, so 2 × 24 +
            // 2 = 50 px; 20 drilled still gives 2 rows.
            int rows = (Mathf.Min(drilled, Total) + PerRow - 1) / PerRow;
            return rows * (Cell + Gap) + Gap;
        }

        /// <summary>Hốc đã khoan — hốc chưa khoan (-1) không tính.</summary>
        public static int Drilled(sbyte[] holes) {
            int count = 0;
            // Null counts as zero holes. Only -1 is undrilled; every other value counts, including
            // other negatives.
            if (holes != null)
                for (int i = 0; i < holes.Length; i++)
                    if (holes[i] != -1) count++;
            return count;
        }

        /// <summary>Vẽ các hốc đã khoan theo lưới trong <paramref name="area"/>
        /// bằng các frame của inlayui; thiếu sheet đó thì rớt về chấm màu.</summary>
        public static void Draw(Rect area, sbyte[] holes) {
            if (holes == null) return;
            var inlay = SheetSource.Load("Ui/InGame", "inlayui", "inlayui");
            var previous = GUI.color;
            // drilled positions only drilled holes, so undrilled ones leave no gap in the grid.
            // Drawing stops after Total, matching the cap in Height.
            for (int i = 0, drilled = 0; i < holes.Length && drilled < Total; i++) {
                if (holes[i] == -1) continue;
                // The 8th drilled hole (drilled = 7) sits in column 1, row 1, 24 px right and 24
                // px down.
                var dot = new Rect(
                    area.x + (drilled % PerRow) * (Cell + Gap),
                    area.y + (drilled / PerRow) * (Cell + Gap),
                    Cell, Cell);
                drilled++;
                if (inlay == null) {
                    GUI.color = ColorOf(holes[i]);
                    // A 12 px disc inset by (22 − 12) / 2 = 5 px sits centred in a 22 px cell.
                    GUI.DrawTexture(new Rect(dot.x + 5, dot.y + 5, 12, 12), Disc());
                } else {
                    // White keeps the caller's GUI.color from tinting the sprite.
                    GUI.color = Color.white;
                    // State shifts up by one to pick the animation. State 0 draws animation 1
                    // alone. Higher states draw animation 1 as backing, then animation state + 1
                    // on top. State 3 plays animation 4 instead of a still frame.
                    int level = holes[i] + 1;
                    if (level >= 2) DrawFrame(inlay, HoleBackground, 0, dot);
                    if (level == 4) {
                        int len = inlay.Sheet.Animations[FlashAnimation].FrameCount;
                        // Unscaled time keeps the flash looping while timeScale is 0. Max(1, len)
                        // keeps an animation with no frames from dividing by zero.
                        DrawFrame(inlay, FlashAnimation, (int)(Time.unscaledTime / FlashSecondsPerFrame) % Mathf.Max(1, len), dot);
                    } else DrawFrame(inlay, level, 0, dot);
                }
            }
            // Restoring the colour keeps later IMGUI calls untinted.
            GUI.color = previous;
        }

        /// <summary>MỘT hốc cho Lắp ngọc, vẽ trong ô người gọi đã tính sẵn.
        /// Cùng frame, cùng chấm dự phòng như <see cref="Draw"/>.</summary>
        public static void DrawHole(Rect cell, sbyte level) {
            var inlay = SheetSource.Load("Ui/InGame", "inlayui", "inlayui");
            var previous = GUI.color;
            if (inlay == null) {
                GUI.color = ColorOf(level);
                // The disc is 55% of the cell, so a 22 px cell gives about 12 px, as in Draw.
                float inner = cell.width * 0.55f;
                GUI.DrawTexture(new Rect(cell.center.x - inner * 0.5f,
                    cell.center.y - inner * 0.5f, inner, inner), Disc());
            } else {
                GUI.color = Color.white;
                int frame = level + 1;
                if (frame >= 2) DrawFrame(inlay, HoleBackground, 0, cell);
                if (frame == 4) {
                    int len = inlay.Sheet.Animations[FlashAnimation].FrameCount;
                    DrawFrame(inlay, FlashAnimation, (int)(Time.unscaledTime / FlashSecondsPerFrame) % Mathf.Max(1, len), cell);
                }
                else DrawFrame(inlay, frame, 0, cell);
            }
            GUI.color = previous;
        }

        /// <summary>MỘT frame của inlayui, pivot đặt ở tâm ô. Pivot trong
        /// `inlayui.json` tính y từ ĐÁY frame lên, còn Rect y xuống từ đỉnh.</summary>
        static void DrawFrame(SheetSource sheet, int animation, int frame, Rect cell) {
            // An animation index outside the sheet draws nothing.
            if (animation < 0 || animation >= sheet.Sheet.Animations.Count) return;
            var sprite = sheet.Frame(sheet.Sheet.FrameOf(animation, frame));
            if (sprite == null) return;
            var part = sprite.rect;
            // At a 22 px cell, one sprite unit maps to 16 screen px. With pixelsPerUnit 16 the
            // frame draws at its own pixel size, and a 44 px cell doubles it.
            float scale = cell.width / Cell * 16f / sprite.pixelsPerUnit;
            var pivot = sprite.pivot;
            // Pivot y counts up from the frame's bottom, so the top edge is center.y − (height −
            // pivot.y) × scale.
            var at = new Rect(cell.center.x - pivot.x * scale,
                cell.center.y - (part.height - pivot.y) * scale,
                part.width * scale, part.height * scale);
            // Frame lọt ra ngoài ô thì thu nhỏ cho vừa và đặt giữa ô.
            if (at.width > cell.width || at.height > cell.height || !cell.Contains(at.min) || !cell.Contains(at.max)) {
                // This only shrinks, never enlarges, and keeps the aspect ratio. Recentring drops
                // the pivot offset.
                float fit = Mathf.Min(1f, Mathf.Min(cell.width / at.width, cell.height / at.height));
                at = new Rect(0, 0, at.width * fit, at.height * fit) { center = cell.center };
            }
            GUI.DrawTexture(at, sprite.texture);
        }

        /// <summary>Màu chấm dự phòng theo trạng thái hốc.</summary>
        public static Color ColorOf(sbyte level) {
            // Any value other than 1, 2 or 3, including -1 and 0, gets the grey Empty colour.
            if (level == 3) return Flash;
            if (level == 2) return Success;
            if (level == 1) return Chipped;
            return Empty;
        }

        /// <summary>Hình tròn trắng 16 × 16, mép mờ một điểm ảnh.</summary>
        static Texture2D Disc() {
            if (_disc != null) return _disc;
            // The disc is built once on first use and reused from _disc afterwards.
            var t = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            // Bilinear keeps the scaled disc smooth. Clamp stops edge pixels wrapping onto the
            // opposite side.
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            // 7.5 is the midpoint of 16 pixels, between pixels 7 and 8.
            float cx = 7.5f, cy = 7.5f;
            for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++) {
                float dx = x - cx, dy = y - cy;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                // Alpha is 8 − d, clamped, so it is opaque within radius 7 and clear beyond 8; d =
                // 7.5 gives 0.5.
                float a = Mathf.Clamp01(7.5f - d + 0.5f);
                t.SetPixel(x, y, new Color(1, 1, 1, a));
            }
            t.Apply();
            _disc = t;
            return t;
        }

        static readonly Color Flash = new Color(0.95f, 0.25f, 0.25f);
        static readonly Color Success = new Color(0.65f, 0.35f, 0.95f);
        static readonly Color Chipped = new Color(0.3f, 0.55f, 1f);
        static readonly Color Empty = new Color(0.55f, 0.55f, 0.58f);
    }
}
