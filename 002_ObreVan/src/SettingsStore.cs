/*
 * Keeps user settings as indented JSON in settings.json under the per-user app data folder. The
 * auth value and the remembered password are encrypted with Windows DPAPI for the current user and
 * stored as Base64. AppPaths supplies the folders and creates them before reads and writes.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
namespace ObreVan;

public sealed class LocalSettings
{
    /// <summary>
    /// Files below version 2 get MinimizeToTray forced off once during Load.
    /// </summary>
    public int SettingsVersion { get; set; }
    public string Email { get; set; } = "";
    public string AuthProtected { get; set; } = "";
    public string PasswordProtected { get; set; } = "";
    public bool RememberCredentials { get; set; }
    public string LastNode { get; set; } = "";
    public string RoutingMode { get; set; } = "smart";
    public bool MinimizeToTray { get; set; }
    public bool StartWithWindows { get; set; }
}

public static class AppPaths
{
    public static string Base => AppContext.BaseDirectory;
    public static string Data => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorneno.NET");
    public static string Runtime => Path.Combine(Data, "runtime");
    public static string Logs => Path.Combine(Data, "logs");
    public static void Ensure() { Directory.CreateDirectory(Data); Directory.CreateDirectory(Runtime); Directory.CreateDirectory(Logs); }
}
public sealed class SettingsStore
{
    private readonly string _path = Path.Combine(AppPaths.Data, "settings.json");
    public LocalSettings Current { get; private set; } = new();
    /// <summary>
    /// A missing file keeps the defaults. A version below 2 turns MinimizeToTray off, sets the
    /// version to 2 and saves. Any error, including a failed save, resets Current to defaults.
    /// </summary>
    public void Load() { AppPaths.Ensure(); try { if (File.Exists(_path)) Current = JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(_path)) ?? new(); if (Current.SettingsVersion < 2) { Current.MinimizeToTray = false; Current.SettingsVersion = 2; Save(); } } catch { Current = new(); } }
    /// <summary>
    /// Unlike Load, write errors here reach the caller.
    /// </summary>
    public void Save() { AppPaths.Ensure(); File.WriteAllText(_path, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true })); }
    public void SetAuth(string auth)
    { var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(auth), null, DataProtectionScope.CurrentUser); Current.AuthProtected = Convert.ToBase64String(data); Save(); }
    /// <summary>
    /// Returns empty when nothing is stored or when decoding or decryption fails, such as data
    /// protected under another Windows user.
    /// </summary>
    public string GetAuth()
    { try { if (string.IsNullOrWhiteSpace(Current.AuthProtected)) return ""; var enc = Convert.FromBase64String(Current.AuthProtected); return Encoding.UTF8.GetString(ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser)); } catch { return ""; } }

    /// <summary>
    /// Does not save, so the caller must call Save. Turning remember off clears the password but
    /// keeps Email.
    /// </summary>
    public void SetRememberedCredentials(string email, string password, bool remember)
    {
        Current.RememberCredentials = remember;
        if (!remember) { Current.PasswordProtected = ""; return; }
        Current.Email = email;
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
        Current.PasswordProtected = Convert.ToBase64String(encrypted);
    }

    public string GetRememberedPassword()
    {
        try
        {
            if (!Current.RememberCredentials || string.IsNullOrWhiteSpace(Current.PasswordProtected)) return "";
            var enc = Convert.FromBase64String(Current.PasswordProtected);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }

    /// <summary>
    /// Email and password survive a logout only while RememberCredentials is on.
    /// </summary>
    public void ClearAuth() { Current.AuthProtected = ""; if (!Current.RememberCredentials) { Current.Email = ""; Current.PasswordProtected = ""; } Save(); }
}
