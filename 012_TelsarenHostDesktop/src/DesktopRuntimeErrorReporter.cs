using Telsaren.VM;

namespace Telsaren.Host.Desktop;

/// <summary>
/// Reports how the app's run ended: a runtime error, or a failure of the host itself, goes to
/// standard error and, when no tool is attached, to a dialog the user must dismiss.
/// </summary>
internal static class DesktopRuntimeErrorReporter
{
    internal static async Task ReportAsync(
        string appName,
        VM.VM vm,
        InterpretResult result,
        Exception? hostException,
        bool allowDialog,
        TextWriter error,
        Func<string, string, Task> showDialog)
    {
        string? message = hostException is not null
            ? $"Fatal: {hostException.Message}"
            : result == InterpretResult.RuntimeError ? vm.LastError?.ToString() : null;
        if (message is null) return;
        error.WriteLine(message);
        if (!allowDialog) return;
        try
        {
            await showDialog(appName, message).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            error.WriteLine($"Warning: failed to show the error dialog: {ex.Message}");
        }
    }
}
