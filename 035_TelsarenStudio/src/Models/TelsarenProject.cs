using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Telsaren.AppThemes;

namespace Telsaren.Studio.Models;

/// <summary>Represents an Telsaren project containing source files and build settings.</summary>
public class TelsarenProject : INotifyPropertyChanged
{
    private ProjectType _type;
    private byte[]? _macDmgBackgroundData;
    private ApplicationIconSet _appIcons = ApplicationIconSet.Empty;
    /// <summary>
    /// A new project gets a fresh GUID id; IdWasGeneratedOnLoad records when a loaded project
    /// lacked one.
    /// </summary>
    private string _id = Guid.NewGuid().ToString("D");
    private string _name = string.Empty;
    private ProjectMetadata _metadata = new();

    public TelsarenProject()
    {
        // Changes inside Metadata are reported as a change of Metadata itself.
        _metadata.PropertyChanged += OnMetadataChanged;
    }

    private void OnMetadataChanged(object? sender, PropertyChangedEventArgs args)
    {
        OnPropertyChanged(nameof(Metadata));
    }

    /// <summary>Gets or sets the stable project id.</summary>
    public string Id
    {
        get => _id;
        set
        {
            if (_id == value)
                return;
            _id = value;
            OnPropertyChanged(nameof(Id));
        }
    }

    /// <summary>True when Studio created an id because the saved project had no stable id.</summary>
    public bool IdWasGeneratedOnLoad { get; internal set; }

    /// <summary>Gets or sets the project name.</summary>
    public string Name
    {
        get => _name;
        set
        {
            if (_name == value)
                return;
            _name = value;
            OnPropertyChanged(nameof(Name));
        }
    }

    /// <summary>Gets or sets the project type.</summary>
    public ProjectType Type
    {
        get => _type;
        set
        {
            if (_type == value)
                return;
            _type = value;
            OnPropertyChanged(nameof(Type));
        }
    }
    /// <summary>Gets or sets the build settings.</summary>
    public BuildSettings BuildSettings { get; set; } = new();
    /// <summary>Gets or sets the project metadata.</summary>
    public ProjectMetadata Metadata
    {
        get => _metadata;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (ReferenceEquals(_metadata, value))
                return;
            // Unhook the old metadata first so it no longer raises changes for this project.
            _metadata.PropertyChanged -= OnMetadataChanged;
            _metadata = value;
            _metadata.PropertyChanged += OnMetadataChanged;
            OnPropertyChanged(nameof(Metadata));
        }
    }

    /// <summary>Gets the collection of source files in the project.</summary>
    public ObservableCollection<SourceFile> Sources { get; } = new SourceFileCollection();
    /// <summary>Gets the collection of image assets in the project.</summary>
    public ObservableCollection<ImageAsset> ImageAssets { get; } = new();
    /// <summary>Gets the collection of non-text content files in the project.</summary>
    public ObservableCollection<ProjectResourceFile> ResourceFiles { get; } = new();
    /// <summary>Gets the collection of localised string table resources.</summary>
    public ObservableCollection<LocalisedStringTable> LocalisedStrings { get; } = new();

    /// <summary>Puts these tables in place of the project's localised string tables.</summary>
    public void ReplaceLocalisedStrings(IEnumerable<LocalisedStringTable> tables)
    {
        LocalisedStrings.Clear();
        foreach (var table in tables) LocalisedStrings.Add(table);
    }
    /// <summary>Gets the themes of the project.</summary>
    public ObservableCollection<AppThemeDefinition> Themes { get; } = new();
    /// <summary>Gets the paths of empty folders in the project.</summary>
    public List<string> EmptyFolders { get; } = new();

    /// <summary>Gets or sets the application icon set.</summary>
    public ApplicationIconSet AppIcons
    {
        get => _appIcons;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Compared by content, so assigning an equal icon set keeps the old instance and
            // raises nothing.
            if (_appIcons.ContentEquals(value))
                return;
            _appIcons = value;
            OnPropertyChanged(nameof(AppIcons));
            // AppIconData is derived from AppIcons, so both names are raised together.
            OnPropertyChanged(nameof(AppIconData));
        }
    }

    /// <summary>Gets or sets the default PNG of the application icon set.</summary>
    public byte[]? AppIconData
    {
        get => AppIcons.DefaultPng;
        // Writing goes through AppIcons, so change notification and the equality check apply.
        set => AppIcons = AppIcons.WithDefault(value);
    }

    /// <summary>Gets or sets the optional macOS DMG installer background PNG.</summary>
    public byte[]? MacDmgBackgroundData
    {
        get => _macDmgBackgroundData;
        set
        {
            // Reference comparison: a new array with identical bytes still counts as a change.
            if (_macDmgBackgroundData == value)
                return;
            _macDmgBackgroundData = value;
            OnPropertyChanged(nameof(MacDmgBackgroundData));
        }
    }

    /// <summary>Raised when a project property changes.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
