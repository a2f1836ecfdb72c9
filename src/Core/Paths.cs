using System.IO;

namespace Handoff.Core;

/// <summary>Where this installation keeps its data, and the switches of this run (from the command line).</summary>
public static class Paths
{
    /// <summary>The user's local app-data folder + Handoff, or a throw-away folder in scratch mode.</summary>
    public static string DataDir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Handoff");
    public static string DbFile => Path.Combine(DataDir, "handoff.db");
    public static string IdentityFile => Path.Combine(DataDir, "identity.key");
    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);

    public static string Downloads => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    public static string DefaultReceived => Path.Combine(Downloads, "Handoff");

    /// <summary>Test mode: only 127.0.0.1 is used, for listening, announcing and links.</summary>
    public static bool Loopback { get; set; }
    /// <summary>Nothing outside DataDir is written: no registry value, no Send To link.</summary>
    public static bool Scratch { get; set; }
    /// <summary>Keeps the command pipe of one instance apart from another's.</summary>
    public static string InstanceKey { get; set; } = "";
    /// <summary>A port for this run only; never saved.</summary>
    public static int? PortOverride { get; set; }

    /// <summary>Reads <c>--scratch</c>, <c>--loopback</c> and <c>--port n</c>; other arguments are left to the caller.</summary>
    public static void Read(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--scratch") Scratch = true;
            else if (args[i] == "--loopback") Loopback = true;
            else if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[++i], out var port)) PortOverride = port;
        }
        if (Scratch) DataDir = Path.Combine(Path.GetTempPath(), "Handoff-scratch-" + Guid.NewGuid().ToString("N")[..8]);
        // Instances started with other switches answer only their own kind, so a test copy never takes a real one's commands.
        InstanceKey = (Scratch ? ".scratch" : "") + (Loopback ? ".loopback" : "") + (PortOverride is int p ? "." + p : "");
    }
}

/// <summary>One line per event in DataDir\handoff.log.</summary>
public static class Log
{
    static readonly object Gate = new();

    public static void Write(string text)
    {
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                File.AppendAllText(Path.Combine(Paths.DataDir, "handoff.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {text}{Environment.NewLine}");
            }
        }
        catch { }
    }
}

/// <summary>The program's version, shown in Settings.</summary>
public static class Licensing
{
    public static string Version => typeof(Licensing).Assembly.GetName().Version?.ToString(3) ?? "";
}
