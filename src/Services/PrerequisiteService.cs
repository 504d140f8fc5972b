using System.Diagnostics;
using System.IO;
using CalraDex.Models;

namespace CalraDex.Services;

/// <summary>
/// Runs the installers that the config names, relative to the game folder, and waits for them to
/// exit.
/// </summary>
public sealed class PrerequisiteService
{
    private readonly string _gameDir;
    private readonly PatcherConfig _cfg;

    public PrerequisiteService(string gameDir, PatcherConfig cfg)
    {
        _gameDir = gameDir;
        _cfg = cfg;
    }

    public Task InstallDirectX9Async(CancellationToken ct) => RunInstallerAsync(_cfg.DirectX9, ct);

    public Task InstallVcRedistAsync(CancellationToken ct) => RunInstallerAsync(_cfg.VcRedistX86, ct);

    public Task InstallVc120RedistAsync(CancellationToken ct) => RunInstallerAsync(_cfg.Vc120RedistX86, ct);

    private async Task RunInstallerAsync(string installer, CancellationToken ct)
    {
        var path = Path.Combine(_gameDir, installer);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Instalátor {installer} nebyl nalezen ve složce hry.", path);
        }

        // Shell execute lets the installer ask for elevation.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = path,
            WorkingDirectory = Path.GetDirectoryName(path) ?? _gameDir,
            UseShellExecute = true
        }) ?? throw new InvalidOperationException($"Instalátor {installer} se nepodařilo spustit.");

        await process.WaitForExitAsync(ct).ConfigureAwait(false);
    }
}
