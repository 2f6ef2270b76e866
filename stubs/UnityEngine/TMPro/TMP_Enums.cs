// Stand-in for the Unity engine (TextMeshPro): text alignment, overflow, wrapping and atlas settings.
using UnityEngine;

namespace TMPro
{
    // Bits: 1 left, 2 centre, 4 right; 256 top, 512 middle, 1024 bottom, 8192 midline.
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        Bottom = 1026,
        BottomRight = 1028,
        MidlineLeft = 8193
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    public enum AtlasPopulationMode
    {
        Static = 0,
        Dynamic = 1
    }

    public class ShaderUtilities
    {
        // The shader's padding ratios follow the material's settings; with nothing drawn there is nothing to update.
        public static void UpdateShaderRatios(Material mat)
        {
        }
    }
}
