using Telsaren.VM;

namespace Telsaren.StdLib.Web;

/// <summary>Reads a field a control instance may not hold yet (its backing fields start unset).</summary>
internal static class WebInstanceFields
{
    /// <summary>The field's value, or null when the instance holds no such field.</summary>
    public static Value? LookupField(this TelsarenObject instance, string name)
        => instance is TelsarenInstance fields && fields.TryGetField(name, out var value) ? value : null;
}
