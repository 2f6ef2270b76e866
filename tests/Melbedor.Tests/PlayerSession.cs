using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Melbedor.Tests;

/// <summary>
/// Runs the client the way a player does: the built UnityPlayer loads the built client, and the test
/// types the player's commands and reads the texts it prints for each screen.
/// </summary>
sealed class PlayerSession : IDisposable
{
    readonly Process _process;
    readonly BlockingCollection<string> _lines = new();
    readonly bool _ownData;
    public readonly string DataFolder;

    /// <summary>
    /// Runs the given client, or else the one that plays against the game-server stand-in, keeping its
    /// data in a new folder or in <paramref name="dataFolder"/>, where a later session finds it again,
    /// on a screen of the player's default size or of <paramref name="size"/> ("WxH").
    /// </summary>
    public PlayerSession(string clientDll = null, string dataFolder = null, string size = "1280x720")
    {
        clientDll ??= GameServerProcess.Client();
        _ownData = dataFolder == null;
        DataFolder = dataFolder ?? Directory.CreateTempSubdirectory("melbedor-player").FullName;
        var start = new ProcessStartInfo(Dotnet, new[] { Built("stubs/UnityPlayer", "UnityPlayer.dll"), clientDll, "--size", size })
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.Environment["MELBEDOR_DATA"] = DataFolder;
        _process = Process.Start(start);
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public static string Root([CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", ".."));

    static string Dotnet => Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";

    /// <summary>A project's built dll, in the configuration these tests were built in.</summary>
    public static string Built(string project, string dll)
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));
        // Built with --artifacts-path, every project's output is bin/<project>/<configuration>.
        if (output.Parent.Name == "Melbedor.Tests")
            return Path.Combine(output.Parent.Parent.FullName, Path.GetFileNameWithoutExtension(dll), output.Name, dll);
        return Path.Combine(Root(), project, "bin", output.Parent.Name, "net10.0", dll);
    }

    public static string ClientDll => Built("002_MelbedorClient", "Melbedor.Client.dll");

    public void Send(string command) => _process.StandardInput.WriteLine(command);

    /// <summary>The texts of the last frame, each as (text, centre x, centre y, kind).</summary>
    public List<(string text, float x, float y, string kind)> Screen()
    {
        Send("screen");
        var texts = new List<(string, float, float, string)>();
        for (;;)
        {
            if (!_lines.TryTake(out string line, TimeSpan.FromSeconds(20))) throw new TimeoutException("the player printed no screen");
            if (line == "# end") return texts;
            if (line.StartsWith('#')) continue;
            string[] parts = line.Split(' ', 6);
            if (parts.Length < 6) continue;
            float F(int i) => float.Parse(parts[i], System.Globalization.CultureInfo.InvariantCulture);
            texts.Add((parts[5], F(1) + F(3) / 2f, F(2) + F(4) / 2f, parts[0]));
        }
    }

    /// <summary>Lets frames run until a text containing <paramref name="text"/> is on the screen.</summary>
    public (string text, float x, float y, string kind) WaitFor(string text, double seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        List<(string text, float x, float y, string kind)> last = null;
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            last = Screen();
            foreach (var shown in last)
                if (shown.text.Contains(text)) return shown;
            Send("wait 0.2");
        }
        throw new TimeoutException("'" + text + "' never showed; last screen:\n" + string.Join("\n", last?.Select(t => t.text) ?? []));
    }

    public void Click(string text) => Click(WaitFor(text));

    public void Click((string text, float x, float y, string kind) shown) =>
        Send(FormattableString.Invariant($"click {shown.x} {shown.y}"));

    /// <summary>Clicks the n-th text field or password field on the screen, then types into it.</summary>
    public void TypeInto(int field, string text)
    {
        Click(Screen().Where(t => t.kind.StartsWith("field") || t.kind.StartsWith("password")).ElementAt(field));
        Send("type " + text);
    }

    /// <summary>
    /// From the splash to the world on the first server: registers a new account and creates a
    /// character. Returns the character's name.
    /// </summary>
    public string EnterNewCharacter()
    {
        Click("Chạm để tải dữ liệu");
        Click("Long Môn");
        Click("Đăng ký");
        WaitFor("Tạo tài khoản");
        string digits = (DateTime.UtcNow.Ticks % 100000000 + Interlocked.Increment(ref _sessions)).ToString();
        TypeInto(0, "test" + digits);
        TypeInto(1, "matkhau1");
        TypeInto(2, "matkhau1");
        Click(Screen().Last(t => t.text == "Đăng ký"));
        WaitFor("Tên nhân vật dài");
        string name = "Hiep Si " + digits;
        TypeInto(0, name);
        Click(Screen().Last(t => t.text == "Tạo nhân vật"));
        WaitFor("kinh nghiệm");
        return name;
    }

    static int _sessions;

    public void Dispose()
    {
        try
        {
            Send("quit");
            if (!_process.WaitForExit(5000)) _process.Kill(true);
        }
        catch (Exception) { }
        _process.Dispose();
        if (_ownData)
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }
}
