// Stand-in for Avalonia.Preferences (Sandreas.Avalonia.Preferences, not served here): string
// values kept in one small JSON file in the user's application-data folder.
using System.Text.Json;

namespace Avalonia.Preferences;

public interface IPreferences
{
    string? Get(string key, string? defaultValue);
    void Set(string key, string? value);
}

public class Preferences : IPreferences
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "Avalonia.Preferences",
        "preferences.json");

    public string? Get(string key, string? defaultValue)
        => load().TryGetValue(key, out var value) ? value : defaultValue;

    public void Set(string key, string? value)
    {
        var values = load();
        values[key] = value;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(values));
    }

    private Dictionary<string, string?> load()
        => File.Exists(_path) ? JsonSerializer.Deserialize<Dictionary<string, string?>>(File.ReadAllText(_path)) ?? new() : new();
}
