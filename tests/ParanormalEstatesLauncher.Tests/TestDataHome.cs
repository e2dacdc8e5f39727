using System.Runtime.CompilerServices;
using ParanormalEstatesLauncher.Services;

// LauncherPaths, the state file and the manifest URL setting are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ParanormalEstatesLauncher.Tests;

/// <summary>
/// Points the local application data folder (XDG_DATA_HOME on Linux) at a temporary folder
/// before LauncherPaths is first read, so that no test touches a real install.
/// </summary>
public abstract class TestDataHome
{
    [ModuleInitializer]
    internal static void UseTemporaryDataHome() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("launcher-tests").FullName);

    protected TestDataHome()
    {
        if (Directory.Exists(LauncherPaths.Root)) Directory.Delete(LauncherPaths.Root, true);
    }
}
