/*
 * Replaces the running patcher's own files by handing the work to a copy of itself.
 * ScheduleSelfUpdate copies the executable and its runtime files into a helper folder under
 * tempRoot, writes a JSON plan, and starts that copy with ApplySelfUpdateArgument and the plan
 * path. In the copy, TryHandleStartupModeAsync reads the plan, waits for the original process to
 * exit, moves each source file over its target, and records the new version in local state. It
 * then deletes the plan and may start the updated patcher. The process that schedules the update
 * has to exit soon after, because the helper waits at most two minutes for it and then fails.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using CalraDex.Models;

namespace CalraDex.Services;

public static class SelfUpdateService
{
    /// <summary>
    /// ScheduleSelfUpdate passes this to the helper copy with the quoted plan path right after it,
    /// and TryHandleStartupModeAsync looks for it.
    /// </summary>
    public const string ApplySelfUpdateArgument = "--apply-self-update";
    /// <summary>
    /// The relaunched patcher gets this only when the plan's post action is LaunchClientViaPatcher.
    /// </summary>
    public const string LaunchClientArgument = "--launch-client";

    /// <summary>
    /// PrepareRuntimeDirectory copies only files with these extensions, matched case-insensitively.
    /// Path.GetExtension returns ".json" for names such as "Patcher.deps.json" and
    /// "Patcher.runtimeconfig.json", so those are copied too.
    /// </summary>
    private static readonly HashSet<string> RuntimeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe",
        ".dll",
        ".json"
    };

    /// <summary>
    /// Returns false when the apply argument is missing, has no value after it, or that value is
    /// blank, so normal startup can go on. Otherwise it runs the update and returns true even when
    /// the update failed, because failures are shown in a message box instead of being thrown.
    /// </summary>
    public static async Task<bool> TryHandleStartupModeAsync(string[] args)
    {
        if (!TryGetArgumentValue(args, ApplySelfUpdateArgument, out var planPath) || string.IsNullOrWhiteSpace(planPath))
        {
            return false;
        }

        try
        {
            await RunSelfUpdateAsync(planPath).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Nepodařilo se dokončit aktualizaci patcheru.\n\n" + ex.Message,
                "Aktualizace patcheru",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        return true;
    }

    /// <summary>
    /// Gathers full paths of the files the running process uses: the executable and assemblies with
    /// their sidecar files, plus the file behind every loaded module. The set ignores case, so
    /// duplicates collapse. A module whose file name can't be read is skipped, and if the module
    /// list can't be read at all, only the first group is returned.
    /// </summary>
    public static HashSet<string> GetCurrentProcessOwnedFilePaths()
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in EnumerateCurrentRuntimeFiles())
        {
            AddNormalizedIfExists(paths, path);
        }

        try
        {
            using var process = Process.GetCurrentProcess();
            // Loaded modules can include native libraries from outside the application folder.
            // PrepareRuntimeDirectory filters those out by location.
            foreach (ProcessModule module in process.Modules)
            {
                try
                {
                    AddNormalizedIfExists(paths, module.FileName);
                }
                catch
                {
                    // ignored
                }
            }
        }
        catch
        {
            // ignored
        }

        return paths;
    }

    /// <summary>
    /// Throws if no replacements are given, the running executable's path can't be found, the
    /// copied executable is missing, or the helper fails to start. It returns as soon as the helper
    /// has started and does not wait for it.
    /// </summary>
    public static void ScheduleSelfUpdate(
        string tempRoot,
        string statePath,
        string manifestVersion,
        IReadOnlyCollection<SelfUpdateReplacement> replacements,
        SelfUpdatePostAction postAction)
    {
        if (replacements == null || replacements.Count == 0)
        {
            throw new InvalidOperationException("Self-update byl vyžádán, ale nebyly předány žádné soubory k výměně.");
        }

        var currentExe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentExe) || !File.Exists(currentExe))
        {
            throw new InvalidOperationException("Nepodařilo se zjistit cestu ke spuštěnému patcheru.");
        }

        Directory.CreateDirectory(tempRoot);
        var runtimeDirectory = PrepareRuntimeDirectory(tempRoot, currentExe);

        // The plan file is named after the current process id, for example
        // "self-update-4242.json".
        var planPath = Path.Combine(tempRoot, $"self-update-{Environment.ProcessId}.json");
        // All paths are stored as full paths because the helper's working directory is the runtime
        // folder, and a relative path would resolve against it instead.
        var plan = new SelfUpdatePlan
        {
            ParentProcessId = Environment.ProcessId,
            ManifestVersion = manifestVersion,
            StatePath = statePath,
            PatcherExecutablePath = Path.GetFullPath(currentExe),
            PostAction = postAction,
            Replacements = replacements
                .Select(x => new SelfUpdateReplacement
                {
                    SourcePath = Path.GetFullPath(x.SourcePath),
                    TargetPath = Path.GetFullPath(x.TargetPath)
                })
                .ToList()
        };

        var json = JsonSerializer.Serialize(plan, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        File.WriteAllText(planPath, json);

        // The executable keeps the same relative location inside the runtime copy. For example,
        // with base directory C:\App\ and executable C:\App\Patcher.exe, the helper runs
        // runtimeRoot\Patcher.exe.
        var relativeExe = Path.GetRelativePath(AppContext.BaseDirectory, currentExe);
        var runtimeExe = Path.Combine(runtimeDirectory, relativeExe);
        if (!File.Exists(runtimeExe))
        {
            throw new FileNotFoundException("Nepodařilo se připravit pomocný self-updater.", runtimeExe);
        }

        // The plan path is wrapped in quotes so a path containing spaces arrives as one argument.
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = runtimeExe,
            Arguments = $"{ApplySelfUpdateArgument} \"{planPath}\"",
            WorkingDirectory = Path.GetDirectoryName(runtimeExe) ?? runtimeDirectory,
            UseShellExecute = true
        });

        if (process == null)
        {
            throw new InvalidOperationException("Nepodařilo se spustit pomocný self-updater.");
        }
    }

    /// <summary>
    /// The order of steps matters. The files are moved only after the parent has exited, since it
    /// may still hold them open. State is saved only after every replacement has succeeded, so a
    /// failed move leaves the recorded version and the plan file unchanged.
    /// </summary>
    private static async Task RunSelfUpdateAsync(string planPath)
    {
        if (!File.Exists(planPath))
        {
            throw new FileNotFoundException("Self-update plán nebyl nalezen.", planPath);
        }

        var json = await File.ReadAllTextAsync(planPath).ConfigureAwait(true);
        var plan = JsonSerializer.Deserialize<SelfUpdatePlan>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? throw new InvalidOperationException("Self-update plán je poškozený.");

        await WaitForParentExitAsync(plan.ParentProcessId).ConfigureAwait(true);

        foreach (var replacement in plan.Replacements)
        {
            await ReplaceFileWithRetriesAsync(replacement.SourcePath, replacement.TargetPath).ConfigureAwait(true);
        }

        // Only InstalledVersion and LastUpdateUtc are changed; every other loaded state value is
        // saved back as it was.
        var stateService = new LocalStateService(plan.StatePath);
        var state = stateService.Load();
        state.InstalledVersion = plan.ManifestVersion;
        state.LastUpdateUtc = DateTimeOffset.UtcNow;
        stateService.Save(state);

        // The plan is deleted before the relaunch, and a failed delete is ignored.
        TryDeleteFile(planPath);
        LaunchPostAction(plan);
    }

    /// <summary>
    /// A non-positive id skips the wait. Process.GetProcessById throws ArgumentException when no
    /// process has that id, which counts as already exited. The two-minute cancellation becomes a
    /// TimeoutException, which TryHandleStartupModeAsync then shows.
    /// </summary>
    private static async Task WaitForParentExitAsync(int parentProcessId)
    {
        if (parentProcessId <= 0)
        {
            return;
        }

        try
        {
            using var parent = Process.GetProcessById(parentProcessId);
            if (parent.HasExited)
            {
                return;
            }

            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            await parent.WaitForExitAsync(cts.Token).ConfigureAwait(true);
        }
        catch (ArgumentException)
        {
            // Parent process already exited.
        }
        catch (OperationCanceledException)
        {
            throw new TimeoutException("Původní proces patcheru se neukončil včas.");
        }
    }

    /// <summary>
    /// Moves the source file rather than copying it, so the source is used up, and it overwrites
    /// any existing target. It retries up to 120 times with 250 ms between tries, about 30 seconds,
    /// but only after IOException or UnauthorizedAccessException. Any other exception stops it at
    /// once. The last error becomes the inner exception.
    /// </summary>
    private static async Task ReplaceFileWithRetriesAsync(string sourcePath, string targetPath)
    {
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("Zdrojový soubor pro self-update nebyl nalezen.", sourcePath);
        }

        var targetDir = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrWhiteSpace(targetDir))
        {
            Directory.CreateDirectory(targetDir);
        }

        Exception? lastError = null;
        for (var attempt = 0; attempt < 120; attempt++)
        {
            try
            {
                // A read-only target would make the overwrite fail with
                // UnauthorizedAccessException on every attempt.
                TryClearReadOnly(targetPath);
                File.Move(sourcePath, targetPath, overwrite: true);
                return;
            }
            catch (IOException ex)
            {
                lastError = ex;
            }
            catch (UnauthorizedAccessException ex)
            {
                lastError = ex;
            }

            await Task.Delay(250).ConfigureAwait(true);
        }

        throw new IOException($"Nepodařilo se nahradit soubor '{Path.GetFileName(targetPath)}'.", lastError);
    }

    /// <summary>
    /// None starts nothing. RestartPatcher, and any value not listed, starts the patcher with no
    /// arguments, while LaunchClientViaPatcher passes LaunchClientArgument. By this point the state
    /// has already been saved, so a missing executable only causes an error message after a
    /// finished update.
    /// </summary>
    private static void LaunchPostAction(SelfUpdatePlan plan)
    {
        if (plan.PostAction == SelfUpdatePostAction.None)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(plan.PatcherExecutablePath) || !File.Exists(plan.PatcherExecutablePath))
        {
            throw new FileNotFoundException("Aktualizovaný patcher nebyl po self-updatu nalezen.", plan.PatcherExecutablePath);
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = plan.PatcherExecutablePath,
            WorkingDirectory = Path.GetDirectoryName(plan.PatcherExecutablePath) ?? AppContext.BaseDirectory,
            UseShellExecute = true,
            Arguments = plan.PostAction switch
            {
                SelfUpdatePostAction.RestartPatcher => string.Empty,
                SelfUpdatePostAction.LaunchClientViaPatcher => LaunchClientArgument,
                _ => string.Empty
            }
        };

        if (Process.Start(startInfo) == null)
        {
            throw new InvalidOperationException("Nepodařilo se spustit aktualizovaný patcher.");
        }
    }

    /// <summary>
    /// Builds a folder such as "_self_update_runtime_4242" that mirrors the relative layout of the
    /// owned files. Only files under AppContext.BaseDirectory with an extension in
    /// RuntimeExtensions are copied, and files already in the folder are overwritten. It throws if
    /// the patcher executable is not among the copies.
    /// </summary>
    private static string PrepareRuntimeDirectory(string tempRoot, string patcherExePath)
    {
        var runtimeRoot = Path.Combine(tempRoot, $"_self_update_runtime_{Environment.ProcessId}");
        Directory.CreateDirectory(runtimeRoot);

        var ownedFiles = GetCurrentProcessOwnedFilePaths()
            .Where(path => IsPathInside(AppContext.BaseDirectory, path))
            .Where(path => RuntimeExtensions.Contains(Path.GetExtension(path)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var source in ownedFiles)
        {
            var relative = Path.GetRelativePath(AppContext.BaseDirectory, source);
            var destination = Path.Combine(runtimeRoot, relative);
            var destinationDir = Path.GetDirectoryName(destination);
            if (!string.IsNullOrWhiteSpace(destinationDir))
            {
                Directory.CreateDirectory(destinationDir);
            }

            File.Copy(source, destination, overwrite: true);
        }

        var relativePatcher = Path.GetRelativePath(AppContext.BaseDirectory, patcherExePath);
        var copiedPatcher = Path.Combine(runtimeRoot, relativePatcher);
        if (!File.Exists(copiedPatcher))
        {
            throw new FileNotFoundException("Pomocný patcher EXE nebyl zkopírován do runtime adresáře.", copiedPatcher);
        }

        return runtimeRoot;
    }

    /// <summary>
    /// Starts from the process path and the locations of the executing and entry assemblies. Blank
    /// locations and missing files are skipped by AddIfExists. It then adds the sidecar files that
    /// exist next to each one: for C:\App\Patcher.exe it adds Patcher.dll, Patcher.deps.json and
    /// Patcher.runtimeconfig.json.
    /// </summary>
    private static IEnumerable<string> EnumerateCurrentRuntimeFiles()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddIfExists(Environment.ProcessPath);
        AddIfExists(Assembly.GetExecutingAssembly().Location);
        AddIfExists(Assembly.GetEntryAssembly()?.Location);

        // The loop walks a snapshot because AddIfExists adds to seen while it runs, and changing a
        // HashSet during enumeration throws. Files added during the loop are not expanded again.
        foreach (var path in seen.ToArray())
        {
            if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                var dir = Path.GetDirectoryName(path) ?? AppContext.BaseDirectory;
                var baseName = Path.GetFileNameWithoutExtension(path);
                AddIfExists(Path.Combine(dir, baseName + ".dll"));
                AddIfExists(Path.Combine(dir, baseName + ".deps.json"));
                AddIfExists(Path.Combine(dir, baseName + ".runtimeconfig.json"));
            }
            else if (path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                // Path.ChangeExtension turns Patcher.dll into Patcher.deps.json and
                // Patcher.runtimeconfig.json.
                AddIfExists(Path.ChangeExtension(path, ".deps.json"));
                AddIfExists(Path.ChangeExtension(path, ".runtimeconfig.json"));
            }
        }

        return seen;

        void AddIfExists(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            seen.Add(Path.GetFullPath(path));
        }
    }

    /// <summary>
    /// The name is matched case-insensitively and the value is the argument right after it, with
    /// the first match winning. For example, ["--apply-self-update", "C:\t\plan.json"] yields the
    /// path. If the name is the last argument, the method returns false with a null value.
    /// </summary>
    private static bool TryGetArgumentValue(string[] args, string argumentName, out string? value)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (!string.Equals(args[i], argumentName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (i + 1 >= args.Length)
            {
                break;
            }

            value = args[i + 1];
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// A candidate counts as outside when its path relative to the root is "..", starts with ".."
    /// plus a separator, or is still rooted, which happens on a different drive. Equal paths give
    /// "." and count as inside.
    /// </summary>
    private static bool IsPathInside(string rootPath, string candidatePath)
    {
        var rootFull = Path.GetFullPath(rootPath);
        var candidateFull = Path.GetFullPath(candidatePath);
        var relative = Path.GetRelativePath(rootFull, candidateFull);
        return !relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
            && !string.Equals(relative, "..", StringComparison.Ordinal)
            && !Path.IsPathRooted(relative);
    }

    private static void AddNormalizedIfExists(HashSet<string> set, string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        set.Add(Path.GetFullPath(path));
    }

    /// <summary>
    /// Errors are ignored here; if the attribute really blocks the write, the move attempt that
    /// follows reports it.
    /// </summary>
    private static void TryClearReadOnly(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            var attrs = File.GetAttributes(path);
            if (attrs.HasFlag(FileAttributes.ReadOnly))
            {
                File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
            }
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Deleting is best effort, and any failure is ignored.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // ignored
        }
    }
}
