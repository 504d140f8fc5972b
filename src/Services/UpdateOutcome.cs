/*
 * Result of one update run: whether the server answered, what changed, the manifest, any error,
 * and the updated files.
 */
using CalraDex.Models;

namespace CalraDex.Services;

public sealed class UpdateOutcome
{
    public bool ServerReachable { get; set; }
    public bool UpdatedAnything { get; set; }
    public bool SelfUpdateScheduled { get; set; }
    public PatchManifest? Manifest { get; set; }
    public string? Error { get; set; }
    public List<string> UpdatedFiles { get; set; } = new();
}
