using System.Windows;

namespace ParanormalEstatesLauncher;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
