/*
 * Kinds of property editor, from plain text to system symbols. Their values follow declaration
 * order.
 */
namespace Telsaren.StdLib.Web.Controls;

public enum WebControlPropertyEditorKind
{
    Text,
    FontName,
    MultilineText,
    Boolean,
    Integer,
    Double,
    Enum,
    Colour,
    Date,
    Time,
    ImageAsset,
    ControlReference,
    StringCollection,
    TabCollection,
    SystemSymbol
}
