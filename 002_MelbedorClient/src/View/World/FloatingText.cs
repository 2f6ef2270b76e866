using System.Collections.Generic;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Ugui.World;
using Melbedor.Shared.Localization;
using UnityEngine;

namespace Melbedor.Client.View.World
{
    /// <summary>Chữ bay trên đầu nhân vật.</summary>
    public sealed class FloatingText : ISessionScoped
    {
        /// <summary>Một dòng chữ đang chạy.</summary>
        private struct Entry
        {
            public Vector3 Where;
            public string Text;
            public Color Color;
            public float Until;
            public bool Big;
            public float OffsetX;
            public float OffsetY;
            public HitNumber Number;
            public int Value;
        }

        /// <summary>Thời gian hiển thị của mỗi dòng chữ, tính bằng giây.</summary>
        private const float Life = 1.2f;

        /// <summary>Khoảng đi lên từ chỗ bật ra đến lúc tan.</summary>
        private const float Rise = 38f;

        /// <summary>Số dòng đồng thời đang chạy tối đa.</summary>
        private const int Cap = 24;

        /// <summary>Chiều cao chữ số sát thương gây ra.</summary>
        private const float DealtHeight = 28f;

        /// <summary>Hệ số phóng to con số khi chí mạng.</summary>
        private const float CriticalScale = 1.35f;

        /// <summary>Chiều cao chữ số sát thương bản thân nhận.</summary>
        private const float TakenHeight = 26f;

        /// <summary>Chiều cao chữ số hồi máu.</summary>
        private const float HealedHeight = 24f;

        /// <summary>Chỉ số hoạt ảnh dấu cộng trong phông số.</summary>
        private const int PlusGlyph = 10;

        /// <summary>Cỡ phông nhãn bạo kích.</summary>
        private const float CriticalLabelSize = 16f;

        /// <summary>Cỡ phông chữ bay thường.</summary>
        private const float NormalSize = 17f;

        /// <summary>Cỡ phông chữ bay lớn.</summary>
        private const float BigSize = 20.400002f;

        /// <summary>Thêm một dòng chữ bay tại điểm cho trước.</summary>
        public void Add(Vector3 where, string text, Color color, float now, bool big = false, float offsetX = 0f, float offsetY = 0f)
        {
            if (string.IsNullOrEmpty(text)) return;
            // At the cap the oldest entry is dropped, so new text always appears.
            if (_entries.Count >= Cap) _entries.RemoveAt(0);
            _entries.Add(new Entry { Where = where, Text = text, Color = color, Until = now + Life, Big = big, OffsetX = offsetX, OffsetY = offsetY });
        }

        /// <summary>Thêm một con số bay, vẽ bằng phông số dạng hình nếu có, không thì bằng chữ thường.</summary>
        public void AddNumber(Vector3 where, HitNumber kind, int value, float now, bool critical = false, float offsetX = 0f)
        {
            // Zero or negative values and HitNumber.Nothing add nothing.
            if (kind == HitNumber.None || value <= 0) return;
            if (_entries.Count >= Cap) _entries.RemoveAt(0);
            // The sign only shows in the fallback text. The digit sheet draws a plus glyph for
            // healing only and never a minus.
            string sign = kind == HitNumber.Healed ? "+" : kind == HitNumber.Taken ? "-" : "";
            // The gold colour applies only to critical dealt numbers, but Big is set for a
            // critical of any kind.
            _entries.Add(new Entry { Where = where, Text = sign + Money.Format(value), Color = critical && kind == HitNumber.Dealt ? new Color(1f, 0.72f, 0.15f) : FallbackColor(kind), Until = now + Life, Big = critical, OffsetX = offsetX, Number = kind, Value = value });
        }

        /// <summary>Vẽ con số bằng phông số dạng hình. Trả về <c>false</c> khi không dùng được phông này để vẽ bằng chữ thường.</summary>
        private static bool DrawDigits(Entry entry, float centreX, float baseline, float age, float alpha, WorldBand band)
        {
            HitNumber number = entry.Number;
            string sheet;
            float baseHeight;
            float slot;
            if (number == HitNumber.Taken)
            {
                sheet = "rnum";
                baseHeight = TakenHeight;
                slot = 0.9411765f;
            }
            else if (number == HitNumber.Healed)
            {
                sheet = "gnum";
                baseHeight = HealedHeight;
                slot = 1.0909091f;
            }
            else
            {
                sheet = "ynum";
                baseHeight = DealtHeight;
                slot = 0.9047619f;
            }

            if (entry.Big) baseHeight *= CriticalScale;
            SheetSource font = SheetSource.Load("Ui/InGame", sheet, sheet);
            // Digits 0 to 9 need at least 10 animations. The plus glyph at index 10 is drawn only
            // when the sheet has more than 10.
            if (font == null || font.AnimationCount < PlusGlyph) return false;

            // A critical starts at 1.3 times the size and shrinks to normal over the first 12% of
            // its life. Example: at age 0.06 it is 1.15 times.
            if (entry.Big) baseHeight *= Mathf.Lerp(1.3f, 1f, Mathf.Clamp01(age / 0.12f));
            string digits = entry.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            bool cross = entry.Number == HitNumber.Healed && font.AnimationCount > PlusGlyph;
            float advance = baseHeight * slot;
            int glyphs = digits.Length + (cross ? 1 : 0);
            // The row is centred on centreX. Example: three dealt digits at height 28 give an
            // advance of about 25.3, so the pen starts about 38 left of centre.
            float pen = centreX - glyphs * advance * 0.5f;
            Color tint = new Color(1f, 1f, 1f, alpha);
            if (cross)
            {
                DrawGlyph(font, PlusGlyph, pen, baseline, baseHeight, advance, tint, band);
                pen += advance;
            }
            for (int i = 0; i < digits.Length; i++)
            {
                // Value is positive, so every character is a digit, and subtracting '0' gives
                // animation 0 to 9.
                DrawGlyph(font, digits[i] - '0', pen, baseline, baseHeight, advance, tint, band);
                pen += advance;
            }

            if (entry.Big)
            {
                Color gold = CriticalLabel;
                gold.a = alpha;
                band.Text(new Rect(centreX - 80f, baseline - baseHeight - 22f, 160f, 22f), Loc.T("Bạo kích"), CriticalLabelSize, gold, TMPro.TextAlignmentOptions.Bottom);
            }
            return true;
        }

        /// <summary>Vẽ một ký tự của phông số theo chiều cao cho trước, canh giữa trong ô rộng <paramref name="advance"/>.</summary>
        private static void DrawGlyph(SheetSource sheet, int animation, float x, float baseline, float height, float advance, Color tint, WorldBand band)
        {
            if (animation < 0 || animation >= sheet.AnimationCount) return;
            Sprite glyph = sheet.Frame(sheet.Sheet.FrameOf(animation, 0));
            if (glyph == null) return;
            float perPoint = CriticalLabelSize / glyph.pixelsPerUnit;
            float glyphWidth = glyph.rect.width * perPoint;
            float glyphHeight = glyph.rect.height * perPoint;
            // Heights are scaled against digit 0 of the same sheet, so the points-per-pixel factor
            // cancels and every digit shares one target height.
            float scale = height / Mathf.Max(1f, ReferenceHeight(sheet));
            float width = glyphWidth * scale;
            float h = glyphHeight * scale;
            band.Image(new Rect(x + (advance - width) * 0.5f, baseline - h, width, h), glyph, tint);
        }

        private static float ReferenceHeight(SheetSource sheet)
        {
            Sprite reference = sheet.Frame(sheet.Sheet.FrameOf(0, 0));
            return reference == null ? 1f : reference.rect.height * CriticalLabelSize / reference.pixelsPerUnit;
        }

        private static Color FallbackColor(HitNumber kind)
        {
            if (kind == HitNumber.Taken) return new Color(1f, 0.38f, 0.33f);
            if (kind == HitNumber.Healed) return new Color(0.45f, 0.95f, 0.5f);
            return new Color(1f, 0.97f, 0.9f);
        }

        /// <summary>Màu chữ vàng cho nhãn bạo kích phía trên những con số.</summary>
        private static readonly Color CriticalLabel = new Color(1f, 0.6f, 0.1f);

        /// <summary>Vẽ các dòng đang chạy rồi bỏ dòng hết hạn.</summary>
        public void Draw(Camera camera, float now, WorldBand band)
        {
            if (camera == null) return;
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                // Removal runs backwards so the remaining indices stay valid.
                if (_entries[i].Until <= now) _entries.RemoveAt(i);
            }

            for (int i = 0; i < _entries.Count; i++)
            {
                Entry entry = _entries[i];
                float age = 1f - Mathf.Clamp01((entry.Until - now) / Life);
                Vector3 screen = WorldCamera.ToScreen(camera, entry.Where);
                // Points behind the camera are skipped rather than mirrored onto the screen.
                if (screen.z <= 0f) continue;
                // Screen y counts up from the bottom and GUI y counts down from the top, hence the
                // flip.
                Vector2 ui = UiScale.ToGui(new Vector2(screen.x, Screen.height - screen.y));
                Color color = entry.Color;
                // Alpha stays at 1 for the first half of the life and then fades linearly.
                // Example: age 0.75 gives 0.5.
                color.a = Mathf.Clamp01((1f - age) * 2f);

                if (entry.Number != HitNumber.None)
                {
                    // The baseline climbs up to Rise (38) over the full life.
                    float top = ui.y - age * Rise + entry.OffsetY;
                    if (DrawDigits(entry, ui.x + entry.OffsetX, top, age, color.a, band)) continue;
                }

                float height = entry.Big ? 32f : TakenHeight;
                Rect rect = new Rect(ui.x - 110f + entry.OffsetX, ui.y - age * Rise - height * 0.5f + entry.OffsetY, 220f, height);
                // Big fallback text shrinks from 25.4 to 20.4 over the first 12% of its life,
                // rounded to whole sizes.
                float size = entry.Big ? Mathf.Round(Mathf.Lerp(25.400002f, BigSize, Mathf.Clamp01(age / 0.12f))) : NormalSize;
                band.Text(rect, entry.Text, size, color, TMPro.TextAlignmentOptions.Center);
            }
        }

        /// <summary>Xóa toàn bộ chữ bay còn lại.</summary>
        public void Clear() => _entries.Clear();

        public void ResetForNewSession() => Clear();

        private readonly List<Entry> _entries = new List<Entry>(Cap);
    }
}
