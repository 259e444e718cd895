/*
 * Editable form of a file association. The constructor copies a FileAssociationMetadata into the
 * backing fields and joins its extensions into one comma-separated text. ToModel builds a new
 * model from the current values, trimming each string and parsing that text back into a list.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.ViewModels;

public partial class EditableFileAssociationViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isDefault = false;

    public EditableFileAssociationViewModel() { }
    /// <summary>
    /// Assigning the backing fields directly sets the starting values without raising any
    /// property-changed notifications.
    /// </summary>
    public EditableFileAssociationViewModel(FileAssociationMetadata metadata)
    {
        _name = metadata.Name;
        _role = metadata.Role;
        _mimeType = metadata.MimeType;
        _iconPath = metadata.IconPath;
        _macUniformTypeIdentifier = metadata.MacUniformTypeIdentifier;
        _isDefault = metadata.IsDefault;
        _extensionsText = string.Join(", ", metadata.Extensions);
    }

    /// <summary>
    /// Extension text is split on commas, trimmed, and empty entries are dropped. A leading dot is
    /// added where it is missing, and duplicates are removed case-sensitively. For example, " txt,
    /// .md,txt, " gives ".txt" and ".md", while ".TXT" and ".txt" would both be kept.
    /// </summary>
    public FileAssociationMetadata ToModel() => new()
    {
        Name = Name.Trim(),
        Role = Role.Trim(),
        MimeType = MimeType.Trim(),
        IconPath = IconPath.Trim(),
        MacUniformTypeIdentifier = MacUniformTypeIdentifier.Trim(),
        IsDefault = IsDefault,
        Extensions = ExtensionsText
            .Split(',', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries)
            .Select(ext => ext.StartsWith('.') ? ext : "." + ext)
            .Distinct(System.StringComparer.Ordinal)
            .ToList()
    };

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private string _role = "";

    [ObservableProperty]
    private string _mimeType = "";

    [ObservableProperty]
    private string _iconPath = "";

    [ObservableProperty]
    private string _macUniformTypeIdentifier = "";

    [ObservableProperty]
    private string _extensionsText = "";
}
