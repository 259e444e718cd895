/*
 * Backs a project settings editor: the constructor copies a ProjectSettingsSnapshot into bindable
 * properties and editable collections through LoadSnapshot, and CreateSnapshot builds a new
 * snapshot from the current values. Generated property-change hooks near the end of the class
 * re-run the validator for the section that changed, so the web appearance, hosting, installation,
 * localisation and mobile export messages stay current while the user edits. The localisation grid
 * is kept as columns (LocalisationLocales) and rows (LocalisationRows), where each row holds one
 * value cell per column in the same index order. The built-in VideoPlayer text editor and its
 * preview read and write one column of that grid. Mobile iOS settings are edited on a deep clone
 * of the loaded platform metadata and merged back when a snapshot is created.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.AppThemes;
using System.Text.Json;
using Telsaren.StdLib.Desktop;
using Telsaren.StdLib;
using Telsaren.StdLib.Web;
using Telsaren.Studio.Services;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.VM;

namespace Telsaren.Studio.ViewModels;

public partial class ProjectSettingsViewModel : ObservableObject
{
    /// <summary>
    /// The first entry is an empty string, offered before the three named roles.
    /// </summary>
    public static IReadOnlyList<string> RoleOptions { get; } =
    [
        "",
        "Editor",
        "Viewer",
        "Shell"
    ];

    /// <summary>
    /// The current icon set. SetAppIcons replaces it as a whole and refreshes the preview bitmap,
    /// the summary text and installation validation with it; CreateSnapshot passes both the set and
    /// its DefaultPng on.
    /// </summary>
    private ApplicationIconSet _appIcons;
    /// <summary>
    /// Private copy of the DMG background image bytes, or null when there is none. Bytes are cloned
    /// on the way in and again on the way out in CreateSnapshot, so this array is never shared with
    /// a caller.
    /// </summary>
    private byte[]? _macDmgBackgroundData;
    /// <summary>
    /// Not edited here. It is deep-cloned on load and again when saving, so the saved metadata does
    /// not share an instance with the loaded one.
    /// </summary>
    private VisualDesignerLibraryMetadata _controlLibrary;
    /// <summary>
    /// Replaced through with expressions by the theme and appearance properties rather than changed
    /// in place, then written to the snapshot as it stands.
    /// </summary>
    private DesktopThemeAssignments _desktopAppearance;
    public static IReadOnlyList<AppThemeAppearance> AppearanceOptions { get; } =
        Enum.GetValues<AppThemeAppearance>();
    /// <summary>
    /// Starts as "vm" and is then taken verbatim from the loaded metadata. Only
    /// OnUseCSharpRuntimeBackendChanged changes it, and only for project types that support the C#
    /// backend, so other projects save whatever value they loaded.
    /// </summary>
    private string _runtimeBackend;

    /// <summary>
    /// Loaded as true only when the stored backend is exactly "csharp".
    /// </summary>
    [ObservableProperty] private bool _useCSharpRuntimeBackend;

    [ObservableProperty] private string _projectName = "";
    /// <summary>
    /// Preview decoded from the resolved icon PNG; null when there is no icon or it cannot be
    /// decoded.
    /// </summary>
    [ObservableProperty] private Bitmap? _appIconBitmap;
    [ObservableProperty] private bool _hasAppIcon;
    public ApplicationIconSet AppIcons => _appIcons;

    /// <summary>
    /// With a default PNG and three representations this reads "Default PNG, 3 supplied sizes";
    /// with exactly one it reads "size". A null DefaultPng counts as missing, because the
    /// null-conditional comparison is false.
    /// </summary>
    public string AppIconSummary => AppIcons.IsEmpty ? "No custom icon" :
        $"{(AppIcons.DefaultPng?.Length > 0 ? "Default PNG" : "No default PNG")}, {AppIcons.Representations.Count} supplied size{(AppIcons.Representations.Count == 1 ? "" : "s")}";
    [ObservableProperty] private string _applicationIdentifier = "";
    [ObservableProperty] private string _bundleIdentifier = "";
    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _publisherName = "";
    [ObservableProperty] private string _copyright = "";
    [ObservableProperty] private bool _allowMultipleInstances;
    [ObservableProperty] private bool _trackRecentDocuments;
    [ObservableProperty] private string _macSigningIdentity = "";
    [ObservableProperty] private string _macTeamId = "";
    [ObservableProperty] private string _macEntitlementsFile = "";
    [ObservableProperty] private string _macNotarizationProfile = "";
    [ObservableProperty] private string _windowsAzureEndpoint = "";
    [ObservableProperty] private string _windowsAzureAccountName = "";
    [ObservableProperty] private string _windowsAzureCertificateProfileName = "";
    [ObservableProperty] private string _windowsAzureCorrelationId = "";
    [ObservableProperty] private string _windowsTimestampUrl = "";
    [ObservableProperty] private string _windowsPackagePublisher = "";
    [ObservableProperty] private string _linuxSigningIdentity = "";
    [ObservableProperty] private bool _useDetachedLinuxSignature;
    [ObservableProperty] private string _installDirectoryName = "";
    [ObservableProperty] private bool _createDesktopShortcut = true;
    /// <summary>
    /// File name only. The image bytes live in _macDmgBackgroundData and are set separately.
    /// </summary>
    [ObservableProperty] private string _macDmgBackground = "";
    /// <summary>
    /// This flag and the two preview flags below are derived by UpdateMacDmgBackgroundPreview
    /// rather than set directly.
    /// </summary>
    [ObservableProperty] private bool _hasMacDmgBackground;
    [ObservableProperty] private Bitmap? _macDmgBackgroundBitmap;
    [ObservableProperty] private bool _hasMacDmgBackgroundPreview;
    [ObservableProperty] private bool _isMacDmgBackgroundPreviewUnavailable;
    [ObservableProperty] private string _windowsPackageDisplayName = "";
    [ObservableProperty] private string _linuxDesktopEntryName = "";
    /// <summary>
    /// The same value is used as a fallback when the loaded or edited categories are blank.
    /// </summary>
    [ObservableProperty] private string _linuxCategories = "Utility;";
    /// <summary>
    /// Also the fallback on load and save when the locale is blank.
    /// </summary>
    [ObservableProperty] private string _defaultLocale = "en-GB";
    [ObservableProperty] private WebThemeMode _webThemeMode;
    /// <summary>
    /// Fallback accent colour, also used when the stored colour is blank or fails normalisation.
    /// </summary>
    [ObservableProperty] private string _webAccentColour = "#2563EB";
    [ObservableProperty] private string _webThemeValidationMessage = "";
    [ObservableProperty] private bool _hasWebThemeErrors;
    /// <summary>
    /// When true, the development port is saved as 0 and WebDevelopmentPort is ignored.
    /// </summary>
    [ObservableProperty] private bool _webUseAutomaticDevelopmentPort = true;
    /// <summary>
    /// Held as decimal for numeric input and converted to int by CreateWebHostingMetadata.
    /// </summary>
    [ObservableProperty] private decimal _webDevelopmentPort = 8080m;
    [ObservableProperty] private bool _webOpenBrowserOnRun;
    [ObservableProperty] private decimal _webDeploymentPort = 8080m;
    [ObservableProperty] private WebDeploymentNetworkAccess _webDeploymentNetworkAccess = WebDeploymentNetworkAccess.LoopbackOnly;
    [ObservableProperty] private string _webPublicUrl = "";
    [ObservableProperty] private bool _webOpenBrowserOnDeployment;
    [ObservableProperty] private string _webHostingValidationMessage = "";
    [ObservableProperty] private bool _hasWebHostingErrors;
    [ObservableProperty] private bool _webAllowInstallation;
    [ObservableProperty] private string _webHomeScreenName = "";
    [ObservableProperty] private string _webInstallationThemeColour = "";
    [ObservableProperty] private string _webInstallationBackgroundColour = "";
    [ObservableProperty] private string _webInstallationValidationMessage = "";
    [ObservableProperty] private bool _hasWebInstallationErrors;
    /// <summary>
    /// Shown name for the installed web app, kept up to date by UpdateWebInstallationPreviewName.
    /// </summary>
    [ObservableProperty] private string _webInstallationPreviewName = "";
    /// <summary>
    /// The sentinel "None" stands for no handler. OnWebRequestHandlerChanged rewrites both it and
    /// an empty value to an empty string.
    /// </summary>
    [ObservableProperty] private string _webRequestHandler = WebRequestHandlerNone;
    public const string WebRequestHandlerNone = "None";

    public bool SupportsCSharpBackend { get; }
    public bool SupportsApplicationThemes { get; }

    /// <summary>
    /// Uses the trimmed home screen name if it has text, otherwise the inherited name. For example,
    /// with a blank home screen name, a blank display name and project "Demo", the preview is
    /// "Demo".
    /// </summary>
    private void UpdateWebInstallationPreviewName()
    {
        WebInstallationPreviewName = string.IsNullOrWhiteSpace(WebHomeScreenName)
            ? WebInstallationInheritedName
            : WebHomeScreenName.Trim();
    }

    /// <summary>
    /// Builds metadata from the theme mode and the trimmed accent colour and sets the flag and
    /// message from the validator's error list. It runs on load and whenever either field changes.
    /// </summary>
    public void ValidateWebAppearance()
    {
        var metadata = new WebAppearanceMetadata
        {
            ThemeMode = WebThemeMode,
            AccentColour = WebAccentColour.Trim()
        };
        var errors = WebAppearanceValidator.Validate(metadata);
        HasWebThemeErrors = errors.Count > 0;
        WebThemeValidationMessage = errors.Count == 0
            ? "The web theme and accent colour are valid."
            : string.Join(" ", errors);
    }

    /// <summary>
    /// Projects that are not web projects always pass, with the flag and message cleared. Otherwise
    /// the development and deployment error lists are joined into one message, using the same
    /// hosting metadata that CreateSnapshot would save, so port conversion and URL normalisation
    /// apply here too.
    /// </summary>
    public bool ValidateWebHosting()
    {
        if (!IsWebProject)
        {
            HasWebHostingErrors = false;
            WebHostingValidationMessage = "";
            return true;
        }
        var hosting = CreateWebHostingMetadata();
        var errors = WebHostingMetadata.ValidateDevelopment(hosting)
            .Concat(WebHostingMetadata.ValidateDeployment(hosting))
            .ToList();
        HasWebHostingErrors = errors.Count > 0;
        WebHostingValidationMessage = errors.Count == 0
            ? "The Web development and built-application hosting settings are valid."
            : string.Join(" ", errors);
        return errors.Count == 0;
    }

    public bool IsServiceOnlyWebProject { get; }
    /// <summary>
    /// Any icon set that is not empty counts as artwork; whether it holds a default PNG is not
    /// checked.
    /// </summary>
    public bool HasWebInstallationArtwork => !_appIcons.IsEmpty;
    /// <summary>
    /// The trimmed display name, or the untrimmed project name when the display name is blank.
    /// </summary>
    public string WebInstallationInheritedName => string.IsNullOrWhiteSpace(DisplayName)
        ? ProjectName
        : DisplayName.Trim();

    /// <summary>
    /// Falls back to the default accent when the current accent does not normalise.
    /// </summary>
    public string WebInstallationInheritedThemeColour =>
        WebAppearanceValidator.NormaliseAccentColour(WebAccentColour.Trim()) ?? "#2563EB";

    /// <summary>
    /// The page background that the theme tokens give for the current mode and accent.
    /// </summary>
    public string WebInstallationInheritedBackgroundColour =>
        WebThemeTokens.ForMode(WebThemeMode, WebAccentColour.Trim()).PageBackground;

    /// <summary>
    /// Only web projects that allow installation are checked; every other case passes and clears
    /// the message. Warnings never set the error flag or cause a false return, but they are
    /// appended to the message after any errors. For example, a service-only project with a bad
    /// theme colour returns false, and the message lists the colour error and then the WebPage
    /// warning.
    /// </summary>
    public bool ValidateWebInstallation()
    {
        if (!IsWebProject || !WebAllowInstallation)
        {
            HasWebInstallationErrors = false;
            WebInstallationValidationMessage = "";
            return true;
        }
        var errors = new List<string>();
        var warnings = new List<string>();
        if (IsServiceOnlyWebProject)
            warnings.Add("Allowing installation requires a default WebPage; this project currently runs as a service-only application.");
        if (!HasWebInstallationArtwork)
            warnings.Add("Allowing installation requires application artwork. Use Edit Icons to add an app icon, or publishing will report this as an error.");
        // The limit is applied to the trimmed name, so surrounding spaces are not counted.
        if (WebHomeScreenName.Trim().Length > 64)
            errors.Add($"The home screen name must be {64} characters or fewer.");
        // A blank colour passes; only text that does not normalise is an error. CreateSnapshot
        // saves both blank and invalid colours as empty strings.
        if (!string.IsNullOrWhiteSpace(WebInstallationThemeColour.Trim()) &&
            WebAppearanceValidator.NormaliseAccentColour(WebInstallationThemeColour.Trim()) is null)
            errors.Add("The installation theme colour must be an opaque six-digit #RRGGBB value.");
        if (!string.IsNullOrWhiteSpace(WebInstallationBackgroundColour.Trim()) &&
            WebAppearanceValidator.NormaliseAccentColour(WebInstallationBackgroundColour.Trim()) is null)
            errors.Add("The installation background colour must be an opaque six-digit #RRGGBB value.");
        HasWebInstallationErrors = errors.Count > 0;
        var all = errors.Concat(warnings).ToList();
        WebInstallationValidationMessage = all.Count == 0
            ? "The installation settings are valid."
            : string.Join(" ", all);
        return errors.Count == 0;
    }

    /// <summary>
    /// Each assignment fires its change hook, so the preview name returns to the inherited name and
    /// installation validation runs again.
    /// </summary>
    public void ResetWebInstallationAppearance()
    {
        WebHomeScreenName = "";
        WebInstallationThemeColour = "";
        WebInstallationBackgroundColour = "";
    }

    public ObservableCollection<string> WebRequestHandlerOptions { get; }

    public ObservableCollection<EditableStringItemViewModel> SupportedLocales { get; }
    public ObservableCollection<EditableFileAssociationViewModel> FileAssociations { get; }
    public ObservableCollection<EditableUrlSchemeViewModel> UrlSchemes { get; }
    public ObservableCollection<LocalisationLocaleViewModel> LocalisationLocales { get; }
    public ObservableCollection<LocalisationKeyRowViewModel> LocalisationRows { get; }
    public ObservableCollection<WorkerProjectOptionViewModel> WorkerProjects { get; }
    public ObservableCollection<BuiltInTextGroupViewModel> BuiltInTextGroups { get; }
    public BuiltInTextPreviewViewModel BuiltInTextPreview { get; }
    /// <summary>
    /// Recomputed on every read; RefreshBuiltInTextEditor raises its change notification.
    /// </summary>
    public bool HasBuiltInTextLocales => LocalisationLocales.Count > 0;
    public bool CanReferenceWorkers { get; }
    public bool IsWebProject { get; }
    public bool IsMobileProject { get; }
    /// <summary>
    /// Fixed after construction, because WorkerProjects is filled only in the constructor.
    /// </summary>
    public bool HasAvailableWorkers => WorkerProjects.Count > 0;
    public IReadOnlyList<string> AvailableLocaleIdentifiers { get; }
    public IReadOnlyList<ApplicationThemeOption> DefaultThemeOptions { get; }
    public IReadOnlyList<ApplicationThemeOption> PlatformThemeOptions { get; }

    /// <summary>
    /// Loads the project's settings; the project type decides which sections apply. Worker
    /// candidates are the solution's other Worker projects, null when there is no solution.
    /// </summary>
    public ProjectSettingsViewModel(
        string projectName,
        ProjectSettingsSnapshot snapshot,
        ProjectType projectType,
        IEnumerable<(string Id, string Name)>? workerCandidates,
        bool hasDefaultWebPage,
        IEnumerable<AppThemeDefinition> themes)
    {
        // Assigned to the backing field, so no change notification is raised for the initial name.
        _projectName = projectName;
        IsWebProject = projectType == ProjectType.Web;
        IsMobileProject = projectType == ProjectType.Mobile;
        SupportsCSharpBackend = projectType == ProjectType.CommandLine;
        SupportsApplicationThemes = projectType == ProjectType.Desktop;
        // A web project without a default WebPage is treated as service-only, which
        // ValidateWebInstallation reports as a warning.
        IsServiceOnlyWebProject = IsWebProject && !hasDefaultWebPage;
        // Workers can be referenced only when a candidate list was supplied and the project is not
        // itself a Worker.
        CanReferenceWorkers = workerCandidates is not null && projectType != ProjectType.Worker;
        // Placeholder state that LoadSnapshot replaces. The collections below must exist before
        // LoadSnapshot runs, because it clears and fills them.
        _appIcons = new ApplicationIconSet(null);
        _controlLibrary = new VisualDesignerLibraryMetadata();
        _desktopAppearance = new DesktopThemeAssignments();
        _runtimeBackend = "vm";
        WebRequestHandlerOptions = [];
        SupportedLocales = [];
        FileAssociations = [];
        UrlSchemes = [];
        LocalisationLocales = [];
        LocalisationRows = [];
        BuiltInTextGroups = [];
        BuiltInTextPreview = new BuiltInTextPreviewViewModel();
        MobileIPhoneOrientations = [];
        MobileIPadOrientations = [];
        MobileRequiredReasons = [];
        MobileCollectedData = [];
        // Every non-blank culture name known to .NET, deduplicated and sorted case-insensitively.
        AvailableLocaleIdentifiers = CreateAvailableLocaleIdentifiers();
        // Built-in themes come first, followed by the supplied themes, each reduced to an id and a
        // name.
        DefaultThemeOptions = BuiltInAppThemes.All.Concat(themes)
            .Select(theme => new ApplicationThemeOption(theme.Id, theme.Name))
            .ToArray();
        // An empty platform id falls back to the default theme (DesktopThemeAssignments.ResolveThemeId).
        PlatformThemeOptions = [new ApplicationThemeOption("", "Default theme"), .. DefaultThemeOptions];
        // Stored ids are matched to candidates case-insensitively. An id with no matching
        // candidate produces no option, so CreateSnapshot, which reads only WorkerProjects, leaves
        // it out of the saved list.
        var selectedWorkers = new HashSet<string>(snapshot.WorkerProjectIds ?? [], StringComparer.OrdinalIgnoreCase);
        WorkerProjects = new ObservableCollection<WorkerProjectOptionViewModel>(
            (CanReferenceWorkers ? workerCandidates! : [])
                .Select(worker => new WorkerProjectOptionViewModel(worker.Id, worker.Name, selectedWorkers.Contains(worker.Id))));
        // The groups must exist before LoadSnapshot, because loading the default locale and the
        // grid cells already calls RefreshBuiltInTextEditor, which walks these groups.
        BuildBuiltInTextGroups();
        LoadSnapshot(snapshot);
        // The collection handlers are attached only after the initial load, so clearing and
        // refilling the grid during LoadSnapshot does not trigger a refresh for each change; the
        // single refresh below covers it.
        LocalisationLocales.CollectionChanged += OnLocalisationCollectionChanged;
        LocalisationRows.CollectionChanged += OnLocalisationCollectionChanged;
        RefreshBuiltInTextEditor();
    }

    [ObservableProperty] private string _applicationThemeError = "";

    /// <summary>
    /// Returns Name from ToString so that a control showing the record itself displays the theme
    /// name.
    /// </summary>
    public sealed record ApplicationThemeOption(string Id, string Name)
    {
        public override string ToString() => Name;
    }

    public ApplicationThemeOption? DefaultApplicationTheme
    {
        // Returns null when the stored id matches no option, such as a theme that is no longer
        // supplied.
        get => DefaultThemeOptions.FirstOrDefault(x => x.Id == _desktopAppearance.DefaultThemeId);
        set
        {
            // A null selection is ignored, so clearing the combo box keeps the stored default
            // theme id.
            var id = value?.Id;
            if (id is null) return;
            _desktopAppearance = _desktopAppearance with { DefaultThemeId = id };
            OnPropertyChanged();
        }
    }

    public ApplicationThemeOption? MacOSApplicationTheme
    {
        // The platform list includes the "" entry, so choosing "Default theme" stores an empty id
        // for this platform.
        get => PlatformThemeOptions.FirstOrDefault(x => x.Id == _desktopAppearance.MacOSThemeId);
        set
        {
            if (value is null) return;
            _desktopAppearance = _desktopAppearance with { MacOSThemeId = value.Id };
            OnPropertyChanged();
        }
    }

    public ApplicationThemeOption? WindowsApplicationTheme
    {
        get => PlatformThemeOptions.FirstOrDefault(x => x.Id == _desktopAppearance.WindowsThemeId);
        set
        {
            if (value is null) return;
            _desktopAppearance = _desktopAppearance with { WindowsThemeId = value.Id };
            OnPropertyChanged();
        }
    }

    public ApplicationThemeOption? LinuxApplicationTheme
    {
        get => PlatformThemeOptions.FirstOrDefault(x => x.Id == _desktopAppearance.LinuxThemeId);
        set
        {
            if (value is null) return;
            _desktopAppearance = _desktopAppearance with { LinuxThemeId = value.Id };
            OnPropertyChanged();
        }
    }

    public AppThemeAppearance ApplicationAppearance
    {
        get => _desktopAppearance.Appearance;
        set
        {
            _desktopAppearance = _desktopAppearance with { Appearance = value };
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Builds new metadata from the current field values: strings are trimmed, colours are
    /// normalised, empty file association and URL scheme rows are dropped, and blank locale and
    /// category values take their defaults. No validation happens here; invalid colours just become
    /// the fallback or an empty string.
    /// </summary>
    public ProjectSettingsSnapshot CreateSnapshot()
    {
        var metadata = new ProjectMetadata
        {
            RuntimeBackend = _runtimeBackend,
            Identity = new AppIdentityMetadata
            {
                ApplicationIdentifier = ApplicationIdentifier.Trim(),
                BundleIdentifier = IsMobileProject
                    ? _identityBundleIdentifier
                    : BundleIdentifier.Trim(),
                DisplayName = DisplayName.Trim(),
                PublisherName = PublisherName.Trim(),
                Copyright = Copyright.Trim()
            },
            DesktopBehavior = new DesktopBehaviorMetadata
            {
                AllowMultipleInstances = AllowMultipleInstances,
                TrackRecentDocuments = TrackRecentDocuments
            },
            MobilePlatform = CreateMobilePlatformMetadata(),
            MobileNavigation = _mobileNavigation?.DeepClone(),
            MobileAppStore = _mobileAppStore?.DeepClone(),
            ControlLibrary = _controlLibrary.DeepClone(),
            DesktopAppearance = _desktopAppearance,
            WebAppearance = new WebAppearanceMetadata
            {
                ThemeMode = WebThemeMode,
                AccentColour = WebAppearanceValidator.NormaliseAccentColour(WebAccentColour.Trim()) ?? "#2563EB"
            },
            WebHosting = CreateWebHostingMetadata(),
            WebInstallation = new WebInstallationMetadata
            {
                AllowInstallation = WebAllowInstallation,
                ShortName = WebHomeScreenName.Trim(),
                ThemeColour = WebAppearanceValidator.NormaliseAccentColour(WebInstallationThemeColour.Trim()) ?? "",
                BackgroundColour = WebAppearanceValidator.NormaliseAccentColour(
                    WebInstallationBackgroundColour.Trim()) ?? ""
            },
            FileAssociations = FileAssociations
                .Select(item => item.ToModel())
                .Where(item => !item.IsEmpty())
                .ToList(),
            UrlSchemes = UrlSchemes
                .Select(item => item.ToModel())
                .Where(item => !item.IsEmpty())
                .ToList(),
            Signing = new ProjectSigningMetadata
            {
                MacOS = new MacSigningMetadata
                {
                    SigningIdentity = MacSigningIdentity.Trim(),
                    TeamId = MacTeamId.Trim(),
                    EntitlementsFile = MacEntitlementsFile.Trim(),
                    NotarizationProfile = MacNotarizationProfile.Trim()
                },
                Windows = new WindowsSigningMetadata
                {
                    AzureEndpoint = WindowsAzureEndpoint.Trim(),
                    AzureAccountName = WindowsAzureAccountName.Trim(),
                    AzureCertificateProfileName = WindowsAzureCertificateProfileName.Trim(),
                    AzureCorrelationId = WindowsAzureCorrelationId.Trim(),
                    TimestampUrl = WindowsTimestampUrl.Trim(),
                    PackagePublisher = WindowsPackagePublisher.Trim()
                },
                Linux = new LinuxSigningMetadata
                {
                    SigningIdentity = LinuxSigningIdentity.Trim(),
                    UseDetachedSignature = UseDetachedLinuxSignature
                }
            },
            Installer = new ProjectInstallerMetadata
            {
                InstallDirectoryName = InstallDirectoryName.Trim(),
                CreateDesktopShortcut = CreateDesktopShortcut,
                MacDmgBackground = MacDmgBackground.Trim(),
                WindowsPackageDisplayName = WindowsPackageDisplayName.Trim(),
                LinuxDesktopEntryName = LinuxDesktopEntryName.Trim(),
                LinuxCategories = string.IsNullOrWhiteSpace(LinuxCategories) ? "Utility;" : LinuxCategories.Trim()
            },
            DefaultLocale = string.IsNullOrWhiteSpace(DefaultLocale) ? "en-GB" : DefaultLocale.Trim(),
            SupportedLocales = SupportedLocales
                .Select(item => item.Value.Trim())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.Ordinal)
                .ToList()
        };
        // Compared against the trimmed value shown at load time. For example, if "com.example.app"
        // was loaded and the field now reads "com.example.other", both the iOS platform id and the
        // identity id become the new value; if it is unchanged, both keep their stored values.
        if (IsMobileProject &&
            !string.Equals(BundleIdentifier.Trim(), _loadedBundleIdentifier, StringComparison.Ordinal))
        {
            metadata.MobilePlatform.Ios.BundleIdentifier = BundleIdentifier.Trim();
            metadata.Identity.BundleIdentifier = BundleIdentifier.Trim();
        }
        // The sentinel handler is saved as an empty class name, and the sentinel is left out of
        // the options list. Only the ids of checked workers are saved.
        return new ProjectSettingsSnapshot(
            metadata,
            _appIcons.DefaultPng,
            _macDmgBackgroundData is null ? null : (byte[])_macDmgBackgroundData.Clone(),
            CreateLocalisedStringTables(),
            WorkerProjects.Where(worker => worker.IsSelected).Select(worker => worker.Id).ToList(),
            WebRequestHandler == WebRequestHandlerNone ? "" : WebRequestHandler,
            WebRequestHandlerOptions.Where(option => option != WebRequestHandlerNone).ToList(),
            _appIcons);
    }

    /// <summary>
    /// Adds a blank entry; CreateSnapshot and validation skip entries that are still blank.
    /// </summary>
    public void AddLocale()
    {
        SupportedLocales.Add(new EditableStringItemViewModel());
    }

    public void RemoveLocale(EditableStringItemViewModel item)
    {
        SupportedLocales.Remove(item);
    }

    public void AddFileAssociation()
    {
        FileAssociations.Add(new EditableFileAssociationViewModel());
    }

    public void RemoveFileAssociation(EditableFileAssociationViewModel item)
    {
        FileAssociations.Remove(item);
    }

    public void AddUrlScheme()
    {
        UrlSchemes.Add(new EditableUrlSchemeViewModel());
    }

    public void RemoveUrlScheme(EditableUrlSchemeViewModel item)
    {
        UrlSchemes.Remove(item);
    }

    /// <summary>
    /// Replaces only the default PNG and keeps the rest of the set, then applies the result through
    /// SetAppIcons.
    /// </summary>
    public void SetAppIcon(byte[] pngData)
    {
        SetAppIcons(_appIcons.WithDefault(pngData));
    }

    /// <summary>
    /// Resolves a preview PNG from the set. Data the resolver rejects as invalid leaves the preview
    /// empty instead of throwing. The previous bitmap is disposed only after the new one is
    /// assigned, so the bound property never holds a disposed bitmap. The dependent computed
    /// properties are then notified, and installation is validated again because its artwork
    /// warning depends on the icons.
    /// </summary>
    public void SetAppIcons(ApplicationIconSet icons)
    {
        _appIcons = icons;
        HasAppIcon = !icons.IsEmpty;
        byte[]? resolved = null;
        try { resolved = ApplicationIconResolver.ResolvePng(icons, 96); }
        catch (InvalidDataException) { }
        var old = AppIconBitmap;
        AppIconBitmap = CreateBitmapFromBytes(resolved);
        old?.Dispose();
        OnPropertyChanged(nameof(AppIcons));
        OnPropertyChanged(nameof(AppIconSummary));
        OnPropertyChanged(nameof(HasWebInstallationArtwork));
        ValidateWebInstallation();
    }

    /// <summary>
    /// The column selected in the localisation grid. It is independent of the built-in text column
    /// below, although adding or importing a locale sets both.
    /// </summary>
    [ObservableProperty] private LocalisationLocaleViewModel? _selectedLocalisationLocale;
    [ObservableProperty] private LocalisationLocaleViewModel? _selectedBuiltInTextLocale;
    [ObservableProperty] private string _localisationValidationMessage = "";
    [ObservableProperty] private bool _hasLocalisationErrors;
    public const string VideoPlayerBuiltInTextGroupHeading = "VideoPlayer";
    private MobilePlatformMetadata? _mobilePlatform;
    private MobileNavigationDocument? _mobileNavigation;
    private MobileAppStoreMetadata? _mobileAppStore;
    /// <summary>
    /// The identity bundle id exactly as loaded, saved unchanged for mobile projects unless the
    /// user edits the field.
    /// </summary>
    private string _identityBundleIdentifier = "";
    /// <summary>
    /// The bundle id text shown after loading. CreateSnapshot compares the edited value against it
    /// to detect a change.
    /// </summary>
    private string _loadedBundleIdentifier = "";
    /// <summary>
    /// While true, WriteBuiltInTextTranslation ignores writes. RefreshBuiltInTextEditor sets it
    /// around its own updates to row translations, so copying grid values into the editor does not
    /// write them back into the grid.
    /// </summary>
    private bool _suppressBuiltInTextWrites;
    /// <summary>
    /// When true, ValidateMobileExportSettings returns early. LoadMobileSettings clears it just
    /// before its final validation call.
    /// </summary>
    private bool _loadingMobileSettings;

    /// <summary>
    /// Keeps the grid rule that every row holds one cell per locale, in column order. With locales
    /// en-GB and fr-FR and three rows, this adds a third column, for example de-DE, and one blank
    /// cell to each row. When all six candidate identifiers are already used, the new column gets
    /// an empty identifier, which validation and saving skip.
    /// </summary>
    public void AddLocalisationLocale()
    {
        var created = new LocalisationLocaleViewModel(CreateUniqueLocaleIdentifier());
        TrackLocalisationLocale(created);
        LocalisationLocales.Add(created);
        foreach (var row in LocalisationRows)
        {
            var cell = new LocalisationValueCellViewModel();
            TrackLocalisationCell(cell);
            row.Values.Add(cell);
        }
        SelectedLocalisationLocale = created;
        SelectedBuiltInTextLocale = created;
        ValidateLocalisation();
    }

    /// <summary>
    /// The column index is found before removal so that the cell at the same position can be
    /// removed from every row. The bounds check skips any row that is shorter. Grid selection moves
    /// to the first remaining locale; the built-in text selection is repaired by the
    /// collection-changed refresh.
    /// </summary>
    public void RemoveLocalisationLocale(LocalisationLocaleViewModel? locale)
    {
        if (locale is null)
            return;
        var index = LocalisationLocales.IndexOf(locale);
        if (index < 0)
            return;
        LocalisationLocales.RemoveAt(index);
        foreach (var row in LocalisationRows)
        {
            if (index < row.Values.Count)
                row.Values.RemoveAt(index);
        }
        SelectedLocalisationLocale = LocalisationLocales.FirstOrDefault();
        ValidateLocalisation();
    }

    /// <summary>
    /// The key is made unique, for example "NewKey" and then "NewKey2". Cells are added before the
    /// row joins the collection, so the row is complete when the collection-changed refresh reads
    /// it.
    /// </summary>
    public void AddLocalisationKey()
    {
        var row = new LocalisationKeyRowViewModel(CreateUniqueLocalisationKey("NewKey"));
        TrackLocalisationRow(row);
        foreach (var _ in LocalisationLocales)
        {
            var cell = new LocalisationValueCellViewModel();
            TrackLocalisationCell(cell);
            row.Values.Add(cell);
        }
        LocalisationRows.Add(row);
        ValidateLocalisation();
    }

    public void RemoveLocalisationKey(LocalisationKeyRowViewModel? row)
    {
        // Validation runs even when row is null or not in the grid.
        if (row is not null)
            LocalisationRows.Remove(row);
        ValidateLocalisation();
    }

    /// <summary>
    /// The locale must be a name CultureInfo recognises. The JSON must be an object whose values
    /// are all strings; other value types make the serializer throw JsonException, whose message is
    /// returned. A literal null deserialises to null and is reported as empty.
    /// </summary>
    public bool ImportLocalisationJson(string locale, string json, out string error)
    {
        error = "";
        if (!IsValidLocale(locale))
        {
            error = $"Unknown locale identifier '{locale}'.";
            return false;
        }
        Dictionary<string, string>? entries;
        try { entries = JsonSerializer.Deserialize<Dictionary<string, string>>(json); }
        catch (JsonException ex) { error = ex.Message; return false; }
        if (entries is null)
        {
            error = "The selected JSON file is empty.";
            return false;
        }
        ImportLocalisationTable(locale, entries);
        return true;
    }

    /// <summary>
    /// Matches an existing column case-insensitively and then renames it to the exact casing
    /// supplied. An unknown locale becomes a new last column, with a blank cell added to every
    /// existing row. The locale itself is not validated here.
    /// </summary>
    public void ImportLocalisationTable(string locale, IReadOnlyDictionary<string, string> entries)
    {
        var localeVm = LocalisationLocales.FirstOrDefault(item =>
            string.Equals(item.Identifier, locale, StringComparison.OrdinalIgnoreCase));
        if (localeVm is null)
        {
            localeVm = new LocalisationLocaleViewModel(locale);
            TrackLocalisationLocale(localeVm);
            LocalisationLocales.Add(localeVm);
            foreach (var row in LocalisationRows)
            {
                var cell = new LocalisationValueCellViewModel();
                TrackLocalisationCell(cell);
                row.Values.Add(cell);
            }
        }
        else
        {
            localeVm.Identifier = locale;
        }

        var columnIndex = LocalisationLocales.IndexOf(localeVm);
        // Entries are processed in ordinal key order, so new keys are appended in that order.
        // Blank keys are skipped, matching is exact and untrimmed, existing values are
        // overwritten, and keys that are absent from the import are left alone.
        foreach (var (key, value) in entries.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(key))
                continue;
            var row = LocalisationRows.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.Ordinal));
            if (row is null)
            {
                row = new LocalisationKeyRowViewModel(key);
                TrackLocalisationRow(row);
                foreach (var _ in LocalisationLocales)
                {
                    var cell = new LocalisationValueCellViewModel();
                    TrackLocalisationCell(cell);
                    row.Values.Add(cell);
                }
                LocalisationRows.Add(row);
            }
            // The index is always in range, because existing rows received a cell for a new column
            // above and new rows get one cell per locale.
            row.Values[columnIndex].Value = value;
        }
        SelectedLocalisationLocale = localeVm;
        SelectedBuiltInTextLocale = localeVm;
        ValidateLocalisation();
    }

    public string ExportLocalisationJson(string locale)
    {
        // Produces an indented JSON object of key and value pairs for one locale, in the shape
        // ImportLocalisationJson reads.
        return JsonSerializer.Serialize(ExportLocalisationTable(locale), new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    /// <summary>
    /// Finds the first column whose identifier matches case-insensitively; an unknown locale gives
    /// an empty dictionary. Rows with a blank key or a blank value are left out, and keys are
    /// trimmed in the result.
    /// </summary>
    public IReadOnlyDictionary<string, string> ExportLocalisationTable(string locale)
    {
        var columnIndex = -1;
        for (var index = 0; index < LocalisationLocales.Count; index++)
        {
            if (string.Equals(LocalisationLocales[index].Identifier, locale, StringComparison.OrdinalIgnoreCase))
            {
                columnIndex = index;
                break;
            }
        }
        if (columnIndex < 0 || columnIndex >= LocalisationLocales.Count)
            return new Dictionary<string, string>(StringComparer.Ordinal);
        return LocalisationRows
            .Where(row => !string.IsNullOrWhiteSpace(row.Key) && columnIndex < row.Values.Count && !string.IsNullOrWhiteSpace(row.Values[columnIndex].Value))
            .OrderBy(row => row.Key, StringComparer.Ordinal)
            .ToDictionary(row => row.Key.Trim(), row => row.Values[columnIndex].Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Errors cover an invalid default locale, invalid or duplicate supported or table locales
    /// (compared case-insensitively) and duplicate keys (compared ordinally after trimming). Blank
    /// cells are only warnings, and the message shows errors when there are any, otherwise
    /// warnings, otherwise a success line.
    /// </summary>
    public bool ValidateLocalisation()
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        if (!IsValidLocale(DefaultLocale))
            errors.Add($"Default locale '{DefaultLocale}' is not valid.");
        var supported = SupportedLocales.Select(item => item.Value.Trim()).Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
        foreach (var locale in supported.Where(locale => !IsValidLocale(locale)))
            errors.Add($"Supported locale '{locale}' is not valid.");
        if (supported.Count != supported.Distinct(StringComparer.OrdinalIgnoreCase).Count())
            errors.Add("Supported locales contain duplicates.");
        var locales = LocalisationLocales.Select(item => item.Identifier.Trim()).Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
        foreach (var locale in locales.Where(locale => !IsValidLocale(locale)))
            errors.Add($"String table locale '{locale}' is not valid.");
        if (locales.Count != locales.Distinct(StringComparer.OrdinalIgnoreCase).Count())
            errors.Add("String table locales contain duplicates.");
        var keys = LocalisationRows.Select(row => row.Key.Trim()).Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
        if (keys.Count != keys.Distinct(StringComparer.Ordinal).Count())
            errors.Add("String keys must be unique.");
        // Counts every blank cell, including cells in columns whose identifier is blank. With
        // three rows, two locales and two empty cells, the warning reads "2 missing translations."
        var missing = LocalisationRows.Sum(row => row.Values.Count(cell => string.IsNullOrWhiteSpace(cell.Value)));
        if (missing > 0) warnings.Add($"{missing} missing translation{(missing == 1 ? "" : "s")}.");
        HasLocalisationErrors = errors.Count > 0;
        LocalisationValidationMessage = errors.Count > 0 ? string.Join(" ", errors) : warnings.Count > 0 ? string.Join(" ", warnings) : "Localisation tables are valid.";
        return !HasLocalisationErrors;
    }

    /// <summary>
    /// Null or empty data clears both the name and the bytes. Otherwise only the file name part of
    /// a path is kept, with a fixed fallback name when none is given, and the bytes are cloned.
    /// </summary>
    public void SetMacDmgBackground(string? fileName, byte[]? imageData)
    {
        if (imageData is null || imageData.Length == 0)
        {
            MacDmgBackground = "";
            _macDmgBackgroundData = null;
            UpdateMacDmgBackgroundPreview();
            return;
        }
        MacDmgBackground = string.IsNullOrWhiteSpace(fileName)
            ? "DmgBackground.png"
            : Path.GetFileName(fileName);
        _macDmgBackgroundData = (byte[])imageData.Clone();
        UpdateMacDmgBackgroundPreview();
    }

    /// <summary>
    /// Applies a snapshot to the view model. SetAppIcons runs first and validates installation
    /// before the web fields are set, so installation is validated again once they are loaded. Each
    /// property assignment also fires its change hook and validator.
    /// </summary>
    private void LoadSnapshot(ProjectSettingsSnapshot snapshot)
    {
        var metadata = snapshot.Metadata;
        // Both the checkbox and the backend string come from the stored value. Setting the
        // checkbox first lets its hook write the backend, and the next line then restores the
        // exact stored value.
        UseCSharpRuntimeBackend = metadata.RuntimeBackend == "csharp";
        _runtimeBackend = metadata.RuntimeBackend;
        SetAppIcons(snapshot.AppIcons ?? new ApplicationIconSet(snapshot.AppIconData));
        _macDmgBackgroundData = snapshot.MacDmgBackgroundData is null
            ? null
            : (byte[])snapshot.MacDmgBackgroundData.Clone();
        UpdateMacDmgBackgroundPreview();
        ApplicationIdentifier = metadata.Identity.ApplicationIdentifier;
        _identityBundleIdentifier = metadata.Identity.BundleIdentifier;
        // Mobile projects show the bundle id resolved by MobileExportSettings; other projects show
        // the identity value unchanged.
        BundleIdentifier = IsMobileProject
            ? MobileExportSettings.ResolveAuthoredBundleIdentifier(metadata)
            : metadata.Identity.BundleIdentifier;
        _loadedBundleIdentifier = BundleIdentifier;
        DisplayName = metadata.Identity.DisplayName;
        PublisherName = metadata.Identity.PublisherName;
        Copyright = metadata.Identity.Copyright;
        AllowMultipleInstances = metadata.DesktopBehavior.AllowMultipleInstances;
        TrackRecentDocuments = metadata.DesktopBehavior.TrackRecentDocuments;
        _controlLibrary = metadata.ControlLibrary.DeepClone();
        _desktopAppearance = metadata.DesktopAppearance;
        WebThemeMode = metadata.WebAppearance.ThemeMode;
        WebAccentColour = string.IsNullOrWhiteSpace(metadata.WebAppearance.AccentColour)
            ? "#2563EB"
            : metadata.WebAppearance.AccentColour;
        ValidateWebAppearance();
        var hosting = metadata.WebHosting ?? new WebHostingMetadata();
        // A stored port of 0 means automatic. The numeric field then shows 8080, which is not
        // saved while automatic stays on.
        WebUseAutomaticDevelopmentPort = hosting.DevelopmentPort == 0;
        WebDevelopmentPort = WebUseAutomaticDevelopmentPort
            ? 8080
            : hosting.DevelopmentPort;
        WebOpenBrowserOnRun = hosting.OpenBrowserOnRun;
        // Ports or network access values that the hosting metadata rejects are replaced by
        // defaults, rather than loaded and reported.
        WebDeploymentPort = WebHostingMetadata.IsValidPort(hosting.DeploymentPort)
            ? hosting.DeploymentPort
            : 8080;
        WebDeploymentNetworkAccess = WebHostingMetadata.IsValidDeploymentNetworkAccess(
            hosting.DeploymentNetworkAccess)
            ? hosting.DeploymentNetworkAccess
            : WebDeploymentNetworkAccess.LoopbackOnly;
        WebPublicUrl = hosting.PublicUrl;
        WebOpenBrowserOnDeployment = hosting.OpenBrowserOnDeployment;
        ValidateWebHosting();
        var installation = metadata.WebInstallation ?? new WebInstallationMetadata();
        WebAllowInstallation = installation.AllowInstallation;
        WebHomeScreenName = installation.ShortName;
        WebInstallationThemeColour = installation.ThemeColour;
        WebInstallationBackgroundColour = installation.BackgroundColour;
        ValidateWebInstallation();
        // The sentinel always comes first, followed by the snapshot's handler classes.
        WebRequestHandlerOptions.Clear();
        WebRequestHandlerOptions.Add(WebRequestHandlerNone);
        foreach (var option in snapshot.WebRequestHandlerOptions ?? [])
            WebRequestHandlerOptions.Add(option);
        // A blank class name selects the sentinel, which OnWebRequestHandlerChanged then rewrites
        // to an empty string.
        WebRequestHandler = string.IsNullOrWhiteSpace(snapshot.WebRequestHandlerClassName)
            ? WebRequestHandlerNone
            : snapshot.WebRequestHandlerClassName;
        // This assignment already fires locale validation and a built-in text refresh, before the
        // grid has been loaded.
        DefaultLocale = string.IsNullOrWhiteSpace(metadata.DefaultLocale)
            ? "en-GB" : metadata.DefaultLocale;
        SupportedLocales.Clear();
        foreach (var locale in metadata.SupportedLocales)
            SupportedLocales.Add(new EditableStringItemViewModel(locale));
        // Must follow DefaultLocale and SupportedLocales, because the grid columns come from the
        // default locale, the supported locales and the tables.
        LoadLocalisationTables(snapshot);
        FileAssociations.Clear();
        foreach (var item in metadata.FileAssociations)
            FileAssociations.Add(new EditableFileAssociationViewModel(item));
        UrlSchemes.Clear();
        foreach (var item in metadata.UrlSchemes)
            UrlSchemes.Add(new EditableUrlSchemeViewModel(item));
        // LoadMobileSettings reads this clone, so it has to be assigned first.
        _mobilePlatform = metadata.MobilePlatform.DeepClone();
        LoadMobileSettings();
        _mobileNavigation = metadata.MobileNavigation?.DeepClone();
        _mobileAppStore = metadata.MobileAppStore?.DeepClone();
        MacSigningIdentity = metadata.Signing.MacOS.SigningIdentity;
        MacTeamId = metadata.Signing.MacOS.TeamId;
        MacEntitlementsFile = metadata.Signing.MacOS.EntitlementsFile;
        MacNotarizationProfile = metadata.Signing.MacOS.NotarizationProfile;
        WindowsAzureEndpoint = metadata.Signing.Windows.AzureEndpoint;
        WindowsAzureAccountName = metadata.Signing.Windows.AzureAccountName;
        WindowsAzureCertificateProfileName = metadata.Signing.Windows.AzureCertificateProfileName;
        WindowsAzureCorrelationId = metadata.Signing.Windows.AzureCorrelationId;
        WindowsTimestampUrl = metadata.Signing.Windows.TimestampUrl;
        WindowsPackagePublisher = metadata.Signing.Windows.PackagePublisher;
        LinuxSigningIdentity = metadata.Signing.Linux.SigningIdentity;
        UseDetachedLinuxSignature = metadata.Signing.Linux.UseDetachedSignature;
        InstallDirectoryName = metadata.Installer.InstallDirectoryName;
        CreateDesktopShortcut = metadata.Installer.CreateDesktopShortcut;
        // The name comes from the metadata and the bytes came from the snapshot earlier; they are
        // not checked against each other.
        MacDmgBackground = metadata.Installer.MacDmgBackground;
        WindowsPackageDisplayName = metadata.Installer.WindowsPackageDisplayName;
        LinuxDesktopEntryName = metadata.Installer.LinuxDesktopEntryName;
        LinuxCategories = string.IsNullOrWhiteSpace(metadata.Installer.LinuxCategories)
            ? "Utility;"
            : metadata.Installer.LinuxCategories;
    }

    private WebHostingMetadata CreateWebHostingMetadata()
    {
        // A URL the normaliser rejects is kept as trimmed text so that validation can report it.
        // Development port 0 stands for automatic. decimal.ToInt32 truncates toward zero and
        // throws OverflowException outside the int range.
        var publicUrl = WebHostingMetadata.NormalisePublicUrl(WebPublicUrl) ?? WebPublicUrl.Trim();
        return new WebHostingMetadata
        {
            DevelopmentPort = WebUseAutomaticDevelopmentPort ? 0 : decimal.ToInt32(WebDevelopmentPort),
            OpenBrowserOnRun = WebOpenBrowserOnRun,
            DeploymentPort = decimal.ToInt32(WebDeploymentPort),
            DeploymentNetworkAccess = WebDeploymentNetworkAccess,
            PublicUrl = publicUrl,
            OpenBrowserOnDeployment = WebOpenBrowserOnDeployment
        };
    }

    /// <summary>
    /// Columns are the default locale, then the supported locales, then the table locales, trimmed
    /// and deduplicated case-insensitively. For example, default "en-GB", supported "fr-FR" and
    /// "en-gb", and a de-DE table give columns en-GB, fr-FR and de-DE. Rows are the union of
    /// non-blank keys from all tables, in ordinal order. Each cell is filled from the table whose
    /// locale matches its column case-insensitively, or left blank.
    /// </summary>
    private void LoadLocalisationTables(ProjectSettingsSnapshot snapshot)
    {
        LocalisationLocales.Clear();
        LocalisationRows.Clear();
        var locales = new List<string>();
        AddDistinctLocale(locales, DefaultLocale);
        foreach (var locale in snapshot.Metadata.SupportedLocales) AddDistinctLocale(locales, locale);
        foreach (var table in snapshot.LocalisedStrings ?? []) AddDistinctLocale(locales, table.Locale);
        foreach (var locale in locales) { var vm = new LocalisationLocaleViewModel(locale); TrackLocalisationLocale(vm); LocalisationLocales.Add(vm); }
        var keys = (snapshot.LocalisedStrings ?? [])
            .SelectMany(table => table.Entries.Keys)
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(key => key, StringComparer.Ordinal)
            .ToList();
        foreach (var key in keys)
        {
            var row = new LocalisationKeyRowViewModel(key);
            TrackLocalisationRow(row);
            foreach (var locale in LocalisationLocales)
            {
                var translation = snapshot.LocalisedStrings?
                    .FirstOrDefault(table => string.Equals(table.Locale, locale.Identifier, StringComparison.OrdinalIgnoreCase))?
                    .Entries.GetValueOrDefault(key) ?? "";
                var cell = new LocalisationValueCellViewModel(translation);
                TrackLocalisationCell(cell);
                row.Values.Add(cell);
            }
            LocalisationRows.Add(row);
        }
        SelectedLocalisationLocale = LocalisationLocales.FirstOrDefault();
        ValidateLocalisation();
    }

    /// <summary>
    /// Produces one table per column with a non-blank trimmed identifier, holding only non-blank
    /// values under trimmed keys. If two rows trim to the same key, the later row's value wins.
    /// Tables with no entries are left out.
    /// </summary>
    private List<LocalisedStringTable> CreateLocalisedStringTables()
    {
        var tables = new List<LocalisedStringTable>();
        for (var columnIndex = 0; columnIndex < LocalisationLocales.Count; columnIndex++)
        {
            var locale = LocalisationLocales[columnIndex].Identifier.Trim();
            if (string.IsNullOrWhiteSpace(locale))
                continue;
            var table = new LocalisedStringTable { Locale = locale };
            foreach (var row in LocalisationRows)
            {
                var key = row.Key.Trim();
                if (string.IsNullOrWhiteSpace(key) || columnIndex >= row.Values.Count)
                    continue;
                var value = row.Values[columnIndex].Value;
                if (!string.IsNullOrWhiteSpace(value))
                    table.Entries[key] = value;
            }
            if (table.Entries.Count > 0)
                tables.Add(table);
        }
        return tables;
    }

    /// <summary>
    /// These three helpers subscribe each grid element so that any edit to a locale, key or cell
    /// runs OnLocalisationElementChanged.
    /// </summary>
    private void TrackLocalisationLocale(LocalisationLocaleViewModel locale) => locale.PropertyChanged += OnLocalisationElementChanged;
    private void TrackLocalisationRow(LocalisationKeyRowViewModel row) => row.PropertyChanged += OnLocalisationElementChanged;
    private void TrackLocalisationCell(LocalisationValueCellViewModel cell) => cell.PropertyChanged += OnLocalisationElementChanged;
    /// <summary>
    /// An edit to any grid element, including one made by WriteBuiltInTextTranslation, re-validates
    /// the tables and reloads the built-in text editor from the grid.
    /// </summary>
    private void OnLocalisationElementChanged(object? sender, PropertyChangedEventArgs e)
    {
        ValidateLocalisation();
        RefreshBuiltInTextEditor();
    }

    /// <summary>
    /// Adding or removing grid elements only refreshes the built-in editor; the methods that change
    /// the collections run validation themselves.
    /// </summary>
    private void OnLocalisationCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        RefreshBuiltInTextEditor();

    /// <summary>
    /// Defines the single VideoPlayer group, with button labels and accessibility labels, keyed by
    /// the names under which the grid stores their translations. The return statement ends the
    /// method body before the local Row helper, which gives every row this view model, its key, its
    /// label and its built-in default text.
    /// </summary>
    private void BuildBuiltInTextGroups()
    {
        BuiltInTextGroups.Clear();
        BuiltInTextGroups.Add(new BuiltInTextGroupViewModel(
            VideoPlayerBuiltInTextGroupHeading,
            "Applies to every VideoPlayer in this project.",
            [
                Row("Telsaren.System.VideoPlayer.Play", "Play", "Play"),
                Row("Telsaren.System.VideoPlayer.Pause", "Pause", "Pause"),
                Row("Telsaren.System.VideoPlayer.Stop", "Stop", "Stop"),
                Row("Telsaren.System.VideoPlayer.Mute", "Mute", "Mute"),
                Row("Telsaren.System.VideoPlayer.Unmute", "Unmute", "Unmute")
            ],
            [
                Row("Telsaren.System.VideoPlayer.PlaybackPosition", "Playback position", "Playback position"),
                Row("Telsaren.System.VideoPlayer.PlaybackVolume", "Playback volume", "Playback volume")
            ]));
        return;

        BuiltInTextStringRowViewModel Row(string key, string label, string builtInDefault) =>
            new(this, key, label, builtInDefault);
    }

    /// <summary>
    /// Selects a valid built-in text locale, copies that column's cell value into every row (blank
    /// when there is no column or no row for the key), assigning only values that differ, and then
    /// rebuilds the preview. The suppress flag is reset in finally so that an exception cannot
    /// leave later writes blocked.
    /// </summary>
    private void RefreshBuiltInTextEditor()
    {
        EnsureBuiltInTextLocaleSelection();
        OnPropertyChanged(nameof(HasBuiltInTextLocales));
        var columnIndex = GetBuiltInTextColumnIndex();
        _suppressBuiltInTextWrites = true;
        try
        {
            foreach (var row in BuiltInTextGroups.SelectMany(group => group.ButtonRows.Concat(group.AccessibilityRows)))
            {
                var value = ReadBuiltInTextCell(row.Key, columnIndex);
                if (!string.Equals(row.Translation, value, StringComparison.Ordinal))
                    row.Translation = value;
            }
        }
        finally
        {
            _suppressBuiltInTextWrites = false;
        }
        RefreshBuiltInTextPreview();
    }

    /// <summary>
    /// Keeps the current selection while it is still a column. Otherwise it picks the column that
    /// matches the default locale, then the first column, then null. The assignment fires
    /// OnSelectedBuiltInTextLocaleChanged, whose nested refresh returns early here because the
    /// selection is now valid.
    /// </summary>
    private void EnsureBuiltInTextLocaleSelection()
    {
        if (SelectedBuiltInTextLocale is not null && LocalisationLocales.Contains(SelectedBuiltInTextLocale))
            return;
        SelectedBuiltInTextLocale = LocalisationLocales.FirstOrDefault(locale =>
                string.Equals(locale.Identifier.Trim(), DefaultLocale.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? LocalisationLocales.FirstOrDefault();
    }

    /// <summary>
    /// Gives -1 when no locale is selected, which the readers and writers treat as no column.
    /// </summary>
    private int GetBuiltInTextColumnIndex()
    {
        return SelectedBuiltInTextLocale is null
            ? -1
            : LocalisationLocales.IndexOf(SelectedBuiltInTextLocale);
    }

    private string ReadBuiltInTextCell(string key, int columnIndex)
    {
        if (columnIndex < 0)
            return "";
        var row = FindLocalisationRow(key);
        return row is not null && columnIndex < row.Values.Count
            ? row.Values[columnIndex].Value
            : "";
    }

    private LocalisationKeyRowViewModel? FindLocalisationRow(string key)
    {
        return LocalisationRows.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.Ordinal));
    }

    /// <summary>
    /// Writes an edited built-in text value into the selected column. A blank value for a missing
    /// key creates nothing; any other value for a missing key first adds a row with blank cells for
    /// every locale. Unchanged values are skipped, and a change fires the cell's tracking handler,
    /// which validates and refreshes the editor.
    /// </summary>
    internal void WriteBuiltInTextTranslation(string key, string value)
    {
        if (_suppressBuiltInTextWrites)
            return;
        var columnIndex = GetBuiltInTextColumnIndex();
        if (columnIndex < 0)
            return;
        var row = FindLocalisationRow(key);
        if (row is null)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;
            row = new LocalisationKeyRowViewModel(key);
            TrackLocalisationRow(row);
            foreach (var _ in LocalisationLocales)
            {
                var cell = new LocalisationValueCellViewModel();
                TrackLocalisationCell(cell);
                row.Values.Add(cell);
            }
            LocalisationRows.Add(row);
        }
        if (columnIndex >= row.Values.Count)
            return;
        if (string.Equals(row.Values[columnIndex].Value, value, StringComparison.Ordinal))
            return;
        row.Values[columnIndex].Value = value;
    }

    /// <summary>
    /// Falls back to the default locale when no column is selected or its identifier is blank, then
    /// applies the strings resolved from the grid.
    /// </summary>
    private void RefreshBuiltInTextPreview()
    {
        var locale = SelectedBuiltInTextLocale?.Identifier.Trim();
        if (string.IsNullOrEmpty(locale))
            locale = DefaultLocale.Trim();
        BuiltInTextPreview.Apply(VideoPlayerStrings.Resolve(CreateBuiltInTextPreviewProvider(), locale));
    }

    /// <summary>
    /// Builds one table per non-blank locale column, taking only non-blank values under trimmed
    /// keys. Returns null when there are no tables, or when the provider rejects them with
    /// InvalidDataException, so an invalid grid never breaks the preview.
    /// </summary>
    private ILocalisationProvider? CreateBuiltInTextPreviewProvider()
    {
        var tables = new List<LocalisationTable>();
        for (var columnIndex = 0; columnIndex < LocalisationLocales.Count; columnIndex++)
        {
            var locale = LocalisationLocales[columnIndex].Identifier.Trim();
            if (locale.Length == 0)
                continue;
            Dictionary<string, string>? entries = null;
            foreach (var row in LocalisationRows)
            {
                var key = row.Key.Trim();
                if (key.Length == 0 || columnIndex >= row.Values.Count)
                    continue;
                var value = row.Values[columnIndex].Value;
                if (string.IsNullOrWhiteSpace(value))
                    continue;
                entries ??= new Dictionary<string, string>(StringComparer.Ordinal);
                entries[key] = value;
            }
            if (entries is not null)
                tables.Add(new LocalisationTable(locale, entries));
        }
        if (tables.Count == 0)
            return null;
        try
        {
            return LocalisationResourceProvider.FromTables(
                DefaultLocale,
                tables,
                SupportedLocales.Select(item => item.Value)
                    .Where(value => !string.IsNullOrWhiteSpace(value)));
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Tries the six candidates in order and returns the first one not already used as a column
    /// (compared case-insensitively), or an empty string when all six are taken.
    /// </summary>
    private string CreateUniqueLocaleIdentifier()
    {
        foreach (var candidate in new[] { "fr-FR", "de-DE", "es-ES", "en-US", "en-CA", "ja-JP" })
            if (!LocalisationLocales.Any(locale => string.Equals(locale.Identifier, candidate, StringComparison.OrdinalIgnoreCase)))
                return candidate;
        return "";
    }
    /// <summary>
    /// Appends increasing suffixes starting at 2. With "NewKey" and "NewKey2" present it returns
    /// "NewKey3". The loop ends because there are only finitely many rows.
    /// </summary>
    private string CreateUniqueLocalisationKey(string baseKey)
    {
        if (!LocalisationRows.Any(row => string.Equals(row.Key, baseKey, StringComparison.Ordinal))) return baseKey;
        for (var suffix = 2;; suffix++)
        {
            var candidate = $"{baseKey}{suffix}";
            if (!LocalisationRows.Any(row => string.Equals(row.Key, candidate, StringComparison.Ordinal))) return candidate;
        }
    }

    /// <summary>
    /// Blank values are skipped and the rest are trimmed; a later case variant of an existing entry
    /// is dropped, so the first casing seen is kept.
    /// </summary>
    private static void AddDistinctLocale(List<string> locales, string locale)
    {
        if (string.IsNullOrWhiteSpace(locale)) return;
        var normalised = locale.Trim();
        if (!locales.Contains(normalised, StringComparer.OrdinalIgnoreCase)) locales.Add(normalised);
    }

    private static IReadOnlyList<string> CreateAvailableLocaleIdentifiers()
    {
        // The invariant culture's empty name is removed by the whitespace filter.
        return CultureInfo.GetCultures(CultureTypes.NeutralCultures | CultureTypes.SpecificCultures)
            .Select(culture => culture.Name)
            .Where(identifier => !string.IsNullOrWhiteSpace(identifier))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(identifier => identifier, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A locale is valid when CultureInfo.GetCultureInfo accepts it; both exceptions that method
    /// throws for bad names are turned into false.
    /// </summary>
    private static bool IsValidLocale(string locale)
    {
        if (string.IsNullOrWhiteSpace(locale)) return false;
        try { CultureInfo.GetCultureInfo(locale); return true; }
        catch (CultureNotFoundException) { return false; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// A background that is present but cannot be decoded shows as "preview unavailable" rather
    /// than as no background. For example, non-image bytes give HasMacDmgBackground true and the
    /// unavailable flag true.
    /// </summary>
    private void UpdateMacDmgBackgroundPreview()
    {
        HasMacDmgBackground = _macDmgBackgroundData is { Length: > 0 };
        MacDmgBackgroundBitmap = CreateBitmapFromBytes(_macDmgBackgroundData);
        HasMacDmgBackgroundPreview = MacDmgBackgroundBitmap is not null;
        IsMacDmgBackgroundPreviewUnavailable = HasMacDmgBackground && !HasMacDmgBackgroundPreview;
    }

    /// <summary>
    /// Any decoding failure gives null, so bad image data never stops loading or editing.
    /// </summary>
    private static Bitmap? CreateBitmapFromBytes(byte[]? data)
    {
        if (data is null || data.Length == 0)
            return null;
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

    public ObservableCollection<MobileSettingsChoiceViewModel> MobileIPhoneOrientations { get; }
    public ObservableCollection<MobileSettingsChoiceViewModel> MobileIPadOrientations { get; }
    public ObservableCollection<MobilePrivacyReasonGroupViewModel> MobileRequiredReasons { get; }
    public ObservableCollection<MobileCollectedDataViewModel> MobileCollectedData { get; }
    [ObservableProperty] private decimal? _mobileBuildNumber;
    [ObservableProperty] private string _mobileBuildNumberText = "";
    [ObservableProperty] private string _mobileMinimumOSVersion = "";
    [ObservableProperty] private bool _mobileUsesNonExemptEncryption;
    [ObservableProperty] private bool _mobilePrivacyTracking;
    [ObservableProperty] private string _mobileTrackingDomainsText = "";
    [ObservableProperty] private bool _hasMobileExportErrors;
    [ObservableProperty] private string _mobileExportValidationMessage = "";
    [ObservableProperty] private bool _hasMobilePrivacyErrors;
    [ObservableProperty] private string _mobilePrivacyValidationMessage = "";

    /// <summary>
    /// Each data type may appear in at most one row, so adding stops once every type is used.
    /// </summary>
    public bool CanAddMobileCollectedData => MobileCollectedData.Count < MobileCollectedDataViewModel.DataTypes.Count;

    public bool HasMobileCollectedData => MobileCollectedData.Count > 0;

    /// <summary>
    /// Fills the mobile editors from the cloned iOS metadata. Each orientation value gets a choice
    /// in both the iPhone and iPad lists, and each privacy API category gets a reason group. Every
    /// choice, group and row receives a callback that re-validates on change. Any orientation
    /// without its own title falls through to "Portrait".
    /// </summary>
    private void LoadMobileSettings()
    {
        var ios = _mobilePlatform!.Ios;
        MobileBuildNumber = ios.BuildNumber;
        MobileMinimumOSVersion = ios.MinimumOSVersion;
        MobileUsesNonExemptEncryption = ios.UsesNonExemptEncryption;
        MobilePrivacyTracking = ios.Privacy.Tracking;
        MobileTrackingDomainsText = string.Join(Environment.NewLine, ios.Privacy.TrackingDomains);
        foreach (MobileOrientation orientation in Enum.GetValues<MobileOrientation>())
        {
            var title = orientation switch
            {
                MobileOrientation.LandscapeLeft => "Landscape left",
                MobileOrientation.LandscapeRight => "Landscape right",
                MobileOrientation.PortraitUpsideDown => "Portrait upside down",
                _ => "Portrait"
            };
            MobileIPhoneOrientations.Add(new MobileSettingsChoiceViewModel(
                orientation.ToString(), title, ios.IPhoneOrientations.Contains(orientation), () => ValidateMobileExportSettings()));
            MobileIPadOrientations.Add(new MobileSettingsChoiceViewModel(
                orientation.ToString(), title, ios.IPadOrientations.Contains(orientation), () => ValidateMobileExportSettings()));
        }
        foreach (var category in Enum.GetValues<MobilePrivacyApiCategory>())
            MobileRequiredReasons.Add(new MobilePrivacyReasonGroupViewModel(
                category,
                ios.Privacy.RequiredReasonApis.FirstOrDefault(api => api.Category == category)?.ReasonCodes ?? [],
                () => ValidateMobileExportSettings()));
        foreach (var item in ios.Privacy.CollectedData)
            MobileCollectedData.Add(new MobileCollectedDataViewModel(item, () => ValidateMobileExportSettings()));
        _loadingMobileSettings = false;
        ValidateMobileExportSettings();
    }

    /// <summary>
    /// Picks the first data type, in DataTypes order, that no row currently uses, then updates the
    /// add and empty-state properties and re-validates.
    /// </summary>
    public void AddMobileCollectedData()
    {
        if (!CanAddMobileCollectedData) return;
        var dataType = MobileCollectedDataViewModel.DataTypes.First(option =>
            MobileCollectedData.All(row => row.SelectedDataType?.Value != option.Value));
        MobileCollectedData.Add(new MobileCollectedDataViewModel(
            new MobileCollectedDataDeclarationMetadata { DataType = dataType.Value },
            () => ValidateMobileExportSettings()));
        CollectedDataChanged();
    }

    public void RemoveMobileCollectedData(MobileCollectedDataViewModel row)
    {
        MobileCollectedData.Remove(row);
        CollectedDataChanged();
    }

    private void CollectedDataChanged()
    {
        OnPropertyChanged(nameof(CanAddMobileCollectedData));
        OnPropertyChanged(nameof(HasMobileCollectedData));
        ValidateMobileExportSettings();
    }

    /// <summary>
    /// Non-mobile projects get an unchanged clone. Otherwise the edited values are merged into the
    /// clone: orientations and required-reason categories are passed to
    /// MobileSettingsOrder.Preserve together with the stored order, reason groups with no codes are
    /// dropped, and the tracking-domain text is split into lines.
    /// </summary>
    private MobilePlatformMetadata CreateMobilePlatformMetadata()
    {
        var platform = _mobilePlatform!.DeepClone();
        if (!IsMobileProject)
            return platform;
        var ios = platform.Ios;
        // A build number is kept only if it is a whole number from 1 to 9999 and the text parses
        // in the current culture to the same value. For example, 12 with text "12" is saved as 12,
        // while 0, 10000, 12.5, or text that does not match the value are saved as 0.
        ios.BuildNumber = MobileBuildNumber is > 0 and <= 9999 &&
            MobileBuildNumber == Math.Truncate(MobileBuildNumber!.Value) &&
            decimal.TryParse(MobileBuildNumberText, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsedBuildNumber) &&
            parsedBuildNumber == MobileBuildNumber.Value
            ? (int)MobileBuildNumber.Value
            : 0;
        ios.MinimumOSVersion = MobileMinimumOSVersion.Trim();
        ios.UsesNonExemptEncryption = MobileUsesNonExemptEncryption;
        ios.IPhoneOrientations = MobileSettingsOrder.Preserve(ios.IPhoneOrientations,
            MobileIPhoneOrientations.Where(option => option.IsSelected).Select(option =>
                Enum.Parse<MobileOrientation>(option.Key)));
        ios.IPadOrientations = MobileSettingsOrder.Preserve(ios.IPadOrientations,
            MobileIPadOrientations.Where(option => option.IsSelected).Select(option =>
                Enum.Parse<MobileOrientation>(option.Key)));
        var reasons = MobileRequiredReasons
            .Select(group => group.ToModel())
            .Where(api => api.ReasonCodes.Count > 0)
            .ToDictionary(api => api.Category);
        ios.Privacy.RequiredReasonApis = MobileSettingsOrder.Preserve(
                ios.Privacy.RequiredReasonApis.Select(api => api.Category), reasons.Keys)
            .Select(category => reasons[category]).ToList();
        ios.Privacy.CollectedData = MobileCollectedData
            .Select(row => row.ToModel()).ToList();
        ios.Privacy.Tracking = MobilePrivacyTracking;
        // Each line is trimmed and blank lines are dropped. The text "a.com\r\n\r\n b.com " gives
        // the list a.com, b.com.
        ios.Privacy.TrackingDomains = MobileTrackingDomainsText
            .ReplaceLineEndings("\n")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        return platform;
    }

    /// <summary>
    /// Skipped, returning true, for non-mobile projects or while loading. Diagnostics with the
    /// privacy code go to the privacy message and all others to the export message, one per line.
    /// Returns true only when there are no diagnostics of either kind.
    /// </summary>
    public bool ValidateMobileExportSettings()
    {
        if (_loadingMobileSettings || !IsMobileProject)
            return true;
        var diagnostics = MobileExportSettingsValidator.ValidatePlatformSettings(CreateMobilePlatformMetadata().Ios);
        var errors = diagnostics
            .Where(error => error.Code != "mob.export.privacy.invalid")
            .ToArray();
        var privacy = diagnostics
            .Where(error => error.Code == "mob.export.privacy.invalid")
            .ToArray();
        HasMobileExportErrors = errors.Length > 0;
        HasMobilePrivacyErrors = privacy.Length > 0;
        MobileExportValidationMessage = string.Join(
            Environment.NewLine,
            errors.Select(error => error.Message));
        MobilePrivacyValidationMessage = string.Join(
            Environment.NewLine,
            privacy.Select(error => error.Message));
        return diagnostics.Count == 0;
    }

    partial void OnUseCSharpRuntimeBackendChanged(bool value)
    {
        // Only command-line projects switch the backend string; for other types the checkbox has
        // no effect on what is saved.
        if (SupportsCSharpBackend)
            _runtimeBackend = value ? "csharp" : "vm";
    }

    /// <summary>
    /// The inherited install name depends on the display name, so the preview is recomputed.
    /// </summary>
    partial void OnDisplayNameChanged(string value)
    {
        UpdateWebInstallationPreviewName();
    }

    /// <summary>
    /// The grid's default-locale column and the built-in editor's fallback column both depend on
    /// this value.
    /// </summary>
    partial void OnDefaultLocaleChanged(string value)
    {
        ValidateLocalisation();
        RefreshBuiltInTextEditor();
    }

    partial void OnWebThemeModeChanged(WebThemeMode value) => ValidateWebAppearance();

    partial void OnWebAccentColourChanged(string value) => ValidateWebAppearance();

    /// <summary>
    /// All hosting fields, from here to OnWebOpenBrowserOnDeploymentChanged, re-run the same full
    /// hosting validation.
    /// </summary>
    partial void OnWebUseAutomaticDevelopmentPortChanged(bool value) => ValidateWebHosting();

    partial void OnWebDevelopmentPortChanged(decimal value) => ValidateWebHosting();

    partial void OnWebOpenBrowserOnRunChanged(bool value) => ValidateWebHosting();

    partial void OnWebDeploymentPortChanged(decimal value) => ValidateWebHosting();

    partial void OnWebDeploymentNetworkAccessChanged(WebDeploymentNetworkAccess value) => ValidateWebHosting();

    partial void OnWebPublicUrlChanged(string value) => ValidateWebHosting();

    partial void OnWebOpenBrowserOnDeploymentChanged(bool value) => ValidateWebHosting();

    /// <summary>
    /// Turning installation off clears the installation message, because validation passes early in
    /// that case.
    /// </summary>
    partial void OnWebAllowInstallationChanged(bool value) => ValidateWebInstallation();

    partial void OnWebHomeScreenNameChanged(string value)
    {
        UpdateWebInstallationPreviewName();
        ValidateWebInstallation();
    }

    partial void OnWebInstallationThemeColourChanged(string value) => ValidateWebInstallation();

    partial void OnWebInstallationBackgroundColourChanged(string value) => ValidateWebInstallation();

    /// <summary>
    /// Rewrites the sentinel or an empty value to an empty string. The nested change hook that this
    /// fires sees an empty string, which normalises to itself, so the rewrite does not loop.
    /// </summary>
    partial void OnWebRequestHandlerChanged(string value)
    {
        var normalised = string.IsNullOrEmpty(value) || value == WebRequestHandlerNone ? "" : value;
        if (!string.Equals(WebRequestHandler, normalised, StringComparison.Ordinal))
            WebRequestHandler = normalised;
    }

    /// <summary>
    /// Switching the built-in text locale reloads the editor and preview from the newly selected
    /// column.
    /// </summary>
    partial void OnSelectedBuiltInTextLocaleChanged(LocalisationLocaleViewModel? value) => RefreshBuiltInTextEditor();

    /// <summary>
    /// Rewrites the text in the current culture so that the numeric value and the text agree; a
    /// text-only change can leave them different, and the build number is then saved as 0.
    /// </summary>
    partial void OnMobileBuildNumberChanged(decimal? value)
    {
        MobileBuildNumberText = value?.ToString(CultureInfo.CurrentCulture) ?? "";
        ValidateMobileExportSettings();
    }

    partial void OnMobileBuildNumberTextChanged(string value) => ValidateMobileExportSettings();

    partial void OnMobileMinimumOSVersionChanged(string value) => ValidateMobileExportSettings();

    partial void OnMobilePrivacyTrackingChanged(bool value) => ValidateMobileExportSettings();

    partial void OnMobileTrackingDomainsTextChanged(string value) => ValidateMobileExportSettings();
}
