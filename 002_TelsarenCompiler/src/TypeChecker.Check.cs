/*
 * Type-checks a parsed program in ordered passes. It registers catalog and plugin enums, root
 * imports and every declared type name, then resolves class hierarchies, then registers members,
 * global subs, functions and constants, and only then checks each statement body. Names must exist
 * before signatures refer to them, and signatures must exist before bodies call them, so the
 * passes cannot be merged or reordered. Afterwards it checks the App class that worker and mobile
 * projects need and builds the result.
 */
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Compiler;

public partial class TypeChecker : IExpressionVisitor<TypeSymbol>, IStatementVisitor<TypeSymbol>
{
    public TypeCheckResult Check(List<Statement> statements)
    {
        // Built-in enums are registered only when the API catalog contains their type, so an enum
        // missing from the current catalog stays unknown.
        foreach (var definition in BuiltInEnumRegistry.All.Where(definition => _builtInApiCatalog.ContainsType(definition.Type.Name)))
            RegisterBuiltInEnum(definition);

        var pluginSurface = _builtInApiCatalog.PluginSurface;
        if (pluginSurface != null)
            foreach (var (typeName, values) in pluginSurface.EnumValues)
                RegisterPluginEnum(typeName, values);

        // Imports are collected before any name is resolved, so they apply wherever they appear
        // among the statements.
        foreach (var statement in statements)
            if (statement is ImportStatement import)
                _rootImports.Add(import.FullPath);

        // This pass registers names only, so a class may refer to a type declared after it.
        foreach (var statement in statements)
            if (statement is ClassDeclaration cls)
                RegisterClassName(cls);
            else if (statement is EnumDeclaration en)
                RegisterEnum(en);
            else if (statement is InterfaceDeclaration iface)
                RegisterInterfaceName(iface);
            else if (statement is ModuleDeclaration mod)
                RegisterModuleName(mod);
            else if (statement is NamespaceDeclaration ns)
                RegisterNamespace(ns);

        // Hierarchies are resolved only after every name is registered, because a base class may
        // be declared after its subclass.
        RegisterClassHierarchies();
        MaterializeClassHierarchies();
        RegisterUnambiguousClassNestedEnumAliases();

        foreach (var statement in statements)
            if (statement is ClassDeclaration cls)
                RegisterClassMembers(cls);
            else if (statement is InterfaceDeclaration iface)
                RegisterInterfaceMembers(_interfaceTypeNames.TryGetValue(iface, out var interfaceTypeName) ? interfaceTypeName : iface.Name.Lexeme, iface);
            else if (statement is ModuleDeclaration mod)
                RegisterModuleMembers(mod);
            else if (statement is NamespaceDeclaration ns)
                RegisterNamespaceMembers(ns);
            else if (statement is SubDeclaration sub)
            {
                // Type parameters stay in scope only while the signature is built. The finally
                // block restores the previous scope even if resolution throws, so they cannot leak
                // into later declarations.
                var functionGenericTypes = RegisterGenericTypeParameters(sub.TypeParameters);
                try
                {
                    // A sub is seen by callers as Task when it is async and as Void otherwise,
                    // while its descriptor keeps Void as the return type.
                    _globalMethods[sub.Name.Lexeme] = sub.IsAsync ? TypeSymbol.Task : TypeSymbol.Void;
                    var descriptor = BuildMethodDescriptor(sub.Name.Lexeme, sub.Parameters, TypeSymbol.Void, sub.IsShared, AccessModifier.Public, typeParameters: sub.TypeParameters, deprecation: sub.Deprecation, isAsync: sub.IsAsync);
                    AddGlobalSignature(sub.Name.Lexeme, descriptor);
                    RecordCallableDeclaration(sub, new ResolvedCallableDeclaration(null, BuildExactMethodName(descriptor), descriptor));
                }
                finally
                {
                    RestoreGenericTypeParameters(functionGenericTypes);
                }
            }
            else if (statement is FunctionDeclaration fn)
            {
                var functionGenericTypes = RegisterGenericTypeParameters(fn.TypeParameters);
                try
                {
                    // A function with no declared return type gets Unknown. An async function
                    // exposes a caller-visible type derived from the declared one, while its
                    // descriptor keeps the declared type.
                    var returnType = fn.ReturnType.HasValue ? ResolveDeclaredType(fn.ReturnType.Value, fn.IsArrayReturn) : TypeSymbol.Unknown;
                    var publicReturnType = fn.IsAsync ? GetCallerVisibleAsyncReturnType(returnType) : returnType;
                    _globalMethods[fn.Name.Lexeme] = publicReturnType;
                    var descriptor = BuildMethodDescriptor(fn.Name.Lexeme, fn.Parameters, returnType, fn.IsShared, deprecation: fn.Deprecation, declaredReturnTypeName: fn.ReturnType?.Lexeme, typeParameters: fn.TypeParameters, isArrayReturn: fn.IsArrayReturn, isAsync: fn.IsAsync);
                    AddGlobalSignature(fn.Name.Lexeme, descriptor);
                    RecordCallableDeclaration(fn, new ResolvedCallableDeclaration(null, BuildExactMethodName(descriptor), descriptor));
                }
                finally
                {
                    RestoreGenericTypeParameters(functionGenericTypes);
                }
            }
            else if (statement is ConstDeclaration constDeclaration)
            {
                // An explicit type wins and is otherwise inferred from the initializer. Because
                // the assignment indexes by name, a later constant with the same name replaces an
                // earlier one.
                _globalConstantTypes[constDeclaration.Name.Lexeme] = constDeclaration.TypeName.HasValue
                    ? ResolveDeclaredType(constDeclaration.TypeName.Value)
                    : InferConstantType(constDeclaration.Initializer);
                _globalConstantValues[constDeclaration.Name.Lexeme] = FormatConstantInitializer(constDeclaration.Initializer);
            }

        // Event sources and override dispatch names are bound once every signature is known and
        // before any body is checked.
        RegisterConfiguredEventHandlerSources();

        BindOverrideDispatchNames();

        foreach (var statement in statements)
            CheckStatement(statement);

        ValidateWorkerApplicationEntryPoint(statements);

        // This runs only when the catalog exposes MobileApplication with an Activated member. Each
        // class named App, in any letter case, must resolve to a subtype of MobileApplication.
        if (_builtInApiCatalog.HasType("MobileApplication") &&
            _builtInApiCatalog.GetMember("MobileApplication", "Activated") != null)
        {
            foreach (var declaration in statements.OfType<ClassDeclaration>().Where(declaration => declaration.Name.Lexeme.Equals("App", StringComparison.OrdinalIgnoreCase)))
            {
                if (!_classRegistry.TryGetValue("App", out var appType) || !IsTypeOrSubtype(appType, TypeSymbol.MobileApplication))
                    Error("The Mobile project App class must inherit MobileApplication.", declaration.Name, "TYP000");
            }
        }

        return BuildResult();
    }

    private void ValidateWorkerApplicationEntryPoint(IReadOnlyList<Statement> statements)
    {
        // Worker validation is skipped unless the catalog declares WorkerApplication.Run as an
        // event.
        var worker = _builtInApiCatalog.GetMember(TypeSymbol.WorkerApplication.Name, "Run");
        if (worker is not { Kind: MemberDescriptorKind.Event })
            return;

        var appDeclaration = statements
            .OfType<ClassDeclaration>()
            .FirstOrDefault(declaration => _classTypeNames.TryGetValue(declaration, out string? name) &&
                name.Equals("App", StringComparison.OrdinalIgnoreCase));
        if (appDeclaration is null)
        {
            // An empty program has no first statement, so the error falls back to
            // SourceLocation.None.
            Error(
                "Worker projects require a top-level 'App' class that inherits WorkerApplication.",
                statements.FirstOrDefault()?.Location ?? SourceLocation.None,
                "TYP000");
            return;
        }

        if (!_classRegistry.TryGetValue("App", out var appType) || !IsTypeOrSubtype(appType, TypeSymbol.WorkerApplication))
        {
            Error("The Worker project App class must inherit WorkerApplication.", appDeclaration.Name, "TYP000");
            return;
        }

        // The walk goes from App up through its parents, so a Run handler inherited from a base
        // class also satisfies the rule. Each level's declaration is looked up by its resolved
        // name, ignoring case.
        for (var candidate = appType; candidate != null; candidate = candidate.Parent)
        {
            ClassDeclaration? declaration = _classTypeNames.FirstOrDefault(pair =>
                pair.Value.Equals(candidate.Name, StringComparison.OrdinalIgnoreCase)).Key;
            if (declaration?.Members.OfType<EventHandlerDeclaration>().Any(handler =>
                handler.Name.Lexeme.Equals("Run", StringComparison.OrdinalIgnoreCase) &&
                _resolvedEventHandlers.TryGetValue(handler, out ResolvedEventInfo info) &&
                info.DeclaringTypeName.Equals(TypeSymbol.WorkerApplication.Name, StringComparison.OrdinalIgnoreCase)) == true)
            {
                return;
            }
        }

        // This is reached only when no class in the chain has a Run handler resolved to the
        // WorkerApplication event.
        Error(
            "The Worker project App class must implement 'Event Run(job As WorkerJobContext) As WorkerMessage'.",
            appDeclaration.Name,
            "TYP000");
    }
}
