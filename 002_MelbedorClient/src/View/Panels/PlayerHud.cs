/*
 * Draws the always-visible player block at the top left of the safe area: a name plate with the
 * level and optional experience, a full-width HP bar, a shorter MP bar, and a downed line when the
 * player is dead. The layout comes from fixed constants. The height depends on the static
 * _secondRowShown, which only Draw sets, so Height, Bounds and NamePlateRect show the state from
 * the most recent Draw call, shared across all instances.
 */
using UnityEngine;
using TMPro;
using Melbedor.Client.View.Ugui.Hud;
using Melbedor.Client.View.Ugui.World;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.View.Panels
{
    // Khối thông tin hiển thị liên tục: tên màu vàng, thanh máu và thanh mana.
    public sealed class PlayerHud
    {
        public const float Width = 260f;

        private const float Pad = 6f;
        public const float Inset = Pad;
        private const float NameRow = 22f;
        private const float BarHeight = 14f;
        private const float BarGap = 3f;
        private const float BarTextMargin = 4f;
        private const float BarSlant = 8f;

        /// <summary>
        /// This field is static, so it is shared by every PlayerHud; Draw rewrites it on each call.
        /// </summary>
        private static bool _secondRowShown;                // dòng phụ có hiển thị hay không
        const float NameSize = 15f;
        const float LevelSize = 15f;
        const float BarTextSize = 11f;
        const float MpWidthRatio = 0.9f;

        private static readonly Color NameColor = new Color32(241, 169, 71, 255);
        private static readonly Color NamePlate = new Color(0.06f, 0.04f, 0.02f, 0.78f);
        private static readonly Color BarBack = new Color(0, 0, 0, 0.6f);
        private static readonly Color DeadTint = new Color(0.55f, 0.55f, 0.58f);
        private static readonly Rect Whole = new Rect(0, 0, 1, 1);

        public static float Height
        {
            get
            {
                // With the current constants this is 6 + 22 + 6 + (14 + 3) * 2 = 68; the downed
                // row raises it to 68 + 3 + 22 = 93.
                float h = Pad + NameRow + Pad + (BarHeight + BarGap) * 2;   // Name + HP + MP
                if (!_secondRowShown) return h;
                return h + BarGap + NameRow;               // thêm dòng ĐÃ GỤC
            }
        }


        public static Rect NamePlateRect(Rect safe)
        {
            Rect r = Bounds(safe);
            // Matches the plate rectangle that Draw paints, so callers can place or hit-test
            // things against the name plate.
            return new Rect(r.x + Pad, r.y + Pad - 1, r.width - Pad * 2, NameRow + 2);
        }

        // Khung của khối thông tin trong vùng an toàn.
        public static Rect Bounds(Rect safe)
        {
            // The block sits 2 pixels inside the safe area; its height follows the downed state.
            return new Rect(safe.x + 2, safe.y + 2, Width, Height);
        }

        public void Draw(WorldBand band, Rect safe, string name, int level, int hp, int maxHp, int mp, int maxMp, bool alive,
            float experience = -1f)
        {
            string death = alive ? "" : Loc.T("ĐÃ GỤC");
            // The flag is set before Bounds is called, so the height used in this call already
            // includes the downed row.
            _secondRowShown = death.Length > 0; // Hiện dòng ĐÃ GỤC khi gục.

            Rect b = Bounds(safe);
            float x = b.x + Pad, w = b.width - Pad * 2;
            float y = b.y + Pad;
            Color tint = alive ? Color.white : DeadTint;
            // A negative experience hides the percent; 0.456 becomes 45.6 with one decimal,
            // formatted in the current culture.
            string levelText = Loc.T("cấp ") + level + (experience >= 0f ? " · " + (experience * 100f).ToString("0.0") + "%" : "");
            // The measured width of the level text is reserved on the right so a long name is
            // clipped before it runs into it.
            float levelW = band.Width(levelText, NameSize) + Pad;

            // Tên
            band.Raw(new Rect(x, y - 1, w, NameRow + 2), UiGradient.FadeRightTexture, Whole, NamePlate);
            band.Text(new Rect(x + 4f, y, w - levelW - 4f, NameRow), name, NameSize,
                      alive ? NameColor : DeadTint, TextAlignmentOptions.TopLeft);
            band.Text(new Rect(x, y, w, NameRow), levelText, LevelSize, tint,
                      TextAlignmentOptions.TopRight);                   // THÔNG TIN CẤP LUÔN Ở ĐÂY

            y += NameRow + BarGap;

            // Giao diện thanh máu và thanh mana.
            DrawBar(band, new Rect(x, y, w, BarHeight), "HP", hp, maxHp, true, tint);
            y += BarHeight + BarGap;
            // The MP bar is drawn at 90% of the HP bar width; with w = 248 that is 223.2.
            DrawBar(band, new Rect(x, y, w * MpWidthRatio, BarHeight), "MP", mp, maxMp, false, tint);
            y += BarHeight + BarGap;

            if (death.Length > 0)
                band.Text(new Rect(x, y, w, NameRow), death, BarHeight, DeadTint, TextAlignmentOptions.TopLeft);
        }

        private static void DrawBar(WorldBand band, Rect rect, string label, int value, int max, bool isHp, Color tint)
        {
            // The background is multiplied by the tint, so a dead player's bars turn grey as well.
            HudPaint.SlantRight(band, rect, BarBack * tint, BarSlant);
            // The fill is skipped when max or value is 0 or below, which also avoids dividing by
            // zero.
            if (max > 0 && value > 0)
                HudPaint.SlantedBar(band, rect, (float)value / max, isHp, BarSlant, tint);

            // The text box extends 4 pixels above and below the bar and ends before the slanted
            // right edge, so the right-aligned numbers stay clear of the slant.
            Rect text = new Rect(rect.x + BarTextMargin, rect.y - BarTextMargin,
                                 rect.width - BarTextMargin * 2 - BarSlant, rect.height + BarTextMargin * 2); // Chữ hơi thụt vào, đừng sát mép.
            band.Text(text, label, BarTextSize, Color.white, TextAlignmentOptions.Left);
            band.Text(text, value + " / " + max, BarTextSize, Color.white, TextAlignmentOptions.Right);
        }
    }
}
