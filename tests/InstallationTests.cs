using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The rules of the game folder that install, move, locate and uninstall rest on.
public class InstallationTests
{
    // A game folder as the launcher leaves it, with the player's own files beside the game's.
    static string Home(out string version)
    {
        string home = Stand.Temp("home");
        version = Path.Combine(home, new string('c', 64));
        Directory.CreateDirectory(Path.Combine(version, "Heaven Unmade"));
        File.WriteAllText(Path.Combine(version, "Heaven Unmade", "HeavenUnmade.exe"), "game");
        Directory.CreateDirectory(Path.Combine(home, ".update-cache"));
        Directory.CreateDirectory(Path.Combine(home, "download-" + Guid.NewGuid().ToString("N")));
        File.WriteAllText(Path.Combine(home, "latest-sequence.txt"), "1");
        Installation.Mark(home);
        Directory.CreateDirectory(Path.Combine(home, "saves"));
        File.WriteAllText(Path.Combine(home, "saves", "slot1.sav"), "progress");
        File.WriteAllText(Path.Combine(home, "notes.txt"), "mine");
        return home;
    }

    static string[] Left(string home) { return Directory.GetFileSystemEntries(home).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray(); }

    [Fact]
    public void AnInstallGoesOnlyIntoAMissingEmptyOrManagedFolder()
    {
        string folder = Stand.Temp("destination");
        Installation.RequireInstallDestination(Path.Combine(folder, "missing"));
        Installation.RequireInstallDestination(folder);
        File.WriteAllText(Path.Combine(folder, "unrelated.txt"), "x");
        Assert.Contains("already holds other files", Assert.Throws<Exception>(() => Installation.RequireInstallDestination(folder)).Message);
        Installation.Mark(folder);
        Installation.RequireInstallDestination(folder);
        Assert.Throws<Exception>(() => Installation.RequireInstallDestination("relative" + Path.DirectorySeparatorChar + "games"));
        Assert.Throws<Exception>(() => Installation.RequireInstallDestination(Path.GetPathRoot(folder)));
    }

    [Fact]
    public void LocateFindsTheGameFolderFromWhatThePlayerPicked()
    {
        string version, home = Home(out version);
        Assert.Equal(home, Installation.Locate(home));
        Assert.Equal(home, Installation.Locate(version));
        Assert.Equal(home, Installation.Locate(Path.Combine(version, "Heaven Unmade")));
        Assert.Contains("No installed Heaven Unmade", Assert.Throws<Exception>(() => Installation.Locate(Path.Combine(home, "saves"))).Message);
    }

    [Fact]
    public void MoveTakesOnlyTheGameFilesAndRemembersTheNewFolder()
    {
        string version, home = Home(out version), target = Path.Combine(Stand.Temp("moved"), "Heaven Unmade Game");
        int reports = 0;
        Installation.Move(home, target, (text, percent) => reports++);
        Assert.True(File.Exists(Path.Combine(target, Path.GetFileName(version), "Heaven Unmade", "HeavenUnmade.exe")));
        Assert.True(Installation.Managed(target));
        Assert.True(Directory.Exists(Path.Combine(target, ".update-cache")));
        Assert.Equal(new[] { "notes.txt", "saves" }, Left(home).Where(name => !name.StartsWith("download-")));
        Assert.True(reports > 0);
        Assert.Equal(target, Installation.Load());
    }

    [Fact]
    public void UninstallRemovesTheGameAndKeepsSavedProgressAndUnrelatedFiles()
    {
        string version, home = Home(out version);
        Installation.Uninstall(home);
        Assert.Equal(new[] { "heaven-unmade-launcher.txt", "notes.txt", "saves" }, Left(home));
        Assert.Equal("progress", File.ReadAllText(Path.Combine(home, "saves", "slot1.sav")));
        Assert.Empty(Installation.Versions(home));
        Installation.RequireInstallDestination(home);
    }

    [Fact]
    public void NothingIsDeletedThroughALink()
    {
        string version, home = Home(out version), outside = Stand.Temp("outside");
        File.WriteAllText(Path.Combine(outside, "keep.txt"), "keep");
        using (Process link = Process.Start("ln", "-s " + Playtest.QuoteArgument(outside) + " " + Playtest.QuoteArgument(Path.Combine(version, "Heaven Unmade", "linked")))) link.WaitForExit();
        Assert.Throws<IOException>(() => Installation.Uninstall(home));
        Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));
    }
}
