/*
 * Value types a control property can hold, including three list kinds and Object.
 */
namespace Telsaren.StdLib.Web.Controls;

public enum WebControlValueKind
{
    String,
    Boolean,
    Integer,
    Double,
    Colour,
    Date,
    Time,
    Enum,
    ControlReference,
    StringList,
    IntegerList,
    BooleanList,
    Object
}
