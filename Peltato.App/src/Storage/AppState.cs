/*
 * Holds two first-run flags and saves them as indented JSON under the user's local application
 * data folder. Load falls back to defaults when the file is missing, holds JSON null or can't be
 * read. It also records the path it used, so Save writes back to the same file. Errors are
 * swallowed in both directions.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peltato.App.Storage;

/// <summary>
/// Peltato.App's own tiny UI-state file. Only tracks purely presentational state — whether the
/// first-run tray welcome balloon and the first-run welcome window have been shown, so users
/// only get each once.
/// </summary>
public sealed class AppState
{
    /// <summary>True once the first-run tray welcome balloon has been shown.</summary>
    [JsonPropertyName("trayWelcomeShown")]
    public bool TrayWelcomeShown { get; set; }

    /// <summary>True once the first-run welcome window has been shown.</summary>
    [JsonPropertyName("welcomeWindowShown")]
    public bool WelcomeWindowShown { get; set; }

    private static string DefaultPath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peltato");
        // CreateDirectory does nothing when the folder already exists, and it makes sure Save can
        // write on first run.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "state.json");
    }

    public static AppState Load(string? path = null)
    {
        path ??= DefaultPath();
        AppState state;
        try
        {
            // A file holding JSON null deserializes to null, which the ?? turns into a default
            // instance.
            state = File.Exists(path)
                ? JsonSerializer.Deserialize<AppState>(File.ReadAllText(path)) ?? new AppState()
                : new AppState();
        }
        catch
        {
            state = new AppState();
        }
        // Set after deserializing because FilePath is excluded from the JSON and has a private
        // setter.
        state.FilePath = path;
        return state;
    }

    [JsonIgnore]
    public string FilePath { get; private set; } = "";

    public void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch { /* best effort — losing this flag just means the welcome shows again */ }
    }
}
