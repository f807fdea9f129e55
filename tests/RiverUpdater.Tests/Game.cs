using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh temporary game folder with the stand-in RIVER.exe, and the built updater run in it with
/// mono the way the game starts it. Every run has a time limit, after which the process is killed.
/// </summary>
sealed class Game
{
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    static readonly string UpdaterExe = Path.Combine(Root, "src", "bin", "Debug", "net48", "RiverUpdater.exe");
    static readonly string RiverExe = Path.Combine(Root, "stubs", "RIVER", "bin", "Debug", "net48", "RIVER.exe");
    const int Limit = 30000;

    public readonly string Dir = Path.Combine(Path.GetTempPath(), "river-" + Guid.NewGuid().ToString("N"));
    public string Update => Path.Combine(Dir, "RIVER_Update");

    public Game(bool withRiver = true)
    {
        Directory.CreateDirectory(Path.Combine(Update, "new"));
        if (withRiver) File.Copy(RiverExe, Path.Combine(Dir, "RIVER.exe"));
    }

    static string FindRoot(string dir)
    {
        while (!File.Exists(Path.Combine(dir, "src", "RiverUpdater.csproj"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    public void Write(string rel, string text)
    {
        string path = Path.Combine(Dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    public string Read(string rel) => File.ReadAllText(Path.Combine(Dir, rel));

    public bool Exists(string rel) => File.Exists(Path.Combine(Dir, rel));

    /// <summary>Puts a download into RIVER_Update/new and returns its plan line.</summary>
    public string Put(string rel, string text)
    {
        Write("RIVER_Update/new/" + rel, text);
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        return "put\t" + rel + "\t" + hash;
    }

    public void Plan(params string[] lines) => Write("RIVER_Update/plan.txt", string.Join("\n", lines) + "\n");

    public static Process Start(string cwd, params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono") { UseShellExecute = false, WorkingDirectory = cwd };
        info.ArgumentList.Add(UpdaterExe);
        foreach (string arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info);
    }

    /// <summary>Runs the updater on this folder and returns its exit code.</summary>
    public int Run(int pid = -1) => Exit(Start(Dir, "--pid", pid.ToString(), "--dir", Dir));

    public static int Exit(Process p)
    {
        if (!p.WaitForExit(Limit))
        {
            p.Kill(true);
            Assert.Fail("the updater did not exit in time");
        }
        return p.ExitCode;
    }

    /// <summary>Closes the updater's message box, whose window name starts with RIVER.</summary>
    public static void CloseBox(Process updater)
    {
        string id = Poll(() => Xdotool("search", "--name", "^RIVER").Split('\n')[0].Trim());
        if (id == null)
        {
            updater.Kill(true);
            Assert.Fail("no message box was shown");
        }
        Xdotool("windowfocus", "--sync", id);
        Xdotool("key", "--window", id, "Return");
    }

    static string Xdotool(params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true };
        foreach (string arg in args) info.ArgumentList.Add(arg);
        using Process p = Process.Start(info);
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>The lines that the stand-in game was started with, once it has written them.</summary>
    public string[] RiverArgs()
    {
        string path = Path.Combine(Dir, "river-args.txt");
        Assert.True(Poll(() => File.Exists(path) ? "yes" : null) != null, "the game was not started again");
        Thread.Sleep(300);
        return File.ReadAllLines(path);
    }

    public string Log() => Read("RIVER_Update/updater-log.txt");

    static string Poll(Func<string> probe)
    {
        for (Stopwatch sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < Limit; Thread.Sleep(200))
        {
            string found = probe();
            if (!string.IsNullOrEmpty(found)) return found;
        }
        return null;
    }
}
