/*
 * Declares what each shutdown participant exposes. Two flags report unsaved work and an active
 * debug session. Two async prompts ask the user about these: the unsaved-work prompt answers
 * Saved, DontSave or Cancel, and the debug prompt answers Quit or Cancel. Further members discard
 * changes, stop debugging, prepare for shutdown and bring the confirmation dialog forward.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Layout;

namespace Telsaren.Studio.Services;

internal enum ShutdownUnsavedChangesResult
{
    Saved,
    DontSave,
    Cancel
}

internal enum ShutdownActiveDebugSessionResult
{
    Quit,
    Cancel
}

internal interface IApplicationShutdownParticipant
{
    bool HasUnsavedChanges { get; }
    bool HasActiveDebugSession { get; }

    Task<ShutdownUnsavedChangesResult> ConfirmUnsavedChangesAsync();
    Task<ShutdownActiveDebugSessionResult> ConfirmActiveDebugSessionAsync();
    void DiscardUnsavedChanges();
    Task StopActiveDebugSessionAsync();
    void PrepareForShutdown();
    void ActivateShutdownConfirmationDialog();
}
