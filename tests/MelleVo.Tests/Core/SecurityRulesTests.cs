/*
 * Tests the limits on seed recovery and the install identity. SeedRecoveryGuard keeps its counts
 * for the whole process, so each guard test starts with Reset and ends with Reset to leave nothing
 * for the next one.
 */
using MelleVo.Core.Security;
using Xunit;

namespace MelleVo.Tests.Core;

public class SecurityRulesTests
{
    [Fact]
    public void SeedRecoveryGuard_FreeForTwoSeedsAndTheSameSeedAgain_ThenLaddersNewOnes()
    {
        SeedRecoveryGuard.Reset();
        Assert.True(SeedRecoveryGuard.TryRecover("alpha words", out _, out _));
        Assert.True(SeedRecoveryGuard.TryRecover("beta words", out _, out _));
        // The first three different seeds all pass without waiting, and distinct counts them as
        // three.
        Assert.True(SeedRecoveryGuard.TryRecover("gamma words", out _, out int distinct));
        Assert.Equal(3, distinct);

        // A fourth new seed waits for the first rung; a seed already seen never waits.
        Assert.False(SeedRecoveryGuard.TryRecover("delta words", out var wait, out _));
        Assert.InRange(wait, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(30));
        // Case, outer spaces and repeated inner spaces don't make a new seed, so this counts as
        // "alpha words" and passes even while a new seed would have to wait.
        Assert.True(SeedRecoveryGuard.TryRecover("  ALPHA   words ", out _, out _));
        SeedRecoveryGuard.Reset();
    }

    [Fact]
    public void SeedRecoveryGuard_RefusesPastFortyAttemptsInADay()
    {
        SeedRecoveryGuard.Reset();
        for (int i = 0; i < 40; i++)
            Assert.True(SeedRecoveryGuard.TryBeginAttempt(out _));
        Assert.False(SeedRecoveryGuard.TryBeginAttempt(out var retryAfter));
        // Forty attempts pass and the forty-first is refused with a retry time of more than 23
        // hours.
        Assert.True(retryAfter > TimeSpan.FromHours(23));
        SeedRecoveryGuard.Reset();
    }

    [Fact]
    public void InstallIdentity_IsStableAndDerivesIndependentKeysPerDomain()
    {
        string id = InstallIdentity.Value;
        Assert.Matches("^[0-9a-f]{64}$", id);
        // The identity is stored in MelleVo/.install-id under the user's application data folder;
        // Trim allows for a trailing newline in the file.
        Assert.Equal(id, File.ReadAllText(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelleVo", ".install-id")).Trim());
        Assert.Equal(InstallIdentity.DeriveKey("a"), InstallIdentity.DeriveKey("a"));
        // The same domain string gives the same key on each call, and different domains give
        // different keys.
        Assert.NotEqual(InstallIdentity.DeriveKey("a"), InstallIdentity.DeriveKey("b"));
    }
}
