/*
 * Drives an inspector panel that shows, and lets the user edit, whichever navigator node is
 * selected: a solution, project, source type, folder, image asset, resource file or plugin.
 * UpdateForNode is the entry point. It first commits any pending edits for the previous selection
 * against their "AtLoad" baselines. It then loads the new node's values into observable properties
 * while _suppressFlush is set. Afterwards the generated change hooks at the end of the class route
 * each user edit to a Flush method, which writes into the live model and raises host callbacks.
 * The Commit methods later report the overall change once. The host wires behaviour in through
 * delegate properties and events. Returning false from an "Edited" delegate vetoes a live change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.AppThemes;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class InspectorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Uses the native audio backend. The internal constructor takes any IAudioPreviewBackend and
    /// does the rest of the setup.
    /// </summary>
    public InspectorViewModel()
        : this(new NativeAudioPreviewBackend())
    {
    }

    /// <summary>
    /// Last node passed to RefreshMedia. Media reactivation, live resource refreshes and
    /// PreviewImageCommand all reuse it, so they act on the same node without the caller passing it
    /// again.
    /// </summary>
    private NavigatorNodeViewModel? _mediaNode;
    /// <summary>
    /// Starts true. While it is false, RefreshMedia gives the audio preview nulls instead of the
    /// selected resource, but it still builds the image preview.
    /// </summary>
    private bool _mediaActive = true;

    /// <summary>
    /// Set only for class-like, MenuBar and Toolbar source leaves. ClearClassReferences and folder
    /// selection null it, which makes every source Flush method exit early.
    /// </summary>
    private SourceFile? _currentSourceFile;
    /// <summary>
    /// True when typed name text could not be applied, either because it was invalid or because
    /// SourceNameEdited rejected it. A successful FlushSourceEdits clears it, and so does every
    /// UpdateForNode.
    /// </summary>
    private bool _hasUncommittedSourceNameDraft;
    /// <summary>
    /// Parse of the current source code. It is null for MenuBar and Toolbar files, and
    /// FlushSourceEdits and FlushSourceDeprecationMetadata use that null to choose their path.
    /// </summary>
    private ParsedSourceFile? _parsedSource;
    /// <summary>
    /// Node whose Name is kept in step with live renames. FlushSolutionName and the folder flush
    /// and commit also need it to be non-null before they act.
    /// </summary>
    private NavigatorNodeViewModel? _currentNode;
    private TelsarenSolution? _currentSolution;
    /// <summary>
    /// Guard set while the inspector writes its own properties during a load. Without it, each
    /// assignment would run its change hook and be treated as a user edit, for example renaming the
    /// project to its own name or rebuilding source code.
    /// </summary>
    private bool _suppressFlush;
    /// <summary>
    /// Baseline name for CommitPendingRename. It is captured after a source node loads and moved
    /// forward after each commit or accepted semantic rename.
    /// </summary>
    private string? _nameAtLoad;
    private string? _solutionNameAtLoad;
    private TelsarenProject? _currentProject;
    private string? _projectNameAtLoad;
    /// <summary>
    /// One parser serves every parse and reassembly in this class. Source code is re-parsed from
    /// the current text before each write rather than trusting the parse taken at selection time.
    /// </summary>
    private readonly SourceMemberParser _parser = new();

    public AudioPreviewViewModel AudioPreview { get; }

    /// <summary>
    /// Deactivation releases the audio preview but keeps _mediaNode. Reactivation can then rebuild
    /// the preview for the same node through RefreshMedia.
    /// </summary>
    internal void SetMediaActive(bool active)
    {
        _mediaActive = active;
        if (active)
        {
            RefreshMedia(_mediaNode);
        }
        else
        {
            AudioPreview.Release();
        }
    }

    [ObservableProperty]
    public partial IImage? ResourcePreviewImage { get; set; }

    [ObservableProperty]
    public partial bool IsResourceImage { get; set; }

    [ObservableProperty]
    public partial string ResourcePreviewMessage { get; set; } = "";

    [ObservableProperty]
    public partial string HeaderText { get; set; } = "";

    [ObservableProperty]
    public partial string NodeKindText { get; set; } = "";

    [ObservableProperty]
    public partial string DetailText { get; set; } = "";

    [ObservableProperty]
    public partial bool HasNode { get; set; }

    /// <summary>
    /// Host hook that opens a larger preview for a node; PreviewImageCommand invokes it.
    /// </summary>
    public Action<NavigatorNodeViewModel>? PreviewImageRequested { get; set; }
    public IRelayCommand PreviewImageCommand { get; }

    internal InspectorViewModel(IAudioPreviewBackend backend)
    {
        AudioPreview = new AudioPreviewViewModel(backend);
        // The lambda reads _mediaNode when the command executes, not when it is created. It
        // previews the node from the latest RefreshMedia call and does nothing when there is none.
        PreviewImageCommand = new RelayCommand(() =>
        {
            if (_mediaNode is not null)
            {
                PreviewImageRequested?.Invoke(_mediaNode);
            }
        });
    }

    /// <summary>
    /// Only ResourceFileLeaf nodes yield a resource; any other node, or null, clears both previews.
    /// The audio preview is gated by _mediaActive. The image preview is decided only by whether the
    /// resource path is an image.
    /// </summary>
    internal void RefreshMedia(NavigatorNodeViewModel? node)
    {
        _mediaNode = node;
        var resource = node?.NodeKind == NavigatorNodeKind.ResourceFileLeaf
            ? node.ProjectResourceFile
            : null;
        AudioPreview.Select(
            _mediaActive ? resource : null,
            _mediaActive ? resource?.Data : null,
            _mediaActive ? resource?.RelativePath : null);
        // Clearing first runs OnResourcePreviewImageChanging, which disposes the previous image
        // before a new one is loaded. A failed load then leaves no stale picture behind.
        ResourcePreviewImage = null;
        ResourcePreviewMessage = "";
        IsResourceImage = resource is not null
            && MediaPreview.IsImage(resource.RelativePath);
        if (IsResourceImage)
        {
            try
            {
                ResourcePreviewImage = MediaPreview.LoadImage(
                    resource!.Data,
                    resource.RelativePath);
            }
            catch (Exception exception)
            {
                // A decode failure is shown as text in the panel instead of propagating. The image
                // stays null and IsResourceImage stays true.
                ResourcePreviewMessage = exception.Message;
            }
        }
    }

    /// <summary>
    /// Setting both images to null goes through their Changing hooks, which dispose the outgoing
    /// images. Clearing the delegate and node drops references the host may hold.
    /// </summary>
    public void Dispose()
    {
        AudioPreview.Dispose();
        ResourcePreviewImage = null;
        AssetPreviewImage = null;
        PreviewImageRequested = null;
        _mediaNode = null;
    }

    internal SourceFile? CurrentSourceFile => _currentSourceFile;

    /// <summary>
    /// Shown only for selections that have no dedicated editor. Each of the six flags it reads
    /// raises a change notification for it through its partial OnChanged hook.
    /// </summary>
    public bool ShowGenericNodeInfo => HasNode &&
        !IsClassNode &&
        !IsSolutionNode &&
        !IsProjectResourceFileNode &&
        !IsFolderNode &&
        !IsImageAssetNode;

    // Solution metadata
    [ObservableProperty]
    public partial bool IsSolutionNode { get; set; }

    [ObservableProperty]
    public partial string SolutionName { get; set; } = "";

    /// <summary>
    /// Veto hook for live solution renames, called with the old and new names. A false result
    /// leaves the model untouched; a missing handler accepts the rename.
    /// </summary>
    public Func<string, string, bool>? SolutionNameEdited { get; set; }
    public Action? SolutionNameChanged { get; set; }

    /// <summary>Fires after a committed Solution rename so the caller can
    /// repair Tests project-reference fragments under the old display name.</summary>
    public Action<string, string>? SolutionRenameCommitted { get; set; }

    /// <summary>
    /// Raised by RequestFocusSolutionName so the view can move keyboard focus to the name box.
    /// </summary>
    public event Action? FocusSolutionNameRequested;

    public void RequestFocusSolutionName() => FocusSolutionNameRequested?.Invoke();

    // Project metadata
    [ObservableProperty]
    public partial bool IsProjectNode { get; set; }

    [ObservableProperty]
    public partial bool IsWebProject { get; set; }

    [ObservableProperty]
    public partial bool IsMobileProject { get; set; }

    [ObservableProperty]
    public partial string WebLaunchSummary { get; set; } = "";

    [ObservableProperty]
    public partial bool IsPluginNode { get; set; }

    [ObservableProperty]
    public partial string PluginId { get; set; } = "";

    [ObservableProperty]
    public partial string PluginVersion { get; set; } = "";

    [ObservableProperty]
    public partial string PluginDisplayName { get; set; } = "";

    [ObservableProperty]
    public partial string PluginPublisher { get; set; } = "";

    [ObservableProperty]
    public partial string PluginDescription { get; set; } = "";

    [ObservableProperty]
    public partial string PluginSdkVersion { get; set; } = "";

    [ObservableProperty]
    public partial string PluginHosts { get; set; } = "";

    [ObservableProperty]
    public partial string PluginDependencies { get; set; } = "";

    [ObservableProperty]
    public partial string PluginReferencedBy { get; set; } = "";

    [ObservableProperty]
    public partial string PluginNativeTargets { get; set; } = "";

    [ObservableProperty]
    public partial string PluginArchiveSha256 { get; set; } = "";

    [ObservableProperty]
    public partial string PluginMissingNotice { get; set; } = "";

    /// <summary>
    /// Raised through OnPluginMissingNoticeChanged so a binding updates whenever the notice text
    /// changes.
    /// </summary>
    public bool HasPluginMissingNotice => PluginMissingNotice.Length > 0;

    [ObservableProperty]
    public partial string ProjectName { get; set; } = "";

    [ObservableProperty]
    public partial bool HasProjectNameError { get; set; }

    [ObservableProperty]
    public partial string ProjectNameError { get; set; } = "";

    /// <summary>
    /// The version parts are decimals here and are cast to int by FlushBuildSettings, which
    /// truncates: 2.7 is stored as 2.
    /// </summary>
    [ObservableProperty]
    public partial decimal MajorVersion { get; set; } = 1;

    /// <summary>Fires after a committed Project rename so the caller can
    /// repair Tests ProjectReference fragments under the old name.</summary>
    public Action<TelsarenProject, string, string>? ProjectRenameCommitted { get; set; }
    /// <summary>
    /// Veto hook for live project renames. FlushProjectName stops without touching the model only
    /// when it returns false; a missing handler counts as approval.
    /// </summary>
    public Func<TelsarenProject, string, string, bool>? ProjectNameEdited { get; set; }

    public event Action? FocusProjectNameRequested;

    public void RequestFocusProjectName() => FocusProjectNameRequested?.Invoke();

    /// <summary>
    /// Reads the model's name, which FlushProjectName has already updated live, rather than the
    /// ProjectName text. The comparison ignores case, so "Demo" to "demo" raises no callback and
    /// the baseline stays "Demo". After a real commit the baseline moves, so a second call does
    /// nothing.
    /// </summary>
    public void CommitPendingProjectRename()
    {
        if (_currentProject is null || _projectNameAtLoad is null) return;
        var newName = _currentProject.Name.Trim();
        if (string.IsNullOrWhiteSpace(newName)) return;
        if (string.Equals(newName, _projectNameAtLoad, StringComparison.OrdinalIgnoreCase))
            return;
        ProjectRenameCommitted?.Invoke(_currentProject, _projectNameAtLoad, newName);
        _projectNameAtLoad = newName;
    }

    /// <summary>
    /// Same pattern as the project commit, but the comparison is ordinal. A case-only solution
    /// rename such as "Shop" to "shop" is reported.
    /// </summary>
    public void CommitPendingSolutionRename()
    {
        if (_currentSolution is null || _solutionNameAtLoad is null) return;
        var newName = _currentSolution.Name.Trim();
        if (string.IsNullOrWhiteSpace(newName)) return;
        if (string.Equals(newName, _solutionNameAtLoad, StringComparison.Ordinal))
            return;
        SolutionRenameCommitted?.Invoke(_solutionNameAtLoad, newName);
        _solutionNameAtLoad = newName;
    }

    /// <summary>
    /// Host gate for CommitProjectSettings. Only an explicit false blocks the commit; a missing
    /// delegate allows it.
    /// </summary>
    internal Func<bool>? ProjectSettingsEditAllowed { get; set; }

    [ObservableProperty]
    public partial decimal MinorVersion { get; set; }

    [ObservableProperty]
    public partial decimal PatchVersion { get; set; }

    [ObservableProperty]
    public partial string CommandLineArgs { get; set; } = "";

    /// <summary>
    /// Baselines for CommitPendingBuildSettings. They are captured when a project node loads and
    /// refreshed after each commit.
    /// </summary>
    private string _commandLineArgsAtLoad = "";

    [ObservableProperty]
    public partial bool IncludeODBCSupport { get; set; }

    private List<string> _targetRidsAtLoad = [];
    private bool _includeODBCSupportAtLoad;

    [ObservableProperty]
    public partial bool IncludeVideoSupport { get; set; }

    private bool _includeVideoSupportAtLoad;

    [ObservableProperty]
    public partial bool IsTargetWinX64 { get; set; }

    [ObservableProperty]
    public partial bool IsTargetWinArm64 { get; set; }

    [ObservableProperty]
    public partial bool IsTargetOsxArm64 { get; set; }

    [ObservableProperty]
    public partial bool IsTargetOsxX64 { get; set; }

    [ObservableProperty]
    public partial bool IsTargetLinuxX64 { get; set; }

    [ObservableProperty]
    public partial bool IsTargetLinuxArm64 { get; set; }

    [ObservableProperty]
    public partial bool IsDesktopProject { get; set; }

    [ObservableProperty]
    public partial Bitmap? AppIconBitmap { get; set; }

    [ObservableProperty]
    public partial bool HasAppIcon { get; set; }

    /// <summary>
    /// Null unless a desktop project is selected. Icon editing therefore has no target for other
    /// project types.
    /// </summary>
    internal TelsarenProject? IconProject => IsDesktopProject ? _currentProject : null;

    /// <summary>
    /// The reference check ignores calls for a project that is no longer selected or is not a
    /// desktop project. The new snapshot copies the current settings and replaces only the icon set
    /// and its default PNG. It then goes through CommitProjectSettings, so the veto, theme
    /// validation, preview refresh and commit callback all apply.
    /// </summary>
    internal void CommitAppIcons(TelsarenProject project, ApplicationIconSet icons)
    {
        if (!ReferenceEquals(IconProject, project)) return;
        var previous = CreateProjectSettingsSnapshot();
        CommitProjectSettings(
            previous,
            previous with { AppIcons = icons, AppIconData = icons.DefaultPng });
    }

    /// <summary>
    /// HasAppIcon follows whether the icon set is empty, even when resolving a 96-pixel PNG then
    /// fails with InvalidDataException. In that case data stays null and the preview bitmap is
    /// cleared. The old bitmap is disposed only after the property points at its replacement, so a
    /// binding never holds a disposed bitmap.
    /// </summary>
    private void RefreshAppIconPreview(TelsarenProject project)
    {
        HasAppIcon = !project.AppIcons.IsEmpty;
        byte[]? data = null;
        try
        {
            data = ApplicationIconResolver.ResolvePng(project.AppIcons, 96);
        }
        catch (InvalidDataException)
        {
        }
        var old = AppIconBitmap;
        AppIconBitmap = CreateBitmapFromBytes(data);
        old?.Dispose();
    }

    /// <summary>
    /// Returns null for null or empty input. Any decode exception is caught and also yields null,
    /// so a corrupt icon shows no preview instead of failing the panel.
    /// </summary>
    private static Bitmap? CreateBitmapFromBytes(byte[]? data)
    {
        if (data is null || data.Length == 0) return null;
        try
        {
            using var stream = new MemoryStream(data);
            return new Bitmap(stream);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Raised after any live write to the project name or build settings, and after a project
    /// settings commit.
    /// </summary>
    public Action? BuildSettingsChanged { get; set; }
    /// <summary>
    /// Receives the load baseline and the current settings once per CommitPendingBuildSettings call
    /// that finds a real difference.
    /// </summary>
    public Action<TelsarenProject, BuildSettingsSnapshot, BuildSettingsSnapshot>?
        BuildSettingsEditCommitted { get; set; }
    public Action<TelsarenProject, ProjectSettingsSnapshot, ProjectSettingsSnapshot>?
        ProjectSettingsCommitted { get; set; }

    /// <summary>
    /// Integer baselines that match the project model. The decimal properties above are compared
    /// only after FlushBuildSettings has cast them.
    /// </summary>
    private int _majorVersionAtLoad;
    private int _minorVersionAtLoad;
    private int _patchVersionAtLoad;

    [ObservableProperty]
    public partial bool IsClassNode { get; set; }

    [ObservableProperty]
    public partial string TypeKindLabel { get; set; } = "";

    [ObservableProperty]
    public partial bool ShowSuperclass { get; set; }

    [ObservableProperty]
    public partial bool ShowScope { get; set; } = true;

    [ObservableProperty]
    public partial bool ShowNamespace { get; set; }

    [ObservableProperty]
    public partial bool ShowBuildScope { get; set; }

    [ObservableProperty]
    public partial bool CanEditBuildScope { get; set; }

    [ObservableProperty]
    public partial string BuildScopeUnavailableReason { get; set; } = "";

    /// <summary>
    /// Lists every SourceBuildScope value, in declaration order, for the scope picker.
    /// </summary>
    public static IReadOnlyList<SourceBuildScope> BuildScopeOptions { get; } =
        Enum.GetValues<SourceBuildScope>();

    [ObservableProperty]
    public partial SourceBuildScope SelectedBuildScope { get; set; }

    [ObservableProperty]
    public partial bool CanEditClassName { get; set; } = true;

    [ObservableProperty]
    public partial bool CanEditClassModifiers { get; set; } = true;

    [ObservableProperty]
    public partial string ClassName { get; set; } = "";

    [ObservableProperty]
    public partial string SourceNamespace { get; set; } = "";

    [ObservableProperty]
    public partial string Superclass { get; set; } = "";

    [ObservableProperty]
    public partial string ClassScope { get; set; } = "Public";

    /// <summary>
    /// Choices for the scope picker. ClassScope defaults to "Public", the first entry, and MenuBar
    /// and Toolbar loads reset it to that value.
    /// </summary>
    public static List<string> ClassScopeOptions { get; } = ["Public", "Protected", "Private"];

    [ObservableProperty]
    public partial bool IsAbstract { get; set; }

    [ObservableProperty]
    public partial bool ShowAvailableInDesigner { get; set; }

    [ObservableProperty]
    public partial bool IsAvailableInDesignerEnabled { get; set; }

    [ObservableProperty]
    public partial bool AvailableInDesigner { get; set; }

    [ObservableProperty]
    public partial bool ShowSourceAdvanced { get; set; }

    [ObservableProperty]
    public partial bool IsSourceAdvancedExpanded { get; set; }

    /// <summary>
    /// The generated setter also raises IsSourceDeprecationMessageEnabled, which just mirrors this
    /// flag, so the message box enables with the checkbox.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSourceDeprecationMessageEnabled))]
    public partial bool SourceIsDeprecated { get; set; }

    [ObservableProperty]
    public partial string SourceDeprecationMessage { get; set; } = "";

    [ObservableProperty]
    public partial bool ShowSourceTypeParameters { get; set; }

    [ObservableProperty]
    public partial string SourceTypeParametersText { get; set; } = "";

    /// <summary>
    /// While set, OnClassNameChanged applies typed names directly through FlushSourceEdits instead
    /// of asking the host for a semantic rename. BeginInitialSourceNameEdit arms it and
    /// CommitPendingRename clears it.
    /// </summary>
    private bool _isInitialSourceNameEdit;

    [ObservableProperty]
    public partial bool IsImageAssetNode { get; set; }

    [ObservableProperty]
    public partial string AssetName { get; set; } = "";

    [ObservableProperty]
    public partial string AssetLogicalPath { get; set; } = "";

    [ObservableProperty]
    public partial string AssetLogicalSize { get; set; } = "";

    [ObservableProperty]
    public partial string AssetScaleSummary { get; set; } = "";

    /// <summary>
    /// One formatted line per image variant, rebuilt by PopulateImageAssetDetails in ascending
    /// scale order.
    /// </summary>
    public ObservableCollection<string> AssetVariants { get; } = [];

    [ObservableProperty]
    public partial IImage? AssetPreviewImage { get; set; }

    [ObservableProperty]
    public partial bool HasAssetPreview { get; set; }

    [ObservableProperty]
    public partial bool IsProjectResourceFileNode { get; set; }

    [ObservableProperty]
    public partial string ResourceName { get; set; } = "";

    [ObservableProperty]
    public partial string ResourceRelativePath { get; set; } = "";

    [ObservableProperty]
    public partial string ResourceSizeSummary { get; set; } = "";

    private string? _assetLogicalPathAtLoad;
    private string? _currentAssetLogicalPath;
    private TelsarenProject? _assetProject;
    /// <summary>
    /// Separate from _assetProject because shared assets have a null project. This flag, not the
    /// project, marks that an image asset is loaded.
    /// </summary>
    private bool _hasAssetOwner;
    /// <summary>
    /// True only while the host's ImageAssetNameEdited callback runs. A commit that re-enters from
    /// that callback is ignored and cannot report a half-applied rename.
    /// </summary>
    private bool _isApplyingLiveImageAssetRename;
    private string? _resourceRelativePathAtLoad;
    private string? _currentResourceRelativePath;
    private TelsarenProject? _resourceProject;
    /// <summary>
    /// Plays the same role for resource files as _hasAssetOwner does for assets, because shared
    /// resources also have a null project.
    /// </summary>
    private bool _hasResourceOwner;
    private bool _isApplyingLiveProjectResourceRename;

    [ObservableProperty]
    public partial bool IsFolderNode { get; set; }

    [ObservableProperty]
    public partial string FolderName { get; set; } = "";

    private string? _folderPathAtLoad;
    private string? _currentFolderPath;
    private TelsarenProject? _folderProject;
    /// <summary>
    /// Guards CommitPendingFolderRename against re-entry while FolderNameEdited runs, as with the
    /// asset and resource flags.
    /// </summary>
    private bool _isApplyingLiveFolderRename;

    internal Func<SourceFile, IReadOnlyList<string>, bool, Task>? InterfacesEditRequested { get; set; }

    /// <summary>
    /// A host handler takes precedence and receives the file, the names and whether to generate
    /// members. Without one, the interfaces are written straight into the source by SetInterfaces.
    /// That path does nothing when no parsed source is loaded.
    /// </summary>
    internal Task ApplyInterfacesAsync(List<string> interfaces, bool generateMembers)
    {
        if (_currentSourceFile is not null && InterfacesEditRequested is not null)
            return InterfacesEditRequested(
                _currentSourceFile, interfaces, generateMembers);
        SetInterfaces(interfaces);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Host-supplied catalogue of interface names available in the solution
    /// (Standard Library contracts plus user-defined protocols).
    /// </summary>
    public Func<List<string>>? GetAvailableInterfaces { get; set; }

    /// <summary>
    /// Host-supplied catalogue of superclass names available in the solution
    /// (Standard Library classes plus user-defined classes).
    /// </summary>
    public Func<List<string>>? GetAvailableSuperclasses { get; set; }

    /// <summary>
    /// A missing predicate hides the designer option. It feeds both the load path and
    /// RefreshAvailableInDesignerState.
    /// </summary>
    public Func<SourceFile, bool>? CanShowAvailableInDesigner { get; set; }

    /// <summary>
    /// Consulted only when the option is shown. A missing predicate counts as enabled, so the
    /// checkbox is editable by default.
    /// </summary>
    public Func<SourceFile, bool>? CanEnableAvailableInDesigner { get; set; }

    public Action<string, string>? SuperclassEditCommitted { get; set; }

    public Action<SourceFile, string, string>? RenameCommitted { get; set; }
    /// <summary>
    /// Veto hook for live source renames, called with the file, the old name and the new name. A
    /// false result makes FlushSourceEdits stop before any code or name is written.
    /// </summary>
    public Func<SourceFile, string, string, bool>? SourceNameEdited { get; set; }
    /// <summary>
    /// Receives the file, the character offset of the declared type name (or -1 when it was not
    /// found) and the requested name. OnClassNameChanged starts it without awaiting the task.
    /// </summary>
    internal Func<SourceFile, int, string, Task<bool>>? SemanticRenameRequested { get; set; }
    public Action? ItemNameChanged { get; set; }
    public Action? SourceMetadataChanged { get; set; }
    public Action<SourceFile>? SourceNameTextChanged { get; set; }
    public Action<SourceFile>? UncommittedSourceTextChanged { get; set; }

    /// <summary>
    /// Arms the initial-name mode only when a source file is loaded. Without a file there is
    /// nothing for CompleteInitialSourceNameEdit to commit.
    /// </summary>
    internal void BeginInitialSourceNameEdit()
        => _isInitialSourceNameEdit = _currentSourceFile is not null;

    /// <summary>
    /// Commits only once the typed name has really been applied to the model. The proposal is
    /// normalised first: "Box(Of T)" becomes "Box", and a plain "  Box " is trimmed to "Box". If a
    /// veto or invalid text left the file under its old name, the rename stays pending and the mode
    /// stays armed.
    /// </summary>
    internal void CompleteInitialSourceNameEdit(string proposedName)
    {
        if (!_isInitialSourceNameEdit || _currentSourceFile is null)
        {
            return;
        }
        var normalised = TrySplitSourceNameTypeParameters(proposedName, out var splitName, out _)
            ? splitName
            : proposedName.Trim();
        if (normalised == _currentSourceFile.Name)
        {
            CommitPendingRename();
        }
    }

    /// <summary>
    /// Leaving the initial edit commits whatever name was reached, even if it differs from the last
    /// proposal. CommitPendingRename also disarms the mode.
    /// </summary>
    internal void EndInitialSourceNameEdit()
    {
        if (_isInitialSourceNameEdit)
        {
            CommitPendingRename();
        }
    }

    public event Action? FocusNameRequested;

    public void RequestFocusName() => FocusNameRequested?.Invoke();

    /// <summary>
    /// Carries the bare name after a typed type-parameter suffix was split off, so the view can
    /// replace its text. For example, "Box(Of T)" produces "Box".
    /// </summary>
    public event Action<string>? SourceNameNormalised;

    public Func<TelsarenProject, string, string, bool>? ImageAssetNameEdited { get; set; }
    public Action<TelsarenProject, string, string>? ImageAssetRenameCommitted { get; set; }

    public event Action? FocusImageAssetNameRequested;

    public void RequestFocusImageAssetName() => FocusImageAssetNameRequested?.Invoke();

    /// <summary>
    /// Live rename of an image asset as the user types. Only the leaf changes and the parent path
    /// is kept: current "Icons/app" with AssetName "logo" gives "Icons/logo", and a root-level
    /// "app" gives "logo". Blank text, or text equal to the current leaf, writes nothing.
    /// </summary>
    private void FlushImageAssetNameEdit()
    {
        if (_suppressFlush || !_hasAssetOwner || string.IsNullOrEmpty(_currentAssetLogicalPath))
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(AssetName))
        {
            return;
        }
        var newLeaf = AssetName.Trim();
        var currentPath = _currentAssetLogicalPath;
        // The comparison is ordinal, so a case-only change such as "Logo" to "logo" is still sent
        // to the host.
        if (string.Equals(newLeaf, FolderHelper.GetLeafName(currentPath), StringComparison.Ordinal))
        {
            return;
        }
        // The baseline is captured before the host callback and written back after it. Whatever
        // the callback does to the fields, the commit still reports the change from the name the
        // asset had when it was selected.
        var pathAtLoad = _assetLogicalPathAtLoad;
        var parent = FolderHelper.GetParent(currentPath);
        var newPath = string.IsNullOrEmpty(parent) ? newLeaf : parent + "/" + newLeaf;
        // Without a handler no live rename takes place and the stored paths stay as they were.
        if (ImageAssetNameEdited is null)
        {
            return;
        }
        var renamed = false;
        _isApplyingLiveImageAssetRename = true;
        try
        {
            renamed = ImageAssetNameEdited(_assetProject!, currentPath, newPath);
        }
        finally
        {
            _isApplyingLiveImageAssetRename = false;
        }
        // On rejection the typed AssetName stays in the box, but the stored paths still name the
        // asset's current location.
        if (!renamed)
        {
            return;
        }
        _assetLogicalPathAtLoad = pathAtLoad;
        _currentAssetLogicalPath = newPath;
        AssetLogicalPath = newPath;
    }

    /// <summary>
    /// Reports the net change once. Several live renames, "Icons/app" to "Icons/logo" to
    /// "Icons/brand", commit as one "Icons/app" to "Icons/brand". The comparison ignores case, so a
    /// case-only net change is not reported. The baseline then moves to the current path.
    /// </summary>
    public void CommitPendingImageAssetRename()
    {
        if (_isApplyingLiveImageAssetRename || !_hasAssetOwner ||
            string.IsNullOrEmpty(_assetLogicalPathAtLoad) ||
            string.IsNullOrEmpty(_currentAssetLogicalPath))
        {
            return;
        }
        if (string.Equals(_assetLogicalPathAtLoad, _currentAssetLogicalPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        ImageAssetRenameCommitted?.Invoke(_assetProject!, _assetLogicalPathAtLoad, _currentAssetLogicalPath);
        _assetLogicalPathAtLoad = _currentAssetLogicalPath;
    }

    public Func<TelsarenProject, string, string, bool>? ProjectResourceNameEdited { get; set; }
    public Action<TelsarenProject, string, string>? ProjectResourceRenameCommitted { get; set; }

    public event Action? FocusProjectResourceNameRequested;

    public void RequestFocusProjectResourceName() => FocusProjectResourceNameRequested?.Invoke();

    /// <summary>
    /// Resource files use the same live-rename pattern as image assets. Current "docs/readme.txt"
    /// with ResourceName "notes.txt" gives "docs/notes.txt".
    /// </summary>
    private void FlushProjectResourceNameEdit()
    {
        if (_suppressFlush || !_hasResourceOwner || string.IsNullOrEmpty(_currentResourceRelativePath))
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(ResourceName))
        {
            return;
        }
        var newLeaf = ResourceName.Trim();
        var currentPath = _currentResourceRelativePath;
        if (string.Equals(newLeaf, FolderHelper.GetLeafName(currentPath), StringComparison.Ordinal))
        {
            return;
        }
        var pathAtLoad = _resourceRelativePathAtLoad;
        var parent = FolderHelper.GetParent(currentPath);
        var newPath = string.IsNullOrEmpty(parent) ? newLeaf : parent + "/" + newLeaf;
        if (ProjectResourceNameEdited is null)
        {
            return;
        }
        var renamed = false;
        _isApplyingLiveProjectResourceRename = true;
        try
        {
            renamed = ProjectResourceNameEdited(_resourceProject!, currentPath, newPath);
        }
        finally
        {
            _isApplyingLiveProjectResourceRename = false;
        }
        if (!renamed)
        {
            return;
        }
        _resourceRelativePathAtLoad = pathAtLoad;
        // The accepted path is normalised through ProjectResourcePathHelper before it becomes the
        // current path. Later commits and comparisons then use the normalised form.
        _currentResourceRelativePath = ProjectResourcePathHelper.NormalizeRelativePath(newPath);
        ResourceRelativePath = _currentResourceRelativePath;
    }

    /// <summary>
    /// Compares the selection-time path with the current normalised path, ignoring case. It reports
    /// the net rename once and then moves the baseline forward.
    /// </summary>
    public void CommitPendingProjectResourceRename()
    {
        if (_isApplyingLiveProjectResourceRename || !_hasResourceOwner ||
            string.IsNullOrEmpty(_resourceRelativePathAtLoad) ||
            string.IsNullOrEmpty(_currentResourceRelativePath))
        {
            return;
        }
        if (string.Equals(_resourceRelativePathAtLoad, _currentResourceRelativePath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        ProjectResourceRenameCommitted?.Invoke(_resourceProject!, _resourceRelativePathAtLoad, _currentResourceRelativePath);
        _resourceRelativePathAtLoad = _currentResourceRelativePath;
    }

    public Func<string, string, TelsarenProject?, bool>? FolderNameEdited { get; set; }
    public Action<string, string, TelsarenProject?>? FolderRenameCommitted { get; set; }

    public event Action? FocusFolderNameRequested;

    public void RequestFocusFolderName() => FocusFolderNameRequested?.Invoke();

    /// <summary>
    /// Live folder rename using the same leaf-in-parent rule: "src/ui" renamed to "views" becomes
    /// "src/views". The project passed to the host is null for shared-code folders. Unlike the
    /// asset and resource paths, no displayed path property is updated here.
    /// </summary>
    private void FlushFolderNameEdit()
    {
        if (_suppressFlush || _currentFolderPath is null || _currentNode is null)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(FolderName))
        {
            return;
        }
        var newLeaf = FolderName.Trim();
        var currentPath = _currentFolderPath;
        if (string.Equals(newLeaf, FolderHelper.GetLeafName(currentPath), StringComparison.Ordinal))
        {
            return;
        }
        var pathAtLoad = _folderPathAtLoad;
        var parent = FolderHelper.GetParent(currentPath);
        var newPath = string.IsNullOrEmpty(parent) ? newLeaf : parent + "/" + newLeaf;
        if (FolderNameEdited is null)
        {
            return;
        }
        var renamed = false;
        _isApplyingLiveFolderRename = true;
        try
        {
            renamed = FolderNameEdited(currentPath, newPath, _folderProject);
        }
        finally
        {
            _isApplyingLiveFolderRename = false;
        }
        if (!renamed)
        {
            return;
        }
        _folderPathAtLoad = pathAtLoad;
        _currentFolderPath = newPath;
    }

    /// <summary>
    /// Requires a loaded folder node. It reports the net path change, ignoring case, and then moves
    /// the baseline.
    /// </summary>
    public void CommitPendingFolderRename()
    {
        if (_isApplyingLiveFolderRename || _folderPathAtLoad is null ||
            _currentFolderPath is null || _currentNode is null)
        {
            return;
        }
        if (string.Equals(_folderPathAtLoad, _currentFolderPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        FolderRenameCommitted?.Invoke(_folderPathAtLoad, _currentFolderPath, _folderProject);
        _folderPathAtLoad = _currentFolderPath;
    }

    /// <summary>
    /// Compares ignoring case, so a case-only rename does not count as pending here.
    /// CommitPendingRename uses an ordinal comparison and still reports such a change.
    /// </summary>
    internal bool HasPendingRename =>
        _currentSourceFile is not null &&
        _nameAtLoad is not null &&
        !_currentSourceFile.Name.Equals(_nameAtLoad, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null documentId matches whatever source file is loaded. A non-null id must match the
    /// current file's Id.
    /// </summary>
    internal bool HasUncommittedSourceDraft(string? documentId) =>
        _currentSourceFile is not null &&
        (documentId is null || _currentSourceFile.Id == documentId) &&
        _hasUncommittedSourceNameDraft;

    /// <summary>
    /// Callers check that a source file is loaded before calling, because the callback is given the
    /// file without a null check.
    /// </summary>
    private void NotifyUncommittedSourceNameDraft()
    {
        _hasUncommittedSourceNameDraft = true;
        UncommittedSourceTextChanged?.Invoke(_currentSourceFile!);
    }

    /// <summary>
    /// Disarms the initial-name mode first, so every call ends that mode even when there is nothing
    /// to commit. The comparison is ordinal, so "widget" to "Widget" is committed.
    /// </summary>
    public void CommitPendingRename()
    {
        _isInitialSourceNameEdit = false;
        if (_currentSourceFile is null || _nameAtLoad is null)
        {
            return;
        }
        if (_currentSourceFile.Name.Equals(_nameAtLoad, StringComparison.Ordinal))
        {
            return;
        }
        RenameCommitted?.Invoke(_currentSourceFile, _nameAtLoad, _currentSourceFile.Name);
        _nameAtLoad = _currentSourceFile.Name;
    }

    /// <summary>
    /// An empty or blank name shows an error and leaves the model alone. A name equal to the
    /// current one clears the error. On approval, the trimmed name goes to both the project and its
    /// BuildSettings.AppName. A veto returns before the error is cleared, so a message from an
    /// earlier blank entry stays visible.
    /// </summary>
    private void FlushProjectName()
    {
        if (_suppressFlush || _currentProject is null)
        {
            return;
        }
        var trimmed = ProjectName.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            SetProjectNameError("Project name cannot be empty.");
            return;
        }
        var oldName = _currentProject.Name;
        if (string.Equals(trimmed, oldName, StringComparison.Ordinal))
        {
            ClearProjectNameError();
            return;
        }
        if (ProjectNameEdited?.Invoke(_currentProject, oldName, trimmed) == false)
        {
            return;
        }
        _currentProject.Name = trimmed;
        _currentProject.BuildSettings.AppName = trimmed;
        ClearProjectNameError();
        BuildSettingsChanged?.Invoke();
    }

    private void SetProjectNameError(string message)
    {
        ProjectNameError = message;
        HasProjectNameError = true;
    }

    private void ClearProjectNameError()
    {
        ProjectNameError = "";
        HasProjectNameError = false;
    }

    /// <summary>
    /// Acts only while the selected node is the solution root. A blank or unchanged name is ignored
    /// without an error, unlike projects. An approved name updates the solution, the node and the
    /// header together.
    /// </summary>
    private void FlushSolutionName()
    {
        if (_suppressFlush || _currentNode?.NodeKind != NavigatorNodeKind.SolutionRoot ||
            _currentSolution is null)
            return;
        var trimmed = SolutionName.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            return;
        var oldName = _currentSolution.Name;
        if (string.Equals(trimmed, oldName, StringComparison.Ordinal))
            return;
        if (SolutionNameEdited?.Invoke(oldName, trimmed) == false)
            return;
        _currentSolution.Name = trimmed;
        _currentNode!.Name = trimmed;
        HeaderText = trimmed;
        SolutionNameChanged?.Invoke();
    }

    /// <summary>
    /// Rewrites every build setting from the current property values, not only the one that
    /// changed. TargetRids is rebuilt in this fixed order: win-x64, win-arm64, osx-arm64, osx-x64,
    /// linux-x64, linux-arm64. Because loads set these properties under _suppressFlush, a
    /// half-loaded project is never flushed.
    /// </summary>
    private void FlushBuildSettings()
    {
        if (_suppressFlush || _currentProject is null)
        {
            return;
        }
        var settings = _currentProject.BuildSettings;
        settings.MajorVersion = (int)MajorVersion;
        settings.MinorVersion = (int)MinorVersion;
        settings.PatchVersion = (int)PatchVersion;
        settings.CommandLineArgs = CommandLineArgs;
        settings.IncludeODBCSupport = IncludeODBCSupport;
        settings.IncludeVideoSupport = IncludeVideoSupport;
        settings.TargetRids.Clear();
        if (IsTargetWinX64) settings.TargetRids.Add("win-x64");
        if (IsTargetWinArm64) settings.TargetRids.Add("win-arm64");
        if (IsTargetOsxArm64) settings.TargetRids.Add("osx-arm64");
        if (IsTargetOsxX64) settings.TargetRids.Add("osx-x64");
        if (IsTargetLinuxX64) settings.TargetRids.Add("linux-x64");
        if (IsTargetLinuxArm64) settings.TargetRids.Add("linux-arm64");
        BuildSettingsChanged?.Invoke();
    }

    /// <summary>
    /// Writes the trimmed namespace only while the namespace field is shown, which excludes App
    /// classes, nested types and kinds that have no namespace.
    /// </summary>
    private void FlushSourceNamespace()
    {
        if (_suppressFlush || _currentSourceFile is null || !ShowNamespace)
        {
            return;
        }
        var trimmed = SourceNamespace.Trim();
        if (string.Equals(_currentSourceFile.Namespace, trimmed, StringComparison.Ordinal))
        {
            return;
        }
        _currentSourceFile.Namespace = trimmed;
        SourceMetadataChanged?.Invoke();
    }

    /// <summary>
    /// Both guards must pass: the scope row is visible and the kind may change scope. For MenuBar,
    /// Toolbar and App files, selecting a scope therefore changes nothing in the model.
    /// </summary>
    private void FlushBuildScope()
    {
        if (_suppressFlush || _currentSourceFile is null || !ShowBuildScope || !CanEditBuildScope)
        {
            return;
        }
        if (_currentSourceFile.BuildScope == SelectedBuildScope)
        {
            return;
        }
        _currentSourceFile.BuildScope = SelectedBuildScope;
        SourceMetadataChanged?.Invoke();
    }

    /// <summary>
    /// Ignored while the checkbox is disabled. That matters because RefreshAvailableInDesignerState
    /// writes AvailableInDesigner as false when the checkbox is disabled, and that false must not
    /// reach the model.
    /// </summary>
    private void FlushAvailableInDesigner()
    {
        if (_suppressFlush || _currentSourceFile is null || !IsAvailableInDesignerEnabled)
        {
            return;
        }
        if (_currentSourceFile.AvailableInDesigner == AvailableInDesigner)
        {
            return;
        }
        _currentSourceFile.AvailableInDesigner = AvailableInDesigner;
        SourceMetadataChanged?.Invoke();
    }

    /// <summary>
    /// Re-parses the current code so edits made elsewhere since selection are kept. A non-null
    /// _parsedSource is required, which excludes MenuBar and Toolbar files. The message is stored
    /// only when the type is deprecated and the text is not blank; otherwise it becomes null.
    /// </summary>
    private void FlushSourceDeprecationMetadata()
    {
        if (_suppressFlush || _currentSourceFile is null || _parsedSource is null)
        {
            return;
        }
        var reparsed = _parser.Parse(_currentSourceFile.Code);
        if (reparsed is null)
        {
            return;
        }
        _parsedSource = reparsed;
        _parsedSource.IsDeprecated = SourceIsDeprecated;
        _parsedSource.DeprecationMessage =
            SourceIsDeprecated && !string.IsNullOrWhiteSpace(SourceDeprecationMessage)
                ? SourceDeprecationMessage
                : null;
        _currentSourceFile.Code = _parser.Reassemble(_parsedSource);
        SourceMetadataChanged?.Invoke();
    }

    public bool IsSourceDeprecationMessageEnabled => SourceIsDeprecated;

    /// <summary>
    /// Main write path for the type declaration, covering name, superclass, scope, abstract flag,
    /// type parameters and, through SetInterfaces, the implements clause. Passing
    /// overrideImplementsClause with a null clause removes the clause. sourceNameTyping marks a
    /// call from name typing. Vetoed renames then flag a draft, and code changes raise
    /// SourceNameTextChanged instead of SourceMetadataChanged.
    /// </summary>
    private void FlushSourceEdits(
        string? implementsClauseOverride = null,
        bool overrideImplementsClause = false,
        bool sourceNameTyping = false)
    {
        if (_suppressFlush || _currentSourceFile is null)
        {
            return;
        }
        // MenuBar and Toolbar files have no parsed declaration but may still be renamed. Any other
        // file whose code failed to parse is left alone.
        if (_parsedSource is null &&
            _currentSourceFile.Kind is not (SourceKind.MenuBar or SourceKind.Toolbar))
            return;
        var trimmedName = ClassName.Trim();
        if (string.IsNullOrWhiteSpace(trimmedName))
        {
            // Don't write garbage to the source — keep the previous name in
            // the reassembled source so the user can pick up where they left
            // off when they re-select the node.
            return;
        }
        if (!IsValidSourceTypeName(ClassName))
        {
            return;
        }

        var oldName = _currentSourceFile.Name;
        var nameChanged = !trimmedName.Equals(oldName, StringComparison.Ordinal);
        // Kept so notifications fire only when the reassembled code differs from what was there
        // before.
        var originalCode = _currentSourceFile.Code;
        if (_currentSourceFile.Kind is not (SourceKind.MenuBar or SourceKind.Toolbar))
        {
            // Starts from a fresh parse of the current code, not the selection-time parse, so
            // reassembly does not overwrite later edits. A parse failure stops the flush with
            // nothing written.
            var reparsed = _parser.Parse(_currentSourceFile.Code);
            if (reparsed is null)
            {
                return;
            }
            _parsedSource = reparsed;
            if (overrideImplementsClause)
            {
                _parsedSource.ImplementsClause = implementsClauseOverride;
            }
        }

        // Rename the source-defined type before reassembly.
        if (nameChanged && SourceNameEdited is not null)
        {
            // The veto runs before any reassembly, so a rejected name leaves both code and name as
            // they were. The fresh parse has still replaced _parsedSource.
            if (!SourceNameEdited(_currentSourceFile, oldName, trimmedName))
            {
                if (sourceNameTyping)
                {
                    NotifyUncommittedSourceNameDraft();
                }
                return;
            }
        }

        if (_parsedSource is not null)
        {
            var newSuperclass = string.IsNullOrWhiteSpace(Superclass)
                ? null
                : Superclass.Trim();
            // Typed parameters are normalised only when their field is shown. Otherwise the parsed
            // parameters are carried over unchanged.
            var newTypeParameters = ShowSourceTypeParameters
                ? SourceMemberParser.NormaliseTypeParameters(SourceTypeParametersText)
                : _parsedSource.TypeParameters;
            _parsedSource.TypeParameters = newTypeParameters;
            // The declaration line is rebuilt from the inspector values. The type keyword and the
            // implements clause come from the parse, so editing a class does not change it into
            // another kind.
            _parsedSource.TypeDeclarationLine = SourceMemberParser.BuildTypeDeclarationLine(
                ClassScope,
                IsAbstract,
                _parsedSource.TypeKeyword,
                trimmedName,
                newTypeParameters,
                newSuperclass,
                _parsedSource.ImplementsClause);
            _parsedSource.TypeName = trimmedName;
            _parsedSource.InheritsClause = newSuperclass;
            _currentSourceFile.Code = _parser.Reassemble(_parsedSource);
        }
        else if (!nameChanged)
        {
            // A MenuBar or Toolbar flush that does not change the name has nothing to write.
            return;
        }

        // The name is written to the file and its navigator node only after the code is
        // reassembled, so a host reacting to ItemNameChanged sees matching code.
        if (nameChanged)
        {
            _currentSourceFile.Name = trimmedName;
            if (_currentNode is not null)
            {
                _currentNode.Name = trimmedName;
            }
            ItemNameChanged?.Invoke();
        }
        _hasUncommittedSourceNameDraft = false;

        // Re-asks the host's designer predicates against the updated file. Its write to
        // AvailableInDesigner cannot change the model, because it either matches the stored value
        // or is rejected by the enabled guard.
        RefreshAvailableInDesignerState();

        // Notifies only when the code text really changed. A MenuBar rename updates the name and
        // raises ItemNameChanged but no code notification.
        if (!string.Equals(_currentSourceFile.Code, originalCode, StringComparison.Ordinal))
        {
            if (sourceNameTyping && SourceNameTextChanged is not null)
            {
                SourceNameTextChanged(_currentSourceFile);
            }
            else
            {
                SourceMetadataChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Uses the same rules as the source load: the option is shown only when the host says so,
    /// enabled unless the host says no, and checked only if it is enabled and the file already has
    /// it set.
    /// </summary>
    private void RefreshAvailableInDesignerState()
    {
        if (_currentSourceFile is null)
        {
            return;
        }
        ShowAvailableInDesigner = CanShowAvailableInDesigner?.Invoke(_currentSourceFile) == true;
        IsAvailableInDesignerEnabled =
            ShowAvailableInDesigner && (CanEnableAvailableInDesigner?.Invoke(_currentSourceFile) ?? true);
        AvailableInDesigner = IsAvailableInDesignerEnabled && _currentSourceFile.AvailableInDesigner;
    }

    /// <summary>Read the current Interfaces clause from the parsed source.</summary>
    public HashSet<string> GetCurrentInterfaces()
    {
        // The set ignores case, so "IDisposable" and "idisposable" count once. It comes back empty
        // when no file is loaded, the code does not parse or there is no implements clause.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var implementsClause = _currentSourceFile is null
            ? null
            : _parser.Parse(_currentSourceFile.Code)?.ImplementsClause;
        if (implementsClause is null)
        {
            return set;
        }

        foreach (var name in SourceMemberParser.SplitParameters(implementsClause))
        {
            set.Add(name.Trim());
        }
        return set;
    }

    /// <summary>
    /// Assigning the property runs OnSuperclassChanged, which rewrites the declaration through
    /// FlushSourceEdits.
    /// </summary>
    public void SetSuperclass(string value)
    {
        Superclass = value;
    }

    /// <summary>
    /// An empty list becomes a null clause, which removes the implements clause. Two names become
    /// "A, B".
    /// </summary>
    public void SetInterfaces(List<string> interfaces)
    {
        if (_parsedSource is null || _currentSourceFile is null)
        {
            return;
        }
        var joined = interfaces.Count > 0 ? string.Join(", ", interfaces) : null;
        FlushSourceEdits(joined, overrideImplementsClause: true);
    }

    /// <summary>
    /// The model already holds the live values from FlushBuildSettings, so this compares the
    /// load-time baseline with the project as it is now. The spread expressions copy TargetRids
    /// into new lists, so later edits cannot alter a snapshot already given to the host. Baselines
    /// move only after a real difference is reported.
    /// </summary>
    public void CommitPendingBuildSettings()
    {
        if (_currentProject is null)
        {
            return;
        }
        var settings = _currentProject.BuildSettings;
        var oldSnapshot = new BuildSettingsSnapshot(
            _majorVersionAtLoad,
            _minorVersionAtLoad,
            _patchVersionAtLoad,
            _commandLineArgsAtLoad,
            [.. _targetRidsAtLoad],
            _includeODBCSupportAtLoad,
            _includeVideoSupportAtLoad);
        var newSnapshot = new BuildSettingsSnapshot(
            settings.MajorVersion,
            settings.MinorVersion,
            settings.PatchVersion,
            settings.CommandLineArgs,
            [.. settings.TargetRids],
            settings.IncludeODBCSupport,
            settings.IncludeVideoSupport);
        if (BuildSettingsSnapshotsEqual(oldSnapshot, newSnapshot))
        {
            return;
        }
        BuildSettingsEditCommitted?.Invoke(_currentProject, oldSnapshot, newSnapshot);
        _majorVersionAtLoad = settings.MajorVersion;
        _minorVersionAtLoad = settings.MinorVersion;
        _patchVersionAtLoad = settings.PatchVersion;
        _commandLineArgsAtLoad = settings.CommandLineArgs;
        _targetRidsAtLoad = [.. settings.TargetRids];
        _includeODBCSupportAtLoad = settings.IncludeODBCSupport;
        _includeVideoSupportAtLoad = settings.IncludeVideoSupport;
    }

    /// <summary>
    /// Returns true when the build settings represented by the two snapshots
    /// are semantically identical. Used to suppress spurious undo entries
    /// triggered by programmatic UpdateForNode calls that touch
    /// the UI but do not change a committed property.
    /// </summary>
    private static bool BuildSettingsSnapshotsEqual(
        BuildSettingsSnapshot a,
        BuildSettingsSnapshot b)
    {
        // The RID comparison is order-sensitive but ignores case. FlushBuildSettings rebuilds the
        // list in a fixed order, so ticking and then unticking a target compares equal.
        return a.Major == b.Major &&
            a.Minor == b.Minor &&
            a.Patch == b.Patch &&
            string.Equals(a.Args, b.Args, StringComparison.Ordinal) &&
            a.TargetRids.SequenceEqual(b.TargetRids, StringComparer.OrdinalIgnoreCase) &&
            a.IncludeODBCSupport == b.IncludeODBCSupport &&
            a.IncludeVideoSupport == b.IncludeVideoSupport;
    }

    /// <summary>
    /// Offers every other Worker-type project in the solution as a worker choice. The candidates
    /// are null when no solution is loaded and the query runs lazily when enumerated.
    /// </summary>
    public ProjectSettingsViewModel? CreateProjectSettingsViewModel()
    {
        if (_currentProject is null) return null;
        var workerCandidates = _currentSolution is null
            ? null
            : _currentSolution.Projects
                .Where(candidate => candidate.Type == ProjectType.Worker &&
                    !ReferenceEquals(candidate, _currentProject))
                .Select(candidate => (candidate.Id, candidate.Name));
        return new ProjectSettingsViewModel(
            _currentProject.Name,
            CreateProjectSettingsSnapshot(),
            _currentProject.Type,
            workerCandidates,
            !string.IsNullOrWhiteSpace(_currentProject.BuildSettings.DefaultWebPage),
            _currentProject.Themes);
    }

    /// <summary>
    /// Metadata, localised string tables and byte arrays are deep-cloned, so later edits to the
    /// project do not change a snapshot already taken. With no project loaded it returns empty
    /// metadata and null members.
    /// </summary>
    public ProjectSettingsSnapshot CreateProjectSettingsSnapshot()
    {
        if (_currentProject is null)
        {
            return new ProjectSettingsSnapshot(
                new ProjectMetadata(), null, null, null, null, null, null, null);
        }
        return new ProjectSettingsSnapshot(
            _currentProject.Metadata.DeepClone(),
            _currentProject.AppIconData is { } appIconData
                ? (byte[])appIconData.Clone()
                : null,
            _currentProject.MacDmgBackgroundData is { } dmgBackgroundData
                ? (byte[])dmgBackgroundData.Clone()
                : null,
            _currentProject.LocalisedStrings.Select(table => table.DeepClone()).ToList(),
            _currentProject.BuildSettings.WorkerProjectIds.ToList(),
            null,
            null,
            _currentProject.AppIcons);
    }

    /// <summary>
    /// Does nothing when no project is loaded, when the snapshots have equal content, or when the
    /// host gate returns false. Theme validation runs before any assignment, so an exception from
    /// it leaves the project unchanged.
    /// </summary>
    public void CommitProjectSettings(
        ProjectSettingsSnapshot oldSnapshot,
        ProjectSettingsSnapshot newSnapshot)
    {
        if (_currentProject is null || oldSnapshot.ContentEquals(newSnapshot) ||
            ProjectSettingsEditAllowed?.Invoke() == false)
        {
            return;
        }
        ThemeCompiler.ValidateStorage(
            _currentProject.Themes,
            newSnapshot.Metadata.DesktopAppearance);
        _currentProject.Metadata = newSnapshot.Metadata.DeepClone();
        // A snapshot without an icon set falls back to a set built from its single default PNG
        // data.
        _currentProject.AppIcons = newSnapshot.AppIcons ?? new ApplicationIconSet(
            newSnapshot.AppIconData,
            null);
        _currentProject.MacDmgBackgroundData = newSnapshot.MacDmgBackgroundData is null
            ? null
            : (byte[])newSnapshot.MacDmgBackgroundData.Clone();
        // String tables are replaced wholesale with clones. A null table list in the snapshot
        // clears them.
        _currentProject.LocalisedStrings.Clear();
        foreach (var table in newSnapshot.LocalisedStrings ?? [])
        {
            _currentProject.LocalisedStrings.Add(table.DeepClone());
        }
        // Compile-time worker selection lives outside the launch snapshot, so
        // it must participate in the same atomic project-settings commit.
        _currentProject.BuildSettings.WorkerProjectIds =
            (newSnapshot.WorkerProjectIds ?? [])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        RefreshAppIconPreview(_currentProject);
        RefreshWebLaunchSummary(_currentProject);
        BuildSettingsChanged?.Invoke();
        // Both snapshots are cloned again for the callback, so a host that keeps them cannot share
        // state with the project or with the caller's copies.
        ProjectSettingsCommitted?.Invoke(
            _currentProject,
            oldSnapshot.DeepClone(),
            newSnapshot.DeepClone());
    }

    /// <remarks>
    /// A compiler-driven rename has already produced the matching project
    /// source and its offset edits. This deliberately avoids both Rename
    /// command recording and the grammar-driven implementation-site rewrite.
    /// </remarks>
    internal void AcceptSemanticRenameState()
    {
        // Moves the rename baseline to the name the compiler-driven rename produced.
        // CommitPendingRename then sees nothing pending.
        _nameAtLoad = _currentSourceFile?.Name;
    }

    internal void RefreshAfterSemanticRename(
        NavigatorNodeViewModel? node,
        TelsarenSolution? solution)
    {
        // Must run before UpdateForNode. Otherwise the CommitPendingRename at the start of
        // UpdateForNode would report the semantic rename a second time.
        AcceptSemanticRenameState();
        UpdateForNode(node, solution);
    }

    public void UpdateForNode(
        NavigatorNodeViewModel? node,
        TelsarenSolution? solution)
    {
        // The commits run before any field is reassigned, while every baseline and current value
        // still describes the previous selection. Reordering these after the loads below would
        // compare the new node with itself and lose the previous node's pending edits.
        CommitPendingBuildSettings();
        CommitPendingRename();
        CommitPendingImageAssetRename();
        CommitPendingProjectResourceRename();
        CommitPendingFolderRename();
        CommitPendingProjectRename();
        CommitPendingSolutionRename();
        _currentSolution = solution;
        _hasUncommittedSourceNameDraft = false;
        // Runs for every selection, including null, so any previous resource preview is always
        // cleared or replaced.
        RefreshMedia(node);
        if (node is null)
        {
            HasNode = false;
            HeaderText = "";
            NodeKindText = "";
            DetailText = "";
            IsProjectNode = false;
            IsSolutionNode = false;
            IsClassNode = false;
            ShowBuildScope = false;
            CanEditBuildScope = false;
            BuildScopeUnavailableReason = "";
            IsFolderNode = false;
            IsImageAssetNode = false;
            IsProjectResourceFileNode = false;
            IsDesktopProject = false;
            IsWebProject = false;
            IsMobileProject = false;
            HasAppIcon = false;
            AppIconBitmap = null;
            WebLaunchSummary = "";
            ClearImageAssetReferences();
            ClearProjectResourceReferences();
            ClearClassReferences();
            ClearSolutionReferences();
            ClearPluginDetails();
            return;
        }

        // Resets shared to every non-null selection. Per-kind flags and references are then set by
        // the matching case.
        IsDesktopProject = false;
        IsWebProject = false;
        IsMobileProject = false;
        HasAppIcon = false;
        AppIconBitmap = null;
        WebLaunchSummary = "";
        IsImageAssetNode = false;
        IsProjectResourceFileNode = false;
        IsSolutionNode = false;
        ClearPluginDetails();
        ShowBuildScope = false;
        CanEditBuildScope = false;
        BuildScopeUnavailableReason = "";
        HasAssetPreview = false;
        AssetPreviewImage = null;
        AssetVariants.Clear();
        HasNode = true;
        // Solution references are dropped for any other kind, so a later solution name edit cannot
        // apply to a stale solution.
        if (node.NodeKind != NavigatorNodeKind.SolutionRoot)
        {
            ClearSolutionReferences();
        }

        switch (node.NodeKind)
        {
            case NavigatorNodeKind.SolutionRoot:
            {
                ClearImageAssetReferences();
                ClearClassReferences();
                _currentNode = node;
                // The name is loaded under suppression so that loading it does not count as a
                // rename. The baseline is taken from the displayed value afterwards.
                _suppressFlush = true;
                SolutionName = solution?.Name ?? node.Name;
                _suppressFlush = false;
                _solutionNameAtLoad = SolutionName;
                HeaderText = node.Name;
                NodeKindText = "Solution";
                var count = solution?.Projects.Count ?? 0;
                // For example, 1 gives "1 project", 3 gives "3 projects", and a missing solution
                // gives "0 projects".
                DetailText = $"{count} project{(count != 1 ? "s" : "")}";
                IsSolutionNode = true;
                IsProjectNode = false;
                IsClassNode = false;
                IsFolderNode = false;
                IsImageAssetNode = false;
                IsProjectResourceFileNode = false;
                ClearProjectResourceReferences();
                break;
            }
            // The root and container kinds from here through PluginsRoot are informational only.
            // Each clears the editable references so no flush can reach a previous selection.
            case NavigatorNodeKind.SharedCodeFolder:
                HeaderText = "Shared";
                NodeKindText = "Folder";
                DetailText = "Source and assets available to every project";
                IsProjectNode = false;
                IsClassNode = false;
                IsFolderNode = false;
                IsImageAssetNode = false;
                IsProjectResourceFileNode = false;
                ClearImageAssetReferences();
                ClearProjectResourceReferences();
                ClearClassReferences();
                break;
            case NavigatorNodeKind.TestsRoot:
                HeaderText = "Tests";
                NodeKindText = "Test Sources";
                DetailText = node.Project is null ? "Test-only sources" : $"Test-only sources in {node.Project.Name}";
                IsProjectNode = false;
                IsClassNode = false;
                IsFolderNode = false;
                IsImageAssetNode = false;
                IsProjectResourceFileNode = false;
                ClearImageAssetReferences();
                ClearProjectResourceReferences();
                ClearClassReferences();
                break;
            case NavigatorNodeKind.Folder:
            {
                // The folder path is the baseline for both commit and live rename. Folders use
                // ClearClassReferences' fields but do not call it, because it would clear the
                // folder state set here.
                _currentNode = node;
                _folderProject = node.Project;
                _suppressFlush = true;
                FolderName = node.Name;
                _suppressFlush = false;
                _folderPathAtLoad = node.FolderPath;
                _currentFolderPath = node.FolderPath;
                HeaderText = "";
                NodeKindText = "";
                DetailText = node.Project is null ? "In shared code" : $"In project: {node.Project.Name}";
                IsProjectNode = false;
                IsClassNode = false;
                IsFolderNode = true;
                IsImageAssetNode = false;
                IsProjectResourceFileNode = false;
                ClearImageAssetReferences();
                ClearProjectResourceReferences();
                // No code file is attached to a folder node, so the stored
                // current-file/parsed-source pair would otherwise be stale.
                // Null it out so that stale content is no longer populated
                // into the editor fields after committing a folder rename.
                _currentSourceFile = null;
                _parsedSource = null;
                _nameAtLoad = null;
                _currentProject = null;
                break;
            }
            case NavigatorNodeKind.AssetRoot:
                HeaderText = "Assets";
                NodeKindText = "Assets";
                DetailText = node.Project is null ? "Shared by every project" : $"In project: {node.Project.Name}";
                IsProjectNode = false;
                IsClassNode = false;
                IsFolderNode = false;
                IsImageAssetNode = false;
                IsProjectResourceFileNode = false;
                ClearImageAssetReferences();
                ClearProjectResourceReferences();
                ClearClassReferences();
                break;
            case NavigatorNodeKind.AssetFolder:
                HeaderText = node.Name;
                NodeKindText = "Asset Folder";
                DetailText = node.Project is null ? "Shared by every project" : $"In project: {node.Project.Name}";
                IsProjectNode = false;
                IsClassNode = false;
                IsFolderNode = false;
                IsImageAssetNode = false;
                IsProjectResourceFileNode = false;
                ClearImageAssetReferences();
                ClearProjectResourceReferences();
                ClearClassReferences();
                break;
            case NavigatorNodeKind.ResourceRoot:
                HeaderText = "Resources";
                NodeKindText = "Resources";
                DetailText = node.Project is null ? "Shared by every project" : $"In project: {node.Project.Name}";
                IsProjectNode = false;
                IsClassNode = false;
                IsFolderNode = false;
                IsImageAssetNode = false;
                IsProjectResourceFileNode = false;
                ClearImageAssetReferences();
                ClearProjectResourceReferences();
                ClearClassReferences();
                break;
            case NavigatorNodeKind.ResourceFolder:
                HeaderText = node.Name;
                NodeKindText = "Resource Folder";
                DetailText = node.Project is null ? "Shared by every project" : $"In project: {node.Project.Name}";
                IsProjectNode = false;
                IsClassNode = false;
                IsFolderNode = false;
                IsImageAssetNode = false;
                IsProjectResourceFileNode = false;
                ClearImageAssetReferences();
                ClearProjectResourceReferences();
                ClearClassReferences();
                break;
            case NavigatorNodeKind.PluginsRoot:
                HeaderText = node.Name;
                NodeKindText = "Plugin Packages";
                DetailText = node.Project is null ? "Shared by every project" : $"In project: {node.Project.Name}";
                IsProjectNode = false;
                IsClassNode = false;
                IsFolderNode = false;
                IsImageAssetNode = false;
                IsProjectResourceFileNode = false;
                ClearImageAssetReferences();
                ClearProjectResourceReferences();
                ClearClassReferences();
                break;
            case NavigatorNodeKind.PluginLeaf:
                HeaderText = node.Name;
                NodeKindText = "Plugin Package";
                DetailText = node.Project is null ? "Shared by every project" : $"In project: {node.Project.Name}";
                IsProjectNode = false;
                IsClassNode = false;
                IsFolderNode = false;
                IsImageAssetNode = false;
                IsProjectResourceFileNode = false;
                ClearImageAssetReferences();
                ClearProjectResourceReferences();
                ClearClassReferences();
                PopulatePluginDetails(node, solution);
                break;
            case NavigatorNodeKind.ProjectFolder:
                HeaderText = node.Name;
                NodeKindText = node.Project?.Type.ToString() ?? "Project";
                DetailText = "";
                IsProjectNode = true;
                IsClassNode = false;
                IsFolderNode = false;
                IsImageAssetNode = false;
                IsProjectResourceFileNode = false;
                ClearImageAssetReferences();
                ClearProjectResourceReferences();
                ClearClassReferences();
                // Set after ClearClassReferences has nulled it, so the project name and build
                // settings hooks below target this project.
                _currentProject = node.Project;
                _currentNode = node;
                if (_currentProject is not null)
                {
                    _suppressFlush = true;
                    ProjectName = _currentProject.Name;
                    _suppressFlush = false;
                    _projectNameAtLoad = _currentProject.Name;
                    ClearProjectNameError();
                }
                // Build settings are loaded under suppression. Their baselines are taken from the
                // model afterwards, so CommitPendingBuildSettings starts from equality.
                if (_currentProject is not null)
                {
                    _suppressFlush = true;
                    MajorVersion = _currentProject.BuildSettings.MajorVersion;
                    MinorVersion = _currentProject.BuildSettings.MinorVersion;
                    PatchVersion = _currentProject.BuildSettings.PatchVersion;
                    CommandLineArgs = _currentProject.BuildSettings.CommandLineArgs;
                    IncludeODBCSupport = _currentProject.BuildSettings.IncludeODBCSupport;
                    IncludeVideoSupport = _currentProject.BuildSettings.IncludeVideoSupport;
                    var targets = _currentProject.BuildSettings.TargetRids;
                    IsTargetWinX64 = targets.Contains("win-x64");
                    IsTargetWinArm64 = targets.Contains("win-arm64");
                    IsTargetOsxArm64 = targets.Contains("osx-arm64");
                    IsTargetOsxX64 = targets.Contains("osx-x64");
                    IsTargetLinuxX64 = targets.Contains("linux-x64");
                    IsTargetLinuxArm64 = targets.Contains("linux-arm64");
                    _suppressFlush = false;
                    _majorVersionAtLoad = _currentProject.BuildSettings.MajorVersion;
                    _minorVersionAtLoad = _currentProject.BuildSettings.MinorVersion;
                    _patchVersionAtLoad = _currentProject.BuildSettings.PatchVersion;
                    _commandLineArgsAtLoad = _currentProject.BuildSettings.CommandLineArgs;
                    _targetRidsAtLoad = [.. _currentProject.BuildSettings.TargetRids];
                    _includeODBCSupportAtLoad = _currentProject.BuildSettings.IncludeODBCSupport;
                    _includeVideoSupportAtLoad = _currentProject.BuildSettings.IncludeVideoSupport;
                    IsDesktopProject = _currentProject.Type == ProjectType.Desktop;
                    IsWebProject = _currentProject.Type == ProjectType.Web;
                    IsMobileProject = _currentProject.Type == ProjectType.Mobile;
                    RefreshAppIconPreview(_currentProject);
                    RefreshWebLaunchSummary(_currentProject);
                }
                break;

            case NavigatorNodeKind.SourceFileLeaf:
            {
                IsProjectNode = false;
                IsFolderNode = false;
                IsImageAssetNode = false;
                IsProjectResourceFileNode = false;
                ClearImageAssetReferences();
                ClearProjectResourceReferences();
                // Only these kinds get the full type editor. Class, Interface and Window count as
                // class files with a superclass and abstract flag; Module and Enum do not.
                if (node.SourceFile?.Kind is SourceKind.Class or SourceKind.Module or SourceKind.Enum
                    or SourceKind.Interface or SourceKind.Window)
                {
                    var kindValue = node.SourceFile.Kind;
                    bool isClassFile = kindValue is
                        SourceKind.Class or
                        SourceKind.Interface or
                        SourceKind.Window;
                    _currentSourceFile = node.SourceFile;
                    _currentNode = node;
                    // If the code cannot be parsed, the else branch below shows generic info
                    // instead.
                    _parsedSource = _parser.Parse(node.SourceFile.Code);
                    if (_parsedSource is not null)
                    {
                        _suppressFlush = true;
                        ClassName = _parsedSource.TypeName;
                        SourceNamespace = node.SourceFile.Namespace;
                        SelectedBuildScope = node.SourceFile.BuildScope;
                        Superclass = isClassFile ? (_parsedSource.InheritsClause ?? "") : "";
                        ClassScope = SourceMemberParser.ExtractTypeScope(
                            _parsedSource.TypeDeclarationLine);
                        // Only types that can carry IsAbstract are presented
                        // with the Abstract checkbox. Modules and enums
                        // cannot be instantiated, so the row stays blank
                        // for those.
                        IsAbstract = isClassFile &&
                            SourceMemberParser.IsTypeAbstract(
                                _parsedSource.TypeDeclarationLine);
                        SourceTypeParametersText = _parsedSource.TypeParameters;
                        SourceIsDeprecated = _parsedSource.IsDeprecated;
                        SourceDeprecationMessage = _parsedSource.DeprecationMessage ?? "";
                        ShowAvailableInDesigner = CanShowAvailableInDesigner?.Invoke(_currentSourceFile) == true;
                        IsAvailableInDesignerEnabled =
                            ShowAvailableInDesigner &&
                            (CanEnableAvailableInDesigner?.Invoke(_currentSourceFile) ?? true);
                        AvailableInDesigner = IsAvailableInDesignerEnabled &&
                            _currentSourceFile.AvailableInDesigner;
                        // Metadata controls should be immediately visible when the
                        // selected type uses them. Selecting a source node must not
                        // hide an existing @Deprecated marker behind an expander click.
                        IsSourceAdvancedExpanded =
                            _parsedSource.IsDeprecated ||
                            !string.IsNullOrWhiteSpace(SourceTypeParametersText);
                        _suppressFlush = false;
                        // The baseline is the parsed type name, not the file name.
                        // CommitPendingRename compares the file's name against it later.
                        _nameAtLoad = ClassName;
                        DetailText = node.Project is null ? "In shared code" : $"In project: {node.Project.Name}";
                        TypeKindLabel = kindValue.ToString();
                        ShowSuperclass = isClassFile;
                        ShowScope = kindValue is not SourceKind.Window;
                        // A class file named "App", in any case, is the application entry type.
                        // Its name, modifiers, type parameters, namespace and build scope are
                        // locked.
                        var isApplicationTypeName = isClassFile &&
                            _currentSourceFile.Name.Equals("App", StringComparison.OrdinalIgnoreCase);
                        ShowSourceTypeParameters = !isApplicationTypeName &&
                            (kindValue == SourceKind.Class ||
                             kindValue == SourceKind.Module);
                        // The namespace is shown for Class, Module and Enum unless the file is
                        // nested under a parent module by id or by name.
                        ShowNamespace = !isApplicationTypeName && SupportsNamespaceMetadata(kindValue) &&
                            !HasParentModule(_currentSourceFile);
                        ShowBuildScope = node.Project is not null;
                        CanEditBuildScope = node.Project is not null &&
                            SourceFile.SupportsTestScope(kindValue) &&
                            !isApplicationTypeName;
                        // The reason names the kind, for example "Enum sources cannot be converted
                        // to the Test build scope.", or states that the App class must keep
                        // Application scope.
                        BuildScopeUnavailableReason = CanEditBuildScope
                            ? ""
                            : isApplicationTypeName
                                ? "The application entry class must remain Application-scoped."
                                : $"{kindValue} sources cannot be converted to the Test build scope.";
                        ShowSourceAdvanced = true;
                        CanEditClassName = !isApplicationTypeName;
                        CanEditClassModifiers = !isApplicationTypeName;
                        IsClassNode = true;
                    }
                    else
                    {
                        // Unparseable code falls back to generic info. ClearClassReferences then
                        // drops the file assigned above, so no edit can be written back into it.
                        HeaderText = node.Name;
                        NodeKindText = kindValue.ToString();
                        DetailText = node.Project is null ? "In shared code" : $"In project: {node.Project.Name}";
                        IsClassNode = false;
                        ClearClassReferences();
                    }
                }
                else if (node.SourceFile?.Kind is SourceKind.MenuBar or SourceKind.Toolbar)
                {
                    // MenuBar and Toolbar files reuse the type editor with most rows hidden. The
                    // name stays editable and is applied through FlushSourceEdits' no-parse path.
                    _currentSourceFile = node.SourceFile;
                    _currentNode = node;
                    _parsedSource = null;
                    _suppressFlush = true;
                    ClassName = node.SourceFile.Name;
                    SourceNamespace = "";
                    SelectedBuildScope = node.SourceFile.BuildScope;
                    Superclass = "";
                    ClassScope = "Public";
                    IsAbstract = false;
                    SourceTypeParametersText = "";
                    SourceIsDeprecated = false;
                    SourceDeprecationMessage = "";
                    ShowAvailableInDesigner = false;
                    IsAvailableInDesignerEnabled = false;
                    AvailableInDesigner = false;
                    IsSourceAdvancedExpanded = false;
                    _suppressFlush = false;
                    _nameAtLoad = ClassName;
                    DetailText = node.Project is null ? "In shared code" : $"In project: {node.Project.Name}";
                    TypeKindLabel = node.SourceFile.Kind == SourceKind.MenuBar
                        ? "Menu Bar"
                        : "Toolbar";
                    ShowSuperclass = false;
                    ShowScope = false;
                    ShowNamespace = false;
                    ShowBuildScope = node.Project is not null;
                    CanEditBuildScope = false;
                    BuildScopeUnavailableReason =
                        $"{node.SourceFile.Kind} designer sources cannot use the Test build scope.";
                    ShowSourceTypeParameters = false;
                    ShowSourceAdvanced = false;
                    CanEditClassName = true;
                    CanEditClassModifiers = false;
                    IsClassNode = true;
                }
                else
                {
                    HeaderText = node.Name;
                    NodeKindText = node.SourceFile?.Kind.ToString() ?? "Source";
                    DetailText = node.Project is null ? "In shared code" : $"In project: {node.Project.Name}";
                    IsClassNode = false;
                    ClearClassReferences();
                }
                break;
            }
            case NavigatorNodeKind.ImageAssetLeaf:
            {
                HeaderText = node.Name;
                NodeKindText = "Image Asset";
                // For example, 1 gives "1 image variant", 3 gives "3 image variants", and a
                // missing asset gives "0 image variants".
                var variantCount = node.ImageAsset?.Variants.Count ?? 0;
                DetailText = variantCount == 1 ? "1 image variant" : $"{variantCount} image variants";
                IsProjectNode = false;
                IsClassNode = false;
                IsFolderNode = false;
                IsImageAssetNode = true;
                IsProjectResourceFileNode = false;
                _assetProject = node.Project;
                // Set even when the project is null, because shared assets have no project but may
                // still be renamed.
                _hasAssetOwner = true;
                _assetLogicalPathAtLoad = node.ImageAsset?.LogicalPath;
                _currentAssetLogicalPath = node.ImageAsset?.LogicalPath;
                _suppressFlush = true;
                AssetName = node.ImageAsset?.Name ?? node.Name;
                _suppressFlush = false;
                AssetLogicalPath = node.ImageAsset?.LogicalPath ?? "";
                PopulateImageAssetDetails(node.ImageAsset);
                ClearProjectResourceReferences();
                ClearClassReferences();
                break;
            }
            case NavigatorNodeKind.ResourceFileLeaf:
            {
                HeaderText = node.Name;
                NodeKindText = "Resource File";
                DetailText = node.Project is null ? "Shared by every project" : $"In project: {node.Project.Name}";
                IsProjectNode = false;
                IsClassNode = false;
                IsFolderNode = false;
                IsImageAssetNode = false;
                IsProjectResourceFileNode = true;
                _resourceProject = node.Project;
                _hasResourceOwner = true;
                _resourceRelativePathAtLoad = node.ProjectResourceFile?.RelativePath;
                _currentResourceRelativePath = node.ProjectResourceFile?.RelativePath;
                _suppressFlush = true;
                ResourceName = node.ProjectResourceFile?.Name ?? node.Name;
                _suppressFlush = false;
                ResourceRelativePath = node.ProjectResourceFile?.RelativePath ?? "";
                // A missing resource shows "0 B".
                ResourceSizeSummary = FormatBytes(node.ProjectResourceFile?.Data.Length ?? 0);
                ClearImageAssetReferences();
                ClearClassReferences();
                break;
            }
            // Other kinds keep the per-kind flags and references from the previous selection,
            // apart from the shared resets above.
            default:
                break;
        }
    }

    /// <summary>
    /// Non-web projects leave the summary as it is; callers reset it to "" first. With port 0,
    /// browser launch on, loopback only and deployment port 8080 the text reads "Automatic
    /// development port; opens the configured Studio browser. Built app: port 8080, this computer
    /// only." Missing hosting metadata uses a fresh WebHostingMetadata.
    /// </summary>
    private void RefreshWebLaunchSummary(TelsarenProject project)
    {
        if (project.Type != ProjectType.Web)
        {
            return;
        }
        var metadata = project.Metadata.WebHosting ?? new WebHostingMetadata();
        var devPort = metadata.DevelopmentPort == 0
            ? "Automatic development port"
            : $"Development port {metadata.DevelopmentPort}";
        var browser = metadata.OpenBrowserOnRun
            ? "opens the configured Studio browser"
            : "browser launch off";
        var network = metadata.DeploymentNetworkAccess == WebDeploymentNetworkAccess.LoopbackOnly
            ? "this computer only"
            : "all interfaces";
        WebLaunchSummary = $"{devPort}; {browser}. Built app: port {metadata.DeploymentPort}, {network}.";
    }

    /// <summary>
    /// Clears project and folder state as well as source state, so every non-class selection drops
    /// all editable targets. The references are nulled before the properties are reset. The change
    /// hooks that run during the reset then find no file and write nothing.
    /// </summary>
    private void ClearClassReferences()
    {
        _currentSourceFile = null;
        _parsedSource = null;
        _currentNode = null;
        _nameAtLoad = null;
        _currentProject = null;
        _folderPathAtLoad = null;
        _currentFolderPath = null;
        _folderProject = null;
        _isApplyingLiveFolderRename = false;
        SourceNamespace = "";
        ShowNamespace = false;
        ShowBuildScope = false;
        CanEditBuildScope = false;
        BuildScopeUnavailableReason = "";
        SelectedBuildScope = SourceBuildScope.Application;
        ShowSourceTypeParameters = false;
        SourceTypeParametersText = "";
        ShowAvailableInDesigner = false;
        IsAvailableInDesignerEnabled = false;
        AvailableInDesigner = false;
        ShowSourceAdvanced = false;
        IsSourceAdvancedExpanded = false;
        SourceIsDeprecated = false;
        SourceDeprecationMessage = "";
    }

    private static bool SupportsNamespaceMetadata(SourceKind kind) =>
        kind is SourceKind.Class or SourceKind.Module or SourceKind.Enum;

    /// <summary>
    /// Splits a typed generic name. "Box(Of T)" gives "Box" plus the normalised parameters, and
    /// "Pair(K, V)" gives "Pair" with "K, V". It returns false when there is no parenthesis, the
    /// name begins with one, the text does not end with ')', the base name is invalid, or the
    /// parameters are blank as in "Box()". On false, sourceName still holds the trimmed input.
    /// </summary>
    private static bool TrySplitSourceNameTypeParameters(
        string value,
        out string sourceName,
        out string typeParameters)
    {
        sourceName = value.Trim();
        typeParameters = "";
        var openingParen = sourceName.IndexOf('(');
        if (openingParen <= 0 || !sourceName.EndsWith(')'))
        {
            return false;
        }

        var baseName = sourceName[..openingParen].Trim();
        if (!IsValidSourceTypeName(baseName))
        {
            return false;
        }

        var suffix = sourceName[openingParen..];
        typeParameters = suffix.StartsWith("(Of ", StringComparison.OrdinalIgnoreCase)
            ? SourceMemberParser.NormaliseTypeParameters(suffix)
            : suffix[1..^1].Trim();
        if (string.IsNullOrWhiteSpace(typeParameters))
        {
            return false;
        }
        sourceName = baseName;
        return true;
    }

    private static bool IsValidSourceTypeName(string value) =>
        SourceFileNameRules.IsValidSourceItemName(value);

    private static bool HasParentModule(SourceFile file) =>
        !string.IsNullOrWhiteSpace(file.ParentModuleId) ||
        !string.IsNullOrWhiteSpace(file.ParentModule);

    /// <summary>
    /// Restores the caller's suppression state instead of forcing it false, so it can run inside an
    /// already-suppressed load without ending that suppression early.
    /// </summary>
    private void ClearSolutionReferences()
    {
        var previousSuppressFlush = _suppressFlush;
        _suppressFlush = true;
        SolutionName = "";
        _suppressFlush = previousSuppressFlush;
        _solutionNameAtLoad = null;
    }

    /// <summary>
    /// Clears the owner and paths before blanking AssetName. The hook that runs during the reset
    /// then exits without renaming anything.
    /// </summary>
    private void ClearImageAssetReferences()
    {
        _assetProject = null;
        _hasAssetOwner = false;
        _assetLogicalPathAtLoad = null;
        _currentAssetLogicalPath = null;
        AssetName = "";
        AssetLogicalPath = "";
        AssetLogicalSize = "";
        AssetScaleSummary = "";
        AssetPreviewImage = null;
        HasAssetPreview = false;
        AssetVariants.Clear();
        _isApplyingLiveImageAssetRename = false;
    }

    /// <summary>
    /// Same ordering as the asset reset: the owner and paths are cleared first, so blanking
    /// ResourceName cannot trigger a live rename.
    /// </summary>
    private void ClearProjectResourceReferences()
    {
        _resourceProject = null;
        _hasResourceOwner = false;
        _resourceRelativePathAtLoad = null;
        _currentResourceRelativePath = null;
        ResourceName = "";
        ResourceRelativePath = "";
        ResourceSizeSummary = "";
        _isApplyingLiveProjectResourceRename = false;
    }

    /// <summary>
    /// Fills in placeholders first. It then overlays details from the solution's lock file and, if
    /// the package is found in the local archives, from its manifest. Each later source overrides
    /// the earlier text.
    /// </summary>
    private void PopulatePluginDetails(
        NavigatorNodeViewModel node,
        TelsarenSolution? solution)
    {
        IsPluginNode = true;
        PluginId = node.PluginPackageId ?? "";
        PluginVersion = node.PluginVersion ?? "";
        PluginArchiveSha256 = "";
        PluginReferencedBy = "";
        PluginDependencies = "None";
        PluginDisplayName = "Not available";
        PluginPublisher = "Not available";
        PluginDescription = "No description.";
        PluginSdkVersion = "Unknown";
        PluginHosts = "Not available";
        PluginNativeTargets = "Not available";
        PluginMissingNotice = "";

        if (solution is null || string.IsNullOrEmpty(node.PluginPackageId))
        {
            return;
        }
        var packageId = node.PluginPackageId;
        var lockPackage = solution.PluginState.Lock.Packages
            .FirstOrDefault(package => package.PackageId.Value == packageId);
        if (lockPackage is not null)
        {
            PluginArchiveSha256 = lockPackage.ArchiveSha256;
            // Each reference is shown as "Shared Code" for the shared scope, otherwise as the
            // project name matched by id ignoring case, otherwise as the raw id. The list is
            // sorted ignoring case.
            PluginReferencedBy = string.Join(
                ", ",
                lockPackage.References
                    .Select(reference => reference.Scope == "shared"
                        ? "Shared Code"
                        : solution.Projects
                            .FirstOrDefault(project => project.Id.Equals(
                                reference.ProjectId,
                                StringComparison.OrdinalIgnoreCase))?.Name
                          ?? reference.ProjectId)
                    .Order(StringComparer.OrdinalIgnoreCase));
            if (lockPackage.Dependencies.Count > 0)
            {
                PluginDependencies = string.Join(
                    ", ",
                    lockPackage.Dependencies.Order(StringComparer.OrdinalIgnoreCase));
            }
        }

        // Searches shared or per-project archives to match the node's location. The version must
        // match only when the node carries one.
        var package = (node.Project is null
            ? solution.PluginState.GetSharedArchives()
            : solution.PluginState.GetProjectArchives(solution, node.Project))
            .FirstOrDefault(candidate =>
                candidate.PackageId.Value == packageId &&
                (string.IsNullOrEmpty(node.PluginVersion) ||
                    candidate.Version.Value == node.PluginVersion));
        if (package is null)
        {
            // Node-supplied details win over the composed install hint. Manifest fields keep their
            // placeholders because nothing further is read.
            PluginMissingNotice = node.PluginDetails ??
                $"Missing from your Plugin Library. Install the exact {packageId} " +
                $"{PluginVersion} package (matching the archive SHA-256 below) " +
                "before building affected projects.";
            return;
        }

        PluginDisplayName = package.Manifest.Name;
        // A declared publisher is marked "(unverified)"; a blank one reads "Not declared".
        PluginPublisher = string.IsNullOrWhiteSpace(package.Manifest.Publisher)
            ? "Not declared"
            : package.Manifest.Publisher + " (unverified)";
        PluginDescription = string.IsNullOrWhiteSpace(package.Manifest.Description)
            ? "No description."
            : package.Manifest.Description.Trim();
        PluginSdkVersion = package.Manifest.SdkVersion;
        // Capitalises each host name's first character, so "desktop" becomes "Desktop". An empty
        // host stays empty.
        PluginHosts = string.Join(", ", package.Manifest.Hosts.Select(host =>
            host.Length == 0
                ? host
                : char.ToUpperInvariant(host[0]) + host[1..]));
        // Manifest dependencies, formatted as id plus version, replace any list taken from the
        // lock file. An empty manifest list keeps the earlier text.
        var packageDependencies = package.Manifest.Dependencies
            .Select(dependency => dependency.PackageId + " " + dependency.Version)
            .ToArray();
        if (packageDependencies.Length > 0)
        {
            PluginDependencies = string.Join(", ", packageDependencies);
        }
        // Distinct RIDs sorted ignoring case. None gives "No native assets", only "any" gives
        // "Portable (managed only)", and anything else is joined as-is.
        var targets = package.Runtime.Assets
            .Select(asset => asset.Rid)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        PluginNativeTargets = targets.Length == 0
            ? "No native assets"
            : targets is ["any"]
                ? "Portable (managed only)"
                : string.Join(", ", targets);
    }

    private void ClearPluginDetails()
    {
        IsPluginNode = false;
        PluginId = "";
        PluginVersion = "";
        PluginDisplayName = "";
        PluginPublisher = "";
        PluginDescription = "";
        PluginSdkVersion = "";
        PluginHosts = "";
        PluginDependencies = "";
        PluginReferencedBy = "";
        PluginNativeTargets = "";
        PluginArchiveSha256 = "";
        PluginMissingNotice = "";
    }

    /// <summary>
    /// Refreshes the header, path and variant details without touching AssetName, so no live rename
    /// hook runs.
    /// </summary>
    public void RefreshLiveImageAssetDetails(ImageAsset asset)
    {
        HeaderText = asset.Name;
        AssetLogicalPath = asset.LogicalPath;
        PopulateImageAssetDetails(asset);
    }

    /// <summary>
    /// Re-runs RefreshMedia on the remembered node so the audio and image previews reflect the
    /// resource's current data.
    /// </summary>
    public void RefreshLiveProjectResourceDetails(ProjectResourceFile resource)
    {
        HeaderText = resource.Name;
        ResourceRelativePath = resource.RelativePath;
        ResourceSizeSummary = FormatBytes(resource.Data.Length);
        RefreshMedia(_mediaNode);
    }

    /// <summary>
    /// Lists the variants by ascending scale and previews one preferred variant. SVG comes first,
    /// then the scale nearest 1, then the smaller scale: scales 2 and 3 pick 2, and scales 1, 2 and
    /// 3 pick 1. The logical size of a bitmap is pixels divided by scale, so 200x100 px at scale 2
    /// reads "100 x 50 points".
    /// </summary>
    private void PopulateImageAssetDetails(ImageAsset? asset)
    {
        AssetVariants.Clear();
        if (asset is null)
        {
            AssetLogicalSize = "";
            AssetScaleSummary = "";
            AssetPreviewImage = null;
            HasAssetPreview = false;
            return;
        }
        foreach (var variant in asset.Variants.OrderBy(v => v.Scale))
        {
            var sizeText = MediaPreview.TryGetImageInfo(
                variant.Data,
                variant.RelativePath,
                out var image)
                ? image.IsVector
                    ? $"{image.Width:0.###}x{image.Height:0.###} pt vector"
                    : $"{image.PixelSize!.Value.Width}x{image.PixelSize.Value.Height} px"
                : "unknown size";
            var bytes = FormatBytes(variant.Data.Length);
            AssetVariants.Add($"{FormatScale(variant.Scale)} | {sizeText} | {bytes} | {variant.RelativePath}");
        }
        var preferred = asset.Variants
            .OrderByDescending(v => SvgImageSupport.IsSvgPath(v.RelativePath))
            .ThenBy(v => Math.Abs(v.Scale - 1d))
            .ThenBy(v => v.Scale)
            .FirstOrDefault();
        if (preferred is not null)
        {
            try
            {
                // A decode failure leaves no preview instead of propagating. HasAssetPreview
                // follows the result.
                AssetPreviewImage = MediaPreview.LoadImage(preferred.Data, preferred.RelativePath);
            }
            catch
            {
                AssetPreviewImage = null;
            }
            HasAssetPreview = AssetPreviewImage is not null;
            if (MediaPreview.TryGetImageInfo(
                    preferred.Data,
                    preferred.RelativePath,
                    out var preferredImage))
            {
                var width = preferredImage.IsVector
                    ? preferredImage.Width
                    : preferredImage.PixelSize!.Value.Width / Math.Max(preferred.Scale, 0.0001);
                var height = preferredImage.IsVector
                    ? preferredImage.Height
                    : preferredImage.PixelSize!.Value.Height / Math.Max(preferred.Scale, 0.0001);
                AssetLogicalSize = $"{width:0.###} x {height:0.###} points";
            }
            else
            {
                AssetLogicalSize = "Unknown logical size";
            }
        }
        else
        {
            AssetPreviewImage = null;
            HasAssetPreview = false;
            AssetLogicalSize = "";
        }
        AssetScaleSummary = string.Join(", ", asset.Variants.OrderBy(v => v.Scale).Select(v => FormatScale(v.Scale)));
    }

    /// <summary>
    /// Whole scales lose their decimals, so 2 gives "2x". Fractions keep up to three places, so 1.5
    /// gives "1.5x".
    /// </summary>
    private static string FormatScale(double scale) =>
        scale == Math.Truncate(scale) ? $"{scale:0}x" : $"{scale:0.###}x";

    /// <summary>
    /// For example, 512 gives "512 B", 1536 gives "1.5 KB" and 3145728 gives "3 MB", with one
    /// decimal kept only when it is non-zero.
    /// </summary>
    private static string FormatBytes(int count) =>
        count >= 1024 * 1024
            ? $"{count / (1024.0 * 1024.0):0.#} MB"
            : count >= 1024
                ? $"{count / 1024.0:0.#} KB"
                : $"{count} B";

    /// <summary>
    /// Runs before the new value is stored. The outgoing image is disposed only when it differs
    /// from the incoming one, so assigning the same image again keeps it alive.
    /// </summary>
    partial void OnResourcePreviewImageChanging(IImage? value)
    {
        if (!ReferenceEquals(ResourcePreviewImage, value))
        {
            (ResourcePreviewImage as IDisposable)?.Dispose();
        }
    }

    partial void OnHasNodeChanged(bool value) => OnPropertyChanged(nameof(ShowGenericNodeInfo));

    partial void OnIsSolutionNodeChanged(bool value) => OnPropertyChanged(nameof(ShowGenericNodeInfo));

    partial void OnSolutionNameChanged(string value) => FlushSolutionName();

    partial void OnPluginMissingNoticeChanged(string value) => OnPropertyChanged(nameof(HasPluginMissingNotice));

    partial void OnProjectNameChanged(string value) => FlushProjectName();

    partial void OnMajorVersionChanged(decimal value) => FlushBuildSettings();

    partial void OnMinorVersionChanged(decimal value) => FlushBuildSettings();

    partial void OnPatchVersionChanged(decimal value) => FlushBuildSettings();

    partial void OnCommandLineArgsChanged(string value) => FlushBuildSettings();

    partial void OnIncludeODBCSupportChanged(bool value) => FlushBuildSettings();

    partial void OnIncludeVideoSupportChanged(bool value) => FlushBuildSettings();

    partial void OnIsTargetWinX64Changed(bool value) => FlushBuildSettings();

    partial void OnIsTargetWinArm64Changed(bool value) => FlushBuildSettings();

    partial void OnIsTargetOsxArm64Changed(bool value) => FlushBuildSettings();

    partial void OnIsTargetOsxX64Changed(bool value) => FlushBuildSettings();

    partial void OnIsTargetLinuxX64Changed(bool value) => FlushBuildSettings();

    partial void OnIsTargetLinuxArm64Changed(bool value) => FlushBuildSettings();

    partial void OnIsClassNodeChanged(bool value) => OnPropertyChanged(nameof(ShowGenericNodeInfo));

    partial void OnSelectedBuildScopeChanged(SourceBuildScope value) => FlushBuildScope();

    /// <summary>
    /// Name typing takes one of three routes. A normal edit, when the host supports semantic
    /// renames, puts the declared name back in the box and hands the request to the host. A typed
    /// "(Of T)" suffix is split off into the type parameters. Any other valid name is applied
    /// directly. Invalid text only flags an uncommitted draft.
    /// </summary>
    partial void OnClassNameChanged(string value)
    {
        if (_suppressFlush)
        {
            return;
        }
        if (!_isInitialSourceNameEdit && SemanticRenameRequested is not null &&
            _currentSourceFile is { } file && value != file.Name)
        {
            _suppressFlush = true;
            // The declared name is read from the code, falling back to the file name. It is shown
            // again under suppression, so the box does not show a rename the host has not yet
            // applied.
            var declaredName = SourceDeclarationNames.ReadRootName(file.Kind, file.Code) ?? file.Name;
            try
            {
                ClassName = declaredName;
            }
            finally
            {
                _suppressFlush = false;
            }
            // The declaration is expected on the line after the preamble. A failed parse gives -1
            // + 1 = 0.
            var declarationLine = (_parser.Parse(file.Code)?.PreambleLines.Count ?? -1) + 1;
            var declarationToken = new Telsaren.Compiler.Lexer(file.Code, "rename", null, false, null)
                .Tokenize()
                .FirstOrDefault(token => token.Location.Line == declarationLine &&
                    token.Lexeme.Equals(declaredName, StringComparison.OrdinalIgnoreCase));
            // A missing token yields the default value with zero length. That case, or a token
            // without offsets, sends -1 so the host can find the declaration itself.
            var offset = declarationToken.Length <= 0 || !declarationToken.Span.HasOffsets
                ? -1
                : declarationToken.StartOffset;
            // The task is discarded, not awaited, so the hook returns at once. The host later
            // reports completion through RefreshAfterSemanticRename.
            _ = SemanticRenameRequested(file, offset, value);
            return;
        }
        if (TrySplitSourceNameTypeParameters(value, out var sourceName, out var typeParameters))
        {
            // Writes the bare name and parameters under suppression, so their hooks do not each
            // flush. One FlushSourceEdits then applies both, and the advanced section is expanded
            // to show the parameters.
            _suppressFlush = true;
            try
            {
                ClassName = sourceName;
                SourceTypeParametersText = typeParameters;
                IsSourceAdvancedExpanded = true;
            }
            finally
            {
                _suppressFlush = false;
            }
            FlushSourceEdits(sourceNameTyping: true);
            CompleteInitialSourceNameEdit(value);
            SourceNameNormalised?.Invoke(sourceName);
            return;
        }
        // Invalid text leaves the model untouched. It is only marked as a draft so the host can
        // warn or restore it.
        if (!IsValidSourceTypeName(value))
        {
            if (_currentSourceFile is not null)
            {
                NotifyUncommittedSourceNameDraft();
            }
            return;
        }
        FlushSourceEdits(sourceNameTyping: true);
        CompleteInitialSourceNameEdit(value);
    }

    partial void OnSourceNamespaceChanged(string value) => FlushSourceNamespace();

    partial void OnSuperclassChanged(string value) => FlushSourceEdits();

    partial void OnClassScopeChanged(string value) => FlushSourceEdits();

    partial void OnIsAbstractChanged(bool value) => FlushSourceEdits();

    partial void OnAvailableInDesignerChanged(bool value) => FlushAvailableInDesigner();

    /// <summary>
    /// Clearing the checkbox also blanks the message under suppression, so the message hook does
    /// not flush a second time. A single flush then writes both changes.
    /// </summary>
    partial void OnSourceIsDeprecatedChanged(bool value)
    {
        if (_suppressFlush)
        {
            return;
        }
        if (!value && !string.IsNullOrEmpty(SourceDeprecationMessage))
        {
            _suppressFlush = true;
            SourceDeprecationMessage = "";
            _suppressFlush = false;
        }
        FlushSourceDeprecationMetadata();
    }

    partial void OnSourceDeprecationMessageChanged(string value) => FlushSourceDeprecationMetadata();

    partial void OnSourceTypeParametersTextChanged(string value) => FlushSourceEdits();

    partial void OnIsImageAssetNodeChanged(bool value) => OnPropertyChanged(nameof(ShowGenericNodeInfo));

    partial void OnAssetNameChanged(string value) => FlushImageAssetNameEdit();

    /// <summary>
    /// Disposes the outgoing asset preview before a different image replaces it, as the resource
    /// preview hook does.
    /// </summary>
    partial void OnAssetPreviewImageChanging(IImage? value)
    {
        if (!ReferenceEquals(AssetPreviewImage, value))
        {
            (AssetPreviewImage as IDisposable)?.Dispose();
        }
    }

    partial void OnIsProjectResourceFileNodeChanged(bool value) => OnPropertyChanged(nameof(ShowGenericNodeInfo));

    partial void OnResourceNameChanged(string value) => FlushProjectResourceNameEdit();

    partial void OnIsFolderNodeChanged(bool value) => OnPropertyChanged(nameof(ShowGenericNodeInfo));

    partial void OnFolderNameChanged(string value) => FlushFolderNameEdit();
}
