/*
 * An immutable segment record whose Id stays stable across edits and moves.
 */
using Telsaren.VM;

namespace Telsaren.StdLib;

public sealed record SegmentedButtonRow(
    long Id,
    string Text,
    int Symbol,
    bool Enabled,
    bool Selected,
    TelsarenInstance? Icon = null
);
