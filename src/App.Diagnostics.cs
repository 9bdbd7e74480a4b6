using System.Diagnostics;
using Nova.Data;

namespace Nova;

/// <summary>
/// The program's log, free of WPF so the data layer can call it from any thread. Lines go to
/// nova.log in the local data folder, which each start begins afresh.
/// </summary>
public partial class App
{
    private static readonly object LogGate = new();
    private static StreamWriter? _log;

    public static void Trace(string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {message}";
        System.Diagnostics.Debug.WriteLine(line);
        lock (LogGate)
        {
            try
            {
                _log ??= new StreamWriter(Path.Combine(AppPaths.Local, "nova.log"), append: false) { AutoFlush = true };
                _log.WriteLine(line);
            }
            catch { /* logging must never take the program down */ }
        }
    }

    public static void Log(Exception ex) => Trace("ERROR " + ex);

    /// <summary>Traces how long the scope took: <c>using var _ = App.Time("Guide.Build");</c></summary>
    public static IDisposable Time(string label) => new Timing(label);

    private sealed class Timing(string label) : IDisposable
    {
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        public void Dispose() => Trace($"{label}: {_sw.ElapsedMilliseconds} ms");
    }
}
