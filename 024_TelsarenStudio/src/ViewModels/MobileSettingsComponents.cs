/*
 * Builds the editable view models for a mobile privacy declaration and turns the edits back into
 * metadata models. A group view model creates one choice per reason code in its category, and a
 * collected-data view model creates one choice per collection purpose. Every choice, and each
 * field edit, calls a shared change callback. On the way back, `ToModel` passes the selected keys
 * through `MobileSettingsOrder.Preserve`, so values already present keep their original order and
 * new ones are added after them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// One toggleable enum option. Preserves source order when reconstructing a typed collection.
/// </summary>
public partial class MobileSettingsChoiceViewModel : ObservableObject
{
    private readonly bool _sdkOnly;
    private readonly Action _changed;

    /// <summary>
    /// Sets the backing field directly rather than the generated property, so building a choice
    /// never runs `OnIsSelectedChanged` or fires the change callback.
    /// </summary>
    internal MobileSettingsChoiceViewModel(string key, string label, bool selected, Action changed, bool sdkOnly = false)
    {
        Key = key;
        Label = label;
        _isSelected = selected;
        _changed = changed;
        _sdkOnly = sdkOnly;
    }

    public string Key { get; }
    public string Label { get; }

    /// <summary>
    /// SDK-only reasons cannot be selected or cleared by app authors. Preserving an existing
    /// value is allowed so legacy metadata remains reviewable and is not silently rewritten.
    /// </summary>
    public bool IsSelectable => !_sdkOnly || IsSelected;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Raises `IsSelectable` because it depends on `IsSelected`, then tells the owner about the
    /// edit.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsSelectable));
        _changed();
    }
}

public sealed class MobilePrivacyReasonGroupViewModel
{
    private readonly IReadOnlyList<string> _original;

    internal MobilePrivacyReasonGroupViewModel(
        MobilePrivacyApiCategory category,
        IReadOnlyList<string> original,
        Action changed)
    {
        Category = category;
        // Any category not listed here, including values added to the enum later, is labelled
        // "User defaults".
        Label = category switch
        {
            MobilePrivacyApiCategory.FileTimestamp => "File timestamps",
            MobilePrivacyApiCategory.SystemBootTime => "System boot time",
            MobilePrivacyApiCategory.DiskSpace => "Disk space",
            MobilePrivacyApiCategory.ActiveKeyboards => "Active keyboards",
            _ => "User defaults"
        };
        // Copied into an array, so later changes to the caller's list do not change the order that
        // `ToModel` keeps.
        _original = original.ToArray();
        // Choices follow the catalogue's order. An original code that the catalogue does not list
        // gets no choice, so `ToModel` drops it.
        Reasons = MobilePrivacyManifestCatalogue.ReasonCodesOf(category)
            .Select(code => new MobileSettingsChoiceViewModel(code, $"{code} - {ReasonSummary(code)}", original.Contains(code), changed, MobilePrivacyManifestCatalogue.IsSdkOnlyReason(code)))
            .ToArray();
    }

    public MobilePrivacyApiCategory Category { get; }
    public string Label { get; }
    public IReadOnlyList<MobileSettingsChoiceViewModel> Reasons { get; }

    internal MobileRequiredReasonDeclarationMetadata ToModel()
        => new()
        {
            Category = Category,
            ReasonCodes = MobileSettingsOrder.Preserve(
                _original,
                Reasons.Where(reason => reason.IsSelected).Select(reason => reason.Key))
        };

    /// <summary>
    /// Throws for a code not listed here. Every code the catalogue returns for a category must
    /// appear, or the constructor fails.
    /// </summary>
    private static string ReasonSummary(string code) => code switch
    {
        "DDA9.1" => "Show timestamps locally",
        "C617.1" => "Inspect files in app-owned containers",
        "3B52.1" => "Inspect user-authorised files",
        "0A2A.1" => "File wrapper (SDKs only)",
        "35F9.1" => "Measure elapsed time / timers",
        "8FFB.1" => "Calculate app-event timestamps",
        "3D61.1" => "User-submitted boot-time bug report",
        "85F4.1" => "Show available storage",
        "E174.1" => "Adjust file operations to available storage",
        "7D9E.1" => "User-submitted storage bug report",
        "B728.1" => "Health-research storage checks",
        "3EC4.1" => "Custom keyboard's core functionality",
        "54BD.1" => "Adapt text-entry UI to active keyboards",
        "CA92.1" => "Preferences private to this app",
        "1C8F.1" => "Preferences shared within an App Group",
        "C56D.1" => "Preferences wrapper (SDKs only)",
        "AC6B.1" => "Managed app configuration / feedback",
        _ => throw new ArgumentOutOfRangeException(nameof(code))
    };
}

public sealed record MobilePrivacyDataTypeOption(MobilePrivacyCollectedDataType Value, string Label);

public partial class MobileCollectedDataViewModel : ObservableObject
{
    private readonly MobileCollectedDataDeclarationMetadata _original;
    private readonly Action _changed;

    internal MobileCollectedDataViewModel(MobileCollectedDataDeclarationMetadata model, Action changed)
    {
        // A deep copy keeps the original purpose order safe from later edits to the model passed
        // in.
        _original = model.DeepClone();
        _changed = changed;
        // `Single` throws when `model.DataType` is not one of the defined enum values.
        _selectedDataType = DataTypes.Single(option => option.Value == model.DataType);
        _linked = model.Linked;
        _tracking = model.Tracking;
        // Each purpose's key is its enum name, which `ToModel` parses back with `Enum.Parse`.
        Purposes = Enum.GetValues<MobilePrivacyCollectionPurpose>()
            .Select(purpose => new MobileSettingsChoiceViewModel(
                purpose.ToString(),
                PurposeLabel(purpose),
                model.Purposes.Contains(purpose),
                changed))
            .ToArray();
    }

    public IReadOnlyList<MobileSettingsChoiceViewModel> Purposes { get; }
    /// <summary>
    /// The regex puts a space before an uppercase letter that follows a lowercase one, so a value
    /// named `EmailAddress` would be labelled "Email Address".
    /// </summary>
    public static IReadOnlyList<MobilePrivacyDataTypeOption> DataTypes { get; } = Enum
        .GetValues<MobilePrivacyCollectedDataType>()
        .Select(value => new MobilePrivacyDataTypeOption(
            value,
            System.Text.RegularExpressions.Regex.Replace(value.ToString(), "([a-z])([A-Z])", "$1 $2")))
        .ToArray();

    [ObservableProperty]
    private MobilePrivacyDataTypeOption _selectedDataType = null!;

    [ObservableProperty]
    private bool _linked;

    [ObservableProperty]
    private bool _tracking;

    internal MobileCollectedDataDeclarationMetadata ToModel()
        => new()
        {
            DataType = SelectedDataType?.Value ?? (MobilePrivacyCollectedDataType)(-1),
            Linked = Linked,
            Tracking = Tracking,
            Purposes = MobileSettingsOrder.Preserve(
                _original.Purposes,
                Purposes.Where(option => option.IsSelected).Select(option => Enum.Parse<MobilePrivacyCollectionPurpose>(option.Key)))
        };

    partial void OnSelectedDataTypeChanged(MobilePrivacyDataTypeOption? value) => _changed();
    partial void OnLinkedChanged(bool value) => _changed();
    partial void OnTrackingChanged(bool value) => _changed();

    private static string PurposeLabel(MobilePrivacyCollectionPurpose purpose) => purpose switch
    {
        MobilePrivacyCollectionPurpose.AppFunctionality => "App functionality",
        MobilePrivacyCollectionPurpose.DeveloperAdvertising => "Developer advertising",
        MobilePrivacyCollectionPurpose.ProductPersonalization => "Product personalisation",
        MobilePrivacyCollectionPurpose.ThirdPartyAdvertising => "Third-party advertising",
        _ => purpose.ToString()
    };
}

internal static class MobileSettingsOrder
{
    /// <summary>
    /// Keeps the selected values that were in the original, in original order, then adds the newly
    /// selected ones in selection order. For example, original [B, A] and selected [A, C, B] give
    /// [B, A, C]. `Intersect` and `Except` also remove duplicates.
    /// </summary>
    internal static List<T> Preserve<T>(IEnumerable<T> original, IEnumerable<T> selected)
    {
        // Both sequences are turned into arrays, so each is enumerated only once.
        var selectedValues = selected.ToArray();
        var originalValues = original.ToArray();
        return originalValues.Intersect(selectedValues)
            .Concat(selectedValues.Except(originalValues))
            .ToList();
    }
}
