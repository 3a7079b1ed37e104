/*
 * Stores three worker settings in one JSON file and exposes each as a property that reads the file
 * on every get and rewrites the whole file on every set. A setter loads the current settings,
 * replaces one field in a record copy and saves, so the other fields survive. No value is cached,
 * so edits made to the file elsewhere show up on the next read.
 */
using System.Text.Json;

namespace Argan.Core;

/// <summary>
/// Persisted worker settings (backend URL, dev mode, user email), stored by default
/// at %APPDATA%\Argan\settings.json.
/// </summary>
public sealed class WorkerConfig
{
    public static readonly Uri DefaultBackendUrl = new("https://qa-backend.example");
    private readonly string _path;

    public WorkerConfig(string? settingsPath = null)
    {
        // Without an explicit path the file lives under the user's roaming application data
        // folder.
        _path = settingsPath
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Argan", "settings.json");
    }

    private Settings Load()
    {
        // A missing, unreadable or malformed file, or one holding JSON null, yields defaults: no
        // URL, dev mode off, no email.
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(_path), ArganJson.Options)
                    ?? new Settings(null, false, null);
        }
        catch { /* corrupt file: fall back to defaults */ }
        return new Settings(null, false, null);
    }

    private void Save(Settings s)
    {
        // Creates the settings folder on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(s, ArganJson.Options));
    }

    public Uri BackendUrl
    {
        // A stored value that is absent or not an absolute URI falls back to DefaultBackendUrl.
        get => Uri.TryCreate(Load().BackendUrl, UriKind.Absolute, out var u) ? u : DefaultBackendUrl;
        set => Save(Load() with { BackendUrl = value.AbsoluteUri });
    }

    public bool DevMode
    {
        get => Load().DevMode;
        set => Save(Load() with { DevMode = value });
    }

    public string? UserEmail
    {
        get => Load().UserEmail;
        set => Save(Load() with { UserEmail = value });
    }

    private sealed record Settings(string? BackendUrl, bool DevMode, string? UserEmail = null);
}
