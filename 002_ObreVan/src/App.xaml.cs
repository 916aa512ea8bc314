using System.Windows;
using System.Windows.Threading;
namespace ObreVan;
public partial class App : Application
{
    private readonly QualityTelemetry _quality = new();
    /// <summary>
    /// Crashes from any thread are logged and marked, so the next start reports them once.
    /// </summary>
    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Crash("unhandled", args.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, args) => { Log.Write("unobserved task: " + args.Exception); args.SetObserved(); };
        new MainWindow().Show();
        try { await _quality.StartupAsync(); } catch (Exception ex) { Log.Write("quality startup: " + ex.Message); }
    }
    private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) => Crash("dispatcher", e.Exception);
    /// <summary>
    /// The log keeps the whole exception; the crash marker carries only its type name.
    /// </summary>
    private void Crash(string where, object? exception) { Log.Write(where + ": " + exception); _quality.MarkCrash(exception?.GetType().Name ?? where); }
}
