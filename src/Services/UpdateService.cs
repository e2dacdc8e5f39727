/*
 * Fetches a JSON release manifest, compares its version with the one recorded on disk, and
 * installs a zipped build. DownloadAndInstallAsync runs its steps in order: clear staging, stream
 * the package to a file, check its SHA-256, and extract it. It then finds the folder holding the
 * game executable, copies that folder into the game root, records the new version and clears
 * staging again. The version is written only after the copy succeeds, so a failed run leaves the
 * previous version on record.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ParanormalEstatesLauncher.Models;

namespace ParanormalEstatesLauncher.Services;

public sealed class UpdateService
{
    private const string ManifestUrl = "https://releases.example/ParanormalEstates-Releases/main/channels/haunted-robberies/stable.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// One client serves both the manifest and the package, and the long timeout covers large
    /// downloads.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(30) };

    public async Task<UpdateManifest> GetManifestAsync(CancellationToken ct = default)
    {
        // When the LAUNCHER_MANIFEST_URL environment variable is set, it replaces the built-in
        // address.
        using var response = await _http.GetAsync(Environment.GetEnvironmentVariable("LAUNCHER_MANIFEST_URL") ?? ManifestUrl, ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        return await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, JsonOptions, ct)
               ?? throw new InvalidDataException("The update manifest was empty or invalid.");
    }

    public async Task<InstalledState> GetInstalledStateAsync()
    {
        // A missing or unreadable state file counts as version "0.0.0", so IsNewer treats any
        // parseable remote version above that as an update.
        if (!File.Exists(LauncherPaths.StateFile)) return new InstalledState();
        try { return JsonSerializer.Deserialize<InstalledState>(await File.ReadAllTextAsync(LauncherPaths.StateFile), JsonOptions) ?? new InstalledState(); }
        catch { return new InstalledState(); }
    }

    /// <summary>
    /// If either string fails to parse, no update is reported. Parts compare as numbers, so "1.2"
    /// against "1.10" compares 2 with 10 and is not newer.
    /// </summary>
    public static bool IsNewer(string remote, string local) =>
        Version.TryParse(remote, out var r) && Version.TryParse(local, out var l) && r > l;

    public async Task DownloadAndInstallAsync(UpdateManifest manifest, IProgress<double> progress, CancellationToken ct = default)
    {
        if (!manifest.Enabled || manifest.Package == null)
            throw new InvalidOperationException("This update channel does not currently have a downloadable build.");

        // Clearing first removes any download or extracted files left by an earlier failed run, so
        // stale files cannot mix with this package.
        ResetStaging();
        Directory.CreateDirectory(LauncherPaths.StagingRoot);

        using (var response = await _http.GetAsync(manifest.Package.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            // The response length is used when present, with the manifest size as a fallback. With
            // 50,000,000 total bytes and 10,000,000 read, the code reports 20. A total of zero or
            // less reports no progress.
            var total = response.Content.Headers.ContentLength ?? manifest.Package.SizeBytes;
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var output = new FileStream(LauncherPaths.DownloadFile, FileMode.Create, FileAccess.Write, FileShare.None, 1048576, true);
            var buffer = new byte[1048576];
            long readTotal = 0;
            int read;
            while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                readTotal += read;
                if (total > 0) progress.Report(Math.Clamp(readTotal * 100d / total, 0, 100));
            }
        }

        // The hash is checked before anything is extracted, so a mismatched download throws and
        // never reaches the game folder.
        await VerifySha256Async(LauncherPaths.DownloadFile, manifest.Package.Sha256, ct);
        Directory.CreateDirectory(LauncherPaths.ExtractRoot);
        ZipFile.ExtractToDirectory(LauncherPaths.DownloadFile, LauncherPaths.ExtractRoot, true);
        InstallPayload(FindWindowsPayloadRoot(LauncherPaths.ExtractRoot));

        var state = new InstalledState { Version = manifest.Version };
        Directory.CreateDirectory(LauncherPaths.GameRoot);
        await File.WriteAllTextAsync(LauncherPaths.StateFile, JsonSerializer.Serialize(state, JsonOptions), ct);
        ResetStaging();
    }

    private static string FindWindowsPayloadRoot(string extractedRoot)
    {
        // An executable at the top of the archive wins. Otherwise, among all directories holding
        // it, one named Windows in any letter case is preferred, then the first one found.
        if (File.Exists(Path.Combine(extractedRoot, "GhostsVsThieves.exe"))) return extractedRoot;
        var candidates = Directory.EnumerateFiles(extractedRoot, "GhostsVsThieves.exe", SearchOption.AllDirectories)
            .Select(Path.GetDirectoryName)
            .OfType<string>()
            .ToList();
        return candidates.FirstOrDefault(x => string.Equals(Path.GetFileName(x), "Windows", StringComparison.OrdinalIgnoreCase))
               ?? candidates.FirstOrDefault()
               ?? throw new InvalidDataException("Could not find the packaged GhostsVsThieves.exe inside the update.");
    }

    private static void InstallPayload(string payloadRoot)
    {
        Directory.CreateDirectory(LauncherPaths.GameRoot);
        // Files are copied over existing ones, and files already in the game folder that the
        // package lacks are left in place.
        foreach (var source in Directory.EnumerateFiles(payloadRoot, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(payloadRoot, source);
            var target = Path.Combine(LauncherPaths.GameRoot, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, true);
        }
    }

    private static async Task VerifySha256Async(string file, string expected, CancellationToken ct)
    {
        await using var stream = File.OpenRead(file);
        // ToHexString yields uppercase hex, so the ignore-case comparison also accepts a lowercase
        // manifest hash.
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Update verification failed. Expected SHA-256 {expected}, got {actual}.");
    }

    private static void ResetStaging() { if (Directory.Exists(LauncherPaths.StagingRoot)) Directory.Delete(LauncherPaths.StagingRoot, true); }
}
