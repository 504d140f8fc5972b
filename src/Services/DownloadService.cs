using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace CalraDex.Services;

/// <summary>
/// Streams a url to a file, resuming a partial file with an HTTP Range request.
/// </summary>
public sealed class DownloadService
{
    private readonly HttpClient _http;

    public DownloadService(TimeSpan timeout)
    {
        _http = new HttpClient { Timeout = timeout };
    }

    /// <summary>
    /// onStartingOffsetAvailable gets the bytes kept from the partial file: its length after a 206
    /// or a 416 (already whole), 0 after a 200. progress gets the size of each chunk written.
    /// maxBytesPerSecondProvider is read before every chunk; 0 means unlimited.
    /// </summary>
    public async Task DownloadToFileAsync(
        string url,
        string path,
        long expectedSize,
        IProgress<long>? progress,
        CancellationToken ct,
        Func<long>? maxBytesPerSecondProvider = null,
        PauseToken pauseToken = default,
        Action<long>? onStartingOffsetAvailable = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var existing = File.Exists(path) ? new FileInfo(path).Length : 0L;

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0)
        {
            request.Headers.Range = new RangeHeaderValue(existing, null);
        }

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (existing > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            onStartingOffsetAvailable?.Invoke(existing);
            return;
        }

        response.EnsureSuccessStatusCode();
        var resumed = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        onStartingOffsetAvailable?.Invoke(resumed ? existing : 0L);

        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var target = new FileStream(path, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);

        var buffer = new byte[81920];
        // The limit is enforced over windows of about a second, restarted when the limit changes
        // or the window is over, so time spent paused is never made up with a burst.
        var window = Stopwatch.StartNew();
        var windowBytes = 0L;
        var windowLimit = 0L;
        while (true)
        {
            await pauseToken.WaitWhilePausedAsync(ct).ConfigureAwait(false);
            var limit = maxBytesPerSecondProvider?.Invoke() ?? 0L;
            if (limit != windowLimit || window.Elapsed > TimeSpan.FromSeconds(1))
            {
                windowLimit = limit;
                windowBytes = 0;
                window.Restart();
            }

            var chunk = limit > 0 ? (int)Math.Min(buffer.Length, limit) : buffer.Length;
            var read = await source.ReadAsync(buffer.AsMemory(0, chunk), ct).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            progress?.Report(read);

            if (limit > 0)
            {
                windowBytes += read;
                var wait = TimeSpan.FromSeconds(windowBytes / (double)limit) - window.Elapsed;
                if (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait, ct).ConfigureAwait(false);
                }
            }
        }
    }
}
