/*
 * Checks AssemblyProtection.VerifyIntegrity against a fresh copy of the desktop build's manifest
 * and three assemblies: it must pass on the copy, fail after one byte of an assembly changes, pass
 * again once the bytes are restored, and fail once the manifest is deleted.
 */
using MelleVo.Core.Security;
using Xunit;

namespace MelleVo.Tests.Start;

public class AssemblyProtectionTests
{
    [Fact]
    public void VerifyIntegrity_TrueForTheBuiltSet_FalseWhenAnAssemblyChangesOrTheManifestIsMissing()
    {
        // A copy of what the desktop build wrote: the three assemblies and their manifest.
        string dir = Path.Combine(TestEnvironment.Root, "integrity-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (string name in new[] { AssemblyProtection.ManifestFileName, "MelleVo.Core.dll", "MelleVo.UI.dll", "MelleVo.Desktop.dll" })
            File.Copy(Path.Combine(RepositoryPaths.DesktopOutput, name), Path.Combine(dir, name));
        Assert.True(AssemblyProtection.VerifyIntegrity(dir));

        string ui = Path.Combine(dir, "MelleVo.UI.dll");
        byte[] original = File.ReadAllBytes(ui);
        byte[] changed = (byte[])original.Clone();
        // Flips the lowest bit of the middle byte, so the file length stays the same and only its
        // content differs.
        changed[changed.Length / 2] ^= 0x01;
        File.WriteAllBytes(ui, changed);
        Assert.False(AssemblyProtection.VerifyIntegrity(dir));

        File.WriteAllBytes(ui, original);
        Assert.True(AssemblyProtection.VerifyIntegrity(dir));
        File.Delete(Path.Combine(dir, AssemblyProtection.ManifestFileName));
        Assert.False(AssemblyProtection.VerifyIntegrity(dir));
    }
}
