/*
 * Holds the shared state and construction of the AI tool provider: references to the main window
 * view model, the automation service, a dispatcher and an optional project-supplying delegate,
 * plus per-execution fields, counters and fixed numeric limits. The public constructor reads the
 * automation service from the view model and forwards to the internal constructor. The internal
 * constructor rejects a null view model or service and falls back to an Avalonia dispatcher when
 * none is given.
 */
using System.Collections.Frozen;
using System.Collections.Generic;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.Automation;
using Telsaren.Studio.ViewModels;
using Telsaren.Testing;
using Telsaren.TestProtocol;
using static Telsaren.Studio.Services.AiToolProvider;

namespace Telsaren.Studio.Services;

/// <summary>
/// Provides the Telsaren IDE's native AI tools.
///
/// The IDE's <see cref="IStudioAutomationService"/> is the mutation boundary the
/// tools go through, and mutations are marshalled through
/// <see cref="IStudioAutomationDispatcher"/> because live editor state must be
/// touched on the UI thread.
/// </summary>
public partial class AiToolProvider
{
    private readonly MainWindowViewModel _vm;
    private readonly IStudioAutomationService _automation;
    private readonly IStudioAutomationDispatcher _dispatcher;
    private readonly Func<TelsarenProject>? _focusProject;
    private readonly object _networkToolGate = new();
    /// <summary>
    /// Keys use ordinal comparison, so keys that differ only in letter case are stored as separate
    /// entries.
    /// </summary>
    private readonly Dictionary<string, Task<string>> _networkToolResults = new(StringComparer.Ordinal);
    private string? _executionSolutionId;
    private string? _executionIdeScriptId;
    private int _webSearchCalls;
    private int _webPageFetchCalls;
    /// <summary>
    /// Starts true, so write tools are allowed until something clears this flag.
    /// </summary>
    private bool _allowWriteToolsInExecutionScope = true;
    private const int MaximumWebSearchCallsPerRequest = 4;
    private const int MaximumWebPageFetchCallsPerRequest = 6;
    private const int MaximumWebSearchQueryCharacters = 500;
    private const int MaximumWebPageUrlCharacters = 4096;
    private const int MaximumFormattedWebSearchCharacters = 7500;
    private const int MaximumIdeScriptCharacters = 1_000_000;
    private EditorTargetSnapshot? _executionEditorTarget;

    public AiToolProvider(MainWindowViewModel vm, Func<TelsarenProject>? focusProject = null)
        : this(vm, vm.AutomationService, focusProject)
    {
    }

    internal AiToolProvider(
        MainWindowViewModel vm,
        IStudioAutomationService automation,
        Func<TelsarenProject>? focusProject = null,
        IStudioAutomationDispatcher? dispatcher = null)
    {
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        _automation = automation ?? throw new ArgumentNullException(nameof(automation));
        _focusProject = focusProject;
        // Passing null or omitting the argument creates a new Avalonia dispatcher for each
        // provider instance.
        _dispatcher = dispatcher ?? new AvaloniaStudioAutomationDispatcher();
    }
}
