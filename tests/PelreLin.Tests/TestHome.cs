using System.Runtime.CompilerServices;
using Xunit;

// The code under test keeps its files in one per-user folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelreLin.Tests;

/// <summary>
/// Points HOME and the XDG folders at one temporary folder before any test runs, so the code's
/// %AppData% / %LocalAppData% paths never touch the real profile. Windows ignores these variables,
/// so there the tests refuse to run.
/// </summary>
internal static class TestHome
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The tests run on Linux or macOS: on Windows they would touch the real profile.");
        Root = Path.Combine(Path.GetTempPath(), "pelrelin-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        // GetFolderPath answers "" for a folder that does not exist, so they are made here.
        var config = Directory.CreateDirectory(Path.Combine(Root, ".config")).FullName;
        var data = Directory.CreateDirectory(Path.Combine(Root, ".local", "share")).FullName;
        Directory.CreateDirectory(Path.Combine(Root, "Desktop"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("CODEX_HOME", Path.Combine(Root, ".codex"));
    }

    public static string NewDir()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>Records progress reports synchronously.</summary>
internal sealed class ProgressLog : IProgress<double>
{
    public readonly List<double> Values = new();
    public void Report(double value) { lock (Values) Values.Add(value); }
}
