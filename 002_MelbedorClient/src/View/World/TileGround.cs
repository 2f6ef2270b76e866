using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Art;
using Melbedor.Shared.Maps;

namespace Melbedor.Client.View.World
{
    /// <summary>
    /// Nền thế giới — bản game web vẽ từng ô <c>ground</c> (khối 16 px trong tileset). Mọi ô thành
    /// MỘT mesh mặt đất: mỗi ô 4 đỉnh + 6 chỉ số (2 tam giác); dạng xoay/lật của ô đổi uv theo
    /// từng đỉnh.
    ///
    /// Atlas: từng ô được co/giãn theo tỉ lệ art, kèm đệm viền lặp để mipmap không lộ màu ô lân
    /// cận. Trần atlas 4096; hết chỗ → co ô.
    /// </summary>
    public static class TileGround
    {
        const int MaxTilePixels = 128; // tối đa: 8x tileset = 128
        const int Pad = 2; // viền lặp mỗi phía

        // Trần atlas.
        const int MaxAtlas = 4096;

        /// <summary>Dựng nền đã tô sẵn + mesh của nó; null nếu kích thước bản đồ không hợp lệ.</summary>
        public static GameObject Build(
            MapLayout layout, Pixels tileset, ArtScale scale, int baseWidth, int baseHeight,
            Transform root, out Texture2D atlasTexture, out Material material, out Mesh mesh)
        {
            atlasTexture = null;
            material = null;
            mesh = null;
            // Sizes here are counted in 16-pixel tiles. Anything under one tile in either
            // direction returns null with all outs null.
            int tilesX = baseWidth / 16;
            int tilesY = baseHeight / 16;
            if (tilesX <= 0 || tilesY <= 0) return null;

            // Tile pixels follow the larger art scale: scale.Max 3 gives 48, clamped to 16–128.
            int perRow = Mathf.Clamp(Mathf.RoundToInt(16f * (float)scale.Max), 16, MaxTilePixels);
            // Ô tô = perRow+viền; trần atlas 4096 → co tile, KHÔNG co viền.
            perRow = Mathf.Min(perRow, MaxAtlas / tilesX - 2 * Pad, MaxAtlas / tilesY - 2 * Pad);
            // This happens only when the tileset spans more than about a thousand tiles on one
            // axis.
            if (perRow < 1) return null;
            int cell = perRow + 2 * Pad;

            Pixels atlas = new Pixels(tilesX * cell, tilesY * cell);
            for (int i = 0; i < tilesX * tilesY; i++)
            {
                int tx = i % tilesX;
                int ty = i / tilesX;
                // The source rectangle is one 16-pixel tile measured in the tileset's scaled
                // pixels.
                Pixels piece = Pixels.Resample(tileset, tx * 16 * scale.X, ty * 16 * scale.Y,
                    16d * scale.X, 16d * scale.Y, perRow, perRow);
                // Offset by Pad so the repeated border stays inside this tile's own cell.
                Place(atlas, piece, tx * cell + Pad, ty * cell + Pad);
            }
            atlasTexture = ArtLibrary.ToTexture(atlas, true);
            atlasTexture.anisoLevel = 4;

            // BuildMesh receives tiles across, tile rows and tile pixel size in its perRow, rows
            // and tile parameters.
            mesh = BuildMesh(layout, tilesX, tilesY, perRow, cell, atlas.Width, atlas.Height);
            GameObject ground = new GameObject("Nền (ô)");
            ground.transform.SetParent(root, false);
            ground.AddComponent<MeshFilter>().sharedMesh = mesh;
            material = GroundMaterial(atlasTexture);
            ground.AddComponent<MeshRenderer>().sharedMaterial = material;
            return ground;
        }

        /// <summary>Vật liệu không chiếu sáng cho nền, vẽ trước mọi thứ khác.</summary>
        internal static Material GroundMaterial(Texture texture)
        {
            // Queue 1000 is Unity's Background queue, so the ground draws before geometry at 2000.
            // Sprites/Default is used when Unlit/Texture is not in the build.
            return new Material(Shader.Find("Unlit/Texture") ?? Shader.Find("Sprites/Default"))
            {
                mainTexture = texture,
                renderQueue = 1000
            };
        }

        /// <summary>Tô đủ Pad mỗi phía (biên viền lặp) để mipmap không lộ màu lân cận.</summary>
        static void Place(Pixels atlas, Pixels tile, int x, int y)
        {
            // Rows and columns from −Pad to size+Pad clamp back to the nearest edge pixel. x and y
            // must be at least Pad inside the atlas.
            for (int r = -Pad; r < tile.Height + Pad; r++)
            {
                int sr = Mathf.Clamp(r, 0, tile.Height - 1);
                for (int c = -Pad; c < tile.Width + Pad; c++)
                {
                    int sc = Mathf.Clamp(c, 0, tile.Width - 1);
                    atlas.Data[(y + r) * atlas.Width + (x + c)] = tile.Data[sr * tile.Width + sc];
                }
            }
        }

        /// <summary>Một mesh bao mọi ô có nền; dạng xoay đổi uv theo đỉnh.</summary>
        static Mesh BuildMesh(MapLayout layout, int perRow, int rows, int tile, int cell, int atlasWidth, int atlasHeight)
        {
            int tiles = perRow * rows;
            int count = 0;
            // This first pass sizes the arrays exactly, so its test must match the skip below. It
            // walks Ground.Length while filling walks Width × Height, so the two must be equal.
            for (int i = 0; i < layout.Ground.Length; i++)
            {
                if (layout.Ground[i] >= 0 && layout.Ground[i] < tiles) count++;
            }

            Vector3[] vertices = new Vector3[count * 4];
            Vector2[] uvs = new Vector2[count * 4];
            int[] triangles = new int[count * 6];
            // Góc ô theo thứ tự đỉnh: trên-trái, trên-phải, dưới-phải, dưới-trái.
            float[] cornerU = { 0f, 1f, 1f, 0f };
            float[] cornerV = { 0f, 0f, 1f, 1f };
            int q = 0;
            double sx = 0d, sy = 0d;
            for (int row = 0; row < layout.Height; row++)
            {
                for (int col = 0; col < layout.Width; col++)
                {
                    int index = layout.Ground[row * layout.Width + col];
                    if (index < 0 || index >= tiles) continue;
                    // Only the low three bits select the orientation, 0–7.
                    int transform = layout.GroundTransform[row * layout.Width + col] & 7;
                    // Example: index 70 with 64 per row and cell 36 is column 6, row 1, so px =
                    // 218 and py = 38.
                    float px = index % perRow * cell + Pad;
                    float py = index / perRow * cell + Pad;
                    // Map row 0 sits at the far edge, z = Height, and rows count toward z = 0.
                    float top = layout.Height - row;
                    float bottom = layout.Height - row - 1;
                    int first = q * 4;
                    // Nâng nhẹ khỏi mặt phẳng 0.
                    vertices[first] = new Vector3(col, 0.01f, top);
                    vertices[first + 1] = new Vector3(col + 1, 0.01f, top);
                    vertices[first + 2] = new Vector3(col + 1, 0.01f, bottom);
                    vertices[first + 3] = new Vector3(col, 0.01f, bottom);
                    for (int v = 0; v < 4; v++)
                    {
                        // Maps this corner through the orientation to a corner of the unit source
                        // square in sx, sy.
                        RegionTransform.SourceF(transform, cornerU[v], cornerV[v], 1d, 1d, ref sx, ref sy);
                        float u = px + (float)sx * tile;
                        float w = py + (float)sy * tile;
                        // w counts down from the atlas top, hence the 1 − w/height flip.
                        uvs[first + v] = new Vector2(u / atlasWidth, 1f - w / atlasHeight);
                    }
                    int t = q * 6;
                    // Vertices run clockwise seen from above, which Unity treats as front-facing.
                    triangles[t] = first; triangles[t + 1] = first + 1; triangles[t + 2] = first + 2;
                    triangles[t + 3] = first; triangles[t + 4] = first + 2; triangles[t + 5] = first + 3;
                    q++;
                }
            }

            Mesh mesh = new Mesh { name = Melbedor.Shared.Localization.Loc.T("Nền ô") };
            // Past 65535 vertices (from 16384 tiles) the mesh needs 32-bit indices.
            if (vertices.Length > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
