namespace ParanormalEstatesLauncher.Models;

public sealed class UpdateManifest
{
    public bool Enabled { get; set; }
    public string Version { get; set; } = "";
    /// <summary>
    /// Null when the channel has no downloadable build.
    /// </summary>
    public UpdatePackage? Package { get; set; }
}
