using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.Ugui.Hud;
using Melbedor.Client.View.Ugui.World;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Social;

namespace Melbedor.Client.View.Social
{
    /// <summary>Bảng tổ đội gọn trên HUD. <see cref="Bottom"/> là mép dưới của khung.</summary>
    public sealed class PartyHud
    {
        /// <summary>Hàng vừa bấm — để mở menu đúng người; lần bấm sau ghi đè.</summary>
        string _pressedName = "";
        /// <summary>
        /// Press writes _pressedName, _pressedRank and _pressedRow together, all from the same row
        /// index.
        /// </summary>
        PartyRank _pressedRank;
        Rect _pressedRow;
        bool _headerPressed;

        /// <summary>Mã thao tác: 0 là tiêu đề, 1 là nút đóng/mở, 2 là nút theo dõi; hàng i là 10+i.</summary>
        private const int HeaderCode = 0;
        private const int FoldCode = 1;
        private const int FollowCode = 2;
        /// <summary>
        /// Row codes start at 10 so they never collide with the three fixed codes; row i maps to 10
        /// + i.
        /// </summary>
        private const int RowCode = 10;
        /// <summary>Đã thu gọn: khung chỉ còn hàng tiêu đề, không xếp UI vào phần thân.</summary>
        bool _collapsed;
        bool _followPressed;
        /// <summary>
        /// This is a one-shot read: it returns true once per press and then clears the flag.
        /// </summary>
        public bool TakeHeaderPressed()
        {
            if (!_headerPressed) return false;
            _headerPressed = false; // Tiêu thụ một lần
            return true;
        }

        /// <summary>Đóng/mở — để biết còn cần <see cref="Bottom"/> hay không.</summary>
        public bool Collapsed => _collapsed;

        /// <summary>Ô đóng/mở ở lề phải của hàng tiêu đề.</summary>
        static Rect CollapseButton(Rect header)
        {
            float s = header.height;
            // The button is a square of header height plus 2, flush with the right edge. A header
            // ending at x 200 with height 18 gives x 180 and width 20.
            return new Rect(header.xMax - s - 2f, header.y, s + 2f, header.height);
        }

        /// <summary>Hàng thành viên vừa bấm: tên, chức và ô của hàng để neo menu; đọc một lần.</summary>
        public bool TakePressed(out string name, out PartyRank rank, out Rect anchor)
        {
            name = _pressedName; rank = _pressedRank; anchor = _pressedRow;
            _pressedName = "";
            return name.Length > 0;
        }

        /// <summary>Bạn vừa bấm nút theo dõi đội trưởng.</summary>
        public bool TakeFollowPressed()
        {
            if (!_followPressed) return false;
            _followPressed = false;
            return true;
        }

        /// <summary>Nút theo dõi chỉ hiện cho thành viên không phải đội trưởng.</summary>
        public static bool CanFollow(SocialState social, string myName)
        {
            if (social == null || !social.InParty) return false;
            // Only the first entry with my name decides; if my name is not in the party, following
            // is off.
            for (int i = 0; i < social.Party.Count; i++) if (social.Party[i].Name == myName) return social.Party[i].Rank != PartyRank.Leader;
            return false;
        }

        /// <summary>Bạn có đặt con trỏ lên khung này? Đóng thì ngoài hàng tiêu đề ra chuột trỏ thẳng xuống
        /// map bên dưới; mở thì phần thân đọc được tới mép dưới.</summary>
        public bool Contains(Vector2 point, SocialState social, string myName, Rect safe, int playerLines)
        {
            if (social == null || !social.InParty) return false;
            // This fills _hitTest, not _mates, so hit testing between draws leaves alone the list
            // that row codes index into.
            social.MatesInto(_hitTest, myName);
            if (HudLayout.PartyHeader(safe, playerLines).Contains(point)) return true;
            // When collapsed, only the header catches the pointer.
            if (_collapsed) return false;
            for (int i = 0; i < _hitTest.Count; i++) if (HudLayout.PartyRow(safe, playerLines, i).Contains(point)) return true;
            if (CanFollow(social, myName) && _hitTest.Count > 0) return HudLayout.PartyFollowButton(safe, playerLines, _hitTest.Count).Contains(point);
            return false;
        }
        private readonly List<PartyMemberView> _mates = new List<PartyMemberView>();
        private readonly List<PartyMemberView> _hitTest = new List<PartyMemberView>();

        private readonly List<Rect> _rows = new List<Rect>();
        private WorldBand _back;
        private WorldBand _front;
        private UiHits _hits;
        /// <summary>Mép dưới của khung (cả nút theo dõi); khi đã thu gọn thì chỉ còn dòng tiêu đề.
        /// Bằng 0 khi không vẽ.</summary>
        public float Bottom { get; private set; }

        public void Build(Transform parent)
        {
            RectTransform root = UiPlace.Child(parent, "PartyHud");
            _back = new WorldBand(UiPlace.Child(root, "Back"));
            _front = new WorldBand(UiPlace.Child(root, "Front"));
            _hits = new UiHits(root, "Hits", Press);
        }

        void Press(int code)
        {
            if (code == HeaderCode) { _headerPressed = true; return; }
            if (code == FoldCode) { _collapsed = !_collapsed; return; } // Chỉ chuyển mở/đóng, không phá đội
            if (code == FollowCode) { _followPressed = true; return; }
            // Codes past the current mate list are ignored. Name, rank and row are all taken from
            // the same index.
            int at = code - RowCode; if (at < 0 || at >= _mates.Count) return; // Đúng ô của hàng vừa vẽ
            _pressedName = _mates[at].Name; _pressedRank = _mates[at].Rank; _pressedRow = _rows[at];
        }

        public void Tick(bool visible, SocialState social, string myName, Rect safe, int playerLines, bool following, string followNote)
        {
            _back.Begin(); _front.Begin(); _hits.Begin();
            // Begin and End run every tick, visible or not. A hidden tick only skips Draw and sets
            // Bottom to 0.
            if (visible) Draw(social, myName, safe, playerLines, following, followNote); else Bottom = 0f;
            _back.End(); _front.End(); _hits.End();
        }

        private void Draw(SocialState social, string myName, Rect safe, int playerLines, bool following, string followNote)
        {
            // Bottom is reset first so every early return below reports no frame.
            Bottom = 0f;
            if (social == null || !social.InParty) return;
            social.MatesInto(_mates, myName);
            if (_mates.Count == 0) return;
            Rect header = HudLayout.PartyHeader(safe, playerLines);
            // Bottom của khung gồm cả nút theo dõi, hoặc chỉ còn tiêu đề khi đã đóng.
            Bottom = _collapsed ? header.yMax : HudLayout.PartyFollowButton(safe, playerLines, _mates.Count).yMax;
            _back.Sliced(header, UiSprites.Box, Color.white);
            Rect collapse = CollapseButton(header);
            // The count shown is the listed mates plus one, so 3 rows read as 4/10.
            _front.Text(new Rect(header.x + 4f, header.y, header.width - collapse.width - 8f, header.height),
                Loc.T("Tổ đội  ") + (_mates.Count + 1) + "/" + 10 + "  ▸", FontSize, HudPaint.SkinText, TextAlignmentOptions.TopLeft);
            _front.Text(collapse, _collapsed ? "▾" : "▴", FontSize, HudPaint.SkinText, TextAlignmentOptions.Center);
            _hits.Add(header, HeaderCode);
            _hits.Add(collapse, FoldCode);
            // Rows are rebuilt on each draw and stay empty while collapsed, so no row codes are
            // registered then.
            _rows.Clear();
            if (_collapsed) return;
            for (int i = 0; i < _mates.Count; i++)
            {
                PartyMemberView mate = _mates[i];
                Rect row = HudLayout.PartyRow(safe, playerLines, i);
                _rows.Add(row);
                Color tint = mate.SameZone ? Color.white : AwayTint;
                _back.Sliced(row, UiSprites.Box, tint);
                _hits.Add(row, RowCode + i);
                // Tên + cấp; chức danh căn sát phải.
                const float innerPadding = 4f, nameHeight = 14f;
                // The name width leaves 26 px on the right for the rank glyph drawn at row.xMax -
                // 26.
                _front.Text(new Rect(row.x + innerPadding, row.y + 1f, row.width - innerPadding * 2f - 26f, nameHeight),
                    mate.Name + "  " + mate.Level, FontSize, HudPaint.SkinText * tint, TextAlignmentOptions.TopLeft);
                if (mate.Rank != PartyRank.Member)
                    _front.Text(new Rect(row.xMax - 26f, row.y + 1f, 24f, nameHeight), mate.Rank == PartyRank.Leader ? "★" : "✦",
                        FontSize, HudPaint.SkinText * tint, TextAlignmentOptions.TopRight);
                // The bars start 3 px below the 14 px name line: HP spans row.y+17 to +23, and MP
                // spans row.y+24 to +28.
                float barWidth = row.width - innerPadding * 2f, barTop = row.y + nameHeight + 3f;
                DrawBar(new Rect(row.x + innerPadding, barTop, barWidth, 6f), mate.Hp, mate.MaxHp, true, tint);
                DrawBar(new Rect(row.x + innerPadding, barTop + 7f, barWidth, 4f), mate.Mp, mate.MaxMp, false, tint);
            }
            // Nút theo dõi nằm dưới danh sách.
            if (CanFollow(social, myName)) DrawFollowButton(safe, playerLines, following, followNote);
        }

        /// <summary>Nút theo dõi đội trưởng, kèm ghi chú khi đang theo.</summary>
        private void DrawFollowButton(Rect safe, int playerLines, bool following, string note)
        {
            Rect rect = HudLayout.PartyFollowButton(safe, playerLines, _mates.Count);
            string label = following ? Loc.T("✔ Theo đội trưởng") + (note.Length > 0 ? " · " + note : "") : Loc.T("Theo đội trưởng");
            Color tint = following ? FollowOnTint : Color.white;
            _back.Sliced(rect, UiSprites.Button, tint);
            _front.Text(new Rect(rect.x + 2f, rect.y + 1f, rect.width - 4f, rect.height - 2f), label, FontSize, UiSkin.CreamText * tint, TextAlignmentOptions.Center);
            _hits.Add(rect, FollowCode);
        }

        private void DrawBar(Rect rect, int value, int max, bool isHp, Color tint)
        {
            _front.Fill(rect, BarBack);
            // The fill is skipped when max is 0, so there is no division by zero, and when value
            // is 0 or less. For example, 30 of 120 fills a quarter.
            if (max > 0 && value > 0)
                HudPaint.Gradient(_front, rect, (float)value / max, isHp ? UiGradient.HpTexture : UiGradient.MpTexture, tint);
        }

        private static readonly Color BarBack = new Color(0f, 0f, 0f, 0.55f);
        /// <summary>Mờ đi ở thành viên khu khác.</summary>
        private static readonly Color AwayTint = new Color(1f, 1f, 1f, 0.45f);
        private static readonly float FontSize = Mathf.Round(14f);
        /// <summary>Trạng thái bật của nút theo dõi — xanh lá.</summary>
        private static readonly Color FollowOnTint = new Color(0.55f, 1f, 0.55f);
    }
}
