/*
 * Builds art blobs by hand, parses them with SpriteSheet.Parse and MapLayout.Parse, and checks
 * both the fields read back and the pixels baked from them. Blob writes one byte for each magic
 * character, then little-endian fields in call order; LayoutBlob turns text rows into a map-layout
 * blob; RefusedWhenCut demands InvalidDataException for every shortened copy and for one extra
 * trailing byte.
 */
using System.IO;
using Melbedor.Shared.Art;

namespace Melbedor.Tests;

public class ArtTests
{
    // Little-endian writer for the art blobs (layouts documented on SpriteSheet and MapLayout).
    sealed class Blob
    {
        readonly List<byte> _bytes = new();
        public Blob(string magic) { foreach (char c in magic) _bytes.Add((byte)c); }
        public Blob U8(int v) { _bytes.Add((byte)v); return this; }
        /// <summary>
        /// Low byte first, each cast keeping eight bits, so -1 is written as FF FF; the
        /// decoration's Y of -1 below reads back as -1.
        /// </summary>
        public Blob U16(int v) { _bytes.Add((byte)v); _bytes.Add((byte)(v >> 8)); return this; }
        public byte[] Bytes => _bytes.ToArray();
    }

    /// <summary>A layout from rows of '.' (open) and '#' (blocked); ground tile = column % 2 (column 2 mirrored), none on the last row.</summary>
    internal static byte[] LayoutBlob(string[] rows, (int image, int x, int y, int transform)[] buildings = null,
        (int image, int anim, int x, int y)[] decorations = null)
    {
        // Header: width from the first row, height from the row count, then tileset 7 and weather
        // 2, which the layout test reads back.
        var b = new Blob("MBML").U16(rows[0].Length).U16(rows.Length).U16(7).U8(2);
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < rows[r].Length; c++)
                b.U16(r == rows.Length - 1 ? 0xFFFF : c % 2).U8(c == 2 ? 2 : 0).U8(rows[r][c] == '#' ? 1 : 0);
        b.U16(buildings?.Length ?? 0);
        foreach (var p in buildings ?? []) b.U16(p.image).U16(p.x).U16(p.y).U8(p.transform);
        b.U16(decorations?.Length ?? 0);
        foreach (var d in decorations ?? []) b.U16(d.image).U16(d.anim).U16(d.x).U16(d.y);
        return b.Bytes;
    }

    static readonly uint Red = Pixels.Rgba(255, 0, 0, 255), Green = Pixels.Rgba(0, 255, 0, 255), Blue = Pixels.Rgba(0, 0, 255, 255);

    static void RefusedWhenCut(Func<byte[], object> parse, byte[] good)
    {
        // n stops at Length-1, so every strict prefix, the empty one included, must be refused,
        // and so must the blob with a zero byte appended.
        for (int n = 0; n < good.Length; n++)
            Assert.Throws<InvalidDataException>(() => parse(good[..n]));
        Assert.Throws<InvalidDataException>(() => parse([.. good, 0]));
    }

    [Fact]
    public void SpriteSheetReadsBackBakesItsFramesAndRefusesACutOrBadBlob()
    {
        byte[] blob = new Blob("MBSS")
            .U16(2).U16(0).U16(0).U16(2).U16(1).U16(2).U16(0).U16(1).U16(1)            // clips 2×1 and 1×1
            .U16(2)
            .U16(3).U8(0).U16(0).U16(0xFFFF).U16(0xFFFF).U8(0)                          // pool 0: clip 0 at (-1,-1),
            .U8(1).U16(9).U16(0).U16(0).U8(0)                                           //   a marker,
            .U8(0).U16(1).U16(1).U16(0xFFFF).U8(0)                                      //   clip 1 at (1,-1)
            .U16(1).U8(0).U16(0).U16(0).U16(0).U8(2)                                    // pool 1: clip 0 mirrored across
            .U16(2).U16(0).U16(3).U16(1).U16(0)                                         // frames
            .U16(2).U16(2).U16(0).U16(1).U16(1).U16(1)                                  // animations [0,1], [1]
            .Bytes;
        RefusedWhenCut(SpriteSheet.Parse, blob);
        byte[] badPool = (byte[])blob.Clone();
        // The last 22 bytes are the frame list (a count, then a pool and a delay for each frame)
        // followed by the animations; ^20 skips the count and lands on frame 0's pool.
        badPool[^20] = 5;                                                               // frame 0 → pool 5
        Assert.Throws<InvalidDataException>(() => SpriteSheet.Parse(badPool));

        SpriteSheet sheet = SpriteSheet.Parse(blob);
        Assert.Equal(2, sheet.Clips[0].Width);
        Assert.False(sheet.Pools[0][1].IsImage);
        Assert.Equal(3, sheet.Frames[0].Delay);
        Assert.Equal(2, sheet.Animations[0].FrameCount);
        // Animation 0 holds frames [0, 1]; step 3 gives 3 % 2 = 1.
        Assert.Equal(1, sheet.FrameOf(0, 3));                                           // steps loop round

        var image = new Pixels(3, 1, [Red, Green, Blue]);
        SpriteSheet.Baked whole = sheet.Bake(sheet.FrameOf(0, 0), image);
        // Pool 0 puts clip 0 (red, green) at x -1 and clip 1 (blue) at x 1, so the bake spans x -1
        // to 1, and the origin (1,1) shifts the -1 offsets to 0.
        Assert.Equal([Red, Green, Blue], whole.Image.Data);
        Assert.Equal((1, 1), (whole.OriginX, whole.OriginY));
        // Frame 1 draws pool 1, which is clip 0 mirrored: green then red.
        Assert.Equal([Green, Red], sheet.Bake(1, image).Image.Data);

        // The same art drawn at 2x: the sheet guesses the scale and bakes back at 1x or 2x.
        var big = new Pixels(6, 2, [Red, Red, Green, Green, Blue, Blue, Red, Red, Green, Green, Blue, Blue]);
        Assert.Equal(2, sheet.ScaleFor(big));
        Assert.Equal([Red, Green, Blue], sheet.Bake(0, big, new ArtScale(2, 2)).Image.Data);
        SpriteSheet.Baked sharp = sheet.Bake(0, big, new ArtScale(2, 2), 2);
        // The extra 2 keeps the 2x pixels: the 3x1 bake becomes 6x2 and its origin (1,1) becomes
        // (2,2).
        Assert.Equal((6, 2, 2, 2), (sharp.Image.Width, sharp.Image.Height, sharp.OriginX, sharp.OriginY));
    }

    [Fact]
    public void MapLayoutReadsBackBakesItsGroundAndRefusesACutBlob()
    {
        byte[] blob = LayoutBlob(["..#", "..."], [(40, 1, 0, 3)], [(5, 6, 2, -1)]);
        RefusedWhenCut(MapLayout.Parse, blob);

        MapLayout layout = MapLayout.Parse(blob);
        Assert.Equal((3, 2, 7, 2), (layout.Width, layout.Height, layout.TilesetId, layout.Weather));
        Assert.Equal([0, 1, 0, -1, -1, -1], layout.Ground);
        Assert.Equal(2, layout.GroundTransform[2]);
        Assert.Equal((40, 1, 0, 3), (layout.Buildings[0].ImageId, layout.Buildings[0].X, layout.Buildings[0].Y, layout.Buildings[0].Transform));
        Assert.Equal((5, 6, 2, -1), (layout.Decorations[0].ImageId, layout.Decorations[0].AnimId, layout.Decorations[0].X, layout.Decorations[0].Y));

        // Tile 0 is red with a blue left column, tile 1 green; cell 2 shows tile 0 mirrored.
        var tileset = new Pixels(32, 16);
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 32; x++)
                tileset.Data[y * 32 + x] = x >= 16 ? Green : x == 0 ? Blue : Red;
        Pixels ground = layout.BakeGround(tileset);
        Assert.Equal((48, 32), (ground.Width, ground.Height));
        Assert.Equal(Blue, ground.Data[0]);
        Assert.Equal(Red, ground.Data[1]);
        Assert.Equal(Green, ground.Data[16]);
        // Cell 2 is tile 0 mirrored: its first column is the tile's last column, red, and its
        // last, pixel 47, is the tile's blue column 0.
        Assert.Equal(Red, ground.Data[32]);
        Assert.Equal(Blue, ground.Data[47]);
        // Row 20 falls in the second map row, which has no ground tile.
        Assert.Equal(0u, ground.Data[20 * 48]);                                         // no tile: clear
    }
}
