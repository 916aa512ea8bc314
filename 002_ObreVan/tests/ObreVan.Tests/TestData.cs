using System.Runtime.CompilerServices;
namespace ObreVan.Tests;
/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME here) at a fresh folder, so the client's
/// AppPaths.Data never touches the real user's data.
/// </summary>
internal static class TestData
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "obrevan-tests-" + Guid.NewGuid().ToString("N"));
    [ModuleInitializer]
    internal static void Init() { Directory.CreateDirectory(Root); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root); }
}
