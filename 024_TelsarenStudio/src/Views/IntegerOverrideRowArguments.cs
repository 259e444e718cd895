/*
 * Carries a label, model member name, min and max bounds, optional help text, a callback returning
 * distinct nullable int values and a nullable int setter.
 */
using System;

namespace Telsaren.Studio.Views;

internal sealed record IntegerOverrideRowArguments(
    string label,
    string modelMember,
    int min,
    int max,
    string? help,
    Func<int?[]> readDistinctValues,
    Action<int?> setter);
