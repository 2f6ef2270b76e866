// Stand-in for the Unity engine: Shader. Every shader name is known (none of them draws here).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        Shader()
        {
        }

        public static Shader Find(string name)
        {
            if (!Known.TryGetValue(name, out Shader shader))
            {
                shader = new Shader { name = name };
                Known[name] = shader;
            }
            return shader;
        }
    }
}
