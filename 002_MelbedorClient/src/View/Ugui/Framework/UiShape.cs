using UnityEngine;
using UnityEngine.UI;
using Melbedor.Client.View.Framework;

namespace Melbedor.Client.View.Ugui.Framework;

/// <summary>A filled parallelogram, the rectangle's top edge offset by <see cref="Slant"/>. The texture is built for the
/// exact rect size and rebuilt when the size or the slant changes.</summary>
public sealed class UiParallelogram : RawImage
{
    private float _slant;
    private Vector2 _built;
    private float _builtSlant = -1;

    public float Slant
    {
        get => _slant;
        set
        {
            // Exact comparison; only a real change rebuilds.
            if (_slant == value)
                return;
            _slant = value;
            Rebuild();
        }
    }

    protected override void OnRectTransformDimensionsChange()
    {
        base.OnRectTransformDimensionsChange();
        Rebuild();
    }

    private void Rebuild()
    {
        var size = rectTransform.rect.size;
        // Under 1 unit in either direction nothing is built, and the previous texture stays.
        if (size.x < 1 || size.y < 1)
            return;
        // A missing texture forces a build even when size and slant are unchanged.
        if (size == _built && _slant == _builtSlant && texture != null)
            return;
        _built = size;
        _builtSlant = _slant;
        var rect = new Rect(0, 0, size.x, size.y);
        // Slant is clamped to 0..half the width; width 40 with slant 30 draws 20. The unclamped
        // slant is what is remembered.
        texture = UiShape.ParallelogramTexture(rect, Mathf.Clamp(_slant, 0, size.x * 0.5f));
    }
}

/// <summary>A triangle on a UGUI RawImage; direction numbers are <see cref="UiShape.TriangleTexture(int)"/>'s.</summary>
public sealed class UiTriangle : RawImage
{
    private int _direction = -1;

    /// <summary>Names for the direction numbers: 0 is apex up, 1 apex down.</summary>
    public static class Dir
    {
        public const int Up = 0;
        public const int Down = 1;
    }

    public int Direction
    {
        get => _direction;
        set
        {
            // An equal direction still rebuilds while no texture exists.
            if (_direction == value && texture != null)
                return;
            _direction = value;
            texture = UiShape.TriangleTexture(value);
        }
    }

    protected override void Awake()
    {
        base.Awake();
        // Falls back to direction 0 only when no texture was assigned.
        if (texture == null)
            Direction = 0;
    }
}
