using System.Collections.Generic;
using UnityEngine;

namespace Melbedor.Client.View.Ugui.Framework;

/// <summary>
/// Outlined label materials: a copy of the bold font's material with the SDF shader's outline switched on. One material
/// per outline colour, so labels sharing a colour share a material.
/// </summary>
public static class UiOutline
{
    private const float Width = 0.40f;
    private const float FaceDilate = 0.20f;

    /// <summary>The material for a label outlined in <paramref name="outline"/>, cached by colour.</summary>
    public static Material For(Color outline)
    {
        // Keyed by Color32, so colours differing by less than one step in 255 share a material.
        Color32 key = outline;
        // A destroyed material reads as null here and is replaced.
        if (Cache.TryGetValue(key, out var material) && material != null)
            return material;

        material = new Material(UiText.Bold.material)
        {
            name = "Melbedor Outline " + key
        };
        material.EnableKeyword("OUTLINE_ON");
        material.SetFloat("_OutlineWidth", Width);
        material.SetColor("_OutlineColor", outline);
        material.SetFloat("_FaceDilate", FaceDilate);
        // Recomputes TMP's shader ratios from the new outline width and dilate so the outline is
        // scaled to match them.
        TMPro.ShaderUtilities.UpdateShaderRatios(material);
        Cache[key] = material;
        return material;
    }

    private static readonly Dictionary<Color32, Material> Cache = new();
}
