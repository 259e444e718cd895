/*
 * Immutable combo box state, holding the item generation, item count and selected index.
 */
namespace Telsaren.StdLib.Web.Protocol;

public sealed record WebComboBoxView(
    long ItemGeneration,
    long ItemCount,
    long SelectedIndex
);
