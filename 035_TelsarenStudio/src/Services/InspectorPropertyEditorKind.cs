/*
 * Value kinds the inspector can edit, from strings to enumerations.
 */
namespace Telsaren.Studio.Services;

public enum InspectorPropertyEditorKind
{
    String = 0,
    Integer = 1,
    Double = 2,
    Boolean = 3,
    Colour = 4,
    DateTime = 5,
    Enumeration = 6,
}
