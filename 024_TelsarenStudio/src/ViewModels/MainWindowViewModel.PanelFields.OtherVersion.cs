using System;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Runtime.Abstractions;
using Telsaren.Studio.Services;
using Telsaren.VM;
using Telsaren.Testing;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Main window ViewModel using MVVM pattern with CommunityToolkit.Mvvm.
/// </summary>
public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>The currently selected bottom panel tab index.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOutputPanelVisible))]
    [NotifyPropertyChangedFor(nameof(IsErrorsPanelVisible))]
    [NotifyPropertyChangedFor(nameof(IsDebuggerPanelVisible))]
    [NotifyPropertyChangedFor(nameof(IsBreakpointsPanelVisible))]
    [NotifyPropertyChangedFor(nameof(IsSearchPanelVisible))]
    [NotifyPropertyChangedFor(nameof(IsSymbolInfoPanelVisible))]
    [NotifyPropertyChangedFor(nameof(IsPragmasPanelVisible))]
    [NotifyPropertyChangedFor(nameof(IsProfilerPanelVisible))]
    [NotifyPropertyChangedFor(nameof(IsTestsPanelVisible))]
    private int _selectedBottomPanelIndex = -1;

    /// <summary>
    /// The currently selected profile session.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedProfileSession))]
    [NotifyPropertyChangedFor(nameof(HasProfileCompletionWarning))]
    [NotifyPropertyChangedFor(nameof(ProfileCompletionWarningText))]
    private ProfileSessionViewModel? _selectedProfileSession;

    /// <summary>Gets or sets the symbol info text.</summary>
    [ObservableProperty]
    private string _symbolInfoText = string.Empty;

    /// <summary>
    /// Structured hover content for the Symbol Info panel, kept beside the plain SymbolInfoText. It
    /// starts as HoverInfoContent.Empty rather than null, so bindings always have an object to
    /// read. Each assignment raises a change for HasSymbolInfoContent, so any new value that would
    /// change that result must go through this property, not mutate the existing instance.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSymbolInfoContent))]
    private HoverInfoContent _symbolInfoContent = HoverInfoContent.Empty;

    /// <summary>The currently selected pragma entry in the Pragmas panel.</summary>
    [ObservableProperty]
    private PragmaEntry? _selectedPragmaEntry;

    /// <summary>Whether the bottom panel content area is collapsed (tab bar still visible).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BottomPanelMenuHeader))]
    private bool _isBottomPanelCollapsed;

    /// <summary>The currently selected error in the Errors panel.</summary>
    [ObservableProperty]
    private CompilationError? _selectedAnalysisError;

    /// <summary>Whether error diagnostics are shown in the Errors panel.</summary>
    [ObservableProperty]
    private bool _showErrorDiagnostics = true;

    /// <summary>Whether warning diagnostics are shown in the Errors panel.</summary>
    [ObservableProperty]
    private bool _showWarningDiagnostics = true;

    /// <summary>Whether info diagnostics are shown in the Errors panel.</summary>
    [ObservableProperty]
    private bool _showInfoDiagnostics = true;

    /// <summary>Whether diagnostics are filtered to the currently active class or method.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DiagnosticsScopeFilterText))]
    [NotifyPropertyChangedFor(nameof(DiagnosticsScopeFilterSymbol))]
    private bool _showCurrentItemDiagnostics;

    /// <summary>Whether likely follow-on diagnostics are included in the Errors panel.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DiagnosticsSummaryText))]
    private bool _showLikelyFollowOnDiagnostics = true;

    /// <summary>The currently selected breakpoint in the Breakpoints panel.</summary>
    [ObservableProperty]
    private BreakpointListEntry? _selectedBreakpointEntry;

    /// <summary>Increments when editor error decorations must refresh.</summary>
    [ObservableProperty]
    private int _errorLinesVersion;

    /// <summary>Increments when breakpoint gutter records should refresh.</summary>
    [ObservableProperty]
    private int _breakpointLinesVersion;

    /// <summary>Increments when IDE-side test gutter markers should refresh.</summary>
    [ObservableProperty]
    private int _testGlyphsVersion;

    /// <summary>Gets or sets the current search text.</summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>Gets or sets the current replace text.</summary>
    [ObservableProperty]
    private string _replaceText = string.Empty;

    /// <summary>Gets or sets whether search is case-sensitive.</summary>
    [ObservableProperty]
    private bool _searchMatchCase;

    /// <summary>Gets or sets what kind of searchable content the search should analyze.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SearchContentLabel))]
    [NotifyPropertyChangedFor(nameof(SearchContentAccessibleName))]
    [NotifyPropertyChangedFor(nameof(IsSearchContentCodeSelected))]
    [NotifyPropertyChangedFor(nameof(IsSearchContentNotesSelected))]
    [NotifyPropertyChangedFor(nameof(IsSearchContentCodeAndNotesSelected))]
    private SolutionSearchContent _searchContent = SolutionSearchContent.Code;

    /// <summary>Gets or sets the current search scope.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SearchScopeLabel))]
    [NotifyPropertyChangedFor(nameof(SearchScopeAccessibleName))]
    [NotifyPropertyChangedFor(nameof(IsSearchScopeCurrentEditorSelected))]
    [NotifyPropertyChangedFor(nameof(IsSearchScopeCurrentClassOrModuleSelected))]
    [NotifyPropertyChangedFor(nameof(IsSearchScopeCurrentProjectSelected))]
    [NotifyPropertyChangedFor(nameof(IsSearchScopeEntireSolutionSelected))]
    private SolutionSearchScope _searchScope;

    /// <summary>Gets or sets whether the search panel is in replace mode.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSearchReplaceVisible))]
    private bool _isSearchReplaceMode;

    /// <summary>Gets or sets the current match count display text.</summary>
    [ObservableProperty]
    private string _searchMatchCountText = string.Empty;
}
