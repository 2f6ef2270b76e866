// Stand-in for the Unity engine (TextMeshPro): TMP_FontAsset, a font for TextMeshPro texts. It holds its name,
// material and fallbacks; no atlas is built.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public FaceInfo faceInfo { get; } = new FaceInfo();
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        public Material material { get; set; }

        internal static TMP_FontAsset Named(string name)
        {
            var asset = new TMP_FontAsset { name = name };
            asset.faceInfo.familyName = name;
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" };
            return asset;
        }

        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
        {
            return font == null ? null : Named(font.name);
        }

        // The stand-in sees no operating-system fonts, so no family is found.
        public static TMP_FontAsset CreateFontAsset(string familyName, string styleName, int pointSize = 90)
        {
            return null;
        }

        public bool TryAddCharacters(string characters, bool includeFontFeatures)
        {
            return true;
        }
    }

    // The sprites a text can show with <sprite=N>; a sprite asset read from Resources here has none.
    public class TMP_SpriteAsset : ScriptableObject
    {
        public List<TMP_SpriteGlyph> spriteGlyphTable { get; set; } = new List<TMP_SpriteGlyph>();
    }

    public class TMP_SpriteGlyph
    {
        public Sprite sprite { get; set; }
    }
}
