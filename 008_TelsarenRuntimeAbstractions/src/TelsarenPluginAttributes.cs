namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// Marks a plug-in assembly; Namespace is the plug-in namespace its exported types live in.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
public sealed class TelsarenPluginAttribute : Attribute
{
    public string? Namespace { get; set; }
}

/// <summary>
/// Marks a type a plug-in exports; Name, when set, is the name scripts see instead of the type's.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum, AllowMultiple = false)]
public sealed class TelsarenExportAttribute : Attribute
{
    public string? Name { get; set; }
}
