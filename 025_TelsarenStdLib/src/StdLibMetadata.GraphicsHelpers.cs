/*
 * Helpers that add members of the Graphics and GraphicsPath script types to the
 * BuiltInTypeRegistry held in a StdLibMetadataBuilder, each building its description text from the
 * member name. Method helpers turn name/type tuples into parameter entries through Param, and
 * commands are methods whose result is Void.
 */
using System;
using System.Linq;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    private static void RegisterGraphicsProperty(
        string name,
        TypeSymbol type,
        bool readOnly,
        ref StdLibMetadataBuilder builder,
        string? description = null)
    {
        // When no description is passed, one is built from the name, so a name such as "Width"
        // gives "Canvas Graphics Width state.".
        builder.Registry.RegisterProperty(
            "Graphics",
            name,
            type,
            readOnly: readOnly,
            isStatic: false,
            description: description ?? "Canvas Graphics " + name + " state.");
    }

    private static void RegisterGraphicsMethod(
        string name,
        TypeSymbol result,
        (string Name, TypeSymbol Type)[] parameters,
        ref StdLibMetadataBuilder builder)
    {
        builder.Registry.RegisterMethod(
            owner: "Graphics",
            name: name,
            parameters: parameters.Select(parameter => Param(parameter.Name, parameter.Type)).ToList(),
            result: result,
            isStatic: false,
            description: "Canvas Graphics." + name + ".");
    }

    private static void RegisterGraphicsCommand(
        string name,
        (string Name, TypeSymbol Type)[] parameters,
        ref StdLibMetadataBuilder builder)
    {
        RegisterGraphicsMethod(name, TypeSymbol.Void, parameters, ref builder);
    }

    /// <summary>
    /// Same as RegisterGraphicsCommand but the owner is GraphicsPath and the description uses the
    /// "GraphicsPath." prefix.
    /// </summary>
    private static void RegisterPathCommand(
        string name,
        (string Name, TypeSymbol Type)[] parameters,
        ref StdLibMetadataBuilder builder)
    {
        builder.Registry.RegisterMethod(
            owner: "GraphicsPath",
            name: name,
            parameters: parameters.Select(parameter => Param(parameter.Name, parameter.Type)).ToList(),
            result: TypeSymbol.Void,
            isStatic: false,
            description: "GraphicsPath." + name + ".");
    }

    /// <summary>
    /// Holds the registry the helpers write to; they take the builder by ref but only read its
    /// Registry field.
    /// </summary>
    private struct StdLibMetadataBuilder
    {
        public BuiltInTypeRegistry Registry;
    }
}
