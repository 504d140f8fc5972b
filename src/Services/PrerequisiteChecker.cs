using System.IO;
using Microsoft.Win32;

namespace CalraDex.Services;

/// <summary>
/// The client is x86, so every check looks at the 32-bit side of Windows. A missing key or file
/// means not installed.
/// </summary>
public sealed class PrerequisiteChecker
{
    private static string SystemX86Dir => Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);

    /// <summary>
    /// d3dx9_43.dll comes with the June 2010 DirectX runtime.
    /// </summary>
    public bool IsDirectX9Present()
    {
        return File.Exists(Path.Combine(SystemX86Dir, "d3dx9_43.dll"));
    }

    /// <summary>
    /// VC++ 2015-2022 share one registry key.
    /// </summary>
    public bool IsVc14RedistX86Installed()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86");
        return key?.GetValue("Installed") is int installed && installed == 1;
    }

    /// <summary>
    /// VC++ 2013 is judged by the DLLs whose absence the client reports.
    /// </summary>
    public bool IsVc120RedistX86Installed()
    {
        return File.Exists(Path.Combine(SystemX86Dir, "msvcr120.dll"))
            && File.Exists(Path.Combine(SystemX86Dir, "msvcp120.dll"));
    }
}
