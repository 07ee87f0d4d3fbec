using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Test helper: the stand-in update server on 127.0.0.1 with a signing key of its own, the stand-in game, and the
// launcher run as its users run it, from stubs/system32.
sealed class Stand : IDisposable
{
    public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory), Root = Path.Combine(Path.GetTempPath(), "heaven-unmade-tests-" + Guid.NewGuid().ToString("N"));
    static readonly Lazy<string> GameExe = new Lazy<string>(BuildGame);
    public readonly string Data = Temp("data"), Url;
    public string Key;
    readonly HttpListener listener;

    static Stand() { Directory.CreateDirectory(Root); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local")); }

    public Stand()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        listener = ReleaseServer.Serve(Data, port); Url = "http://127.0.0.1:" + port;
        Environment.SetEnvironmentVariable("HEAVEN_UNMADE_HOME_SERVER", Url); Playtest.LocalBase = Url;
    }

    public void Dispose() { listener.Close(); }

    static string FindRepo(string folder) { return Directory.Exists(Path.Combine(folder, "stubs", "game")) ? folder : FindRepo(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar))); }

    public static string Temp(string name) { string path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8)); Directory.CreateDirectory(path); return path; }

    static string BuildGame()
    {
        string exe = Path.Combine(Temp("game-exe"), "HeavenUnmade.exe");
        using (Process mcs = Process.Start(new ProcessStartInfo("mcs", "-nologo -out:" + Playtest.QuoteArgument(exe) + " " + Playtest.QuoteArgument(Path.Combine(Repo, "stubs", "game", "Game.cs"))) { UseShellExecute = false })) mcs.WaitForExit();
        return exe;
    }

    // A copy of the stand-in game; build-info.json says which build it is.
    public static string Game(long build)
    {
        string game = Temp("game"), source = Path.Combine(Repo, "stubs", "game");
        Directory.CreateDirectory(Path.Combine(game, "data"));
        foreach (string name in new[] { "Game.cs", "data/game.arcd", "data/game.arci" }) File.Copy(Path.Combine(source, name), Path.Combine(game, name));
        File.Copy(GameExe.Value, Path.Combine(game, "HeavenUnmade.exe"));
        File.WriteAllText(Path.Combine(game, "build-info.json"), "{\"release_sequence\": " + build + "}");
        return game;
    }

    public string Publish(string game, long sequence, string list = null, bool candidate = false)
    {
        string sha256 = ReleaseServer.Publish(Data, game, sequence, "0." + sequence, list, candidate, "Playtest " + sequence, "Build " + sequence + " of the playtest.");
        Key = File.ReadAllText(Path.Combine(Data, "public-key.xml"));
        return sha256;
    }

    public string Site(string path) { return Path.Combine(Data, "site", "updates", "playtest", path); }

    public Dictionary<string, object> Payload(string envelope)
    {
        var signed = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(envelope));
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(signed["payload"])));
    }

    // The envelope with its payload changed after signing.
    public string Tampered(string envelope, string key, object value)
    {
        var signed = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(envelope));
        var payload = Payload(envelope); payload[key] = value;
        signed["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload)));
        string path = Path.Combine(Temp("tampered"), "stable.json"); File.WriteAllText(path, new JavaScriptSerializer().Serialize(signed)); return path;
    }

    public string Signed(Dictionary<string, object> payload) { string path = Path.Combine(Temp("signed"), "stable.json"); ReleaseServer.Sign(Data, payload, path); return path; }

    public sealed class Result { public int Code; public string Output, Error; }

    public Result Run(params string[] args) { return RunAt(Url, args); }

    public Result RunAt(string server, params string[] args)
    {
        StringBuilder line = new StringBuilder(); foreach (string arg in args) line.Append(Playtest.QuoteArgument(arg)).Append(' ');
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HeavenUnmade.exe"), line.ToString()) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.Combine(Repo, "stubs", "system32") };
        start.EnvironmentVariables["HEAVEN_UNMADE_HOME_SERVER"] = server;
        if (Key != null) start.EnvironmentVariables["HEAVEN_UNMADE_PUBLIC_KEY"] = Key; else start.EnvironmentVariables.Remove("HEAVEN_UNMADE_PUBLIC_KEY");
        using (Process launcher = Process.Start(start))
        {
            var error = launcher.StandardError.ReadToEndAsync(); string output = launcher.StandardOutput.ReadToEnd();
            Assert.True(launcher.WaitForExit(120000), "The launcher did not finish.");
            return new Result { Code = launcher.ExitCode, Output = output, Error = error.Result };
        }
    }
}
