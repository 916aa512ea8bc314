/*
 * Command-line updater that waits for the running app to exit, backs up its install folder, then
 * either applies a file-delta patch or replaces the folder from a full zip, and relaunches the
 * main executable. Main runs the whole sequence, and every failure reaches its catch, which
 * restores the backup once one is complete and shows a native error box. Work, backup and log
 * folders live under the local application data directory. One timestamp names the backup and the
 * work folders of a run. A failed patch is rolled back before a verified full package is
 * downloaded and installed in its place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DornenoUpdater
{
    internal static class Program
    {
        /// <summary>
        /// Native message box used to report failure; passing IntPtr.Zero as hWnd gives a box with
        /// no owner window.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

        [STAThread]
        private static int Main(string[] args)
        {
            // Declared outside the try so the catch can see them; backupDir stays null until the
            // backup copy has finished.
            string appDir = null;
            string backupDir = null;

            try
            {
                // Sets TLS 1.2 as the protocol for HTTPS requests such as the fallback download.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var options = ParseArgs(args);
                string package = RequirePath(options, "package");
                // Any value other than patch, ignoring case, takes the full-package path.
                string packageType = Value(options, "package-type", "full");
                appDir = RequirePath(options, "app-dir");
                string mainExe = RequireValue(options, "main");
                string pidText = RequireValue(options, "pid");
                // Both fallback values must be non-blank for a failed patch to fall back to a full
                // download.
                string fallbackUrl = Value(options, "fallback-url", "");
                string fallbackSha = Value(options, "fallback-sha", "");

                int pid;
                if (!int.TryParse(pidText, out pid))
                {
                    throw new InvalidOperationException("Invalid process id.");
                }

                // Gives the old process 30 seconds to exit so its files are free; a timeout throws
                // before anything is backed up.
                WaitForExit(pid, TimeSpan.FromSeconds(30));

                string updateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorneno.NET-Win7");
                string workRoot = Path.Combine(updateRoot, "update-work");
                string backupRoot = Path.Combine(updateRoot, "update-backup");
                Directory.CreateDirectory(workRoot);
                Directory.CreateDirectory(backupRoot);

                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                string backupPath = Path.Combine(backupRoot, "backup-" + stamp);
                // The whole install folder is copied before any change, and backupDir is set only
                // after this copy returns.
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
                        // Patches overwrite files in place, so the folder goes back to its
                        // pre-patch state before the full package is installed over it.
                        RestoreBackup(appDir, backupDir);

                        if (string.IsNullOrWhiteSpace(fallbackUrl) || string.IsNullOrWhiteSpace(fallbackSha))
                        {
                            throw new InvalidOperationException("补丁安装失败，且没有可用完整包。", patchEx);
                        }

                        string fallbackPackage = Path.Combine(workRoot, "fallback-" + stamp + ".zip");
                        DownloadAndVerify(fallbackUrl, fallbackPackage, fallbackSha);
                        // The -fallback suffix gives this install its own extraction folder name,
                        // full-<stamp>-fallback.
                        InstallFullPackage(fallbackPackage, appDir, mainExe, workRoot, stamp + "-fallback");
                        TryDeleteFile(fallbackPackage);
                        WriteLog("Fallback full package installed.");
                    }
                }
                else
                {
                    InstallFullPackage(package, appDir, mainExe, workRoot, stamp);
                }

                string exePath = Path.Combine(appDir, mainExe);
                // Launches through the shell; Process.Start can return null when no new process is
                // created, which is handled below.
                var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = appDir,
                    UseShellExecute = true
                });
                if (proc == null)
                {
                    throw new InvalidOperationException("新版 Dorneno 启动失败。");
                }

                // Fixed 8-second watch: if the new version has already exited by then, the start
                // counts as failed; otherwise the update counts as a success.
                Thread.Sleep(TimeSpan.FromSeconds(8));
                if (proc.HasExited)
                {
                    try { proc.Dispose(); } catch { }
                    // Puts the old files back and starts the old executable before throwing, so
                    // the user is left running the previous version.
                    RestoreBackup(appDir, backupDir);
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = Path.Combine(appDir, mainExe),
                        WorkingDirectory = appDir,
                        UseShellExecute = true
                    });
                    // The outer catch logs this and shows the message box; without a backupDir it
                    // leaves the relaunched old version's folder alone.
                    backupDir = null;
                    throw new InvalidOperationException("新版启动后异常退出，已自动恢复旧版本。");
                }

                WriteLog("Update success. Backup kept at: " + backupDir);
                // The downloaded package is deleted only on success; the backup from this run
                // stays, and it counts among the two newest kept.
                TryDeleteFile(package);
                CleanupOldBackups(backupRoot, keep: 2);
                return 0;
            }
            catch (Exception ex)
            {
                WriteLog("Update failed: " + ex);
                // Restore only once the backup is complete; bad arguments, a wait timeout or a
                // failed backup copy fail before anything in appDir is touched.
                if (!string.IsNullOrWhiteSpace(appDir) && !string.IsNullOrWhiteSpace(backupDir) && Directory.Exists(backupDir))
                {
                    try { RestoreBackup(appDir, backupDir); }
                    catch (Exception rollbackEx) { WriteLog("Final rollback failed: " + rollbackEx); }
                }

                try
                {
                    // 0x10 shows an error icon with an OK button; a failure to show the box is
                    // ignored so the exit code is still returned.
                    MessageBoxW(IntPtr.Zero, "Dorneno 更新失败。\r\n\r\n" + ex.Message + "\r\n\r\n已尽量恢复旧版本，请重新打开 Dorneno。", "Dorneno 更新", 0x10);
                }
                catch { }
                return 1;
            }
        }

        /// <summary>
        /// Extracts into a fresh full-&lt;stamp&gt; folder, unwraps a single top-level folder,
        /// checks for the main exe and a bin directory, then empties appDir and copies the payload
        /// in. Checks run before appDir is touched, so a package missing these parts fails with the
        /// install untouched.
        /// </summary>
        private static void InstallFullPackage(string package, string appDir, string mainExe, string workRoot, string stamp)
        {
            string extractDir = Path.Combine(workRoot, "full-" + stamp);
            // Clears leftovers from an earlier run with the same name; extraction overwrites files
            // but would keep stray ones.
            SafeDeleteDirectory(extractDir);
            Directory.CreateDirectory(extractDir);

            ExtractZipOverwrite(package, extractDir);
            string sourceRoot = ResolveSourceRoot(extractDir);
            ValidatePayload(sourceRoot, mainExe);
            ReplaceApplicationDirectory(appDir, sourceRoot);
            SafeDeleteDirectory(extractDir);
        }

        /// <summary>
        /// Each replace entry is resolved inside both the payload and appDir, checked against its
        /// SHA-256 and copied over. Deletes follow, and the result must still pass ValidatePayload.
        /// An error partway leaves appDir partly patched, and Main then restores the backup.
        /// </summary>
        private static void ApplyPatchPackage(string package, string appDir, string mainExe, string workRoot, string stamp)
        {
            string patchDir = Path.Combine(workRoot, "patch-" + stamp);
            SafeDeleteDirectory(patchDir);
            Directory.CreateDirectory(patchDir);
            ExtractZipOverwrite(package, patchDir);

            string manifestPath = Path.Combine(patchDir, "patch-manifest.json");
            if (!File.Exists(manifestPath))
            {
                throw new InvalidDataException("补丁缺少 patch-manifest.json");
            }

            var serializer = new JavaScriptSerializer();
            // Keys missing from the JSON keep the property defaults, such as empty lists.
            PatchManifest manifest = serializer.Deserialize<PatchManifest>(File.ReadAllText(manifestPath));
            if (manifest == null)
            {
                throw new InvalidDataException("补丁清单无法解析");
            }
            if (!string.Equals(manifest.format, "dorneno-file-delta-v1", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("不支持的 Dorneno 补丁格式");
            }

            string payloadDir = Path.Combine(patchDir, "payload");
            foreach (PatchFile item in manifest.replace)
            {
                // 64 is the length of a hex SHA-256 digest, matching what ComputeSha256 returns.
                if (string.IsNullOrWhiteSpace(item.path) || string.IsNullOrWhiteSpace(item.sha256) || item.sha256.Length != 64)
                    throw new InvalidDataException("补丁文件清单无效");

                // SafeCombine throws if the path escapes either root, for example through ..\
                // segments.
                string source = SafeCombine(payloadDir, item.path);
                string target = SafeCombine(appDir, item.path);
                if (!File.Exists(source)) throw new FileNotFoundException("补丁缺少文件：" + item.path);
                string actual = ComputeSha256(source);
                // ComputeSha256 returns lower case, and the comparison ignores case, so the
                // manifest may use either.
                if (!actual.Equals(item.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("补丁内部文件校验失败：" + item.path);

                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(source, target, true);
            }

            // Deletes run after all replacements; a missing target is skipped and a directory is
            // removed with its contents.
            foreach (string relative in manifest.delete)
            {
                if (string.IsNullOrWhiteSpace(relative)) continue;
                string target = SafeCombine(appDir, relative);
                if (File.Exists(target)) File.Delete(target);
                else if (Directory.Exists(target)) Directory.Delete(target, true);
            }

            // The patch folder is deleted only when everything succeeded; an exception above
            // leaves it in the work folder.
            ValidatePayload(appDir, mainExe);
            SafeDeleteDirectory(patchDir);
        }

        /// <summary>
        /// Extracts entries one by one, overwriting existing files, and throws on the first entry
        /// whose resolved path falls outside destination.
        /// </summary>
        private static void ExtractZipOverwrite(string archivePath, string destination)
        {
            string fullDestination = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
            // The trailing separator stops a sibling folder such as full-x2 from passing the
            // StartsWith check for full-x. Example: destination C:\w\full-x gives prefix
            // C:\w\full-x\; an entry ..\evil.dll resolves to C:\w\evil.dll and is rejected.
            string prefix = fullDestination + Path.DirectorySeparatorChar;
            using (ZipArchive archive = ZipFile.OpenRead(archivePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string combined = Path.GetFullPath(Path.Combine(destination, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("更新包包含不安全路径");
                    }

                    // Directory entries have an empty Name because their FullName ends in a slash.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(combined);
                    }
                    else
                    {
                        string dir = Path.GetDirectoryName(combined);
                        if (!string.IsNullOrEmpty(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                        entry.ExtractToFile(combined, true);
                    }
                }
            }
        }

        /// <summary>
        /// Accepts either slash style and strips leading separators, so /bin/a.dll becomes
        /// bin\a.dll. It throws unless the full result lies strictly under root. Example: root
        /// C:\app with bin/x.dll gives C:\app\bin\x.dll, while ..\x.dll gives C:\x.dll and is
        /// rejected; a path that resolves to root itself also fails.
        /// </summary>
        private static string SafeCombine(string root, string relative)
        {
            string normalized = relative.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            string prefix = fullRoot + Path.DirectorySeparatorChar;
            string combined = Path.GetFullPath(Path.Combine(root, normalized));
            if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("补丁包含不安全路径：" + relative);
            }
            return combined;
        }

        /// <summary>
        /// Streams the response to the target file, then hashes the written file; on a mismatch the
        /// file is deleted before throwing. UseProxy false makes requests ignore the system proxy.
        /// </summary>
        private static void DownloadAndVerify(string url, string target, string expectedSha)
        {
            using (var client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromMinutes(20) })
            {
                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "DornenoUpdater/1.1 Windows");
                using (var response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    // A non-success status throws here, before the target file is created.
                    response.EnsureSuccessStatusCode();
                    using (var input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        input.CopyTo(output);
                    }
                }
            }

            string actual = ComputeSha256(target);
            if (!actual.Equals(expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteFile(target);
                throw new InvalidDataException("完整更新包 SHA256 校验失败");
            }
        }

        private static string ComputeSha256(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                // BitConverter gives dash-separated upper-case pairs; stripping the dashes and
                // lowering them yields 64 lower-case hex characters.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Each --key takes the next argument as its value, even if that argument also starts with
        /// --; a trailing --key gets an empty value and a repeated key keeps the last value. Other
        /// tokens are skipped and keys ignore case. Example: --pid 42 --main app.exe gives pid=42
        /// and main=app.exe.
        /// </summary>
        private static Dictionary<string, string> ParseArgs(string[] args)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--", StringComparison.Ordinal)) continue;
                string key = args[i].Substring(2);
                string value = i + 1 < args.Length ? args[++i] : "";
                result[key] = value;
            }
            return result;
        }

        private static string RequireValue(Dictionary<string, string> options, string key)
        {
            string value;
            if (!options.TryGetValue(key, out value) || string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException("Missing argument: " + key);
            }
            return value;
        }

        private static string Value(Dictionary<string, string> options, string key, string fallback)
        {
            string value;
            // Returns the stored value even when blank; the fallback applies only when the key is
            // absent.
            return options.TryGetValue(key, out value) ? value : fallback;
        }

        private static string RequirePath(Dictionary<string, string> options, string key)
        {
            // Relative paths resolve against the current working directory.
            return Path.GetFullPath(RequireValue(options, key));
        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process has that id; that case is
        /// treated as the app having already exited.
        /// </summary>
        private static void WaitForExit(int pid, TimeSpan timeout)
        {
            try
            {
                using (Process proc = Process.GetProcessById(pid))
                {
                    if (!proc.WaitForExit((int)timeout.TotalMilliseconds))
                    {
                        throw new TimeoutException("等待 Dorneno 退出超时。");
                    }
                }
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// If the archive holds exactly one folder and no loose files, that folder is the payload
        /// root; a zip whose entries all start with app/ yields extractDir\app.
        /// </summary>
        private static string ResolveSourceRoot(string extractDir)
        {
            var files = Directory.GetFiles(extractDir);
            var dirs = Directory.GetDirectories(extractDir);
            if (files.Length == 0 && dirs.Length == 1)
            {
                return dirs[0];
            }
            return extractDir;
        }

        /// <summary>
        /// Only checks shape: the main executable and a bin subfolder must exist under the root.
        /// </summary>
        private static void ValidatePayload(string sourceRoot, string mainExe)
        {
            string exe = Path.Combine(sourceRoot, mainExe);
            string binDir = Path.Combine(sourceRoot, "bin");
            if (!File.Exists(exe))
            {
                throw new InvalidDataException("更新包缺少 " + mainExe);
            }
            if (!Directory.Exists(binDir))
            {
                throw new InvalidDataException("更新包缺少 bin 目录。");
            }
        }

        /// <summary>
        /// Empties appDir but keeps the folder itself, then copies the payload in; a failed delete
        /// throws and leaves appDir partly cleared for Main to restore.
        /// </summary>
        private static void ReplaceApplicationDirectory(string appDir, string sourceRoot)
        {
            Directory.CreateDirectory(appDir);

            foreach (string file in Directory.GetFiles(appDir))
            {
                File.Delete(file);
            }

            foreach (string dir in Directory.GetDirectories(appDir))
            {
                Directory.Delete(dir, true);
            }

            CopyDirectory(sourceRoot, appDir);
        }

        /// <summary>
        /// Does nothing when the backup is missing. Files or folders that cannot be deleted are
        /// skipped, and the copy then overwrites them, so items absent from the backup may remain.
        /// </summary>
        private static void RestoreBackup(string appDir, string backupDir)
        {
            if (!Directory.Exists(backupDir))
            {
                return;
            }

            Directory.CreateDirectory(appDir);
            foreach (string file in Directory.GetFiles(appDir))
            {
                try { File.Delete(file); } catch { }
            }
            foreach (string dir in Directory.GetDirectories(appDir))
            {
                try { Directory.Delete(dir, true); } catch { }
            }

            CopyDirectory(backupDir, appDir);
            WriteLog("Rollback completed.");
        }

        /// <summary>
        /// Recursive copy that overwrites existing files and merges into an existing destination;
        /// destination items absent from the source stay in place.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destinationDir)
        {
            Directory.CreateDirectory(destinationDir);

            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string target = Path.Combine(destinationDir, Path.GetFileName(file));
                File.Copy(file, target, true);
            }

            foreach (string dir in Directory.GetDirectories(sourceDir))
            {
                string target = Path.Combine(destinationDir, Path.GetFileName(dir));
                CopyDirectory(dir, target);
            }
        }

        /// <summary>
        /// Sorts all folders under backupRoot by creation time, newest first, keeps the first keep
        /// of them and deletes the rest. Errors are ignored, so cleanup cannot fail an update that
        /// has already succeeded.
        /// </summary>
        private static void CleanupOldBackups(string backupRoot, int keep)
        {
            try
            {
                var dirs = new DirectoryInfo(backupRoot).GetDirectories()
                    .OrderByDescending(x => x.CreationTimeUtc)
                    .Skip(keep)
                    .ToArray();
                foreach (var dir in dirs)
                {
                    try { dir.Delete(true); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Errors are ignored; callers treat removal of work folders as optional.
        /// </summary>
        private static void SafeDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
            }
            catch { }
        }

        /// <summary>
        /// Errors are ignored, including a file that is still locked.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        private static void WriteLog(string message)
        {
            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorneno.NET-Win7", "logs");
                Directory.CreateDirectory(root);
                File.AppendAllText(Path.Combine(root, "updater.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}\r\n", Encoding.UTF8);
            }
            catch { }
        }
    }
}
