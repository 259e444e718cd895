/*
 * Declares enums for project kinds, source item kinds, source scope and notification severity.
 * Each enum is serialized through its own JSON converter attribute. The members have no explicit
 * values, so each is numbered from zero in declaration order, and reordering members changes those
 * numbers.
 */
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Models;

[JsonConverter(typeof(AutomationProjectKindJsonConverter))]
public enum AutomationProjectKind
{
    CommandLine,
    Desktop,
    Web,
    Worker,
    Mobile,
}

[JsonConverter(typeof(AutomationSourceKindJsonConverter))]
public enum AutomationSourceKind
{
    Class,
    Module,
    Interface,
    Enum,
    Window,
    Container,
    MenuBar,
    Toolbar,
    WebPage,
    MobilePage,
    NavigationBar,
    WebContainer,
}

[JsonConverter(typeof(AutomationSourceScopeJsonConverter))]
public enum AutomationSourceScope
{
    Solution,
    Project,
}

[JsonConverter(typeof(AutomationNotificationSeverityJsonConverter))]
public enum AutomationNotificationSeverity
{
    Information,
    Warning,
}
