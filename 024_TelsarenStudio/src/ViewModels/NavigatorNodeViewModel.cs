/*
 * Represents one node of the solution navigator tree. It works out what the view binds to from the
 * node kind and whichever model object is attached: the icon, the tooltips, the font weight and
 * the Git change flags. Setting SourceFile subscribes to that file's change events, so edits to
 * its code or kind clear the cached declaration scope and re-raise every icon and scope property.
 * DeclarationScope parses the file's code lazily and reuses the result while the code and kind
 * match the cached pair. A non-blank ControlLibraryIconName takes the place of the vector icon
 * chosen by IconKind.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using System.Collections.Generic;
using System.IO;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.SourceControl;

namespace Telsaren.Studio.ViewModels;

public partial class NavigatorNodeViewModel : ObservableObject {
    SourceFile? _sourceFile;
    /// <summary>
    /// These three fields cache the code and kind that a scope was last computed for, together with
    /// that scope. A null scope means nothing is cached.
    /// </summary>
    string? _declarationScopeCacheCode;
    SourceKind? _declarationScopeCacheKind;
    MemberScope? _declarationScopeCache;
    string? _controlLibraryIconName;

    [ObservableProperty]
    string name = "";

    public NavigatorNodeKind NodeKind { get; set; }
    /// <summary>
    /// Assigning the same instance again does nothing. Otherwise the handler moves from the old
    /// file to the new one, so a replaced file no longer drives this node. Derived values are
    /// invalidated even when the new value is null.
    /// </summary>
    public SourceFile? SourceFile {
        get => _sourceFile;
        set {
            if (ReferenceEquals(_sourceFile, value))
                return;

            if (_sourceFile is not null)
                _sourceFile.PropertyChanged -= OnSourceFilePropertyChanged;
            _sourceFile = value;
            if (_sourceFile is not null)
                _sourceFile.PropertyChanged += OnSourceFilePropertyChanged;
            InvalidateSourceFileDerivedProperties();
        }
    }
    public SolutionIdeScript? IdeScript { get; set; }
    public ImageAsset? ImageAsset { get; set; }
    public ProjectResourceFile? ProjectResourceFile { get; set; }
    public string? ThemeId { get; set; }
    public TelsarenProject? Project { get; set; }
    public string? PluginPackageId { get; set; }
    public string? PluginVersion { get; set; }
    public string? PluginDetails { get; set; }
    public SourceBuildScope BuildScope { get; set; }
    public ObservableCollection<NavigatorNodeViewModel> Children { get; } = new();

    [ObservableProperty]
    bool isExpanded;

    [ObservableProperty]
    bool isActiveProject;

    [ObservableProperty]
    bool isPluginMissing;

    public string? ControlLibraryIconName {
        get => _controlLibraryIconName;
        set {
            // SetProperty returns false when the value is unchanged, so the icon notifications
            // fire only on a real change.
            if (SetProperty(ref _controlLibraryIconName, value)) {
                NotifyIconPropertiesChanged();
            }
        }
    }

    public FontWeight NameFontWeight => IsActiveProject ? FontWeight.Bold : FontWeight.Normal;

    public string FolderPath { get; set; } = "";

    /// <summary>
    /// GitChangeKind is a set of flags, and every property derived from it is re-raised whenever it
    /// changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGitChange)), NotifyPropertyChangedFor(nameof(IsGitAdded)), NotifyPropertyChangedFor(nameof(IsGitModified)), NotifyPropertyChangedFor(nameof(IsGitDeleted)), NotifyPropertyChangedFor(nameof(IsGitRenamed)), NotifyPropertyChangedFor(nameof(GitChangeToolTip))]
    GitLogicalChangeKind gitChangeKind;

    public bool HasGitChange => GitChangeKind != GitLogicalChangeKind.None;
    /// <summary>
    /// The Is flags are exclusive by priority: Deleted, then Added, then Renamed, then Modified.
    /// For example, Added|Modified makes only IsGitAdded true.
    /// </summary>
    public bool IsGitDeleted => GitChangeKind.HasFlag(GitLogicalChangeKind.Deleted);
    public bool IsGitAdded => !IsGitDeleted && GitChangeKind.HasFlag(GitLogicalChangeKind.Added);
    public bool IsGitRenamed => !IsGitDeleted && !IsGitAdded && GitChangeKind.HasFlag(GitLogicalChangeKind.Renamed);
    public bool IsGitModified => !IsGitDeleted && !IsGitAdded && !IsGitRenamed
        && GitChangeKind.HasFlag(GitLogicalChangeKind.Modified);
    /// <summary>
    /// Unlike the exclusive Is flags, the tooltip names every set flag in a fixed order, so
    /// Added|Renamed gives "Git: added, renamed or moved". It is null when there is no change, so
    /// no tooltip appears.
    /// </summary>
    public string? GitChangeToolTip {
        get {
            if (!HasGitChange)
                return null;
            var labels = new List<string>();
            if (GitChangeKind.HasFlag(GitLogicalChangeKind.Added))
                labels.Add("added");
            if (GitChangeKind.HasFlag(GitLogicalChangeKind.Modified))
                labels.Add("modified");
            if (GitChangeKind.HasFlag(GitLogicalChangeKind.Deleted))
                labels.Add("contains deleted content");
            if (GitChangeKind.HasFlag(GitLogicalChangeKind.Renamed))
                labels.Add("renamed or moved");
            return "Git: " + string.Join(", ", labels);
        }
    }

    public MemberScope DeclarationScope {
        get {
            // Only source file leaves whose kind supports a declared scope get one; every other
            // node reports None.
            if (NodeKind != NavigatorNodeKind.SourceFileLeaf || SourceFile is null || !SupportsDeclarationScope(SourceFile.Kind))
                return MemberScope.None;
            // A cache hit needs both the same code string and the same kind, so repeated binding
            // reads of an unchanged file do not reparse it.
            if (_declarationScopeCache is not null
                && _declarationScopeCacheCode == SourceFile.Code
                && _declarationScopeCacheKind == SourceFile.Kind)
                return _declarationScopeCache.Value;

            var parser = new SourceMemberParser();
            var parsed = parser.Parse(SourceFile.Code);
            // When the parser returns null the type counts as Public. Otherwise the scope word
            // from the type declaration line goes through ParseMemberScope.
            var scope = parsed is null ? MemberScope.Public :
                ParseMemberScope(SourceMemberParser.ExtractTypeScope(parsed.TypeDeclarationLine));
            _declarationScopeCache = scope;
            _declarationScopeCacheCode = SourceFile.Code;
            _declarationScopeCacheKind = SourceFile.Kind;
            return scope;
        }
    }

    /// <summary>
    /// Only Private and Protected produce a tooltip, so a private window gives "Private window"
    /// while Public and None show nothing.
    /// </summary>
    public string? ScopeToolTip => DeclarationScope switch {
        MemberScope.Private => "Private " + SourceKindLabel,
        MemberScope.Protected => "Protected " + SourceKindLabel,
        _ => null,
    };

    /// <summary>
    /// Arms are tried in order, so the typed ProjectFolder cases must come before the plain
    /// ProjectFolder arm, which catches other types and a null Project. Source file leaves with an
    /// unlisted kind or no SourceFile fall through to None. Resource files are checked for audio by
    /// their RelativePath, or by the node Name when there is no resource file.
    /// </summary>
    public NavigatorIconKind IconKind => NodeKind switch {
        NavigatorNodeKind.IdeScriptsRoot => NavigatorIconKind.Folder,
        NavigatorNodeKind.IdeScriptLeaf => NavigatorIconKind.File,
        NavigatorNodeKind.SolutionRoot => NavigatorIconKind.Solution,
        NavigatorNodeKind.SharedCodeFolder => NavigatorIconKind.Shared,
        NavigatorNodeKind.ProjectFolder when Project?.Type == ProjectType.CommandLine => NavigatorIconKind.CommandLineProject,
        NavigatorNodeKind.ProjectFolder when Project?.Type == ProjectType.Worker => NavigatorIconKind.WorkerProject,
        NavigatorNodeKind.ProjectFolder when Project?.Type == ProjectType.Web => NavigatorIconKind.WebProject,
        NavigatorNodeKind.ProjectFolder => NavigatorIconKind.Project,
        NavigatorNodeKind.TestsRoot => NavigatorIconKind.List,
        NavigatorNodeKind.Folder => NavigatorIconKind.Folder,
        NavigatorNodeKind.AssetRoot => NavigatorIconKind.Image,
        NavigatorNodeKind.AssetFolder => NavigatorIconKind.Folder,
        NavigatorNodeKind.ImageAssetLeaf => NavigatorIconKind.Image,
        NavigatorNodeKind.ResourceRoot => NavigatorIconKind.File,
        NavigatorNodeKind.ThemesRoot => NavigatorIconKind.Folder,
        NavigatorNodeKind.ThemeLeaf => NavigatorIconKind.Image,
        NavigatorNodeKind.PluginsRoot or NavigatorNodeKind.PluginLeaf => NavigatorIconKind.PuzzlePiece,
        NavigatorNodeKind.ResourceFolder => NavigatorIconKind.Folder,
        NavigatorNodeKind.ResourceFileLeaf => IsAudioResource(ProjectResourceFile?.RelativePath ?? Name) ? NavigatorIconKind.Audio : NavigatorIconKind.File,
        NavigatorNodeKind.SourceFileLeaf when SourceFile?.Kind == SourceKind.Class => NavigatorIconKind.Cube,
        NavigatorNodeKind.SourceFileLeaf when SourceFile?.Kind == SourceKind.Module => NavigatorIconKind.Globe,
        NavigatorNodeKind.SourceFileLeaf when SourceFile?.Kind == SourceKind.Enum => NavigatorIconKind.WireframeCube,
        NavigatorNodeKind.SourceFileLeaf when SourceFile?.Kind == SourceKind.Window => NavigatorIconKind.Window,
        NavigatorNodeKind.SourceFileLeaf when SourceFile?.Kind is SourceKind.Container or SourceKind.WebContainer => NavigatorIconKind.Container,
        NavigatorNodeKind.SourceFileLeaf when SourceFile?.Kind == SourceKind.MenuBar => NavigatorIconKind.MenuBar,
        NavigatorNodeKind.SourceFileLeaf when SourceFile?.Kind is SourceKind.Toolbar or SourceKind.NavigationBar => NavigatorIconKind.Toolbar,
        NavigatorNodeKind.SourceFileLeaf when SourceFile?.Kind == SourceKind.WebPage => NavigatorIconKind.WebPage,
        NavigatorNodeKind.SourceFileLeaf when SourceFile?.Kind == SourceKind.MobilePage => NavigatorIconKind.MobilePage,
        _ => NavigatorIconKind.None,
    };

    /// <summary>
    /// The geometry comes from NavigatorIconGeometries for the current IconKind, so it changes
    /// whenever IconKind does.
    /// </summary>
    public Geometry? IconGeometry => NavigatorIconGeometries.Get(IconKind);
    public IImage? ControlLibraryIconImage =>
        ControlLibraryIconProvider.TryGetIcon(ControlLibraryIconName);

    /// <summary>
    /// A null, empty or whitespace-only name counts as no library icon, and the vector icon is used
    /// instead.
    /// </summary>
    public bool HasControlLibraryIcon => !string.IsNullOrWhiteSpace(ControlLibraryIconName);

    /// <summary>
    /// A vector icon is shown only when there is an IconKind and no library icon replaces it.
    /// WorkerProject and PuzzlePiece are drawn filled and every other kind is stroked.
    /// </summary>
    public bool HasVectorIcon => IconKind != NavigatorIconKind.None && !HasControlLibraryIcon;
    public bool HasFilledVectorIcon => HasVectorIcon && IconKind is NavigatorIconKind.WorkerProject or NavigatorIconKind.PuzzlePiece;
    public bool HasStrokedVectorIcon => HasVectorIcon && !HasFilledVectorIcon;
    public bool HasIcon => HasControlLibraryIcon || IconKind != NavigatorIconKind.None;

    /// <summary>
    /// This re-raises the image notification so the view asks ControlLibraryIconProvider again. It
    /// does nothing when no library icon name is set.
    /// </summary>
    public void RefreshControlLibraryIconImage() {
        if (HasControlLibraryIcon)
            OnPropertyChanged(nameof(ControlLibraryIconImage));
    }

    /// <summary>
    /// Name changes can change the icon, because a resource file leaf without a ProjectResourceFile
    /// decides its audio icon from Name.
    /// </summary>
    partial void OnNameChanged(string value) {
        NotifyIconPropertiesChanged();
    }

    /// <summary>
    /// NameFontWeight is computed from IsActiveProject, so its binding must be told separately.
    /// </summary>
    partial void OnIsActiveProjectChanged(bool value) {
        OnPropertyChanged(nameof(NameFontWeight));
    }

    /// <summary>
    /// This is the lower-case noun that follows the scope word in ScopeToolTip. Unlisted kinds or a
    /// null SourceFile read "source".
    /// </summary>
    string SourceKindLabel => SourceFile?.Kind switch {
        SourceKind.Class => "class",
        SourceKind.Module => "module",
        SourceKind.Enum => "enum",
        SourceKind.Window => "window",
        SourceKind.Container => "container",
        SourceKind.MenuBar => "menu bar",
        SourceKind.Toolbar => "toolbar",
        SourceKind.NavigationBar => "navigation bar",
        SourceKind.WebPage => "web page",
        SourceKind.MobilePage => "mobile page",
        SourceKind.WebContainer => "web container control",
        _ => "source",
    };

    /// <summary>
    /// Only Code and Kind affect the cached scope and the icon, so other property changes on the
    /// file are ignored.
    /// </summary>
    void OnSourceFilePropertyChanged(object? sender, PropertyChangedEventArgs e) {
        if (e.PropertyName == nameof(SourceFile.Code) || e.PropertyName == nameof(SourceFile.Kind))
            InvalidateSourceFileDerivedProperties();
    }

    void InvalidateSourceFileDerivedProperties() {
        // The cache is cleared before notifications are raised, so bindings that re-read
        // DeclarationScope in response parse the current code.
        _declarationScopeCache = null;
        _declarationScopeCacheCode = null;
        _declarationScopeCacheKind = null;
        NotifyIconPropertiesChanged();
        OnPropertyChanged(nameof(DeclarationScope));
        OnPropertyChanged(nameof(ScopeToolTip));
    }

    /// <summary>
    /// Every property whose value depends on IconKind, the source file or the library icon name is
    /// raised together, so the icon templates in the view switch consistently.
    /// </summary>
    void NotifyIconPropertiesChanged() {
        OnPropertyChanged(nameof(IconKind));
        OnPropertyChanged(nameof(IconGeometry));
        OnPropertyChanged(nameof(ControlLibraryIconImage));
        OnPropertyChanged(nameof(HasControlLibraryIcon));
        OnPropertyChanged(nameof(HasVectorIcon));
        OnPropertyChanged(nameof(HasFilledVectorIcon));
        OnPropertyChanged(nameof(HasStrokedVectorIcon));
        OnPropertyChanged(nameof(HasIcon));
    }

    /// <summary>
    /// MenuBar and Toolbar are not listed, so their leaves always report None and never get a scope
    /// tooltip.
    /// </summary>
    static bool SupportsDeclarationScope(SourceKind kind) => kind
        is SourceKind.Class
        or SourceKind.Module
        or SourceKind.Enum
        or SourceKind.Window
        or SourceKind.Container
        or SourceKind.WebPage
        or SourceKind.MobilePage
        or SourceKind.NavigationBar
        or SourceKind.WebContainer;

    /// <summary>
    /// Matching ignores case, and any other word, including an empty one, maps to Public.
    /// </summary>
    static MemberScope ParseMemberScope(string scope) => scope switch {
        _ when scope.Equals("Private", StringComparison.OrdinalIgnoreCase) => MemberScope.Private,
        _ when scope.Equals("Protected", StringComparison.OrdinalIgnoreCase) => MemberScope.Protected,
        _ => MemberScope.Public,
    };

    static bool IsAudioResource(string resourcePath) {
        // Path.GetExtension keeps the leading dot and gives an empty string for a path without an
        // extension, which matches nothing here and yields false.
        var extension = Path.GetExtension(resourcePath);
        return extension.Equals(".aif", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".aiff", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".flac", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".m4a", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".ogg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".wav", StringComparison.OrdinalIgnoreCase);
    }
}
