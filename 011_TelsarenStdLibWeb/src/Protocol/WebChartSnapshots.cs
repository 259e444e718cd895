/*
 * Immutable records nest chart data: a batch tagged with an activation id holds control snapshots,
 * each carrying versioned labels and coloured value series.
 */
using System;
using System.Collections.Generic;

namespace Telsaren.StdLib.Web.Protocol;

public sealed record WebChartSeriesSnapshot(
    int Id,
    string Name,
    IReadOnlyList<double> Values,
    string Colour
);

public sealed record WebChartSnapshotPayload(
    int DataVersion,
    long Revision,
    IReadOnlyList<string> Labels,
    IReadOnlyList<WebChartSeriesSnapshot> Series
);

/// <summary>
/// Ties one payload to the Guid of its control.
/// </summary>
public sealed record WebChartSnapshot(
    Guid ControlId,
    WebChartSnapshotPayload Payload
);

public sealed record WebChartSnapshotBatch(
    long ActivationId,
    IReadOnlyList<WebChartSnapshot> Snapshots
);
