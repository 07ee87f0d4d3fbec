/*
 * Drives the launcher window and the launcher's own update end to end against a local release
 * server, publishing builds through Stand and then watching the window's state. The static
 * constructor makes the repository's stubs/system32 folder both the working directory and the
 * first PATH entry. Home installs the server's public key and saves an empty installation under a
 * temporary home. Each window test then waits on LauncherState changes with Until, which keeps the
 * message loop running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// What the window does, and the launcher's own update, against the stand-in server (they need a display: xvfb-run).
public class WindowTests
{
    /// <summary>
    /// Runs once before any test; prepending the folder to PATH means its executables are found
    /// before system ones.
    /// </summary>
    static WindowTests()
    {
        string system32 = Path.Combine(Stand.Repo, "stubs", "system32");
        Directory.SetCurrentDirectory(system32);
        Environment.SetEnvironmentVariable("PATH", system32 + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    static void Until(Func<bool> done)
    {
        Stopwatch waited = Stopwatch.StartNew();
        // DoEvents lets the window process its updates and its close while the test waits; a
        // condition still false after 60 seconds fails the test with TimeoutException.
        while (!done()) { Application.DoEvents(); Thread.Sleep(20); if (waited.Elapsed.TotalSeconds > 60) throw new TimeoutException(); }
    }

    static string Home(Stand stand)
    {
        Build.PublicKey = stand.Key; Environment.SetEnvironmentVariable("HEAVEN_UNMADE_PUBLIC_KEY", stand.Key);
        string home = Path.Combine(Stand.Temp("home"), "Heaven Unmade Game"); Installation.Save(home); return home;
    }

    [Fact]
    public void TheWindowShowsTheLatestReleaseAndOffersToInstall()
    {
        using (Stand stand = new Stand())
        {
            stand.Publish(Stand.Game(1), 1); Home(stand);
            using (LauncherWindow window = new LauncherWindow())
            {
                window.Show();
                Until(() => window.State == LauncherState.NotInstalled);
                Assert.Equal("INSTALL", window.PlayButton.Text);
                Assert.Contains("Build 1 of the playtest.", string.Join("\n", window.Notes.Controls.Cast<Control>().Select(control => control.Text)));
            }
        }
    }

    [Fact]
    public void TheWindowUpdatesAnInstalledGameAndPlaysItOnTheHomeServer()
    {
        using (Stand stand = new Stand())
        {
            stand.Publish(Stand.Game(1), 1, "files"); string home = Home(stand);
            // Build 1 must install through --download-test with exit code 0 before build 2 is
            // published, so the window has an installed game to update.
            Assert.Equal(0, stand.Run("--download-test", home).Code);
            string second = stand.Publish(Stand.Game(2), 2, "files");
            using (LauncherWindow window = new LauncherWindow())
            {
                window.Show();
                Until(() => window.State == LauncherState.Ready);
                window.PlayButton.PerformClick();
                // The name Publish returns is the folder that the build is installed under in
                // home.
                string launched = Path.Combine(home, second, "Heaven Unmade", "launched-with.txt");
                // Waiting for a nonzero length avoids reading the file before anything has been
                // written to it.
                Until(() => File.Exists(launched) && new FileInfo(launched).Length > 0);
                Assert.Contains("--config=nakama.host=127.0.0.1 --config=nakama.port=" + new Uri(stand.Url).Port + " --config=nakama.use_ssl=0", File.ReadAllText(launched));
            }
        }
    }

    [Fact]
    public void ClosingDuringADownloadCancelsItAndThenCloses()
    {
        using (Stand stand = new Stand())
        {
            stand.Publish(Stand.Game(1), 1); string home = Home(stand);
            Installation.Mark(Directory.CreateDirectory(home).FullName); Directory.CreateDirectory(Path.Combine(home, ".update-cache"));
            string slow = Stand.Temp("slow-curl");
            // This curl.exe is a shell script that sleeps 60 seconds, so a download started from
            // this working directory stays in progress.
            File.WriteAllText(Path.Combine(slow, "curl.exe"), "#!/bin/sh\nexec sleep 60\n");
            Process.Start("chmod", "+x " + Path.Combine(slow, "curl.exe")).WaitForExit();
            Directory.SetCurrentDirectory(slow);
            try
            {
                LauncherWindow window = new LauncherWindow();
                window.Show();
                // A download-* folder shows that a download has actually begun before the close is
                // requested.
                Until(() => window.State == LauncherState.Updating && Directory.GetDirectories(home, "download-*").Length > 0);
                window.Close();
                // Close does not dispose the window at once; disposal waits for the cancelled
                // download, which must leave no download folder and no installed version.
                Assert.False(window.IsDisposed);
                Until(() => window.IsDisposed);
                Assert.Empty(Directory.GetDirectories(home, "download-*"));
                Assert.Empty(Installation.Versions(home));
            }
            finally { Directory.SetCurrentDirectory(Path.Combine(Stand.Repo, "stubs", "system32")); }
        }
    }

    [Fact]
    public void StartCopiesTheLauncherToItsStableEntryPoint()
    {
        LauncherUpdate.InitializeEntryPoint();
        // Equal hashes show the entry point is a byte-for-byte copy of the running executable.
        Assert.Equal(Playtest.HashFile(Application.ExecutablePath), Playtest.HashFile(LauncherUpdate.EntryPoint));
    }

    [Fact]
    public void TheLauncherUpdatesItselfHandsOnAndPrunesOldVersions()
    {
        using (Stand stand = new Stand())
        {
            stand.Publish(Stand.Game(1), 1); Home(stand);
            string versions = Path.Combine(Installation.SettingsRoot, "launcher-updates", "versions");
            // curl.exe is published as launcher version 1, and its release.json is copied into
            // versions so that an older launcher appears installed.
            string old = ReleaseServer.PublishLauncher(stand.Data, Path.Combine(Stand.Repo, "stubs", "system32", "curl.exe"), 1);
            Directory.CreateDirectory(Path.Combine(versions, old));
            File.Copy(stand.Site("launcher-stable.json"), Path.Combine(versions, old, "release.json"), true);
            string next = ReleaseServer.PublishLauncher(stand.Data, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HeavenUnmade.exe"), 2);
            Playtest.OnHomeNetwork = true;
            // The finally block ends any process started from the new version's folder, so it does
            // not outlive the test.
            try { Assert.True(LauncherUpdate.TryUpdate((text, percent) => { }, CancellationToken.None)); }
            finally { Process.Start("pkill", "-f " + Path.Combine(versions, next)).WaitForExit(); }
            // The new version is stored under a folder named by its file hash, and the old
            // version's folder has been removed.
            Assert.Equal(next, Playtest.HashFile(Path.Combine(versions, next, "HeavenUnmade.exe")));
            Assert.False(Directory.Exists(Path.Combine(versions, old)));
        }
    }
}
