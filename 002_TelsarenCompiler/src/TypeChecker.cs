/*
 * Type-checks a list of top-level statements in ordered passes: it registers built-in and plugin
 * enums, collects imports, declares type names, resolves class hierarchies, records member
 * signatures, globals and constants, and only then checks bodies. Later passes look up names,
 * hierarchies and signatures stored by earlier ones in shared registries such as _classRegistry,
 * _classTypeNames and _globalMethods. After the bodies are checked, Worker and Mobile entry-point
 * rules are enforced, and BuildResult turns the accumulated state into the returned result.
 */
using Telsaren.Abstractions;
using System.Collections.Frozen;
using System.Text.Json;

namespace Telsaren.Compiler;

public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    public TypeCheckResult Check(List<Statement> statements)
    {
        // A built-in enum is registered only when the API catalog contains its type, so enums for
        // types outside the catalog remain unknown names.
        foreach (BuiltInEnumRegistry.Definition definition in BuiltInEnumRegistry.All
            .Where(definition => _builtInApiCatalog.ContainsType(definition.Type.Name)))
            RegisterBuiltInEnum(definition);

        // Plugin enums are optional; with no plugin surface, none are registered.
        PluginCatalogSurface? pluginSurface = _builtInApiCatalog.PluginSurface;
        if (pluginSurface != null)
            foreach ((string enumName, FrozenDictionary<string, long> values) in pluginSurface.EnumValues)
                RegisterPluginEnum(enumName, values);

        // Imports are collected before any declaration is registered, so every later pass sees all
        // imports regardless of where they appear in the list.
        foreach (var stmt in statements)
        {
            if (stmt is ImportStatement imp)
                _rootImports.Add(imp.FullPath);
        }

        // This first pass registers only names, so any declaration can refer to a type declared
        // later in the list; subs, functions and constants are skipped here.
        foreach (var stmt in statements)
        {
            switch (stmt)
            {
                case ClassDeclaration cls:
                    RegisterClassName(cls);
                    break;
                case EnumDeclaration enumDeclaration:
                    RegisterEnum(enumDeclaration);
                    break;
                case InterfaceDeclaration ifc:
                    RegisterInterfaceName(ifc);
                    break;
                case ModuleDeclaration mod:
                    RegisterModuleName(mod);
                    break;
                case NamespaceDeclaration ns:
                    RegisterNamespace(ns);
                    break;
            }
        }

        // Hierarchies are resolved only after every class name exists, then materialized, and
        // nested enum aliases are added once the hierarchies are final.
        RegisterClassHierarchies();
        MaterializeClassHierarchies();
        RegisterUnambiguousClassNestedEnumAliases();

        // Second pass: register globals and constants.
        foreach (var stmt in statements)
        {
            switch (stmt)
            {
                case ClassDeclaration cls:
                    RegisterClassMembers(cls);
                    break;
                case InterfaceDeclaration ifc:
                    // An interface with no entry in _interfaceTypeNames falls back to its own
                    // lexeme as the registered name.
                    RegisterInterfaceMembers(
                        _interfaceTypeNames.TryGetValue(ifc, out string? registeredName)
                            ? registeredName
                            : ifc.Name.Lexeme,
                        ifc);
                    break;
                case ModuleDeclaration mod:
                    RegisterModuleMembers(mod);
                    break;
                case NamespaceDeclaration ns:
                    RegisterNamespaceMembers(ns);
                    break;
                case SubDeclaration sub:
                    // The sub's generic type parameters are in scope only while its descriptor is
                    // built; the finally block restores the previous set even if building throws,
                    // so they cannot leak into later declarations.
                    var subTypeParameters = RegisterGenericTypeParameters(
                        sub.TypeParameters);
                    try
                    {
                        // The global return type reflects the call result: an async sub yields
                        // Task, otherwise Void.
                        _globalMethods[sub.Name.Lexeme] = sub.IsAsync
                            ? TypeSymbol.Task : TypeSymbol.Void;
                        var subDescriptor = BuildMethodDescriptor(
                            sub.Name.Lexeme, sub.Parameters, TypeSymbol.Void,
                            sub.IsShared, AccessModifier.Public, false, false,
                            sub.TypeParameters, null, sub.Deprecation, sub.IsAsync);
                        AddGlobalSignature(sub.Name.Lexeme, subDescriptor);
                        RecordCallableDeclaration(sub,
                            new ResolvedCallableDeclaration(
                                null,
                                BuildExactMethodName(subDescriptor, memberReference: false),
                                subDescriptor));
                    }
                    finally
                    {
                        RestoreGenericTypeParameters(subTypeParameters);
                    }
                    break;
                case FunctionDeclaration func:
                    var functionTypeParameters = RegisterGenericTypeParameters(
                        func.TypeParameters);
                    try
                    {
                        // A function with no declared return type gets Unknown rather than failing
                        // here.
                        TypeSymbol returnType = func.ReturnType is Token returnTypeToken
                            ? ResolveDeclaredType(returnTypeToken, func.IsArrayReturn)
                            : TypeSymbol.Unknown;
                        // Callers see the async-adjusted type in _globalMethods, while the
                        // descriptor below keeps the declared returnType.
                        TypeSymbol publicReturnType = func.IsAsync
                            ? GetCallerVisibleAsyncReturnType(returnType) : returnType;
                        // _globalMethods holds one entry per name, so a later declaration with the
                        // same name overwrites this type.
                        _globalMethods[func.Name.Lexeme] = publicReturnType;
                        var functionDescriptor = BuildMethodDescriptor(
                            func.Name.Lexeme, func.Parameters, returnType,
                            func.IsShared, AccessModifier.Public, false,
                            func.IsArrayReturn, func.TypeParameters,
                            func.ReturnType?.Lexeme, func.Deprecation, func.IsAsync);
                        AddGlobalSignature(func.Name.Lexeme, functionDescriptor);
                        RecordCallableDeclaration(func,
                            new ResolvedCallableDeclaration(
                                null,
                                BuildExactMethodName(functionDescriptor, memberReference: false),
                                functionDescriptor));
                    }
                    finally
                    {
                        RestoreGenericTypeParameters(functionTypeParameters);
                    }
                    break;
                case ConstDeclaration con:
                    // A constant takes its declared type when one is given, otherwise a type
                    // inferred from its initializer; its value is stored separately as formatted
                    // initializer text.
                    _globalConstantTypes[con.Name.Lexeme] = con.TypeName is Token conTypeName
                        ? ResolveDeclaredType(conTypeName)
                        : InferConstantType(con.Initializer);
                    _globalConstantValues[con.Name.Lexeme] =
                        FormatConstantInitializer(con.Initializer);
                    break;
            }
        }
        // Event handler sources and override dispatch names are bound after all members are
        // registered and before any body is checked, which depends on them.
        RegisterConfiguredEventHandlerSources();
        BindOverrideDispatchNames();

        // Third pass: type-check all statement and expression bodies.
        foreach (var stmt in statements)
        {
            // Third pass: bodies are checked only now, when every global, constant and member
            // signature is known.
            CheckStatement(stmt);
        }

        ValidateWorkerApplicationEntryPoint(statements);

        // A Mobile project's App class must inherit MobileApplication.
        if (_builtInApiCatalog.HasType("MobileApplication")
            && _builtInApiCatalog.GetMember("MobileApplication", "Activated", instanceOnly: false) != null)
        {
            // The Mobile rule applies only when the catalog has MobileApplication with an
            // Activated member; each class named App, in any letter case, must resolve through the
            // registry to MobileApplication or a subtype.
            foreach (ClassDeclaration declaration in statements.OfType<ClassDeclaration>()
                .Where(declaration => declaration.Name.Lexeme.Equals("App", StringComparison.OrdinalIgnoreCase)))
            {
                if (!_classRegistry.TryGetValue("App", out TypeSymbol? applicationType)
                    || !IsTypeOrSubtype(applicationType, TypeSymbol.MobileApplication))
                    Error("The Mobile project App class must inherit MobileApplication.",
                        declaration.Name);
            }
        }

        // BuildResult runs last so it sees every error reported by the passes above.
        return BuildResult();
    }

    private void ValidateWorkerApplicationEntryPoint(
        IReadOnlyList<Statement> statements)
    {
        // A project counts as a Worker project only when WorkerApplication exposes Run as an
        // event; otherwise nothing is validated.
        MemberDescriptor? run = _builtInApiCatalog.GetMember(
            TypeSymbol.WorkerApplication.Name, "Run", instanceOnly: false);
        if (run is not { Kind: MemberDescriptorKind.Event }) return;

        // The first class whose registered name matches App case-insensitively is taken as the
        // worker class.
        ClassDeclaration? worker = statements.OfType<ClassDeclaration>().FirstOrDefault(
            declaration => _classTypeNames.TryGetValue(declaration, out string? name)
                && name.Equals("App", StringComparison.OrdinalIgnoreCase));
        if (worker == null)
        {
            // With an empty statement list the error falls back to SourceLocation.None.
            Error("Worker projects require a top-level 'App' class that inherits WorkerApplication.",
                statements.FirstOrDefault()?.Location ?? SourceLocation.None);
            return;
        }
        if (!_classRegistry.TryGetValue("App", out TypeSymbol? workerType)
            || !IsTypeOrSubtype(workerType, TypeSymbol.WorkerApplication))
        {
            Error("The Worker project App class must inherit WorkerApplication.", worker.Name);
            return;
        }

        // Walks from App up through each parent, so a Run handler declared on a user-defined base
        // class also satisfies the rule.
        TypeSymbol? candidate = workerType;
        while (candidate != null)
        {
            // Each ancestor's declaration is found by a case-insensitive search of
            // _classTypeNames; ancestors without a declaration, such as built-in types, yield null
            // and are passed over.
            ClassDeclaration? declaration = _classTypeNames.FirstOrDefault(
                pair => pair.Value.Equals(candidate.Name, StringComparison.OrdinalIgnoreCase)).Key;
            if (declaration?.Members.OfType<EventHandlerDeclaration>().Any(
                handler => handler.Name.Lexeme.Equals("Run", StringComparison.OrdinalIgnoreCase)
                    && _resolvedEventHandlers.TryGetValue(handler, out ResolvedEventInfo info)
                    && info.DeclaringTypeName.Equals(TypeSymbol.WorkerApplication.Name,
                        StringComparison.OrdinalIgnoreCase)) == true)
                return;
            candidate = candidate.Parent;
        }
        // Reached when no class in the chain declares a Run handler resolved to
        // WorkerApplication's event.
        Error("The Worker project App class must implement 'Event Run(job As WorkerJobContext) As WorkerMessage'.",
            worker.Name);
    }
}
