/*
 * Finds, downloads, verifies, installs and starts signed game builds. Prepare first probes for a
 * home server, then fetches the signed manifest (Latest, ReadManifest, ParseManifest), which fills
 * the static Build values and CurrentRelease. PrepareRelease reuses a version folder named by the
 * build hash if its files verify; otherwise it builds the version in a per-process work folder,
 * through DeltaUpdater or a curl download of the zip, and moves it into place. OnHomeNetwork,
 * CurrentRelease and CurrentEnvelope are shared static state, and activeDownload is guarded by
 * downloadLock so that CancelDownload can kill the running curl. DetectNetwork and Latest must run
 * before PrepareRelease, Verify and Launch, because those read Build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

static class Playtest {
	/// <summary>
	/// Base URL of the home server, overridable by environment variable. DetectNetwork probes it,
	/// and it replaces the public host in downloads when OnHomeNetwork is true.
	/// </summary>
	public static string LocalBase = Environment.GetEnvironmentVariable("HEAVEN_UNMADE_HOME_SERVER") ?? "http://192.168.1.229";
	public static string SystemFolder = Environment.GetEnvironmentVariable("HEAVEN_UNMADE_SYSTEM32") ?? Environment.SystemDirectory;
	public static string ManifestPath = "/updates/playtest/stable.json";
	/// <summary>
	/// Set only by ReadManifest after a manifest passes ParseManifest. CurrentEnvelope keeps the
	/// raw signed text that Receipt saves as release.json.
	/// </summary>
	public static Release CurrentRelease;
	public static string CurrentEnvelope;
	static readonly object downloadLock = new object();
	/// <summary>
	/// The curl process RunCurl is running, or null. It is read and written only under
	/// downloadLock.
	/// </summary>
	static Process activeDownload;
	public static bool OnHomeNetwork;

	/// <summary>
	/// Killing curl makes RunCurl's WaitForExit loop return, so a download ends early. Errors from
	/// a process that already exited are ignored.
	/// </summary>
	public static void CancelDownload() {
		lock (downloadLock) {
			try { if (activeDownload != null && !activeDownload.HasExited) activeDownload.Kill(); } catch (InvalidOperationException) { }
			catch (System.ComponentModel.Win32Exception) { }
		}
	}

	/// <summary>
	/// Applies Windows command-line quoting: backslashes are literal unless they come before a
	/// quote, where they must be doubled. Example: a\"b becomes "a\\\"b", and C:\dir\ becomes
	/// "C:\dir\\".
	/// </summary>
	public static string QuoteArgument(string value) {
		StringBuilder sb = new StringBuilder("\"");
		int slashes = 0;
		foreach (char c in value) {
			if (c == '\\') { slashes++; continue; }
			// A run of n backslashes before a quote becomes 2n+1, so the quote stays literal.
			// Elsewhere the run is copied unchanged.
			sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
			sb.Append(c);
			slashes = 0;
		}
		// Trailing backslashes are doubled so that they cannot escape the closing quote.
		sb.Append('\\', slashes * 2);
		return sb.Append('"').ToString();
	}

	/// <summary>
	/// --disable ignores any curl config file, and --globoff keeps brackets literal. --proto limits
	/// curl to the URL's own scheme, and --max-filesize caps the download at the expected size. The
	/// speed limits abort the transfer after 120 s below 1 byte/s. --write-out prints the HTTP
	/// status to stdout, which RunCurl returns. "--" keeps the URL from being read as an option.
	/// </summary>
	public static void DownloadArchive(string url, string archive, long bytes, Action<string,int> progress, CancellationToken cancellation) {
		string curl = Path.Combine(SystemFolder, "curl.exe");
		if (!File.Exists(curl)) throw new Exception("This launcher needs Windows' built-in curl. Please install current Windows updates.");
		string scheme = new Uri(url).Scheme;
		if (scheme != "http" && scheme != "https") throw new Exception("Invalid download protocol.");
		string[] args = new string[] { "--disable", "--silent", "--show-error", "--fail", "--globoff", "--noproxy", "*", "--proto", "=" + scheme, "--connect-timeout", "30", "--speed-limit", "1", "--speed-time", "120", "--max-filesize", bytes.ToString(CultureInfo.InvariantCulture), "--output", archive, "--write-out", "%{http_code}", "--", url };
		StringBuilder command = new StringBuilder();
		foreach (string argument in args) { if (command.Length > 0) command.Append(' '); command.Append(QuoteArgument(argument)); }
		// The lambda reports the size of the partial file, which drives the progress display.
		string code = RunCurl(command.ToString(), () => File.Exists(archive) ? new FileInfo(archive).Length : 0, bytes, progress, cancellation).Trim();
		if (code != "200") throw new Exception("Unexpected download response (HTTP " + code + ").");
		// A status of 200 is not enough: the saved file must also be exactly the manifest size.
		if (!File.Exists(archive) || new FileInfo(archive).Length != bytes) throw new Exception("Download was interrupted. Please retry.");
	}

	/// <summary>
	/// Runs curl and polls every 250 ms for cancellation, oversize downloads and progress. Without
	/// outputLine, stdout is returned as one string; with it, each line is passed on as it arrives.
	/// Both pipes are read asynchronously so curl never blocks on a full pipe.
	/// </summary>
	public static string RunCurl(string arguments, Func<long> received, long bytes, Action<string,int> progress, CancellationToken cancellation, Action<string> outputLine = null) {
		ProcessStartInfo info = new ProcessStartInfo(Path.Combine(SystemFolder, "curl.exe"), arguments) {
			UseShellExecute = false, CreateNoWindow = true,
			RedirectStandardOutput = true, RedirectStandardError = true };
		using (Process p = new Process { StartInfo = info }) {
			cancellation.ThrowIfCancellationRequested();
			// The process is started and registered under the same lock, so CancelDownload cannot
			// miss it.
			lock (downloadLock) { p.Start(); activeDownload = p; }
			try {
				Task<string> stdoutTask = null;
				if (outputLine == null) stdoutTask = p.StandardOutput.ReadToEndAsync();
				else {
					p.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) {
						if (e.Data != null) outputLine(e.Data);
					};
					p.BeginOutputReadLine();
				}
				Task<string> stderrTask = p.StandardError.ReadToEndAsync();
				Stopwatch speed = Stopwatch.StartNew();
				while (!p.WaitForExit(250)) {
					cancellation.ThrowIfCancellationRequested();
					long current = received();
					if (current > bytes) throw new Exception("Download is too large.");
					// Example: 50 MiB received of 200 MiB gives 5242880000 / 209715200 = 25
					// percent.
					int percentage = (int)(current * 100 / bytes);
					// Math.Max avoids dividing by zero in the first instant.
					double mbPerSecond = (current / 1048576.0) / Math.Max(0.001, speed.Elapsed.TotalSeconds);
					progress(string.Format("{0:0.0} / {1:0.0} MB — {2:0.0} MB/s{3}", current / 1048576.0, bytes / 1048576.0, mbPerSecond, OnHomeNetwork ? " (home server)" : ""), percentage);
				}
				cancellation.ThrowIfCancellationRequested();
				// With event-based reading, only the untimed WaitForExit waits until all output
				// events have been delivered.
				if (outputLine != null) p.WaitForExit();
				string output = stdoutTask == null ? "" : stdoutTask.GetAwaiter().GetResult();
				string error = stderrTask.GetAwaiter().GetResult().Trim();
				// At most 500 characters of curl's error text are passed on.
				if (p.ExitCode != 0) throw new Exception("Download failed. " + (error.Length > 500 ? error.Substring(0, 500) : error));
				return output;
			} finally {
				// This runs on every exit path, including cancellation. It kills curl if it is
				// still running and clears activeDownload.
				lock (downloadLock) {
					try { if (!p.HasExited) { p.Kill(); p.WaitForExit(2000); } }
					catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
					activeDownload = null;
				}
			}
		}
	}

	/// <summary>
	/// Uses no proxy, no redirects and 1.5-second timeouts. The home network counts only when the
	/// reply is 200 and its trimmed body equals Build.NetworkIdentity; only a WebException is
	/// swallowed, which leaves the flag false.
	/// </summary>
	public static void DetectNetwork() {
		OnHomeNetwork = false;
		try {
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(LocalBase + "/playtest-identity");
			request.Proxy = null; request.Timeout = 1500; request.ReadWriteTimeout = 1500; request.AllowAutoRedirect = false;
			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
			using (StreamReader reader = new StreamReader(response.GetResponseStream()))
				OnHomeNetwork = response.StatusCode == HttpStatusCode.OK && reader.ReadToEnd().Trim() == Build.NetworkIdentity;
		} catch (WebException) { }
	}

	/// <summary>
	/// The envelope holds a base64 payload and signature. The payload is checked against
	/// Build.PublicKey with RSA and SHA-256 before it is deserialized.
	/// </summary>
	public static Release ParseManifest(string envelope) {
		// 262144 characters (256 Ki), the same limit Latest enforces while reading.
		if (envelope.Length > 262144) throw new Exception("Update manifest is too large.");
		JavaScriptSerializer serializer = new JavaScriptSerializer();
		SignedRelease signed = serializer.Deserialize<SignedRelease>(envelope);
		byte[] payload = Convert.FromBase64String(signed.payload);
		byte[] signature = Convert.FromBase64String(signed.signature);
		using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
			// Keeps the imported public key from being stored in a key container.
			rsa.PersistKeyInCsp = false;
			rsa.FromXmlString(Build.PublicKey);
			if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
				throw new Exception("Update signature verification failed.");
		}
		Release r = serializer.Deserialize<Release>(Encoding.UTF8.GetString(payload));
		Uri url;
		// The zip URL must be HTTPS on port 443 at the release host, with an exact path containing
		// the build hash and no user info, query or fragment. The file map needs at least 5
		// entries, including the main executable.
		if (r.sequence < 1 || r.bytes < 1 || r.bytes > DeltaUpdater.MaximumInstallBytes || !IsHash(r.sha256) ||
			!Uri.TryCreate(r.url, UriKind.Absolute, out url) || url.Scheme != "https" ||
			url.Host != "server.studio.example" || url.Port != 443 || url.UserInfo != "" || url.Query != "" || url.Fragment != "" ||
			url.AbsolutePath != "/updates/playtest/builds/" + r.sha256 + "/windows-x64.zip" ||
			r.files == null || r.files.Count < 5 || !r.files.ContainsKey("HeavenUnmade.exe"))
			throw new Exception("Invalid update manifest.");
		foreach (KeyValuePair<string,string> f in r.files) {
			// Only validates the path shape; the combined temp path it returns is discarded.
			SafePath(Path.GetTempPath(), f.Key);
			if (!IsHash(f.Value)) throw new Exception("Invalid update file hash.");
		}
		// The delta list may be up to 8 MiB and the resource list up to 32 MiB (33554432 bytes).
		// Each URL must match exactly, bound to this build's hash.
		if (r.delta != null && (r.delta.bytes < 1 || r.delta.bytes > 8 * 1048576 || !IsHash(r.delta.sha256) ||
			r.delta.url != "https://server.studio.example/updates/playtest/builds/" + r.sha256 + "/files.json"))
			throw new Exception("Invalid incremental update descriptor.");
		if (r.assets != null && (r.assets.bytes < 1 || r.assets.bytes > 33554432L || !IsHash(r.assets.sha256) ||
			r.assets.url != "https://server.studio.example/updates/playtest/builds/" + r.sha256 + "/resource-files.json"))
			throw new Exception("Invalid resource update descriptor.");
		if (r.notes != null) {
			// Notes must carry the same sequence as the release, with a non-blank title of at most
			// 120 characters and a body of at most 24000.
			if (r.notes.sequence != r.sequence || string.IsNullOrWhiteSpace(r.notes.title) || r.notes.title.Length > 120 ||
				string.IsNullOrWhiteSpace(r.notes.body) || r.notes.body.Length > 24000)
				throw new Exception("Invalid release notes.");
		}
		return r;
	}

	/// <summary>
	/// Publishes a verified release into Build. The file map is re-serialized as JSON in
	/// Build.Files, which Verify and VerifyProgress read back.
	/// </summary>
	public static Release ReadManifest(string envelope) {
		Release r = ParseManifest(envelope);
		CurrentEnvelope = envelope;
		JavaScriptSerializer s = new JavaScriptSerializer();
		Build.Sequence = r.sequence; Build.Version = r.version; Build.Hash = r.sha256;
		Build.Bytes = r.bytes; Build.Url = r.url; Build.Files = s.Serialize(r.files);
		CurrentRelease = r;
		return r;
	}

	public static bool IsHash(string s) {
		// Requires lowercase hex, the same format HashFile produces.
		return s != null && System.Text.RegularExpressions.Regex.IsMatch(s, "^[0-9a-f]{64}$");
	}

	/// <summary>
	/// Rejects rooted paths and any colon (drive letters, stream names), empty components from
	/// double or leading slashes, dot segments, and trailing dots or spaces that Windows strips. It
	/// also rejects invalid characters and device names, even with an extension, such as nul.txt.
	/// The prefix test after GetFullPath checks again that the result stays under root.
	/// </summary>
	public static string SafePath(string root, string relative) {
		if (String.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.Contains(":"))
			throw new Exception("Invalid update file path.");
		string normalized = relative.Replace('\\', '/');
		foreach (string component in normalized.Split('/')) {
			if (component.Length == 0 || component == "." || component == ".." || component.EndsWith(".") || component.EndsWith(" ") ||
				component.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
				System.Text.RegularExpressions.Regex.IsMatch(component, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\\.|$)",
					System.Text.RegularExpressions.RegexOptions.IgnoreCase))
				throw new Exception("Invalid update file path.");
		}
		// The trailing separator stops a sibling such as C:\games2 from matching the root
		// C:\games.
		root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		string path = Path.GetFullPath(Path.Combine(root, relative));
		if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid update file path.");
		return path;
	}

	public static void Latest() {
		// The tick query plus the no-cache policy and header keep caches from serving an older
		// manifest.
		string manifestUrl = (OnHomeNetwork ? LocalBase : "https://server.studio.example") + ManifestPath + "?t=" + DateTime.UtcNow.Ticks;
		HttpWebRequest request = (HttpWebRequest)WebRequest.Create(manifestUrl);
		if (OnHomeNetwork) request.Proxy = null;
		request.Timeout = 15000; request.ReadWriteTimeout = 15000; request.AllowAutoRedirect = false;
		request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
		request.Headers[HttpRequestHeader.CacheControl] = "no-cache, no-store";
		using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
		using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
			if (response.StatusCode != HttpStatusCode.OK) throw new Exception("Could not check the latest game version.");
			char[] buffer = new char[4096];
			StringBuilder envelope = new StringBuilder();
			int read;
			// Reads in 4096-character chunks and stops as soon as 256 Ki is passed, instead of
			// buffering an unbounded body.
			while ((read = reader.Read(buffer, 0, buffer.Length)) > 0) {
				envelope.Append(buffer, 0, read);
				if (envelope.Length > 262144) throw new Exception("Update manifest is too large.");
			}
			ReadManifest(envelope.ToString());
		}
	}

	/// <summary>
	/// Blocks rollback. Receipt records the last installed sequence, and a lower one is refused. An
	/// equal sequence is allowed, as is any sequence when the file is missing or unparsable.
	/// </summary>
	public static void CheckSequence(string home) {
		string seenPath = Path.Combine(home, "latest-sequence.txt");
		long seen;
		if (File.Exists(seenPath) && Int64.TryParse(File.ReadAllText(seenPath), out seen) && Build.Sequence < seen)
			throw new Exception("The server offered an older update. Please try again after the server is updated.");
	}

	public static string HashFile(string path) {
		// Gives lowercase hex without dashes, matching manifest hashes.
		using (FileStream stream = File.OpenRead(path))
		using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
	}

	/// <summary>
	/// Checks every listed file under the game subfolder. Extra files on disk are not examined.
	/// </summary>
	public static void Verify(string folder) {
		JavaScriptSerializer s = new JavaScriptSerializer();
		Dictionary<string,string> files = s.Deserialize<Dictionary<string,string>>(Build.Files);
		foreach (KeyValuePair<string,string> f in files) {
			string path = SafePath(Path.Combine(folder, "Heaven Unmade"), f.Key);
			if (!File.Exists(path) || HashFile(path) != f.Value) throw new Exception("Game file verification failed: " + f.Key);
		}
	}

	/// <summary>
	/// Works in two passes. The first sums file sizes and fails fast on a missing file. The second
	/// streams each file through SHA-256 in 1 MiB chunks, checking cancellation per chunk.
	/// </summary>
	public static void VerifyProgress(string folder, Action<string,int> progress, CancellationToken cancellation) {
		JavaScriptSerializer s = new JavaScriptSerializer();
		Dictionary<string,string> files = s.Deserialize<Dictionary<string,string>>(Build.Files);
		long total = 0, done = 0; int last = -1;
		foreach (KeyValuePair<string,string> f in files) {
			string path = SafePath(Path.Combine(folder, "Heaven Unmade"), f.Key);
			if (!File.Exists(path)) throw new Exception("Game file verification failed: " + f.Key);
			total += new FileInfo(path).Length;
		}
		Action report = delegate {
			// Math.Max keeps total zero from dividing by zero. progress fires only when the whole
			// percentage changes.
			int percentage = (int)(done * 100 / Math.Max(1, total));
			if (percentage != last) { last = percentage; progress(string.Format("Verifying game files: {0}% ({1:0.00} / {2:0.00} GB)", percentage, done / 1000000000.0, total / 1000000000.0), percentage); }
		}; report();
		byte[] buffer = new byte[1048576];
		foreach (KeyValuePair<string,string> f in files) {
			using (FileStream stream = File.OpenRead(SafePath(Path.Combine(folder, "Heaven Unmade"), f.Key)))
			using (SHA256 sha = SHA256.Create()) {
				int read;
				while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
					cancellation.ThrowIfCancellationRequested();
					sha.TransformBlock(buffer, 0, read, null, 0);
					done += read; report();
				}
				// Finishing with an empty block finalizes the hash so sha.Hash can be read.
				sha.TransformFinalBlock(new byte[0], 0, 0);
				if (BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() != f.Value)
					throw new Exception("Game file verification failed: " + f.Key);
			}
		}
	}

	public static void Install(string archive, string destination) {
		// The archive's size and SHA-256 must match the manifest before any entry is extracted.
		if (new FileInfo(archive).Length != Build.Bytes || HashFile(archive) != Build.Hash)
			throw new Exception("Download verification failed. Please retry.");
		string root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
		Directory.CreateDirectory(root);
		using (ZipArchive z = ZipFile.OpenRead(archive))
		foreach (ZipArchiveEntry e in z.Entries) {
			string path = Path.GetFullPath(Path.Combine(root, e.FullName));
			// Each entry's resolved path must stay under root, with the same prefix rule as
			// SafePath.
			if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid archive path.");
			// Entries ending in "/" are directories; files overwrite existing ones.
			if (e.FullName.EndsWith("/")) Directory.CreateDirectory(path);
			else { Directory.CreateDirectory(Path.GetDirectoryName(path)); e.ExtractToFile(path, true); }
		}
		Verify(destination);
	}

	/// <summary>
	/// testHome lets a caller use a different install root.
	/// </summary>
	public static string Prepare(Action<string,int> progress, string testHome = null, CancellationToken cancellation = default(CancellationToken)) {
		progress("Finding the playtest server…", 0); DetectNetwork();
		progress("Checking the latest game version…", 0); Latest();
		string home = testHome ?? Installation.DefaultRoot;
		return PrepareRelease(progress, home, cancellation);
	}

	public static string PrepareRelease(Action<string,int> progress, string home, CancellationToken cancellation, string testOrigin = null) {
		home = Installation.ValidateRoot(home);
		Installation.Writable(home);
		// Existing versions are checked before any cleanup or download happens.
		foreach (string existingVersion in Installation.Versions(home)) Installation.CheckTree(existingVersion);
		CleanupWork(home);
		cancellation.ThrowIfCancellationRequested();
		CheckSequence(home);
		// Each build gets a folder named by its hash. Builds sit side by side, and an
		// already-installed build is reused.
		string version = Path.Combine(home, Build.Hash);
		if (Directory.Exists(version)) Installation.CheckTree(version);
		bool verified = false;
		if (File.Exists(Path.Combine(version, "Heaven Unmade", "HeavenUnmade.exe"))) {
			progress("Checking installed game…", 0);
			try { VerifyProgress(version, progress, cancellation); cancellation.ThrowIfCancellationRequested(); verified = true; }
			catch (Exception e) {
				// Only I/O, access and hash-mismatch errors fall through to repair. Cancellation
				// and all other errors propagate.
				if (!(e is IOException) && !(e is UnauthorizedAccessException) && !e.Message.StartsWith("Game file verification failed:")) throw;
				progress("Repairing installed files…", 0);
			}
			if (verified) {
				Receipt(home, version); PruneVersions(home, version);
				DeltaUpdater.ClearCache(home, progress);
				return version;
			}
		}
		Installation.RequireStopped(home);
		Directory.CreateDirectory(home);
		Installation.Mark(home);
		// owner.json records the pid and start time so CleanupWork can tell whether this folder is
		// still in use. The start time guards against a reused pid.
		string work = Path.Combine(home, "download-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(work);
		using (System.Diagnostics.Process self = System.Diagnostics.Process.GetCurrentProcess())
			File.WriteAllText(Path.Combine(work, "owner.json"), new JavaScriptSerializer().Serialize(new Dictionary<string,long> { {"pid", self.Id}, {"start", self.StartTime.ToUniversalTime().Ticks} }));
		string archive = Path.Combine(work, "game.zip");
		try {
			// Incremental or resource descriptors send the install through DeltaUpdater. Otherwise
			// the whole zip is downloaded.
			if (CurrentRelease.delta != null || CurrentRelease.assets != null) {
				object result = DeltaUpdater.Install(CurrentRelease, home, version, work, progress, cancellation, testOrigin);
				File.WriteAllText(Path.Combine(version, "update-result.json"), new JavaScriptSerializer().Serialize(result));
			} else {
				progress("Downloading Heaven Unmade " + Build.Version + (OnHomeNetwork ? " from home server" : "") + "…", 0);
				// On the home network only the host part of the URL is swapped for LocalBase.
				string downloadUrl = OnHomeNetwork ? Build.Url.Replace("https://server.studio.example", LocalBase) : Build.Url;
				DownloadArchive(downloadUrl, archive, Build.Bytes, progress, cancellation);
				progress("Verifying and installing game…", 100);
				string installed = Path.Combine(work, "installed");
				Install(archive, installed);
				if (Directory.Exists(version)) Directory.Delete(version, true);
				// Extraction happens in the work folder and is then moved in, so the version path
				// never holds a half-extracted tree.
				Directory.Move(installed, version);
			}
			// Checked before Receipt, so a cancelled install is not marked complete.
			cancellation.ThrowIfCancellationRequested();
			Receipt(home, version);
			DeltaUpdater.ClearCache(home, progress);
			PruneVersions(home, version);
			return version;
		} finally { try { Directory.Delete(work, true); } catch {} }
	}

	/// <summary>
	/// Deletes leftover download-* folders whose owner is gone. A folder is skipped if its name is
	/// not exactly 32 hex characters or its owner.json is missing or malformed. It is kept as live
	/// if its owner process still runs with the same start time, or if a game process runs from
	/// inside it or cannot be inspected.
	/// </summary>
	public static void CleanupWork(string home) {
		if (!Directory.Exists(home)) return;
		foreach (string work in Directory.GetDirectories(home, "download-*")) {
			if (!System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(work), "^download-[a-f0-9]{32}$")) continue;
			string marker = Path.Combine(work, "owner.json");
			if (!File.Exists(marker)) continue;
			try {
				Dictionary<string,long> owner = new JavaScriptSerializer().Deserialize<Dictionary<string,long>>(File.ReadAllText(marker));
				bool live = false;
				if (owner == null || !owner.ContainsKey("pid") || !owner.ContainsKey("start") || owner["pid"] < 1 || owner["pid"] > Int32.MaxValue) continue;
				// GetProcessById throws ArgumentException when no such process exists, which
				// leaves live false.
				try { using (Process p = Process.GetProcessById((int)owner["pid"])) live = p.StartTime.ToUniversalTime().Ticks == owner["start"]; }
				catch (ArgumentException) { }
				if (live) continue;
				foreach (Process p in Process.GetProcessesByName("HeavenUnmade")) { using (p) try {
					if (p.MainModule.FileName.StartsWith(work + "\\", StringComparison.OrdinalIgnoreCase)) live = true; }
					catch (System.ComponentModel.Win32Exception) { live = true; } catch(InvalidOperationException){ } }
				// Errors on one folder are swallowed per folder, so cleanup moves on to the next.
				if (!live) { Installation.CheckTree(work); Directory.Delete(work, true); }
			}
			catch (System.IO.IOException) { }
			catch (UnauthorizedAccessException) { }
			catch (System.ComponentModel.Win32Exception) { }
			catch (ArgumentException) { }
		}
	}

	/// <summary>
	/// The "complete" marker holds the build hash, which PruneVersions checks. The sequence file
	/// feeds CheckSequence.
	/// </summary>
	static void Receipt(string home, string version) {
		Installation.Mark(home);
		if (CurrentEnvelope != null) File.WriteAllText(Path.Combine(version, "release.json"), CurrentEnvelope);
		File.WriteAllText(Path.Combine(version, "complete"), Build.Hash);
		File.WriteAllText(Path.Combine(home, "latest-sequence.txt"), Build.Sequence.ToString());
	}

	/// <summary>
	/// Acts only when current is a hash-named direct child of home with a matching complete marker.
	/// It then deletes the other completed, non-link hash folders unless a game process runs from
	/// them. Folders without a valid marker are kept.
	/// </summary>
	public static void PruneVersions(string home, string current) {
		string root = Path.GetFullPath(home).TrimEnd(Path.DirectorySeparatorChar);
		current = Path.GetFullPath(current);
		if (!current.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
			Path.GetDirectoryName(current) != root || !IsHash(Path.GetFileName(current)) ||
			!File.Exists(Path.Combine(current, "complete")) || File.ReadAllText(Path.Combine(current, "complete")).Trim() != Path.GetFileName(current)) return;
		List<Tuple<string,long,DateTime>> stale = new List<Tuple<string,long,DateTime>>();
		foreach (string version in Directory.GetDirectories(root)) {
			if (IsHash(Path.GetFileName(version)) && (File.GetAttributes(version) & FileAttributes.ReparsePoint) == 0 &&
				!version.Equals(current, StringComparison.OrdinalIgnoreCase)) {
				string marker = Path.Combine(version, "complete");
				if (!File.Exists(marker) || File.ReadAllText(marker).Trim() != Path.GetFileName(version)) continue;
				long sequence = -1;
				string buildInfo = Path.Combine(version, "Heaven Unmade", "build-info.json");
				try {
					Dictionary<string,object> info = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(buildInfo));
					sequence = Convert.ToInt64(info["release_sequence"]);
				} catch { }
				if (!File.Exists(Path.Combine(version, "complete"))) sequence = -1;
				stale.Add(Tuple.Create(version, sequence, File.GetLastWriteTimeUtc(marker)));
			}
		}
		foreach (Tuple<string,long,DateTime> item in stale) {
			bool running = false;
			foreach (Process process in Process.GetProcessesByName("HeavenUnmade")) {
				try { using (process) if (process.MainModule.FileName.StartsWith(item.Item1 + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) running = true; }
				catch { running = true; }
			}
			if (!running) {
				try { DeleteVersionTree(item.Item1); }
				catch (IOException) { }
				catch (UnauthorizedAccessException) { }
			}
		}
	}

	/// <summary>
	/// Link directories (reparse points) are removed as links without descending into them, so
	/// their targets are left untouched.
	/// </summary>
	static void DeleteVersionTree(string folder) {
		foreach (string directory in Directory.GetDirectories(folder)) {
			if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) Directory.Delete(directory);
			else DeleteVersionTree(directory);
		}
		foreach (string file in Directory.GetFiles(folder)) File.Delete(file);
		Directory.Delete(folder);
	}

	public static void Launch(string folder) {
		string exe = Path.Combine(folder, "Heaven Unmade", "HeavenUnmade.exe");
		const string production = "--config=nakama.host=server.studio.example --config=nakama.port=443 --config=nakama.use_ssl=1 --config=nakama.server_key=YOUR_SERVER_KEY";
		// On the home network, host and port come from LocalBase and SSL is turned off. A
		// LocalBase with no port gives Uri's default port, 80 for http.
		string args = OnHomeNetwork ? production.Replace("nakama.host=server.studio.example", "nakama.host=" + new Uri(LocalBase).Host).Replace("nakama.port=443", "nakama.port=" + new Uri(LocalBase).Port).Replace("nakama.use_ssl=1", "nakama.use_ssl=0") : production;
		Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true });
	}
}
