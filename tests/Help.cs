using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PcPlatform;

static class Help
{
    public static readonly string Root = FindRoot();
    public static string Game { get { return Path.Combine(Root, "stubs", "game"); } }

    static string FindRoot()
    {
        string d = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs", "game"))) d = Path.GetDirectoryName(d);
        return d;
    }

    // A fresh copy of stubs/game, with these pc_settings.ini lines.
    public static string CopyGame(params string[] ini)
    {
        string to = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("n"));
        foreach (string f in Directory.GetFiles(Game, "*", SearchOption.AllDirectories))
        {
            string dst = Path.Combine(to, Path.GetRelativePath(Game, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.Copy(f, dst);
        }
        File.WriteAllLines(Path.Combine(to, "pc_settings.ini"), ini);
        return to;
    }

    // This process's own build: stubs/game.
    public static void ThisBuild()
    {
        lock (Root)
        {
            Harness.Env.Dir = Path.Combine(Game, "Dpr_Data");
            UnityEngine.Application.streamingAssetsPath = Path.Combine(Harness.Env.Dir, "StreamingAssets");
            PcLanConfig.Load();
        }
    }

    public static bool Until(Func<bool> ok, int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!ok()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(20); }
        return true;
    }
}

// A program of this repo in its own process; its output lines are collected.
sealed class Run : IDisposable
{
    readonly Process p;
    readonly List<string> lines = new List<string>();

    public Run(string dll, params string[] args)
    {
        var si = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
        si.ArgumentList.Add(dll);
        foreach (string a in args) si.ArgumentList.Add(a);
        p = Process.Start(si);
        p.OutputDataReceived += (o, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        p.BeginOutputReadLine();
    }

    public static Run Host(params string[] args) { return new Run(typeof(WorldHostApp.Program).Assembly.Location, args); }

    public StreamWriter Input { get { return p.StandardInput; } }

    // The first line that holds text, waiting for it; null if none comes.
    public string Line(string text, int ms = 15000)
    {
        string found = null;
        Help.Until(() => { lock (lines) found = lines.Find(l => l.Contains(text)); return found != null; }, ms);
        return found;
    }

    public int Exit(int ms = 15000) { return p.WaitForExit(ms) ? p.ExitCode : -1; }

    public void Dispose() { if (!p.HasExited) p.Kill(); p.WaitForExit(); }
}

// One WorldNet member in this process, and the events it has not yet been asked for.
sealed class Member : IDisposable
{
    public readonly WorldNet Net;
    readonly List<WorldEvent> events = new List<WorldEvent>();

    public Member(int port, ulong id, string fingerprint = "test", bool dedicated = false)
    {
        Net = new WorldNet(port, null, null, fingerprint, id, null, dedicated);
        Net.Start();
    }

    // The next event of this kind that ok accepts, taken from the list; null if none comes.
    public WorldEvent Next(byte kind, Func<WorldEvent, bool> ok = null, int ms = 8000)
    {
        WorldEvent found = null;
        Help.Until(() => { Net.Poll(events); found = events.Find(e => e.Kind == kind && (ok == null || ok(e))); return found != null; }, ms);
        events.Remove(found);
        return found;
    }

    public bool Joined { get { return Net.InWorld && !Net.IsHost; } }

    public void Dispose() { Net.Stop(); }
}
