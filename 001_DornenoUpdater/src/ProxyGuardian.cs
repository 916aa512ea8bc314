using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace DornenoUpdater;

static class ProxyGuardian
{
    internal const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    internal const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string RecoveryRunValue = "DornenoProxyRecovery";
    /// <summary>
    /// Bypass list that RestoreIfOurs compares against; ProxyOverride is rolled back only while it
    /// still equals this exact string.
    /// </summary>
    internal const string ManagedOverride = "localhost;127.*;<local>";
    /// <summary>
    /// Snapshot file whose presence means a managed proxy may still be active; Read returns null
    /// once it is gone.
    /// </summary>
    static readonly string Backup = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Dorneno.NET", "proxy-backup.json");

    [DllImport("wininet.dll", SetLastError = true)]
    internal static extern bool InternetSetOption(IntPtr handle, int option, IntPtr data, int size);

    /// <summary>
    /// Exit codes are 3, 4 or 5 for a bad owner, pid or started-ticks argument, 8 for an unexpected
    /// error, and otherwise whatever Restore returns, or 0 when the snapshot disappears or belongs
    /// to another owner.
    /// </summary>
    internal static int Watch(string[] args)
    {
        try
        {
            var owner = Option(args, "owner");
            if (owner.Length != 32) return 3;
            if (!int.TryParse(Option(args, "pid"), out var pid) || pid <= 0) return 4;
            if (!long.TryParse(Option(args, "started-ticks"), out var startedTicks) || startedTicks <= 0) return 5;

            var unhealthy = 0;
            while (true)
            {
                var state = Read();
                // The snapshot is reread on every pass, so another owner replacing it, or deleting
                // it, ends this watcher without touching the registry.
                if (state is null || !string.Equals(state.OwnerId, owner, StringComparison.Ordinal)) return 0;
                if (!IsOriginalOwnerAlive(pid, startedTicks))
                {
                    Log("Owner process ended; recovering only our own proxy.");
                    return Restore(owner);
                }

                // A core with no recorded pid or start time is not checked here; only the listener
                // probe applies then.
                var coreOwnerChanged = state.CorePid > 0 && state.CoreStartTicks > 0
                    && !IsOriginalOwnerAlive(state.CorePid, state.CoreStartTicks);
                if (coreOwnerChanged || !ListenerAlive(state.ManagedPort))
                {
                    // Restoring needs three failing passes in a row: the first and second failures
                    // only sleep and retry, and the third calls Restore; one healthy pass resets
                    // the count to zero.
                    if (++unhealthy < 3) { Thread.Sleep(1800); continue; }
                    Log("Mihomo local port stopped accepting connections; recovering system proxy.");
                    return Restore(owner);
                }
                unhealthy = 0;
                Thread.Sleep(1800);
            }
        }
        catch (Exception exception)
        {
            Log($"Watch error: {exception.GetType().Name} {exception.Message}");
            return 8;
        }
    }

    /// <summary>
    /// Returns 0 when there is no snapshot or its recorded owner still runs; otherwise Restore
    /// decides using the owner id from the snapshot itself.
    /// </summary>
    internal static int RecoverAtLogon()
    {
        try
        {
            var state = Read();
            if (state is null) { RemoveRunEntry(); return 0; }
            if (state.OwnerPid > 0
                && state.OwnerStartTicks > 0
                && IsOriginalOwnerAlive(state.OwnerPid, state.OwnerStartTicks))
                return 0;
            return Restore(state.OwnerId);
        }
        catch (Exception exception)
        {
            Log($"Logon recovery error: {exception.GetType().Name} {exception.Message}");
            return 8;
        }
    }

    static int Restore(string owner)
    {
        using var transactionMutex = new Mutex(false, "Local\\Dorneno.NET.ProxyRecovery.1");
        var acquired = false;
        try
        {
            // An abandoned mutex means a previous holder died mid-recovery, so ownership is taken
            // anyway; after eight seconds without it the method returns 9 and changes nothing.
            try { acquired = transactionMutex.WaitOne(TimeSpan.FromSeconds(8)); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) return 9;

            var state = Read();
            if (state is null) { RemoveRunEntry(); return 0; }
            // An empty owner skips the ownership check, so any snapshot is eligible.
            if (owner.Length > 0
                && !string.Equals(state.OwnerId, owner, StringComparison.Ordinal))
                return 0;

            var ownerAlive = state.OwnerPid > 0
                && state.OwnerStartTicks > 0
                && IsOriginalOwnerAlive(state.OwnerPid, state.OwnerStartTicks);
            // Because && binds tighter than ||, a snapshot without a core pid counts the core as
            // alive, while a recorded pid also needs a start time and a matching live process.
            var coreAlive = state.CorePid <= 0
                || state.CoreStartTicks > 0
                && IsOriginalOwnerAlive(state.CorePid, state.CoreStartTicks);
            var healthyListener = ListenerAlive(state.ManagedPort);

            if (ShouldKeepProxyActive(ownerAlive, coreAlive, healthyListener)) return 0;

            using var internet = Registry.CurrentUser.OpenSubKey(InternetSettings, true)
                ?? throw new UnauthorizedAccessException("Windows system proxy registry is inaccessible");
            // In this case the registry is not restored, but the snapshot and Run entry are still
            // removed, so no later run retries.
            if (state.CorePid > 0 && state.CoreStartTicks > 0
                && !IsOriginalOwnerAlive(state.CorePid, state.CoreStartTicks)
                && ListenerAlive(state.ManagedPort))
            {
                // Another app may have legitimately begun using this exact port.
                Log("A different listener now uses the old proxy port; preserving current settings.");
                File.Delete(Backup);
                RemoveRunEntry();
                return 0;
            }
            if (RestoreIfOurs(internet, state)) Log("Restored system proxy after crash/forced exit.");
            else Log("Current system proxy changed; preserving another app's settings.");
            File.Delete(Backup);
            RemoveRunEntry();
            return 0;
        }
        catch (Exception exception)
        {
            // Returning 7 skips the deletions above, so the snapshot file stays for the next Watch
            // or logon attempt.
            Log($"Proxy recovery failed; snapshot kept: {exception.GetType().Name} {exception.Message}");
            return 7;
        }
        finally { if (acquired) transactionMutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Restores only when the registry still shows our proxy; if another app has since changed
    /// ProxyEnable or ProxyServer, its values are kept and false is returned.
    /// </summary>
    internal static bool RestoreIfOurs(RegistryKey internet, ProxyGuardSnapshot state)
    {
        var enabled = Convert.ToInt32(internet.GetValue("ProxyEnable", 0));
        var currentServer = internet.GetValue("ProxyServer")?.ToString() ?? "";
        // Convert.ToInt32 reads a missing ProxyEnable as 0, which never matches, so an already
        // disabled proxy is left alone.
        if (!IsOurLiveProxy(enabled, currentServer, state.ManagedPort)) return false;
        // Each value goes back to its saved content, or is deleted when the snapshot records it as
        // absent before the proxy was set.
        if (state.HadEnable) internet.SetValue("ProxyEnable", state.Enable, RegistryValueKind.DWord);
        else internet.DeleteValue("ProxyEnable", false);
        if (state.HadServer) internet.SetValue("ProxyServer", state.Server, RegistryValueKind.String);
        else internet.DeleteValue("ProxyServer", false);
        if (string.Equals(internet.GetValue("ProxyOverride")?.ToString(),
                ManagedOverride, StringComparison.Ordinal))
        {
            if (state.HadOverride) internet.SetValue("ProxyOverride", state.Override, RegistryValueKind.String);
            else internet.DeleteValue("ProxyOverride", false);
        }
        // Option codes 39 and 37 are the WinINet settings-changed and refresh notifications, sent
        // so running programs reread the restored values.
        InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0);
        return true;
    }

    static ProxyGuardSnapshot? Read()
    {
        // A null result means nothing to recover; a JSON null literal throws instead, and callers
        // catch it and keep the file.
        if (!File.Exists(Backup)) return null;
        return JsonSerializer.Deserialize(File.ReadAllText(Backup),
            ProxyGuardJsonContext.Default.ProxyGuardSnapshot)
            ?? throw new InvalidDataException("Invalid system proxy backup JSON");
    }

    static bool IsOriginalOwnerAlive(int pid, long startedTicks)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // Comparing the UTC start time guards against a reused pid; access errors or a missing
            // process also give false.
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == startedTicks;
        }
        catch { return false; }
    }

    static bool ListenerAlive(int port)
    {
        // Out-of-range ports, including 0 from an unset field, count as dead without a connection
        // attempt.
        if (port is < 1 or > 65535) return false;
        try
        {
            using var client = new TcpClient();
            // A connect that takes longer than 900 ms is cancelled, which throws and is reported
            // as no listener.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(900));
            client.ConnectAsync("127.0.0.1", port, timeout.Token).GetAwaiter().GetResult();
            return client.Connected;
        }
        catch { return false; }
    }

    internal static bool ShouldKeepProxyActive(
        bool appAlive, bool coreAlive, bool listenerAlive) =>
        appAlive && coreAlive && listenerAlive;

    internal static bool IsOurLiveProxy(int enabled, string server, int managedPort) =>
        enabled == 1 && string.Equals(server.Trim(), $"127.0.0.1:{(managedPort > 0 ? managedPort : 7897)}",
            StringComparison.OrdinalIgnoreCase);

    static string Option(string[] args, string option)
    {
        var key = "--" + option;
        // The loop stops one short of the end, so a flag given as the last argument has no value
        // and yields an empty string; the first match wins.
        for (var index = 0; index < args.Length - 1; index++)
            if (string.Equals(args[index], key, StringComparison.OrdinalIgnoreCase)) return args[index + 1];
        return "";
    }

    internal static void RemoveRunEntry()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunPath, true);
            var value = run?.GetValue(RecoveryRunValue)?.ToString() ?? "";
            // The value is deleted only when it still names both the updater executable and the
            // recovery flag, so a Run value under this name that points elsewhere is kept.
            if (value.Contains("DornenoUpdater.exe", StringComparison.OrdinalIgnoreCase)
                && value.Contains("--proxy-recover", StringComparison.OrdinalIgnoreCase))
                run?.DeleteValue(RecoveryRunValue, false);
        }
        catch (Exception exception) { Log($"Run entry cleanup: {exception.GetType().Name}"); }
    }

    static void Log(string entry)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Dorneno.NET", "logs");
            Directory.CreateDirectory(folder);
            // Lines carry a local-time stamp; any failure to write the log is swallowed so that
            // logging never breaks recovery.
            File.AppendAllText(
                Path.Combine(folder, "proxy-guardian.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + entry + Environment.NewLine,
                Encoding.UTF8);
        }
        catch { }
    }
}
