/*
 * JSON shape of the server's patch manifest: a version string plus one entry per game file, giving
 * its relative path, expected byte size, SHA-256 hex and download URL. The updater checks each
 * entry against the local file and downloads the entries that differ.
 */
using System.Text.Json.Serialization;

namespace CalraDex.Models;

public sealed class PatchManifest
{
    [JsonPropertyName("schema")]
    public int Schema { get; set; } = 1;

    [JsonPropertyName("game")]
    public string? Game { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; } = "0.0.0";

    [JsonPropertyName("publishedUtc")]
    public DateTimeOffset? PublishedUtc { get; set; }

    [JsonPropertyName("news")]
    public string? News { get; set; }

    [JsonPropertyName("signature")]
    public string? SignatureBase64 { get; set; }

    [JsonPropertyName("files")]
    public List<PatchFile> Files { get; set; } = new();
}

public sealed class PatchFile
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    /// <summary>
    /// A value of zero or less turns off the size comparison during the scan and adds nothing to
    /// the byte totals.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";
}
