/*
 * Records hold a review preflight snapshot (inventory, asset rules, pending and latest operations,
 * upload state) and a result pairing an operation with a message and action flag.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.Services.MobilePublishing;

internal sealed record MobileReviewPreflight(
    MobileStoreInventory Inventory,
    IReadOnlyList<MobileStoreAssetRule> Rules,
    MobileReviewOperation Pending,
    MobileReviewOperation Latest)
{
    /// <summary>
    /// default! only silences the nullability warning, so this stays null unless an initializer
    /// sets it.
    /// </summary>
    internal MobilePublicationPreflight Upload { get; init; } = default!;

    internal MobilePublicationOperation CapturedUpload { get; init; } = default!;
}

internal sealed record MobileReviewResult(
    MobileReviewOperation Operation,
    string Message,
    bool ActionRequired);
