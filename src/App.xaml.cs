using System.Windows;
using Nova.Services;

namespace Nova;

/// <summary>The start: the app-wide state once the Application exists, then the main window.</summary>
public partial class App : Application
{
    public static AppState State { get; private set; } = null!;

    /// <summary>True in a Debug build: the NOVA_START_SECTION and NOVA_SETTINGS_* test hooks and
    /// the extra VLC traces.</summary>
#if DEBUG
    public static bool Debug => true;
#else
    public static bool Debug => false;
#endif

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, a) => { Log(a.Exception); a.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, a) => { if (a.ExceptionObject is Exception ex) Log(ex); };
        TaskScheduler.UnobservedTaskException += (_, a) => { Log(a.Exception); a.SetObserved(); };

        // AppState reads the Application's dispatcher and resources, so it comes after them.
        State = new AppState();
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
