using Microsoft.Win32;
namespace ObreVan;
public static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Dorneno.NET";
    /// <summary>
    /// Writes or removes the current user's Run value naming the running exe, quoted because the
    /// install folder may contain spaces. Removing a missing value is not an error.
    /// </summary>
    public static void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(ValueName, "\"" + Environment.ProcessPath + "\"");
        else key.DeleteValue(ValueName, false);
    }
}
