using System.Security.Cryptography;

namespace MelleVo.Core.Security;

/// <summary>
/// Checks that the MelleVo assemblies are the ones the build wrote. After build and publish, the desktop
/// project (target WriteIntegrityManifest) stores the SHA-256 of each beside them in
/// <see cref="ManifestFileName"/>, one "&lt;hex&gt;  &lt;file&gt;" line an assembly (the sha256sum format).
/// Self-contained: it runs before logging and DI.
/// </summary>
public static class AssemblyProtection
{
    public const string ManifestFileName = "MelleVo.integrity";

    private static readonly string[] Assemblies = { "MelleVo.Core.dll", "MelleVo.UI.dll", "MelleVo.Desktop.dll" };

    /// <summary>Checks the assemblies beside the running program.</summary>
    public static bool VerifyIntegrity() => VerifyIntegrity(AppContext.BaseDirectory);

    /// <summary>
    /// False when the manifest is missing or unreadable, names no hash for an assembly, or an assembly is
    /// missing or differs from its hash.
    /// </summary>
    public static bool VerifyIntegrity(string directory)
    {
        try
        {
            string manifestPath = Path.Combine(directory, ManifestFileName);
            if (!File.Exists(manifestPath))
                return false;

            var expected = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in File.ReadAllLines(manifestPath))
            {
                string[] parts = line.Split(' ', 2, StringSplitOptions.TrimEntries);
                if (parts.Length == 2)
                    expected[parts[1].TrimStart('*')] = parts[0];
            }

            foreach (string name in Assemblies)
            {
                string path = Path.Combine(directory, name);
                if (!expected.TryGetValue(name, out string? hash) || !File.Exists(path))
                    return false;
                using var stream = File.OpenRead(path);
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), hash, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }
}
