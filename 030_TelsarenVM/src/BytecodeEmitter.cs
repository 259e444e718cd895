/*
 * Compiles a parsed Telsaren program, or a single expression, into a TelsarenFunction whose chunk
 * holds the emitted bytecode. Compile first orders the statements and runs several passes that
 * gather type names, callable parameter lists, enum values and global names. Only then does it
 * emit each statement and a closing Nothing/Return pair. Each nested function gets its own child
 * emitter through the private constructor. That child shares the parent's name and signature
 * registries by reference, so anything registered while emitting one function is visible to all
 * the others. A separate constructor builds a method-like emitter for debugger expressions,
 * describing the receiver class from its runtime shape.
 */
using System.Linq;
using Telsaren.Compiler;

namespace Telsaren.VM;

/// <summary>
/// Emits bytecode from AST nodes.
/// Only handles syntactically valid programs - validation is done separately.
/// </summary>
public partial class BytecodeEmitter : IExpressionVisitor<VoidReturn>, IStatementVisitor<VoidReturn>
{
    /// <summary>
    /// Maximum number of local variables per function.
    /// </summary>
    private const int MaxLocals = 65536;

    /// <summary>
    /// Maximum nested captures a closure can recognize in any one enclosing function.
    /// </summary>
    private const int MaxUpvalues = 256;

    /// <summary>
    /// Maximum number of call-site arguments.
    /// </summary>
    private const int MaxArguments = byte.MaxValue;

    private const string LexicalSelfSlot = "$lexicalSelf";

    /// <summary>
    /// Slot storage for the function being emitted, filled up to _localCount. Slot 0 is always
    /// occupied (by "Me" or an empty name) before any user local is added, so user locals start at
    /// index 1.
    /// </summary>
    private readonly Local[] _locals = new Local[MaxLocals];
    private readonly UpvalueInfo[] _upvalues = new UpvalueInfo[MaxUpvalues];

    public IReadOnlyList<EmitterError> Errors => _errors;

    public bool HasErrors => _errors.Count > 0;

    /// <summary>
    /// Keyed by node identity through ReferenceEqualityComparer, so two distinct expression nodes
    /// that compare equal by value still get separate entries.
    /// </summary>
    private readonly Dictionary<Expression, Action> _compoundReads = new Dictionary<Expression, Action>(ReferenceEqualityComparer.Instance);
    private readonly Stack<LoopContext> _loops = new();
    private readonly Stack<TryRegion> _tryRegions = new();
    private readonly List<EmitterError> _errors = new();
    /// <summary>
    /// These name sets and maps compare ignoring case, so "Foo" and "FOO" resolve to the same
    /// entry.
    /// </summary>
    private readonly HashSet<string> _byRefLocals = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _globalConstants = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _globalValueNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ContainerEmissionHint> _globalIndexHints = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _debuggerExpressionGlobalNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<Parameter>> _functionSignatures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, long>> _enumValues = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _knownTypes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IReadOnlyList<Parameter>> _globalCallableParameters = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IReadOnlyList<Parameter>> _memberCallableParameters = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IReadOnlyList<Parameter>> _constructorCallableParameters = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IReadOnlyList<Parameter>> _eventCallableParameters = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _classSuperclassNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Not readonly because the nested-function constructor replaces it with the enclosing
    /// emitter's stack. Pushes and pops made while a child is emitting therefore affect the parent.
    /// </summary>
    private Stack<string> _namespaceContext = new();
    private readonly HashSet<string> _namespaceNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Child emitters of FunctionType.Function receive a copy of the parent's entries rather than
    /// the parent's set, so later additions in the child do not flow back.
    /// </summary>
    private HashSet<string> _runtimeGenericTypeParameters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Indexed by local slot number, in parallel with _locals.
    /// </summary>
    private readonly ContainerEmissionHint[] _localIndexHints = new ContainerEmissionHint[MaxLocals];

    private readonly FunctionType _functionType;
    private TelsarenFunction _function;
    /// <summary>
    /// Null only for the two public constructors' top-level emitters. The class-context checks walk
    /// this chain outward.
    /// </summary>
    private BytecodeEmitter _enclosing;
    private int _localCount;
    /// <summary>
    /// Stays 0 for the script emitter. The debugger and nested constructors start it at 1.
    /// </summary>
    private int _scopeDepth;
    private string _lexicalSelfName;
    private bool _isAsyncMethod;
    private ClassContext _currentClass;
    private ModuleContext _currentModule;
    private readonly TypeCheckResult _typeCheckResult;
    private readonly IBuiltInApiCatalog _builtInApiCatalog;
    private bool _scratchExpression;
    private bool _emittingTypeMemberDeclaration;
    private readonly CompilationInstrumentation _instrumentation;

    private static HashSet<string> EventSet(params string[] names)
        => new(names, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True only inside an inline Function whose enclosing emitter supplied a lexical self name,
    /// which is inherited at construction. EmitSelfValue then reads that name as a variable instead
    /// of emitting OpCode.Self.
    /// </summary>
    private bool HasLexicalInstanceContext =>
        _functionType == FunctionType.Function &&
        _lexicalSelfName != null;

    /// <summary>
    /// Recursive over _enclosing: a Function nested directly in a SharedMethod qualifies. So does a
    /// Function nested in another qualifying Function, at any depth, as long as a class is current.
    /// Example: Function inside Function inside a SharedMethod gives true at both inner levels.
    /// </summary>
    private bool HasLexicalClassContext =>
        _functionType == FunctionType.Function &&
        _currentClass != null &&
        _enclosing != null &&
        (_enclosing._functionType == FunctionType.SharedMethod ||
         _enclosing.HasLexicalClassContext ||
         HasLexicalInstanceContext);

    public BytecodeEmitter(
        TypeCheckResult typeCheckResult = null,
        CompilationInstrumentation instrumentation = CompilationInstrumentation.None,
        IBuiltInApiCatalog builtInApiCatalog = null)
    {
        _typeCheckResult = typeCheckResult;
        // Catalog resolution order is the explicit argument, then the type-check result's catalog,
        // then the process-wide registry, so the catalog is never null.
        _builtInApiCatalog = builtInApiCatalog ?? typeCheckResult?.BuiltInApiCatalog ?? BuiltInTypeRegistry.Instance;
        _instrumentation = instrumentation;
        _functionType = FunctionType.Script;
        _function = new TelsarenFunction("<script>", 0);
        // The script emitter reserves slot 0 with an empty name and records no local symbol for
        // it. Its scope depth stays 0, which marks top-level code.
        _locals[0] = new Local("", 0, false);
        _localCount = 1;
        SeedKnownTypeNames();
    }

    /// <summary>
    /// Debugger expression emitter: compiles as a Method whose slot 0 is "Me", recorded in
    /// LocalSymbols so the receiver is addressable. Instrumentation is forced off.
    /// </summary>
    public BytecodeEmitter(
        TelsarenClass receiverClass,
        IEnumerable<string> debuggerExpressionGlobalNames,
        TypeCheckResult typeCheckResult = null,
        IBuiltInApiCatalog builtInApiCatalog = null)
    {
        _typeCheckResult = typeCheckResult;
        _builtInApiCatalog = builtInApiCatalog ?? typeCheckResult?.BuiltInApiCatalog ?? BuiltInTypeRegistry.Instance;
        _instrumentation = CompilationInstrumentation.None;
        _functionType = FunctionType.Method;
        _function = new TelsarenFunction("<expression>", 0);
        _currentClass = BuildDebuggerExpressionClassContext(receiverClass);
        _locals[0] = new Local("Me", 0, false);
        _localCount = 1;
        _scopeDepth = 1;
        _function.Chunk.LocalSymbols.Add(new LocalSymbolInfo("Me", 0, 0));
        // Blank or whitespace-only global names are skipped; all others are kept for lookup,
        // case-insensitively.
        foreach (var globalName in debuggerExpressionGlobalNames)
        {
            if (!string.IsNullOrWhiteSpace(globalName))
                _debuggerExpressionGlobalNames.Add(globalName);
        }
        SeedKnownTypeNames();
    }

    /// <summary>
    /// Child emitter for a nested function body. Registries are taken from the enclosing emitter by
    /// reference, which is allowed for readonly fields inside a constructor and replaces the
    /// instances created by the field initializers. _locals, _upvalues, _loops, _tryRegions,
    /// _errors, _byRefLocals and _globalConstants stay fresh per emitter.
    /// </summary>
    private BytecodeEmitter(BytecodeEmitter enclosing, string name, int arity, FunctionType type)
    {
        _enclosing = enclosing;
        _typeCheckResult = enclosing._typeCheckResult;
        _builtInApiCatalog = enclosing._builtInApiCatalog;
        _instrumentation = enclosing._instrumentation;
        _functionType = type;
        // Only inline Functions inherit the lexical self name. Methods, constructors and shared
        // methods get "Me" in slot 0 instead and start with no lexical self.
        _lexicalSelfName = type == FunctionType.Function ? enclosing._lexicalSelfName : null;
        if (type == FunctionType.Function)
            _runtimeGenericTypeParameters.UnionWith(enclosing._runtimeGenericTypeParameters);
        _function = new TelsarenFunction(name, arity);
        _currentClass = enclosing._currentClass;
        _currentModule = enclosing._currentModule;
        _namespaceContext = enclosing._namespaceContext;
        _namespaceNames = enclosing._namespaceNames;
        _functionSignatures = enclosing._functionSignatures;
        _enumValues = enclosing._enumValues;
        _knownTypes = enclosing._knownTypes;
        _globalValueNames = enclosing._globalValueNames;
        _globalIndexHints = enclosing._globalIndexHints;
        _globalCallableParameters = enclosing._globalCallableParameters;
        _memberCallableParameters = enclosing._memberCallableParameters;
        _constructorCallableParameters = enclosing._constructorCallableParameters;
        _eventCallableParameters = enclosing._eventCallableParameters;
        _classSuperclassNames = enclosing._classSuperclassNames;

        // Method, Constructor and SharedMethod reserve slot 0 as "Me". Every other kind reserves
        // it unnamed, and only a named slot 0 is added to LocalSymbols.
        var slotZeroName = type is FunctionType.Method or FunctionType.Constructor or FunctionType.SharedMethod
            ? "Me"
            : "";
        _locals[0] = new Local(slotZeroName, 0, false);
        _localCount = 1;
        _scopeDepth = 1;
        if (slotZeroName.Length > 0)
            _function.Chunk.LocalSymbols.Add(new LocalSymbolInfo(slotZeroName, 0, 0));
    }

    /// <summary>
    /// Flattens the receiver class and every superclass into one context. Field and method name
    /// sets simply absorb duplicates, while arity ranges are appended once for each class in the
    /// chain. An overridden method can therefore carry several ranges.
    /// </summary>
    private static ClassContext BuildDebuggerExpressionClassContext(TelsarenClass receiverClass)
    {
        var context = new ClassContext(receiverClass.Name, true, receiverClass.IsAbstract, null);
        for (var cls = receiverClass; cls != null; cls = cls.Superclass)
        {
            foreach (var fieldName in cls.FieldSlots.Keys)
                context.DeclaredFields.Add(fieldName);
            foreach (var fieldName in cls.SharedFields.Keys)
                context.SharedFields.Add(fieldName);
            AddDebuggerExpressionMethods(cls.Methods, context.DeclaredMethodNames, context.DeclaredMethodArityRanges, context.ComputedProperties);
            AddDebuggerExpressionMethods(cls.SharedMethods, context.SharedMethodNames, context.SharedMethodArityRanges, context.SharedComputedProperties);
        }
        return context;
    }

    private static void AddDebuggerExpressionMethods(
        Dictionary<string, TelsarenClosure> methods,
        HashSet<string> methodNames,
        Dictionary<string, List<(int, int, bool)>> arityRanges,
        HashSet<string> computedProperties)
    {
        // Method keys have the form "name/suffix". A base name of "$get_Count" or "$set_Count"
        // becomes the computed property "Count" (Substring(5) drops the five-character prefix);
        // anything else counts as an ordinary method.
        foreach (var (methodKey, closure) in methods)
        {
            var baseName = GetMethodBaseName(methodKey);
            if (baseName.StartsWith("$get_", StringComparison.OrdinalIgnoreCase))
            {
                computedProperties.Add(baseName.Substring(5));
            }
            else if (baseName.StartsWith("$set_", StringComparison.OrdinalIgnoreCase))
            {
                computedProperties.Add(baseName.Substring(5));
            }
            else
            {
                methodNames.Add(baseName);
                AddDebuggerExpressionArityRange(arityRanges, baseName, closure.Function);
            }
        }
    }

    private static void AddDebuggerExpressionArityRange(
        Dictionary<string, List<(int, int, bool)>> arityRanges,
        string methodName,
        TelsarenFunction function)
    {
        if (!arityRanges.TryGetValue(methodName, out var ranges))
        {
            ranges = new List<(int, int, bool)>();
            arityRanges[methodName] = ranges;
        }
        // Each entry records (MinArity, Arity, HasParamArray), so optional parameters and a
        // trailing param array widen the accepted argument counts.
        ranges.Add((function.MinArity, function.Arity, function.HasParamArray));
    }

    private static string GetMethodBaseName(string methodKey)
    {
        var separator = methodKey.IndexOf('/');
        // "Print/2" yields "Print", and a key with no '/' is returned whole.
        return separator >= 0 ? methodKey.Substring(0, separator) : methodKey;
    }

    public TelsarenFunction Compile(List<Statement> statements)
    {
        // The collection passes run over the reordered list before any statement is emitted, so
        // every declaration is gathered whatever its position in the source.
        var ordered = TypeDeclarationOrderer.Order(statements, _typeCheckResult);
        CollectKnownTypeDeclarations(ordered);
        CollectCallableDeclarations(ordered);
        PreRegisterAllEnumValues(ordered);
        PreRegisterGlobalValueNames(ordered);

        // Built-in enums are added only when the catalog knows their type. TryAdd keeps any entry
        // already present under that name, ignoring case.
        foreach (var definition in BuiltInEnumRegistry.All.Where(definition => _builtInApiCatalog.ContainsType(definition.Type.Name)))
        {
            var members = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var member in definition.Members)
                members[member.Name] = member.Value;
            _enumValues.TryAdd(definition.Type.Name, members);
        }

        var pluginSurface = _builtInApiCatalog.PluginSurface;
        if (pluginSurface != null)
        {
            foreach (var (enumName, values) in pluginSurface.EnumValues)
                _enumValues.TryAdd(enumName, new Dictionary<string, long>(values, StringComparer.OrdinalIgnoreCase));
        }

        EmitProfileMethodEnter(SourceLocation.None);
        foreach (var statement in ordered)
        {
            // Top-level imports go through EmitRootImport; every other statement, including
            // declarations, is emitted in order.
            if (statement is ImportStatement import)
                EmitRootImport(import);
            else
                EmitStatement(statement);
        }

        // Pushes Nothing and returns it, so a script that runs off its end still returns a value.
        EmitOpCode(OpCode.Nothing, SourceLocation.None);
        EmitOpCode(OpCode.Return, SourceLocation.None);
        return _function;
    }

    private void SeedKnownTypeNames()
    {
        // Intrinsic and catalog names are always seeded; type-checker names are added only when a
        // TypeCheckResult was supplied.
        _knownTypes.UnionWith(LanguageIntrinsicTypeNames);
        _knownTypes.UnionWith(_builtInApiCatalog.GetRegisteredTypeNames());
        if (_typeCheckResult == null)
            return;

        _knownTypes.UnionWith(_typeCheckResult.ClassRegistry.Keys);
        _knownTypes.UnionWith(_typeCheckResult.EnumNames);
        _knownTypes.UnionWith(_typeCheckResult.InterfaceNames);
        _knownTypes.UnionWith(_typeCheckResult.ModuleNames);
    }

    /// <summary>
    /// Recurses through modules and namespaces, qualifying each name with its container. Example:
    /// class B inheriting C inside module A registers "A.B" and maps both "A.B" and "B" to "C". The
    /// superclass is stored exactly as written.
    /// </summary>
    private void CollectKnownTypeDeclarations(List<Statement> statements, string moduleQualifiedName = null)
    {
        foreach (var statement in statements)
        {
            switch (statement)
            {
                case ClassDeclaration classDecl:
                {
                    var qualifiedName = AddKnownTypeName(classDecl.Name.Lexeme, moduleQualifiedName);
                    if (classDecl.SuperClass.HasValue)
                    {
                        var superclassName = classDecl.SuperClass.Value.Lexeme;
                        _classSuperclassNames[qualifiedName] = superclassName;
                        if (!string.Equals(qualifiedName, classDecl.Name.Lexeme, StringComparison.OrdinalIgnoreCase))
                            _classSuperclassNames[classDecl.Name.Lexeme] = superclassName;
                    }
                    break;
                }
                case EnumDeclaration enumDecl:
                    AddKnownTypeName(enumDecl.Name.Lexeme, moduleQualifiedName);
                    break;
                case InterfaceDeclaration interfaceDecl:
                    AddKnownTypeName(interfaceDecl.Name.Lexeme, moduleQualifiedName);
                    break;
                case ModuleDeclaration moduleDecl:
                {
                    var qualifiedName = AddKnownTypeName(moduleDecl.Name.Lexeme, moduleQualifiedName);
                    CollectKnownTypeDeclarations(moduleDecl.Members, qualifiedName);
                    break;
                }
                case NamespaceDeclaration namespaceDecl:
                {
                    // Nested namespaces prefix their full path with the parent's qualified name.
                    // AddNamespaceName then registers every prefix of the result.
                    var namespaceName = QualifyNamespaceName(namespaceDecl.FullPath, moduleQualifiedName);
                    AddNamespaceName(namespaceName);
                    CollectKnownTypeDeclarations(namespaceDecl.Members, namespaceName);
                    break;
                }
            }
        }
    }

    private string AddKnownTypeName(string shortName, string moduleQualifiedName)
    {
        var qualifiedName = moduleQualifiedName == null ? shortName : moduleQualifiedName + "." + shortName;
        _knownTypes.Add(qualifiedName);
        return qualifiedName;
    }

    private static string QualifyTypeName(string shortName, string containingTypeName)
        => containingTypeName == null ? shortName : containingTypeName + "." + shortName;

    private string CurrentNamespaceQualifiedName =>
        _namespaceContext.Count > 0 ? _namespaceContext.Peek() : null;

    private string CurrentTypeContainerName =>
        _currentModule?.QualifiedName ?? CurrentNamespaceQualifiedName;

    private static string QualifyNamespaceName(string namespaceName, string parentNamespace)
        => parentNamespace == null ? namespaceName : parentNamespace + "." + namespaceName;

    private void AddNamespaceName(string namespaceName)
    {
        if (string.IsNullOrWhiteSpace(namespaceName))
            return;

        // Registers each dotted prefix: "A.B.C" adds "A", "A.B" and "A.B.C". Empty segments are
        // dropped, so "A..B" adds only "A" and "A.B".
        var parts = namespaceName.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var prefix = "";
        foreach (var part in parts)
        {
            prefix = prefix.Length == 0 ? part : prefix + "." + part;
            _namespaceNames.Add(prefix);
        }
    }

    private bool IsNamespaceName(string name) =>
        _namespaceNames.Contains(name) ||
        (_builtInApiCatalog.PluginSurface?.ContainsNamespace(name) ?? false);

    /// <summary>
    /// A module body is emitted under a class context whose name equals the module's qualified
    /// name; that match is what this test checks.
    /// </summary>
    private bool IsCurrentModuleBody() =>
        _currentModule != null &&
        _currentClass != null &&
        string.Equals(_currentClass.Name, _currentModule.QualifiedName, StringComparison.OrdinalIgnoreCase);

    private string GetCurrentEnumContainerName()
    {
        // Inside a real class, enums belong to the class. In a module body or outside any class
        // they belong to the module, or else to the innermost namespace, or to nothing.
        if (_currentClass != null && !IsCurrentModuleBody())
            return _currentClass.Name;
        return CurrentTypeContainerName;
    }

    /// <summary>
    /// Tries the whole name in the class registry first. Otherwise it canonicalizes the part before
    /// the last dot recursively and retries with the member appended. Example: "m.n.W" not found
    /// directly leads to canonicalizing "m.n", then looking up "&lt;that&gt;.W". Any miss returns
    /// the input unchanged.
    /// </summary>
    private string CanonicalizeTypeName(string typeName)
    {
        if (_typeCheckResult == null)
            return typeName;

        if (_typeCheckResult.ClassRegistry.TryGetValue(typeName, out var symbol) && symbol != null)
            return symbol.Name;

        var separator = typeName.LastIndexOf('.');
        // A name with no dot, a leading dot or a trailing dot cannot be split into container and
        // member, so it is returned as is.
        if (separator <= 0 || separator >= typeName.Length - 1)
            return typeName;

        var containerName = typeName.Substring(0, separator);
        var memberName = typeName.Substring(separator + 1);
        var canonicalName = CanonicalizeTypeName(containerName) + "." + memberName;
        return _typeCheckResult.ClassRegistry.TryGetValue(canonicalName, out symbol) && symbol != null
            ? symbol.Name
            : typeName;
    }

    private string TryGetCanonicalDeclaredTypeName(Token typeNameToken)
    {
        if (_typeCheckResult == null)
            return null;

        // The lookup key is the token's (StartOffset, Length), so only tokens at positions the
        // type checker recorded will resolve.
        return _typeCheckResult.ResolvedDeclaredTypeNames.TryGetValue(
            (typeNameToken.StartOffset, typeNameToken.Length), out var declaredTypeName)
            ? declaredTypeName
            : null;
    }

    /// <summary>
    /// Emits the expression and returns its stack value directly. None of Compile's collection
    /// passes run, and no Nothing is pushed first.
    /// </summary>
    public TelsarenFunction CompileExpression(Expression expression)
    {
        _scratchExpression = true;
        EmitExpression(expression);
        EmitOpCode(OpCode.Return, SourceLocation.None);
        return _function;
    }

    /// <summary>
    /// Only functions and subs at the very top level become global callables. Namespace members
    /// recurse with the namespace name as the qualifier, so their functions and subs are not
    /// registered as globals.
    /// </summary>
    private void CollectCallableDeclarations(List<Statement> statements, string moduleQualifiedName = null)
    {
        foreach (var statement in statements)
        {
            switch (statement)
            {
                case FunctionDeclaration functionDecl:
                    if (moduleQualifiedName == null)
                        RegisterGlobalCallableParameters(functionDecl.Name.Lexeme, functionDecl.Parameters);
                    break;
                case SubDeclaration subDecl:
                    if (moduleQualifiedName == null)
                        RegisterGlobalCallableParameters(subDecl.Name.Lexeme, subDecl.Parameters);
                    break;
                case ClassDeclaration classDecl:
                {
                    var qualifiedName = moduleQualifiedName == null
                        ? classDecl.Name.Lexeme
                        : moduleQualifiedName + "." + classDecl.Name.Lexeme;
                    CollectClassCallableDeclarations(classDecl, qualifiedName, classDecl.Name.Lexeme);
                    break;
                }
                case ModuleDeclaration moduleDecl:
                {
                    var qualifiedName = moduleQualifiedName == null
                        ? moduleDecl.Name.Lexeme
                        : moduleQualifiedName + "." + moduleDecl.Name.Lexeme;
                    CollectModuleCallableDeclarations(moduleDecl, qualifiedName);
                    break;
                }
                case NamespaceDeclaration namespaceDecl:
                {
                    var namespaceName = QualifyNamespaceName(namespaceDecl.FullPath, moduleQualifiedName);
                    AddNamespaceName(namespaceName);
                    CollectCallableDeclarations(namespaceDecl.Members, namespaceName);
                    break;
                }
            }
        }
    }

    private void CollectModuleCallableDeclarations(ModuleDeclaration moduleDecl, string qualifiedModuleName)
    {
        foreach (var member in moduleDecl.Members)
        {
            switch (member)
            {
                case FunctionDeclaration functionDecl:
                    // Module members are registered under both the qualified module name and the
                    // module's short name.
                    RegisterMethodCallableParameters(qualifiedModuleName, moduleDecl.Name.Lexeme, functionDecl.Name.Lexeme, functionDecl.Parameters);
                    break;
                case SubDeclaration subDecl:
                    RegisterMethodCallableParameters(qualifiedModuleName, moduleDecl.Name.Lexeme, subDecl.Name.Lexeme, subDecl.Parameters);
                    break;
                case ClassDeclaration classDecl:
                    // Nested classes and modules extend the qualified name one level at a time,
                    // e.g. "Outer.Inner.Widget".
                    CollectClassCallableDeclarations(classDecl, qualifiedModuleName + "." + classDecl.Name.Lexeme, classDecl.Name.Lexeme);
                    break;
                case ModuleDeclaration nestedModule:
                    CollectModuleCallableDeclarations(nestedModule, qualifiedModuleName + "." + nestedModule.Name.Lexeme);
                    break;
            }
        }
    }

    private void EmitSelfValue(SourceLocation location)
    {
        if (HasLexicalInstanceContext)
        {
            EmitNamedVariable(_lexicalSelfName, location);
            return;
        }

        EmitOpCode(OpCode.Self, location);
    }

    /// <summary>
    /// Answers true without inspecting anything when no type information exists or any body
    /// statement lacks a valid offset. Otherwise it checks whether the type checker recorded an
    /// inline function expression lying wholly inside a body statement or a parameter default
    /// value.
    /// </summary>
    private bool ContainsInlineFunction(
        List<Statement> body,
        List<Parameter> parameters)
    {
        if (_typeCheckResult == null ||
            body.Any(s => s.StartOffset < 0 || s.EndOffset < 0))
        {
            return true;
        }

        // The regions sequence is lazy and is re-enumerated for every candidate expression.
        // Default values count because an inline function may appear there too.
        IEnumerable<SourceSpan> regions = body
            .Select(s => s.Span)
            .Concat(
                parameters
                    .Where(p => p.DefaultValue != null)
                    .Select(p => p.DefaultValue!.Span));

        return _typeCheckResult.ExpressionTypes.Keys
            .OfType<InlineFunctionExpression>()
            .Any(expression => regions.Any(region =>
                region.Start.File == expression.Location.File &&
                region.StartOffset <= expression.StartOffset &&
                expression.EndOffset <= region.EndOffset));
    }
}
