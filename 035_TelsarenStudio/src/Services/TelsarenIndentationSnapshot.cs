/*
 * Bundles three arrays into one record value passed as a unit.
 */
using System.Text.Json;

namespace Telsaren.Studio.Services;

/// <summary>
/// Nothing here checks that the three array lengths match.
/// </summary>
public sealed record TelsarenIndentationSnapshot(int[] Levels, TelsarenContinuationOwner[] ContinuationOwners, bool[] StartsInsideMultilineString);
