// Stand-in for the Unity engine: Sprite, a rectangle of a texture with a pivot and a pixels-per-unit scale.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        Texture2D m_Texture;
        Rect m_Rect;
        Vector2 m_PivotNormalized;
        float m_PixelsPerUnit;

        Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { m_Texture = texture, m_Rect = rect, m_PivotNormalized = pivot, m_PixelsPerUnit = pixelsPerUnit };
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            // This stub drops extrude, meshType and border. Unity keeps border for sliced sprites
            // and uses the others to build the sprite's mesh.
            return Create(texture, rect, pivot, pixelsPerUnit);
        }

        public Texture2D texture { get { return m_Texture; } }
        public Rect rect { get { return m_Rect; } }
        public Rect textureRect { get { return m_Rect; } }
        public float pixelsPerUnit { get { return m_PixelsPerUnit; } }

        // In pixels from the rect's bottom-left corner.
        public Vector2 pivot { get { return new Vector2(m_PivotNormalized.x * m_Rect.width, m_PivotNormalized.y * m_Rect.height); } }

        // In local units around the pivot.
        public Bounds bounds
        {
            get
            {
                Vector2 size = m_Rect.size / m_PixelsPerUnit;
                Vector2 center = new Vector2((0.5f - m_PivotNormalized.x) * size.x, (0.5f - m_PivotNormalized.y) * size.y);
                return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(size.x, size.y, 0.2f));
            }
        }
    }

    public enum SpriteMeshType
    {
        FullRect = 0
    }
}
