using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace FakeApp
{
    // Adds its pid to $XDG_DATA_HOME/ran, then stays up 20 s, or exits at once if "crash" is in its folder.
    internal static class Program
    {
        private static void Main()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            File.AppendAllText(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "ran"), Process.GetCurrentProcess().Id + "\n");
            if (!File.Exists(Path.Combine(dir, "crash"))) Thread.Sleep(20000);
        }
    }
}
