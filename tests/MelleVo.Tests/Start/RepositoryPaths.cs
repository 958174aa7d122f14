namespace MelleVo.Tests.Start;

/// <summary>Folders of the repository seen from the test's build output.</summary>
internal static class RepositoryPaths
{
    /// <summary>The folder that holds MelleVo.sln.</summary>
    public static string Root
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "MelleVo.sln")))
                dir = dir.Parent ?? throw new DirectoryNotFoundException("MelleVo.sln not found above the test output");
            return dir.FullName;
        }
    }

    /// <summary>The desktop project's build output of the same configuration as this test run.</summary>
    public static string DesktopOutput =>
        Path.Combine(Root, "003_MelleVoDesktop",
            Path.GetRelativePath(Path.Combine(Root, "tests", "MelleVo.Tests"), AppContext.BaseDirectory));
}
