/*
 * Tests DornenoUpdateService against a local HttpListener that serves a manifest, a full package
 * and a patch. It covers the build comparison in CheckAsync, the choice between patch and full
 * package and the progress reports in DownloadAsync, cleanup after a hash mismatch, and
 * FormatBytes. Serve rewrites the manifest for each test with a chosen build, patch source build
 * and optional replacement full hash.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;
namespace ObreVan.Tests;
/// <summary>Serves the paths in Files from an HttpListener on 127.0.0.1; anything else is 404.</summary>
public sealed class DornenoUpdateServiceTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly string _base;
    private readonly DornenoUpdateService _service = new();
    /// <summary>
    /// Full is 300,000 bytes, so its download reports several progress steps. Patch is 5 bytes,
    /// which matches the size in the manifest.
    /// </summary>
    private static readonly byte[] Full = Encoding.UTF8.GetBytes(new string('f', 300_000)), Patch = Encoding.UTF8.GetBytes("patch");

    public DornenoUpdateServiceTests()
    {
        // Port 0 yields a free port for the prefix; it is released before HttpListener binds it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _base = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_base);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            // Requests are served one at a time and looked up by path only. Any path not in _files
            // gets 404.
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                // ContentLength64 is set before the body is written, so the client knows the size
                // of the body in advance.
                if (_files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body)) { ctx.Response.ContentLength64 = body.Length; await ctx.Response.OutputStream.WriteAsync(body); }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();

    /// <summary>
    /// SHA256.HashData yields uppercase hex; the patch hash is lowercased in Serve, so the manifest
    /// carries both letter cases.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>
    /// All three files are rebuilt on each call. fullSha, when given, replaces the real hash of
    /// Full in the manifest.
    /// </summary>
    private string Serve(int build, int patchFrom, string? fullSha = null)
    {
        _files["/full.zip"] = Full;
        _files["/patch.zip"] = Patch;
        _files["/m.json"] = Encoding.UTF8.GetBytes($$"""
            {"version":"1.2.0","build":{{build}},"notes":["a"],"force":true,"url":"{{_base}}full.zip","sha256":"{{fullSha ?? Sha(Full)}}","size":{{Full.Length}},
             "patches":[{"from_build":{{patchFrom}},"url":"{{_base}}patch.zip","sha256":"{{Sha(Patch).ToLowerInvariant()}}","size":5}]}
            """);
        return _base + "m.json";
    }

    /// <summary>
    /// The rows imply the running build is 78: only 79 is returned, and an equal or older build
    /// gives null.
    /// </summary>
    [Theory]
    [InlineData(79, true)]
    [InlineData(78, false)]
    [InlineData(77, false)]
    public async Task Check_returns_only_newer_builds(int build, bool found)
    {
        var manifest = await _service.CheckAsync(Serve(build, 78));
        Assert.Equal(found, manifest != null);
        if (found)
        {
            Assert.Equal(("1.2.0", 79, "a", true, 5L), (manifest!.Version, manifest.Build, manifest.Notes[0], manifest.Force, manifest.Patches[0].Size));
            Assert.Equal(Full.Length, manifest.Size);
        }
    }

    [Fact]
    public async Task Check_without_url_is_null() => Assert.Null(await _service.CheckAsync(""));

    [Theory]
    [InlineData(78, true)]
    [InlineData(77, false)]
    public async Task Download_takes_patch_for_this_build_else_full(int patchFrom, bool isPatch)
    {
        // Build 80 is newer. The patch is expected to apply only when from_build is 78; otherwise
        // the full package is downloaded.
        var manifest = (await _service.CheckAsync(Serve(80, patchFrom)))!;
        Assert.Equal(isPatch, _service.GetApplicablePatch(manifest) != null);
        var reports = new List<int>();
        var got = await _service.DownloadAsync(manifest, new Recorder(reports));
        Assert.Equal(isPatch, got.IsPatch);
        Assert.Equal(isPatch ? Patch : Full, File.ReadAllBytes(got.FilePath));
        // The last report must be 100. The full download must also report more than twice, while
        // the 5-byte patch may report fewer times.
        Assert.Equal(100, reports[^1]);
        Assert.True(isPatch || reports.Count > 2);
    }

    [Fact]
    public async Task Bad_hash_throws_and_leaves_no_file()
    {
        var dir = Path.Combine(AppPaths.Data, "updates");
        // The updates folder is cleared first, so the emptiness check below sees only what this
        // download leaves.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        // The manifest's full hash is replaced. The download is expected to throw a "校验失败" error
        // and keep no file in updates.
        var manifest = (await _service.CheckAsync(Serve(80, 77, new string('0', 64))))!;
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => _service.DownloadAsync(manifest, new Recorder(new())));
        Assert.Contains("校验失败", ex.Message);
        Assert.Empty(Directory.GetFiles(dir));
    }

    /// <summary>
    /// One KB is 1024 bytes. 870,400 / 1024 = 850 KB, 12,897,485 / 1,048,576 ≈ 12.3 MB and
    /// 1,610,612,736 / 2^30 = 1.50 GB, so decimals grow from none to two as the unit grows.
    /// </summary>
    [Theory]
    [InlineData(850, "850 B")]
    [InlineData(870_400, "850 KB")]
    [InlineData(12_897_485, "12.3 MB")]
    [InlineData(1_610_612_736, "1.50 GB")]
    public void FormatBytes_picks_unit(long bytes, string text) => Assert.Equal(text, DornenoUpdateService.FormatBytes(bytes));

    /// <summary>
    /// Collects each percentage a download reports, in the order it is reported.
    /// </summary>
    private sealed class Recorder(List<int> reports) : IProgress<int>
    {
        public void Report(int value) => reports.Add(value);
    }
}
