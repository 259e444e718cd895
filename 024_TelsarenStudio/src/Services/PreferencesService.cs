/*
 * Reads and writes the single preferences JSON file at StudioPaths.PreferencesPath and applies
 * small read-modify-write updates to it. Each update reloads the file through LoadForUpdate,
 * changes one part, writes the whole object back through PreferencesJsonContext and then raises
 * Changed with that object. A missing file yields a default Preferences, and so does an unreadable
 * one, but the latter also sets readFailed so callers can skip writing. FileAccessLock serialises
 * file reads and writes within this process.
 */
using System.Text.Json;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

public static class PreferencesService
{
    /// <summary>
    /// C# lock is re-entrant, so SetAiRepositoryInstructionsEnabled can call LoadForUpdate while already
    /// holding it.
    /// </summary>
    private static readonly object FileAccessLock = new();
    private const int MaxRecentProjects = 10;
    private const int MaxRecentSystemSymbols = 12;

    /// <summary>
    /// Raised after each successful write, outside the lock, with the object that was written.
    /// </summary>
    public static event Action<Preferences>? Changed;

    public static Preferences Load() => LoadForUpdate(out _);

    /// <summary>
    /// readFailed is true only when the file exists but could not be read or parsed; a missing file
    /// reports false.
    /// </summary>
    private static Preferences LoadForUpdate(out bool readFailed)
    {
        readFailed = false;
        lock (FileAccessLock)
        {
            if (!File.Exists(StudioPaths.PreferencesPath))
                return new Preferences();

            try
            {
                var json = File.ReadAllText(StudioPaths.PreferencesPath);
                var prefs = JsonSerializer.Deserialize(json, PreferencesJsonContext.Default.Preferences);
                // A file containing the JSON literal null deserialises to null, so this replaces
                // it with defaults.
                prefs ??= new Preferences();
                // Connections are normalised both on load and before every save.
                prefs.AiSettings?.NormaliseConnections();
                return prefs;
            }
            catch
            {
                // Corrupt file - start fresh
                readFailed = true;
                return new Preferences();
            }
        }
    }

    public static void Save(Preferences preferences)
    {
        preferences.AiSettings?.NormaliseConnections();
        var json = JsonSerializer.Serialize(preferences, PreferencesJsonContext.Default.Preferences);
        lock (FileAccessLock)
        {
            WritePreferences(json);
        }
        Changed?.Invoke(preferences);
    }

    /// <summary>
    /// Records one worktree's AI-instruction consent as a repository-root path. A separate process may have
    /// changed other preferences since the editing dialog loaded, so this updates only its own list atomically.
    /// </summary>
    internal static void SetAiRepositoryInstructionsEnabled(string worktreeRoot, bool enabled)
    {
        Preferences preferences;
        lock (FileAccessLock)
        {
            // Reloading inside the lock means the write below keeps whatever other preferences are
            // currently on disk.
            preferences = LoadForUpdate(out var readFailed);
            if (readFailed)
                return;
            var disabled = preferences.DisabledAiRepositoryInstructionRoots ??= [];
            // Clearing every matching root first means enabling removes the entry, and disabling
            // leaves exactly one entry even if the root was listed twice.
            disabled.RemoveAll(root => string.Equals(root, worktreeRoot, FilePathIdentity.Comparison));
            if (!enabled)
                disabled.Add(worktreeRoot);
            WritePreferences(JsonSerializer.Serialize(preferences, PreferencesJsonContext.Default.Preferences));
        }
        Changed?.Invoke(preferences);
    }

    private static void WritePreferences(string json)
    {
        Directory.CreateDirectory(StudioPaths.AppDataDirectory);
        File.WriteAllText(StudioPaths.PreferencesPath, json);
    }

    public static bool ActivateAiConnection(string id)
    {
        var preferences = LoadForUpdate(out var readFailed);
        if (readFailed)
            return false;
        preferences.AiSettings ??= new AiSettings();
        preferences.AiSettings.NormaliseConnections();
        // A null id skips the membership check and is passed straight to ActivateConnection.
        if (id is not null && !preferences.AiSettings.Connections.Any(connection => connection.Id == id))
            return false;

        preferences.AiSettings.ActivateConnection(id);
        Save(preferences);
        return true;
    }

    public static Preferences AddRecentProject(string name, string filePath)
    {
        var preferences = LoadForUpdate(out var readFailed);
        AddRecentProjectInPlace(preferences, name, filePath);
        // When the file could not be parsed, the list changes only in memory and the file on disk
        // is left as it was.
        if (!readFailed)
            Save(preferences);
        return preferences;
    }

    /// <summary>
    /// Reloads from disk and copies only RecentProjects into the caller's object; its other fields
    /// keep their in-memory values.
    /// </summary>
    public static void AddRecentProject(Preferences preferences, string name, string filePath)
    {
        var updated = AddRecentProject(name, filePath);
        preferences.RecentProjects = updated.RecentProjects;
    }

    public static Preferences AddRecentSystemSymbol(string name)
    {
        var preferences = LoadForUpdate(out var readFailed);
        // Names without a registry definition, or whose definition has Value 0, return the loaded
        // preferences unchanged and nothing is saved.
        if (!Telsaren.Compiler.SystemSymbolRegistry.TryGetDefinition(name, out var definition) ||
            definition is null ||
            definition.Value == 0)
        {
            return preferences;
        }

        preferences.RecentSystemSymbols ??= [];
        // Matching ignores case, and the registry's spelling of the name is stored, so the name
        // moves to the front instead of appearing twice.
        preferences.RecentSystemSymbols.RemoveAll(symbol =>
            symbol.Equals(definition.Name, StringComparison.OrdinalIgnoreCase));
        preferences.RecentSystemSymbols.Insert(0, definition.Name);
        // With 12 entries and a new name inserted, Count becomes 13 and RemoveRange(12, 1) drops
        // the oldest.
        if (preferences.RecentSystemSymbols.Count > MaxRecentSystemSymbols)
            preferences.RecentSystemSymbols.RemoveRange(
                MaxRecentSystemSymbols,
                preferences.RecentSystemSymbols.Count - MaxRecentSystemSymbols);

        if (!readFailed)
            Save(preferences);
        return preferences;
    }

    private static void AddRecentProjectInPlace(Preferences preferences, string name, string filePath)
    {
        // An entry is removed if its path matches ignoring case or if FilePathIdentity considers
        // the two paths the same.
        preferences.RecentProjects.RemoveAll(p =>
            p.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase)
            || FilePathIdentity.AreEqual(p.FilePath, filePath));

        preferences.RecentProjects.Insert(0, new RecentProject
        {
            Name = name,
            FilePath = filePath,
            LastOpened = DateTime.UtcNow
        });

        // With 10 entries and a new project, Count reaches 11 and the entry at index 10, the least
        // recent, is dropped.
        if (preferences.RecentProjects.Count > MaxRecentProjects)
            preferences.RecentProjects.RemoveRange(MaxRecentProjects, preferences.RecentProjects.Count - MaxRecentProjects);
    }
}
