/*
 * Enums that classify Studio Script API types and members. Members have implicit values starting
 * at zero in declaration order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Scripting;

public enum StudioScriptApiTypeKind
{
    Module,
    Class,
    Enum,
    Exception,
}

public enum StudioScriptApiMemberKind
{
    Property,
    Method,
    Constructor,
    EnumValue,
    Event,
    SharedProperty,
}
