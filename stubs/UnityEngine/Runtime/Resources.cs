// Stand-in for the Unity engine: Resources, assets shipped with the client. They are read from the folder
// "Resources" beside the client assembly: "Fonts/X" is any file Fonts/X.* there. Text files load as TextAsset,
// PNG/JPEG as Texture2D or Sprite, and any file of the name as a Font, TMP font or TMP sprite asset (which
// draw nothing here). A missing file gives null.
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;

namespace UnityEngine
{
    public sealed class Resources
    {
        internal static string s_Root;
        static readonly Dictionary<(string, Type), Object> Loaded = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object
        {
            if (Loaded.TryGetValue((path, typeof(T)), out Object cached) && cached != null) return (T)cached;
            string file = FindFile(path);
            if (file == null) return null;
            Object asset = Make(typeof(T), file, Path.GetFileName(path));
            if (asset == null) return null;
            Loaded[(path, typeof(T))] = asset;
            return (T)asset;
        }

        static string FindFile(string path)
        {
            if (s_Root == null || string.IsNullOrEmpty(path)) return null;
            string directory = Path.Combine(s_Root, Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(directory)) return null;
            string name = Path.GetFileName(path);
            foreach (string file in Directory.GetFiles(directory))
            {
                if (file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.Ordinal)) return file;
            }
            return null;
        }

        static Object Make(Type type, string file, string name)
        {
            Object asset = null;
            if (type == typeof(TextAsset))
            {
                asset = new TextAsset(File.ReadAllBytes(file));
            }
            else if (type == typeof(Texture2D) || type == typeof(Texture))
            {
                var texture = new Texture2D(2, 2);
                if (texture.LoadImage(File.ReadAllBytes(file))) asset = texture;
            }
            else if (type == typeof(Sprite))
            {
                var texture = new Texture2D(2, 2);
                if (texture.LoadImage(File.ReadAllBytes(file)))
                {
                    texture.name = name;
                    asset = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                }
            }
            else if (type == typeof(Font))
            {
                asset = new Font();
            }
            else if (type == typeof(TMP_FontAsset))
            {
                asset = TMP_FontAsset.Named(name);
            }
            else if (type == typeof(TMP_SpriteAsset))
            {
                asset = new TMP_SpriteAsset();
            }
            if (asset != null) asset.name = name;
            return asset;
        }

        // The engine's own assets: its fonts are always there.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font)) return null;
            Object font = new Font { name = Path.GetFileNameWithoutExtension(path) };
            return (T)font;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            if (Object.IsNull(assetToUnload)) return;
            assetToUnload.m_Destroyed = true;
        }
    }
}
