/*
 * Updates an installed application folder from a zip package while the application is closed, and
 * rolls back if anything goes wrong. Main waits for the given process to exit and copies the
 * folder into a timestamped backup. It then applies either a patch zip, whose manifest lists
 * hashed files to replace and paths to delete, or a full zip that replaces the whole folder. After
 * a patch failure it restores the backup and can fall back to a downloaded full package checked by
 * SHA-256. The new build is launched and must still be running eight seconds later, otherwise the
 * backup is restored and the old build relaunched; failures are logged and shown in a message box.
 * Two flags hand control to ProxyGuardian instead, and ProxyGuardSnapshot is a plain settings bag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;

namespace DornenoUpdater;

internal static class Program
{
    /// <summary>
    /// Used only by Main's catch block to report a failure to the user.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    [STAThread]
    private static int Main(string[] args)
    {
        // The two special modes are checked before ParseArgs, so they need none of the update
        // arguments; their return value becomes the process exit code.
        if (args.Contains("--proxy-watch", StringComparer.OrdinalIgnoreCase))
        {
            return ProxyGuardian.Watch(args);
        }

        if (args.Contains("--proxy-recover", StringComparer.OrdinalIgnoreCase))
        {
            return ProxyGuardian.RecoverAtLogon();
        }
        // Declared outside the try block so the catch block can see how far the update got and
        // roll back.
        string? appDir = null;
        string? backupDir = null;

        try
        {
            var options = ParseArgs(args);
            var package = RequirePath(options, "package");
            // Any value other than "patch", compared case-insensitively, takes the full-package
            // path, including a typo.
            var packageType = Value(options, "package-type", "full");
            appDir = RequirePath(options, "app-dir");
            var mainExe = RequireValue(options, "main");
            var pid = RequireValue(options, "pid");
            var fallbackUrl = Value(options, "fallback-url", "");
            var fallbackSha256 = Value(options, "fallback-sha", "");

            if (!int.TryParse(pid, out var processId))
            {
                throw new InvalidOperationException("Invalid process id.");
            }

            // Throws TimeoutException after 30 seconds; at that point backupDir is still null, so
            // the catch block leaves appDir untouched.
            WaitForExit(processId, TimeSpan.FromSeconds(30));

            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dornenoData = Path.Combine(localApp, "Dorneno.NET");
            var workRoot = Path.Combine(dornenoData, "update-work");
            var backupRoot = Path.Combine(dornenoData, "update-backup");
            Directory.CreateDirectory(workRoot);
            Directory.CreateDirectory(backupRoot);

            // The stamp has one-second resolution and also names the extraction folders, so it
            // keeps this run's work and backup folders apart from earlier runs.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var backupPath = Path.Combine(backupRoot, "backup-" + stamp);
            CopyDirectory(appDir, backupPath);
            backupDir = backupPath;

            if (string.Equals(packageType, "patch", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    ApplyPatchPackage(package, appDir, mainExe, workRoot, stamp);
                    WriteLog("Patch update applied.");
                }
                catch (Exception patchEx)
                {
                    WriteLog("Patch failed, restoring before fallback: " + patchEx);
                    // A patch copies files one at a time, so a failure can leave appDir half
                    // patched; restoring first gives the fallback install a known starting point.
                    RestoreBackup(appDir, backupDir);
                    // The fallback needs both a URL and an expected hash; with either missing,
                    // this throws, and the outer catch restores the backup again.
                    if (string.IsNullOrWhiteSpace(fallbackUrl) || string.IsNullOrWhiteSpace(fallbackSha256))
                    {
                        throw new InvalidOperationException("补丁安装失败，且没有可用完整包。", patchEx);
                    }
                    var fallbackPackage = Path.Combine(workRoot, "fallback-" + stamp + ".zip");
                    DownloadAndVerify(fallbackUrl, fallbackPackage, fallbackSha256);
                    // If this install throws, the outer catch restores the backup that was taken
                    // before the patch attempt.
                    InstallFullPackage(fallbackPackage, appDir, mainExe, workRoot, stamp + "-fallback");
                    TryDeleteFile(fallbackPackage);
                    WriteLog("Fallback full package installed.");
                }
            }
            else
            {
                InstallFullPackage(package, appDir, mainExe, workRoot, stamp);
            }

            var appPath = Path.Combine(appDir, mainExe);
            // With UseShellExecute, Process.Start can return null when no new process is started,
            // which is handled below.
            var proc = Process.Start(new ProcessStartInfo
            {
                FileName = appPath,
                WorkingDirectory = appDir,
                UseShellExecute = true
            });
            if (proc is null)
            {
                throw new InvalidOperationException("新版 Dorneno 启动失败。");
            }

            // Any exit within these eight seconds counts as a failed start, whatever its exit
            // code.
            Thread.Sleep(TimeSpan.FromSeconds(8));
            if (proc.HasExited)
            {
                try { proc.Dispose(); } catch { }
                // The backup is restored and the old build relaunched before throwing; clearing
                // backupDir keeps the outer catch from wiping the folder under the running build.
                RestoreBackup(appDir, backupDir);
                // The result of this relaunch is not checked; the exception below is thrown either
                // way.
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(appDir, mainExe),
                    WorkingDirectory = appDir,
                    UseShellExecute = true
                });
                backupDir = null;
                throw new InvalidOperationException("新版启动后异常退出，已自动恢复旧版本。");
            }

            // The backup is kept; CleanupOldBackups counts it among the two newest it keeps.
            WriteLog("Update success. Backup kept at: " + backupDir);
            // The package passed in by the caller is deleted only after a successful launch.
            TryDeleteFile(package);
            CleanupOldBackups(backupRoot, keep: 2);
            return 0;
        }
        catch (Exception ex)
        {
            WriteLog("Update failed: " + ex);

            // backupDir is set only once the copy is complete, so a failure before that, or a
            // failed copy, leaves appDir as it was.
            if (!string.IsNullOrWhiteSpace(appDir)
                && !string.IsNullOrWhiteSpace(backupDir)
                && Directory.Exists(backupDir))
            {
                try
                {
                    RestoreBackup(appDir, backupDir);
                }
                catch (Exception rollbackEx)
                {
                    WriteLog("Final rollback failed: " + rollbackEx);
                }
            }

            try
            {
                // 0x10 is MB_ICONERROR, so the box shows an error icon and a single OK button.
                MessageBoxW(
                    nint.Zero,
                    "Dorneno 更新失败。\r\n\r\n" + ex.Message + "\r\n\r\n已尽量恢复旧版本，请重新打开 Dorneno。",
                    "Dorneno 更新",
                    0x10);
            }
            catch
            {
                // No GUI available.
            }

            // Exit code 1 reports failure to the caller, whether or not the rollback succeeded.
            return 1;
        }
    }

    /// <summary>
    /// Extracts into a fresh work folder and checks the payload before appDir is touched, so a
    /// malformed zip fails with the app still intact. The replace step itself can still fail
    /// halfway, which Main's catch covers.
    /// </summary>
    private static void InstallFullPackage(string package, string appDir, string mainExe, string workRoot, string stamp)
    {
        var extractDir = Path.Combine(workRoot, "full-" + stamp);
        SafeDeleteDirectory(extractDir);
        Directory.CreateDirectory(extractDir);
        ZipFile.ExtractToDirectory(package, extractDir, overwriteFiles: true);
        var sourceRoot = ResolveSourceRoot(extractDir);
        ValidatePayload(sourceRoot, mainExe);
        ReplaceApplicationDirectory(appDir, sourceRoot);
        SafeDeleteDirectory(extractDir);
    }

    /// <summary>
    /// Only files listed in the manifest are touched. Each file's hash is checked just before it is
    /// copied, so a bad entry aborts the patch after earlier entries have already been written.
    /// Deletions run after all replacements, and the result is validated in place.
    /// </summary>
    private static void ApplyPatchPackage(string package, string appDir, string mainExe, string workRoot, string stamp)
    {
        var extractDir = Path.Combine(workRoot, "patch-" + stamp);
        SafeDeleteDirectory(extractDir);
        Directory.CreateDirectory(extractDir);
        ZipFile.ExtractToDirectory(package, extractDir, overwriteFiles: true);
        var manifestPath = Path.Combine(extractDir, "patch-manifest.json");
        if (!File.Exists(manifestPath))
        {
            throw new InvalidDataException("补丁缺少 patch-manifest.json");
        }

        var json = File.ReadAllText(manifestPath);
        var manifest = JsonSerializer.Deserialize(json, PatchJsonContext.Default.PatchManifest)
            ?? throw new InvalidDataException("补丁清单无法解析");
        // The format string must match exactly, apart from letter case; any other format is
        // rejected before a file is copied.
        if (!string.Equals(manifest.Format, "dorneno-file-delta-v1", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("不支持的 Dorneno 补丁格式");
        }

        var payload = Path.Combine(extractDir, "payload");
        foreach (var file in manifest.Replace)
        {
            // 64 characters is the length of a hex SHA-256 digest; ComputeSha256 returns lowercase
            // hex, and the comparison below ignores case.
            if (string.IsNullOrWhiteSpace(file.Path) || string.IsNullOrWhiteSpace(file.Sha256) || file.Sha256.Length != 64)
            {
                throw new InvalidDataException("补丁文件清单无效");
            }
            // Both the payload source and the app target go through SafeCombine, so a manifest
            // path such as "../x" is rejected on either side.
            var source = SafeCombine(payload, file.Path);
            var target = SafeCombine(appDir, file.Path);
            if (!File.Exists(source))
            {
                throw new FileNotFoundException("补丁缺少文件：" + file.Path);
            }
            if (!ComputeSha256(source).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("补丁内部文件校验失败：" + file.Path);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, overwrite: true);
        }

        foreach (var relative in manifest.Delete)
        {
            // Blank entries are skipped, and a path that no longer exists is ignored rather than
            // treated as an error.
            if (string.IsNullOrWhiteSpace(relative)) continue;
            var target = SafeCombine(appDir, relative);
            if (File.Exists(target)) File.Delete(target);
            else if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
        }

        // Runs against appDir itself, so a delete list that removes the main executable or bin
        // fails the patch.
        ValidatePayload(appDir, mainExe);
        SafeDeleteDirectory(extractDir);
    }

    /// <summary>
    /// Normalises separators, strips leading ones and requires the full combined path to lie under
    /// root. For example, with root C:\App, "../x" resolves to C:\x and throws. The trailing
    /// separator on rootFull stops C:\AppOther from matching. A path that resolves to root itself,
    /// such as "/", also throws.
    /// </summary>
    private static string SafeCombine(string root, string relative)
    {
        var cleanRel = relative.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var combined = Path.GetFullPath(Path.Combine(root, cleanRel));
        if (!combined.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("补丁包含不安全路径：" + relative);
        }
        return combined;
    }

    /// <summary>
    /// Blocks on the async HTTP calls and streams the body straight to disk; a wrong hash deletes
    /// the file before throwing.
    /// </summary>
    private static void DownloadAndVerify(string url, string target, string expectedSha)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "DornenoUpdater/1.1 Windows");
        using var response = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        // FileMode.Create truncates any file left at target by an earlier attempt.
        using (var source = response.Content.ReadAsStream())
        using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.Read))
        {
            source.CopyTo(output);
        }
        var actual = ComputeSha256(target);
        if (!actual.Equals(expectedSha, StringComparison.OrdinalIgnoreCase))
        {
            TryDeleteFile(target);
            throw new InvalidDataException("完整更新包 SHA256 校验失败");
        }
    }

    private static string ComputeSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Every "--key" takes the next argument as its value, even when that argument starts with
    /// "--". For example, "--main --pid 5" sets main to "--pid", and "5" is then skipped as a
    /// non-flag. A final flag with nothing after it gets "", and a repeated key keeps its last
    /// value.
    /// </summary>
    private static Dictionary<string, string> ParseArgs(string[] args)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            var key = arg[2..];
            var value = i + 1 < args.Length ? args[++i] : "";
            map[key] = value;
        }

        return map;
    }

    private static string RequireValue(Dictionary<string, string> options, string key)
    {
        // A key that is present but blank counts as missing.
        if (!options.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException("Missing argument: " + key);
        }

        return value;
    }

    private static string Value(Dictionary<string, string> options, string key, string fallback)
    {
        // A key that is present but empty returns "", not the fallback.
        return options.TryGetValue(key, out var value) ? value : fallback;
    }

    private static string RequirePath(Dictionary<string, string> options, string key)
    {
        // A relative path is resolved against the current working directory.
        return Path.GetFullPath(RequireValue(options, key));
    }

    private static void WaitForExit(int pid, TimeSpan timeout)
    {
        try
        {
            // GetProcessById throws ArgumentException when no such process is running, which the
            // catch below treats as already exited.
            using var process = Process.GetProcessById(pid);
            if (!process.WaitForExit((int)timeout.TotalMilliseconds))
            {
                throw new TimeoutException("等待 Dorneno 退出超时。");
            }
        }
        catch (ArgumentException)
        {
            // Already exited.
        }
    }

    /// <summary>
    /// Handles zips that wrap everything in one top-level folder. For example, an archive holding
    /// only "Dorneno/..." resolves to that folder, while one holding files at the root resolves to
    /// extractDir.
    /// </summary>
    private static string ResolveSourceRoot(string extractDir)
    {
        var directFiles = Directory.GetFiles(extractDir);
        var directDirs = Directory.GetDirectories(extractDir);
        // A single folder next to any root-level file does not count, and extractDir is used as
        // is.
        if (directFiles.Length == 0 && directDirs.Length == 1)
        {
            return directDirs[0];
        }

        return extractDir;
    }

    /// <summary>
    /// Only a shape check: the main executable and a bin folder must exist under sourceRoot.
    /// </summary>
    private static void ValidatePayload(string sourceRoot, string mainExe)
    {
        var requiredMain = Path.Combine(sourceRoot, mainExe);
        if (!File.Exists(requiredMain))
        {
            throw new InvalidDataException("更新包缺少 " + mainExe);
        }

        var requiredBin = Path.Combine(sourceRoot, "bin");
        if (!Directory.Exists(requiredBin))
        {
            throw new InvalidDataException("更新包缺少 bin 目录。");
        }
    }

    /// <summary>
    /// Deletions here are not guarded, so a locked file throws with appDir partly emptied; Main's
    /// catch then restores the backup.
    /// </summary>
    private static void ReplaceApplicationDirectory(string appDir, string sourceRoot)
    {
        Directory.CreateDirectory(appDir);
        foreach (var file in Directory.GetFiles(appDir))
        {
            File.Delete(file);
        }

        foreach (var dir in Directory.GetDirectories(appDir))
        {
            Directory.Delete(dir, recursive: true);
        }

        CopyDirectory(sourceRoot, appDir);
    }

    /// <summary>
    /// Deletion errors are swallowed so one locked file does not stop the restore; a leftover file
    /// is overwritten if the backup has the same name. A missing backup folder returns without
    /// changing anything.
    /// </summary>
    private static void RestoreBackup(string appDir, string backupDir)
    {
        if (!Directory.Exists(backupDir))
        {
            return;
        }

        Directory.CreateDirectory(appDir);
        foreach (var file in Directory.GetFiles(appDir))
        {
            try { File.Delete(file); } catch { }
        }

        foreach (var dir in Directory.GetDirectories(appDir))
        {
            try { Directory.Delete(dir, recursive: true); } catch { }
        }

        CopyDirectory(backupDir, appDir);
        WriteLog("Rollback completed.");
    }

    /// <summary>
    /// Recursive merge copy: same-named files are overwritten, and files found only in the
    /// destination are left in place.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destinationDir)
    {
        Directory.CreateDirectory(destinationDir);

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var destination = Path.Combine(destinationDir, Path.GetFileName(file));
            File.Copy(file, destination, overwrite: true);
        }

        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var destination = Path.Combine(destinationDir, Path.GetFileName(dir));
            CopyDirectory(dir, destination);
        }
    }

    /// <summary>
    /// Keeps the newest directories by creation time and deletes the rest, including any folder in
    /// backupRoot not made by this updater; every failure is ignored.
    /// </summary>
    private static void CleanupOldBackups(string backupRoot, int keep)
    {
        try
        {
            var old = new DirectoryInfo(backupRoot)
                .GetDirectories()
                .OrderByDescending(x => x.CreationTimeUtc)
                .Skip(keep);
            foreach (var dir in old)
            {
                try { dir.Delete(true); } catch { }
            }
        }
        catch
        {
            // Best effort.
        }
    }

    private static void SafeDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // Best effort cleanup.
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort cleanup.
        }
    }

    /// <summary>
    /// Appends one UTF-8 line with a local timestamp; any failure is swallowed so logging never
    /// interrupts an update or rollback.
    /// </summary>
    private static void WriteLog(string message)
    {
        try
        {
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var logDir = Path.Combine(localApp, "Dorneno.NET", "logs");
            Directory.CreateDirectory(logDir);
            var path = Path.Combine(logDir, "updater.log");
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}\r\n", Encoding.UTF8);
        }
        catch
        {
            // Best effort logging.
        }
    }
}

/// <summary>
/// Mutable property bag with no behaviour of its own; the Had* flags sit beside Enable, Server and
/// Override so that an absent value can be recorded apart from zero or an empty string.
/// </summary>
internal sealed class ProxyGuardSnapshot
{
    public bool HadEnable { get; set; }
    public int Enable { get; set; }
    public bool HadServer { get; set; }
    public bool HadOverride { get; set; }
    public string Server { get; set; } = "";
    public string Override { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public int OwnerPid { get; set; }
    public long OwnerStartTicks { get; set; }
    public int CorePid { get; set; }
    public long CoreStartTicks { get; set; }
    /// <summary>
    /// Defaults to 7897 when no value is assigned.
    /// </summary>
    public int ManagedPort { get; set; } = 7897;
}
