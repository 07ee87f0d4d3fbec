// Stand-in for the studio's release pipeline and its home update server, which cannot be had here.
// It signs with its own RSA key, made on first use in DATA and never served (its public key goes to the
// launcher through HEAVEN_UNMADE_PUBLIC_KEY), publishes into DATA/site the way the launcher reads releases,
// and serves DATA/site over HTTP on 127.0.0.1, answering /playtest-identity with the network identity.
//   ReleaseServer.exe DATA publish GAME_FOLDER SEQUENCE VERSION [--files | --assets] [--candidate] [--notes TITLE BODY]
//   ReleaseServer.exe DATA publish-launcher LAUNCHER_EXE SEQUENCE
//   ReleaseServer.exe DATA serve PORT
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class ReleaseServer
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 << 20 };

    static int Main(string[] args)
    {
        try
        {
            string data = Path.GetFullPath(args[0]); List<string> options = new List<string>(args); int notes = options.IndexOf("--notes");
            if (args[1] == "publish") Console.WriteLine(Publish(data, args[2], long.Parse(args[3]), args[4], options.Contains("--files") ? "files" : options.Contains("--assets") ? "assets" : null, options.Contains("--candidate"), notes < 0 ? null : args[notes + 1], notes < 0 ? null : args[notes + 2]));
            else if (args[1] == "publish-launcher") Console.WriteLine(PublishLauncher(data, args[2], long.Parse(args[3])));
            else if (args[1] == "serve") { Serve(data, int.Parse(args[2])); Thread.Sleep(Timeout.Infinite); }
            else throw new ArgumentException("Unknown command: " + args[1]);
            return 0;
        }
        catch (Exception exception) { Console.Error.WriteLine(exception.Message); return 1; }
    }

    static string Site(string data) { return Path.Combine(data, "site", "updates", "playtest"); }

    public static string Publish(string data, string game, long sequence, string version, string list, bool candidate, string title, string body)
    {
        game = Path.GetFullPath(game).TrimEnd(Path.DirectorySeparatorChar);
        string archive = Path.Combine(data, "upload.zip"); Directory.CreateDirectory(data); File.Delete(archive);
        Dictionary<string, string> files = new Dictionary<string, string>();
        using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            foreach (string path in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
            {
                string name = path.Substring(game.Length + 1);
                files[name] = Playtest.HashFile(path);
                zip.CreateEntryFromFile(path, "Heaven Unmade/" + name.Replace('\\', '/'));
            }
        string sha256 = Playtest.HashFile(archive), builds = Path.Combine(Site(data), "builds", sha256), url = "https://server.studio.example/updates/playtest/builds/" + sha256 + "/";
        Directory.CreateDirectory(builds); File.Copy(archive, Path.Combine(builds, "windows-x64.zip"), true);
        Dictionary<string, object> release = new Dictionary<string, object> { { "sequence", sequence }, { "version", version }, { "sha256", sha256 }, { "bytes", new FileInfo(archive).Length }, { "url", url + "windows-x64.zip" }, { "files", files } };
        File.Delete(archive);
        if (list != null)
        {
            string name = list == "assets" ? "resource-files.json" : "files.json";
            FileList(game, data, Path.Combine(builds, name), list == "assets");
            release[list == "assets" ? "assets" : "delta"] = new Dictionary<string, object> { { "url", url + name }, { "sha256", Playtest.HashFile(Path.Combine(builds, name)) }, { "bytes", new FileInfo(Path.Combine(builds, name)).Length } };
        }
        if (title != null) release["notes"] = new Dictionary<string, object> { { "sequence", sequence }, { "title", title }, { "body", body } };
        Sign(data, release, Path.Combine(Site(data), candidate ? "candidate.json" : "stable.json"));
        return sha256;
    }

    // The launcher's own index, each chunk gzipped into objects/, small resources carried inline.
    static void FileList(string game, string data, string output, bool assets)
    {
        string index = output + ".index";
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HeavenUnmade.exe"), (assets ? "--index-assets " : "--index-files ") + Playtest.QuoteArgument(game) + " " + Playtest.QuoteArgument(index)) { UseShellExecute = false, RedirectStandardError = true };
        using (Process indexer = Process.Start(start)) { string error = indexer.StandardError.ReadToEnd(); indexer.WaitForExit(); if (indexer.ExitCode != 0) throw new Exception("Indexing failed: " + error); }
        Dictionary<string, object> catalog = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(index)); File.Delete(index);
        foreach (KeyValuePair<string, object> file in (Dictionary<string, object>)catalog["files"])
            foreach (Dictionary<string, object> chunk in (IEnumerable)((Dictionary<string, object>)file.Value)["chunks"])
            {
                if (chunk.ContainsKey("data")) { chunk["inline"] = chunk["data"]; chunk.Remove("data"); chunk["packed"] = 0; continue; }
                string hash = (string)chunk["hash"], packed = Path.Combine(Site(data), "objects", hash.Substring(0, 2), hash + ".gz");
                if (!File.Exists(packed))
                {
                    byte[] bytes = new byte[Convert.ToInt32(chunk["bytes"])];
                    using (FileStream input = File.OpenRead(Path.Combine(game, file.Key))) { input.Position = Convert.ToInt64(chunk["offset"]); for (int read = 0; read < bytes.Length;) read += input.Read(bytes, read, bytes.Length - read); }
                    Directory.CreateDirectory(Path.GetDirectoryName(packed));
                    using (GZipStream gzip = new GZipStream(File.Create(packed), CompressionLevel.Optimal)) gzip.Write(bytes, 0, bytes.Length);
                }
                chunk["packed"] = new FileInfo(packed).Length;
            }
        catalog["schema"] = assets ? 2 : 1;
        File.WriteAllText(output, Json.Serialize(catalog));
    }

    public static string PublishLauncher(string data, string exe, long sequence)
    {
        string sha256 = Playtest.HashFile(exe), folder = Path.Combine(Site(data), "launchers", sha256);
        Directory.CreateDirectory(folder); File.Copy(exe, Path.Combine(folder, "launcher.exe"), true);
        Sign(data, new Dictionary<string, object> { { "schema", 1 }, { "sequence", sequence }, { "sha256", sha256 }, { "bytes", new FileInfo(exe).Length }, { "url", "https://updates.example/updates/playtest/launchers/" + sha256 + "/launcher.exe" } }, Path.Combine(Site(data), "launcher-stable.json"));
        return sha256;
    }

    // RSA, SHA-256, PKCS#1 over the payload's UTF-8 JSON, into the envelope {payload, signature}.
    public static void Sign(string data, object payload, string output)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(payload)); string key = Path.Combine(data, "signing-key.xml");
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false })
        {
            if (File.Exists(key)) rsa.FromXmlString(File.ReadAllText(key));
            else { File.WriteAllText(key, rsa.ToXmlString(true)); File.WriteAllText(Path.Combine(data, "public-key.xml"), rsa.ToXmlString(false)); }
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            File.WriteAllText(output, Json.Serialize(new { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"))) }));
        }
    }

    public static HttpListener Serve(string data, int port)
    {
        string site = Path.Combine(data, "site") + Path.DirectorySeparatorChar;
        HttpListener listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
        new Thread(delegate ()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(context, site); });
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    static void Answer(HttpListenerContext context, string site)
    {
        using (HttpListenerResponse response = context.Response)
            try
            {
                string name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'), path = Path.GetFullPath(Path.Combine(site, name));
                byte[] body = name == "playtest-identity" ? Encoding.ASCII.GetBytes(Build.NetworkIdentity) : path.StartsWith(site) && File.Exists(path) ? File.ReadAllBytes(path) : null;
                if (body == null) { response.StatusCode = 404; return; }
                response.ContentLength64 = body.Length; response.OutputStream.Write(body, 0, body.Length);
            }
            catch (HttpListenerException) { }
            catch (IOException) { }
    }
}
