/*
 * Converts editor theme objects to and from JSON files using a source-generated serializer
 * context, with Load and Save as mirror operations on the same type metadata.
 */
using System.IO;
using System.Text.Json;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Serializes and deserializes <see cref="EditorThemeFile"/> instances to/from theme files.
/// </summary>
public static class EditorThemeFileService
{
    public static EditorThemeFile Load(string path)
    {
        var json = File.ReadAllText(path);
        // A file holding the JSON literal null deserializes to null, so a default theme is
        // returned instead.
        return JsonSerializer.Deserialize<EditorThemeFile>(json, EditorThemeFileJsonContext.Default.EditorThemeFile)
            ?? new EditorThemeFile();
    }

    public static void Save(EditorThemeFile themeFile, string path)
    {
        var json = JsonSerializer.Serialize(themeFile, EditorThemeFileJsonContext.Default.EditorThemeFile);
        File.WriteAllText(path, json);
    }
}
