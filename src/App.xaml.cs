/*
 * Enforces a single running instance through a named system mutex, then opens the main window,
 * telling it whether a case-insensitive --background switch was given, and calls it when the
 * session ends.
 */
using System.Linq;
using System.Threading;
using System.Windows;

namespace ZentaVo;

public partial class App : Application
{
    /// <summary>
    /// Static, so the mutex stays referenced for as long as the process runs.
    /// </summary>
    private static Mutex? _mutex;

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        _mutex = new Mutex(true, @"MELSATEC.Desktop.Windows.Singleton", out var createdNew);
        // A later copy finds the mutex already existing and shuts down before any window is
        // created.
        if (!createdNew)
        {
            Shutdown();
            return;
        }

        var window = new MainWindow(e.Args.Contains("--background", System.StringComparer.OrdinalIgnoreCase));
        MainWindow = window;
        SessionEnding += (_, _) => window.PrepareForSystemShutdown();
        window.Show();
    }
}
