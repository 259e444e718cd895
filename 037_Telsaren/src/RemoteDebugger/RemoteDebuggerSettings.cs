namespace Telsaren.RemoteDebugger;

/// <summary>
/// The Remote Debugger's saved settings: the advertised name, kept in the user's application
/// data folder so it survives restarts.
/// </summary>
public sealed class RemoteDebuggerSettings
{
    private readonly string _namePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Telsaren", "RemoteDebugger", "name.txt");

    /// <summary>The saved name, or null when none was saved or it cannot be read.</summary>
    public string? LoadName()
    {
        try
        {
            return File.Exists(_namePath) ? File.ReadAllText(_namePath).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Saves the name; an empty or null name is saved as empty.</summary>
    public void SaveName(string? name)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_namePath)!);
            File.WriteAllText(_namePath, name?.Trim() ?? "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"Warning: failed to save the Remote Debugger name: {ex.Message}");
        }
    }
}
