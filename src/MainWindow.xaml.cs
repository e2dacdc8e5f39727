/*
 * Drives a launcher window whose one primary button changes meaning with the result of a version
 * check. RefreshAsync reads the installed version and the remote manifest. It stores the manifest
 * and whether an install or update is due in fields, then sets the button text and status. The
 * click handler reads those fields and does one of three things: it downloads and installs through
 * the update service and checks again, it starts the game executable, or it reruns the check.
 */
using System.Windows;
using System.Diagnostics;
using System.IO;
using ParanormalEstatesLauncher.Services;
using ParanormalEstatesLauncher.Models;

namespace ParanormalEstatesLauncher;

public partial class MainWindow : Window
{
    private readonly UpdateService _updates = new();
    private UpdateManifest? _manifest;
    private bool _needsUpdate;

    public MainWindow()
    {
        InitializeComponent();
        // The first check runs once the window has loaded, so the controls it updates already
        // exist.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // The button stays disabled while checking, so a click cannot act on fields left over from
        // an earlier check.
        PrimaryButton.IsEnabled = false;
        PrimaryButton.Content = "PLEASE WAIT";
        StatusText.Text = "Checking for updates...";
        try
        {
            var installed = await _updates.GetInstalledStateAsync();
            _manifest = await _updates.GetManifestAsync();
            var gameExists = File.Exists(LauncherPaths.GameExe);
            // An install is due when the manifest is enabled and has a package, and either the
            // executable is missing or the remote version is newer. A manifest without a package
            // never offers one, even when no game is present.
            _needsUpdate = _manifest.Enabled && _manifest.Package != null &&
                           (!gameExists || UpdateService.IsNewer(_manifest.Version, installed.Version));
            VersionText.Text = $"Installed: {(gameExists ? installed.Version : "Not installed")}    Latest: {(_manifest.Enabled ? _manifest.Version : "No published build")}";
            if (_needsUpdate)
            {
                StatusText.Text = gameExists ? "An update is available." : "Haunted Robberies is ready to install.";
                PrimaryButton.Content = gameExists ? "UPDATE" : "INSTALL";
                PrimaryButton.IsEnabled = true;
            }
            else if (gameExists)
            {
                StatusText.Text = "Ready to steal things from a haunted house.";
                PrimaryButton.Content = "PLAY";
                PrimaryButton.IsEnabled = true;
            }
            else
            {
                StatusText.Text = "No Haunted Robberies build has been published yet.";
                PrimaryButton.Content = "UNAVAILABLE";
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not check for updates: {ex.Message}";
            // Clearing the flag makes the next click launch the existing game or, when there is
            // none, rerun the check.
            _needsUpdate = false;
            PrimaryButton.Content = File.Exists(LauncherPaths.GameExe) ? "PLAY OFFLINE" : "RETRY";
            PrimaryButton.IsEnabled = true;
        }
    }

    private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_needsUpdate && _manifest != null)
        {
            try
            {
                PrimaryButton.IsEnabled = false;
                UpdateProgress.Visibility = Visibility.Visible;
                StatusText.Text = "Downloading update...";
                // The Progress instance is created on the UI thread and posts each report back to
                // it, so the callback can set control values directly.
                var progress = new Progress<double>(p => { UpdateProgress.Value = p; StatusText.Text = $"Downloading update... {p:0}%"; });
                await _updates.DownloadAndInstallAsync(_manifest, progress);
                UpdateProgress.Value = 100;
                StatusText.Text = "Update installed.";
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Update failed: {ex.Message}";
                PrimaryButton.Content = "RETRY";
                PrimaryButton.IsEnabled = true;
            }
            return;
        }

        if (File.Exists(LauncherPaths.GameExe))
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = LauncherPaths.GameExe,
                WorkingDirectory = LauncherPaths.GameRoot,
                UseShellExecute = true
            });
        }
        else
        {
            await RefreshAsync();
        }
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(LauncherPaths.GameRoot);
        Process.Start(new ProcessStartInfo("explorer.exe", LauncherPaths.GameRoot) { UseShellExecute = true });
    }
}
