/*
 * Brings a game directory in line with the server manifest during one call of CheckAndUpdateAsync.
 * The method fetches the manifest and checks each listed file by existence, size and, when needed,
 * SHA-256. Each mismatch is downloaded into a temp file named by its hash, verified with one retry
 * allowed, backed up and then moved into place. Files the running patcher itself holds are not
 * moved; they are collected and handed to SelfUpdateService, and that run ends without saving
 * state. In every other case the installed version is saved and the temp folder removed. Every
 * manifest path passes through CombineInside, which rejects paths that leave the base directory.
 */
using System.IO;
using CalraDex.Models;

namespace CalraDex.Services;

/// <summary>
/// Chosen per call; it decides how the scan confirms an existing file whose size already matches
/// the manifest.
/// </summary>
public enum UpdateMode
{
    /// <summary>Size check; after a version change, files up to 64 MiB are also hashed.</summary>
    Fast,
    /// <summary>Always compute SHA256 for every file.</summary>
    Full
}

/// <summary>
/// Holds no per-run state in fields. Each call builds its own lists and counters, while the
/// ManifestClient and DownloadService share one clamped timeout.
/// </summary>
public sealed class UpdaterEngine
{
    public UpdaterEngine(string gameDir, PatcherConfig cfg, LocalStateService stateService)
    {
        _gameDir = gameDir;
        _cfg = cfg;
        _stateService = stateService;
        // For example, a configured value of 2 becomes 3 seconds and a value of 90 becomes 60.
        var timeout = TimeSpan.FromSeconds(Math.Clamp(cfg.NetworkTimeoutSeconds, 3, 60));
        _manifestClient = new ManifestClient(timeout);
        _downloadService = new DownloadService(timeout);
    }

    private readonly string _gameDir;
    private readonly PatcherConfig _cfg;
    private readonly LocalStateService _stateService;
    private readonly ManifestClient _manifestClient;
    private readonly DownloadService _downloadService;

    /// <summary>
    /// 64 MiB is 67,108,864 bytes. Because the scan compares with &lt;=, a file of exactly this
    /// size is still hashed after a version change.
    /// </summary>
    private const long FastHashThreshold = 64L * 1024L * 1024L;

    /// <summary>
    /// Returns early in three cases: with ServerReachable false when the manifest fetch fails, with
    /// nothing updated when every file matches, or with SelfUpdateScheduled true. Only a run that
    /// reaches the end saves the new version into state. The pause token is checked between files
    /// and passed into hashing and downloads.
    /// </summary>
    public async Task<UpdateOutcome> CheckAndUpdateAsync(
        UpdateMode mode,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct,
        Func<long>? maxBytesPerSecondProvider = null,
        PauseToken pauseToken = default,
        SelfUpdatePostAction selfUpdatePostAction = SelfUpdatePostAction.RestartPatcher)
    {
        // A failed manifest fetch is reported through the outcome, not thrown. Cancellation, and
        // later failures such as hash mismatch or IO errors, do propagate.
        var outcome = new UpdateOutcome();

        PatchManifest manifest;
        try
        {
            progress?.Report(new UpdateProgress { Stage = "Stahuji manifest…" });
            manifest = await _manifestClient.GetManifestAsync(_cfg, ct).ConfigureAwait(false);
            outcome.Manifest = manifest;
            outcome.ServerReachable = true;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            outcome.ServerReachable = false;
            outcome.Error = ex.Message;
            return outcome;
        }

        // State is loaded only after the manifest arrives; its version alone decides whether a
        // version change took place.
        var state = _stateService.Load();
        var installedVersion = state.InstalledVersion;

        var needHash = mode == UpdateMode.Full;
        // For example, installed "1.2.0" against manifest "1.2.1" gives true, while "1.2.0"
        // against "1.2.0" gives false. The default "unknown" counts as a change unless the
        // manifest version also reads "unknown".
        var needsFullRescan = !string.Equals(installedVersion, manifest.Version, StringComparison.OrdinalIgnoreCase);

        var filesToUpdate = new List<PatchFile>();
        progress?.Report(new UpdateProgress { Stage = "Kontroluji soubory…" });

        var filesDone = 0;
        foreach (var f in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            await pauseToken.WaitWhilePausedAsync(ct).ConfigureAwait(false);
            // An entry whose path escapes the game directory throws here and aborts the whole
            // scan.
            var path = CombineInside(_gameDir, f.Path);
            var exists = File.Exists(path);

            if (!exists)
            {
                filesToUpdate.Add(f);
            }
            else
            {
                var fi = new FileInfo(path);
                // Example in Fast mode: when the version is unchanged, a 10 MB file whose length
                // matches is kept without hashing. After a version change the same file is hashed,
                // but a 100 MB file is hashed only in Full mode.
                if (f.Size > 0 && fi.Length != f.Size)
                {
                    filesToUpdate.Add(f);
                }
                else if (needHash || (needsFullRescan && fi.Length <= FastHashThreshold))
                {
                    // Fast default: no hash when size matches and we already know the version.
                    // Small files after a version bump are spot-checked by hash.
                    var hash = await Hashing.Sha256FileAsync(path, ct, pauseToken).ConfigureAwait(false);
                    // The comparison ignores case, so upper- and lower-case hex in the manifest
                    // both match.
                    if (!hash.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        filesToUpdate.Add(f);
                    }
                }
            }

            // Counts every entry, whether it was queued or kept.
            filesDone++;
            progress?.Report(new UpdateProgress
            {
                Stage = "Kontroluji soubory…",
                CurrentFile = f.Path,
                FilesDone = filesDone,
                FilesTotal = manifest.Files.Count
            });
        }

        // Returning here also leaves InstalledVersion as it was. While it differs from the
        // manifest, each Fast run hashes files up to the threshold again.
        if (filesToUpdate.Count == 0)
        {
            // LastUpdateUtc is left untouched when nothing differs.
            progress?.Report(new UpdateProgress { Stage = "Vše je aktuální." });
            return outcome;
        }

        // The temp folder is shared between runs and removed only after a complete update, so
        // partial .download files remain for the next attempt. Backups get a new folder per run,
        // named by local time to the second.
        var tempRoot = Path.Combine(_gameDir, "_patcher_temp");
        var backupRoot = Path.Combine(_gameDir, "_patcher_backup", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        Directory.CreateDirectory(tempRoot);
        Directory.CreateDirectory(backupRoot);

        // Entries with no positive size add nothing; for example, sizes 100, 0 and 50 give a total
        // of 150.
        var bytesTotal = filesToUpdate.Sum(x => Math.Max(0L, x.Size));
        var bytesDoneTotal = 0L;
        // Targets found here are not overwritten in place but deferred to the self-update step.
        var selfUpdateOwnedPaths = SelfUpdateService.GetCurrentProcessOwnedFilePaths();
        var deferredSelfUpdateReplacements = new List<SelfUpdateReplacement>();

        // Reset again whenever bytesDoneTotal jumps, as with a starting offset or a discarded
        // retry, so the jump is not read as transfer speed.
        var overallSpeed = new SpeedEstimator(TimeSpan.FromSeconds(2));
        overallSpeed.Reset(0);

        var fileIndex = 0;
        foreach (var f in filesToUpdate)
        {
            ct.ThrowIfCancellationRequested();
            await pauseToken.WaitWhilePausedAsync(ct).ConfigureAwait(false);
            fileIndex++;

            // The keep path is worked out first so that cleanup deletes the file's other temp
            // files but never this one.
            var tempPath = GetTempDownloadPath(tempRoot, f);
            CleanupOldTempDownloadsForFile(tempRoot, f, tempPath);
            var targetPath = CombineInside(_gameDir, f.Path);

            var fileBytesTotal = Math.Max(0L, f.Size);
            var fileBytesDone = 0L;
            var downloadStage = $"Stahuji {fileIndex}/{filesToUpdate.Count}…";

            // Throttle: avoid flooding the UI/log with one event per write-chunk during fast downloads.
            var reportSw = System.Diagnostics.Stopwatch.StartNew();
            // Starting far in the past means the 150 ms gate cannot suppress the first report.
            long lastReportMs = -10_000;
            void Report(bool force = false)
            {
                var ms = reportSw.ElapsedMilliseconds;
                // For example, with calls at 0, 100 and 160 ms, the first is sent, the second is
                // skipped and the third is sent.
                if (!force && ms - lastReportMs < 150) return;
                lastReportMs = ms;

                // The speed estimator receives the running total only on reports that pass the
                // gate; bytes from skipped chunks are still included at the next one.
                var speed = overallSpeed.Update(bytesDoneTotal);

                TimeSpan? overallEta = null;
                TimeSpan? fileEta = null;
                // ETAs appear only above 1 byte per second. Both use the overall speed; for
                // example, 30 MB left at 3 MB/s gives 10 seconds.
                if (speed > 1.0)
                {
                    var remainingOverall = bytesTotal - bytesDoneTotal;
                    if (remainingOverall > 0) overallEta = TimeSpan.FromSeconds(remainingOverall / speed);

                    var remainingFile = fileBytesTotal - fileBytesDone;
                    if (remainingFile > 0) fileEta = TimeSpan.FromSeconds(remainingFile / speed);
                }

                // FilesDone counts only the files completed before this one.
                progress?.Report(new UpdateProgress
                {
                    Stage = downloadStage,
                    CurrentFile = f.Path,
                    FilesDone = fileIndex - 1,
                    FilesTotal = filesToUpdate.Count,
                    BytesDone = bytesDoneTotal,
                    BytesTotal = bytesTotal,
                    CurrentFileBytesDone = fileBytesDone,
                    CurrentFileBytesTotal = fileBytesTotal,
                    CurrentSpeedBytesPerSecond = speed,
                    CurrentFileEta = fileEta,
                    OverallEta = overallEta
                });
            }
            Report(force: true);

            // Not throttled, and it reports zero speed and no ETA, because no bytes are moving
            // while a hash runs.
            void HashReport(string stage)
            {
                progress?.Report(new UpdateProgress
                {
                    Stage = stage,
                    CurrentFile = f.Path,
                    FilesDone = fileIndex - 1,
                    FilesTotal = filesToUpdate.Count,
                    BytesDone = bytesDoneTotal,
                    BytesTotal = bytesTotal,
                    CurrentFileBytesDone = fileBytesDone,
                    CurrentFileBytesTotal = fileBytesTotal,
                    CurrentSpeedBytesPerSecond = 0,
                    CurrentFileEta = null,
                    OverallEta = null
                });
            }

            // Attempt 0 is the first download and attempt 1 its single retry; a second hash
            // mismatch throws.
            var downloadAttempt = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                await pauseToken.WaitWhilePausedAsync(ct).ConfigureAwait(false);
                var downloadUrl = BuildDownloadUrl(manifest, f, downloadAttempt);
                // Reset for each attempt, so every attempt applies its starting offset once.
                var startingOffsetResolved = 0;
                // Runs on the download's own thread, in order, so the counters see every chunk once.
                var progressCallback = new InlineProgress<long>(delta =>
                {
                    fileBytesDone += delta;
                    bytesDoneTotal += delta;
                    Report();
                });

                void OnStartingOffsetAvailable(long offset)
                {
                    // Only the first call per attempt takes effect; a repeated call would count
                    // the offset into bytesDoneTotal twice.
                    if (Interlocked.Exchange(ref startingOffsetResolved, 1) == 1) return;
                    // Bytes already on disk count as done; for example, a 40 MB offset on a 100 MB
                    // file starts that file at 40%.
                    fileBytesDone = offset;
                    bytesDoneTotal += offset;
                    overallSpeed.Reset(bytesDoneTotal);
                    Report(force: true);
                }

                await _downloadService.DownloadToFileAsync(
                    downloadUrl,
                    tempPath,
                    expectedSize: f.Size,
                    progress: progressCallback,
                    ct: ct,
                    maxBytesPerSecondProvider: maxBytesPerSecondProvider,
                    pauseToken: pauseToken,
                    onStartingOffsetAvailable: OnStartingOffsetAvailable).ConfigureAwait(false);

                // The hash is checked on the temp file before anything in the game directory
                // changes.
                HashReport("Ověřuji soubor…");
                var actualHash = await Hashing.Sha256FileAsync(tempPath, ct, pauseToken).ConfigureAwait(false);
                if (actualHash.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                // Files moved in earlier iterations stay replaced, and state is not saved.
                if (downloadAttempt >= 1)
                {
                    TryDeleteFile(tempPath);
                    throw new IOException(
                        $"SHA256 nesouhlasí pro {f.Path}. Server pravděpodobně vrací jiný obsah, než ukazuje manifest.");
                }

                // Discard the bytes counted for the failed attempt before retrying.
                if (fileBytesDone > 0)
                {
                    // For example, a total of 150 MB that includes 40 MB from this file drops back
                    // to 110 MB, and the file count restarts at 0.
                    bytesDoneTotal = Math.Max(0L, bytesDoneTotal - fileBytesDone);
                    fileBytesDone = 0;
                    overallSpeed.Reset(bytesDoneTotal);
                }

                HashReport("SHA nesouhlasí – opakuji stažení…");
                // The temp file is deleted so that the retry downloads from scratch instead of
                // continuing from the mismatched bytes; the new URL also carries _retry.
                TryDeleteFile(tempPath);
                downloadAttempt++;
                Report(force: true);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

            if (File.Exists(targetPath))
            {
                // The backup mirrors the relative path inside this run's backup folder. A failed
                // copy is ignored and does not stop the replacement.
                var backupPath = CombineInside(backupRoot, f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                try { File.Copy(targetPath, backupPath, overwrite: true); } catch { }
            }

            // Clearing ReadOnly lets the overwriting move replace the file. Errors here are
            // ignored, so any real problem surfaces at the move.
            try
            {
                if (File.Exists(targetPath))
                {
                    var attrs = File.GetAttributes(targetPath);
                    if (attrs.HasFlag(FileAttributes.ReadOnly))
                        File.SetAttributes(targetPath, attrs & ~FileAttributes.ReadOnly);
                }
            }
            catch { }

            // The target is compared as a full path against the paths the running process holds.
            var normalizedTargetPath = NormalizeFullPath(targetPath);
            // The temp file stays where it is as the replacement source. The entry is counted as
            // updated even though the target has not changed yet.
            if (selfUpdateOwnedPaths.Contains(normalizedTargetPath))
            {
                deferredSelfUpdateReplacements.Add(new SelfUpdateReplacement
                {
                    SourcePath = tempPath,
                    TargetPath = targetPath
                });
                outcome.UpdatedFiles.Add(f.Path);
                outcome.UpdatedAnything = true;

                // With an unknown size the per-file counter keeps whatever was downloaded.
                if (fileBytesTotal > 0)
                {
                    fileBytesDone = fileBytesTotal;
                }

                progress?.Report(new UpdateProgress
                {
                    Stage = "Připravuji restart patcheru…",
                    CurrentFile = f.Path,
                    FilesDone = fileIndex,
                    FilesTotal = filesToUpdate.Count,
                    BytesDone = bytesDoneTotal,
                    BytesTotal = bytesTotal,
                    CurrentFileBytesDone = fileBytesDone,
                    CurrentFileBytesTotal = fileBytesTotal,
                    CurrentSpeedBytesPerSecond = 0,
                    CurrentFileEta = null,
                    OverallEta = null
                });
            }
            else
            {
                // Temp and target both lie under the game directory, and overwrite replaces any
                // existing file in one call.
                File.Move(tempPath, targetPath, overwrite: true);
                outcome.UpdatedFiles.Add(f.Path);
                outcome.UpdatedAnything = true;

                if (fileBytesTotal > 0)
                {
                    fileBytesDone = fileBytesTotal;
                }

                progress?.Report(new UpdateProgress
                {
                    Stage = "Aplikuji aktualizaci…",
                    CurrentFile = f.Path,
                    FilesDone = fileIndex,
                    FilesTotal = filesToUpdate.Count,
                    BytesDone = bytesDoneTotal,
                    BytesTotal = bytesTotal,
                    CurrentFileBytesDone = fileBytesDone,
                    CurrentFileBytesTotal = fileBytesTotal,
                    CurrentSpeedBytesPerSecond = 0,
                    CurrentFileEta = null,
                    OverallEta = null
                });
            }
        }

        // This branch returns before state is saved and before the temp folder is deleted, because
        // the deferred sources live in tempRoot. The state path and version are passed on instead.
        if (deferredSelfUpdateReplacements.Count > 0)
        {
            progress?.Report(new UpdateProgress
            {
                Stage = "Dokončuji aktualizaci patcheru…",
                FilesDone = filesToUpdate.Count,
                FilesTotal = filesToUpdate.Count,
                BytesDone = bytesDoneTotal,
                BytesTotal = bytesTotal
            });

            SelfUpdateService.ScheduleSelfUpdate(
                tempRoot,
                _stateService.StatePath,
                manifest.Version,
                deferredSelfUpdateReplacements,
                selfUpdatePostAction);

            outcome.SelfUpdateScheduled = true;
            return outcome;
        }

        // Only a run with no deferred files records the version and time. Backups from the run are
        // kept.
        state.InstalledVersion = manifest.Version;
        state.LastUpdateUtc = DateTimeOffset.UtcNow;
        _stateService.Save(state);

        try
        {
            // A failed delete is ignored and leftovers remain in the temp folder.
            if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, recursive: true);
        }
        catch { }

        return outcome;
    }

    /// <summary>
    /// Called once per attempt. The hash parameter takes priority over the version, and a file with
    /// neither gets only the URL that MakeUrl builds.
    /// </summary>
    private string BuildDownloadUrl(PatchManifest manifest, PatchFile file, int attempt)
    {
        // Cache-bust by content hash (or by version without a hash); retries get a unique query value.
        var url = ManifestClient.MakeUrl(_cfg.ServerBaseUrl, file.Url);
        if (!string.IsNullOrWhiteSpace(file.Sha256))
        {
            url = ManifestClient.AppendQueryParameter(url, "sha256", file.Sha256);
        }
        else if (!string.IsNullOrWhiteSpace(manifest.Version))
        {
            url = ManifestClient.AppendQueryParameter(url, "v", manifest.Version);
        }

        if (attempt > 0)
        {
            url = ManifestClient.AppendQueryParameter(url, "_retry", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
        }

        return url;
    }

    /// <summary>
    /// For example, "data/maps/a.pak" with hash "AB12" becomes
    /// tempRoot/data/maps/a.pak.ab12.download, and a file without a hash becomes
    /// a.pak.unknown.download.
    /// </summary>
    private static string GetTempDownloadPath(string tempRoot, PatchFile file)
    {
        // Each SHA gets its own partial file, so a partial download of old content is never reused for new content.
        var relative = NormalizeRelativePath(file.Path);
        var relDir = Path.GetDirectoryName(relative);
        var fileName = Path.GetFileName(relative);
        // The temp subfolder is also checked so that it stays inside tempRoot.
        var tempDir = string.IsNullOrWhiteSpace(relDir)
            ? tempRoot
            : CombineInside(tempRoot, relDir);

        var hash = string.IsNullOrWhiteSpace(file.Sha256) ? "unknown" : file.Sha256.ToLowerInvariant();
        return Path.Combine(tempDir, fileName + "." + hash + ".download");
    }

    /// <summary>
    /// For a.pak keeping a.pak.ab12.download, this deletes a.pak.download and other matches such as
    /// a.pak.cd34.download.
    /// </summary>
    private static void CleanupOldTempDownloadsForFile(string tempRoot, PatchFile file, string keepPath)
    {
        try
        {
            var relative = NormalizeRelativePath(file.Path);
            var relDir = Path.GetDirectoryName(relative);
            var fileName = Path.GetFileName(relative);
            var tempDir = string.IsNullOrWhiteSpace(relDir)
                ? tempRoot
                : CombineInside(tempRoot, relDir);

            if (!Directory.Exists(tempDir)) return;

            var legacyPath = Path.Combine(tempDir, fileName + ".download");
            if (!string.Equals(legacyPath, keepPath, StringComparison.OrdinalIgnoreCase) && File.Exists(legacyPath))
            {
                TryDeleteFile(legacyPath);
            }

            foreach (var path in Directory.EnumerateFiles(tempDir, fileName + ".*.download"))
            {
                if (string.Equals(path, keepPath, StringComparison.OrdinalIgnoreCase)) continue;
                TryDeleteFile(path);
            }
        }
        catch
        {
            // Cleanup only; a locked old temp file must not block a fresh update.
        }
    }

    /// <summary>
    /// Converts only forward slashes; backslashes pass through unchanged.
    /// </summary>
    private static string NormalizeRelativePath(string relativePath)
    {
        return relativePath.Replace('/', Path.DirectorySeparatorChar);
    }

    private static string NormalizeFullPath(string path)
    {
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// For example, base "C:\Game" with "..\x.dll" resolves to "C:\x.dll", which fails the prefix
    /// test and throws. The added trailing separator stops "C:\GameOther" from matching. The
    /// combined path, not the full one, is returned.
    /// </summary>
    private static string CombineInside(string baseDir, string relativePath)
    {
        var combined = Path.Combine(baseDir, NormalizeRelativePath(relativePath));
        // An empty base is checked against the current directory.
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        var rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(combined);
        if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException($"Cesta {relativePath} míří mimo složku hry.");
        }
        return combined;
    }

    /// <summary>
    /// Calls the handler directly inside Report with no context capture, unlike Progress&lt;T&gt;,
    /// so the counters change before the next chunk is reported.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> handler) : IProgress<T>
    {
        public void Report(T value) => handler(value);
    }

    /// <summary>
    /// Does nothing when the file is missing and ignores every delete error.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }
}
