using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Remembers, per project and Web page, the breakpoint the page designer last showed, in
/// web-designer-state.json beside the preferences, so a page reopens at the breakpoint it was left on.
/// </summary>
public sealed class WebDesignerStateStore
{
    private readonly string _path;

    public WebDesignerStateStore() : this(Path.Combine(StudioPaths.AppDataDirectory, "web-designer-state.json"))
    {
    }

    internal WebDesignerStateStore(string path) => _path = path;

    public WebBreakpoint? LoadBreakpoint(string projectId, string pageName) =>
        Read().TryGetValue(projectId, out var pages) && pages.TryGetValue(pageName, out var breakpoint)
            ? breakpoint
            : null;

    /// <summary>Stores the page's breakpoint and forgets pages of the project that no longer exist.</summary>
    public void SaveBreakpoint(string projectId, string pageName, WebBreakpoint breakpoint, IReadOnlyCollection<string> livePageNames)
    {
        var state = Read();
        if (!state.TryGetValue(projectId, out var pages))
            state[projectId] = pages = new Dictionary<string, WebBreakpoint>(StringComparer.OrdinalIgnoreCase);
        pages[pageName] = breakpoint;
        foreach (var stale in pages.Keys.Where(name => !livePageNames.Contains(name, StringComparer.OrdinalIgnoreCase)).ToList())
            pages.Remove(stale);
        Write(state);
    }

    /// <summary>Moves a renamed page's remembered breakpoint to its new name.</summary>
    public void RenamePage(string? projectId, string oldName, string newName)
    {
        if (projectId is null || string.Equals(oldName, newName, StringComparison.Ordinal)) return;
        var state = Read();
        if (!state.TryGetValue(projectId, out var pages) || !pages.Remove(oldName, out var breakpoint)) return;
        pages[newName] = breakpoint;
        Write(state);
    }

    private Dictionary<string, Dictionary<string, WebBreakpoint>> Read()
    {
        try
        {
            if (File.Exists(_path)
                && JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, WebBreakpoint>>>(File.ReadAllText(_path)) is { } state)
                return state.ToDictionary(
                    project => project.Key,
                    project => new Dictionary<string, WebBreakpoint>(project.Value, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file is treated as empty: the pages open at the default breakpoint.
        }
        return [];
    }

    private void Write(Dictionary<string, Dictionary<string, WebBreakpoint>> state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(state));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Remembering the breakpoint is a convenience; a failed write loses only that.
        }
    }
}
