// Stand-in for the host player: the part of a Unity player that is not the engine. It loads the client
// assembly, runs its [RuntimeInitializeOnLoadMethod] methods, then runs frames about 30 times a second and
// feeds them the commands read from standard input or a script (see Commands).
//
//   UnityPlayer [CLIENT.dll] [--script FILE] [--size WxH]
//
// CLIENT.dll defaults to the newest Melbedor.Client.dll under 002_MelbedorClient/bin, looked for from this
// program's folder and the current folder upwards. Resources are read from "Resources" beside it;
// Application.persistentDataPath is $MELBEDOR_DATA, or "PlayerData" beside this program.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace UnityPlayer
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            string client = null;
            string script = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--script":
                        script = args[++i];
                        break;
                    case "--size":
                        if (!ParseSize(args[++i], out int width, out int height))
                        {
                            Console.Error.WriteLine("--size wants WxH, e.g. 1280x720");
                            return 2;
                        }
                        Screen.s_Width = width;
                        Screen.s_Height = height;
                        break;
                    default:
                        client = args[i];
                        break;
                }
            }

            client = client ?? FindClient();
            if (client == null || !File.Exists(client))
            {
                Console.Error.WriteLine("No client assembly: give the path to Melbedor.Client.dll, or build 002_MelbedorClient first.");
                return 2;
            }
            client = Path.GetFullPath(client);
            Console.Error.WriteLine("[Player] client " + client + ", screen " + Screen.s_Width + "x" + Screen.s_Height);

            Assembly assembly = ClientAssembly.Load(client);
            Resources.s_Root = Path.Combine(Path.GetDirectoryName(client), "Resources");
            Application.s_Version = VersionOf(assembly);

            TextReader input = script != null ? File.OpenText(script) : Console.In;
            var commands = new Commands(input);
            PlayerLoop.RunInitializers(assembly);
            int code = new FrameRunner(commands).Run();
            PlayerLoop.Quit();
            return code;
        }

        static bool ParseSize(string text, out int width, out int height)
        {
            width = height = 0;
            string[] parts = text.ToLowerInvariant().Split('x');
            return parts.Length == 2 && int.TryParse(parts[0], out width) && int.TryParse(parts[1], out height) && width > 0 && height > 0;
        }

        static string VersionOf(Assembly assembly)
        {
            var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (informational != null) return informational.InformationalVersion.Split('+')[0];
            return assembly.GetName().Version?.ToString() ?? "1.0";
        }

        static string FindClient()
        {
            foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string bin = Path.Combine(dir.FullName, "002_MelbedorClient", "bin");
                    if (!Directory.Exists(bin)) continue;
                    string newest = Directory.GetFiles(bin, "Melbedor.Client.dll", SearchOption.AllDirectories)
                        .OrderByDescending(File.GetLastWriteTimeUtc)
                        .FirstOrDefault();
                    if (newest != null) return newest;
                }
            }
            return null;
        }
    }
}
