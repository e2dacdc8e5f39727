/*
 * Holds the installed version, defaulting to "0.0.0" when unknown.
 */
namespace ParanormalEstatesLauncher.Models;

public sealed class InstalledState
{
    public string Version { get; set; } = "0.0.0";
}
