/*
 * Starts the launcher and keeps it up to date. Any command-line argument runs one diagnostic or
 * indexing command and returns an exit code; with no arguments, a single instance per executable
 * opens the window. For self-update, TryUpdate fetches a signed manifest and rejects rollbacks
 * against the last accepted one. It then downloads and hash-checks the new executable into a
 * folder named by its hash and starts it with a handoff token, and waits for the child to write
 * its process id into a ready file named after that token. A mutex derived from the update root
 * keeps TryUpdate and Cleanup from running together.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Turns off legacy path handling and the long-path block, so System.IO calls accept paths
        // longer than the classic limit.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        // Forces TLS 1.2 for every later HttpWebRequest, including the launcher manifest fetch and
        // downloads.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // The handoff pair is removed before anything else reads the arguments, so ["--x",
        // "--launcher-handoff", token] is seen as ["--x"] and the argument count checks below
        // still match.
        args = LauncherUpdate.ConsumeHandoff(args);
        // Any remaining argument selects command mode. The exit code is 0 on success, 1 when a
        // command throws (its message goes to stderr) and 2 when the command or its argument count
        // is not recognised.
        if (args.Length > 0)
        {
            try
            {
                if (args[0] == "--manifest-test" && args.Length == 2)
                {
                    Playtest.ReadManifest(File.ReadAllText(args[1]));
                    Console.WriteLine("SIGNED_RELEASE " + Build.Sequence + " " + Build.Hash);
                    return 0;
                }
                if (args[0] == "--catalog-test" && args.Length == 3)
                {
                    Release release = Playtest.ReadManifest(File.ReadAllText(args[1]));
                    // Clearing the asset descriptor makes ReadCatalog run without it;
                    // --asset-catalog-test below instead requires it to be present.
                    release.assets = null;
                    DeltaUpdater.ReadCatalog(args[2], release);
                    Console.WriteLine("VERIFIED_CATALOG " + Build.Sequence);
                    return 0;
                }
                if (args[0] == "--asset-catalog-test" && args.Length == 3)
                {
                    Release release = Playtest.ReadManifest(File.ReadAllText(args[1]));
                    if (release.assets == null) throw new Exception("Missing resource catalog.");
                    DeltaUpdater.ReadCatalog(args[2], release);
                    return 0;
                }
                if (args[0] == "--launcher-manifest-test" && args.Length == 2)
                {
                    LauncherUpdate.Parse(File.ReadAllText(args[1]));
                    return 0;
                }
                if (args[0] == "--sequence-test" && args.Length == 3)
                {
                    Playtest.ReadManifest(File.ReadAllText(args[1]));
                    Playtest.CheckSequence(args[2]);
                    return 0;
                }
                if (args[0] == "--self-test" && args.Length == 4)
                {
                    Playtest.ReadManifest(File.ReadAllText(args[1]));
                    Playtest.Install(args[2], args[3]);
                    Console.WriteLine("Verified archive extraction and every installed file.");
                    return 0;
                }
                if (args[0] == "--verify-install" && args.Length == 3)
                {
                    Playtest.ReadManifest(File.ReadAllText(args[1]));
                    Playtest.Verify(args[2]);
                    return 0;
                }
                if (args[0] == "--network-test")
                {
                    Playtest.DetectNetwork();
                    Console.WriteLine(Playtest.OnHomeNetwork ? "HOME_NETWORK" : "PUBLIC_HTTPS");
                    return 0;
                }
                if (args[0] == "--latest-test")
                {
                    // With --candidate, the manifest path switches before DetectNetwork and Latest
                    // run, so Latest reads the candidate channel.
                    if (args.Length == 2 && args[1] == "--candidate") Playtest.ManifestPath = "/updates/playtest/candidate.json";
                    Playtest.DetectNetwork();
                    Playtest.Latest();
                    Console.WriteLine("LATEST " + Build.Sequence + " " + Build.Hash);
                    return 0;
                }
                if (args[0] == "--download-test")
                {
                    if (args.Length == 3 && args[2] == "--candidate") Playtest.ManifestPath = "/updates/playtest/candidate.json";
                    // The second argument is optional and passes as null when absent. Progress
                    // prints as "percent% text", and CancellationToken.None means the run cannot
                    // be cancelled.
                    Playtest.Prepare((text, percent) => Console.WriteLine(percent + "% " + text), args.Length >= 2 ? args[1] : null, System.Threading.CancellationToken.None);
                    return 0;
                }
                if (args[0] == "--index-files" && args.Length == 3)
                {
                    // The final flag is false here for plain files and true in --index-assets
                    // below; both take a source and an output argument.
                    DeltaUpdater.IndexFiles(args[1], args[2], false);
                    return 0;
                }
                if (args[0] == "--index-assets" && args.Length == 3)
                {
                    DeltaUpdater.IndexFiles(args[1], args[2], true);
                    return 0;
                }
                return 2;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }
        // Enabled is set only in windowed mode, so Cleanup does nothing during command-line runs.
        LauncherUpdate.Enabled = true;
        LauncherUpdate.Arguments = args;
        bool ownsLauncher;
        // The mutex name includes the hash of the running executable. A second copy of the same
        // file exits, while a different build gets its own mutex and can run beside it.
        using (Mutex launcherMutex = new Mutex(true, "Local\\HeavenUnmadePlaytestLauncher-" + Playtest.HashFile(Application.ExecutablePath), out ownsLauncher))
        {
            if (!ownsLauncher)
            {
                // A duplicate instance still writes any pending handoff signal, so a parent
                // waiting in TryUpdate is not left to time out.
                LauncherUpdate.SignalReady();
                return 0;
            }
            LauncherUpdate.InitializeEntryPoint();
            LauncherIdentity.InitializeProcess();
            Application.EnableVisualStyles();
            Application.Run(new LauncherWindow());
            return 0;
        }
    }
}

sealed class LauncherRelease { public int schema { get; set; } public long sequence { get; set; } public string sha256 { get; set; } public long bytes { get; set; } public string url { get; set; } }
sealed class LauncherHandoff : Exception { }

static class LauncherUpdate
{
    const string ManifestPath = "/updates/playtest/launcher-stable.json";
    const string PublicTrustedKeyModulus = "sjuYWIospVAqmAF+3uZN3uzyALPyvELfIdTC7mBf13oCAY0scUUpONpLBO2KpO51qPLorbjz6jxgi6O6V39WYtzlR33YJUPHNlXQCn5aPd61oJ7RlOVFJPvOwCDXIEkwzhbFXKqjqhWoLxXwKvfr/wy0GbN9IAN7poLhWRm+qWYBekFU4+JSZfsXUtLPIO44bm5XahoBWczQfA6vanN2ehyw/eIEGpuffAKxt+Ms2n0aRHacZK76A/RB0qGpg3W5PJ+/2aBKPFcYmZZohsY4qLF+M8pMTrA7p3POV4NLaceGJw2/RsIJ09gNUvPPVMtzTu3usSrrtZqE1/SWD+kP++esxQ2wfjmV/hZZ48T4/ADD/HxE76DOa7uNTJuHaDaTSCWgKEmY9v4EUwHyOZ0hXpka2aCNe30jkznDeWwVdPIuO/bV7AMIJ1xC4cWVGc4QBLmP3VuxIa3igY+/8NSaEQh9zcg5XDDCcneq6MRgL3hDyko8zdBKDSeSAZI7Pn0V";
    /// <summary>
    /// The root is passed through ValidateRoot on every access, not cached.
    /// </summary>
    static string Root { get { return Installation.ValidateRoot(Path.Combine(Installation.SettingsRoot, "launcher-updates")); } }
    public static string EntryPoint { get { return Path.Combine(Root, "entrypoint", "HeavenUnmade.exe"); } }

    /// <summary>
    /// Keeps a copy of the launcher at a fixed entry-point path, with entrypoint.json recording its
    /// hash. When the copy is missing or its hash does not match, the running executable is copied
    /// to a .next file, verified and swapped in. When the launcher is itself running from the entry
    /// point, nothing is copied.
    /// </summary>
    public static void InitializeEntryPoint()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(EntryPoint));
        Installation.CheckTree(Root); string current = Application.ExecutablePath; string marker = Path.Combine(Root, "entrypoint.json"); bool valid = false;
        if (File.Exists(EntryPoint) && File.Exists(marker))
        {
            var saved = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(marker));
            string value; if (saved != null && saved.TryGetValue("sha256", out value)) valid = Playtest.IsHash(value) && Playtest.HashFile(EntryPoint) == value;
        }
        if (!valid && !current.Equals(EntryPoint, StringComparison.OrdinalIgnoreCase))
        {
            string hash = Playtest.HashFile(current), next = EntryPoint + ".next";
            File.Copy(current, next, true); if (Playtest.HashFile(next) != hash) throw new IOException("Launcher entry point copy failed verification.");
            if (File.Exists(EntryPoint)) File.Replace(next, EntryPoint, null); else File.Move(next, EntryPoint);
        }
        // The marker is rewritten on every call with the entry point's actual hash, so the next
        // run finds it valid unless the file changes.
        Atomic(marker, new JavaScriptSerializer().Serialize(new { sha256 = Playtest.HashFile(EntryPoint) }));
    }

    static string MutexName(string root)
    {
        // Lowercasing makes roots that differ only in case share one mutex. The name ends in 64
        // hex characters from the SHA-256 digest.
        using (SHA256 hash = SHA256.Create()) return "Local\\HeavenUnmadeLauncherUpdate-" + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(root.ToLowerInvariant()))).Replace("-", "");
    }

    public static string[] Arguments = new string[0];
    public static bool Enabled;
    static string readyToken;

    /// <summary>
    /// A handoff is recognised only as the last two arguments. The token is stored for SignalReady,
    /// and a shorter copy of the array is returned.
    /// </summary>
    public static string[] ConsumeHandoff(string[] args)
    {
        if (args.Length >= 2 && args[args.Length - 2] == "--launcher-handoff")
        {
            string token = args[args.Length - 1];
            // Exactly 32 lowercase hex characters, the Guid "N" format TryUpdate produces, so the
            // token cannot add path separators to the ready file name.
            if (!Regex.IsMatch(token, "^[a-f0-9]{32}$")) throw new Exception("Invalid launcher handoff.");
            readyToken = token;
            string[] stripped = new string[args.Length - 2]; Array.Copy(args, stripped, stripped.Length); return stripped;
        }
        return args;
    }

    public static void SignalReady()
    {
        if (readyToken == null) return;
        string ready = Path.Combine(Root, "ready-" + readyToken); Installation.CheckTree(Root);
        // CreateNew throws if the ready file already exists instead of overwriting it. The parent
        // compares the written process id with its child's id.
        using (FileStream file = new FileStream(ready, FileMode.CreateNew, FileAccess.Write))
        using (StreamWriter writer = new StreamWriter(file)) writer.Write(Process.GetCurrentProcess().Id);
        // Clearing the token means the signal is written at most once per process.
        readyToken = null;
        // After a one-second delay, Cleanup prunes old version folders; IO and access errors there
        // are ignored.
        ThreadPool.QueueUserWorkItem(delegate
        {
            Thread.Sleep(1000);
            try { Cleanup(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        });
    }

    public static LauncherRelease Parse(string envelope)
    {
        // A 64 KiB cap checked before deserializing, matching the 65536-character limit in Fetch.
        if (envelope.Length > 64 * 1024) throw new Exception("Launcher update manifest is too large.");
        JavaScriptSerializer serializer = new JavaScriptSerializer(); SignedRelease signed = serializer.Deserialize<SignedRelease>(envelope); byte[] payload = Convert.FromBase64String(signed.payload);
        using (RSACryptoServiceProvider key = new RSACryptoServiceProvider())
        {
            key.PersistKeyInCsp = false; key.FromXmlString(Build.PublicKey);
            // The signature covers the decoded payload bytes and is checked before the payload is
            // parsed as a release.
            if (!key.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signed.signature))) throw new Exception("Launcher update signature is invalid.");
        }
        LauncherRelease release = serializer.Deserialize<LauncherRelease>(Encoding.UTF8.GetString(payload));
        // Size must be 1 byte to 256 MiB. The url must equal a fixed prefix followed by the
        // release's own hash and /launcher.exe, so a signed manifest cannot point the download
        // anywhere else.
        if (release == null || release.schema != 1 || release.sequence < 1 || release.bytes < 1 || release.bytes > 256L * 1024 * 1024 || !Playtest.IsHash(release.sha256) || release.url != "https://updates.example/updates/playtest/launchers/" + release.sha256 + "/launcher.exe") throw new Exception("Invalid launcher update.");
        return release;
    }

    /// <summary>
    /// Writes to a .next sibling first, then uses File.Replace when the target exists and File.Move
    /// when it does not.
    /// </summary>
    static void Atomic(string path, string text) { string next = path + ".next"; File.WriteAllText(next, text); if (File.Exists(path)) File.Replace(next, path, null); else File.Move(next, path); }

    static string Fetch(string origin, CancellationToken cancellation)
    {
        // The tick query string and the no-cache policy bypass caches. Proxies and redirects are
        // disabled, and the connect and read timeouts are 4 seconds.
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(origin + ManifestPath + "?t=" + DateTime.UtcNow.Ticks); request.Proxy = null; request.Timeout = 4000; request.ReadWriteTimeout = 4000; request.AllowAutoRedirect = false; request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        // The timer aborts the request 4 seconds after it starts, covering slow body reads too.
        // Cancellation also aborts, which surfaces as a WebException in the caller.
        using (System.Threading.Timer timeout = new System.Threading.Timer(delegate { request.Abort(); }, null, 4000, Timeout.Infinite))
        using (CancellationTokenRegistration registration = cancellation.Register(delegate { request.Abort(); }))
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (StreamReader reader = new StreamReader(response.GetResponseStream())) { StringBuilder text = new StringBuilder(); char[] chunk = new char[4096]; int count; while ((count = reader.Read(chunk, 0, chunk.Length)) > 0) { text.Append(chunk, 0, count); if (text.Length > 65536) throw new Exception("Launcher update manifest is too large."); } return text.ToString(); }
    }

    /// <summary>
    /// Returns true only when an updated child has confirmed it is running, so the caller should
    /// exit. False means keep running this launcher. It also returns false when another process
    /// holds the update mutex.
    /// </summary>
    public static bool TryUpdate(Action<string, int> progress, CancellationToken cancellation, string testOrigin = null)
    {
        string root = Root; Directory.CreateDirectory(root); Installation.CheckTree(root);
        using (Mutex mutex = new Mutex(false, MutexName(root)))
        {
            bool owns = false;
            // WaitOne(0) does not wait, and an abandoned mutex counts as acquired.
            try { try { owns = mutex.WaitOne(0); } catch (AbandonedMutexException) { owns = true; } if (!owns) return false;
            progress("Checking launcher updates…", 0);
            string origin = testOrigin ?? (Playtest.OnHomeNetwork ? Playtest.LocalBase : "https://updates.example");
            string latest = Path.Combine(root, "latest.json"), raw;
            // If the fetch fails, a cancellation is rethrown first; otherwise the last accepted
            // manifest in latest.json is reused, and without one the update is skipped.
            try { raw = Fetch(origin, cancellation); } catch (WebException) { cancellation.ThrowIfCancellationRequested(); if (!File.Exists(latest)) return false; raw = File.ReadAllText(latest); }
            LauncherRelease release = Parse(raw), stored = File.Exists(latest) ? Parse(File.ReadAllText(latest)) : null;
            // Rollback check against the last accepted manifest. With stored sequence 5 and hash
            // A, a fetched 5 with hash B or any 4 throws, while 5 with A or any 6 passes.
            if (stored != null && (release.sequence < stored.sequence || (release.sequence == stored.sequence && release.sha256 != stored.sha256))) throw new Exception("The server offered an older launcher update.");
            string current = Application.ExecutablePath;
            // Already running the offered release, so the manifest is recorded and other version
            // folders are pruned without restarting.
            if (new FileInfo(current).Length == release.bytes && Playtest.HashFile(current) == release.sha256) { Atomic(latest, raw); Prune(root, release.sha256, null); return false; }
            string versions = Path.Combine(root, "versions"), folder = Path.Combine(versions, release.sha256); Directory.CreateDirectory(folder); Installation.CheckTree(root);
            // release.json is written before the download so Prune can recognise this folder even
            // if the download fails.
            string exe = Path.Combine(folder, "HeavenUnmade.exe"); Atomic(Path.Combine(folder, "release.json"), raw);
            if (!File.Exists(exe) || new FileInfo(exe).Length != release.bytes || Playtest.HashFile(exe) != release.sha256)
            {
                string next = exe + ".next";
                // Test runs keep only the URL path on the test origin. On the home network the
                // public prefix is swapped for the local base.
                string download = testOrigin != null ? testOrigin + new Uri(release.url).AbsolutePath : Playtest.OnHomeNetwork ? release.url.Replace("https://updates.example", Playtest.LocalBase) : release.url;
                // Any failure, including a hash mismatch, deletes the partial .next file before
                // rethrowing, so no unverified executable is left behind.
                try { progress("Updating launcher…", 0); Playtest.DownloadArchive(download, next, release.bytes, progress, cancellation); if (Playtest.HashFile(next) != release.sha256) throw new Exception("Launcher download verification failed. The existing launcher is preserved."); } catch { if (File.Exists(next)) File.Delete(next); throw; }
                if (File.Exists(exe)) File.Delete(exe); File.Move(next, exe);
            }
            string token = Guid.NewGuid().ToString("N"), ready = Path.Combine(root, "ready-" + token);
            // The original arguments are quoted and forwarded, and the handoff pair goes last,
            // where ConsumeHandoff looks for it.
            StringBuilder arguments = new StringBuilder(); foreach (string original in Arguments) arguments.Append(Playtest.QuoteArgument(original)).Append(' '); arguments.Append("--launcher-handoff ").Append(token);
            progress("Reopening the updated launcher…", 100);
            Process child;
            // A failed process start reports progress and falls back to the current launcher
            // instead of throwing.
            try { child = Process.Start(new ProcessStartInfo(exe, arguments.ToString()) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder }); }
            catch (Win32Exception) { progress("Launcher update could not start; continuing with this launcher.", 0); return false; }
            using (child)
            {
                try
                {
                    Stopwatch timeout = Stopwatch.StartNew();
                    // Polls every 50 ms. It fails with IOException if the child exits or 30
                    // seconds pass, and the handler below kills the child and returns false.
                    while (!File.Exists(ready))
                    {
                        cancellation.ThrowIfCancellationRequested(); if (child.HasExited || timeout.Elapsed.TotalSeconds > 30) throw new IOException("The new launcher could not start. Your current launcher and game are preserved.");
                        Thread.Sleep(50);
                    }
                    // The file must hold this child's process id, so a ready file written by
                    // another process does not count.
                    if (File.ReadAllText(ready) != child.Id.ToString()) throw new IOException("Launcher restart could not be verified.");
                    // latest.json advances only after the child confirms, so a failed restart
                    // leaves the previous accepted manifest in place.
                    Atomic(latest, raw); Prune(root, release.sha256, stored == null ? null : stored.sha256); return true;
                }
                catch (IOException) { try { if (!child.HasExited) child.Kill(); } catch (InvalidOperationException) { } progress("Launcher restart failed; continuing with this launcher.", 0); return false; }
                catch { try { if (!child.HasExited) child.Kill(); } catch (InvalidOperationException) { } throw; }
                finally { if (File.Exists(ready)) File.Delete(ready); }
            }
            }
            finally { if (owns) mutex.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Removes version folders other than the current hash. A folder is skipped if its executable
    /// is running or could not be inspected, or if its release.json does not verify with a matching
    /// hash. Only the known files are deleted, and the folder only when empty.
    /// </summary>
    static void Prune(string root, string current, string previous)
    {
        string versions = Path.Combine(root, "versions"); if (!Directory.Exists(versions)) return;
        foreach (string folder in Directory.GetDirectories(versions))
        {
            // Non-hash folder names and the current release are never touched.
            string name = Path.GetFileName(folder); if (!Playtest.IsHash(name) || name == current) continue;
            bool used = false;
            // A Win32Exception while reading a process's module counts as in use.
            // InvalidOperationException, raised when the process has exited, is ignored.
            foreach (Process process in Process.GetProcessesByName("HeavenUnmade")) using (process)
                    try { if (process.MainModule.FileName.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase)) used = true; }
                    catch (Win32Exception) { used = true; }
                    catch (InvalidOperationException) { }
                    if (used) continue;
                    Installation.CheckTree(folder);
                    // Never delete a folder that is not positively identified as one of our releases.
                    string marker = Path.Combine(folder, "release.json"); if (!File.Exists(marker) || Parse(File.ReadAllText(marker)).sha256 != name) continue;
            foreach (string artifact in new[] { "HeavenUnmade.exe", "HeavenUnmade.exe.next", "release.json" })
            {
                string path = Path.Combine(folder, artifact); if (File.Exists(path)) File.Delete(path);
            }
            // Anything left besides the three known files keeps the folder.
            if (Directory.GetFileSystemEntries(folder).Length == 0) Directory.Delete(folder);
        }
    }

    /// <summary>
    /// Runs only in windowed mode and takes the update mutex without waiting. The release to keep
    /// is the running executable's hash when launched from a version folder, and otherwise the hash
    /// in latest.json.
    /// </summary>
    public static void Cleanup()
    {
        if (!Enabled) return; string root = Root; if (!Directory.Exists(root)) return;
        using (Mutex mutex = new Mutex(false, MutexName(root))) { bool owns = false; try { try { owns = mutex.WaitOne(0); } catch (AbandonedMutexException) { owns = true; } if (!owns) return; Installation.CheckTree(root);
        string current = Application.ExecutablePath, hash = Playtest.HashFile(current), marker = Path.Combine(root, "latest.json");
        // Outside the versions folder, the running file is not a release folder, so the last
        // accepted manifest decides which folder survives.
        if (!current.StartsWith(Path.Combine(root, "versions") + "\\", StringComparison.OrdinalIgnoreCase) && File.Exists(marker)) hash = Parse(File.ReadAllText(marker)).sha256; Prune(root, hash, null); }
        finally { if (owns) mutex.ReleaseMutex(); } }
    }
}

sealed class DeltaDescriptor { public string url { get; set; } public string sha256 { get; set; } public long bytes { get; set; } }
sealed class DeltaChunk { public string hash { get; set; } public int bytes { get; set; } public int packed { get; set; } public string inline { get; set; } }
sealed class DeltaFile { public long bytes { get; set; } public string sha256 { get; set; } public List<DeltaChunk> chunks { get; set; } }
sealed class DeltaCatalog { public int schema { get; set; } public string chunker { get; set; } public Dictionary<string, DeltaFile> files { get; set; } }
sealed class LocalChunk { public string path; public long offset; public int bytes; }
/// <summary>
/// Deserialized from the manifest payload. The asset catalog descriptor may be absent, and
/// --asset-catalog-test treats that as an error.
/// </summary>
sealed class Release { public long sequence { get; set; } public string version { get; set; } public string sha256 { get; set; } public long bytes { get; set; } public string url { get; set; } public Dictionary<string, string> files { get; set; } public DeltaDescriptor delta { get; set; } public DeltaDescriptor assets { get; set; } public ReleaseNotes notes { get; set; } }
sealed class ReleaseNotes { public long sequence { get; set; } public string title { get; set; } public string body { get; set; } }
/// <summary>
/// Envelope with a base64 payload and a base64 signature over the decoded payload bytes.
/// </summary>
sealed class SignedRelease { public string payload { get; set; } public string signature { get; set; } }
