/*
 * Registers Canvas Graphics properties and methods, plus GraphicsPath methods, on a type registry,
 * filling in a default description built from each member's name.
 */
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Static registration of all STDLIB types and methods with the type registry.
/// </summary>
public static partial class StdLibMetadata
{
    /// <summary>
    /// Adds a property to the Graphics type; a null description becomes "Canvas Graphics {name}
    /// state.", so "Width" yields "Canvas Graphics Width state."
    /// </summary>
    private static void Graphics(BuiltInTypeRegistry registry, string name, TypeSymbol type, bool readOnly = false, string? description = null) =>
        registry.RegisterProperty("Graphics", name, type, readOnly, false, description ?? $"Canvas Graphics {name} state.");

    /// <summary>
    /// Turns each (Name, Type) tuple into a parameter through Param, keeping their order.
    /// </summary>
    private static void Graphics(BuiltInTypeRegistry registry, string name, TypeSymbol result, (string Name, TypeSymbol Type)[] parameters) =>
        registry.RegisterMethod("Graphics", name, parameters.Select(parameter => Param(parameter.Name, parameter.Type)).ToList(), result, false, $"Canvas Graphics.{name}.");

    private static void GraphicsVoid(BuiltInTypeRegistry registry, string name, (string Name, TypeSymbol Type)[] parameters) =>
        Graphics(registry, name, TypeSymbol.Void, parameters);

    /// <summary>
    /// Unlike the Graphics helpers, this targets the GraphicsPath type and always returns Void.
    /// </summary>
    private static void GraphicsPath(BuiltInTypeRegistry registry, string name, (string Name, TypeSymbol Type)[] parameters) =>
        registry.RegisterMethod("GraphicsPath", name, parameters.Select(parameter => Param(parameter.Name, parameter.Type)).ToList(), TypeSymbol.Void, false, $"GraphicsPath.{name}.");
}
