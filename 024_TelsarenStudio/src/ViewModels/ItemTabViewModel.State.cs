using System.Collections.ObjectModel;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// The tab's source file, its project and parsed members, and the editing state that the other
/// pieces of the class share.
/// </summary>
public partial class ItemTabViewModel
{
    private readonly SourceFile _sourceFile;
    private readonly UndoManager _undoManager;
    private readonly SourceMemberParser _parser = new();
    private readonly MemberDocumentCache _documentCache = new();
    private TelsarenProject? _project;
    private ParsedSourceFile? _parsedSource;

    // The member, accessor or note the editors show.
    private MemberInfo? _currentMember;
    private ComputedPropertyAccessorKind? _currentComputedAccessor;
    private NoteInfo? _currentNote;

    // Set while the view model writes fields or source itself, so its own writes are not taken
    // for user edits.
    private bool _suppressEditorSync;
    private bool _suppressMethodMetadataFlush;
    private bool _suppressSourceChanged;
    private bool _synchronisingMemberSelection;
    private bool _isInitialMemberNameEdit;
    private int _parameterRenameRequestVersion;

    // Designer state.
    private bool _suppressDesignerLayoutSerialization;
    private bool _suppressDesignerHierarchySelectionSync;
    private bool _suppressDesignerHierarchyRebuild;
    private bool _designerHierarchyRebuildPending;
    private string _pendingScrollBoxContentsEditName = "";
    private bool _pendingScrollBoxContentsEditExit;
    private WindowSourceViewMode _windowViewMode;
    private WindowSourceViewMode _lastNonStructureWindowViewMode;
    private DesignerHierarchyNodeViewModel? _selectedDesignerHierarchyNode;
    private readonly ObservableCollection<DesignerHierarchyNodeViewModel> _designerHierarchyRoots = [];
    private WebPageDesignerViewModel? _webDesigner;
    private MobilePageDesignerViewModel? _mobileDesigner;

    public ItemTabViewModel(SourceFile sourceFile, UndoManager undoManager)
    {
        _sourceFile = sourceFile ?? throw new ArgumentNullException(nameof(sourceFile));
        _undoManager = undoManager ?? throw new ArgumentNullException(nameof(undoManager));
        _parsedSource = _parser.Parse(sourceFile.Code);
        LoadDesignerLayout();
    }

    public SourceFile SourceFile => _sourceFile;

    public string FileName => _sourceFile.Name;

    public TelsarenProject? Project => _project;

    public ParsedSourceFile? ParsedSource => _parsedSource;

    public UndoManager UndoManager => _undoManager;

    public MemberInfo? CurrentMemberInfo => _currentMember;

    public WebPageDesignerViewModel? WebDesigner => _webDesigner;

    public MobilePageDesignerViewModel? MobileDesigner => _mobileDesigner;

    public ObservableCollection<DesignerControlViewModel> DesignerControls { get; } = [];

    public ObservableCollection<DesignerControlViewModel> SelectedDesignerControls { get; } = [];

    public ObservableCollection<DesignerHierarchyNodeViewModel> DesignerHierarchy => _designerHierarchyRoots;

    public bool IsDesignerLayoutFile => _sourceFile.Kind is SourceKind.Window or SourceKind.Container;

    public bool IsContainerFile => _sourceFile.Kind == SourceKind.Container;

    public bool IsMenuBarFile => _sourceFile.Kind == SourceKind.MenuBar;

    public bool IsToolbarFile => _sourceFile.Kind == SourceKind.Toolbar;

    public bool IsNavigationBarFile => _sourceFile.Kind == SourceKind.NavigationBar;

    public bool IsWebPageFile => _sourceFile.Kind == SourceKind.WebPage;

    public bool IsWebContainerFile => _sourceFile.Kind == SourceKind.WebContainer;

    public bool IsWebDesignerFile => IsWebPageFile || IsWebContainerFile;

    public bool IsMobilePageFile => _sourceFile.Kind == SourceKind.MobilePage;

    /// <summary>
    /// Binds the tab to its project; a web or mobile page gets its designer once a project is known.
    /// </summary>
    public void SetProject(TelsarenProject? project, WebDesignerStateStore? webDesignerStateStore = null)
    {
        if (ReferenceEquals(_project, project)) return;
        _project = project;
        if (project is not null && IsWebDesignerFile && _webDesigner is null)
        {
            _webDesigner = new WebPageDesignerViewModel(_sourceFile, project, _undoManager, designerStateStore: webDesignerStateStore);
            // The page designer writes the page's code itself (handlers, renames, undo): the code
            // view's members follow it, and its requests for the code or the designer switch this
            // tab's view, onto the control's handler when it names one.
            _webDesigner.LayoutChanged += RefreshMembers;
            _webDesigner.CodeViewRequested += () => IsCodeViewActive = true;
            _webDesigner.PageCodeViewRequested += () => IsCodeViewActive = true;
            _webDesigner.DesignerViewRequested += () => IsDesignerViewActive = true;
            _webDesigner.ControlEventHandlerAdded += (control, eventName) => SelectMemberByName(control + "_" + eventName, null);
            _webDesigner.ControlCodeViewRequested += control =>
            {
                IsCodeViewActive = true;
                SelectMember(_parsedSource?.Members.FirstOrDefault(member => member is MethodMemberInfo
                    && member.Name.StartsWith(control + "_", StringComparison.OrdinalIgnoreCase)) ?? _currentMember);
            };
        }
        if (IsMobilePageFile && _mobileDesigner is null)
            _mobileDesigner = new MobilePageDesignerViewModel(_sourceFile, project, _undoManager);
        OnPropertyChanged(nameof(Project));
        OnPropertyChanged(nameof(WebDesigner));
        OnPropertyChanged(nameof(MobileDesigner));
    }
}
