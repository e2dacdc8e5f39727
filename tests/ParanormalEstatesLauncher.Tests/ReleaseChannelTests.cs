using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using ParanormalEstatesLauncher.Services;

namespace ParanormalEstatesLauncher.Tests;

/// <summary>
/// Checks and installs through UpdateService as the window calls it, against the stand-in release
/// channel that LAUNCHER_MANIFEST_URL points at.
/// </summary>
public sealed class ReleaseChannelTests : TestDataHome, IDisposable
{
    /// <summary>
    /// Constructed once per test with no arguments; the manifest URL comes from the environment
    /// variable, which each GetManifestAsync call sees afresh.
    /// </summary>
    private readonly UpdateService _updates = new();
    /// <summary>
    /// Keeps every channel started in the test, including ones a later Publish replaced, so Dispose
    /// can close all their listeners.
    /// </summary>
    private readonly List<ReleaseChannel> _channels = [];

    [Fact]
    public async Task Check_ReturnsWhatTheChannelPublishes_AndAMissingManifestThrows()
    {
        var channel = Publish("1.2.0", ("GhostsVsThieves.exe", "game"));

        var manifest = await _updates.GetManifestAsync();

        Assert.True(manifest.Enabled);
        Assert.Equal("1.2.0", manifest.Version);
        // The zip is fetched and hashed here the same way the stub computes it, so SizeBytes and
        // the uppercase hex Sha256 must reach the manifest unchanged.
        var zip = await new HttpClient().GetByteArrayAsync(manifest.Package!.Url);
        Assert.Equal(zip.LongLength, manifest.Package.SizeBytes);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(zip)), manifest.Package.Sha256);

        // The path becomes /beta.json, which the stub answers with 404, and GetManifestAsync must
        // surface that as HttpRequestException.
        Environment.SetEnvironmentVariable("LAUNCHER_MANIFEST_URL", channel.ManifestUrl.Replace("stable", "beta"));
        await Assert.ThrowsAsync<HttpRequestException>(() => _updates.GetManifestAsync());
    }

    [Fact]
    public async Task Install_CopiesTheWindowsBuild_RecordsTheVersion_AndClearsStaging()
    {
        // The server exe sits higher in the zip, so it is found first.
        Publish("1.0.0", ("Release/Windows/GhostsVsThieves.exe", "windows"), ("Release/Windows/Data/level.dat", "level"),
            ("Server/GhostsVsThieves.exe", "server"));
        var progress = new ProgressLog();

        await _updates.DownloadAndInstallAsync(await _updates.GetManifestAsync(), progress);

        // Release/Windows is flattened into GameRoot, so level.dat lands at GameRoot/Data, and
        // nothing from the Server folder is copied.
        Assert.Equal("windows", File.ReadAllText(LauncherPaths.GameExe));
        Assert.Equal("level", File.ReadAllText(Path.Combine(LauncherPaths.GameRoot, "Data", "level.dat")));
        Assert.False(Directory.Exists(Path.Combine(LauncherPaths.GameRoot, "Server")));
        Assert.Equal("1.0.0", (await _updates.GetInstalledStateAsync()).Version);
        // Only the last report is checked, and it must be exactly 100.
        Assert.Equal(100, progress[^1]);
        Assert.False(Directory.Exists(LauncherPaths.StagingRoot));
    }

    [Fact]
    public async Task Update_CopiesOverTheInstall_AndKeepsFilesTheNewBuildLacks()
    {
        Publish("1.0.0", ("GhostsVsThieves.exe", "old"), ("old.txt", "kept"));
        await _updates.DownloadAndInstallAsync(await _updates.GetManifestAsync(), new ProgressLog());
        // The new build has no old.txt; the install copies over the old one without deleting
        // anything, so old.txt survives while the exe is overwritten.
        Publish("1.1.0", ("GhostsVsThieves.exe", "new"));

        await _updates.DownloadAndInstallAsync(await _updates.GetManifestAsync(), new ProgressLog());

        Assert.Equal("new", File.ReadAllText(LauncherPaths.GameExe));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(LauncherPaths.GameRoot, "old.txt")));
        Assert.Equal("1.1.0", (await _updates.GetInstalledStateAsync()).Version);
    }

    [Fact]
    public async Task Install_Refuses_AWrongChecksum_ADisabledChannel_AndAZipWithoutTheGame()
    {
        Publish("1.0.0", ("GhostsVsThieves.exe", "game"));
        var tampered = await _updates.GetManifestAsync();
        // The checksum is changed after parsing, so the download itself is intact and only the
        // manifest disagrees; the install must fail before writing the exe or the state file.
        tampered.Package!.Sha256 = new string('0', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => _updates.DownloadAndInstallAsync(tampered, new ProgressLog()));
        Assert.False(File.Exists(LauncherPaths.GameExe));
        Assert.False(File.Exists(LauncherPaths.StateFile));

        // No files means a disabled manifest with a null Package, which DownloadAndInstallAsync
        // rejects with InvalidOperationException.
        Publish("1.0.0");
        var disabled = await _updates.GetManifestAsync();
        await Assert.ThrowsAsync<InvalidOperationException>(() => _updates.DownloadAndInstallAsync(disabled, new ProgressLog()));

        // The zip has no GhostsVsThieves.exe anywhere, so the install fails and still records no
        // version.
        Publish("1.0.0", ("readme.txt", "no game here"));
        var empty = await _updates.GetManifestAsync();
        await Assert.ThrowsAsync<InvalidDataException>(() => _updates.DownloadAndInstallAsync(empty, new ProgressLog()));
        Assert.False(File.Exists(LauncherPaths.StateFile));
    }

    /// <summary>
    /// Starts the stand-in channel with a build made of the given files (none: a disabled
    /// channel) and points the launcher at it.
    /// </summary>
    private ReleaseChannel Publish(string version, params (string Path, string Text)[] files)
    {
        // Stays null when no files are given, which makes the stub serve a disabled manifest with
        // no package.
        string? build = null;
        if (files.Length > 0)
        {
            build = Directory.CreateTempSubdirectory("launcher-build").FullName;
            foreach (var (path, text) in files)
            {
                var target = Path.Combine(build, path);
                // Nested paths such as Release/Windows/Data/level.dat need their folders created
                // before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllText(target, text);
            }
        }
        // Binding port 0 lets the system pick a free loopback port; the listener is stopped at
        // once so HttpListener can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var channel = ReleaseChannel.Start(port, version, build);
        _channels.Add(channel);
        Environment.SetEnvironmentVariable("LAUNCHER_MANIFEST_URL", channel.ManifestUrl);
        return channel;
    }

    /// <summary>
    /// Closing each listener ends its serving loop.
    /// </summary>
    public void Dispose() => _channels.ForEach(channel => channel.Dispose());

    /// <summary>
    /// Being the list itself, the log can be indexed directly, as progress[^1] does.
    /// </summary>
    private sealed class ProgressLog : List<double>, IProgress<double>
    {
        public void Report(double value) => Add(value);
    }
}
