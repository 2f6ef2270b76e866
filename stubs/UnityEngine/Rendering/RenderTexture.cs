// Stand-in for the Unity engine: RenderTexture, a texture a camera would render into (held; nothing renders).
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        int m_Width;
        int m_Height;

        public RenderTexture(int width, int height, int depth)
        {
            m_Width = width;
            m_Height = height;
        }

        public override int width { get { return m_Width; } set { m_Width = value; } }
        public override int height { get { return m_Height; } set { m_Height = value; } }

        public bool Create() { return true; }
        public void Release() { }
    }
}
