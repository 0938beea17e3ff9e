using System.Diagnostics;
using Mirage.Check.Checks;
using Xunit;

namespace Mirage.Check.Tests;

/// <summary>
/// Every test is in this one collection, so none runs beside another: they share the process's
/// current folder, its environment, Mono's registry and the stand-in server.
/// </summary>
[CollectionDefinition(Name)]
public sealed class Everything : ICollectionFixture<StandIn>
{
    public const string Name = "everything";
}

/// <summary>
/// Starts stubs/UpdateServer on 127.0.0.1 with a patch folder made here, and points the program at
/// it before Server is first used. The per-user folders the checks read (the launcher's folder,
/// Epic's logs, the event log) are moved into a temporary folder too, so that no test reads or
/// leaves anything in the real ones.
/// </summary>
public sealed class StandIn : IDisposable
{
    /// <summary>Deep enough below the temporary folder that dir.found's own search, three levels
    /// down from the drive's root, never finds a game folder made here.</summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "check-tests", Guid.NewGuid().ToString("N"), "run");

    /// <summary>The patch folder; its name is the update's version.</summary>
    public static readonly string Patch = Path.Combine(Root, "patch", "7.1.0");
    public static string Launcher => Path.Combine(Patch, "Mirage.Launcher.new");
    public static string Reports => Path.Combine(Root, "patch", "reports");

    readonly Process _server;
    static int _games;

    public StandIn()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir("data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir("config"));
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Dir("eventlog"));
        // Windows always has its Application log; Mono's exists once a source writes to it.
        foreach (var source in new[] { "Application Error", "Application Hang" })
            EventLog.CreateEventSource(source, "Application");
        Directory.CreateDirectory(Patch);
        var launcher = new byte[300_000];
        new Random(7).NextBytes(launcher);
        File.WriteAllBytes(Launcher, launcher);

        var top = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(top, "stubs"))) top = Path.GetDirectoryName(top.TrimEnd('/'))!;
        var dll = Path.Combine(top, "stubs", "UpdateServer", "bin", "Debug", "net10.0", "UpdateServer.dll");
        var pinFile = Path.Combine(Root, "pin");
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --patch \"{Patch}\" --pin-file \"{pinFile}\"")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        // The pin file is written once the server listens.
        var wait = Stopwatch.StartNew();
        while (!File.Exists(pinFile) || !File.ReadAllText(pinFile).EndsWith("="))
        {
            if (_server.HasExited || wait.Elapsed > TimeSpan.FromSeconds(60))
                throw new InvalidOperationException("stubs/UpdateServer did not start: build it with `dotnet build stubs/UpdateServer`");
            Thread.Sleep(100);
        }
        Environment.SetEnvironmentVariable("MIRAGE_CHECK_HOST", "127.0.0.1");
        Environment.SetEnvironmentVariable("MIRAGE_CHECK_PIN", File.ReadAllText(pinFile));
    }

    public void Dispose()
    {
        _server.Kill();
        _server.WaitForExit();
        Directory.Delete(Path.GetDirectoryName(Root)!, true);
    }

    public static string Dir(params string[] parts)
        => Directory.CreateDirectory(Path.Combine(new[] { Root }.Concat(parts).ToArray())).FullName;

    /// <summary>A new game folder: the launcher and the files named, all empty.</summary>
    public static string Game(params string[] files)
    {
        var dir = Dir("games", (++_games).ToString(), "game");
        foreach (var f in files.Append("Mirage.Launcher.exe"))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f))!);
            File.WriteAllBytes(Path.Combine(dir, f), new byte[0]);
        }
        return dir;
    }

    /// <summary>A file with a PE header for the machine given.</summary>
    public static byte[] Pe(ushort machine)
    {
        var b = new byte[128];
        b[0] = (byte)'M'; b[1] = (byte)'Z';
        b[0x3C] = 0x40;
        b[0x40] = (byte)'P'; b[0x41] = (byte)'E';
        b[0x44] = (byte)machine; b[0x45] = (byte)(machine >> 8);
        return b;
    }

    /// <summary>A running program of that name: a copy of sleep, ended when disposed.</summary>
    public static IDisposable Running(string name)
    {
        var file = Path.Combine(Dir("bin"), name);
        File.Copy("/bin/sleep", file, true);
        var process = Process.Start(file, "60")!;
        // Start returns before the new process has loaded the program, and until then it has
        // another name.
        SpinWait.SpinUntil(() => Process.GetProcessesByName(name).Length > 0, TimeSpan.FromSeconds(10));
        return new Ending(process);
    }

    sealed class Ending(Process process) : IDisposable
    {
        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }

    /// <summary>Windows' hosts file for the checks: they read it below Environment.SystemDirectory,
    /// which is empty under Mono, so it is found from the current folder.</summary>
    public static Folder Hosts(string text)
    {
        var dir = Dir("windows", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "drivers", "etc"));
        File.WriteAllText(Path.Combine(dir, "drivers", "etc", "hosts"), text);
        return new Folder(dir);
    }

    public sealed class Folder : IDisposable
    {
        readonly string _before = Environment.CurrentDirectory;
        public Folder(string dir) { Path = dir; Environment.CurrentDirectory = dir; }
        public string Path { get; }
        public void Dispose() => Environment.CurrentDirectory = _before;
    }

    public static Context Ctx(string? gameDir = null) => new() { GameDir = gameDir! };
    public static CheckItem Item() => new("test", "", "test");
}
