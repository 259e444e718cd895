/*
 * Carries the same integer row data as the plain variant, plus a watermark string placed between
 * the value and the bounds.
 */
using System;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal sealed record BoundedIntegerRowArgumentsHint(
    string label,
    int value,
    string watermark,
    int min,
    int max,
    Action<int> setter,
    string livePropertyName);
