/*
 * Builds small horizontal textures once and caches them in static fields: two-colour gradients for
 * the HP, MP and enemy bars, and white alpha ramps for the fades. Each texture is built on first
 * use from either a draw method or a public texture property, and both paths fill the same field.
 * Bars draw only the left fraction of the gradient through texture coordinates, so a half-full bar
 * shows the left half of the colours instead of the whole gradient squeezed. Fades tint the white
 * texture through GUI.color and restore the previous colour afterwards. Every draw method returns
 * early unless the current event is Repaint.
 */
using UnityEngine;

namespace Melbedor.Client.View.Framework;

/// <summary>Thanh HP/MP: vẽ đúng phần tile theo TexCoords.</summary>
public static class UiGradient
{
    // HP xanh lá, MP xanh da trời.
    private static readonly Color HpLeft = new Color32(14, 164, 102, 255);
    private static readonly Color HpRight = new Color32(51, 207, 148, 255);
    private static readonly Color MpLeft = new Color32(23, 105, 215, 255);
    private static readonly Color MpRight = new Color32(55, 189, 248, 255);
    // Thanh máu mob: đỏ → vàng nhạt.
    private static readonly Color EnemyLeft = new Color32(196, 65, 65, 255);
    private static readonly Color EnemyRight = new Color32(253, 236, 151, 255);
    private static Texture2D _hp, _mp, _enemy;
    /// <summary>
    /// Pixel width of every texture here; the loops that divide by 63f rely on this being 64, so
    /// the last pixel lands exactly on 1.
    /// </summary>
    private const int Steps = 64;

    /// <summary>Thanh máu mob.</summary>
    public static void EnemyHp(Rect rect, float ratio)
    {
        if (_enemy == null) _enemy = Build(EnemyLeft, EnemyRight);
        Fill(rect, ratio, _enemy);
    }

    public static void Hp(Rect rect, float ratio)
    {
        if (_hp == null) _hp = Build(HpLeft, HpRight);
        Fill(rect, ratio, _hp);
    }

    public static Texture2D HpTexture => _hp != null ? _hp : (_hp = Build(HpLeft, HpRight));
    public static Texture2D MpTexture => _mp != null ? _mp : (_mp = Build(MpLeft, MpRight));
    public static Texture2D EnemyTexture => _enemy != null ? _enemy : (_enemy = Build(EnemyLeft, EnemyRight));

    /// <summary>Sắc gradient tại ratio từ các hằng trên, không cần đọc texture.</summary>
    public static Color TipColor(bool isHp, float ratio) =>
        Color.Lerp(isHp ? HpLeft : MpLeft, isHp ? HpRight : MpRight, ratio);

    public static void Mp(Rect rect, float ratio)
    {
        if (_mp == null) _mp = Build(MpLeft, MpRight);
        Fill(rect, ratio, _mp);
    }

    /// <summary>Thanh lấp có chóp xiên ở đầu phải.</summary>
    public static void Slanted(Rect rect, float ratio, bool isHp, float slant)
    {
        ratio = Mathf.Clamp01(ratio);
        // Both textures are built before the isHp choice, so a call for either bar also creates
        // the other one.
        if (ratio <= 0f || Event.current.type != EventType.Repaint) return;
        if (_hp == null) _hp = Build(HpLeft, HpRight);
        if (_mp == null) _mp = Build(MpLeft, MpRight);
        float w = rect.width * ratio;
        // Example: width 100, ratio 0.5, slant 6 gives w 50, body 44, drawn with texture
        // coordinates 0 to 0.44. With ratio 0.05, w is 5, which is not more than 7, so a plain
        // fill is drawn with no tip.
        if (w <= slant + 1f) { Fill(rect, ratio, isHp ? _hp : _mp); return; }     // tỷ lệ mỏng hơn chóp thì thôi chóp
        float body = w - slant;
        GUI.DrawTextureWithTexCoords(new Rect(rect.x, rect.y, body, rect.height), isHp ? _hp : _mp,
            new Rect(0, 0, body / rect.width, 1f));
        // The tip is a flat colour taken from the gradient at the bar's end and multiplied by
        // GUI.color, so it follows the same tint as the textured body.
        var tipColor = TipColor(isHp, ratio) * GUI.color;
        // The tip starts one pixel inside the body and is one pixel wider, overlapping by one
        // pixel.
        UiShape.SlantRight(new Rect(rect.x + body - 1f, rect.y, slant + 1f, rect.height), tipColor, slant);
    }

    public static Texture2D FadeTexture => _fade != null ? _fade : (_fade = BuildFade());

    /// <summary>Vệt trắng mờ, đậm ở giữa và nhạt dần về hai mép.</summary>
    public static void Fade(Rect rect, Color color)
    {
        if (Event.current.type != EventType.Repaint) return;
        if (_fade == null) _fade = BuildFade();
        var prev = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, _fade);
        GUI.color = prev;
    }

    /// <summary>Như Fade nhưng phần đặc ở giữa rộng hơn.</summary>
    public static void FadeEdges(Rect rect, Color color)
    {
        if (Event.current.type != EventType.Repaint) return;
        var prev = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, FadeEdgesTexture);
        GUI.color = prev;
    }

    public static Texture2D FadeEdgesTexture => _fadeEdges != null ? _fadeEdges : (_fadeEdges = Make(Edges()));

    private static Color32[] Edges()
    {
        var px = new Color32[Steps];
        for (int i = 0; i < Steps; i++)
        {
            // i 0 gives u 1, and i 31 gives about 0.016. Here alpha stays 1 while u is at most
            // 0.45, which is pixels 18 to 45. BuildFade uses 0.35, which is pixels 21 to 42.
            float u = Mathf.Abs(i / 63f - 0.5f) * 2f;                      // 0 giữa, 1 ở mép
            float alpha = u <= 0.45f ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (u - 0.45f) / 0.55f);
            px[i] = new Color(1f, 1f, 1f, alpha);
        }
        return px;
    }

    /// <summary>Lớp phủ trắng chỉ nhạt dần về phía phải.</summary>
    public static void FadeRight(Rect rect, Color color)
    {
        if (Event.current.type != EventType.Repaint) return;
        var prev = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, FadeRightTexture);
        GUI.color = prev;
    }

    public static Texture2D FadeRightTexture => _fadeRight != null ? _fadeRight : (_fadeRight = Make(FadeRightPixels()));

    private static Color32[] FadeRightPixels()
    {
        var px = new Color32[Steps];
        for (int i = 0; i < Steps; i++)
            px[i] = new Color(1f, 1f, 1f, 1f - Mathf.SmoothStep(0f, 1f, i / 63f));
        return px;
    }

    private static Texture2D _fade, _fadeEdges, _fadeRight;

    private static void Fill(Rect rect, float ratio, Texture2D gradient)
    {
        ratio = Mathf.Clamp01(ratio);
        // Ratios above 1 clamp to a full bar. Zero or negative ratios draw nothing.
        if (ratio <= 0f || Event.current.type != EventType.Repaint) return;
        // Chỉ phần tương ứng HP hiện tại được vẽ, không vẽ rồi nén méo.
        GUI.DrawTextureWithTexCoords(new Rect(rect.x, rect.y, rect.width * ratio, rect.height),
            gradient, new Rect(0, 0, ratio, 1));
    }

    private static Texture2D Build(Color left, Color right)
    {
        var px = new Color32[Steps];
        for (int i = 0; i < Steps; i++)
            px[i] = Color.Lerp(left, right, (float)i / (Steps - 1));
        return Make(px);
    }

    private static Texture2D BuildFade()
    {
        var px = new Color32[Steps];
        for (int i = 0; i < Steps; i++)
        {
            float u = Mathf.Abs(i / 63f - 0.5f) * 2f;                      // 0 giữa, 1 ở mép
            float alpha = u <= 0.35f ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (u - 0.35f) / 0.65f);
            px[i] = new Color(1f, 1f, 1f, alpha);
        }
        return Make(px);
    }

    private static Texture2D Make(Color32[] pixels)
    {
        // Clamp wrap keeps bilinear filtering at one end from blending in the colour at the other
        // end.
        var t = new Texture2D(pixels.Length, 1, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.HideAndDontSave,
        };
        t.SetPixels32(pixels);
        // Uploads without mipmaps and marks the texture no longer readable, which is why TipColor
        // computes colours from the constants instead of reading pixels.
        t.Apply(false, true);
        return t;
    }
}
