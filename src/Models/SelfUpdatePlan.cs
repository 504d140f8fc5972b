/*
 * JSON shape for a deferred patcher self-update. It pairs each target path with the downloaded
 * file meant to replace it and carries the manifest version, the state path and an action for
 * afterwards. These are the same values UpdaterEngine passes to
 * SelfUpdateService.ScheduleSelfUpdate.
 */
using System.Text.Json.Serialization;

namespace CalraDex.Models;

/// <summary>
/// The converter writes the member name, such as "RestartPatcher", rather than its number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SelfUpdatePostAction
{
    None,
    RestartPatcher,
    LaunchClientViaPatcher
}

public sealed class SelfUpdatePlan
{
    [JsonPropertyName("parentProcessId")]
    public int ParentProcessId { get; set; }

    [JsonPropertyName("manifestVersion")]
    public string ManifestVersion { get; set; } = "";

    [JsonPropertyName("statePath")]
    public string StatePath { get; set; } = "";

    [JsonPropertyName("patcherExecutablePath")]
    public string PatcherExecutablePath { get; set; } = "";

    /// <summary>
    /// Matches the default post action in UpdaterEngine.CheckAndUpdateAsync.
    /// </summary>
    [JsonPropertyName("postAction")]
    public SelfUpdatePostAction PostAction { get; set; } = SelfUpdatePostAction.RestartPatcher;

    [JsonPropertyName("replacements")]
    public List<SelfUpdateReplacement> Replacements { get; set; } = new();
}

public sealed class SelfUpdateReplacement
{
    [JsonPropertyName("sourcePath")]
    public string SourcePath { get; set; } = "";

    [JsonPropertyName("targetPath")]
    public string TargetPath { get; set; } = "";
}
