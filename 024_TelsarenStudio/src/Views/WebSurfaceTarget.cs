/*
 * Pairs a validity flag with an optional slot id, and offers one shared invalid value.
 */
using System;

namespace Telsaren.Studio.Views;

internal sealed record WebSurfaceTarget(
    bool IsValid,
    Guid? SlotId)
{
    internal static WebSurfaceTarget Invalid { get; } =
        new(false, null);
}
