/*
 * A disposable mobile preview process. Callers can await its exit code, send scenario messages to
 * it, check whether termination was requested, and kill its process tree.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.VisualTree;

namespace Telsaren.Studio.Services;

internal interface IMobilePreviewProcess : IDisposable
{
    Task<int> WaitForExitAsync(CancellationToken ct);
    Task WriteScenarioAsync(string message, CancellationToken ct);
    bool TerminationRequested { get; }
    void KillTree();
}
