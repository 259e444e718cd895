/*
 * Immutable settings for one ListBox column, matched to requests by its logical Index.
 */
using Telsaren.VM;

namespace Telsaren.WebCanvas.Client;

public sealed record WebListBoxClientColumn(
    int Index,
    string Header,
    string Width,
    bool Visible,
    int Alignment,
    int Type);
