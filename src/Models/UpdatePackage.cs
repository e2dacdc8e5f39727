/*
 * Describes one downloadable build: its location, byte length and SHA-256 hex.
 */
namespace ParanormalEstatesLauncher.Models;

public sealed class UpdatePackage
{
    public string Url { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = "";
}
