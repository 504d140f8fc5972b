/*
 * Tests the config and state files in a temporary game folder: a missing config is written with
 * defaults and read back, a partial config keeps defaults for absent keys, and a missing or
 * malformed state file loads as a new state until one is saved.
 */
using CalraDex.Models;
using CalraDex.Services;

namespace CalraDex.Tests;

public sealed class ConfigAndStateTests : IDisposable
{
    private readonly TempGameDir _game = new();

    public void Dispose() => _game.Dispose();

    [Fact]
    public void Missing_config_is_created_with_the_defaults()
    {
        var path = _game.File("patcher.config.json");

        var cfg = new ConfigService(path).LoadOrCreateDefault();

        Assert.Equal("client.exe", cfg.ClientExe);
        // Checks the file on disk, not just the returned object; the second load reads that
        // written file back.
        Assert.Contains("\"serverBaseUrl\": \"http://127.0.0.1/patch/\"", File.ReadAllText(path));
        Assert.Equal("nastaveni.exe", new ConfigService(path).LoadOrCreateDefault().SettingsExe);
    }

    [Fact]
    public void Config_keys_that_are_absent_keep_their_defaults()
    {
        var path = _game.File("patcher.config.json");
        File.WriteAllText(path, """{ "serverBaseUrl": "http://patch.example/", "networkTimeoutSeconds": 20 }""");

        var cfg = new ConfigService(path).LoadOrCreateDefault();

        Assert.Equal("http://patch.example/", cfg.ServerBaseUrl);
        Assert.Equal(20, cfg.NetworkTimeoutSeconds);
        Assert.Equal("manifest.json", cfg.ManifestPath);
        Assert.Equal("prereq/VC_redist.x86.exe", cfg.VcRedistX86);
    }

    [Fact]
    public void Missing_or_unreadable_state_reads_as_unknown()
    {
        var service = new LocalStateService(_game.File("patcher.state.json"));
        Assert.Equal("unknown", service.Load().InstalledVersion);

        // Malformed JSON makes the deserializer throw inside Load, which falls back to a new
        // state.
        File.WriteAllText(service.StatePath, "{ not json");
        Assert.Equal("unknown", service.Load().InstalledVersion);

        service.Save(new LocalState { InstalledVersion = "3.1" });
        Assert.Equal("3.1", service.Load().InstalledVersion);
    }
}
