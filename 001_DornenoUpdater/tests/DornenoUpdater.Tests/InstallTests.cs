/*
 * Tests each install job through abstract classes, which the concrete classes at the end run for
 * both the modern and the Win7 updater. The jobs are a full install, a patch install, the fallback
 * from a failed patch to a served full package, and the start check that rolls back a new version
 * whose main program exits.
 */
namespace DornenoUpdater.Tests;

// Each job's test runs once per updater; every class is its own collection, so the 8 s start checks overlap.

/// <summary>U1 / W1.</summary>
public abstract class FullInstall(bool win7) : UpdaterRun(win7)
{
    [Fact]
    public void InstallsUnwrappedPackageStartsItAndKeepsTwoBackups()
    {
        InstallOld();
        // Two earlier backups exist before the update. Afterwards exactly two remain and one holds
        // the version just replaced, so one earlier backup has been dropped.
        Directory.CreateDirectory(Path.Combine(Backups, "backup-a"));
        Directory.CreateDirectory(Path.Combine(Backups, "backup-b"));
        var package = Full();

        Assert.Equal(0, Update(package, "full"));

        AssertFullInstalled();
        // A successful install deletes its package, while the failing runs in the error tests keep
        // it.
        Assert.False(File.Exists(package));
        var kept = Directory.GetDirectories(Backups);
        Assert.Equal(2, kept.Length);
        Assert.Contains(kept, d => File.Exists(Path.Combine(d, "old.txt")) && File.Exists(Path.Combine(d, "bin/a.dll")));
    }
}

/// <summary>U2 / W2: the manifest's format, replace[path, sha256] and delete are all read.</summary>
public abstract class PatchInstall(bool win7) : UpdaterRun(win7)
{
    [Fact]
    public void ReplacesCheckedFilesThenDeletes()
    {
        InstallOld();

        Assert.Equal(0, Update(Patch(["old.txt"], ("bin/a.dll", "new a", Sha("new a")), ("bin/b.dll", "new b", Sha("new b"))), "patch"));

        Assert.Equal(("new a", "new b", null), (Read("bin/a.dll"), Read("bin/b.dll"), Read("old.txt")));
        Assert.Single(Launches);
    }
}

/// <summary>U3 / W2: a failed patch falls back to the full package, downloaded and checked.</summary>
public abstract class PatchFallback(bool win7) : UpdaterRun(win7)
{
    [Fact]
    public void FailedPatchInstallsVerifiedFullPackage()
    {
        InstallOld();
        var full = Full();
        // The hash of "other" does not match the payload "patched", so the patch must fail and the
        // updater must fetch the fallback.
        var patch = Patch([], ("bin/a.dll", "patched", Sha("other")));

        // The fallback hash is upper-case hex of the whole zip, while the manifest hashes made by
        // Sha are lower-case.
        Assert.Equal(0, Update(patch, "patch", "--fallback-url", Serve(full), "--fallback-sha",
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(full)))));

        AssertFullInstalled();
    }
}

/// <summary>U4 / W3.</summary>
public abstract class StartCheck(bool win7) : UpdaterRun(win7)
{
    [Fact]
    public void NewVersionThatExitsIsRolledBackAndOldRelaunched()
    {
        InstallOld();

        // The extra crash file makes the new main exit at once, so the start check must fail.
        Assert.Equal(1, Update(Full(F("Dorneno/crash", "")), "full"));

        AssertOld();
        Assert.Null(Read("crash"));
        // Polls for up to 100 × 100 ms = 10 s.
        for (var i = 0; i < 100 && Launches.Length < 2; i++) Thread.Sleep(100); // the old one is relaunched last
        Assert.Equal(2, Launches.Length);
    }

    [Theory]
    [InlineData("--pid", "abc")]
    [InlineData("--main", " ")]
    public void BadArgumentTouchesNothing(string key, string value)
    {
        InstallOld();
        var package = Full();

        Assert.Equal(1, Update(package, "full", key, value));

        AssertOld();
        Assert.True(File.Exists(package));
        Assert.False(Directory.Exists(Backups));
    }
}

/// <summary>
/// Each pair runs one job's tests on the modern updater (false) and on the Win7 updater (true).
/// </summary>
public class ModernFullInstall() : FullInstall(false);
public class Win7FullInstall() : FullInstall(true);
public class ModernPatchInstall() : PatchInstall(false);
public class Win7PatchInstall() : PatchInstall(true);
public class ModernPatchFallback() : PatchFallback(false);
public class Win7PatchFallback() : PatchFallback(true);
public class ModernStartCheck() : StartCheck(false);
public class Win7StartCheck() : StartCheck(true);
