/*
 * JSON record of the installed manifest version and the time files were last updated.
 */
using System.Text.Json.Serialization;

namespace CalraDex.Models;

public sealed class LocalState
{
    [JsonPropertyName("installedVersion")]
    public string InstalledVersion { get; set; } = "unknown";

    [JsonPropertyName("lastUpdateUtc")]
    public DateTimeOffset? LastUpdateUtc { get; set; }
}
