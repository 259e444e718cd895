/*
 * Immutable records for meter segments and for minimum-value colour thresholds.
 */
using Telsaren.VM;

namespace Telsaren.StdLib;

public sealed record MeterSegment(double Amount, uint Colour, string? Label, string? Tag);
public sealed record MeterThreshold(double Minimum, uint Colour, string? Label);
