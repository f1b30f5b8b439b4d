/*
 * These tests drive PatcherEngine, the manifest model and ProcessUtility against real temp folders
 * and a local HTTP server. Each test creates its folders through NewDir, and Dispose deletes them.
 * Helpers build manifest entries whose hash and size come from a content string. The files written
 * to disk or served over HTTP use that same string, so matches and mismatches are set up on
 * purpose.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GameLauncher.Tests;

// Each job as MainWindow joins it: the manifest is read with the engine's options and saved as
// local_manifest.json with the converter; the patch server is a FolderServer on 127.0.0.1.
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// Case-insensitive matching lets "files", "version" and similar keys bind without exact
    /// property casing.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly List<string> _dirs = new();

    /// <summary>
    /// The keyed form exercises the aliases: a "size" given as a string, "checksum" and "length".
    /// The blank screenshot is expected to be dropped, and "Data/a.pak" is expected to come back as
    /// "Data\a.pak".
    /// </summary>
    private const string KeyedManifest = """
        {
          "version": "2.0", "patchNotes": "New map",
          "alert": { "active": true, "type": "error", "message": "Down", "block_launch": true },
          "screenshots": [ "http://localhost/1.png", " ", "http://localhost/2.png" ],
          "files": {
            "Data/a.pak": { "hash": "AA", "size": "10" },
            "b.dll": { "checksum": "BB", "length": 5 }
          }
        }
        """;

    [Fact]
    public void Manifest_ReadsKeyedAndListedFilesWithTheirAliases()
    {
        var keyed = Parse(KeyedManifest);
        Assert.Equal(("2.0", "New map"), (keyed.LauncherVersion, keyed.PatchNotes));
        Assert.Equal((true, "error", "Down", true), (keyed.Alert!.Active, keyed.Alert.Type, keyed.Alert.Message, keyed.Alert.BlockLaunch));
        Assert.Equal(new[] { "http://localhost/1.png", "http://localhost/2.png" }, keyed.Screenshots);
        // Forward slashes in keys are expected to become backslashes, and the string "10" is
        // expected to become 10L.
        Assert.Equal(new[] { ("Data\\a.pak", "AA", 10L), ("b.dll", "BB", 5L) }, Files(keyed));

        var listed = Parse("""
            {
              "launcher_version": "1.2", "launcher_download_url": "http://localhost/l.exe", "executable": "Game.exe", "patch_notes": "Fixes",
              "files": [ { "relative_path": "/Data/c.pak", "sha256": "CC", "size_bytes": 3 }, { "sha256": "DD" } ]
            }
            """);
        Assert.Equal(("1.2", "http://localhost/l.exe", "Game.exe", "Fixes"), (listed.LauncherVersion, listed.LauncherDownloadUrl, listed.Executable, listed.PatchNotes));
        Assert.Null(listed.Alert);
        // The leading slash of "/Data/c.pak" is expected to be stripped. The second entry has no
        // path, so it is expected to be skipped, which leaves one file.
        Assert.Equal(new[] { ("Data\\c.pak", "CC", 3L) }, Files(listed));
    }

    [Fact]
    public void Manifest_SavedLocalManifestReadsBackTheSameFiles()
    {
        var manifest = Parse(KeyedManifest);
        // Serializing with default options and reading back with ReadOptions must give the same
        // path, hash and size triples, so local_manifest.json stays readable.
        Assert.Equal(Files(manifest), Files(Parse(Save(manifest))));
    }

    [Fact]
    public async Task Fetch_ParsesTheServersManifestAndThrowsOn404()
    {
        using var server = new FolderServer();
        Write(server.Root, "manifest.json", KeyedManifest);

        var manifest = await Engine(server, NewDir()).FetchRemoteManifestAsync();
        Assert.Equal("2.0", manifest.LauncherVersion);
        Assert.Equal(2, manifest.Files.Count);

        File.Delete(Path.Combine(server.Root, "manifest.json"));
        // After deleting manifest.json the server answers 404, and the fetch must surface that as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Engine(server, NewDir()).FetchRemoteManifestAsync());
    }

    [Fact]
    public async Task Scan_ListsMissingResizedAndCorruptFilesUnlessTheCacheVouches()
    {
        string dir = NewDir();
        // Each hash is the SHA-256 of the letters given, so each file's state depends only on what
        // is written to disk below.
        var manifest = new GameManifest { Files = { Entry("missing.pak", "aaaa"), Entry("short.pak", "bbbb"), Entry("corrupt.pak", "cccc"), Entry("ok.pak", "dddd") } };
        Write(dir, "short.pak", "bb");
        Write(dir, "corrupt.pak", "cccX");
        Write(dir, "ok.pak", "dddd");
        var engine = new PatcherEngine("unused", "unused", dir);

        // "bb" fails on size, 2 against 4. "cccX" has the right size, 4 bytes, so only hashing
        // catches it. "ok.pak" matches on both.
        Assert.Equal(new[] { "missing.pak", "short.pak", "corrupt.pak" }, await Scan(engine, manifest, false));

        Write(dir, "local_manifest.json", Save(manifest));
        // Once a local manifest lists corrupt.pak with the expected hash, the scan is expected to
        // trust it and skip rehashing. Only forceFullScan brings the corrupt file back.
        Assert.Equal(new[] { "missing.pak", "short.pak" }, await Scan(engine, manifest, false));
        Assert.Equal(new[] { "missing.pak", "short.pak", "corrupt.pak" }, await Scan(engine, manifest, true));
    }

    [Fact]
    public async Task Download_WritesTheServersFilesReportsCompletionAndThrowsOn404()
    {
        using var server = new FolderServer();
        Write(server.Root, "files/Data/My File.pak", "pak data");
        Write(server.Root, "files/b.bin", "bin");
        string dir = NewDir();
        var engine = Engine(server, dir);
        var reports = new ListProgress<PatchProgressReport>();

        // The hashes are taken from the served text, so the downloaded bytes must match the
        // entries exactly. The space in "My File.pak" checks the URL encoding.
        await engine.DownloadAndApplyFilesAsync(new() { Entry("Data\\My File.pak", "pak data"), Entry("b.bin", "bin") }, reports);

        Assert.Equal("pak data", File.ReadAllText(Path.Combine(dir, "Data\\My File.pak")));
        Assert.Equal("bin", File.ReadAllText(Path.Combine(dir, "b.bin")));
        var last = reports[^1];
        // The byte totals are 8 for "pak data" plus 3 for "bin", giving 11. The final report must
        // show 100% and both files counted.
        Assert.Equal((100.0, 2, 11L, 11L), (last.Percentage, last.TotalFiles, last.BytesDownloaded, last.TotalBytesToDownload));

        // gone.pak is not in the server folder, so the request gets a 404.
        await Assert.ThrowsAsync<HttpRequestException>(() => engine.DownloadAndApplyFilesAsync(new() { Entry("gone.pak", "x") }));
    }

    [Fact]
    public void Clean_DeletesOnlyFilesNeitherListedNorProtected()
    {
        string dir = NewDir();
        var manifest = new GameManifest { Files = { Entry("a.pak", "a"), Entry("Data\\b.pak", "b") } };
        // The local and config manifests and the *.deps.json and *.runtimeconfig.json files must
        // survive even though the manifest does not list them.
        string[] kept = { "a.pak", "Data\\b.pak", "local_manifest.json", "launcher_config.json", "Other.deps.json", "Other.runtimeconfig.json" };
        foreach (string name in kept.Append("orphan.pak"))
        {
            Write(dir, name, "x");
        }

        new PatcherEngine("unused", "unused", dir).CleanOrphanedFiles(manifest);

        Assert.All(kept, name => Assert.True(File.Exists(Path.Combine(dir, name)), name));
        Assert.False(File.Exists(Path.Combine(dir, "orphan.pak")));
    }

    [Fact]
    public async Task LaunchGame_NamesAMissingExecutableAndStartsAPresentOne()
    {
        string dir = NewDir();
        var missing = Assert.Throws<FileNotFoundException>(() => ProcessUtility.LaunchGame(dir, "Game.exe"));
        Assert.Contains("'Game.exe'", missing.Message);
        Assert.Contains($"'{dir}'", missing.Message);

        // A script stands in for the game so that the test runs on both Windows and Unix.
        string game = OperatingSystem.IsWindows() ? "game.cmd" : "game.sh";
        Write(dir, game, OperatingSystem.IsWindows() ? "echo started> started.txt" : "#!/bin/sh\necho started > started.txt\n");
        if (!OperatingSystem.IsWindows())
        {
            // Without the execute bit the shell script could not be started.
            File.SetUnixFileMode(Path.Combine(dir, game), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        ProcessUtility.LaunchGame(dir, game);

        // The game runs in the install folder, so its marker file lands there.
        for (int i = 0; i < 100 && !File.Exists(Path.Combine(dir, "started.txt")); i++)
        {
            await Task.Delay(100);
        }
        Assert.True(File.Exists(Path.Combine(dir, "started.txt")));
    }

    [Fact]
    public void IsGameRunning_FindsAProcessByItsExecutableName()
    {
        // The current process always exists, and the name is passed with ".exe" the way the
        // manifest gives it.
        Assert.True(ProcessUtility.IsGameRunning(Process.GetCurrentProcess().ProcessName + ".exe"));
        // A fresh GUID makes the name certain not to match any running process.
        Assert.False(ProcessUtility.IsGameRunning($"NoSuchGame{Guid.NewGuid():N}.exe"));
    }

    /// <summary>
    /// The null-forgiving operator assumes the test JSON is always a valid object.
    /// </summary>
    private static GameManifest Parse(string json) => JsonSerializer.Deserialize<GameManifest>(json, ReadOptions)!;

    // As MainWindow writes local_manifest.json.
    private static string Save(GameManifest manifest) => JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });

    private static IEnumerable<(string, string, long)> Files(GameManifest manifest) =>
        manifest.Files.Select(f => (f.RelativePath, f.Sha256, f.SizeBytes)).ToList();

    /// <summary>
    /// Content is ASCII in every test, so Length equals the UTF-8 byte count. Convert.ToHexString
    /// gives uppercase hex.
    /// </summary>
    private static ManifestFileEntry Entry(string path, string content) => new()
    {
        RelativePath = path,
        Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))),
        SizeBytes = content.Length
    };

    /// <summary>
    /// The patch files are served under "files/" and the manifest at the root, matching where the
    /// tests write them.
    /// </summary>
    private static PatcherEngine Engine(FolderServer server, string dir) =>
        new(server.Url + "manifest.json", server.Url + "files/", dir);

    /// <summary>
    /// No progress sink and no cancellation. Only the paths are kept, so the assertions compare
    /// names in scan order.
    /// </summary>
    private static async Task<IEnumerable<string>> Scan(PatcherEngine engine, GameManifest manifest, bool forceFullScan) =>
        (await engine.ScanAndDetermineDownloadsAsync(manifest, null, default, forceFullScan)).Select(f => f.RelativePath);

    private static void Write(string dir, string relativePath, string content)
    {
        string path = Path.Combine(dir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    private string NewDir()
    {
        // Recorded so that Dispose can delete every folder a test created.
        _dirs.Add(Directory.CreateTempSubdirectory("launcher-test").FullName);
        return _dirs[^1];
    }

    public void Dispose()
    {
        foreach (string dir in _dirs)
        {
            Directory.Delete(dir, true);
        }
    }

    // Keeps every report in order, on the caller's thread, unlike Progress<T>.
    private sealed class ListProgress<T> : List<T>, IProgress<T>
    {
        public void Report(T value) => Add(value);
    }
}
