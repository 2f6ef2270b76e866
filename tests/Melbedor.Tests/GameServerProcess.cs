using System.Diagnostics;

namespace Melbedor.Tests;

/// <summary>
/// The built game-server stand-in, started once for the tests that play against it and ended with them.
/// A stand-in the developer already runs on the same ports serves them just as well.
/// </summary>
static class GameServerProcess
{
    static readonly Lazy<Process> Server = new(Start);
    static readonly List<string> Lines = new();

    public static void EnsureStarted() => _ = Server.Value;

    /// <summary>Waits for a line the stand-in prints (it prints every packet it gets, decoded).</summary>
    public static bool Printed(string text, double seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        do
        {
            lock (Lines) if (Lines.Any(l => l.Contains(text))) return true;
            Thread.Sleep(100);
        } while (DateTime.UtcNow < until);
        return false;
    }

    static Process Start()
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            new[] { PlayerSession.Built("stubs/GameServer", "GameServer.dll") })
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
        };
        var process = Process.Start(start);
        var ready = new TaskCompletionSource();
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (Lines) Lines.Add(e.Data);
            if (e.Data.Contains("HTTP http://")) ready.TrySetResult();
        };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (Lines) Lines.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        process.Exited += (_, _) => ready.TrySetResult();
        process.EnableRaisingEvents = true;
        ready.Task.Wait(TimeSpan.FromSeconds(30));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(true); } catch (Exception) { } };
        return process;
    }
}
