using UnityEngine;
using Melbedor.Client.View.Framework;

namespace Melbedor.Client.View.Ugui.Framework;

/// <summary>UGUI sprites from the skin's generated textures, 9-sliced and cached.</summary>
public static class UiSprites
{
    /// <summary>The box background, with 2px borders.</summary>
    public static Sprite Box => Sliced(ref _box, UiSkin.BoxTexture, 2);

    /// <summary>The button, with 3px borders.</summary>
    public static Sprite Button => Sliced(ref _button, UiSkin.ButtonTexture, 3);

    /// <summary>The pressed button, with 3px borders.</summary>
    public static Sprite ButtonPressed => Sliced(ref _buttonPressed, UiSkin.ButtonPressedTexture, 3);

    /// <summary>The edit field, with 4px borders.</summary>
    public static Sprite Field => Sliced(ref _field, UiSkin.FieldTexture, 4);

    private static Sprite Sliced(ref Sprite cache, Texture2D texture, int border)
    {
        // A destroyed sprite reads as null and is rebuilt.
        if (cache != null)
            return cache;
        // Nothing is cached for a missing texture, so the next access tries again.
        if (texture == null)
            return null;
        // Equal borders on all four sides in pixels. With 3 a sliced Image keeps a 3px frame while
        // the centre stretches.
        cache = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
            new Vector2(0.5f, 0.5f), 100, extrude: 0, SpriteMeshType.FullRect,
            new Vector4(border, border, border, border));
        cache.name = texture.name + " (sliced)";
        return cache;
    }

    private static Sprite _box;
    private static Sprite _button;
    private static Sprite _buttonPressed;
    private static Sprite _field;
}
