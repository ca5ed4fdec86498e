/*
 * Starts the launcher by applying the saved language, then showing the main window.
 */
using System.Windows;

namespace LostWithin.Launcher;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Loc.I.SetLanguage(LauncherConfig.Load().Language);   // before any window builds
        new MainWindow().Show();
    }
}
