// Stand-in for the Unity engine: where a web request's reply body goes (and what was sent up).
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal volatile byte[] m_Data;

        public byte[] data { get { return m_Data; } }

        public string text { get { return m_Data == null ? "" : Encoding.UTF8.GetString(m_Data); } }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer()
        {
        }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        // The reply decoded as an image, or null when it is none.
        public static Texture2D GetContent(UnityWebRequest www)
        {
            byte[] data = www.downloadHandler != null ? www.downloadHandler.data : null;
            var texture = new Texture2D(2, 2);
            return texture.LoadImage(data) ? texture : null;
        }
    }

    public class UploadHandler
    {
        internal byte[] m_Data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            m_Data = data;
        }
    }
}
