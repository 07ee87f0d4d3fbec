using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;
using Xunit;

// The release pipeline's command-line checks and the whole update, through the launcher's exe and the stand-in server.
public class CommandLineTests
{
    [Fact]
    public void ManifestTestVerifiesTheSignatureWithTheConfiguredKey()
    {
        using (Stand stand = new Stand())
        {
            string sha256 = stand.Publish(Stand.Game(1), 1), manifest = stand.Site("stable.json");
            Stand.Result result = stand.Run("--manifest-test", manifest);
            Assert.Equal(0, result.Code);
            Assert.Equal("SIGNED_RELEASE 1 " + sha256, result.Output.Trim());
            result = stand.Run("--manifest-test", stand.Tampered(manifest, "sequence", 9));
            Assert.Equal(1, result.Code);
            Assert.Contains("signature verification failed", result.Error);
            stand.Key = null;
            Assert.Contains("signature verification failed", stand.Run("--manifest-test", manifest).Error);
        }
    }

    [Fact]
    public void ManifestTestRefusesUnsafePathsAndForeignHosts()
    {
        using (Stand stand = new Stand())
        {
            stand.Publish(Stand.Game(1), 1);
            var payload = stand.Payload(stand.Site("stable.json"));
            ((Dictionary<string, object>)payload["files"])["../HeavenUnmade.exe"] = new string('a', 64);
            Assert.Contains("Invalid update file path.", stand.Run("--manifest-test", stand.Signed(payload)).Error);
            payload = stand.Payload(stand.Site("stable.json"));
            payload["url"] = ((string)payload["url"]).Replace("server.studio.example", "mirror.example");
            Assert.Contains("Invalid update manifest.", stand.Run("--manifest-test", stand.Signed(payload)).Error);
        }
    }

    [Fact]
    public void CatalogTestVerifiesTheFileListAgainstItsManifest()
    {
        using (Stand stand = new Stand())
        {
            string sha256 = stand.Publish(Stand.Game(1), 1, "files"), manifest = stand.Site("stable.json"), files = stand.Site("builds/" + sha256 + "/files.json");
            Stand.Result result = stand.Run("--catalog-test", manifest, files);
            Assert.Equal("VERIFIED_CATALOG 1", result.Output.Trim());
            var payload = stand.Payload(manifest);
            ((Dictionary<string, object>)payload["files"])["build-info.json"] = new string('b', 64);
            result = stand.Run("--catalog-test", stand.Signed(payload), files);
            Assert.Equal(1, result.Code);
            Assert.Contains("Invalid incremental update file.", result.Error);
            string other = stand.Publish(Stand.Game(2), 2, "files", true);
            Assert.Contains("file list verification failed", stand.Run("--catalog-test", manifest, stand.Site("builds/" + other + "/files.json")).Error);
        }
    }

    [Fact]
    public void AssetCatalogTestVerifiesTheResourceList()
    {
        using (Stand stand = new Stand())
        {
            string sha256 = stand.Publish(Stand.Game(1), 1, "assets"), resources = stand.Site("builds/" + sha256 + "/resource-files.json");
            Assert.Equal(0, stand.Run("--asset-catalog-test", stand.Site("stable.json"), resources).Code);
            stand.Publish(Stand.Game(2), 2, "files");
            Assert.Contains("Missing resource catalog.", stand.Run("--asset-catalog-test", stand.Site("stable.json"), resources).Error);
        }
    }

    [Fact]
    public void LauncherManifestTestVerifiesTheLauncherUpdate()
    {
        using (Stand stand = new Stand())
        {
            stand.Publish(Stand.Game(1), 1);
            ReleaseServer.PublishLauncher(stand.Data, Path.Combine(Stand.Repo, "stubs", "system32", "curl.exe"), 3);
            string manifest = stand.Site("launcher-stable.json");
            Assert.Equal(0, stand.Run("--launcher-manifest-test", manifest).Code);
            Assert.Contains("Launcher update signature is invalid.", stand.Run("--launcher-manifest-test", stand.Tampered(manifest, "sequence", 4)).Error);
        }
    }

    [Fact]
    public void SequenceTestRefusesAnOlderReleaseThanOneSeen()
    {
        using (Stand stand = new Stand())
        {
            stand.Publish(Stand.Game(2), 2);
            string home = Stand.Temp("home");
            File.WriteAllText(Path.Combine(home, "latest-sequence.txt"), "2");
            Assert.Equal(0, stand.Run("--sequence-test", stand.Site("stable.json"), home).Code);
            File.WriteAllText(Path.Combine(home, "latest-sequence.txt"), "3");
            Stand.Result result = stand.Run("--sequence-test", stand.Site("stable.json"), home);
            Assert.Equal(1, result.Code);
            Assert.Contains("older update", result.Error);
        }
    }

    [Fact]
    public void SelfTestExtractsAndVerifiesTheArchive()
    {
        using (Stand stand = new Stand())
        {
            string sha256 = stand.Publish(Stand.Game(1), 1), destination = Path.Combine(Stand.Temp("self-test"), "installed");
            Stand.Result result = stand.Run("--self-test", stand.Site("stable.json"), stand.Site("builds/" + sha256 + "/windows-x64.zip"), destination);
            Assert.Equal(0, result.Code);
            Assert.Contains("Verified archive extraction", result.Output);
            Assert.True(File.Exists(Path.Combine(destination, "Heaven Unmade", "data", "game.arcd")));
        }
    }

    [Fact]
    public void SelfTestRefusesAnArchiveEntryOutsideTheDestination()
    {
        using (Stand stand = new Stand())
        {
            stand.Publish(Stand.Game(1), 1);
            string folder = Stand.Temp("unsafe"), archive = Path.Combine(folder, "windows-x64.zip"), destination = Path.Combine(folder, "installed");
            var payload = stand.Payload(stand.Site("stable.json"));
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
                using (StreamWriter entry = new StreamWriter(zip.CreateEntry("../escaped.txt").Open())) entry.Write("outside");
            string sha256 = Playtest.HashFile(archive);
            payload["sha256"] = sha256; payload["bytes"] = new FileInfo(archive).Length;
            payload["url"] = "https://server.studio.example/updates/playtest/builds/" + sha256 + "/windows-x64.zip";
            Stand.Result result = stand.Run("--self-test", stand.Signed(payload), archive, destination);
            Assert.Contains("Invalid archive path.", result.Error);
            Assert.False(File.Exists(Path.Combine(folder, "escaped.txt")));
        }
    }

    [Fact]
    public void VerifyInstallFindsAChangedFile()
    {
        using (Stand stand = new Stand())
        {
            string home = Stand.Temp("home"), sha256 = stand.Publish(Stand.Game(1), 1);
            Assert.Equal(0, stand.Run("--download-test", home).Code);
            string version = Path.Combine(home, sha256);
            Assert.Equal(0, stand.Run("--verify-install", stand.Site("stable.json"), version).Code);
            File.AppendAllText(Path.Combine(version, "Heaven Unmade", "build-info.json"), " ");
            Stand.Result result = stand.Run("--verify-install", stand.Site("stable.json"), version);
            Assert.Equal(1, result.Code);
            Assert.Contains("Game file verification failed: build-info.json", result.Error);
        }
    }

    [Fact]
    public void NetworkTestTellsTheHomeServerFromAnyOther()
    {
        using (Stand stand = new Stand())
        {
            Assert.Equal("HOME_NETWORK", stand.Run("--network-test").Output.Trim());
            Assert.Equal("PUBLIC_HTTPS", stand.RunAt(stand.Url + "/elsewhere", "--network-test").Output.Trim());
        }
    }

    [Fact]
    public void LatestTestFetchesTheStableOrCandidateRelease()
    {
        using (Stand stand = new Stand())
        {
            string stable = stand.Publish(Stand.Game(1), 1), candidate = stand.Publish(Stand.Game(2), 2, null, true);
            Assert.Equal("LATEST 1 " + stable, stand.Run("--latest-test").Output.Trim());
            Assert.Equal("LATEST 2 " + candidate, stand.Run("--latest-test", "--candidate").Output.Trim());
        }
    }

    [Fact]
    public void DownloadTestInstallsAWholeArchive()
    {
        using (Stand stand = new Stand())
        {
            string home = Stand.Temp("home"), sha256 = stand.Publish(Stand.Game(1), 1);
            Stand.Result result = stand.Run("--download-test", home);
            Assert.Equal(0, result.Code);
            Assert.Contains("from home server", result.Output);
            Assert.True(File.Exists(Path.Combine(home, sha256, "Heaven Unmade", "HeavenUnmade.exe")));
            Assert.Equal("1", File.ReadAllText(Path.Combine(home, "latest-sequence.txt")));
        }
    }

    static Dictionary<string, object> UpdateResult(string home, string sha256)
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(home, sha256, "update-result.json")));
    }

    [Fact]
    public void DownloadTestReusesInstalledChunksAndRefusesACorruptOne()
    {
        using (Stand stand = new Stand())
        {
            string home = Stand.Temp("home"), first = stand.Publish(Stand.Game(1), 1, "files");
            Assert.Equal(0, stand.Run("--download-test", home).Code);
            string second = stand.Publish(Stand.Game(2), 2, "files");
            Assert.Equal(0, stand.Run("--download-test", home).Code);
            var result = UpdateResult(home, second);
            Assert.Equal(4, result["filesReused"]);
            Assert.Equal(1, result["chunksDownloaded"]);
            Assert.False(Directory.Exists(Path.Combine(home, first)));
            string game = Stand.Game(3), hash = Playtest.HashFile(Path.Combine(game, "build-info.json"));
            stand.Publish(game, 3, "files");
            string chunk = stand.Site("objects/" + hash.Substring(0, 2) + "/" + hash + ".gz");
            File.WriteAllBytes(chunk, new byte[new FileInfo(chunk).Length]);
            Stand.Result corrupt = stand.Run("--download-test", home);
            Assert.Equal(1, corrupt.Code);
            Assert.Contains("interrupted or corrupt", corrupt.Error);
            Assert.True(Directory.Exists(Path.Combine(home, second)));
        }
    }

    [Fact]
    public void DownloadTestRebuildsAResourceArchiveFromChangedResources()
    {
        using (Stand stand = new Stand())
        {
            string home = Stand.Temp("home");
            stand.Publish(Stand.Game(1), 1, "assets");
            Assert.Equal(0, stand.Run("--download-test", home).Code);
            string game = Stand.Game(1), archive = Path.Combine(game, "data", "game.arcd");
            File.WriteAllText(archive, File.ReadAllText(archive).Replace("level 0042", "LEVEL 0042"));
            string sha256 = stand.Publish(game, 2, "assets", true);
            Stand.Result result = stand.Run("--download-test", home, "--candidate");
            Assert.Equal(0, result.Code);
            Assert.Equal(1, UpdateResult(home, sha256)["chunksDownloaded"]);
            Assert.Equal(File.ReadAllText(archive), File.ReadAllText(Path.Combine(home, sha256, "Heaven Unmade", "data", "game.arcd")));
        }
    }

    [Fact]
    public void IndexFilesAndIndexAssetsWriteTheChunkIndex()
    {
        using (Stand stand = new Stand())
        {
            string game = Stand.Game(1), output = Path.Combine(Stand.Temp("index"), "index.json");
            Assert.Equal(0, stand.Run("--index-files", game, output).Code);
            DeltaCatalog files = new JavaScriptSerializer().Deserialize<DeltaCatalog>(File.ReadAllText(output));
            Assert.Equal(DeltaUpdater.Chunker, files.chunker);
            Assert.Equal(5, files.files.Count);
            Assert.Equal(0, stand.Run("--index-assets", game, output).Code);
            string text = File.ReadAllText(output);
            DeltaCatalog assets = new JavaScriptSerializer().Deserialize<DeltaCatalog>(text);
            Assert.Equal(DeltaUpdater.AssetChunker, assets.chunker);
            Assert.True(assets.files["data" + Path.DirectorySeparatorChar + "game.arcd"].chunks.Count >= 3);
            Assert.Contains("\"data\":\"", text);
        }
    }
}
