/*
 * Tests IsNewer and GetInstalledStateAsync directly, with TestDataHome clearing the data folder so
 * the state file starts absent.
 */
using ParanormalEstatesLauncher.Services;

namespace ParanormalEstatesLauncher.Tests;

public class UpdateServiceTests : TestDataHome
{
    /// <summary>
    /// Versions compare numerically (1.2 is older than 1.10); a prerelease suffix or an unparseable
    /// local version gives false.
    /// </summary>
    [Theory]
    [InlineData("1.1.0", "1.0.0", true)]
    [InlineData("1.0.0", "1.0.0", false)]
    [InlineData("0.9.0", "1.0.0", false)]
    [InlineData("1.2", "1.10", false)]
    [InlineData("1.1.0-beta", "1.0.0", false)]
    [InlineData("1.1.0", "unknown", false)]
    public void IsNewer_OnlyForAStrictlyNewerParseableVersion(string remote, string local, bool expected) =>
        Assert.Equal(expected, UpdateService.IsNewer(remote, local));

    [Fact]
    public async Task GetInstalledState_ReadsTheStateFile_AndFallsBackTo000()
    {
        var updates = new UpdateService();
        Assert.Equal("0.0.0", (await updates.GetInstalledStateAsync()).Version);

        // The state file lives in GameRoot, so the folder must exist; malformed JSON falls back to
        // 0.0.0 rather than throwing.
        Directory.CreateDirectory(LauncherPaths.GameRoot);
        await File.WriteAllTextAsync(LauncherPaths.StateFile, "{ not json");
        Assert.Equal("0.0.0", (await updates.GetInstalledStateAsync()).Version);

        await File.WriteAllTextAsync(LauncherPaths.StateFile, """{ "version": "1.4.2" }""");
        Assert.Equal("1.4.2", (await updates.GetInstalledStateAsync()).Version);
    }
}
