using System;
using System.Collections.Generic;
using System.Globalization;

namespace Melbedor.Shared.Art
{
    /// <summary>
    /// A folder's table of authored art sizes (Sizes.bytes): one "name width height" line per
    /// picture, separated by spaces or tabs; blank lines are skipped.
    /// </summary>
    public sealed class ArtSizes
    {
        public static readonly ArtSizes Empty = new ArtSizes(new Dictionary<string, (int, int)>());

        private readonly Dictionary<string, (int width, int height)> _sizes;

        private ArtSizes(Dictionary<string, (int, int)> sizes)
        {
            _sizes = sizes;
        }

        /// <exception cref="FormatException">A line is not a name and two whole numbers.</exception>
        public static ArtSizes Parse(string text)
        {
            var sizes = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
            foreach (string line in text.Split('\n'))
            {
                string[] parts = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                if (parts.Length != 3) throw new FormatException("dòng cỡ ảnh sai: " + line.Trim());
                sizes[parts[0]] = (int.Parse(parts[1], CultureInfo.InvariantCulture), int.Parse(parts[2], CultureInfo.InvariantCulture));
            }
            return new ArtSizes(sizes);
        }

        public bool TryGet(string name, out int width, out int height)
        {
            bool found = _sizes.TryGetValue(name, out var size);
            width = size.width;
            height = size.height;
            return found;
        }

        /// <summary>The scale of a width × height picture against its authored size; One when
        /// the table does not know the name.</summary>
        public ArtScale ScaleOf(string name, int width, int height)
        {
            return TryGet(name, out int baseWidth, out int baseHeight)
                ? ArtScale.Of(width, height, baseWidth, baseHeight)
                : ArtScale.One;
        }
    }
}
