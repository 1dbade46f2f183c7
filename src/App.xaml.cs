/*
 * Starts the WPF application through its own Main and registers the global exception handlers
 * before Run, so failures during startup are reported too. OnStartup then picks one of two paths:
 * a native-host launch that shows no window and exits with the code from NativeHost.RunAsync, or a
 * windowed launch. In the windowed launch, arguments that ask for a job make the window open
 * minimized and not activated.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DalsaTia;

public class App : Application
{
    public App()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception) StartupDiagnostics.ReportFatal(exception);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            StartupDiagnostics.ReportFatal(args.Exception);
            // Marks the task exception as observed once it has been reported.
            args.SetObserved();
        };
    }

    /// <summary>
    /// This is async void so it can await RunAsync, and the surrounding try still catches anything
    /// that await throws.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        var nativeLaunch = NativeHost.IsNativeHostLaunch(e.Args);
        try
        {
            base.OnStartup(e);
            if (nativeLaunch)
            {
                // With no main window, the app must not close on its own, so it stays alive until
                // Shutdown passes on RunAsync's exit code.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Shutdown(await NativeHost.RunAsync());
                return;
            }

            StartupDiagnostics.TouchLaunchLog();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            var backgroundJob = IsBackgroundJobLaunch(e.Args);
            var window = new MainWindow(e.Args);
            if (backgroundJob)
            {
                window.ShowActivated = false;
                window.WindowState = WindowState.Minimized;
            }

            MainWindow = window;
            window.Show();
            if (!backgroundJob) window.Activate();
        }
        catch (Exception exception)
        {
            // A native launch has no window to show a dialog in, so it only reports the error,
            // while a windowed launch shows it.
            if (nativeLaunch)
                StartupDiagnostics.ReportFatal(exception);
            else
                StartupDiagnostics.ShowFatal(exception);
            Shutdown(1);
        }
    }

    private static bool IsBackgroundJobLaunch(string[] args)
    {
        // A flag counts only when another argument follows it, so {"--job"} returns false and
        // {"--JOB", "x"} returns true.
        for (var index = 0; index < args.Length; index++)
            if ((args[index].Equals("--job", StringComparison.OrdinalIgnoreCase) ||
                 args[index].Equals("--voxis-job", StringComparison.OrdinalIgnoreCase)) && index + 1 < args.Length)
                return true;
        return false;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        StartupDiagnostics.ShowFatal(e.Exception);
        // Handled stops the default crash, and the app exits with code 1.
        e.Handled = true;
        Shutdown(1);
    }

    /// <summary>
    /// WPF requires its UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        var app = new App();
        app.Run();
    }
}
