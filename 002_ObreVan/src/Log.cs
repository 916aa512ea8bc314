/*
 * Appends timestamped lines to a per-day UTF-8 log file under AppPaths.Logs, serialized by a lock,
 * and swallows every error.
 */
using System.IO;
using System.Text;
namespace ObreVan;
public static class Log
{
    private static readonly object Sync = new();
    public static void Write(string message)
    {
        try { AppPaths.Ensure(); var p = Path.Combine(AppPaths.Logs, $"client-{DateTime.Now:yyyy-MM-dd}.log"); lock (Sync) File.AppendAllText(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}\r\n", Encoding.UTF8); } catch { }
    }
}
