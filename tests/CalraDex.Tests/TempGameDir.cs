namespace CalraDex.Tests;

/// <summary>
/// A temporary game folder, deleted when the test ends.
/// </summary>
internal sealed class TempGameDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("calradex-").FullName;

    public string File(string relative) => System.IO.Path.Combine(Path, relative);

    /// <summary>
    /// Writes an executable shell script that stands in for a Windows program.
    /// </summary>
    public string WriteScript(string relative, string body)
    {
        var path = File(relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        System.IO.File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch { }
    }
}
