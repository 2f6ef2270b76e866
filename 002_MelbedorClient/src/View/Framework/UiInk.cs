using UnityEngine;

namespace Melbedor.Client.View.Framework;

/// <summary>Bảng sắc riêng cho chữ trên nền giấy.</summary>
public static class UiInk
{
    public static readonly Color Text = new Color(0.25f, 0.13f, 0.04f, 1f);    // nâu = 63/33/10
    public static readonly Color Dim = new Color(0.44f, 0.32f, 0.2f, 1f);      // nhạt hơn khi phụ chú
    public static readonly Color Gold = new Color(0.56f, 0.33f, 0.02f, 1f);     // vàng đậm trên giấy
    public static readonly Color Good = new Color(0.10f, 0.42f, 0.12f, 1f);    // xanh lá
    public static readonly Color Bad = new Color(0.68f, 0.10f, 0.07f, 1f);     // đỏ
    public static readonly Color Info = new Color(0.08f, 0.32f, 0.62f, 1f);    // xanh lam

    public static bool Active => UiSkin.PaperActive;

    /// <summary>Đổi chữ sáng sang tối để đọc được trên giấy, giữ sắc của màu gốc.
    /// Chỉ chữ sáng hơn ngưỡng luma 0.34 đổi; chữ sẫm giữ nguyên.</summary>
    public static Color OnPaper(Color color)
    {
        // Uses the Rec. 601 luma weights.
        float luma = color.r * 0.299f + color.g * 0.587f + color.b * 0.114f;
        if (luma <= PaperLuma) return color;
        // Scaling all channels by one factor keeps their ratios. White (luma 1) gets scale 0.34
        // and becomes grey 0.34, which chroma 0 then turns fully into Text.
        float scale = PaperLuma / luma;                                            // hạ độ sáng về ngưỡng, giữ sắc
        var mapped = new Color(color.r * scale, color.g * scale, color.b * scale, color.a);
        float max = Mathf.Max(color.r, Mathf.Max(color.g, color.b));               // màu trung tính ngả về nâu chữ, màu đậm sắc giữ sắc
        float min = Mathf.Min(color.r, Mathf.Min(color.g, color.b));
        // A channel spread of 0.4 or more keeps the scaled colour alone, so yellow (1,1,0) stays
        // yellow. Greyer colours blend toward Text.
        float chroma = Mathf.Clamp01((max - min) * 2.5f);
        return Color.Lerp(new Color(Text.r, Text.g, Text.b, color.a), mapped, chroma);
    }

    private const float PaperLuma = 0.34f;
}
