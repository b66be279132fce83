/*
 * Keeps one saved login as JSON in a single file, by default under the user's roaming
 * application-data folder. Save overwrites the whole file. Load returns null when the file is
 * missing or its JSON can't be parsed. Clear reads the file back through Load and then rewrites it
 * with only the username, or deletes it when there is none.
 */
using System.Text.Json;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

/// <summary>The saved login (<see cref="StoredSessionData"/>) in %APPDATA%/BravatixNative/session.json.</summary>
public sealed class SessionStore
{
    private readonly string _path;

    public SessionStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BravatixNative", "session.json");
    }

    public void Save(string token, string serverUrl, string username, SessionResponse session)
    {
        // The folder may not exist before the first save; CreateDirectory does nothing when it
        // already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var data = new StoredSessionData
        {
            Token = token,
            ServerUrl = serverUrl,
            Username = username,
            CachedSession = session,
        };
        File.WriteAllText(_path, JsonSerializer.Serialize(data));
    }

    public StoredSessionData? Load()
    {
        try
        {
            // Only malformed JSON becomes null here; file-access errors still propagate to the
            // caller.
            return File.Exists(_path) ? JsonSerializer.Deserialize<StoredSessionData>(File.ReadAllText(_path)) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Forgets the token but keeps the username, so the login form can prefill it.</summary>
    public void Clear()
    {
        var username = Load()?.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            // With no username worth keeping, the file is removed instead of being rewritten with
            // an empty record.
            if (File.Exists(_path)) File.Delete(_path);
            return;
        }

        File.WriteAllText(_path, JsonSerializer.Serialize(new StoredSessionData { Username = username }));
    }
}
