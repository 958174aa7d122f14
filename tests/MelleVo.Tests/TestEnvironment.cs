using System.Runtime.CompilerServices;

namespace MelleVo.Tests;

/// <summary>
/// Points HOME and the XDG folders at a fresh temporary folder before any test runs, so that
/// wallets, settings and history never touch the real user's files.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Initialize()
    {
        Root = Path.Combine(Path.GetTempPath(), "mellevo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        // The folders exist, as on a user's machine: .NET names no ApplicationData folder that is missing.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, ".local", "share")).FullName);
    }
}
