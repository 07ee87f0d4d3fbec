/*
 * Keeps the game folder's path in a settings file under local application data, and runs paths
 * through ValidateRoot before saving, installing into, moving or clearing them. Install, move and
 * uninstall share the same guards: the path must be a full folder that is not a drive root, no
 * HeavenUnmade process may run from it, and no entry may be a reparse point. Move and Uninstall
 * touch only what GameEntries recognises: hash-named version folders, three fixed names and, for
 * Uninstall, download work folders.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

// The game folder and the launcher's own settings: where the game goes, which folders may take it, and
// moving or removing only the files that the launcher itself put there.
static class Installation {
	/// <summary>
	/// Name of the file Mark writes; Managed tests for it, and its presence lets
	/// RequireInstallDestination accept a folder that is not empty.
	/// </summary>
	const string Marker = "heaven-unmade-launcher.txt";
	public static string SettingsRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HeavenUnmadeLauncher"); } }
	public static string DefaultRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HeavenUnmadePlaytest"); } }
	static string SettingsFile { get { return Path.Combine(SettingsRoot, "install-root.txt"); } }

	/// <summary>
	/// Throws when the settings file is missing or its trimmed text fails ValidateRoot, so callers
	/// get an exception rather than a default.
	/// </summary>
	public static string Load() {
		return ValidateRoot(File.ReadAllText(SettingsFile).Trim());
	}

	public static void Save(string root) {
		root = ValidateRoot(root);
		Directory.CreateDirectory(SettingsRoot);
		File.WriteAllText(SettingsFile, root);
	}

	public static string ValidateRoot(string path) {
		if (String.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new Exception("Choose a full folder path, such as " + DefaultRoot + ".");
		char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
		string full = Path.GetFullPath(path).TrimEnd(separators);
		// A drive root is refused: for C:\ the full path trims to C:, and so does its root, so 2
		// <= 2 throws.
		if (full.Length <= Path.GetPathRoot(path).TrimEnd(separators).Length) throw new Exception("Choose a folder, not the root of a drive.");
		return full;
	}

	/// <summary>
	/// Walks a file or folder and throws on the first reparse point, before recursing into it, so
	/// later moves and recursive deletes never follow a link; a missing path passes.
	/// </summary>
	public static void CheckTree(string path) {
		if (!Directory.Exists(path) && !File.Exists(path)) return;
		if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked folders and files are not supported: " + path);
		if (Directory.Exists(path)) foreach (string entry in Directory.GetFileSystemEntries(path)) CheckTree(entry);
	}

	public static void Writable(string home) {
		try {
			Directory.CreateDirectory(home);
			// A GUID-named probe cannot clash with a real file, and it is deleted straight away;
			// IO and access errors become one message naming the folder.
			string probe = Path.Combine(home, "write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
			File.WriteAllText(probe, "Heaven Unmade");
			File.Delete(probe);
		}
		catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { throw new Exception("The game folder " + home + " cannot be written: " + e.Message); }
	}

	public static void Mark(string home) { File.WriteAllText(Path.Combine(home, Marker), "This folder is managed by the Heaven Unmade launcher."); }

	public static bool Managed(string home) { return File.Exists(Path.Combine(home, Marker)); }

	/// <summary>
	/// Only hash-named subfolders that hold a Heaven Unmade folder count; a missing home gives an
	/// empty list.
	/// </summary>
	public static List<string> Versions(string home) {
		List<string> versions = new List<string>();
		if (Directory.Exists(home))
			foreach (string folder in Directory.GetDirectories(home))
				if (Playtest.IsHash(Path.GetFileName(folder)) && Directory.Exists(Path.Combine(folder, "Heaven Unmade"))) versions.Add(folder);
		return versions;
	}

	public static void RequireInstallDestination(string path) {
		path = ValidateRoot(path);
		// An existing folder passes only if it is empty or carries the marker; a missing folder
		// passes.
		if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length > 0 && !Managed(path))
			throw new Exception("The folder " + path + " already holds other files. Choose an empty folder for the game.");
	}

	public static void RequireStopped(string home) {
		// The trailing separator keeps C:\Games\HU from matching a process under C:\Games\HU2.
		string root = ValidateRoot(home) + Path.DirectorySeparatorChar;
		foreach (Process process in Process.GetProcessesByName("HeavenUnmade")) using (process) {
			// Processes whose module path cannot be read are skipped, so only a confirmed match
			// blocks the change.
			try { if (process.MainModule.FileName.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("Close Heaven Unmade before changing its files."); }
			catch (Win32Exception) { } catch (InvalidOperationException) { }
		}
	}

	static List<string> GameEntries(string home, bool work) {
		List<string> entries = Versions(home);
		// The regex admits only download- followed by 32 lowercase hex digits, so a name such as
		// download-temp is left alone.
		if (work) foreach (string folder in Directory.GetDirectories(home, "download-*")) if (Regex.IsMatch(Path.GetFileName(folder), "^download-[a-f0-9]{32}$")) entries.Add(folder);
		foreach (string name in new[] { ".update-cache", "latest-sequence.txt", Marker }) {
			string path = Path.Combine(home, name);
			if (File.Exists(path) || Directory.Exists(path)) entries.Add(path);
		}
		return entries;
	}

	public static void Move(string from, string to, Action<string,int> progress) {
		from = ValidateRoot(from); to = ValidateRoot(to);
		if (from.Equals(to, StringComparison.OrdinalIgnoreCase)) return;
		// A destination inside the current root is refused; the separator suffix still allows a
		// sibling such as C:\Games\HU2.
		if (to.StartsWith(from + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Choose a folder outside the current game folder.");
		RequireStopped(from);
		RequireInstallDestination(to);
		Directory.CreateDirectory(to);
		CheckTree(to);
		List<string> entries = GameEntries(from, false);
		for (int i = 0; i < entries.Count; i++) {
			// Progress goes by entry index, so 4 entries report 0, 25, 50 and 75, then 100 after
			// Save.
			progress("Moving installed game: " + Path.GetFileName(entries[i]), i * 100 / entries.Count);
			CheckTree(entries[i]);
			MoveEntry(entries[i], Path.Combine(to, Path.GetFileName(entries[i])));
		}
		// Save runs only after the loop, so if any move throws, the saved root still names the
		// source folder.
		Save(to);
		progress("Moved installed game", 100);
	}

	static void MoveEntry(string source, string target) {
		bool folder = Directory.Exists(source);
		// A direct move is tried first; an IOException with the target already present is
		// rethrown, so nothing is overwritten.
		try { if (folder) Directory.Move(source, target); else File.Move(source, target); return; }
		catch (IOException) { if (Directory.Exists(target) || File.Exists(target)) throw; }
		// Another drive: copy, then delete the original.
		if (!folder) { File.Copy(source, target); File.Delete(source); return; }
		// A folder on another drive is rebuilt by recursion, then its emptied source is removed.
		Directory.CreateDirectory(target);
		foreach (string entry in Directory.GetFileSystemEntries(source)) MoveEntry(entry, Path.Combine(target, Path.GetFileName(entry)));
		Directory.Delete(source);
	}

	/// <summary>
	/// Accepts the root, a version folder or its Heaven Unmade subfolder: D:\HU\&lt;hash&gt;\Heaven
	/// Unmade climbs two levels to D:\HU, which must then hold a version.
	/// </summary>
	public static string Locate(string folder) {
		string home = ValidateRoot(folder);
		if (Path.GetFileName(home) == "Heaven Unmade") home = Path.GetDirectoryName(home);
		if (Playtest.IsHash(Path.GetFileName(home))) home = Path.GetDirectoryName(home);
		if (Versions(home).Count == 0) throw new Exception("No installed Heaven Unmade was found in " + folder + ".");
		return home;
	}

	public static int Uninstall(string home) {
		home = ValidateRoot(home);
		if (!Directory.Exists(home)) return 0;
		RequireStopped(home);
		List<string> entries = GameEntries(home, true);
		// The marker stays, so the folder still counts as managed for a later install; the count
		// returned excludes it.
		entries.Remove(Path.Combine(home, Marker));
		foreach (string entry in entries) {
			CheckTree(entry);
			if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
		}
		return entries.Count;
	}
}
