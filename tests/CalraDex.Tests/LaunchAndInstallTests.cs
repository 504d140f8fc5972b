/*
 * Tests GameLauncher and PrerequisiteService with shell scripts written into the temporary game
 * folder. Each script records that it ran, and a missing executable raises FileNotFoundException
 * whose message names the file.
 */
using CalraDex.Models;
using CalraDex.Services;

namespace CalraDex.Tests;

public sealed class LaunchAndInstallTests : IDisposable
{
    private readonly TempGameDir _game = new();

    public void Dispose() => _game.Dispose();

    [Fact]
    public async Task Game_is_started_in_the_game_folder_and_a_missing_client_throws()
    {
        var mark = _game.File("started.txt");
        _game.WriteScript("client.exe", $"pwd > '{mark}'");

        new GameLauncher(_game.Path).Launch("client.exe");

        // Launch does not wait for the process, so the test polls for the mark file for up to
        // about ten seconds.
        for (var i = 0; i < 100 && !File.Exists(mark); i++)
        {
            await Task.Delay(100);
        }

        Assert.Equal(_game.Path, File.ReadAllText(mark).Trim());
        var missing = Assert.Throws<FileNotFoundException>(() => new GameLauncher(_game.Path).Launch("nastaveni.exe"));
        Assert.Contains("nastaveni.exe", missing.Message);
    }

    [Fact]
    public async Task Installer_is_run_and_awaited_and_a_missing_one_throws()
    {
        var cfg = new PatcherConfig();
        var mark = _game.File("installed.txt");
        _game.WriteScript(cfg.VcRedistX86, $"sleep 0.5; echo ok > '{mark}'");
        var service = new PrerequisiteService(_game.Path, cfg);

        // The script sleeps before writing its mark, so a mark present right after the await shows
        // the installer was waited for.
        await service.InstallVcRedistAsync(CancellationToken.None);

        Assert.True(File.Exists(mark));
        var missing = await Assert.ThrowsAsync<FileNotFoundException>(() => service.InstallDirectX9Async(CancellationToken.None));
        Assert.Contains(cfg.DirectX9, missing.Message);
    }
}
