/*
 * Bundles a label, current value, min and max bounds, an int setter callback and a live property
 * name as one immutable record.
 */
using System;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal sealed record BoundedIntegerRowArguments(
    string label,
    int value,
    int min,
    int max,
    Action<int> setter,
    string livePropertyName);
