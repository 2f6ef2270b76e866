using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    // Wooden scroll frame: parchment body, timber rods above and below, trim at the sides.
    public static class UiScroll
    {
        const int RodCap = 9;
        const float RodScale = 2f;
        const float RodOut = 16f;
        const float TrimScale = 1.5f;
        const float MotifScale = 2f;
        const float MotifGap = 14f;
        const float TopLift = 6f;
        const float BottomHang = 12f;
        public const float BelowBox = 16f;

        // Loaded straight from the bundled login art.
        static Texture2D _parts;
        static Texture2D _motif;
        static bool _looked;

        /// <summary>
        /// Draws the scroll around <paramref name="box"/>, with the title on the paper under the
        /// top rod when one is given. True when the paper was drawn, so the caller uses the paper
        /// skin and ink colours; false when the login art is missing and the dark frame stands in.
        /// </summary>
        public static bool Paint(Rect box, string title)
        {
            if (!Art())
            {
                UiFrame.PaintDark(box, title);
                return false;
            }
            float trimWidth = Trim.width * TrimScale;
            float topHeight = RodTop.height * RodScale;
            float bottomHeight = RodBottom.height * RodScale;
            if (Event.current.type == EventType.Repaint)
            {
                // Parchment inside a one-unit edge.
                UiShape.Rounded(box, Edge, Vector4.zero);
                var paper = new Rect(box.x + 1f, box.y + 1f, box.width - 2f, box.height - 2f);
                UiShape.Rounded(paper, Paper, Vector4.zero);
                // Trim down both sides, the right one mirrored.
                GUI.DrawTextureWithTexCoords(new Rect(box.x, box.y, trimWidth, box.height), _parts, Coords(Trim, false));
                GUI.DrawTextureWithTexCoords(new Rect(box.xMax - trimWidth, box.y, trimWidth, box.height), _parts, Coords(Trim, true));
                DrawMotifs(paper, trimWidth);
                // The rods reach RodOut past each side. The top one sits TopLift above the box;
                // the bottom one starts BottomHang above its foot and ends BelowBox under it
                // (28 - 12 = 16), where callers start the row below the scroll.
                DrawRod(new Rect(box.x - RodOut, box.y - TopLift, box.width + RodOut * 2f, topHeight), RodTop);
                DrawRod(new Rect(box.x - RodOut, box.yMax - BottomHang, box.width + RodOut * 2f, bottomHeight), RodBottom);
            }
            if (string.IsNullOrEmpty(title))
                return true;
            // The title sits on the paper between the top rod and the first row, which callers
            // start 51 units down.
            float top = box.y + topHeight - TopLift;
            var prev = GUI.color;
            GUI.color = new Color(Edge.r, Edge.g, Edge.b, prev.a);
            GUI.Label(new Rect(box.x + trimWidth, top, box.width - trimWidth * 2f, 45f - (top - box.y)), title, TitleStyle());
            GUI.color = prev;
            return true;
        }

        static bool Art()
        {
            // Looked up once only. If the art is missing, it is not looked for again.
            if (!_looked)
            {
                _looked = true;
                Sprite parts = ArtLibrary.Bundled("Ui/Login", "system");
                Sprite motif = ArtLibrary.Bundled("Ui/Login", "mb_0");
                _parts = parts != null ? parts.texture : null;
                _motif = motif != null ? motif.texture : null;
            }
            return _parts != null;
        }

        // Border motif near the top and bottom of the paper, scaled to fit between
        // the side trims.
        static void DrawMotifs(Rect paper, float trimWidth)
        {
            if (_motif == null)
                return;
            // Room between the side trims less 8 units; scale is capped at 2. Paper 400 wide, trim
            // 12 and motif 100 gives budget 368, scale 2 and width 200.
            float budget = paper.width - trimWidth * 2f - 8f;
            float scale = Mathf.Min(MotifScale, budget / _motif.width);
            float w = _motif.width * scale;
            float h = _motif.height * scale;
            // Top motif needs h + 28 of paper height; the bottom copy needs h * 2 + 42.
            if (w <= 0f || paper.height < h + 28f)
                return;
            // Top edge first; the bottom copy is flipped vertically.
            float x = paper.center.x - w * 0.5f;
            GUI.DrawTexture(new Rect(x, paper.y + MotifGap, w, h), _motif);
            if (paper.height < h * 2f + 42f)
                return;
            GUI.DrawTextureWithTexCoords(new Rect(x, paper.yMax - MotifGap - h, w, h), _motif,
                new Rect(0f, 1f, 1f, -1f));
        }

        /// <summary>
        /// Pixel rectangles in the parts sheet, counted from its top edge.
        /// </summary>
        static readonly RectInt RodTop = new RectInt(0, 1, 93, 12);
        static readonly RectInt RodBottom = new RectInt(0, 49, 95, 14);
        static readonly RectInt Trim = new RectInt(95, 0, 8, 48);
        static readonly Color Paper = new Color32(227, 202, 164, 255);

        static void DrawRod(Rect rect, RectInt piece)
        {
            const float end = 18f;
            // Three-slice rod: 9-pixel caps drawn 18 units wide and an untouched middle stretched
            // between them. The rect must be at least 36 wide.
            RectInt left = new RectInt(piece.x, piece.y, RodCap, piece.height);
            RectInt middle = new RectInt(piece.x + RodCap, piece.y, piece.width - 2 * RodCap, piece.height);
            RectInt right = new RectInt(piece.xMax - RodCap, piece.y, RodCap, piece.height);
            GUI.DrawTextureWithTexCoords(new Rect(rect.x, rect.y, end, rect.height), _parts, Coords(left, false));
            GUI.DrawTextureWithTexCoords(new Rect(rect.x + end, rect.y, rect.width - end * 2f, rect.height),
                _parts, Coords(middle, false));
            GUI.DrawTextureWithTexCoords(new Rect(rect.xMax - end, rect.y, end, rect.height), _parts, Coords(right, false));
        }

        static Rect Coords(RectInt piece, bool mirrored)
        {
            var w = (float)_parts.width;
            var h = (float)_parts.height;
            // Turns a top-down pixel rect into bottom-up texture coordinates. On a 128-high sheet,
            // a piece at y 49, 14 high, starts at v = 1 - 63/128.
            var rect = new Rect(piece.x / w, 1f - piece.yMax / h, piece.width / w, piece.height / h);
            if (!mirrored)
                return rect;
            // Mirroring starts at the right edge with a negative width, flipping the piece
            // sideways.
            return new Rect(rect.xMax, rect.y, -rect.width, rect.height);
        }

        static readonly Color Edge = new Color32(102, 34, 21, 255);

        static GUIStyle _title;

        static GUIStyle TitleStyle()
        {
            if (_title != null)
                return _title;
            _title = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                wordWrap = false,
                clipping = TextClipping.Clip
            };
            _title.padding = new RectOffset(0, 0, 0, 0);
            _title.normal.textColor = Color.white;
            return _title;
        }
    }
}
