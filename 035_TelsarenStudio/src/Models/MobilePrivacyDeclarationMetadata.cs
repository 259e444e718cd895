/*
 * Models the app's privacy declarations: required-reason API categories with reason codes, and
 * collected data types with purposes and linked/tracking flags. Each type has a DeepClone that
 * copies its lists and a ContentEquals for value comparison.
 */
namespace Telsaren.Studio.Models;

/// <summary>
/// Application-level privacy metadata, modelled as explicit declarations with
/// value semantics.
/// </summary>
public sealed class MobileRequiredReasonDeclarationMetadata
{
    public MobilePrivacyApiCategory Category { get; set; }
    /// <summary>
    /// Order matters: ContentEquals compares these codes in sequence with ordinal string
    /// comparison.
    /// </summary>
    public List<string> ReasonCodes { get; set; } = [];

    public MobileRequiredReasonDeclarationMetadata DeepClone() => new()
    {
        Category = Category,
        ReasonCodes = ReasonCodes.ToList()
    };

    public bool ContentEquals(MobileRequiredReasonDeclarationMetadata? other) =>
        other is not null && Category == other.Category
        && ReasonCodes.SequenceEqual(other.ReasonCodes, StringComparer.Ordinal);
}

public sealed class MobileCollectedDataDeclarationMetadata
{
    public MobilePrivacyCollectedDataType DataType { get; set; }
    public List<MobilePrivacyCollectionPurpose> Purposes { get; set; } = [];
    public bool Linked { get; set; }
    public bool Tracking { get; set; }

    public MobileCollectedDataDeclarationMetadata DeepClone() => new()
    {
        DataType = DataType,
        Purposes = Purposes.ToList(),
        Linked = Linked,
        Tracking = Tracking
    };

    /// <summary>
    /// Purposes are compared in order, so the same set listed in a different order counts as
    /// different.
    /// </summary>
    public bool ContentEquals(MobileCollectedDataDeclarationMetadata? other) =>
        other is not null && DataType == other.DataType
        && Purposes.SequenceEqual(other.Purposes)
        && Linked == other.Linked && Tracking == other.Tracking;
}
