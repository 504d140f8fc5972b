using System.Diagnostics;
using System.IO;

namespace CalraDex.Services;

/// <summary>
/// Starts the game's executables from the game folder, which is also their working directory.
/// </summary>
public sealed class GameLauncher
{
    private readonly string _gameDir;

    public GameLauncher(string gameDir)
    {
        _gameDir = gameDir;
    }

    public void Launch(string exe)
    {
        var path = Path.Combine(_gameDir, exe);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Soubor {exe} nebyl nalezen ve složce hry.", path);
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = path,
            WorkingDirectory = _gameDir
        })?.Dispose();
    }
}
