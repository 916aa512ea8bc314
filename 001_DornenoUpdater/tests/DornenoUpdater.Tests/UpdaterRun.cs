using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DornenoUpdater.Tests;

/// <summary>
/// One test's folders (app dir, packages, LocalApplicationData through XDG_DATA_HOME) and runs of the modern
/// (dotnet) or Win7 (mono) updater as a user starts them. Each start of the installed app's main program adds
/// its pid to Launches; it stays up 20 s, or exits at once when a "crash" file lies beside it.
/// </summary>
public abstract class UpdaterRun(bool win7) : IDisposable
{
    static readonly string[] Programs = typeof(UpdaterRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "Programs").Value!.Split(';');
    static readonly int ExitedPid = ExitedProcess();
    protected readonly string Root = Directory.CreateTempSubdirectory("dnu-").FullName;
    readonly List<HttpListener> servers = [];
    protected string App => Path.Combine(Root, "app");
    // Made here: LocalApplicationData resolves only to a folder that exists, else to "" (the working directory).
    protected string Data => Directory.CreateDirectory(Path.Combine(Root, "data")).FullName;
    protected string Main => win7 ? "Dorneno.exe" : "Dorneno";
    protected string Backups => Path.Combine(Data, win7 ? "Dorneno.NET-Win7" : "Dorneno.NET", "update-backup");

    static int ExitedProcess()
    {
        using var process = Process.Start("true")!;
        process.WaitForExit();
        return process.Id;
    }

    static string Program(string file) => Programs.Single(p => Path.GetFileName(p) == file);

    protected static (string, byte[]) F(string path, string text) => (path, Encoding.UTF8.GetBytes(text));

    protected (string, byte[]) M(string dir = "") => (dir + Main, win7
        ? File.ReadAllBytes(Program("FakeApp.exe"))
        : Encoding.ASCII.GetBytes("#!/bin/sh\necho $$ >> \"$XDG_DATA_HOME/ran\"\n[ -f crash ] || exec sleep 20\n"));

    protected static string Sha(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    protected string Zip(params (string Path, byte[] Data)[] files)
    {
        var zip = Path.Combine(Root, Guid.NewGuid() + ".zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var (path, data) in files)
        {
            var entry = archive.CreateEntry(path);
            entry.ExternalAttributes = 0x81ED << 16; // regular file, rwxr-xr-x: a script main stays runnable
            using var stream = entry.Open();
            stream.Write(data);
        }
        return zip;
    }

    /// <summary>A full package wrapped in one top folder: main, bin/a.dll "new a", new.txt "new".</summary>
    protected string Full(params (string, byte[])[] extra) =>
        Zip([M("Dorneno/"), F("Dorneno/bin/a.dll", "new a"), F("Dorneno/new.txt", "new"), .. extra]);

    protected string Patch(string[] delete, params (string Path, string Text, string Sha)[] replace) => Zip([
        F("patch-manifest.json", JsonSerializer.Serialize(new
        {
            format = "dorneno-file-delta-v1",
            replace = replace.Select(r => new { path = r.Path, sha256 = r.Sha }),
            delete,
        })),
        .. replace.Select(r => F("payload/" + r.Path, r.Text))]);

    /// <summary>The installed old version, unpacked with its modes: main, bin/a.dll "old a", old.txt "old".</summary>
    protected void InstallOld() => ZipFile.ExtractToDirectory(Zip(M(), F("bin/a.dll", "old a"), F("old.txt", "old")), App);

    protected string? Read(string path) => File.Exists(Path.Combine(App, path)) ? File.ReadAllText(Path.Combine(App, path)) : null;

    protected string[] Launches => File.Exists(Path.Combine(Data, "ran")) ? File.ReadAllLines(Path.Combine(Data, "ran")) : [];

    protected void AssertOld()
    {
        Assert.Equal(("old a", "old", null), (Read("bin/a.dll"), Read("old.txt"), Read("new.txt")));
    }

    protected void AssertFullInstalled()
    {
        Assert.Equal(("new a", "new", null), (Read("bin/a.dll"), Read("new.txt"), Read("old.txt")));
        Assert.Single(Launches);
    }

    /// <summary>Serves the file once from 127.0.0.1 and returns its URL.</summary>
    protected string Serve(string file)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        servers.Add(server);
        _ = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
            context.Response.Close();
        });
        return $"http://127.0.0.1:{port}/full.zip";
    }

    protected int Run(params string[] args)
    {
        var start = new ProcessStartInfo(win7 ? "mono" : "dotnet") { UseShellExecute = false };
        start.ArgumentList.Add(Program(win7 ? "DornenoUpdater.exe" : "DornenoUpdater.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["XDG_DATA_HOME"] = Data;
        using var process = Process.Start(start)!;
        Assert.True(process.WaitForExit(60_000));
        return process.ExitCode;
    }

    protected int Update(string package, string type, params string[] more) => Run(["--package", package,
        "--package-type", type, "--app-dir", App, "--main", Main, "--pid", ExitedPid.ToString(), .. more]);

    public void Dispose()
    {
        servers.ForEach(s => s.Close());
        try { Process.GetProcessById(int.Parse(Launches[^1])).Kill(); } catch { }
        try { Directory.Delete(Root, true); } catch { }
    }
}
