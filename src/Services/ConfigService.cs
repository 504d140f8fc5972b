using System.IO;
using System.Text.Json;
using CalraDex.Models;

namespace CalraDex.Services;

/// <summary>
/// Reads patcher.config.json; keys that are absent keep PatcherConfig's defaults.
/// </summary>
public sealed class ConfigService
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly string _configPath;

    public ConfigService(string configPath)
    {
        _configPath = configPath;
    }

    /// <summary>
    /// A missing file is created with the defaults, so there is a file to edit after the first start.
    /// </summary>
    public PatcherConfig LoadOrCreateDefault()
    {
        if (!File.Exists(_configPath))
        {
            var defaults = new PatcherConfig();
            File.WriteAllText(_configPath, JsonSerializer.Serialize(defaults, Options));
            return defaults;
        }

        return JsonSerializer.Deserialize<PatcherConfig>(File.ReadAllText(_configPath), Options) ?? new PatcherConfig();
    }
}
