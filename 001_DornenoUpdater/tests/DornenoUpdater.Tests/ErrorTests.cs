/*
 * Runs the modern updater on broken inputs and checks that each run exits with code 1 and leaves
 * the old version's files as they were.
 */
namespace DornenoUpdater.Tests;

/// <summary>The checks guarding an install, run once each on the modern updater.</summary>
public class InstallErrors() : UpdaterRun(false)
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BadPatchWithoutFallbackRestoresOldFiles(bool escape)
    {
        InstallOld();
        File.WriteAllText(Path.Combine(Root, "x"), "outside");
        (string, string, string) good = ("bin/a.dll", "new a", Sha("new a"));
        // Both patches carry one good file. One also deletes "../x", outside the app folder. The
        // other lists b.dll with a hash that does not match its payload. Either way the whole
        // patch fails, so a.dll must be rolled back.
        var package = escape ? Patch(["../x"], good) : Patch([], good, ("bin/b.dll", "new b", Sha("other")));

        Assert.Equal(1, Update(package, "patch"));

        AssertOld();
        Assert.Null(Read("bin/b.dll"));
        Assert.True(File.Exists(Path.Combine(Root, "x")));
        Assert.True(File.Exists(package));
    }

    [Fact]
    public void FullPackageWithoutBinLeavesAppAsItWas()
    {
        InstallOld();

        Assert.Equal(1, Update(Zip(M("Dorneno/"), F("Dorneno/new.txt", "new")), "full"));

        AssertOld();
    }

    [Fact]
    public void BackupCopyThatFailsLeavesAppAsItWas()
    {
        InstallOld();
        File.CreateSymbolicLink(Path.Combine(App, "gone.lnk"), Path.Combine(Root, "gone")); // its target is gone: it cannot be copied

        Assert.Equal(1, Update(Full(), "full"));

        AssertOld();
        Assert.NotNull(Read(Main));
    }
}
