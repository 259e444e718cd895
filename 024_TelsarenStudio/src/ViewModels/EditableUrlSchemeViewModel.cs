/*
 * Editable form of a URL scheme entry. The constructor joins the model's schemes into one
 * comma-separated text, and ToModel trims name and role and splits that text back into a list.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.ViewModels;

public partial class EditableUrlSchemeViewModel : ObservableObject
{
    public EditableUrlSchemeViewModel() { }
    public EditableUrlSchemeViewModel(UrlSchemeMetadata metadata)
    {
        _name = metadata.Name;
        _role = metadata.Role;
        _schemesText = string.Join(", ", metadata.Schemes);
    }

    /// <summary>
    /// Schemes are split on commas, trimmed, stripped of empty entries and deduplicated
    /// case-sensitively, with no prefix added, so "myapp, myapp,, other" gives myapp and other.
    /// </summary>
    public UrlSchemeMetadata ToModel() => new()
    {
        Name = Name.Trim(),
        Role = Role.Trim(),
        Schemes = SchemesText
            .Split(',', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries)
            .Distinct(System.StringComparer.Ordinal)
            .ToList()
    };

    [ObservableProperty]
    private string _name = "";
    [ObservableProperty]
    private string _role = "";
    [ObservableProperty]
    private string _schemesText = "";
}
