using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Melbedor.Tests;

/// <summary>
/// The built game-server stand-in, started once on free ports for the tests that play against it and
/// ended with them, and a copy of the built client whose BuildInfo points at it.
/// </summary>
static class GameServerProcess
{
    static readonly Lazy<Process> Server = new(() => Start(Lines, _httpPort = FreePort(), null));
    static readonly List<string> Lines = new();
    static int _httpPort;

    /// <summary>Starts the stand-in if need be; returns the client that plays against it.</summary>
    public static string Client()
    {
        _ = Server.Value;
        return ClientCopy.Value;
    }

    static readonly Lazy<string> ClientCopy = new(() => CopyClient("http://127.0.0.1:" + _httpPort));

    /// <summary>A copy of the built client whose BuildInfo.json names <paramref name="authUrl"/>.</summary>
    public static string CopyClient(string authUrl)
    {
        string folder = Directory.CreateTempSubdirectory("melbedor-client").FullName;
        string built = Path.GetDirectoryName(PlayerSession.ClientDll);
        foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(folder, Path.GetRelativePath(built, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        File.WriteAllText(Path.Combine(folder, "Resources", "Melbedor", "BuildInfo.json"),
            "{ \"version\": \"0.1.0\", \"url\": \"\", \"authUrl\": \"" + authUrl + "\" }");
        return Path.Combine(folder, "Melbedor.Client.dll");
    }

    /// <summary>A port nothing listens on now.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Waits for a line the stand-in prints (it prints every packet it gets, decoded).</summary>
    public static bool Printed(string text, double seconds = 10, int times = 1) => Printed(Lines, text, seconds, times);

    /// <summary>Waits for a line a stand-in of the caller's own prints into <paramref name="lines"/>.</summary>
    public static bool Printed(List<string> lines, string text, double seconds = 10, int times = 1)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        do
        {
            lock (lines) if (lines.Count(l => l.Contains(text)) >= times) return true;
            Thread.Sleep(100);
        } while (DateTime.UtcNow < until);
        return false;
    }

    static readonly List<string> LevelledLines = new();

    /// <summary>
    /// Starts, if need be, a second stand-in with Data/standin-level20.json read over its settings (a new
    /// character of level 20 with gold, gems and skill points, owning nothing, its bag locked, the
    /// president of a guild); returns the client that plays against it.
    /// </summary>
    public static string LevelledClient() => Levelled.Value;

    static readonly Lazy<string> Levelled = new(() =>
    {
        int port = FreePort();
        Start(LevelledLines, port, Path.Combine(AppContext.BaseDirectory, "Data", "standin-level20.json"));
        return CopyClient("http://127.0.0.1:" + port);
    });

    /// <summary>Waits for a line the levelled stand-in prints.</summary>
    public static bool PrintedByLevelled(string text, double seconds = 10) => Printed(LevelledLines, text, seconds);

    /// <summary>
    /// A stand-in of the caller's own, which it may pause and must end, with the file <paramref name="settings"/> of
    /// Data/ read over its settings.json and what it prints put in <paramref name="lines"/>, if given; and the
    /// client that plays against it.
    /// </summary>
    public static (Process server, string client) OwnServer(string settings = null, List<string> lines = null)
    {
        int port = FreePort();
        return (Start(lines ?? new List<string>(), port, settings == null ? null : Path.Combine(AppContext.BaseDirectory, "Data", settings)),
                CopyClient("http://127.0.0.1:" + port));
    }

    static Process Start(List<string> lines, int httpPort, string settings)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            new[] { PlayerSession.Built("stubs/GameServer", "GameServer.dll") })
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
        };
        if (settings != null) start.Environment["MELBEDOR_SETTINGS"] = settings;
        using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            start.Environment["MELBEDOR_UDP_PORT"] = ((IPEndPoint)udp.Client.LocalEndPoint).Port.ToString();
        start.Environment["MELBEDOR_HTTP_PORT"] = httpPort.ToString();
        var process = Process.Start(start);
        var ready = new TaskCompletionSource();
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (lines) lines.Add(e.Data);
            if (e.Data.Contains("HTTP http://")) ready.TrySetResult();
        };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        process.Exited += (_, _) => ready.TrySetResult();
        process.EnableRaisingEvents = true;
        ready.Task.Wait(TimeSpan.FromSeconds(30));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(true); } catch (Exception) { } };
        return process;
    }
}
