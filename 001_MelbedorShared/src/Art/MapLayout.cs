using System.Collections.Generic;
using System.IO;

namespace Melbedor.Shared.Art
{
    /// <summary>
    /// One map's layout (Map/Layout/&lt;id&gt;.bytes): a grid of 16 px ground tiles from one
    /// tileset, which cells can be walked, standing buildings and animated decorations. Row 0 is
    /// the top of the map.
    ///
    /// Blob, little-endian: "MBML"; u16 width, u16 height (tiles), u16 tileset id, u8 weather;
    /// per cell, row by row: u16 ground tile (0xFFFF = none), then u8 tile transform, then u8
    /// blocked (non-zero = cannot be walked); u16 building count, each u16 image id, i16 x,
    /// i16 y, u8 transform; u16 decoration count, each u16 image id, u16 animation id, i16 x,
    /// i16 y. Nothing may follow.
    /// </summary>
    public sealed class MapLayout
    {
        /// <summary>A building standing with its base on the bottom edge of cell (X, Y).</summary>
        public sealed class Placed
        {
            public int ImageId { get; }
            public int X { get; }
            public int Y { get; }
            public int Transform { get; }

            internal Placed(int imageId, int x, int y, int transform)
            {
                ImageId = imageId;
                X = x;
                Y = y;
                Transform = transform;
            }
        }

        /// <summary>An animated piece (Map/Decorate) standing on cell (X, Y).</summary>
        public sealed class Decoration
        {
            public int ImageId { get; }
            public int AnimId { get; }
            public int X { get; }
            public int Y { get; }

            internal Decoration(int imageId, int animId, int x, int y)
            {
                ImageId = imageId;
                AnimId = animId;
                X = x;
                Y = y;
            }
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int TilesetId { get; private set; }
        public int Weather { get; private set; }
        /// <summary>Tile index per cell, row by row; -1 where there is no ground.</summary>
        public int[] Ground { get; private set; }
        public byte[] GroundTransform { get; private set; }
        /// <summary>Cells that cannot be walked, row by row (read by MapGrid).</summary>
        internal bool[] Blocked { get; private set; }
        public IReadOnlyList<Placed> Buildings { get; private set; }
        public IReadOnlyList<Decoration> Decorations { get; private set; }

        /// <exception cref="InvalidDataException">The blob is short or too long.</exception>
        public static MapLayout Parse(byte[] data)
        {
            var read = new BlobReader(data, "MBML");
            var layout = new MapLayout { Width = read.U16(), Height = read.U16(), TilesetId = read.U16(), Weather = read.U8() };
            int cells = layout.Width * layout.Height;
            layout.Ground = new int[cells];
            layout.GroundTransform = new byte[cells];
            layout.Blocked = new bool[cells];
            for (int i = 0; i < cells; i++)
            {
                int tile = read.U16();
                layout.Ground[i] = tile == 0xFFFF ? -1 : tile;
                layout.GroundTransform[i] = (byte)read.U8();
                layout.Blocked[i] = read.U8() != 0;
            }
            var buildings = new Placed[read.U16()];
            for (int i = 0; i < buildings.Length; i++)
                buildings[i] = new Placed(read.U16(), read.I16(), read.I16(), read.U8());
            var decorations = new Decoration[read.U16()];
            for (int i = 0; i < decorations.Length; i++)
                decorations[i] = new Decoration(read.U16(), read.U16(), read.I16(), read.I16());
            read.End();
            layout.Buildings = buildings;
            layout.Decorations = decorations;
            return layout;
        }

        /// <summary>
        /// The ground alone at 16 px per cell, each tile cut from the tileset (read left to right,
        /// top to bottom, in 16 px blocks) and turned by its cell's transform. Cells without a
        /// tile the tileset has stay clear.
        /// </summary>
        public Pixels BakeGround(Pixels tileset)
        {
            var image = new Pixels(Width * 16, Height * 16);
            int perRow = tileset.Width / 16;
            int tiles = perRow * (tileset.Height / 16);
            for (int row = 0; row < Height; row++)
            {
                for (int col = 0; col < Width; col++)
                {
                    int cell = row * Width + col;
                    int tile = Ground[cell];
                    if (tile < 0 || tile >= tiles) continue;
                    image.Blit(tileset, tile % perRow * 16, tile / perRow * 16, 16, 16,
                        GroundTransform[cell] & 7, col * 16, row * 16);
                }
            }
            return image;
        }
    }
}
