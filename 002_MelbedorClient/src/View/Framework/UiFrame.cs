using Melbedor.Shared.Localization;
using UnityEngine;

namespace Melbedor.Client.View.Framework;

/// <summary>Khung chuẩn của mọi bảng: nền giấy hoặc nền nâu tối, đầu bảng, tiêu đề, nút đóng.</summary>
public static class UiFrame
{
    /// <summary>Hằng số đo — giữ một nguồn để ảnh và bố cục cùng đổi.</summary>
    public const float Header = 39f;
    public const float Radius = 9f;
    public const float Side = 2f;
    public const float FooterMin = 18f;
    public const float Pad = 10f;
    public const float CloseSize = 28f;

    // ---- Nền giấy (ảnh bundle: Ui/Common ear) ------------
    private const float HeaderScale = 1.15f;                                            // ảnh đầu bảng to hơn 15%
    private const float EarOut = 17f;
    private const float EarLap = 8f;                                                    // hai ảnh đầu chồng lên dải giữa
    private const float BarTop = 1f;
    private const float PaperTop = 35f;                                                 // vùng đầu phía trên giấy
    private static UnityEngine.Texture2D _ear;
    private static bool _artLooked;

    /// <summary>Ảnh đầu bảng có trong bundle; false khi thiếu thì vẽ nền tối.</summary>
    private static bool PaperArt()
    {
        // The bundle is looked up once. A missing ear stays null, and every later call draws the
        // dark frame without retrying.
        if (!_artLooked)
        {
            _artLooked = true;
            var ear = ArtLibrary.Bundled("Ui/Common", "ear");
            _ear = ear != null ? ear.texture : null;
        }
        return _ear != null;
    }

    /// <summary>Khung cửa sổ chuẩn: nền giấy viền nhiều lớp + đầu bảng từ ảnh.</summary>
    public static void Paint(Rect box, string title = null, float footer = FooterMin)
    {
        if (!PaperArt()) { PaintDark(box, title, footer); return; }
        // Paper and header art draw only on Repaint, while the title label runs for every event.
        if (Event.current.type == EventType.Repaint)
        {
            var paper = new Rect(box.x, box.y + PaperTop, box.width, box.height - PaperTop);
            var corner = new Vector4(2, 2, 2, 2);
            // Each edge colour is inset one more pixel, so later rings cover earlier ones and
            // leave a 1 px band of each. The fill then starts PaperEdges.Length px in.
            for (int i = 0; i < PaperEdges.Length; i++)
                UiShape.Rounded(new Rect(paper.x + i, paper.y + i, paper.width - i * 2, paper.height - i * 2), PaperEdges[i], corner);
            float px = PaperEdges.Length;
            UiShape.Rounded(new Rect(paper.x + px, paper.y + px, paper.width - px * 2, paper.height - px * 2), PaperFill, Vector4.zero);
            float w = _ear.width * HeaderScale, h = _ear.height * HeaderScale;
            // The band is box.width minus 2 × EarOut, which leaves 17 px on each side for the
            // ears. The ears reach back EarLap px over the band.
            var band = new Rect(box.x + EarOut, box.y + BarTop, box.width - 34f, h);
            // Samples a sliver 0.01/w wide just inside the ear's right edge and stretches it
            // across the band. With w = 46, u starts at 45.5/46 ≈ 0.989.
            GUI.DrawTextureWithTexCoords(band, _ear, new Rect((w - 0.5f) / w, 0f, 0.01f / w, 1f));           // dải giữa kéo từ mép phải ảnh
            GUI.DrawTexture(new Rect(band.x - w + EarLap, band.y, w, h), _ear);                              // ảnh đầu bên trái
            // A negative width in the texture coordinates mirrors the ear, so the right end
            // matches the left.
            GUI.DrawTextureWithTexCoords(new Rect(band.xMax - EarLap, band.y, w, h), _ear, new Rect(1f, 0f, -1f, 1f));  // ảnh lật ngang bên phải
        }
        Title(box, title);
    }

    public static void PaintDark(Rect box, string title, float footer = FooterMin)
    {
        if (Event.current.type == EventType.Repaint)
        {
            // Footers under FooterMin are raised to it, as in Body, so the painted body and the
            // content rect agree.
            float fh = Mathf.Max(FooterMin, footer);                              // chừa chỗ cho hàng nút cuối bảng
            float bodyH = box.height - Header - fh;
            UiShape.Rounded(box, BodyFill, new Vector4(Radius, Radius, Radius, Radius));
            UiShape.Rounded(new Rect(box.x, box.y, box.width, Header), HeaderFill,
                new Vector4(Radius, Radius, 0, 0), Ramp(true));              // phần trên đặc → dần loãng xuống
            UiShape.Rounded(new Rect(box.x, box.yMax - fh, box.width, fh), HeaderFill,
                new Vector4(0, 0, Radius, Radius), Ramp(false));             // và ngược lại ở hàng nút cuối
            // bodyH is zero or less when the box is no taller than header plus footer. The card
            // and side seams are then skipped.
            if (bodyH > 0f)
            {
                float top = box.y + Header;
                // The card runs past the body into the footer by min(fh − CardInset − 2, Pad).
                // With fh = 18 that is min(12, 10) = 10.
                Card(new Rect(box.x + CardInset, top + 1f, box.width - CardInset * 2f, bodyH + Mathf.Min(fh - CardInset - 2f, UiFrame.Pad)));
                var seam = new Color(HeaderFill.r, HeaderFill.g, HeaderFill.b, 0.55f);
                UiShape.Rounded(new Rect(box.x, top, Side, bodyH), seam, Vector4.zero);        // viền hai bên
                UiShape.Rounded(new Rect(box.xMax - Side, top, Side, bodyH), seam, Vector4.zero);
            }
        }
        if (string.IsNullOrEmpty(title)) return;
        float ix = 42f;                                                           // né nút đóng 28px bên phải
        var prev = GUI.color;
        // The caller's alpha is multiplied in, so fading the whole panel fades the title too.
        GUI.color = new Color(TitleColor.r, TitleColor.g, TitleColor.b, TitleColor.a * prev.a);
        GUI.Label(new Rect(box.x + ix, box.y, box.width - ix * 2, Header), title, TitleStyle());
        GUI.color = prev;
    }

    /// <summary>Chữ tiêu đề trên dải đầu của nền giấy.</summary>
    public static void Title(Rect box, string title)
    {
        if (string.IsNullOrEmpty(title)) return;
        float ix = 63f;
        var prev = GUI.color;
        GUI.color = new Color(UiInk.Text.r, UiInk.Text.g, UiInk.Text.b, prev.a);
        GUI.Label(new Rect(box.x + ix, box.y + BarTop + 2f, box.width - ix * 2, PaperTop), title, TitleStyle());
        GUI.color = prev;
    }

    /// <summary>Nút đóng góc phải như hình: ô vuông đỏ, dấu × trắng.</summary>
    public static bool Close(Rect box) =>
        UiButton.Danger(new Rect(box.xMax - BarInset - CloseSize, box.y + BarMiddle - CloseSize * 0.5f,
            CloseSize, CloseSize), "×");

    /// <summary>Vùng nội dung bên trong khung (trừ đầu bảng, hàng nút cuối, lề).</summary>
    public static Rect Body(Rect box, float footer = FooterMin)
    {
        footer = Mathf.Max(FooterMin, footer);
        // A 300×200 box with footer 18 gives x + 12, y + 49 and a size of 276 × 123. The height
        // goes negative for boxes shorter than Header + footer + 20.
        return new Rect(box.x + Side + Pad, box.y + Header + Pad,
            box.width - Side - Pad - (Side + Pad), box.height - Header - footer - Pad * 2);
    }

    /// <summary>Hàng nút cuối bảng nằm ở đáy khung.</summary>
    public static Rect Footer(Rect box, float footer)
        => new Rect(box.x + Side + Pad, box.yMax - footer, box.width - Side - Pad - (Side + Pad), footer);

    private static GUIStyle _card;
    private const float BarInset = 29f;
    private const float BarMiddle = 20.55f;
    private const float CardInset = 4f;
    private const int CardFeather = 16;                                           // ảnh 36²: lề mờ 16

    /// <summary>Kiểu chữ nhãn tab.</summary>
    private static UnityEngine.GUIStyle TabStyle()
    {
        if (_tab != null) return _tab;
        _tab = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            wordWrap = false, clipping = TextClipping.Clip,
        };
        _tab.padding = new RectOffset(0, 0, 0, 0);
        _tab.normal.textColor = Color.white;
        return _tab;
    }

    /// <summary>Thẻ nền nội dung mờ dần ở mép, tô theo BodyFill.</summary>
    public static void Card(Rect area)
    {
        if (Event.current.type != EventType.Repaint) return;
        if (_card == null)
        {
            const int f = CardFeather;
            const int size = 36;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                // d is the distance to the nearest edge, and alpha = SmoothStep((d + 1) / 16) is
                // full from d = 15 inward, so only the outer 15 px fade. The 16 px border keeps
                // that fade unstretched when the card scales.
                float d = Mathf.Min(Mathf.Min(x, y), Mathf.Min(size - 1 - x, size - 1 - y));
                px[y * size + x] = new Color(1f, 1f, 1f, Mathf.SmoothStep(0f, 1f, (d + 1f) / f));
            }
            // The second argument drops the CPU copy, so these pixels cannot be read back later.
            t.SetPixels32(px); t.Apply(false, true);
            _card = new GUIStyle { border = new RectOffset(f, f, f, f) };         // lớp phủ trắng toả; màu lấy theo GUI.color
            _card.normal.background = t;
        }
        // The white texture takes its colour from GUI.color: BodyFill's RGB with the caller's
        // alpha.
        var prev = GUI.color; GUI.color = new Color(BodyFill.r, BodyFill.g, BodyFill.b, prev.a);
        _card.Draw(area, GUIContent.none, false, false, false, false);
        GUI.color = prev;
    }

    /// <summary>Nút tab: nền tối khi ẩn, sáng khi chọn, chữ tự thu cho vừa.</summary>
    public static bool Tab(Rect rect, string label, bool active)
    {
        // The click is read before the tab is drawn, and a click on the active tab is never
        // reported.
        bool clicked = GUI.Button(rect, GUIContent.none, GUIStyle.none) && !active;
        // Corner radius is capped at 40% of the tab height, so a 20 px tab gets 8.
        float r = Mathf.Min(Radius, rect.height * 0.4f);
        UiShape.Rounded(rect, active ? TabOn : TabOff, new Vector4(r, r, 0, 0));     // bo hai góc trên
        // The style is shared, so the size is reset to 14 on every call before shrinking.
        var style = TabStyle(); style.fontSize = 14;
        var label_ = new GUIContent(label);
        // Shrinks 1 pt at a time, never below 10. Text that is still too wide is clipped.
        while (style.fontSize > 10 && style.CalcSize(label_).x > rect.width - 6f)    // nút hẹp tự thu chữ
        { style.fontSize--; }
        var pc = GUI.color;
        GUI.color = active ? Color.white : new Color(1f, 0.93f, 0.78f, 0.85f);
        GUI.Label(rect, label_, style);
        GUI.color = pc;
        return clicked;
    }

    public static int Tabs(Rect row, string[] labels, int active, float gap = 6f)
    {
        // Stays −1 when no inactive tab was clicked this event.
        int chosen = -1;
        // Widths are equal after gaps: a 300 px row with 3 labels and gap 6 gives (300 − 12) / 3 =
        // 96 each.
        float width = (row.width - gap * (labels.Length - 1)) / labels.Length;
        for (int i = 0; i < labels.Length; i++)
        {
            if (Tab(new Rect(row.x + i * (width + gap), row.y, width, row.height), labels[i], i == active))
                chosen = i;
        }
        UiShape.Rounded(new Rect(row.x, row.yMax, row.width, Side), TabOn, Vector4.zero);  // gạch nổi dưới hàng tab
        return chosen;
    }

    private static GUIStyle _tab, _alert;

    /// <summary>Thông báo: cửa sổ căn giữa, nền mờ che phía sau, nút “Đóng”.</summary>
    public static bool Alert(string message, string title = "Thông báo")
    {
        // The title passes through Loc.T, so callers give untranslated text.
        title = Loc.T(title);
        var style = AlertStyle();
        // Measured at AlertWidth − 36 = 344, the same width the message label gets inside Body
        // (380 − 24 − 12).
        float msgH = Mathf.Max(44f, style.CalcHeight(new GUIContent(message), AlertWidth - 36f));
        // For a one-line message: 39 + 20 + 44 + 18 + 38 = 159 px tall.
        float height = Header + Pad * 2 + msgH + FooterMin + 38f;
        var screen = new Rect(0, 0, UiScale.Width, UiScale.Height);
        var box = new Rect((UiScale.Width - AlertWidth) * 0.5f, (UiScale.Height - height) * 0.5f, AlertWidth, height);
        // Drawn before the window so the window sits on top of the dim layer.
        UiShape.Rounded(screen, new Color(0, 0, 0, 0.55f), Vector4.zero);       // nền mờ che phía sau
        PaintDark(box, title, FooterMin + 38f);
        var body = Body(box, FooterMin + 38f);
        GUI.Label(new Rect(body.x + 6f, body.y, body.width - 12f, body.height), message, style);
        var row = Footer(box, FooterMin + 38f);
        bool clicked = UiButton.Draw(new Rect(row.center.x - ButtonW * 0.5f, row.y + 11f, ButtonW, ButtonH17), global::Melbedor.Shared.Localization.Loc.T("ĐÓNG"));
        var e = Event.current;                                                    // Return/Escape đóng như nút Đóng
        // The key event is used so no other control acts on the same Return or Escape.
        if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter
            || e.keyCode == KeyCode.Escape)) { clicked = true; e.Use(); }
        return clicked;
    }

    private static UnityEngine.GUIStyle AlertStyle()
    {
        if (_alert != null) return _alert;
        _alert = new GUIStyle(GUI.skin.label) { wordWrap = true, alignment = TextAnchor.MiddleCenter, fontSize = 15 };
        _alert.normal.textColor = new Color(1f, 0.93f, 0.78f);
        return _alert;
    }

    public const float LogoAspect = 1.75f;                                        // logo kit 378×216

    /// <summary>Logo nằm trên khung; false khi thiếu ảnh.</summary>
    public static bool Logo(Rect area)
    {
        var logo = ArtLibrary.Bundled("Ui/Login", "logo");
        if (logo == null) return false;
        if (Event.current.type == EventType.Repaint) GUI.DrawTexture(area, logo.texture, ScaleMode.ScaleToFit);
        return true;
    }

    private const float StackLogoWidth = 228f; private const float StackLogoGap = 16f; // logo 228 rộng, đỉnh 7% cao
    private const float StackTop = 0.07f;
    private const float StackMinHeight = 540f;                                    // trang thấp hơn thì bỏ logo

    /// <summary>Bố cục trang đăng nhập: logo phía trên, bảng dưới logo; trả y bắt đầu bảng.</summary>
    public static float StackUnderLogo(Rect safe, float panelHeight, out bool hasLogo)
    {
        // On small screens the logo narrows to leave 20 px on each side. Its height follows
        // 378/216 = 1.75.
        float w = Mathf.Min(StackLogoWidth, safe.width - 40f), h = w / LogoAspect;
        // A safe area 800 tall puts the logo top 56 px down. At 228 wide the logo is about 130
        // tall.
        float y0 = safe.y + Mathf.Round(safe.height * StackTop);
        // Below 540 px the Logo call is short-circuited and no texture is fetched.
        hasLogo = safe.height >= StackMinHeight && Logo(new Rect(safe.center.x - w * 0.5f, y0, w, h));
        // With a logo, the panel starts 16 px under it. Without one, it sits 35% of the spare
        // height down, or at the top when the panel is taller than the area.
        return hasLogo ? y0 + h + StackLogoGap
                       : safe.y + Mathf.Max(0f, safe.height - panelHeight) * 0.35f;
    }

    /// <summary>Ô chìm tối nhẹ trong bảng.</summary>
    public static void Inset(Rect area)
    {
        UiShape.Rounded(area, InsetFill, new Vector4(CardInset, CardInset, CardInset, CardInset));
    }

    // Texture dọc 1×32: chiều xuống cho đầu bảng đặc rồi dần loãng, chiều lên cho hàng nút cuối.
    private static Texture2D Ramp(bool solidAtTop)
    {
        if (solidAtTop && _rampDown != null) return _rampDown;
        if (!solidAtTop && _rampUp != null) return _rampUp;
        var t = new Texture2D(1, 32, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave,
        };
        var px = new Color32[32];
        for (int y = 0; y < 32; y++)
        {
            // Texture row 0 is the bottom, so rising alpha makes the ramp opaque at the top of the
            // rect.
            float t01 = y / 31f;
            float alpha = solidAtTop ? t01 : 1f - t01;
            px[y] = new Color(1f, 1f, 1f, Mathf.SmoothStep(0f, 1f, alpha));
        }
        t.SetPixels32(px); t.Apply(false, true);
        if (solidAtTop) _rampDown = t; else _rampUp = t;
        return t;
    }

    private static Texture2D _rampDown, _rampUp;
    private static GUIStyle _title;
    private static readonly Color HeaderFill = new Color(0.125f, 0.08f, 0.045f, 0.97f); // 32 21 11
    private static readonly Color BodyFill = new Color(0.2f, 0.13f, 0.08f, 0.9f);      // 51 34 20
    private static readonly Color TitleColor = new Color(1f, 0.9f, 0.68f, 1f);
    private static readonly Color[] PaperEdges =
    {
        new Color32(102, 34, 21, 255),      // ngoài cùng: đỏ nâu
        new Color32(166, 67, 7, 255),       // cam
        new Color32(244, 230, 137, 255),    // vàng
        new Color32(206, 148, 102, 255),    // kem mép trong
    };
    public static readonly Color PaperFill = new Color32(227, 202, 164, 255);   // kem: 227 202 164
    public static readonly Color TabOn = new Color(0.8f, 0.6f, 0.28f, 1f);
    public static readonly Color TabOff = new Color(0.5f, 0.36f, 0.17f, 1f);
    private static readonly Color InsetFill = new Color(0f, 0f, 0f, 0.20f);    // đen 20%
    private const float AlertWidth = 380f, ButtonW = 140f, ButtonH17 = 34f;

    private static GUIStyle TitleStyle()
    {
        if (_title != null) return _title;
        _title = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter, fontSize = 16,
            fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip,
        };
        _title.padding = new RectOffset(0, 0, 0, 0);
        _title.normal.textColor = Color.white;
        return _title;
    }
}
