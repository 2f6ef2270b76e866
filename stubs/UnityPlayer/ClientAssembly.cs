// Stand-in for the host player: loading the client assembly. Its own dependencies are looked for beside it,
// and, for the NuGet packages a class library's build does not copy, in the NuGet package folder named by the
// client's .deps.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;

namespace UnityPlayer
{
    /// <summary>
    /// Loads the client assembly into the default load context and adds a Resolving handler for its
    /// dependencies. A missing dependency is looked for first as a .dll beside the client, then in
    /// a name-to-path map built from the package entries of its .deps.json, under NUGET_PACKAGES or
    /// the user's .nuget/packages folder.
    /// </summary>
    internal static class ClientAssembly
    {
        internal static Assembly Load(string path)
        {
            string directory = Path.GetDirectoryName(path);
            Dictionary<string, string> packaged = PackageAssemblies(Path.ChangeExtension(path, ".deps.json"));
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                string beside = Path.Combine(directory, name.Name + ".dll");
                if (File.Exists(beside)) return context.LoadFromAssemblyPath(beside);
                if (packaged.TryGetValue(name.Name, out string fromPackage) && File.Exists(fromPackage)) return context.LoadFromAssemblyPath(fromPackage);
                return null;
            };
            return AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
        }

        // Assembly name -> file in the NuGet package folder, for every package assembly the deps file lists.
        static Dictionary<string, string> PackageAssemblies(string depsFile)
        {
            var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(depsFile)) return found;
            string root = Environment.GetEnvironmentVariable("NUGET_PACKAGES");
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
            using JsonDocument deps = JsonDocument.Parse(File.ReadAllText(depsFile));
            if (!deps.RootElement.TryGetProperty("libraries", out JsonElement libraries)) return found;
            if (!deps.RootElement.TryGetProperty("targets", out JsonElement targets)) return found;
            foreach (JsonProperty target in targets.EnumerateObject())
            {
                foreach (JsonProperty library in target.Value.EnumerateObject())
                {
                    if (!library.Value.TryGetProperty("runtime", out JsonElement runtime)) continue;
                    if (!libraries.TryGetProperty(library.Name, out JsonElement info)) continue;
                    if (!info.TryGetProperty("type", out JsonElement type) || type.GetString() != "package") continue;
                    if (!info.TryGetProperty("path", out JsonElement packagePath)) continue;
                    foreach (JsonProperty file in runtime.EnumerateObject())
                    {
                        string full = Path.Combine(root, packagePath.GetString(), file.Name);
                        found[Path.GetFileNameWithoutExtension(file.Name)] = full;
                    }
                }
            }
            return found;
        }
    }
}
