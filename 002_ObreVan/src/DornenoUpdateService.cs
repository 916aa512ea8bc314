namespace ObreVan;
public sealed class WindowsUpdateManifest
{
    public string Version { get; init; } = "";
    public int Build { get; init; }
    public List<string> Notes { get; init; } = new();
    public long Size { get; init; }
    public bool Force { get; init; }
}
public sealed class WindowsUpdatePatch
{
    public long Size { get; init; }
}
public sealed class DownloadedUpdate
{
    public bool IsPatch { get; init; }
}
public sealed class DornenoUpdateService
{
    public static string CurrentVersion => throw new NotImplementedException();
    public static string FormatBytes(long bytes) => throw new NotImplementedException();
    public Task<WindowsUpdateManifest?> CheckAsync(string manifestUrl) => throw new NotImplementedException();
    public WindowsUpdatePatch? GetApplicablePatch(WindowsUpdateManifest manifest) => throw new NotImplementedException();
    public Task<DownloadedUpdate> DownloadAsync(WindowsUpdateManifest manifest, IProgress<int> progress) => throw new NotImplementedException();
    public void LaunchUpdater(DownloadedUpdate downloaded, WindowsUpdateManifest manifest) => throw new NotImplementedException();
}
