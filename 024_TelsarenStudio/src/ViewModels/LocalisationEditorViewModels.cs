/*
 * Models a localisation grid in which each row pairs a key with a collection of value cells. A
 * cell stores authored text per platform and, through UpdateDisplay, shows one platform's value.
 * From that state it derives flags saying whether the cell can be written, can start an override,
 * or is missing text.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.StdLib;

namespace Telsaren.Studio.ViewModels;

public partial class LocalisationValueCellViewModel : ObservableObject
{
    /// <summary>
    /// Entries exist only for platforms with authored text, because SetAuthoredValue removes the
    /// entry when given null.
    /// </summary>
    private readonly Dictionary<LocalisationPlatform, string> _authored = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMissing))]
    private string _value = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanWrite), nameof(CanCreateOverride))]
    private bool _isEditingOverride;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanWrite), nameof(CanCreateOverride), nameof(ShowOverrideActions))]
    private bool _canEdit;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanWrite), nameof(CanCreateOverride), nameof(ShowOverrideActions), nameof(IsMissing))]
    private bool _isPlatform;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanWrite), nameof(CanCreateOverride), nameof(ShowOverrideActions))]
    private bool _isOverridden;

    [ObservableProperty]
    private string _source = "";

    /// <summary>
    /// A platform cell starts read-only and becomes writable once it is overridden or an override
    /// edit begins. When that edit begins, CanCreateOverride turns false at the same moment.
    /// </summary>
    public bool CanWrite => CanEdit && (!IsPlatform || IsOverridden || IsEditingOverride);

    public bool CanCreateOverride => CanEdit && IsPlatform && !IsOverridden && !IsEditingOverride;

    public bool ShowOverrideActions => CanEdit && IsPlatform;

    /// <summary>
    /// Only the Any cell is reported as missing; a blank platform cell falls back rather than
    /// counting as a gap.
    /// </summary>
    public bool IsMissing => !IsPlatform && string.IsNullOrWhiteSpace(Value);

    internal string GetAuthoredValue(LocalisationPlatform platform) =>
        _authored.GetValueOrDefault(platform);

    internal void SetAuthoredValue(LocalisationPlatform platform, string? value)
    {
        if (value is null) _authored.Remove(platform);
        else _authored[platform] = value;
    }

    internal void UpdateDisplay(
        LocalisationPlatform platform,
        bool authored,
        bool canEdit,
        string value,
        string source)
    {
        // IsPlatform must be set first because IsOverridden reads it, and Source then reads
        // IsOverridden. For a non-Any platform with authored text, the caller's source is replaced
        // by the platform name plus "override".
        IsPlatform = platform != LocalisationPlatform.Any;
        IsOverridden = IsPlatform && authored;
        CanEdit = canEdit;
        Source = IsOverridden
            ? $"{LocalisationPlatforms.Name(platform)} override"
            : source;
        Value = value;
    }
}

public partial class LocalisationKeyRowViewModel : ObservableObject
{
    [ObservableProperty]
    private string _key = "";

    public ObservableCollection<LocalisationValueCellViewModel> Values { get; } = [];

    public LocalisationKeyRowViewModel()
    {
    }

    public LocalisationKeyRowViewModel(string key)
    {
        Key = key;
    }
}
