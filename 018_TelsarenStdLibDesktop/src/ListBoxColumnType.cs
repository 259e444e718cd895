/*
 * Declares an internal enum listing three column kinds.
 */
namespace Telsaren.StdLib.Desktop;

enum ListBoxColumnType
{
    /// <summary>
    /// Zero, so unset enum fields default to Normal.
    /// </summary>
    Normal,
    CheckBox,
    Editable
}
