/*
 * Computes a file's SHA-256 by feeding an incremental hash with one-megabyte reads until the
 * stream ends, and returns it as lower-case hex. The pause token is awaited before each read, so a
 * long hash can be held or cancelled between chunks.
 */
using System.IO;
using System.Security.Cryptography;

namespace CalraDex.Services;

public static class Hashing
{
    /// <summary>
    /// Returns the SHA-256 of the file as lower-case hex; a pause holds the reading between chunks.
    /// </summary>
    public static async Task<string> Sha256FileAsync(string path, CancellationToken ct, PauseToken pauseToken = default)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var buffer = new byte[1024 * 1024];
        while (true)
        {
            // Because the wait comes before the read, a pause takes effect at most one chunk late.
            await pauseToken.WaitWhilePausedAsync(ct).ConfigureAwait(false);
            var read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            sha.AppendData(buffer, 0, read);
        }

        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
    }
}
