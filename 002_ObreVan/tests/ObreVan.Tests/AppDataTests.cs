/*
 * Exercises state kept as JSON files under AppPaths.Data. It covers the crash marker and consent
 * in quality.json, with events sent to a local PanelServer, the move of settings.json to version
 * 2, and an unparsable settings file. Each test rereads the saved files rather than trusting
 * objects in memory.
 */
using Xunit;
using XBoardPanel;
using System.Text.Json;
namespace ObreVan.Tests;
/// <summary>These share files under AppPaths.Data, so they run one at a time.</summary>
[Collection("AppData")]
public sealed class AppDataTests
{
    private static string DataFile(string name) => Path.Combine(AppPaths.Data, name);
    /// <summary>
    /// The file is parsed afresh on each call, so every assert sees what was last written to disk.
    /// </summary>
    private static JsonElement Saved(string name) => JsonDocument.Parse(File.ReadAllText(DataFile(name))).RootElement;

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CrashMarkedWhenEnabledIsClearedAtTheNextStart(bool enabled)
    {
        // The panel writes each telemetry event it receives to this writer as a JSON line with a
        // "[quality] " prefix, and these lines are parsed at the end.
        var received = new StringWriter();
        using var panel = new PanelServer(new PanelSeed(), received);
        // Start(0) picks a free port, and its base URL steers telemetry through the environment
        // variable. The finally block clears the variable again so later tests do not post here.
        Environment.SetEnvironmentVariable("DORNENO_TELEMETRY_URL", panel.Start(0) + "/api/quality.php");
        try
        {
            // A new QualityTelemetry for each step means consent and the marker can only pass
            // between steps through quality.json.
            new QualityTelemetry().SetConsent(enabled);
            new QualityTelemetry().MarkCrash("NullReferenceException");
            // The crash marker is expected to be saved only when consent is on.
            Assert.Equal(enabled, Saved("quality.json").GetProperty("PendingCrash").GetBoolean());
            // The marker is saved cleared before the send starts.
            var start = new QualityTelemetry().StartupAsync();
            Assert.False(Saved("quality.json").GetProperty("PendingCrash").GetBoolean());
            // The send is awaited only after the file check, so all events have arrived before the
            // writer is read.
            await start;
        }
        finally { Environment.SetEnvironmentVariable("DORNENO_TELEMETRY_URL", null); }
        // Cutting off the "[quality] " prefix leaves the JSON body. With consent, the crash event
        // with its reason is expected before app_start; without consent, nothing is sent.
        var events = received.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonDocument.Parse(line["[quality] ".Length..]).RootElement).ToList();
        Assert.Equal(enabled ? ["app_crash", "app_start"] : [], events.Select(e => e.GetProperty("event").GetString()));
        if (enabled) Assert.Equal("NullReferenceException", events[0].GetProperty("reason").GetString());
    }

    /// <summary>
    /// A version-1 file with MinimizeToTray true loads as false, and a version-2 file keeps true.
    /// Both are saved back as version 2, and Email survives the move.
    /// </summary>
    [Theory]
    [InlineData(1, false)]
    [InlineData(2, true)]
    public void SettingsBelowVersion2LoseMinimizeToTrayOnce(int version, bool tray)
    {
        AppPaths.Ensure();
        File.WriteAllText(DataFile("settings.json"), $$"""{"SettingsVersion":{{version}},"MinimizeToTray":true,"Email":"a@b.c"}""");
        var store = new SettingsStore();
        store.Load();
        Assert.Equal((tray, "a@b.c"), (store.Current.MinimizeToTray, store.Current.Email));
        Assert.Equal((2, tray), (Saved("settings.json").GetProperty("SettingsVersion").GetInt32(), Saved("settings.json").GetProperty("MinimizeToTray").GetBoolean()));
    }

    [Fact]
    public void CorruptSettingsGiveDefaultsWithoutSaving()
    {
        AppPaths.Ensure();
        // An unparsable file is expected to give the defaults (empty email, smart routing, version
        // 0) and to stay on disk exactly as written.
        File.WriteAllText(DataFile("settings.json"), "{not json");
        var store = new SettingsStore();
        store.Load();
        Assert.Equal(("", "smart", 0), (store.Current.Email, store.Current.RoutingMode, store.Current.SettingsVersion));
        Assert.Equal("{not json", File.ReadAllText(DataFile("settings.json")));
    }
}
