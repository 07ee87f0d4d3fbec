/*
 * Builds and applies chunk-based incremental updates for an installed game folder. On the
 * publishing side, files are cut into content-defined chunks with a rolling gear hash and written
 * to a JSON catalog of SHA-256 chunk hashes; an archive data file is first split along its index's
 * resource ranges. On the client side, Install takes a per-home mutex and then runs InstallCore.
 * InstallCore downloads and verifies the catalog, reuses whole files or chunks found in older
 * installed generations and the download cache, and fetches only the rest through one curl run. It
 * then rebuilds every file into a staging folder and swaps that folder in for the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class DeltaUpdater {
  /// <summary>
  /// Chunker names are written into catalogs and must match exactly on read, so any change to the
  /// chunking rules below needs a new name.
  /// </summary>
  public const string Chunker = "gear32-128k-512k-1m-v1";
  public const string AssetChunker = "defold-resource-v1";
  /// <summary>
  /// Chunk size bounds: 128 KiB (131072 bytes) minimum before a content cut is possible, and 1 MiB
  /// (1048576 bytes) as a hard cut.
  /// </summary>
  public const int Minimum = 128 << 10, Maximum = 1024 << 10;
  /// <summary>
  /// 32 GiB cap, applied to each file and to the sum of all catalog files.
  /// </summary>
  public const long MaximumInstallBytes = 32L << 30;
  /// <summary>
  /// Built once per process; every machine must derive the same 256 values or chunk boundaries, and
  /// so hashes, would not line up.
  /// </summary>
  static readonly uint[] gear = MakeGear();

  static uint[] MakeGear() {
    // A public, stable content-defined chunking table.  It intentionally
    // does not depend on unspecified framework/endian behaviour.
    uint[] values = new uint[256];
    // Each step is a xorshift of the previous word, so the table depends only on this seed and
    // fixed shift amounts.
    uint x = 0x12345678;
    for (int i = 0; i < values.Length; i++) {
      x ^= x << 13;
      x ^= x >> 17;
      x ^= x << 5;
      values[i] = x;
    }
    return values;
  }

  public static void Scan(string path, Action<long, byte[], int, string> visit,
      CancellationToken cancellation) {
    ScanRange(path, 0, new FileInfo(path).Length, false, visit, cancellation);
  }

  /// <summary>
  /// Cuts length bytes starting at begin into chunks and calls visit with each chunk's absolute
  /// file offset, buffer, size and lowercase hex SHA-256. The buffer is reused, so visit must copy
  /// any bytes it keeps. In resource mode, a range of at most Maximum bytes always comes out as one
  /// chunk.
  /// </summary>
  static void ScanRange(string path, long begin, long length, bool resource,
      Action<long, byte[], int, string> visit, CancellationToken cancellation) {
    using (FileStream input = File.OpenRead(path))
    using (SHA256 sha = SHA256.Create()) {
      input.Position = begin;
      // Math.Max(1, …) keeps the arrays non-empty for a zero-length range; in that case the loop
      // never runs and nothing is visited.
      byte[] read = new byte[(int)Math.Max(1, Math.Min(65536, length))];
      byte[] current = new byte[resource
        ? (int)Math.Max(1, Math.Min(Maximum, length)) : Maximum];
      int size = 0, count;
      long offset = begin, remaining = length;
      uint gearHash = 0;
      while (remaining > 0 && (count = input.Read(read, 0,
          (int)Math.Min(read.Length, remaining))) > 0) {
        remaining -= count;
        cancellation.ThrowIfCancellationRequested();
        for (int i = 0; i < count; i++) {
          byte b = read[i];
          current[size++] = b;
          // Hashing starts only after Minimum bytes. The left shift pushes older bytes out, so
          // after 32 more bytes the hash depends only on the latest 32 bytes, and identical
          // content re-synchronises boundaries after an insertion.
          if (size >= Minimum) gearHash = (gearHash << 1) + gear[b];
          // Archive resources that fit in one chunk are kept whole; only
          // larger resources are split by content.
          if (size == Maximum || ((!resource || length > Maximum)
              && size >= Minimum && (gearHash & 0x7ffff) == 0)) {
            string hash = BitConverter.ToString(sha.ComputeHash(
              current, 0, size)).Replace("-", "").ToLowerInvariant();
            visit(offset, current, size, hash);
            offset += size;
            size = 0;
            // Resetting the hash makes each chunk's boundary depend only on its own bytes.
            gearHash = 0;
          }
        }
      }
      // The file ended before the requested range did.
      if (remaining != 0) throw new IOException("Archive resource was truncated.");
      // Trailing bytes below any cut become a final short chunk.
      if (size > 0) visit(offset, current, size,
        BitConverter.ToString(sha.ComputeHash(
          current, 0, size)).Replace("-", "").ToLowerInvariant());
    }
  }

  /// <summary>
  /// Reads a big-endian unsigned 32-bit value at p; the caller must ensure p+3 is inside the array.
  /// </summary>
  static uint Big32(byte[] b, int p) { return ((uint)b[p] << 24) | ((uint)b[p+1] << 16) |
    ((uint)b[p+2] << 8) | b[p+3]; }

  /// <summary>
  /// Returns ordered, non-overlapping [begin, length] ranges that tile the whole data file: each
  /// non-empty resource from the index, with the gaps between them as ranges of their own. Example:
  /// a 100-byte file with resources at 10 (20 bytes) and 40 (10 bytes) gives [0,10], [10,20],
  /// [30,10], [40,10], [50,50].
  /// </summary>
  public static List<long[]> ArchiveRanges(string data, string index) {
    byte[] idx = File.ReadAllBytes(index);
    long dataLength = new FileInfo(data).Length;
    // The first big-endian word must be 6 and the header at least 48 bytes; anything else is
    // refused rather than guessed at.
    if (idx.Length < 48 || Big32(idx, 0) != 6)
      throw new IOException("Unsupported Defold archive index; update the " +
        "publisher before changing engine versions.");
    // Entry count and table offset come from header bytes 16 and 20; each entry is 16 bytes.
    uint count = Big32(idx, 16), offset = Big32(idx, 20);
    // The bound check is done in ulong so that offset + count*16 cannot wrap around.
    if (count > 1000000 || offset < 48 || offset + count * 16UL > (ulong)idx.Length)
      throw new IOException("Invalid Defold archive index.");
    List<long[]> used = new List<long[]>();
    for (int i = 0; i < count; i++) {
      int entry = checked((int)offset + i * 16);
      ulong position = ((ulong)Big32(idx, entry) << 32) | Big32(idx, entry + 4);
      // The top four bits of the 64-bit position are masked off before it is used as a file
      // offset.
      long begin = (long)position & 0x0fffffffffffffffL;
      uint stored = Big32(idx, entry + 12);
      // The word at +12 is used as the length unless it is all ones, in which case the word at +8
      // is used.
      long length = stored == uint.MaxValue ? Big32(idx, entry + 8) : stored;
      // Written as length > dataLength - begin so the check cannot overflow.
      if (begin > dataLength || length > dataLength - begin)
        throw new IOException("Archive resource exceeds data file.");
      if (length > 0) used.Add(new long[] { begin, length });
    }
    // Sorting by begin lets one pass find gaps and overlaps.
    used.Sort(delegate(long[] a, long[] b) { return a[0].CompareTo(b[0]); });
    List<long[]> holes = new List<long[]>();
    long start = 0;
    foreach (long[] range in used) {
      // This range begins before the previous one ends. It is skipped only when it matches the
      // most recently added range in both begin and length.
      if (range[0] < start) {
        // Defold archives can legitimately contain identical entries that
        // resolve to the same bytes; treat only exact duplicates as one range.
        if (holes.Count <= 0 || range[0] != holes[holes.Count - 1][0]
            || range[1] != holes[holes.Count - 1][1])
          throw new IOException("Overlapping archive resources.");
        continue;
      }
      if (range[0] > start) holes.Add(new long[] { start, range[0] - start });
      holes.Add(range);
      // start is the first byte not yet covered.
      start = range[0] + range[1];
    }
    // Bytes after the last resource become a final gap range.
    if (start < dataLength) holes.Add(new long[] { start, dataLength - start });
    return holes;
  }

  public static void ScanAssets(string path, Action<long, byte[], int, string> visit,
      CancellationToken cancellation) {
    // Only a file named exactly game.arcd is split by resource, and its index must sit beside it
    // with the arci extension. Every other file is chunked as a plain stream.
    if (Path.GetFileName(path) == "game.arcd") {
      foreach (long[] range in ArchiveRanges(path, Path.ChangeExtension(path, "arci")))
        ScanRange(path, range[0], range[1], true, visit, cancellation);
    } else Scan(path, visit, cancellation);
  }

  /// <summary>
  /// Writes a catalog of every file under root, keyed by path relative to root. Each file records
  /// its length, whole-file SHA-256 and chunk list; in asset mode, chunks of 16 bytes or fewer also
  /// carry their bytes in base64.
  /// </summary>
  public static void IndexFiles(string root, string output, bool assets = false) {
    root = Path.GetFullPath(root);
    Dictionary<string, object> files = new Dictionary<string, object>();
    foreach (string path in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) {
      List<object> chunks = new List<object>();
      Action<long, byte[], int, string> visit = delegate(long offset, byte[] data, int size,
          string hash) {
        if (assets && size <= 16) {
          // The scan buffer is reused for the next chunk, so small chunk bytes are copied out
          // before being encoded.
          byte[] value = new byte[size]; Array.Copy(data, value, size);
          chunks.Add(new { offset = offset, bytes = size, hash = hash,
            data = Convert.ToBase64String(value) });
        } else chunks.Add(new { offset = offset, bytes = size, hash = hash });
      };
      if (assets) ScanAssets(path, visit, CancellationToken.None);
      else Scan(path, visit, CancellationToken.None);
      files.Add(path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar),
        new { bytes = new FileInfo(path).Length, sha256 = Playtest.HashFile(path),
          chunks = chunks });
    }
    // The serializer's JSON length limit is raised to 32 MiB to fit large catalogs.
    File.WriteAllText(output, new JavaScriptSerializer { MaxJsonLength = 32 << 20 }
      .Serialize(new { chunker = assets ? AssetChunker : Chunker,
        files = files }));
  }

  /// <summary>
  /// Checks the downloaded catalog against the release before any of it is trusted. The file's size
  /// and hash must match the descriptor, and its schema and chunker must match the mode: asset mode
  /// (release.assets set) uses schema 2, otherwise schema 1. Every file must be listed in
  /// release.files with the same hash, and every chunk must respect the size, count and consistency
  /// limits below. Any failure throws.
  /// </summary>
  public static DeltaCatalog ReadCatalog(string path, Release release) {
    DeltaDescriptor descriptor = release.assets ?? release.delta;
    bool assets = release.assets != null;
    if (new FileInfo(path).Length != descriptor.bytes ||
        Playtest.HashFile(path) != descriptor.sha256)
      throw new Exception("Update file list verification failed.");
    DeltaCatalog catalog = new JavaScriptSerializer { MaxJsonLength = 32 << 20 }
      .Deserialize<DeltaCatalog>(File.ReadAllText(path));
    if (catalog == null || catalog.schema != (assets ? 2 : 1) ||
        catalog.chunker != (assets ? AssetChunker : Chunker) ||
        catalog.files == null ||
        catalog.files.Count != release.files.Count)
      throw new Exception("Invalid incremental update file list.");
    // Names are compared after SafePath normalisation and without regard to case, so two keys that
    // would land on the same path on a case-insensitive disk are rejected.
    HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    long total = 0; int chunkCount = 0;
    // Maps each chunk hash to the first chunk seen with that hash, so a repeated hash must agree
    // on size and packed size.
    Dictionary<string, DeltaChunk> sizes = new Dictionary<string, DeltaChunk>();
    foreach (KeyValuePair<string, DeltaFile> pair in catalog.files) {
      if (!names.Add(Playtest.SafePath(Path.GetTempPath(), pair.Key)) ||
          !release.files.ContainsKey(pair.Key) || pair.Value == null ||
          pair.Value.sha256 != release.files[pair.Key] || pair.Value.bytes < 0 ||
          pair.Value.bytes > MaximumInstallBytes || pair.Value.chunks == null)
        throw new Exception("Invalid incremental update file.");
      long bytes = 0;
      foreach (DeltaChunk chunk in pair.Value.chunks) {
        if (chunk == null || !Playtest.IsHash(chunk.hash) || chunk.bytes < 1 ||
            chunk.bytes > Maximum || chunk.packed < 0 || chunk.packed > 1052672 ||
            (++chunkCount) > (assets ? 262144 : 65536))
          throw new Exception("Invalid incremental update chunk.");
        if (chunk.inline != null) {
          // Inline data is allowed only in asset mode, for at most 16 bytes; 24 base64 characters
          // is the encoded length of 16 bytes. Inline chunks need no download, so packed must be
          // 0.
          if (!assets || chunk.bytes > 16 || chunk.inline.Length > 24 || chunk.packed != 0)
            throw new Exception("Invalid literal data.");
          byte[] inline = Convert.FromBase64String(chunk.inline);
          using (SHA256 sha = SHA256.Create())
            if (inline.Length != chunk.bytes || BitConverter.ToString(
                sha.ComputeHash(inline)).Replace("-", "").ToLowerInvariant() != chunk.hash)
              throw new Exception("Invalid literal hash.");
        } else if (chunk.packed < 1) throw new Exception("Invalid packed size.");
        DeltaChunk existing;
        if (sizes.TryGetValue(chunk.hash, out existing)) {
          if (existing.bytes != chunk.bytes || existing.packed != chunk.packed)
            throw new Exception("Conflicting incremental update chunks.");
        }
        sizes[chunk.hash] = chunk;
        bytes += chunk.bytes;
      }
      total += bytes;
      // The chunk sizes must add up to the declared file size, and the running total over all
      // files stays within the install cap.
      if (bytes != pair.Value.bytes || total > MaximumInstallBytes)
        throw new Exception("Invalid incremental update size.");
    }
    return catalog;
  }

  /// <summary>
  /// Finds copies of the relative path in earlier installs under home. Those are subfolders with
  /// hash-like names that contain the game folder, returned newest first by last write time. Each
  /// generation that supplies a file is passed to Installation.CheckTree first, which may throw.
  /// target is not read here.
  /// </summary>
  static List<string> LocalBaseFiles(string home, string relative, string target) {
    List<DirectoryInfo> generations = new List<DirectoryInfo>();
    foreach (DirectoryInfo directory in new DirectoryInfo(home).GetDirectories()) {
      if (Playtest.IsHash(directory.Name) && Directory.Exists(Path.Combine(
        directory.FullName, "Heaven Unmade"))) generations.Add(directory);
    }
    generations.Sort(delegate(DirectoryInfo a, DirectoryInfo b) {
      return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc);
    });
    List<string> bases = new List<string>();
    foreach (DirectoryInfo generation in generations) {
      string p = Playtest.SafePath(Path.Combine(generation.FullName,
        "Heaven Unmade"), relative);
      if (File.Exists(p) && new FileInfo(p).Length <= MaximumInstallBytes) {
        Installation.CheckTree(generation.FullName);
        bases.Add(p);
      }
    }
    return bases;
  }

  /// <summary>
  /// Copies exactly count bytes and reports each block to advance. It throws if input ends early,
  /// so a short source can never yield a short output.
  /// </summary>
  static void CopyExact(Stream input, Stream output, long count,
      CancellationToken cancellation, Action<int> advance = null) {
    byte[] buffer = new byte[(int)Math.Min(count, 65536)];
    while (count > 0) {
      cancellation.ThrowIfCancellationRequested();
      int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
      if (read == 0) throw new Exception("Incomplete update data.");
      output.Write(buffer, 0, read); count -= read;
      if (advance != null) advance(read);
    }
  }

  static string CurlQuote(string value) {
    // Backslashes are escaped before quotes; in the other order, the backslash added for a quote
    // would be doubled.
    return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
  }

  /// <summary>
  /// Returns the verified-download cache under home, creating it if needed. A folder is accepted
  /// only if it carries the exact owner text, or if it was missing or empty, in which case the
  /// marker is written. A non-empty folder without the marker throws rather than being adopted.
  /// </summary>
  static string Cache(string home) {
    string cache = Installation.ValidateRoot(Path.Combine(home, ".update-cache"));
    bool existed = Directory.Exists(cache);
    Directory.CreateDirectory(cache);
    Installation.CheckTree(cache);
    string marker = Path.Combine(cache, "owner.txt");
    if (File.Exists(marker)) {
      if (File.ReadAllText(marker) != "Heaven Unmade verified downloads v1")
        throw new IOException("Invalid update cache owner.");
    } else {
      if (existed && Directory.GetFileSystemEntries(cache).Length != 0)
        throw new IOException("Unrecognized update cache folder.");
      // Commit to this cache while it is still empty.
      File.WriteAllText(marker, "Heaven Unmade verified downloads v1");
    }
    return cache;
  }

  /// <summary>
  /// Deletes cached objects and the curl config from the cache folder. Only files named as a hash
  /// with a .gz or .gz.part suffix are removed. Progress is sent only when the whole-number percent
  /// changes; for 3 files that is 33, 66 and 100.
  /// </summary>
  public static void ClearCache(string home, Action<string, int> progress = null) {
    string root = Path.Combine(home, ".update-cache");
    if (!Directory.Exists(root)) return;
    if (progress != null) progress("Cleaning temporary downloads: 0%", 0);
    root = Cache(home);
    List<string> files = new List<string>();
    foreach (string path in Directory.GetFiles(root)) {
      string name = Path.GetFileName(path);
      string hash = name.EndsWith(".gz.part") ? name.Substring(0, name.Length - 8)
        : name.EndsWith(".gz") ? name.Substring(0, name.Length - 3) : "";
      if (Playtest.IsHash(hash)) files.Add(path);
    }
    int done = 0, last = -1;
    foreach (string path in files) {
      File.Delete(path);
      int percent = (++done) * 100 / Math.Max(1, files.Count);
      if (progress != null && percent != last) {
        last = percent;
        progress("Cleaning temporary downloads: " + percent + "%", percent);
      }
    }
    string transfers = Path.Combine(root, "transfers.txt");
    if (File.Exists(transfers)) File.Delete(transfers);
    // One remaining entry is taken to be owner.txt, so the marker and the folder are removed
    // together.
    if (Directory.GetFileSystemEntries(root).Length == 1) {
      // Preserve the owner marker only when unrelated files remain.
      File.Delete(Path.Combine(root, "owner.txt"));
      Directory.Delete(root);
    }
    if (progress != null) progress("Cleaning temporary downloads: 100%", 100);
  }

  /// <summary>
  /// An object is valid only if its file size equals packed and it inflates to exactly bytes bytes
  /// with no trailing data, and those bytes hash to the chunk hash. Corrupt gzip data or read
  /// errors return false instead of throwing.
  /// </summary>
  static bool ValidObject(string path, DeltaChunk chunk) {
    try {
      if (!File.Exists(path) || new FileInfo(path).Length != chunk.packed)
        return false;
      using (FileStream input = File.OpenRead(path))
      using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
      using (SHA256 sha = SHA256.Create()) {
        byte[] buffer = new byte[65536];
        int remaining = chunk.bytes, count;
        while (remaining > 0) {
          count = gzip.Read(buffer, 0, Math.Min(remaining, buffer.Length));
          if (count == 0) return false;
          sha.TransformBlock(buffer, 0, count, null, 0);
          remaining -= count;
        }
        // Extra decompressed data after the expected size means the object does not match the
        // chunk.
        if (gzip.ReadByte() != -1) return false;
        sha.TransformFinalBlock(new byte[0], 0, 0);
        return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant()
          == chunk.hash;
      }
    } catch (InvalidDataException) {
      return false;
    } catch (IOException) {
      return false;
    }
  }

  /// <summary>
  /// Fetches every missing chunk in one curl process that reads a config file. Each object goes to
  /// hash.gz.part in work and is renamed to hash.gz once it verifies. It throws unless every chunk
  /// ends up verified; verified objects are kept even then.
  /// </summary>
  static void DownloadChunks(Dictionary<string, DeltaChunk> missing, string work,
      Action<string, int> progress, CancellationToken cancellation, string origin) {
    // Returns at once when nothing is missing, so curl is never started for an empty list.
    if (missing.Count == 0) return;
    origin = origin ?? (Playtest.OnHomeNetwork ?
      Playtest.LocalBase : "https://updates.example");
    StringBuilder config = new StringBuilder();
    // globoff stops curl from treating brackets in URLs as patterns, and fail makes HTTP errors
    // fail instead of saving error bodies as objects.
    config.Append("silent\nshow-error\nfail\ngloboff\nnoproxy = \"*\"\n");
    config.Append("connect-timeout = 30\nspeed-limit = 1\nspeed-time = 120\n");
    config.Append("parallel\nparallel-max = 4\nmax-filesize = 1052672\n");
    // continue-at "-" resumes each transfer from the current length of its .part file.
    config.Append("continue-at = \"-\"\n");
    // Transfers are limited to the origin's scheme, so a redirect cannot switch between http and
    // https.
    config.Append("proto = ").Append(CurlQuote(new Uri(origin).Scheme == "https"
      ? "=https" : "=http")).Append('\n');
    // curl prints one line per finished transfer: the output path, a tab, then the bytes it
    // downloaded; monitor parses these lines.
    config.Append("write-out = \"%{filename_effective}\\t%{size_download}\\n\"\n");
    // Count reusable local partial data as complete progress.
    Dictionary<string, long> initial = new Dictionary<string, long>();
    long totalBytes = 0;
    List<string> ordered = new List<string>();
    foreach (KeyValuePair<string, DeltaChunk> pair in missing) {
      string partPath = Path.Combine(work, pair.Key + ".gz.part");
      initial[pair.Key] = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
      // Bytes already in a partial file are left out of the progress total. Example: 1000 packed
      // bytes with 400 on disk adds 600.
      totalBytes += pair.Value.packed - initial[pair.Key];
      ordered.Add(pair.Key);
      config.Append("url = ").Append(CurlQuote(origin + "/updates/playtest/objects/" +
          pair.Key.Substring(0, 2) + "/" + pair.Key + ".gz")).Append('\n');
      config.Append("output = ").Append(CurlQuote(Path.Combine(work, pair.Key + ".gz.part")))
        .Append('\n');
    }
    string transfers = Path.Combine(work, "transfers.txt");
    File.WriteAllText(transfers, config.ToString(), new UTF8Encoding(false));
    object monitorSync = new object();
    HashSet<string> finished = new HashSet<string>();
    // Keep timer updates simple and low-overhead even for bundles with
    // thousands of chunks.
    long completedBytes = 0;
    int head = 0;
    // Runs for curl output lines, which may arrive on another thread. Each hash is counted once,
    // and malformed lines or unknown names are ignored.
    Action<string> monitor = delegate(string line) {
      int separator = line.LastIndexOf('\t');
      long size;
      if (separator < 0 || !long.TryParse(line.Substring(separator + 1), out size) ||
          size < 0)
        return;
      string name = Path.GetFileName(line.Substring(0, separator));
      if (!name.EndsWith(".gz.part")) return;
      string hash = name.Substring(0, name.Length - 8);
      if (!missing.ContainsKey(hash)) return;
      lock (monitorSync) {
        if (finished.Add(hash)) completedBytes += size;
      }
    };
    HashSet<string> completed = new HashSet<string>();
    // Progress is the bytes from finished transfers plus the growth of up to four unfinished .part
    // files. head only moves forward, past finished entries, so each sample checks a few files
    // instead of all of them.
    Func<long> bytes = delegate() {
      long accounted;
      List<string> active = new List<string>();
      lock (monitorSync) {
        accounted = completedBytes;
        while (head < ordered.Count && finished.Contains(ordered[head])) head++;
        // A handful of consecutive active objects bounds the progress sample
        // cost while still reflecting curl's worker rotation.
        for (int scan = head; scan < ordered.Count && active.Count < 4; scan++)
          if (!finished.Contains(ordered[scan])) active.Add(ordered[scan]);
      }
      foreach (string hash in active) {
        string path = Path.Combine(work, hash + ".gz.part");
        if (File.Exists(path))
          accounted += Math.Max(0, new FileInfo(path).Length - initial[hash]);
      }
      return accounted;
    };
    try {
      Playtest.RunCurl("--disable --config " + Playtest.QuoteArgument(transfers),
        bytes, totalBytes, delegate(string text, int percent) {
          progress("Downloading changed data: " + text, percent);
        }, cancellation, monitor);
    } finally {
      // Publish whatever curl completed before a slow/retry timeout.  This
      // makes automatic resume useful after a network drop instead of
      // retransmitting every already-finished object on the next attempt.
      long done = 0, totalPacked = 0; int lastDone = -1;
      // The checking progress below is weighted by unpacked chunk size.
      foreach (DeltaChunk chunk in missing.Values) totalPacked += chunk.bytes;
      foreach (KeyValuePair<string, DeltaChunk> pair in missing) {
        if (cancellation.IsCancellationRequested) break;
        string partPath = Path.Combine(work, pair.Key + ".gz.part");
        string path = Path.Combine(work, pair.Key + ".gz");
        // A .part that verifies replaces any older .gz of the same hash.
        if (ValidObject(partPath, pair.Value)) {
          if (File.Exists(path)) File.Delete(path);
          File.Move(partPath, path);
          completed.Add(pair.Key);
        } else if (File.Exists(partPath) &&
            new FileInfo(partPath).Length >= pair.Value.packed) {
          // A part that has reached its full packed size but fails checks cannot be fixed by
          // resuming, while a shorter part is kept so curl can continue it next time.
          File.Delete(partPath); // corrupted range; never resume it
        }
        done += pair.Value.bytes;
        int percent = (int)(done * 100L / Math.Max(1, totalPacked));
        if (percent != lastDone) {
          lastDone = percent;
          progress("Checking downloaded data: " + percent + "%", percent);
        }
      }
    }
    // Cancellation is reported before missing objects, since the checking loop stops early on
    // cancel.
    cancellation.ThrowIfCancellationRequested();
    foreach (KeyValuePair<string, DeltaChunk> pair in missing)
      if (!completed.Contains(pair.Key))
        throw new Exception("An update download was interrupted or corrupt. " +
          "Verified downloads are saved; please retry.");
  }

  /// <summary>
  /// Serialises updates of one home folder across processes and returns InstallCore's statistics.
  /// The mutex is released only if this call acquired it.
  /// </summary>
  public static object Install(Release release, string home, string target,
      string work, Action<string, int> progress, CancellationToken cancellation,
      string testOrigin = null) {
    // Never let another process mutate, roll back, or recover this same
    // installation concurrently.  The mutex name is deliberately tied only to
    // the canonical home folder.
    string key;
    // The mutex name comes from a SHA-256 of the lowercased full path, so different spellings of
    // the same folder share one lock.
    using (SHA256 sha = SHA256.Create())
      key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
        Path.GetFullPath(home).ToLowerInvariant()))).Replace("-", "");
    using (Mutex mutex = new Mutex(false, @"Local\HeavenUnmadeUpdate-" + key)) {
      bool locked = false;
      try {
        // Twenty 250 ms waits give about five seconds, and cancellation is checked between waits.
        for (int attempt = 0; attempt < 20 && !locked; attempt++) {
          cancellation.ThrowIfCancellationRequested();
          // An abandoned mutex is still handed to this thread, so its work goes ahead as the new
          // owner.
          try { locked = mutex.WaitOne(250); }
          catch (AbandonedMutexException) { locked = true; }
        }
        if (!locked) throw new IOException("Another launcher is updating this " +
          "game. Please wait for it to finish.");
        return InstallCore(release, home, target, work, progress, cancellation,
          testOrigin);
      } finally { if (locked) mutex.ReleaseMutex(); }
    }
  }

  /// <summary>
  /// Builds the release in work/installed and swaps it into target. First it downloads and checks
  /// the catalog and prunes the cache. It then finds reusable whole files and chunks in earlier
  /// generations, checks cached objects, downloads the rest and assembles every file. The result
  /// holds byte totals and counts; chunksLocal is a byte total.
  /// </summary>
  static object InstallCore(Release release, string home, string target,
      string work, Action<string, int> progress, CancellationToken cancellation,
      string testOrigin) {
    string catalogPath = Path.Combine(work, "files.json");
    DeltaDescriptor descriptor = release.assets ?? release.delta;
    // A test origin keeps the descriptor's URL path, while on the home network only the matching
    // server prefix is replaced with the local base.
    string url = testOrigin != null ? testOrigin + new Uri(descriptor.url).AbsolutePath :
      Playtest.OnHomeNetwork ? descriptor.url.Replace("https://server.studio.example",
      Playtest.LocalBase) : descriptor.url;
    Playtest.DownloadArchive(url, catalogPath, descriptor.bytes,
      delegate(string s, int p) { progress("Checking update file list…", 0); },
      cancellation);
    DeltaCatalog catalog = ReadCatalog(catalogPath, release);
    Dictionary<string, LocalChunk> local = new Dictionary<string, LocalChunk>();
    Dictionary<string, string> exact = new Dictionary<string, string>();
    Dictionary<string, DeltaChunk> all = new Dictionary<string, DeltaChunk>();
    string cache = Cache(home);
    // downloadedTotal starts with the catalog's own size, since that file is always fetched.
    long chunksLocal = 0, downloadedTotal = descriptor.bytes, cachedTotal = 0;
    int filesReused = 0;
    HashSet<string> needed = new HashSet<string>();
    // Inline chunks need no object, so they are left out of the set the cache is pruned against.
    foreach (DeltaFile file in catalog.files.Values)
      foreach (DeltaChunk chunk in file.chunks)
        if (chunk.inline == null) needed.Add(chunk.hash);
    // Remove cached objects that are not needed now.  Never disturb a required
    // partial .gz.part, because deleting it would discard resumable progress.
    foreach (string path in Directory.GetFiles(cache)) {
      string name = Path.GetFileName(path), hash =
        name.EndsWith(".gz.part") ? name.Substring(0, name.Length - 8) :
        name.EndsWith(".gz") ? name.Substring(0, name.Length - 3) : "";
      if (Playtest.IsHash(hash) && !needed.Contains(hash)) File.Delete(path);
    }
    foreach (KeyValuePair<string, DeltaFile> pair in catalog.files) {
      cancellation.ThrowIfCancellationRequested();
      progress("Checking existing files: " + Path.GetFileName(pair.Key), 0);
      List<string> bases = LocalBaseFiles(home, pair.Key, target);
      // A base whose length and whole-file hash match is copied as is, which avoids chunk scanning
      // for unchanged files.
      string exactMatch = bases.Find(delegate(string p) {
        return new FileInfo(p).Length == pair.Value.bytes &&
          Playtest.HashFile(p) == pair.Value.sha256;
      });
      if (exactMatch != null) {
        exact[pair.Key] = exactMatch; chunksLocal += pair.Value.bytes;
        filesReused++;
        continue;
      }
      HashSet<string> desired = new HashSet<string>();
      foreach (DeltaChunk chunk in pair.Value.chunks) desired.Add(chunk.hash);
      foreach (string source in bases) {
        // Later bases overwrite earlier ones for the same hash, so the oldest generation that
        // holds a chunk is the one recorded.
        Action<long, byte[], int, string> visit = delegate(long offset, byte[] data, int size, string hash) {
          if (!desired.Contains(hash)) return;
          local[hash] = new LocalChunk { path = source, offset = offset, bytes = size };
        };
        // The same chunker as the catalog must be used, or the hashes would never match.
        try { if (release.assets != null) ScanAssets(source, visit, cancellation); else Scan(source, visit, cancellation); }
        catch (IOException) { /* a concurrent update deleted this generation */ }
      }
      foreach (DeltaChunk chunk in pair.Value.chunks) {
        if (chunk.inline != null || local.ContainsKey(chunk.hash)) chunksLocal += chunk.bytes;
        else all[chunk.hash] = chunk;
      }
    }
    // A chunk first seen as missing may have been found locally while scanning a later file.
    foreach (string hash in new List<string>(all.Keys)) if (local.ContainsKey(hash)) all.Remove(hash);
    foreach (string hash in new List<string>(all.Keys)) {
      DeltaChunk chunk = all[hash];
      string path = Path.Combine(cache, hash + ".gz"),
        partPath = path + ".part";
      // The .gz is checked first; a verified .part left by an interrupted run is renamed instead
      // of being downloaded again.
      bool ready = ValidObject(path, chunk);
      // A response can be complete even when the caller is cancelled just as
      // the worker process exits.  Finish that small rename without another
      // network request instead of discarding the download.
      if (!ready && ValidObject(partPath, chunk)) {
        if (File.Exists(path)) File.Delete(path);
        File.Move(partPath, path); ready = true;
      }
      if (ready) {
        if (File.Exists(partPath)) File.Delete(partPath); // stale duplicate
        cachedTotal += chunk.packed; all.Remove(hash);
      } else {
        if (File.Exists(path)) File.Delete(path); // malformed cache
        // As in DownloadChunks, a failing part is deleted only once it has reached full size, so
        // shorter parts stay resumable.
        if (File.Exists(partPath) && new FileInfo(partPath).Length >= chunk.packed)
          File.Delete(partPath);
      }
    }
    foreach (KeyValuePair<string, DeltaChunk> pair in all) {
      string partPath = Path.Combine(cache, pair.Key + ".gz.part");
      // Only the bytes still missing from each partial file count toward the download estimate.
      downloadedTotal += pair.Value.packed -
        (File.Exists(partPath) ? new FileInfo(partPath).Length : 0);
    }
    progress(string.Format("Reusing {0:0.0} MB. Update download: {1:0.0} MB.",
      chunksLocal / 1048576.0, downloadedTotal / 1048576.0), 0);
    // all now holds only chunks not available locally or in the cache.
    DownloadChunks(all, cache, progress, cancellation, testOrigin);
    string staging = Path.Combine(work, "installed");
    Directory.CreateDirectory(staging);
    long totalBytes = 0, assembled = 0; int lastPercent = -1;
    foreach (DeltaFile file in catalog.files.Values) totalBytes += file.bytes;
    Action<int> add = delegate(int count) {
      assembled += count;
      int percent = (int)(assembled * 100L / Math.Max(1, totalBytes));
      if (percent != lastPercent) {
        lastPercent = percent;
        progress(string.Format("Rebuilding game data: {0}% ({1:0.00} / {2:0.00} GB)",
          percent, assembled / 1000000000.0, totalBytes / 1000000000.0), percent);
      }
    };
    // Reports 0% before any file is assembled.
    add(0);
    foreach (KeyValuePair<string, DeltaFile> pair in catalog.files) {
      cancellation.ThrowIfCancellationRequested();
      // SafePath builds each output path from the catalog key inside the staging game folder.
      string output = Playtest.SafePath(Path.Combine(staging, "Heaven Unmade"), pair.Key);
      Directory.CreateDirectory(Path.GetDirectoryName(output));
      if (exact.ContainsKey(pair.Key)) {
        using (FileStream input = File.OpenRead(exact[pair.Key]))
        using (FileStream final = File.Create(output)) {
          CopyExact(input, final, pair.Value.bytes, cancellation, add);
        }
        continue;
      }
      using (FileStream final = File.Create(output)) {
        foreach (DeltaChunk chunk in pair.Value.chunks) {
          // Each chunk must move the output position by exactly its declared size, whatever its
          // source.
          long before = final.Position;
          if (chunk.inline != null) {
            byte[] data = Convert.FromBase64String(chunk.inline);
            final.Write(data, 0, data.Length); add(data.Length);
          } else if (local.ContainsKey(chunk.hash)) {
            LocalChunk source = local[chunk.hash];
            using (FileStream input = File.OpenRead(source.path)) {
              // Local chunks are read at the offset recorded during scanning, which is why scan
              // offsets are absolute file positions.
              input.Position = source.offset;
              CopyExact(input, final, chunk.bytes, cancellation, add);
            }
          } else using (FileStream input = File.OpenRead(Path.Combine(
              cache, chunk.hash + ".gz")))
          using (GZipStream decompress = new GZipStream(input, CompressionMode.Decompress)) {
            CopyExact(decompress, final, chunk.bytes, cancellation, add);
            // Trailing data after the expected bytes means the object and the catalog disagree.
            if (decompress.ReadByte() != -1)
              throw new Exception("Invalid update chunk size.");
          }
          if (final.Position - before != chunk.bytes)
            throw new Exception("Invalid update chunk.");
        }
      }
    }
    Playtest.VerifyProgress(staging, progress, cancellation);
    // The complete marker holds the release hash and is written only after the staged tree passes
    // VerifyProgress.
    File.WriteAllText(Path.Combine(staging, "complete"), release.sha256);
    if (Playtest.CurrentEnvelope != null && Playtest.CurrentRelease != null &&
        Playtest.CurrentRelease.sha256 == release.sha256)
      File.WriteAllText(Path.Combine(staging, "release.json"), Playtest.CurrentEnvelope);
    string previous = Path.Combine(work, "previous");
    // The current install is moved aside first; if moving staging into place fails, it is moved
    // back when target is still absent, and the error is rethrown.
    if (Directory.Exists(target)) Directory.Move(target, previous);
    try { Directory.Move(staging, target); }
    catch { if (Directory.Exists(previous) && !Directory.Exists(target)) Directory.Move(previous, target); throw; }
    // chunksDownloaded counts the objects that were not already available in the cache.
    return new {
      downloadedBytes = downloadedTotal, chunksLocal = chunksLocal,
      cachedBytes = cachedTotal, filesReused = filesReused,
      chunksDownloaded = all.Count, fileCount = catalog.files.Count
    };
  }
}
