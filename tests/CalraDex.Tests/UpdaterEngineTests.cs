/*
 * Drives UpdaterEngine end to end against StaticServer and a temporary game folder. Publish serves
 * each file under files/ along with a manifest that lists its path, size, SHA-256 and url, and
 * RunAsync calls CheckAndUpdateAsync with a fresh engine and state service, so every run starts
 * from what is on disk. The tests cover fast and full checks, an unreachable server, hash
 * mismatches, paths leaving the folder, resumed partials, the speed limit, pausing and manifest
 * signatures, checking both the files and the requests the server logged.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalraDex.Models;
using CalraDex.Services;

namespace CalraDex.Tests;

public sealed class UpdaterEngineTests : IDisposable
{
    private readonly TempGameDir _game = new();
    private readonly StaticServer _server = new();
    private readonly PatcherConfig _cfg;

    public UpdaterEngineTests()
    {
        _cfg = new PatcherConfig { ServerBaseUrl = _server.BaseUrl };
    }

    public void Dispose()
    {
        _server.Dispose();
        _game.Dispose();
    }

    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    private static string Sha256(byte[] content) => Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

    private static PatchFile Entry(string path, byte[] content) => new()
    {
        Path = path,
        Size = content.Length,
        Sha256 = Sha256(content),
        Url = "files/" + path
    };

    /// <summary>
    /// Serves the files and a manifest that lists them.
    /// </summary>
    private PatchManifest Publish(string version, params (string Path, byte[] Content)[] files)
    {
        var manifest = new PatchManifest { Version = version, News = "Novinky" };
        foreach (var (path, content) in files)
        {
            manifest.Files.Add(Entry(path, content));
            _server.Files["files/" + path] = content;
        }

        _server.Files["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest);
        return manifest;
    }

    /// <summary>
    /// A new service on each access, so Load always rereads patcher.state.json.
    /// </summary>
    private LocalStateService StateService => new(_game.File("patcher.state.json"));

    /// <summary>
    /// Calls the engine the way MainViewModel does.
    /// </summary>
    private Task<UpdateOutcome> RunAsync(UpdateMode mode, long limit = 0, PauseToken pauseToken = default)
    {
        var engine = new UpdaterEngine(_game.Path, _cfg, StateService);
        return engine.CheckAndUpdateAsync(
            mode: mode,
            progress: new Progress<UpdateProgress>(),
            ct: CancellationToken.None,
            maxBytesPerSecondProvider: () => limit,
            pauseToken: pauseToken,
            selfUpdatePostAction: SelfUpdatePostAction.LaunchClientViaPatcher);
    }

    /// <summary>
    /// Matches by path prefix, so a retry url with an added query still counts.
    /// </summary>
    private int RequestsFor(string path) => _server.Requests.Count(r => r.Url.StartsWith("/patch/files/" + path));

    [Fact]
    public async Task Play_downloads_missing_and_resized_files_and_records_the_version()
    {
        Publish("2.0", ("a.pak", Bytes("new a")), ("data/b.pak", Bytes("new b content")), ("c.pak", Bytes("same")));
        Directory.CreateDirectory(_game.File("data"));
        File.WriteAllText(_game.File("data/b.pak"), "old");
        File.WriteAllText(_game.File("c.pak"), "same");

        var outcome = await RunAsync(UpdateMode.Fast);

        Assert.True(outcome.ServerReachable);
        Assert.Equal(["a.pak", "data/b.pak"], outcome.UpdatedFiles);
        Assert.Equal("new a", File.ReadAllText(_game.File("a.pak")));
        Assert.Equal("new b content", File.ReadAllText(_game.File("data/b.pak")));
        // c.pak already has the published size and content, so no request is made for it.
        Assert.Equal(0, RequestsFor("c.pak"));
        // The replaced b.pak is kept under _patcher_backup with its old content, and the temp
        // folder is gone once the run ends.
        var backup = Assert.Single(Directory.GetFiles(_game.File("_patcher_backup"), "b.pak", SearchOption.AllDirectories));
        Assert.Equal("old", File.ReadAllText(backup));
        Assert.Equal("2.0", StateService.Load().InstalledVersion);
        Assert.False(Directory.Exists(_game.File("_patcher_temp")));
    }

    [Fact]
    public async Task Verify_repairs_same_size_content_that_Play_leaves_alone()
    {
        Publish("2.0", ("x.pak", Bytes("good")));
        File.WriteAllText(_game.File("x.pak"), "evil");
        StateService.Save(new LocalState { InstalledVersion = "2.0" });

        // Fast mode leaves x.pak alone, since evil and good are both four bytes and the state
        // already records version 2.0.
        var fast = await RunAsync(UpdateMode.Fast);
        Assert.False(fast.UpdatedAnything);
        Assert.Equal("evil", File.ReadAllText(_game.File("x.pak")));

        // Full mode catches the same-size difference and writes the published content.
        var full = await RunAsync(UpdateMode.Full);
        Assert.True(full.UpdatedAnything);
        Assert.Equal("good", File.ReadAllText(_game.File("x.pak")));
    }

    [Fact]
    public async Task Unreachable_server_is_reported_and_changes_nothing()
    {
        // A freshly probed port with nothing listening, so the manifest request fails.
        _cfg.ServerBaseUrl = $"http://127.0.0.1:{StaticServer.FreePort()}/patch/";

        var outcome = await RunAsync(UpdateMode.Fast);

        Assert.False(outcome.ServerReachable);
        Assert.False(string.IsNullOrEmpty(outcome.Error));
        // Nothing is written, not even a state file or a temp folder.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_game.Path));
    }

    [Fact]
    public async Task Content_that_differs_from_the_manifest_is_retried_once_then_refused()
    {
        Publish("2.0", ("x.pak", Bytes("good")));
        // The server now sends content whose hash differs from the manifest entry.
        _server.Files["files/x.pak"] = Bytes("evil");

        await Assert.ThrowsAsync<IOException>(() => RunAsync(UpdateMode.Fast));

        var urls = _server.Requests.Where(r => r.Url.StartsWith("/patch/files/x.pak")).Select(r => r.Url).ToList();
        // Exactly two requests: the first one and a single retry whose url differs by a _retry
        // query parameter.
        Assert.Equal(2, urls.Count);
        Assert.Contains("_retry=", urls[1]);
        Assert.NotEqual(urls[0], urls[1]);
        // The refused content never reaches the game folder.
        Assert.False(File.Exists(_game.File("x.pak")));
    }

    [Fact]
    public async Task Manifest_path_outside_the_game_folder_is_refused()
    {
        // The manifest path ../outside.pak points into the game folder's parent.
        Publish("2.0", ("../outside.pak", Bytes("escape")));

        await Assert.ThrowsAsync<IOException>(() => RunAsync(UpdateMode.Fast));

        Assert.False(File.Exists(Path.Combine(_game.Path, "..", "outside.pak")));
    }

    [Fact]
    public async Task Partial_download_in_temp_is_resumed()
    {
        var content = RandomNumberGenerator.GetBytes(100_000);
        Publish("2.0", ("big.pak", content));
        Directory.CreateDirectory(_game.File("_patcher_temp"));
        // The partial file is named by path and expected hash, so 40,000 of the 100,000 bytes are
        // already in temp before the run.
        File.WriteAllBytes(_game.File($"_patcher_temp/big.pak.{Sha256(content)}.download"), content[..40_000]);

        await RunAsync(UpdateMode.Fast);

        // There is exactly one request, starting at byte 40000, so the kept part is not fetched
        // again.
        Assert.Equal("bytes=40000-", Assert.Single(_server.Requests, r => r.Url.StartsWith("/patch/files/big.pak")).Range);
        Assert.Equal(content, File.ReadAllBytes(_game.File("big.pak")));
    }

    [Fact]
    public async Task Download_limit_slows_the_download()
    {
        Publish("2.0", ("big.pak", RandomNumberGenerator.GetBytes(32 * 1024)));
        var stopwatch = Stopwatch.StartNew();

        // At 16 KiB per second the 32 KiB arrive in two chunks of about a second each; checking
        // for 1.5 seconds leaves slack for timing.
        await RunAsync(UpdateMode.Fast, limit: 16 * 1024);

        Assert.True(stopwatch.Elapsed >= TimeSpan.FromSeconds(1.5), $"took {stopwatch.Elapsed}");
        Assert.True(File.Exists(_game.File("big.pak")));
    }

    [Fact]
    public async Task Pause_holds_the_update_until_resume()
    {
        Publish("2.0", ("a.pak", Bytes("new a")));
        var pause = new PauseTokenSource();
        // The token is paused before the run starts, and half a second later nothing has finished
        // or been written.
        pause.Pause();

        var run = RunAsync(UpdateMode.Fast, pauseToken: pause.Token);
        await Task.Delay(500);
        Assert.False(run.IsCompleted);
        Assert.False(File.Exists(_game.File("a.pak")));

        pause.Resume();
        // Resume completes the shared task; the bounded wait keeps a stuck run from hanging the
        // test.
        await run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("new a", File.ReadAllText(_game.File("a.pak")));
    }

    [Fact]
    public async Task Signed_manifest_is_accepted_and_a_changed_one_refused()
    {
        using var rsa = RSA.Create(2048);
        _cfg.ManifestPublicKeyPem = rsa.ExportSubjectPublicKeyInfoPem();
        var manifest = Publish("2.0", ("a.pak", Bytes("new a")));
        // Signs the manifest while its SignatureBase64 is still null, which gives the same bytes
        // that VerifySignature rebuilds.
        manifest.SignatureBase64 = Convert.ToBase64String(
            rsa.SignData(JsonSerializer.SerializeToUtf8Bytes(manifest), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        _server.Files["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest);

        var accepted = await RunAsync(UpdateMode.Fast);
        Assert.True(accepted.ServerReachable);
        Assert.Equal("new a", File.ReadAllText(_game.File("a.pak")));

        // Changing a hash after signing makes verification fail; the run reports the server as
        // unreachable with an error, and a.pak is not written again.
        manifest.Files[0].Sha256 = Sha256(Bytes("other"));
        _server.Files["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest);
        File.Delete(_game.File("a.pak"));

        var refused = await RunAsync(UpdateMode.Fast);
        Assert.False(refused.ServerReachable);
        Assert.NotNull(refused.Error);
        Assert.False(File.Exists(_game.File("a.pak")));
    }
}
