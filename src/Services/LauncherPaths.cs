/*
 * Fixed file and folder locations under the user's local application data folder, computed once
 * when the class is first used.
 */
using System;
using System.IO;

namespace ParanormalEstatesLauncher.Services;

public static class LauncherPaths
{
    public static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Harrow Lane Games", "Paranormal Estates");
    public static readonly string GameRoot = Path.Combine(Root, "Haunted Robberies");
    public static readonly string StateFile = Path.Combine(GameRoot, "installed.json");
    public static readonly string GameExe = Path.Combine(GameRoot, "GhostsVsThieves.exe");
    /// <summary>
    /// Staging sits beside the game folder rather than inside it, so deleting staging leaves the
    /// installed game untouched.
    /// </summary>
    public static readonly string StagingRoot = Path.Combine(Root, "_staging");
    public static readonly string DownloadFile = Path.Combine(StagingRoot, "update.zip");
    public static readonly string ExtractRoot = Path.Combine(StagingRoot, "extracted");
}
