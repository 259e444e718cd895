/*
 * Builds the compiler's built-in API catalog for studio scripts by filling the registry that
 * StdLibMetadata passes to Register with the types and members from StudioScriptApiDefinition. The
 * definition is validated first, and any validation error throws. Type names are matched
 * case-insensitively and resolved recursively through their base types, each symbol being created
 * once and cached. Members are then registered, with properties and events as properties and all
 * others as methods.
 */
using System.Collections.Immutable;
using Telsaren.Compiler;
using Telsaren.Studio.Automation.Scripting;
using Telsaren.StdLib;

namespace Telsaren.Studio.ExtensionHost;

internal static class TelsarenStudioScriptApiCatalog
{
    public static BuiltInApiCatalog Create()
    {
        return StdLibMetadata.CreateStudioScriptCatalog(Register);
    }

    private static void Register(BuiltInTypeRegistry registry)
    {
        var validationErrors = StudioScriptApiDefinition.Validate();
        if (!validationErrors.IsEmpty)
        {
            throw new InvalidOperationException("Studio Scripting API definition is invalid: " + string.Join("; ", validationErrors));
        }

        var typeDefinitions = StudioScriptApiDefinition.Types.ToDictionary(
            type => type.Name,
            StringComparer.OrdinalIgnoreCase);
        var typeSymbols = new Dictionary<string, TypeSymbol>(StringComparer.OrdinalIgnoreCase);

        // Resolution order is: trailing "()" means an array, then Void, then compiler built-in
        // names, then cached symbols, then API definitions. For example, "Item()" becomes
        // ArrayOf(Resolve("Item")). An API type's base is resolved before the type itself and
        // defaults to Object; an unknown name throws.
        TypeSymbol Resolve(string typeName)
        {
            if (typeName.EndsWith("()", StringComparison.Ordinal))
            {
                return TypeSymbol.ArrayOf(Resolve(typeName[..^2]));
            }

            if (string.Equals(typeName, "Void", StringComparison.OrdinalIgnoreCase))
            {
                return TypeSymbol.Void;
            }

            var builtIn = TypeSymbol.FromBuiltInName(typeName);
            if (builtIn is not null)
            {
                return builtIn;
            }

            if (typeSymbols.TryGetValue(typeName, out var existing))
            {
                return existing;
            }

            if (!typeDefinitions.TryGetValue(typeName, out var definition))
            {
                throw new InvalidOperationException($"Unknown Studio Scripting API type '{typeName}'.");
            }

            var baseType = string.IsNullOrEmpty(definition.BaseTypeName)
                ? TypeSymbol.Object
                : Resolve(definition.BaseTypeName);
            var symbol = new TypeSymbol(typeName, baseType);
            // The symbol is cached only after its base resolves, so later lookups reuse one
            // instance per name.
            typeSymbols.Add(typeName, symbol);
            return symbol;
        }

        // Every defined type is resolved even if no member mentions it, and the registry receives
        // the raw base type name string, not the symbol.
        foreach (var type in StudioScriptApiDefinition.Types)
        {
            Resolve(type.Name);
            registry.EnsureType(type.Name);
            registry.SetTypeBaseName(type.Name, type.BaseTypeName);
        }

        // One "()" suffix is stripped for DeclaredTypeName. For example, "String()" yields
        // DeclaredTypeName "String" with IsArray true, while Type is the array symbol.
        ParameterDescriptor CreateParameter(StudioScriptApiParameterDefinition parameter)
        {
            return new ParameterDescriptor
            {
                Name = parameter.Name,
                Type = Resolve(parameter.TypeName),
                DeclaredTypeName = parameter.TypeName.EndsWith("()", StringComparison.Ordinal)
                    ? parameter.TypeName[..^2]
                    : parameter.TypeName,
                IsArray = parameter.TypeName.EndsWith("()", StringComparison.Ordinal),
                IsOptional = parameter.IsOptional,
                DefaultValue = parameter.DefaultValue,
            };
        }

        foreach (var member in StudioScriptApiDefinition.Members)
        {
            var returnType = Resolve(member.ReturnTypeName);
            // Events are registered exactly like properties, using the member's return type and
            // its read-only and shared flags.
            if (member.Kind is StudioScriptApiMemberKind.Property or StudioScriptApiMemberKind.Event)
            {
                registry.RegisterProperty(
                    member.OwnerType,
                    member.Name,
                    returnType,
                    member.IsReadOnly,
                    member.IsShared,
                    member.Description);
            }
            else
            {
                // The raw return type name is passed through, so any "()" array suffix is kept
                // alongside the resolved returnType.
                registry.RegisterMethod(
                    member.OwnerType,
                    member.Name,
                    member.Parameters.Select(CreateParameter).ToList(),
                    returnType,
                    member.IsShared,
                    description: member.Description,
                    declaredReturnTypeName: member.ReturnTypeName);
            }
        }
    }
}
