using System.IO;
using System.Text.Json;
using CalraDex.Models;

namespace CalraDex.Services;

/// <summary>
/// Keeps the installed version in patcher.state.json. A missing or unreadable file reads as a new
/// state, so the next check rescans.
/// </summary>
public sealed class LocalStateService
{
    public LocalStateService(string statePath)
    {
        StatePath = statePath;
    }

    public string StatePath { get; }

    public LocalState Load()
    {
        try
        {
            if (!File.Exists(StatePath))
            {
                return new LocalState();
            }

            return JsonSerializer.Deserialize<LocalState>(File.ReadAllText(StatePath)) ?? new LocalState();
        }
        catch
        {
            return new LocalState();
        }
    }

    public void Save(LocalState state)
    {
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state, new JsonSerializerOptions
        {
            WriteIndented = true
        }));
    }
}
