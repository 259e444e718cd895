/*
 * Stores Preferences as indented camel-case JSON in one file through a source-generated serializer
 * context, and offers load, save and read-modify-write helpers over it. Load falls back to fresh
 * defaults when the file is missing, unreadable or unparsable. Save normalises AI connections,
 * writes under the shared lock, then raises Changed outside it. The recent-project, recent-symbol,
 * repository-instruction and AI-connection helpers each start from a fresh Load rather than a
 * caller's copy.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Preferences))]
internal partial class PreferencesJsonContext : JsonSerializerContext;

public static class PreferencesService
{
    /// <summary>
    /// Monitor locks are re-entrant, so a method already holding this lock can still call Load,
    /// which takes it again.
    /// </summary>
    private static readonly object FileAccessLock = new();
    private const int MaxRecentProjects = 10;
    private const int MaxRecentSystemSymbols = 12;

    public static event Action<Preferences>? Changed;

    public static Preferences Load()
    {
        lock (FileAccessLock)
        {
            if (!File.Exists(StudioPaths.PreferencesPath))
                return new Preferences();

            try
            {
                var json = File.ReadAllText(StudioPaths.PreferencesPath);
                // JSON that is the literal null deserialises to null, and that case also yields
                // defaults.
                var loaded = JsonSerializer.Deserialize(json, PreferencesJsonContext.Default.Preferences) ?? new Preferences();
                loaded.AiSettings?.NormaliseConnections();
                return loaded;
            }
            catch
            {
                // Any read or parse failure is swallowed, so a later Save overwrites the
                // unreadable file.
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

        // Raised after the write completes, so a handler that calls Load sees the new contents.
        Changed?.Invoke(preferences);
    }

    internal static void SetAiRepositoryInstructionsEnabled(
        string worktreeRoot, bool enabled)
    {
        Preferences preferences;
        lock (FileAccessLock)
        {
            // The load, edit and write all happen inside one lock, so two calls to this method
            // cannot interleave and lose each other's change.
            preferences = Load();
            var disabledRoots = preferences.DisabledAiRepositoryInstructionRoots
                ??= [];
            // Removing before adding keeps at most one entry per root under
            // FilePathIdentity.Comparison, and enabling only removes.
            disabledRoots.RemoveAll(root => string.Equals(
                root, worktreeRoot, FilePathIdentity.Comparison));
            if (!enabled) disabledRoots.Add(worktreeRoot);
            var json = JsonSerializer.Serialize(
                preferences, PreferencesJsonContext.Default.Preferences);
            WritePreferences(json);
        }
        Changed?.Invoke(preferences);
    }

    /// <summary>Writes preferences JSON while the caller holds <see cref="FileAccessLock"/>.</summary>
    private static void WritePreferences(string json)
    {
        Directory.CreateDirectory(StudioPaths.AppDataDirectory);
        File.WriteAllText(StudioPaths.PreferencesPath, json);
    }

    /// <summary>
    /// Switches the active AI connection <b>on disk</b> (load → mutate → save) and raises
    /// <see cref="Changed"/> through <see cref="Save"/>.
    /// Returns false when no connection matches <paramref name="id"/> — a stale
    /// combo-box binding must not wipe the active selection.
    /// </summary>
    public static bool ActivateAiConnection(string id)
    {
        var preferences = Load();
        preferences.AiSettings ??= new AiSettings();
        preferences.AiSettings.NormaliseConnections();
        // A null id skips the match check and goes straight to ActivateConnection.
        if (id is not null
            && !preferences.AiSettings.Connections.Any(connection => connection.Id == id))
            return false;
        preferences.AiSettings.ActivateConnection(id);
        Save(preferences);
        return true;
    }

    public static Preferences AddRecentProject(string name, string filePath)
    {
        var preferences = Load();
        AddRecentProjectInPlace(preferences, name, filePath);
        Save(preferences);
        return preferences;
    }

    public static void AddRecentProject(
        Preferences preferences,
        string name,
        string filePath)
        => preferences.RecentProjects = AddRecentProject(name, filePath).RecentProjects;

    public static Preferences AddRecentSystemSymbol(string name)
    {
        var preferences = Load();
        if (!Compiler.SystemSymbolRegistry.TryGetDefinition(name, out var definition) ||
            definition is null ||
            definition.Value == 0)
        {
            // An unknown name, a null definition or a zero value returns the loaded preferences
            // without saving or raising Changed.
            return preferences;
        }

        preferences.RecentSystemSymbols ??= [];
        preferences.RecentSystemSymbols.RemoveAll(symbol =>
            symbol.Equals(definition.Name, StringComparison.OrdinalIgnoreCase));
        // The registry's spelling is stored. Example: with 12 entries, adding a new name gives 13,
        // and RemoveRange(12, 1) drops the oldest.
        preferences.RecentSystemSymbols.Insert(0, definition.Name);
        if (preferences.RecentSystemSymbols.Count > MaxRecentSystemSymbols)
        {
            preferences.RecentSystemSymbols.RemoveRange(
                MaxRecentSystemSymbols,
                preferences.RecentSystemSymbols.Count - MaxRecentSystemSymbols);
        }

        Save(preferences);
        return preferences;
    }

    private static void AddRecentProjectInPlace(Preferences preferences, string name, string filePath)
    {
        // An entry matches if its path is equal ignoring case or equal under FilePathIdentity.
        // Every match is dropped before the new entry goes to the front.
        preferences.RecentProjects.RemoveAll(p =>
            p.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase) ||
            FilePathIdentity.AreEqual(p.FilePath, filePath));

        preferences.RecentProjects.Insert(0, new RecentProject
        {
            Name = name,
            FilePath = filePath,
            LastOpened = DateTime.UtcNow
        });

        // Example: 10 entries plus the new one gives 11, and RemoveRange(10, 1) drops the last.
        if (preferences.RecentProjects.Count > MaxRecentProjects)
        {
            preferences.RecentProjects.RemoveRange(
                MaxRecentProjects,
                preferences.RecentProjects.Count - MaxRecentProjects);
        }
    }
}
