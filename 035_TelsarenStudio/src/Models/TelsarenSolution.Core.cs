using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Telsaren.DebugProtocol;

namespace Telsaren.Studio.Models;

/// <summary>
/// An Telsaren solution: its projects, the code, images and files the projects share, the IDE
/// scripts, plug-in state and debugger state. Every change to a project, a source or a shared
/// collection raises <see cref="SolutionRevision"/>.
/// </summary>
public partial class TelsarenSolution
{
    private long _revisionBaseline;

    public TelsarenSolution()
    {
        Projects.CollectionChanged += OnProjectsChanged;
        SharedCode.CollectionChanged += OnSourcesChanged;
        SharedImageAssets.CollectionChanged += OnCollectionChanged;
        SharedResourceFiles.CollectionChanged += OnCollectionChanged;
        IdeScripts.CollectionChanged += OnCollectionChanged;
    }

    /// <summary>The stable solution id; a new solution gets a fresh GUID.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("D");

    /// <summary>True when Studio created an id because the saved solution had none.</summary>
    public bool IdWasGeneratedOnLoad { get; internal set; }

    public string Name { get; set; } = "";
    public string ActiveProjectName { get; set; } = "";
    public string ApplicationProjectId { get; set; } = "";
    public string LastSavedStudioVersion { get; set; } = "";
    public string AiCustomInstructions { get; set; } = "";

    /// <summary>Where the solution was read from or last saved; null for a new, unsaved solution.</summary>
    public string? FilePath { get; set; }

    public SolutionStorageFormat StorageFormat { get; set; }

    public ObservableCollection<TelsarenProject> Projects { get; } = new();
    public ObservableCollection<SourceFile> SharedCode { get; } = new SourceFileCollection();
    public ObservableCollection<ImageAsset> SharedImageAssets { get; } = new();
    public ObservableCollection<ProjectResourceFile> SharedResourceFiles { get; } = new();
    public List<string> EmptySharedFolders { get; } = new();
    public ObservableCollection<SolutionIdeScript> IdeScripts { get; } = new();

    /// <summary>The solution's plug-in lock and package archives.</summary>
    public SolutionPluginState PluginState { get; set; } = SolutionPluginState.Empty;

    /// <summary>Whether this Studio may write the solution, and why not.</summary>
    public SolutionCompatibility Compatibility { get; set; } = SolutionCompatibility.Editable;

    public bool IsReadOnlyForCompatibility => !Compatibility.CanWrite;

    /// <summary>Source names that loading had to recover, as warnings for the user.</summary>
    public IReadOnlyList<string> SourceNameRecoveryWarnings { get; set; } = [];

    /// <summary>Breakpoint lines (with their conditions) by source path.</summary>
    public Dictionary<string, Dictionary<int, string>> Breakpoints { get; } = new(StringComparer.Ordinal);
    public List<WatchpointSpec> Watchpoints { get; } = new();
    public List<WatchExpressionSpec> Watches { get; } = new();

    /// <summary>Rises with every change; compilations and edits compare it to know they are current.</summary>
    public long SolutionRevision { get; private set; }

    /// <summary>True when something changed since the solution was read or saved.</summary>
    public bool HasChangesSinceBaseline => SolutionRevision != _revisionBaseline;

    /// <summary>Marks the current state as the read or saved one.</summary>
    public void ResetRevisionBaseline() => _revisionBaseline = SolutionRevision;

    /// <summary>Raises the revision for a change the collections do not report.</summary>
    public void MarkChanged() => SolutionRevision++;

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => MarkChanged();

    private void OnSourcesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (SourceFile source in e.OldItems ?? Array.Empty<SourceFile>()) source.PropertyChanged -= OnItemChanged;
        foreach (SourceFile source in e.NewItems ?? Array.Empty<SourceFile>()) source.PropertyChanged += OnItemChanged;
        MarkChanged();
    }

    private void OnProjectsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (TelsarenProject project in e.OldItems ?? Array.Empty<TelsarenProject>())
        {
            project.PropertyChanged -= OnItemChanged;
            project.Sources.CollectionChanged -= OnSourcesChanged;
            project.ImageAssets.CollectionChanged -= OnCollectionChanged;
            project.ResourceFiles.CollectionChanged -= OnCollectionChanged;
            foreach (var source in project.Sources) source.PropertyChanged -= OnItemChanged;
        }
        foreach (TelsarenProject project in e.NewItems ?? Array.Empty<TelsarenProject>())
        {
            project.PropertyChanged += OnItemChanged;
            project.Sources.CollectionChanged += OnSourcesChanged;
            project.ImageAssets.CollectionChanged += OnCollectionChanged;
            project.ResourceFiles.CollectionChanged += OnCollectionChanged;
            foreach (var source in project.Sources) source.PropertyChanged += OnItemChanged;
        }
        MarkChanged();
    }

    /// <summary>
    /// Takes the plug-in state the library re-read from disk: a refresh, not an edit, so the
    /// revision stays.
    /// </summary>
    public void RefreshPluginLibraryState(SolutionPluginState refreshed) => PluginState = refreshed;

    /// <summary>The type-check result of each project's last editor compilation, by project id.</summary>
    private readonly Dictionary<string, Telsaren.Compiler.TypeCheckResult> _nativeDerivedSymbols = new(StringComparer.Ordinal);

    public void UpdateNativeDerivedSymbolCache(TelsarenProject project, Telsaren.Compiler.TypeCheckResult? typeCheckResult)
    {
        if (typeCheckResult is null) _nativeDerivedSymbols.Remove(project.Id);
        else _nativeDerivedSymbols[project.Id] = typeCheckResult;
    }

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Dirty flags follow saves and loads; they are no edit of the solution itself.
        if (e.PropertyName is "IsDirty") return;
        MarkChanged();
    }
}
