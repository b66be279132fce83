/*
 * Loads and saves the application's settings as indented JSON in a per-user application-data
 * folder. Load returns a default instance when the file is missing, when it parses to null, or
 * when it is not valid JSON. Save creates the folder first and then overwrites the whole file.
 */
using System.Text.Json;

namespace Bravatix.Native.Services;

/// <summary>Settings kept in %APPDATA%/BravatixNative/settings.json. The server address is set here, not in code.</summary>
public sealed class AppSettings
{
    public string ServerUrl { get; set; } = "http://localhost:8000";
    public string AppTitle { get; set; } = "Bravatix Native";
    public string NicheNote { get; set; } = string.Empty;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BravatixNative", "settings.json");

    public static AppSettings Load(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            // Keys absent from the file leave those properties at their initializer values,
            // because the deserializer only sets the keys it finds.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
        }
        catch (JsonException)
        {
        }

        return new AppSettings();
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
