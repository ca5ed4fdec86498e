using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Threading;

using Velopack;

namespace LostWithin.Launcher;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs first so Velopack update hooks that exit or restart the process never take the
        // instance lock.
        VelopackApp.Build().Run();

        var instance = InstanceId();
        // Local\ scopes the lock to this session; first is false if a launcher for the same data
        // folder holds it.
        using var mutex = new Mutex(true, $@"Local\LostWithinLauncher.{instance}", out bool first);

        if (!first)
        {
            try
            {
                // This name must match the event the first instance creates below.
                using var signal = EventWaitHandle.OpenExisting($@"Local\LostWithinLauncher.Activate.{instance}");
                signal.Set();
            }
            catch { /* the first instance is already gone; nothing to hand this launch off to */ }

            return;
        }

        // AutoReset rather than Manual: the launcher can be activated over and over while the first run is
        // still going on, and a manual event would leave it signalled and pointless after the first one.
        using var activate = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\LostWithinLauncher.Activate.{instance}");

        var app = new App();
        app.InitializeComponent();

        // Background thread, so it ends with the process; windows are only touched through the
        // dispatcher.
        var listener = new Thread(() =>
        {
            while (activate.WaitOne())
                app.Dispatcher.BeginInvoke(() =>
                {
                    if (app.MainWindow is not { } window) return;

                    if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                    window.Show();
                    window.Activate();

                    // Activate() alone won't bring a window to the front if the user is currently using
                    // another application; Topmost has to be cycled for it to actually be focused.
                    window.Topmost = true;
                    window.Topmost = false;
                    window.Focus();
                });
        })
        { IsBackground = true, Name = "SingleInstanceListener" };

        listener.Start();

        app.Run();

        GC.KeepAlive(mutex);
    }

    /// <summary>
    /// Each data directory gets its own launcher instance, so an isolated install running alongside the
    /// default one is not treated as a duplicate of it.
    /// </summary>
    static string InstanceId()
    {
        var root = Environment.GetEnvironmentVariable("LOSTWITHIN_DATA_DIR");
        if (string.IsNullOrEmpty(root)) return "Main";

        // Lower-cased so paths differing only in case share an instance; 12 hex characters are the
        // first 6 hash bytes.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(root.ToLowerInvariant()));
        return Convert.ToHexString(hash)[..12];
    }
}
