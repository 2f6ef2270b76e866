// Stand-in for the Unity engine: Material, a shader and its settings (held; nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        internal Shader m_Shader;
        readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            m_Shader = shader;
            color = Color.white;
        }

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            m_Colors = new Dictionary<string, Color>(source.m_Colors);
            m_Floats = new Dictionary<string, float>(source.m_Floats);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
            name = source.name;
        }

        public Color color
        {
            get { return m_Colors.TryGetValue("_Color", out Color c) ? c : Color.white; }
            set { m_Colors["_Color"] = value; }
        }

        public Texture mainTexture { get; set; }

        public int renderQueue { get; set; } = 2000;

        public void SetColor(string name, Color value) { m_Colors[name] = value; }
        public void SetFloat(string name, float value) { m_Floats[name] = value; }
        /// <summary>
        /// This stub only records keywords. In Unity they also choose the shader variant used to
        /// draw.
        /// </summary>
        public void EnableKeyword(string keyword) { m_Keywords.Add(keyword); }
    }
}
