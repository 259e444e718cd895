/*
 * Turns a checked programme, its syntax tree plus the analyser's resolved facts, into a bound
 * programme of methods, classes, globals, enums and plugin types, which BoundValidator then
 * checks. Lower creates one instance and calls Run. Run registers type and callable declarations
 * first, then lowers the top-level statements into a synthetic entry method and callable
 * declarations into their own methods, appending closure methods gathered on the way. Statement
 * and Expression recurse through the tree using the fact tables; gaps in the facts and unsupported
 * shapes throw LoweringError, which Lower turns into one diagnostic. Symbol, loop, capture and
 * class state is reset per method and saved around closures.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Telsaren.Compiler;

/// <summary>
/// An instance carries mutable lowering state for one programme; the constructor is private and
/// Lower is where instances are created.
/// </summary>
public sealed class BoundLowerer
{
    /// <summary>
    /// Supplies SourceSegments for location mapping, and the Sources and Options copied onto the
    /// bound programme; resolved facts are read through _input instead.
    /// </summary>
    private readonly CheckedProgramme _checked;
    private readonly CheckedEmissionInput _input;
    private readonly CancellationToken _cancellation;
    /// <summary>
    /// Callables registered by Run, keyed by the upper-cased declaring type name (null for
    /// top-level callables) and upper-cased runtime name, so Call can look them up regardless of
    /// case. Abstract callables and interface members are never entered, so calls to them fall
    /// through to the interface/abstract branch in Call.
    /// </summary>
    private readonly Dictionary<(string? Type,string Function), (string BoundName, BoundValueType Type)> _methods = new();
    /// <summary>
    /// Bound method id and lowered return type per registered callable declaration. The id is the
    /// declaration's node id, and async Task-returning callables store the Task's result type
    /// instead of the Task.
    /// </summary>
    private readonly Dictionary<Statement, (string BoundName, BoundValueType Type)> _declarations = new();
    /// <summary>
    /// Top-level Var and Const statements only, keyed by declaration reference and flagged IsGlobal
    /// so CaptureStorage returns them unchanged. Statement reuses these same symbols when the entry
    /// body reaches the declaration, and Symbol falls back to this table when a name is not in
    /// _symbols.
    /// </summary>
    private readonly Dictionary<object, BoundSymbol> _globals = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Every non-enum type declaration with a resolved runtime name, keyed case-insensitively by
    /// that name. Run fills it in its first pass, before any method or entry body is lowered.
    /// </summary>
    private readonly Dictionary<string, BoundClass> _classes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Runtime name of the type whose members are being lowered, or null at top level; it supplies
    /// implicit receivers, event owners and shared-member class values.
    /// </summary>
    private string? _currentClass;
    /// <summary>
    /// True while lowering an instance body of a non-module type; it decides whether an implicit
    /// member reference gets a receiver or a class value, and whether a closure carries a receiver.
    /// </summary>
    private bool _hasReceiver;
    /// <summary>
    /// Selects which copy of a finally body is being lowered: 0 is the ordinary pass, other values
    /// come from the emission plan's FinallyCopies. It also keys the plan's Transfers and
    /// Strategies lookups and makes StorageId unique per copy.
    /// </summary>
    private int _emissionContext;
    /// <summary>
    /// Generic parameter names visible in the current body, compared case-insensitively; type tests
    /// and runtime checks against a name in this set are flagged IsRuntimeTypeParameter.
    /// </summary>
    private HashSet<string> _methodTypeParameters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// In-scope locals and parameters keyed by their declaring node (reference identity). Block
    /// removes entries added inside it, so a name declared in a nested block is invisible after it;
    /// Closure restores a full snapshot.
    /// </summary>
    private readonly Dictionary<object, BoundSymbol> _symbols = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Stack of capture scopes: index 0 belongs to the method or entry body being lowered, and each
    /// closure pushes one more while its own body is lowered.
    /// </summary>
    private readonly List<CaptureScope> _captureScopes = new();
    /// <summary>
    /// Closure methods produced while lowering any body; Run appends them after all ordinary
    /// methods.
    /// </summary>
    private readonly List<BoundMethod> _closureMethods = new();
    /// <summary>
    /// Catch variables whose clause body is currently being lowered, keyed by the owning try
    /// statement and clause index; Symbol consults this before ordinary locals.
    /// </summary>
    private readonly Dictionary<(TryCatchStatement Owner, int Index), BoundSymbol> _catchSymbols = new();

    /// <summary>
    /// Registers a new local and marks its id as owned by the innermost capture scope, which is
    /// where CaptureStorage stops climbing. Because Dictionary.Add is used, the same node cannot be
    /// declared twice while it is still in scope.
    /// </summary>
    private void DeclareStorage(object declaration, BoundSymbol symbol)
    {
        _symbols.Add(declaration, symbol);
        _captureScopes[^1].Owned.Add(symbol.Id);
    }

    /// <summary>
    /// Records that a symbol read from an inner closure must be captured: it climbs from the
    /// innermost scope outward, adding the symbol to each scope's Captures and Edges until it
    /// reaches the scope that owns it. For example, a local owned by scope 0 and read inside a
    /// lambda nested in another lambda is added to scopes 2 and 1, and the walk stops at 0. Globals
    /// return unchanged because they are never captured.
    /// </summary>
    private BoundSymbol CaptureStorage(BoundSymbol symbol)
    {
        if (symbol.IsGlobal)
            return symbol;

        var captured = false;
        for (var index = _captureScopes.Count - 1; index >= 0; index--)
        {
            var scope = _captureScopes[index];
            if (scope.Owned.Contains(symbol.Id))
                break;
            captured = true;
            // Captures stay distinct by id, so a name read many times in one closure occupies one
            // capture slot and one edge.
            if (!scope.Captures.Any(capture => capture.Id == symbol.Id))
            {
                scope.Captures.Add(symbol);
                scope.Edges.Add(symbol.Id);
            }
        }

        // When a ByRef parameter is seen from inside a closure, the returned copy drops IsByRef,
        // so the closure body treats it as an ordinary captured value; reads in the owning body
        // keep the by-reference symbol.
        return captured && symbol.IsByRef
            ? symbol with { IsByRef = false }
            : symbol;
    }

    /// <summary>
    /// Builds a reference to the current instance and adds the $me or $self edge to every closure
    /// scope above index 0, so each enclosing closure threads the receiver down to the innermost
    /// one. Each scope gets the edge at most once.
    /// </summary>
    private BoundReceiver Receiver(BoundValueType type, BoundSourcePoint point, bool isMe = false)
    {
        foreach (var scope in _captureScopes.Skip(1))
        {
            var edge = isMe ? "$me" : "$self";
            if (!scope.Edges.Contains(edge)) scope.Edges.Add(edge);
        }

        return new(type, point) { IsMe = isMe };
    }

    /// <summary>
    /// Lowers a Sub or Function declared inside a body into a closure; any other declaration kind
    /// throws InvalidOperationException. An async callable whose checked type is a Task gets the
    /// Task's result type as return type, or Void when there is none, matching how Run records
    /// top-level callables.
    /// </summary>
    private BoundClosure LocalClosure(Statement declaration, ResolvedCallableDeclaration binding, BoundSourcePoint point)
    {
        var (parameters, body) = declaration switch
        {
            FunctionDeclaration function => (function.Parameters, function.Body),
            SubDeclaration sub => (sub.Parameters, sub.Body),
            _ => throw new InvalidOperationException("A local callable must be a Sub or Function.")
        };
        // The body is handed over as a delegate so it is lowered only after Closure has pushed the
        // new capture scope and declared the parameters.
        return Closure(
            declaration, binding.Descriptor.Name, binding.RuntimeName, parameters,
            Type(binding.Descriptor.IsAsync && binding.Descriptor.Type.IsTask
                ? binding.Descriptor.Type.TaskResultType ?? TypeSymbol.Void
                : binding.Descriptor.Type, declaration),
            () => Block(body, point), point, binding.Descriptor.TypeParameters.Select(p => p.Name.Lexeme).ToImmutableArray(), inline: false, isAsync: binding.Descriptor.IsAsync);
    }

    /// <summary>
    /// Lowers a lambda expression as a closure whose body is a single return of the lowered
    /// expression, typed from the checked type of that expression. It has no type parameters of its
    /// own, and inline mode makes Closure ignore ByRef, default, optional and ParamArray details of
    /// its parameters.
    /// </summary>
    private BoundClosure InlineClosure(InlineFunctionExpression expression, BoundSourcePoint point) => Closure(
        expression, "<lambda>", "<lambda>", expression.Parameters, Type(_input.Facts.ExpressionTypes[expression.Body], expression.Body),
        () => new(ImmutableCollectionsMarshal.AsImmutableArray(new BoundStatement[] { new BoundReturn(Expression(expression.Body), point) }), point),
        point, ImmutableArray<string>.Empty, inline: true);

    /// <summary>
    /// Shared by local callables and lambdas: saves the enclosing symbols, loops, return type and
    /// type parameters, pushes a fresh capture scope, declares the parameters, lowers defaults and
    /// body, records a BoundMethod in _closureMethods and returns the closure value. The finally
    /// block restores all saved state and pops the scope even when lowering fails.
    /// </summary>
    private BoundClosure Closure(AstNode declaration, string name, string runtimeName, List<Parameter> parameters, BoundValueType returnType, Func<BoundBlock> lowerBody, BoundSourcePoint point, ImmutableArray<string> typeParameters, bool inline, bool isAsync = false)
    {
        // A snapshot rather than a reference, because the body adds parameters and locals that
        // must disappear once the closure is lowered.
        var savedSymbols = _symbols.ToArray();
        var savedLoops = _loops.ToArray();
        var savedReturn = _returnType;
        var savedTypes = _methodTypeParameters;
        var scope = new CaptureScope();
        _captureScopes.Add(scope);
        // Loops of the enclosing body are cleared so an Exit or Continue inside the closure cannot
        // target a loop outside it; Jump fails instead.
        _loops.Clear();
        _returnType = returnType;
        // Enclosing generic parameters stay visible inside the closure alongside its own.
        _methodTypeParameters = new HashSet<string>(savedTypes.Concat(typeParameters), StringComparer.OrdinalIgnoreCase);
        try
        {
            var bound = ImmutableArray.CreateBuilder<BoundSymbol>();
            foreach (var parameter in parameters)
            {
                // Parameter ids and types must come from the checked facts; a missing one fails
                // with OBJOCS1002, so the null-forgiving uses below are only reached with both
                // present.
                var id = _input.ParameterIds.GetValueOrDefault(parameter);
                var type = _input.Facts.ParameterTypes.GetValueOrDefault(parameter);
                if (id is null || type is null)
                    Fail(declaration, "Checked closure parameter identity/type is missing.", "OBJOCS1002");
                // Only local callables honour ByRef parameters; lambda parameters are always by
                // value.
                var symbol = new BoundSymbol(id!, parameter.Name.Lexeme, Type(type!, declaration), new(id!, Map(parameter.Name.Location))) { IsByRef = !inline && parameter.IsByRef };
                DeclareStorage(parameter, symbol);
                bound.Add(symbol);
            }
            // Defaults are lowered after the parameters are declared and inside the closure scope,
            // so any names they read resolve and capture like body reads.
            var defaults = inline ? ImmutableArray<BoundExpression?>.Empty : parameters.Select(p => p.DefaultValue is null ? null : Expression(p.DefaultValue)).ToImmutableArray();
            var body = lowerBody();
            // The statement's storage id plus /closure, which equals the id Statement gives the
            // local callable's symbol plus /closure, so Call can name this method through
            // LocalMethodId.
            var methodId = StorageId(point) + "/closure";
            var captures = scope.Captures.ToImmutableArray();
            // ClosureEdges maps each edge, in the order first recorded, to -1 for $me, -2 for
            // $self, or the capture's position in Captures; edges [x, $self] with captures [x]
            // become [0, -2]. MinimumArity counts every lambda parameter but only required,
            // non-ParamArray ones for local callables. Flag bytes set 1 for Optional, 2 for
            // ParamArray, 4 for ByRef, so Optional ByRef gives 5. LexicalTypeParameters lists
            // enclosing generic names not redeclared here, sorted case-insensitively.
            _closureMethods.Add(new BoundMethod(methodId, name, bound.ToImmutable(), returnType, body, point)
                { IsAsync = isAsync, RuntimeName = runtimeName, Kind = BoundMethodKind.Closure, DeclaringType = _hasReceiver ? _currentClass : null, Captures = captures.Select(c => c with { IsByRef = false }).ToImmutableArray(), ClosureEdges = scope.Edges.Select(edge => edge == "$me" ? -1 : edge == "$self" ? -2 : scope.Captures.FindIndex(capture => capture.Id == edge)).ToImmutableArray(), TypeParameters = typeParameters, LexicalTypeParameters = savedTypes.Except(typeParameters, StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToImmutableArray(), MinimumArity = inline ? parameters.Count : parameters.Count(p => !p.IsOptional && !p.IsParamArray), HasParamArray = !inline && parameters.LastOrDefault()?.IsParamArray == true, ParameterDefaults = defaults, MetadataParameterTypes = inline ? ImmutableArray<string>.Empty : parameters.Select(p => p.TypeName is { } typeName ? MetadataTypeName(typeName) : "Object").ToImmutableArray(), MetadataParameterFlags = inline ? ImmutableArray<byte>.Empty : parameters.Select(p => (byte)((p.IsOptional ? 1 : 0) | (p.IsParamArray ? 2 : 0) | (p.IsByRef ? 4 : 0))).ToImmutableArray(), MetadataReturnType = declaration is FunctionDeclaration { ReturnType: { } r } ? (_input.Facts.ResolvedDeclaredTypeNames.GetValueOrDefault((r.StartOffset, r.Length)) ?? (((FunctionDeclaration)declaration).IsArrayReturn ? "Array(Of " + r.Lexeme + ")" : r.Lexeme)) : null
            });
            // A receiver is attached only when the body has an instance receiver and the closure
            // recorded the $self edge; a $me edge alone does not attach one here.
            return new(methodId, captures, !_hasReceiver || !scope.Edges.Contains("$self") ? null : new BoundReceiver(Type(_input.Facts.ClassRegistry[_currentClass!], declaration), point), point);
        }
        finally
        {
            // Restores the snapshot wholesale, dropping every symbol declared inside the closure,
            // then pops exactly the scope pushed above.
            _symbols.Clear();
            foreach (var pair in savedSymbols) _symbols.Add(pair.Key, pair.Value);
            _loops.Clear();
            _loops.AddRange(savedLoops);
            _returnType = savedReturn;
            _methodTypeParameters = savedTypes;
            _captureScopes.RemoveAt(_captureScopes.Count - 1);
        }
    }

    /// <summary>
    /// Stack of enclosing loops for Exit and Continue, each holding the loop's block id and keyword
    /// kind; For Each is pushed with the For kind.
    /// </summary>
    private readonly List<(string BlockId, TokenType Kind)> _loops = new();
    /// <summary>
    /// Storage and block ids are plain node ids in the ordinary pass; inside a finally copy the
    /// context is appended so each copy's locals get distinct ids. For example node n7 in context 3
    /// gives n7/emission/3.
    /// </summary>
    private string StorageId(BoundSourcePoint point) => _emissionContext == 0 ? point.NodeId : point.NodeId + "/emission/" + _emissionContext;
    /// <summary>
    /// Temporary substitutions used by Compound: while a node is present here, Expression returns
    /// the stored placeholder instead of lowering that node.
    /// </summary>
    private readonly Dictionary<Expression, BoundExpression> _expressionReplacements = new(ReferenceEqualityComparer.Instance);
    private BoundValueType _returnType = BoundValueType.Void;
    /// <summary>
    /// Assigned at the start of Run, before any statement reads it.
    /// </summary>
    private ForEachStrategyPlan _emissionPlan = null!;

    private BoundLowerer(CheckedProgramme programme, CancellationToken cancellation)
    {
        _checked = programme;
        // The emission input supplies the resolved facts, parameter ids and node identities used
        // throughout.
        _input = programme.CreateEmissionInput();
        _cancellation = cancellation;
    }

    /// <summary>
    /// True when the compiled native catalogue lists the name or the built-in catalogue's plugin
    /// surface reports it as a plugin type; a true result guarantees a non-null name, as the
    /// attribute declares.
    /// </summary>
    private bool IsNativeCatalogueType([NotNullWhen(true)] string? name)
        => CompiledNativeCatalogue.Contains(name) ||
            (name is not null && _input.Facts.BuiltInApiCatalog.PluginSurface?.IsPluginType(name) == true);

    /// <summary>
    /// Checks the argument and cancellation, refuses programmes that already carry analysis errors,
    /// then runs lowering and BoundValidator. The result holds either the bound programme with no
    /// diagnostics, or no programme with diagnostics from validation or from the single
    /// LoweringError that stopped lowering.
    /// </summary>
    public static BoundLoweringResult Lower(CheckedProgramme programme, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(programme);
        cancellation.ThrowIfCancellationRequested();
        var lowerer = new BoundLowerer(programme, cancellation);
        try
        {
            // Thrown inside the try so it is reported through the same catch as lowering failures,
            // with code OBJOCS1000 at the entry location.
            if (programme.HasErrors)
                throw new LoweringError(new("OBJOCS1000", "The programme has analysis errors.", new("entry", SourceLocation.None)));
            var bound = lowerer.Run();
            var diagnostics = BoundValidator.Validate(bound);
            return diagnostics.IsEmpty ? new(bound, ImmutableArray<BoundDiagnostic>.Empty) : new(null, diagnostics);
        }
        catch (LoweringError error)
        {
            // Only LoweringError is caught; other exceptions, including cancellation, propagate to
            // the caller.
            return new(null, ImmutableArray.Create(error.Diagnostic));
        }
    }

    /// <summary>
    /// Yields each statement followed by all declarations nested inside it, depth first, recursing
    /// through class, module and namespace members and interface methods, so a type's members come
    /// right after the type. Other statements, including enums and callables, are yielded without
    /// their bodies.
    /// </summary>
    private IEnumerable<Statement> Declarations(IEnumerable<Statement> statements)
    {
        foreach (var statement in statements)
        {
            yield return statement;
            IEnumerable<Statement>? children = statement switch
            {
                ClassDeclaration type => type.Members,
                ModuleDeclaration module => module.Members,
                NamespaceDeclaration space => space.Members,
                InterfaceDeclaration interfaceType => interfaceType.Methods,
                _ => null
            };
            if (children is not null)
                foreach (var child in Declarations(children))
                    yield return child;
        }
    }

    /// <summary>
    /// Registration passes run before any body is lowered, so calls, property accesses and type
    /// lookups can refer to declarations that appear later in the source.
    /// </summary>
    private BoundProgramme Run()
    {
        // The plan holds for-each strategies, finally copies and transfer origins keyed by
        // emission context, and is consulted while statements are lowered.
        _emissionPlan = ForEachStrategyPlan.Build(_input.Statements, _input.Facts, _cancellation);
        // TypeDeclarationOrderer fixes the order of the top-level statements, which is also the
        // order of the entry body and of the generated methods.
        var ordered = TypeDeclarationOrderer.Order(_input.Statements, _input.Facts);
        var declarations = Declarations(ordered).ToArray();
        foreach (var declaration in declarations)
        {
            // Only declarations with a resolved runtime type name create class entries; enums are
            // described separately through EnumValues.
            if (!_input.Facts.ResolvedTypeDeclarations.TryGetValue(declaration, out var runtimeName)) continue;
            if (declaration is EnumDeclaration) continue;
            var members = declaration switch
            {
                ClassDeclaration type => type.Members,
                ModuleDeclaration module => module.Members,
                InterfaceDeclaration item => item.Methods,
                _ => []
            };
            foreach (var member in members)
            {
                // A Var member is accepted only when the analyser recorded it as shared data,
                // which is stored through the class's SharedData.
                if (member is VarDeclaration && !_input.Facts.ResolvedSharedDataDeclarations.ContainsKey(member))
                    Fail(member, "Class-level Var storage requires its existing global declaration lowering.");
                // Any member kind not listed here stops lowering with OBJOCS1001.
                if (member is not FunctionDeclaration and not SubDeclaration and not ConstructorDeclaration
                    and not DestructorDeclaration and not PropertyDeclaration and not ClassDeclaration
                    and not ModuleDeclaration and not InterfaceDeclaration and not EnumDeclaration
                    and not VarDeclaration and not ConstDeclaration and not PragmaStatement
                    and not ImportStatement and not EventDeclaration and not EventHandlerDeclaration)
                    Fail(member, "This type member requires later synchronous lowering.");
            }
            var fields = ImmutableArray.CreateBuilder<BoundField>();
            var properties = ImmutableArray.CreateBuilder<BoundProperty>();
            // Every property gets a BoundProperty; only stored properties of classes and modules
            // also get a backing field with a default value.
            foreach (var property in members.OfType<PropertyDeclaration>())
            {
                var resolvedProperty = _input.Facts.ResolvedPropertyDeclarations[property];
                var descriptor = resolvedProperty.Descriptor;
                var boundType = Type(descriptor.Type, property);
                properties.Add(new(descriptor.Name, boundType, resolvedProperty.GetterRuntimeName, resolvedProperty.SetterRuntimeName,
                    descriptor.IsShared, descriptor.IsComputed, descriptor.IsReadonly));
                // Computed properties and interface properties get no backing field.
                if (property.IsComputed || declaration is InterfaceDeclaration) continue;
                var value = property.Initializer;
                // A syntactic filter first: defaults may only be literals, booleans, Nothing,
                // member reads, dot shorthand, unary expressions, array literals or recognised
                // duration constants.
                if (value is not (null or LiteralExpression or BooleanExpression or NothingExpression
                    or GetExpression or DotShorthandExpression or UnaryExpression or ArrayLiteralExpression)
                    && !_input.Facts.DurationConstants.ContainsKey(value))
                    Fail(property, "Property defaults must be compile-time-safe values; use a Constructor for executable initialisation.");
                // A property with no initializer takes the default of its type, an empty array
                // literal for array types.
                var initializer = property.Initializer is null ? Default(boundType, Point(property)) : Expression(property.Initializer);
                // The lowered initializer must also pass BoundValueSemantics.IsFieldDefault, so
                // the syntactic shape alone does not decide acceptance.
                if (!BoundValueSemantics.IsFieldDefault(initializer))
                    Fail(property, "Property defaults must be compile-time-safe values; use a Constructor for executable initialisation.");
                fields.Add(new(property.Name.Lexeme, boundType, initializer)
                    { IsShared = descriptor.IsShared, IsReadonly = descriptor.IsReadonly, IsDebuggerHidden = property.IsDebuggerHidden });
            }
            // Modules and interfaces are marked abstract as well as abstract classes, and
            // ParentType is computed only for classes with an explicit superclass. SharedData
            // keeps a declared type string only for constants written with an explicit type.
            _classes.Add(runtimeName!, new(runtimeName!, declaration is ClassDeclaration cls ? _input.Facts.ResolvedSuperclassNames.GetValueOrDefault(cls) : null, fields.ToImmutable())
            {
                TypeParameters = _input.Facts.GenericTypeDefinitions.GetValueOrDefault(runtimeName!)?.Parameters.Select(p => p.Name).ToImmutableArray() ?? ImmutableArray<string>.Empty,
                ParentType = declaration is ClassDeclaration { SuperClass: not null } ? Type(_input.Facts.ClassRegistry[runtimeName!].Parent, declaration) : null,
                IsAbstract = declaration is ModuleDeclaration or InterfaceDeclaration or (ClassDeclaration { IsAbstract: true }),
                IsInterface = declaration is InterfaceDeclaration,
                IsModule = declaration is ModuleDeclaration,
                Properties = properties.ToImmutable(),
                Events = members.OfType<EventDeclaration>().Select(e => e.Name.Lexeme).ToImmutableArray(),
                SharedData = members.Where(m => _input.Facts.ResolvedSharedDataDeclarations.ContainsKey(m))
                    .Select(m => { var binding = _input.Facts.ResolvedSharedDataDeclarations[m]; return new BoundSharedData(binding.Descriptor.Name, Type(_input.Facts.DeclaredValueTypes[m], m), binding.Descriptor.IsReadonly, m is ConstDeclaration c ? c.TypeName is null ? null : binding.Descriptor.Type.ToString() : null); }).ToImmutableArray(),
                Interfaces = declaration is ClassDeclaration classType ? _input.Facts.ResolvedImplementedInterfaces.GetValueOrDefault(classType, []).ToImmutableArray() : ImmutableArray<string>.Empty,
            });
        }
        // Second pass: registers bound ids and return types for the callables that will get a
        // body.
        foreach (var declaration in declarations)
        {
            if (!_input.Facts.ResolvedCallableDeclarations.TryGetValue(declaration, out var binding)) continue;
            // Abstract callables and interface members have no body, so they are not registered.
            if (binding.Descriptor.IsAbstract || binding.DeclaringTypeName is not null && _classes[binding.DeclaringTypeName].IsInterface) continue;
            var bound = Point(declaration).NodeId;
            _declarations.Add(declaration, (bound, Type(binding.Descriptor.IsAsync && binding.Descriptor.Type.IsTask ? binding.Descriptor.Type.TaskResultType ?? TypeSymbol.Void : binding.Descriptor.Type, declaration)));
            _methods.Add((binding.DeclaringTypeName?.ToUpperInvariant(), binding.RuntimeName.ToUpperInvariant()), _declarations[declaration]);
        }
        // Only top-level Var and Const statements become globals, since ordered holds only
        // top-level statements.
        foreach (var declaration in ordered.Where(s => s is VarDeclaration or ConstDeclaration))
        {
            var name = declaration is VarDeclaration var ? var.Name.Lexeme : ((ConstDeclaration)declaration).Name.Lexeme;
            var point = Point(declaration);
            _globals.Add(declaration, new(point.NodeId, name, Type(_input.Facts.DeclaredValueTypes[declaration], declaration), point) { IsGlobal = true, RuntimeGlobalName = name, IsReadonly = declaration is ConstDeclaration });
        }
        // The entry method takes its location from the first top-level statement, or no location
        // for an empty programme.
        var entryPoint = new BoundSourcePoint("entry", _input.Statements.Count == 0 ? SourceLocation.None : Map(_input.Statements[0].Location));
        // The entry body gets its own scope 0, so top-level declarations are owned there.
        _captureScopes.Add(new());
        var entryBody = Block(ordered, entryPoint);
        var methods = ImmutableArray.CreateBuilder<BoundMethod>();
        methods.Add(new("entry", "<programme>", ImmutableArray<BoundSymbol>.Empty, BoundValueType.Void, entryBody, entryPoint));
        // Generated methods follow the entry method in declaration order. Functions, Subs and
        // handlers get methods only when registered in the second pass, constructors
        // unconditionally, and computed property accessors unless the property belongs to an
        // interface.
        foreach (var declaration in declarations)
        {
            if (declaration is FunctionDeclaration function && _declarations.ContainsKey(declaration)) methods.Add(Method(function, function.Name.Lexeme, function.Parameters, function.Body));
            else if (declaration is SubDeclaration sub && _declarations.ContainsKey(declaration)) methods.Add(Method(sub, sub.Name.Lexeme, sub.Parameters, sub.Body));
            else if (declaration is EventHandlerDeclaration handler && _declarations.ContainsKey(declaration)) methods.Add(Method(handler, "$handler_" + handler.Name.Lexeme, handler.Parameters, handler.Body));
            else if (declaration is ConstructorDeclaration constructor) methods.Add(Method(constructor, "Constructor", constructor.Parameters, constructor.Body));
            else if (declaration is PropertyDeclaration property && property.IsComputed &&
                !_classes[_input.Facts.ResolvedPropertyDeclarations[property].DeclaringTypeName!].IsInterface)
            {
                if (property.GetBody is not null) methods.Add(Accessor(property, false));
                if (property.SetBody is not null) methods.Add(Accessor(property, true));
            }
            else if (declaration is ClassDeclaration type)
                foreach (var destructor in type.Members.OfType<DestructorDeclaration>())
                {
                    // Destructors are lowered in place here, so per-method state is reset by hand
                    // much as Method does, with an instance receiver and no parameters or type
                    // parameters.
                    _symbols.Clear(); _loops.Clear(); _returnType = BoundValueType.Void; _captureScopes.Clear(); _captureScopes.Add(new());
                    _hasReceiver = true; _currentClass = _input.Facts.ResolvedTypeDeclarations[type]; _methodTypeParameters.Clear();
                    // The method id is the destructor's node id, the same id Statement activates
                    // for a DestructorDeclaration.
                    methods.Add(new(Point(destructor).NodeId, "Destructor", ImmutableArray<BoundSymbol>.Empty, BoundValueType.Void, Block(destructor.Body, Point(destructor)), Point(destructor))
                    {
                        RuntimeName = "$destructor/",
                        DeclaringType = _currentClass,
                        Kind = BoundMethodKind.Destructor
                    });
                }
        }
        // Orders classes so a parent that is itself a source class comes before its children; Add
        // recurses to the parent first and skips names already placed. With _classes yielding Dog
        // then Animal, where Dog's parent is Animal, the result is Animal, Dog.
        var sorted = ImmutableArray.CreateBuilder<BoundClass>();
        void Add(BoundClass type)
        {
            if (sorted.Any(c => c.Name == type.Name)) return;
            if (type.Parent is not null && _classes.TryGetValue(type.Parent, out var parent)) Add(parent);
            sorted.Add(type);
        }
        foreach (var type in _classes.Values) Add(type);
        // Closure methods were collected during all the lowering above, so they come last.
        methods.AddRange(_closureMethods);
        return new BoundProgramme(methods.ToImmutable(), "entry", _checked.Sources.ToImmutableArray(), _checked.Options)
        {
            Classes = sorted.ToImmutable(),
            Globals = _globals.Values.ToImmutableArray(),
            PreservesDeclarationOrder = true,
            PluginTypes = _input.Facts.BuiltInApiCatalog.GetRegisteredTypeNames()
                .Where(name => _input.Facts.BuiltInApiCatalog.PluginSurface?.IsPluginType(name) == true)
                .Order(StringComparer.OrdinalIgnoreCase)
                .Select(name => new BoundPluginType(name, _input.Facts.BuiltInApiCatalog.GetTypeBaseName(name)))
                .ToImmutableArray(),
            MethodCatalog = RuntimeMetadataCatalog.Capture(_input.Facts.BuiltInApiCatalog),
            Enums = _input.Facts.EnumValues.Select(entry => new BoundEnum(entry.Key, entry.Value.ToImmutableArray())
            {
                IsSourceDeclaration = _input.Facts.ResolvedTypeDeclarations.Values.Contains(entry.Key, StringComparer.OrdinalIgnoreCase)
            }).ToImmutableArray(),
        };
    }

    /// <summary>
    /// Lowers a registered callable into a BoundMethod after clearing symbols, loops and capture
    /// scopes, so nothing leaks from the previously lowered method. It relies on _declarations
    /// holding the declaration, which Run's second pass provides.
    /// </summary>
    private BoundMethod Method(Statement declaration, string name, List<Parameter> parameters, List<Statement> body)
    {
        _symbols.Clear(); _loops.Clear();
        _captureScopes.Clear(); _captureScopes.Add(new());
        var binding = _input.Facts.ResolvedCallableDeclarations[declaration];
        _currentClass = binding.DeclaringTypeName;
        // An instance receiver exists only for non-shared members of a type that is not a module;
        // top-level callables and module members have none.
        _hasReceiver = _currentClass is not null && !binding.Descriptor.IsShared && !_classes[_currentClass].IsModule;
        _methodTypeParameters = binding.Descriptor.TypeParameters.Select(p => p.Name.Lexeme).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _returnType = _declarations[declaration].Type;
        var locals = ImmutableArray.CreateBuilder<BoundSymbol>();
        foreach (var parameter in parameters)
        {
            // A parameter that is both ByRef and ParamArray stops lowering.
            if (parameter.IsByRef && parameter.IsParamArray)
                Fail(declaration, "This parameter requires later argument/ownership lowering.");
            var type = _input.Facts.ParameterTypes.GetValueOrDefault(parameter);
            var id = _input.ParameterIds.GetValueOrDefault(parameter);
            if (type is null || id is null)
                Fail(declaration, "Checked parameter identity or type is missing.", "OBJOCS1002");
            // Parameters use their checked ids as storage ids, so names in the body resolve
            // through _symbols to these exact symbols.
            var symbol = new BoundSymbol(id!, parameter.Name.Lexeme, Type(type!, declaration), new BoundSourcePoint(id!, Map(parameter.Name.Location))) { IsByRef = parameter.IsByRef };
            DeclareStorage(parameter, symbol);
            locals.Add(symbol);
        }
        // The body is lowered while this object is built, after the parameters are declared;
        // defaults are lowered afterwards with the parameters still in scope. Flag bytes use the
        // same 1/2/4 encoding as closures. Kind is Entry for callables with no declaring type,
        // Constructor for constructors, SharedMethod for shared or module members and
        // InstanceMethod otherwise.
        return new(_declarations[declaration].BoundName, name, locals.ToImmutable(), _returnType, Block(body, Point(declaration)), Point(declaration))
        {
            IsAsync = binding.Descriptor.IsAsync,
            RuntimeName = binding.RuntimeName,
            DeclaringType = binding.DeclaringTypeName,
            MinimumArity = parameters.Count(p => !p.IsOptional && !p.IsParamArray),
            HasParamArray = parameters.LastOrDefault()?.IsParamArray == true,
            TypeParameters = binding.Descriptor.TypeParameters.Select(p => p.Name.Lexeme).ToImmutableArray(),
            ParameterDefaults = parameters.Select(p => p.DefaultValue is null ? null : Expression(p.DefaultValue)).ToImmutableArray(),
            MetadataParameterTypes = parameters.Select(p => p.TypeName is { } typeName ? MetadataTypeName(typeName) : "Object").ToImmutableArray(),
            MetadataParameterFlags = parameters.Select(p => (byte)((p.IsOptional ? 1 : 0) | (p.IsParamArray ? 2 : 0) | (p.IsByRef ? 4 : 0))).ToImmutableArray(),
            MetadataReturnType = declaration is FunctionDeclaration { ReturnType: { } result } ? (_input.Facts.ResolvedDeclaredTypeNames.GetValueOrDefault((result.StartOffset, result.Length)) ?? (((FunctionDeclaration)declaration).IsArrayReturn ? "Array(Of " + result.Lexeme + ")" : result.Lexeme)) : declaration is EventHandlerDeclaration { ReturnType: { } handlerResult } ? (_input.Facts.ResolvedDeclaredTypeNames.GetValueOrDefault((handlerResult.StartOffset, handlerResult.Length)) ?? (((EventHandlerDeclaration)declaration).IsArrayReturn ? "Array(Of " + handlerResult.Lexeme + ")" : handlerResult.Lexeme)) : null,
            Kind = binding.DeclaringTypeName is null ? BoundMethodKind.Entry : declaration is ConstructorDeclaration ? BoundMethodKind.Constructor : binding.Descriptor.IsShared || _classes[binding.DeclaringTypeName!].IsModule ? BoundMethodKind.SharedMethod : BoundMethodKind.InstanceMethod
        };
    }
    /// <summary>
    /// Prefers the analyser's resolved name for the type written at that source span, falling back
    /// to the token text.
    /// </summary>
    private string MetadataTypeName(Token token) => _input.Facts.ResolvedDeclaredTypeNames.GetValueOrDefault((token.StartOffset, token.Length)) ?? token.Lexeme;

    /// <summary>
    /// Lowers a computed property's getter or setter into its own method, whose id appends /get or
    /// /set to the property node id, matching the activations Statement emits. The setter has one
    /// parameter named value, declared in scope so the body can read it; the getter has none.
    /// </summary>
    private BoundMethod Accessor(PropertyDeclaration declaration, bool setter)
    {
        _symbols.Clear(); _loops.Clear();
        _captureScopes.Clear(); _captureScopes.Add(new());
        var binding = _input.Facts.ResolvedPropertyDeclarations[declaration];
        _currentClass = binding.DeclaringTypeName;
        // Only the shared flag decides whether the accessor body has an instance receiver.
        _hasReceiver = !binding.Descriptor.IsShared;
        _methodTypeParameters.Clear();
        var type = Type(binding.Descriptor.Type, declaration);
        _returnType = setter ? BoundValueType.Void : type;
        var point = Point(declaration);
        var value = new BoundSymbol(point.NodeId + "/value", "value", type, point);
        if (setter) DeclareStorage(declaration, value);
        return new(point.NodeId + (setter ? "/set" : "/get"), declaration.Name.Lexeme, setter ? ImmutableArray.Create(value) : ImmutableArray<BoundSymbol>.Empty, _returnType, Block(setter ? declaration.SetBody! : declaration.GetBody!, point), point)
        {
            RuntimeName = setter ? binding.SetterRuntimeName : binding.GetterRuntimeName,
            DeclaringType = binding.DeclaringTypeName,
            MetadataReturnType = setter ? null : MetadataTypeName(declaration.TypeName),
            MetadataParameterTypes = setter ? ImmutableArray.Create(MetadataTypeName(declaration.TypeName)) : ImmutableArray<string>.Empty,
            MetadataParameterFlags = setter ? ImmutableArray.Create<byte>(0) : ImmutableArray<byte>.Empty,
            Kind = binding.Descriptor.IsShared ? BoundMethodKind.SharedMethod : BoundMethodKind.InstanceMethod
        };
    }

    /// <summary>
    /// Lowers statements in order, then forgets every symbol declared inside, so block-local names
    /// cannot be resolved after the block ends. Owned ids in the capture scopes are left as they
    /// are.
    /// </summary>
    private BoundBlock Block(IEnumerable<Statement> statements, BoundSourcePoint point)
    {
        // Remembered by reference identity, matching the comparer of _symbols.
        var before = _symbols.Keys.ToHashSet(ReferenceEqualityComparer.Instance);
        var bound = ImmutableArray.ToImmutableArray(statements.Select(Statement));
        foreach (var key in _symbols.Keys.Where(k => !before.Contains(k)).ToArray()) _symbols.Remove(key);
        return new(bound, point);
    }

    /// <summary>
    /// Dispatches one statement by syntax kind after checking cancellation; kinds not handled here
    /// fail with OBJOCS1001.
    /// </summary>
    private BoundStatement Statement(Statement node)
    {
        _cancellation.ThrowIfCancellationRequested();
        var point = Point(node);
        switch (node)
        {
            case VarDeclaration declaration:
            {
                if (!_input.Facts.DeclaredValueTypes.TryGetValue(declaration, out var type)) return Fail<BoundStatement>(node, "Checked declaration type is missing.", "OBJOCS1002");
                var boundType = Type(type, declaration);
                // The initializer is lowered before the new symbol is declared, so it resolves
                // names against storage that existed before this statement.
                var value = declaration.Initializer is null ? Default(boundType, point) : Expression(declaration.Initializer);
                // Shared data inside a type lowers to BoundDeclareShared against the class's
                // SharedData entry instead of a local.
                if (_input.Facts.ResolvedSharedDataDeclarations.TryGetValue(declaration, out var shared))
                    return SharedDeclaration(shared, value, point);
                // Top-level declarations reuse the global symbol registered in Run; anything else
                // gets a local whose id is this statement's storage id.
                var symbol = _globals.GetValueOrDefault(declaration) ?? new BoundSymbol(StorageId(point), declaration.Name.Lexeme, boundType, point);
                DeclareStorage(declaration, symbol);
                return new BoundDeclare(symbol, value, point);
            }
            case ExpressionStatement evaluate: return new BoundEvaluate(Expression(evaluate.Expression), point);
            case BreakStatement: return new BoundBreakpoint(point);
            // Evaluates the lock target once into a hidden $lock local, calls Enter on it, then
            // runs the body in a try whose finally calls Leave. Enter sits outside the try, so
            // Leave runs only once Enter has completed.
            case LockStatement critical:
            {
                var lockValue = Expression(critical.Expression);
                // The $lock symbol is never put in _symbols, so source names cannot resolve to it.
                var lockSymbol = new BoundSymbol(StorageId(point) + "/lock", "$lock", lockValue.Type, point);
                var lockRead = new BoundRead(lockSymbol, point);
                return new BoundBlock(ImmutableCollectionsMarshal.AsImmutableArray(new BoundStatement[] { new BoundDeclare(lockSymbol, lockValue, point), Call("Enter"), new BoundTry(Block(critical.Body, point), ImmutableArray<BoundCatch>.Empty, new(ImmutableCollectionsMarshal.AsImmutableArray(new BoundStatement[] { Call("Leave") }), point), point) }), point);

                // Both calls are argument-free source-member calls on the lock value's runtime
                // type.
                BoundEvaluate Call(string name) => new(new BoundCall(BoundCallKind.SourceMember, name, lockValue.Type.RuntimeName, lockRead, ImmutableArray<BoundExpression>.Empty, BoundValueType.Void, point), point);
            }
            // Like Var, except the initializer is always lowered and local constants are marked
            // read-only, which Argument uses to refuse passing them ByRef.
            case ConstDeclaration constant:
            {
                if (!_input.Facts.DeclaredValueTypes.TryGetValue(constant, out var type)) return Fail<BoundStatement>(node, "Checked constant declaration type is missing.", "OBJOCS1002");
                if (_input.Facts.ResolvedSharedDataDeclarations.TryGetValue(constant, out var shared))
                    return SharedDeclaration(shared, Expression(constant.Initializer), point);
                var symbol = _globals.GetValueOrDefault(constant) ?? new BoundSymbol(StorageId(point), constant.Name.Lexeme, Type(type, constant), point) { IsReadonly = true };
                DeclareStorage(constant, symbol);
                return new BoundDeclare(symbol, Expression(constant.Initializer), point);
            }
            // A bare Return yields a Nothing literal. TransferOrigin is looked up with the current
            // emission context, so a Return inside a finally body gets the origin planned for each
            // copy it is lowered in.
            case ReturnStatement returns: return new BoundReturn(returns.Value is null ? new BoundLiteral(null, BoundValueType.Nothing, point) : Expression(returns.Value), point) { TransferOrigin = _emissionPlan.Transfers[(_emissionContext, returns)] };
            case ThrowStatement thrown: return new BoundThrow(Expression(thrown.Value), point);
            // Lowers the try body, one catch per checked binding and several copies of the finally
            // body, one for each path the emission plan names.
            case TryCatchStatement protectedBlock:
            {
                var tryBody = Block(protectedBlock.TryBody, point);
                if (!_input.Facts.CatchDeclarations.TryGetValue(protectedBlock, out var catchBindings)) return Fail<BoundStatement>(node, "Checked catch declarations are missing.", "OBJOCS1002");
                var catchClauses = ImmutableArray.CreateBuilder<BoundCatch>();
                foreach (var catchBinding in catchBindings)
                {
                    // A binding must belong to this try statement and point at an existing clause;
                    // otherwise lowering fails with OBJOCS1002.
                    if (!ReferenceEquals(catchBinding.Owner, protectedBlock) || catchBinding.Index < 0 || catchBinding.Index >= protectedBlock.CatchClauses.Count)
                        return Fail<BoundStatement>(node, "Checked catch identity is stale or incomplete.", "OBJOCS1002");
                    var (nameToken, _, catchBody) = protectedBlock.CatchClauses[catchBinding.Index];
                    // Catch ids extend the try's storage id with /catch/ and the clause index,
                    // keeping them distinct across clauses and finally copies.
                    var catchPoint = new BoundSourcePoint(StorageId(point) + "/catch/" + catchBinding.Index, Map(nameToken.Location));
                    var symbol = new BoundSymbol(catchPoint.NodeId, nameToken.Lexeme, Type(catchBinding.Type, protectedBlock), catchPoint);
                    // The catch variable is owned by the current scope but kept out of _symbols;
                    // it is found through _catchSymbols only while its own clause body is lowered.
                    _captureScopes[^1].Owned.Add(symbol.Id);
                    _catchSymbols.Add((protectedBlock, catchBinding.Index), symbol);
                    try
                    {
                        catchClauses.Add(new(symbol, symbol.Type.Name, Block(catchBody, point)));
                    }
                    finally { _catchSymbols.Remove((protectedBlock, catchBinding.Index)); }
                }
                // The plan lists an emission context for the normal exit, each catch, the
                // unhandled path and each control transfer out of the try.
                var finallyPlan = _emissionPlan.FinallyCopies[(_emissionContext, protectedBlock)];
                // Lowers the finally body under the given context, so its locals, loops and
                // transfers take that copy's ids and plan entries, then restores the previous
                // context; a missing Finally lowers as an empty block.
                BoundBlock FinallyBlock(int context)
                {
                    var previous = _emissionContext; _emissionContext = context;
                    try { return Block(protectedBlock.FinallyBody ?? new List<Statement>(), point); }
                    finally { _emissionContext = previous; }
                }
                return new BoundTry(tryBody, catchClauses.ToImmutable(), FinallyBlock(finallyPlan.Normal), point)
                {
                    CatchFinallyBodies = finallyPlan.Catches.Select(FinallyBlock).ToImmutableArray(),
                    UnhandledFinally = FinallyBlock(finallyPlan.Unhandled),
                    TransferFinallyBodies = finallyPlan.Transfers.Select(p => new BoundTransferFinally(p.Key, FinallyBlock(p.Value))).ToImmutableArray()
                };
            }
            case BlockStatement nestedBlock: return Block(nestedBlock.Statements, point);
            // ElseIf branches are folded from last to first into nested Ifs inside the else block,
            // so If A / ElseIf B / Else C becomes If A then … else { If B then … else C }.
            case IfStatement condition:
            {
                var @else = Block(condition.ElseBranch ?? new(), point);
                for (var index = condition.ElseIfBranches.Count - 1; index >= 0; index--)
                {
                    var branch = condition.ElseIfBranches[index];
                    @else = new(ImmutableCollectionsMarshal.AsImmutableArray(new BoundStatement[] { new BoundIf(Expression(branch.Condition), Block(branch.Body, point), @else, point) }), point);
                }
                return new BoundIf(Expression(condition.Condition), Block(condition.ThenBranch, point), @else, point);
            }
            // The condition is lowered before the loop is pushed, so only the body sees this loop
            // as a target for Exit and Continue; the loop is popped in finally even if the body
            // fails.
            case WhileStatement loop:
            {
                var condition = Expression(loop.Condition);
                _loops.Add((StorageId(point), TokenType.While));
                try { return new BoundWhile(StorageId(point), condition, Block(loop.Body, point), point); }
                finally { _loops.RemoveAt(_loops.Count - 1); }
            }
            case ForStatement counted:
            {
                if (!_input.Facts.ForLoopVariableTypes.TryGetValue(counted, out var variableType)) return Fail<BoundStatement>(node, "Checked For variable type is missing.", "OBJOCS1002");
                // Bounds and step are lowered before the loop variable is declared, so they cannot
                // refer to it; a missing step stays null.
                var start = Expression(counted.Start); var end = Expression(counted.End); var step = counted.Step is null ? null : Expression(counted.Step);
                var variable = new BoundSymbol(StorageId(point), counted.Variable.Lexeme, Type(variableType, counted), point);
                // The variable's id is the loop's storage id, the same value used as the loop's
                // block id.
                DeclareStorage(counted, variable);
                _loops.Add((StorageId(point), TokenType.For));
                // The variable is removed from _symbols right after the loop, so later statements
                // in the same block cannot resolve it.
                try { return new BoundFor(StorageId(point), variable, start, end, counted.IsDownTo, Block(counted.Body, point), point) { Step = step }; }
                finally { _symbols.Remove(counted); _loops.RemoveAt(_loops.Count - 1); }
            }
            case DoLoopStatement loop:
            {
                var condition = loop.Condition is null ? null : Expression(loop.Condition);
                _loops.Add((StorageId(point), TokenType.Do));
                try { return new BoundDoLoop(StorageId(point), loop.Kind, condition, Block(loop.Body, point), point); }
                finally { _loops.RemoveAt(_loops.Count - 1); }
            }
            case ForEachStatement collection:
            {
                var boundCollection = Expression(collection.Collection);
                // The iteration strategy is looked up per emission context, so a for-each inside a
                // finally copy uses that copy's plan entry.
                if (!_emissionPlan.Strategies.TryGetValue((_emissionContext, collection), out var strategy) || !_input.Facts.DeclaredValueTypes.TryGetValue(collection, out var variableType))
                    return Fail<BoundStatement>(node, "Checked iteration strategy/variable type is missing.", "OBJOCS1002");
                // Only arrays, dictionaries, hash sets, strings, source or plugin classes,
                // Iterable and Object collections are accepted.
                if (!boundCollection.Type.IsArray && !boundCollection.Type.IsDictionary && !boundCollection.Type.IsHashSet &&
                    boundCollection.Type != BoundValueType.String && !boundCollection.Type.IsClass &&
                    boundCollection.Type.Name != "Iterable" && boundCollection.Type != BoundValueType.Object)
                    return Fail<BoundStatement>(node, "This native collection requires its shared iteration group.");
                var selected = new BoundSymbol(StorageId(point), collection.Variable.Lexeme, Type(variableType, collection), point);
                DeclareStorage(collection, selected);
                // Pushed with the For kind, so Exit For and Continue For target a For Each.
                _loops.Add((StorageId(point), TokenType.For));
                try { return new BoundForEach(StorageId(point), selected, boundCollection, strategy, Block(collection.Body, point), point); }
                finally { _symbols.Remove(collection); _loops.RemoveAt(_loops.Count - 1); }
            }
            case SelectCaseStatement select: return SelectCase(select, point);
            case ExitStatement exit: return Jump(exit, exit.LoopType, false);
            case ContinueStatement next: return Jump(next, next.LoopType, true);
            // Abstract callables lower to nothing; local callables become a closure stored in an
            // Object-typed local named after the callable; other nested callables activate the
            // method Run registered.
            case FunctionDeclaration or SubDeclaration or ConstructorDeclaration:
                if (_input.Facts.ResolvedCallableDeclarations.TryGetValue(node, out var nested) && nested.Descriptor.IsAbstract)
                    return new BoundBlock(ImmutableArray<BoundStatement>.Empty, point);
                if (_input.Facts.ResolvedCallableDeclarations.TryGetValue(node, out nested) && nested.IsLocal)
                {
                    var closure = LocalClosure(node, nested, point);
                    var symbol = new BoundSymbol(StorageId(point), nested.Descriptor.Name, BoundValueType.Object, point);
                    DeclareStorage(node, symbol);
                    return new BoundDeclare(symbol, closure, point);
                }
                // Any other callable missing from _declarations fails with OBJOCS1002.
                if (!_declarations.ContainsKey(node)) return Fail<BoundStatement>(node, "Checked callable declaration is missing.", "OBJOCS1002");
                return new BoundActivateMethod(_declarations[node].BoundName, point);
            // Activates the destructor method Run generated under this node's id.
            case DestructorDeclaration: return new BoundActivateMethod(point.NodeId, point);
            case EventDeclaration eventType: return new BoundDeclareEvent(_currentClass!, eventType.Name.Lexeme, point);
            // A handler is activated as a method and then bound, on the current class, to the
            // event the analyser resolved for it; an unresolved handler stops lowering.
            case EventHandlerDeclaration handler:
                if (!_input.Facts.ResolvedEventHandlers.TryGetValue(handler, out var handledEvent))
                    return Fail<BoundStatement>(node, "Host-generated event bindings require later host lowering.");
                return new BoundBlock(ImmutableArray.Create<BoundStatement>(
                    new BoundActivateMethod(_declarations[node].BoundName, point),
                    new BoundBindEventHandler(_currentClass!, handledEvent.DeclaringTypeName, handledEvent.Descriptor.Name, _declarations[node].BoundName, point)), point);
            // AddHandler and RemoveHandler share BoundEventSubscription and differ in the final
            // flag: false adds, true removes.
            case AddHandlerStatement connect:
            {
                var event_ = _input.Facts.ResolvedAddHandlers[connect];
                return new BoundEventSubscription(Expression(connect.EventSource), event_.DeclaringTypeName, event_.Descriptor.Name, Expression(connect.Handler), false, point);
            }
            case RemoveHandlerStatement disconnect:
            {
                var event_ = _input.Facts.ResolvedRemoveHandlers[disconnect];
                return new BoundEventSubscription(Expression(disconnect.EventSource), event_.DeclaringTypeName, event_.Descriptor.Name, Expression(disconnect.Handler), true, point);
            }
            // Events are raised on the current instance, so the receiver edge is recorded for
            // enclosing closures. An argument is ByRef when the event's parameter at the same
            // position is ByRef; extra arguments are by value.
            case RaiseEventStatement raised:
            {
                var raisedEvent = _input.Facts.ResolvedRaiseEvents[raised];
                return new BoundRaiseEvent(Receiver(Type(_input.Facts.ClassRegistry[_currentClass!], node), point),
                    raisedEvent.DeclaringTypeName, raisedEvent.Descriptor.Name,
                    raised.Arguments.Select((argument, index) => Argument(argument, index < raisedEvent.Descriptor.Parameters.Count && raisedEvent.Descriptor.Parameters[index].IsByRef)).ToImmutableArray(), point);
            }
            // Type declarations become activation blocks; interfaces contribute only their event
            // declarations.
            case ClassDeclaration type: return TypeDeclaration(type, type.Members, point);
            case ModuleDeclaration module: return TypeDeclaration(module, module.Members, point);
            case InterfaceDeclaration interfaceType: return TypeDeclaration(interfaceType, interfaceType.Methods.OfType<EventDeclaration>(), point);
            case NamespaceDeclaration space: return Block(space.Members, point);
            // Activates the property together with its backing field, or null when it has none,
            // followed by the accessor methods Run generated for computed properties.
            case PropertyDeclaration property:
            {
                var binding = _input.Facts.ResolvedPropertyDeclarations[property];
                var type = _classes[binding.DeclaringTypeName!];
                var boundProperty = type.Properties.Single(item => item.Name.Equals(binding.Descriptor.Name, StringComparison.OrdinalIgnoreCase));
                var field = type.Fields.FirstOrDefault(item => item.Name.Equals(boundProperty.Name, StringComparison.OrdinalIgnoreCase));
                var statements = ImmutableArray.CreateBuilder<BoundStatement>();
                statements.Add(new BoundActivateProperty(type.Name, boundProperty, field, point));
                if (property.IsComputed)
                {
                    if (property.GetBody is not null) statements.Add(new BoundActivateMethod(point.NodeId + "/get", point));
                    if (property.SetBody is not null) statements.Add(new BoundActivateMethod(point.NodeId + "/set", point));
                }
                return new BoundBlock(statements.ToImmutable(), point);
            }
            case EnumDeclaration type: return new BoundActivateClass(_input.Facts.ResolvedTypeDeclarations[type], point);
            case PragmaStatement or ImportStatement:
                return new BoundBlock(ImmutableArray<BoundStatement>.Empty, point);
            default: return Fail<BoundStatement>(node, node.GetType().Name + " is outside the internal C03 capability.");
        }
    }

    /// <summary>
    /// Finds the class's shared-data entry by case-insensitive name; Single requires exactly one
    /// match.
    /// </summary>
    private BoundStatement SharedDeclaration(ResolvedSharedDataDeclaration binding, BoundExpression initializer, BoundSourcePoint point) => new BoundDeclareShared(
        binding.DeclaringTypeName, _classes[binding.DeclaringTypeName].SharedData.Single(d => d.Name.Equals(binding.Descriptor.Name, StringComparison.OrdinalIgnoreCase)), initializer, point);

    /// <summary>
    /// Sets _currentClass for the members and restores the outer value afterwards, so nested types
    /// see their own class and the outer type resumes after. The class activation is placed before
    /// the member statements.
    /// </summary>
    private BoundBlock TypeDeclaration(Statement declaration, IEnumerable<Statement> members, BoundSourcePoint point)
    {
        var saved = _currentClass;
        _currentClass = _input.Facts.ResolvedTypeDeclarations[declaration];
        try
        {
            var block = Block(members, point);
            return new(ImmutableCollectionsMarshal.AsImmutableArray(new BoundStatement[] { new BoundActivateClass(_currentClass, point) }.Concat(block.Statements).ToArray()), point);
        }
        finally { _currentClass = saved; }
    }

    /// <summary>
    /// Resolves Exit or Continue against the innermost loop only; an explicit loop keyword must
    /// match it, and outer loops are not searched. Exit For inside a While inside a For therefore
    /// fails. With no loop open, the default tuple has a null BlockId, which also fails.
    /// </summary>
    private BoundLoopJump Jump(AstNode node, Token? kind, bool isContinue)
    {
        var loop = _loops.LastOrDefault();
        return loop.BlockId is not null && (kind is null || loop.Kind == kind.Value.Type)
            ? new(loop.BlockId, isContinue, Point(node)) { TransferOrigin = _emissionPlan.Transfers[(_emissionContext, node)] }
            : Fail<BoundLoopJump>(node, "No matching innermost loop for this control transfer.");
    }

    /// <summary>
    /// Evaluates the subject once into a hidden $select local and turns each Case into an If over
    /// it, folding from the last case so earlier cases are tested first and Case Else is the
    /// innermost fallback.
    /// </summary>
    private BoundBlock SelectCase(SelectCaseStatement node, BoundSourcePoint point)
    {
        var subject = Expression(node.TestExpression);
        var selected = new BoundSymbol(StorageId(point) + "/selector", "$select", subject.Type, point);
        var fallback = Block(node.ElseBranch ?? new(), point);
        for (var index = node.Cases.Count - 1; index >= 0; index--)
        {
            var (values, body, location) = node.Cases[index];
            var casePoint = new BoundSourcePoint(point.NodeId + "/case/" + index, Map(location));
            BoundExpression? condition = null;
            foreach (var value in values)
            {
                var read = new BoundRead(selected, casePoint);
                // Each case value becomes one test: Is type tests, Is relational comparisons,
                // ranges as two inclusive comparisons joined with And, and plain values as
                // equality.
                BoundExpression match = value is CaseIsExpression { Operator.Type: TokenType.IsA } type
                    ? _input.Facts.ResolvedTypeNames.TryGetValue(type.Operand, out var targetType)
                        ? new BoundTypeTest(read, targetType, casePoint) { IsRuntimeTypeParameter = _methodTypeParameters.Contains(targetType) }
                        : Fail<BoundExpression>(value, "Checked case type-test target is missing.", "OBJOCS1002")
                    : value is CaseIsExpression relational ? Compare(relational.Operator.Type, read, Expression(relational.Operand), casePoint, value)
                    : value is CaseRangeExpression range ? new BoundLogical(TokenType.And, Compare(TokenType.GreaterEqual, read, Expression(range.LowerBound), casePoint, value), Compare(TokenType.LessEqual, read, Expression(range.UpperBound), casePoint, value), casePoint)
                    : Compare(TokenType.Equal, read, Expression(value), casePoint, value);
                // Values of one case are joined with Or, left to right, so Case 1, 3 To 5 gives
                // ($select = 1) Or ($select >= 3 And $select <= 5).
                condition = condition is null ? match : new BoundLogical(TokenType.Or, condition, match, casePoint);
            }
            // A case with no values fails with OBJOCS1002.
            if (condition is null) return Fail<BoundBlock>(node, "Checked case has no values.", "OBJOCS1002");
            fallback = new(ImmutableCollectionsMarshal.AsImmutableArray(new BoundStatement[] { new BoundIf(condition, Block(body, casePoint), fallback, casePoint) }), casePoint);
        }
        // The $select declaration comes first, followed by the statements of the folded If chain.
        return new(ImmutableCollectionsMarshal.AsImmutableArray(new BoundStatement[] { new BoundDeclare(selected, subject, point) }.Concat(fallback.Statements).ToArray()), point);
    }

    /// <summary>
    /// The comparison must yield Boolean for these operand types as BoundValueSemantics allows;
    /// otherwise lowering fails.
    /// </summary>
    private BoundExpression Compare(TokenType op, BoundExpression left, BoundExpression right, BoundSourcePoint point, AstNode node)
        => BoundValueSemantics.IsBinarySupported(op, left.Type, right.Type, BoundValueType.Boolean)
            ? new BoundBinary(op, left, right, BoundValueType.Boolean, point)
            : Fail<BoundExpression>(node, "This case comparison requires later class/operator lowering.");

    /// <summary>
    /// Ordinary entry point; any user-defined conversion recorded for the node is applied.
    /// </summary>
    private BoundExpression Expression(Expression node) => Expression(node, applyUserConversion: true);

    /// <summary>
    /// Lowers one expression: placeholder substitution first, then a user-defined conversion if
    /// any, then constants from the facts, then the node kind, and finally runtime type checks and
    /// implicit integral conversions wrapped around the result.
    /// </summary>
    private BoundExpression Expression(Expression node, bool applyUserConversion)
    {
        _cancellation.ThrowIfCancellationRequested();
        // A Compound substitution bypasses all other lowering, including the type lookup, for the
        // replaced node.
        if (_expressionReplacements.TryGetValue(node, out var replacement)) return replacement;
        if (!_input.Facts.ExpressionTypes.TryGetValue(node, out var checkedType)) return Fail<BoundExpression>(node, "Checked expression type is missing.", "OBJOCS1002");
        var type = Type(checkedType, node);
        var point = Point(node);
        // A user-defined conversion becomes a generated shared call on its declaring type. For an
        // explicit cast the operand is the cast's single argument; otherwise it is the node
        // itself, lowered again with conversions turned off so the same conversion is not applied
        // twice.
        if (applyUserConversion && _input.Facts.UserDefinedConversions.TryGetValue(node, out var conversion))
        {
            var operand = node;
            if (conversion.IsExplicitCast)
            {
                if (node is not CallExpression { Arguments.Count: 1 } cast)
                    return Fail<BoundExpression>(node, "Checked conversion operand is missing.", "OBJOCS1002");
                operand = cast.Arguments[0];
            }
            return !_input.Facts.ClassRegistry.TryGetValue(conversion.DeclaringTypeName, out var conversionType)
                ? Fail<BoundExpression>(node, "Checked conversion target is missing.", "OBJOCS1002")
                : new BoundCall(BoundCallKind.GeneratedShared, conversion.ExactMethodName, conversion.DeclaringTypeName,
                    new BoundClassValue(conversion.DeclaringTypeName, point), ImmutableCollectionsMarshal.AsImmutableArray(new BoundExpression[] { Expression(operand, applyUserConversion: false) }), Type(conversionType, node), point);
        }
        // Member accesses that resolve to a constant become literals of the checked type.
        var constant = node is GetExpression field ? _input.Facts.ResolvedProperties.GetValueOrDefault(field)?.ConstantValue
            : _input.Facts.ResolvedPropertyBindings.GetValueOrDefault(node)?.ConstantValue;
        var bound = constant is not null ? new BoundLiteral(constant, type, point)
            : _input.Facts.CurrencyLiterals.TryGetValue(node, out var money) ? new BoundLiteral(money, BoundValueType.Currency, point)
            : _input.Facts.DurationConstants.TryGetValue(node, out var duration) ? new BoundLiteral(duration, BoundValueType.Duration, point)
            : node switch
            {
                LiteralExpression { Value: long or double or decimal or string } literal => new BoundLiteral(literal.Value, type, point),
                BooleanExpression boolean => new BoundLiteral(boolean.Value, BoundValueType.Boolean, point),
                NothingExpression => new BoundLiteral(null, BoundValueType.Nothing, point),
                AwaitExpression await => new BoundAwait(Expression(await.Operand), type, point),
                GroupingExpression grouping => Expression(grouping.Inner),
                VariableExpression => Read(node, type, point),
                InlineFunctionExpression lambda => InlineClosure(lambda, point),
                DotShorthandExpression shorthand => Shorthand(shorthand, type, point),
                AssignmentExpression { Name.Lexeme: "_" } assignment => new BoundDiscard(Expression(assignment.Value), point),
                AssignmentExpression assignment => Assign(assignment, type, point),
                CompoundAssignmentExpression compound => Compound(compound, type, point),
                AddressOfExpression { } address when _input.Facts.ResolvedGlobalAddresses.TryGetValue(address, out var global) => new BoundGlobalCallableRead(global, point),
                AddressOfExpression { } native when _input.Facts.ResolvedNativeGlobalAddresses.TryGetValue(native, out var nativeGlobal) => new BoundNativeCallableRead(nativeGlobal, point),
                AddressOfExpression { } address when _input.Facts.ResolvedMemberAddresses.TryGetValue(address, out var member)
                    => new BoundMemberCallableRead(address.Method is GetExpression get ? Expression(get.Object) : _hasReceiver ? Receiver(ContextReceiver(Type(_input.Facts.ClassRegistry[_currentClass!], node)), point) : new BoundClassValue(_currentClass!, point) { IsCurrentClassReceiver = true }, member, point),
                SetExpression assignment => Set(assignment, type, point),
                MeExpression => Receiver(ContextReceiver(type), point, true),
                SelfExpression or SuperExpression => Receiver(ContextReceiver(type), point),
                UnaryExpression unary when unary.Operator.Type is TokenType.Minus or TokenType.Not => new BoundUnary(unary.Operator.Type, Expression(unary.Operand), type, point),
                BinaryExpression binary => Binary(binary, type, point),
                LogicalExpression logical => Logical(logical, point),
                InterpolatedStringExpression interpolation => Interpolation(interpolation, point),
                ConditionalExpression choice => new BoundConditional(Expression(choice.Condition), Expression(choice.ThenBranch), Expression(choice.ElseBranch), type, point),
                CallExpression call => Call(call, type, point),
                NewExpression creation => New(creation, type, point),
                GetExpression property => Field(property, type, point),
                ArrayLiteralExpression array => new BoundArrayLiteral(array.Elements.Select(Expression).ToImmutableArray(),
                    _input.Facts.ContextualArrayTypes.TryGetValue(array, out var arrayType) ? Type(arrayType, node) : type, point),
                DictionaryLiteralExpression dictionary => new BoundDictionaryLiteral(dictionary.Entries.Select(entry => (Expression(entry.Key), Expression(entry.Value))).ToImmutableArray(),
                    _input.Facts.ContextualDictionaryTypes.TryGetValue(dictionary, out var dictionaryType) ? Type(dictionaryType, node) : type, point),
                IndexExpression index => Index(index, index.Object, index.Indices, null, type, point),
                IndexSetExpression index => Index(index, index.Object, index.Indices, index.Value, type, point),
                _ => Fail<BoundExpression>(node, node.GetType().Name + " is outside the internal C03 capability.")
            };
        // HasUncheckedType marks Object values whose checked type was Unknown.
        bound = bound with { HasUncheckedType = checkedType == TypeSymbol.Unknown && bound.Type == BoundValueType.Object };
        // On an unknown-typed value, a runtime check for Integer, Double or Decimal becomes an
        // integral widening; otherwise it becomes a runtime check typed with the runtime type when
        // the checked type was unknown, or the value's own type.
        if (_input.Facts.RuntimeTypeChecks.TryGetValue(node, out var runtimeType))
        {
            bound = checkedType == TypeSymbol.Unknown && runtimeType is "Integer" or "Double" or "Decimal"
                ? new BoundIntegralWidening(bound, runtimeType, point) :
                new BoundRuntimeTypeCheck(bound, runtimeType, point) { IsRuntimeTypeParameter = _methodTypeParameters.Contains(runtimeType), Type = checkedType == TypeSymbol.Unknown ? Type(TypeSymbol.FromBuiltInName(runtimeType), node) : bound.Type };
        }
        // Implicit casts are accepted only from integral types, and only when the target is a
        // widening, a fixed-width integral type, or Integer to Integer; Integer to Integer becomes
        // a widening node and the others a conversion.
        if (_input.Facts.ImplicitCasts.TryGetValue(node, out var target))
        {
            if (!type.IsIntegral || !IntegralTypes.CanWiden(type.Name, target) && !IntegralTypes.IsFixedWidth(target) && (type != BoundValueType.Integer || target != "Integer"))
                return Fail<BoundExpression>(node, "This implicit conversion requires later value lowering.");
            bound = type == BoundValueType.Integer && target == "Integer"
                ? new BoundIntegralWidening(bound, target, point) : new BoundConversion(bound, Type(TypeSymbol.FromBuiltInName(target), node), point);
        }
        // Recomputed because the wrappers above replace the node that carried the earlier flag.
        bound = bound with { HasUncheckedType = checkedType == TypeSymbol.Unknown && bound.Type == BoundValueType.Object };
        return bound;
    }

    /// <summary>
    /// Lowers a compound assignment from three checked parts: read, operation and write. The read
    /// is lowered once; the operation is lowered with the read replaced by a BoundCompoundRead
    /// placeholder, and the write with the operation replaced by a BoundCompoundResult placeholder,
    /// so neither part repeats the other. Each substitution is removed in finally even if lowering
    /// fails.
    /// </summary>
    private BoundExpression Compound(CompoundAssignmentExpression node, BoundValueType type, BoundSourcePoint point)
    {
        if (!_input.Facts.ResolvedCompoundAssignments.TryGetValue(node, out var parts)) return Fail<BoundExpression>(node, "Checked compound operations are missing.", "OBJOCS1002");
        var read = Expression(parts.Read);
        _expressionReplacements.Add(parts.Read, new BoundCompoundRead(read.Type, point) { HasUncheckedType = read.HasUncheckedType });
        BoundExpression operation, write;
        try { operation = Expression(parts.Operation); }
        finally { _expressionReplacements.Remove(parts.Read); }
        _expressionReplacements.Add(parts.Operation, new BoundCompoundResult(operation.Type, point) { HasUncheckedType = operation.HasUncheckedType });
        try { write = Expression(parts.Write); }
        finally { _expressionReplacements.Remove(parts.Operation); }
        return new BoundCompoundAssignment(read, operation, write, type, point);
    }

    /// <summary>
    /// IsA becomes a runtime type test against the checked target type; other operators must pass
    /// BoundValueSemantics for the operand and result types, otherwise lowering fails.
    /// </summary>
    private BoundExpression Binary(BinaryExpression node, BoundValueType type, BoundSourcePoint point)
    {
        if (node.Operator.Type == TokenType.IsA)
            return _input.Facts.ResolvedTypeNames.TryGetValue(node.Right, out var target)
                ? new BoundTypeTest(Expression(node.Left), target, point) { IsRuntimeTypeParameter = _methodTypeParameters.Contains(target) }
                : Fail<BoundExpression>(node, "Checked type-test target is missing.", "OBJOCS1002");
        var left = Expression(node.Left);
        var right = Expression(node.Right);
        return BoundValueSemantics.IsBinarySupported(node.Operator.Type, left.Type, right.Type, type)
            ? new BoundBinary(node.Operator.Type, left, right, type, point)
            : Fail<BoundExpression>(node, "This operator requires later class/operator lowering.");
    }

    /// <summary>
    /// Logical operators skip the operand-type check that Binary applies.
    /// </summary>
    private BoundExpression Logical(LogicalExpression node, BoundSourcePoint point)
    {
        var left = Expression(node.Left);
        var right = Expression(node.Right);
        return new BoundLogical(node.Operator.Type, left, right, point);
    }

    /// <summary>
    /// Concatenates the parts left to right starting from an empty string, so parts a and x give
    /// ("" + a) + x.
    /// </summary>
    private BoundExpression Interpolation(InterpolatedStringExpression node, BoundSourcePoint point)
    {
        BoundExpression result = new BoundLiteral(string.Empty, BoundValueType.String, point);
        foreach (var part in node.Parts)
            result = new BoundBinary(TokenType.Plus, result, Expression(part), BoundValueType.String, point);
        return result;
    }

    /// <summary>
    /// Chooses how a call is dispatched by testing facts in a fixed order: class construction,
    /// local callable, runtime super-constructor, cast, unresolved runtime and dynamic forms, and
    /// finally a resolved overload sorted into generated, native or introspection kinds. Each
    /// branch fixes the call kind, target name, declaring type and receiver.
    /// </summary>
    private BoundExpression Call(CallExpression node, BoundValueType type, BoundSourcePoint point)
    {
        if (_input.Facts.ResolvedClassConstructions.TryGetValue(node, out var construction)) return New(construction, type, point);
        // A callee naming a local Sub or Function becomes a call through the closure value in its
        // local, and LocalMethodId names the closure method by the id Closure assigned.
        var localCallable = node.Callee is VariableExpression { } callable &&
            _input.Facts.ResolvedVariables.GetValueOrDefault(callable)?.Declaration is Statement callableDeclaration &&
            _input.Facts.ResolvedCallableDeclarations.GetValueOrDefault(callableDeclaration) is { IsLocal: true } local
                ? local : null;
        if (localCallable is not null)
        {
            var symbol = Symbol(node.Callee);
            return new BoundCallableCall(new BoundRead(symbol, Point(node.Callee)),
                node.Arguments.Select((argument, index) => Argument(argument, index < localCallable.Descriptor.Parameters.Count && localCallable.Descriptor.Parameters[index].IsByRef)).ToImmutableArray(), type, point)
            {
                LocalMethodId = symbol.Id + "/closure",
                GenericTypeArguments = (_input.Facts.ResolvedCalls.GetValueOrDefault(node)?.GenericTypeArguments ?? _input.Facts.ResolvedExplicitCallTypeArguments.GetValueOrDefault(node) ?? Array.Empty<TypeSymbol>()).Select(argument => Type(argument, node)).ToImmutableArray()
            };
        }
        // A Super constructor call dispatched at run time to an exception type, Application,
        // CommandLineApplication or a native catalogue parent becomes a built-in constructor call
        // on the current instance.
        TypeSymbol? superCast = null;
        if (_input.Facts.ResolvedCalls.TryGetValue(node, out var superCall) && superCall.UsesRuntimeConstructorDispatch &&
            superCall.TargetKind == ResolvedCallTargetKind.SuperMethod && superCall.DeclaringTypeName is { } parent &&
            superCall.CallableName == "Constructor" && node.Callee is SuperExpression && _currentClass is not null &&
            (superCast = TypeSymbol.FromBuiltInName(parent)) is not null &&
            (superCast.Equals(TypeSymbol.Exception) || superCast.IsSubtypeOf(TypeSymbol.Exception) || parent is "Application" or "CommandLineApplication" || IsNativeCatalogueType(parent)))
            return new BoundCall(BoundCallKind.BuiltinConstructor, "Constructor", parent,
                Receiver(ContextReceiver(Type(_input.Facts.ClassRegistry[_currentClass], node)), point), node.Arguments.Select(Expression).ToImmutableArray(), type, point);
        // A cast must have exactly one argument and becomes a conversion to the checked type.
        if (_input.Facts.ResolvedCasts.TryGetValue(node, out var target))
            return node.Arguments.Count != 1 ? Fail<BoundExpression>(node, "Checked cast arity is inconsistent.", "OBJOCS1002")
                : new BoundConversion(Expression(node.Arguments[0]), type, point);
        // Without a selected overload, the call must match a runtime form below: a runtime global,
        // a runtime member, a listed native global, a member call on an Object or Unknown value,
        // or a call of an Object or Unknown callee value.
        if (!_input.Facts.ResolvedOverloads.TryGetValue(node, out var resolved))
        {
            if (_input.Facts.ResolvedRuntimeGlobalCalls.TryGetValue(node, out var global))
                return new BoundCall(BoundCallKind.SourceCallable, global.RuntimeName, null, new BoundGlobalCallableRead(global.RuntimeName, point), node.Arguments.Select((argument, index) => Argument(argument, index < global.ByRefParameters.Count && global.ByRefParameters[index])).ToImmutableArray(), type, point) { GenericTypeArguments = ExplicitCallTypes(node) };
            if (_input.Facts.ResolvedRuntimeMemberCalls.TryGetValue(node, out var member))
            {
                var declaringModule = _classes.GetValueOrDefault(member.DeclaringType)?.IsModule == true;
                // The receiver is the written object when there is one; otherwise a class value,
                // the module itself for module members or the current class for shared members;
                // otherwise the current instance.
                var memberReceiver = node.Callee is GetExpression memberCall ? Expression(memberCall.Object)
                    : member.IsShared || declaringModule ? new BoundClassValue(declaringModule ? member.DeclaringType : _currentClass ?? member.DeclaringType, point)
                    : Receiver(ContextReceiver(Type(_input.Facts.ClassRegistry[_currentClass!], node)), point);
                return new BoundCall(member.TargetKind == ResolvedCallTargetKind.SuperMethod ? BoundCallKind.RuntimeSuperMember : BoundCallKind.RuntimeMember, member.Name,
                    member.TargetKind == ResolvedCallTargetKind.SuperMethod ? _classes[_currentClass!].Parent : member.DeclaringType, memberReceiver,
                    node.Arguments.Select(Expression).ToImmutableArray(), type, point) { GenericTypeArguments = ExplicitCallTypes(node) };
            }
            if (_input.Facts.ResolvedRuntimeNativeGlobals.TryGetValue(node, out var native) &&
                native is "Print" or "Input" or "Chr" or "Asc" or "TypeOf" or "CurrentMethodName" or "HasMethod" or "HasProperty" or "GetProperty" or "SetProperty" or "Invoke")
                return new BoundCall(BoundCallKind.NativeGlobal, native, null, null, node.Arguments.Select(Expression).ToImmutableArray(), type, point);
            if (node.Callee is GetExpression { } runtimeMember && _input.Facts.ExpressionTypes.GetValueOrDefault(runtimeMember.Object) is { } targetType &&
                (targetType == TypeSymbol.Object || targetType == TypeSymbol.Unknown))
                return new BoundCall(BoundCallKind.Runtime, runtimeMember.Name.Lexeme, null, Expression(runtimeMember.Object), node.Arguments.Select(Expression).ToImmutableArray(), type, point) { GenericTypeArguments = ExplicitCallTypes(node) };
            if (_input.Facts.ExpressionTypes.GetValueOrDefault(node.Callee) is { } calleeType && (calleeType == TypeSymbol.Object || calleeType == TypeSymbol.Unknown))
                return new BoundCallableCall(Expression(node.Callee), node.Arguments.Select(Expression).ToImmutableArray(), type, point) { GenericTypeArguments = ExplicitCallTypes(node) };
            return Fail<BoundExpression>(node, "Checked overload selection is missing.", "OBJOCS1002");
        }
        // The flags below pick out built-ins that get special handling in the arity check, the
        // dispatch choice and the generic arguments.
        var signature = resolved.SelectedOverload;
        var consoleGlobal = resolved.TargetKind == ResolvedCallTargetKind.GlobalFunction && resolved.IsBuiltIn &&
            resolved.CallableName is "Print" or "Input";
        var nativeGlobal = resolved.TargetKind == ResolvedCallTargetKind.GlobalFunction && resolved.IsBuiltIn &&
            resolved.CallableName is "Print" or "Input" or "Chr" or "Asc" or "TypeOf" or "CurrentMethodName" or "HasMethod" or "HasProperty" or "GetProperty" or "SetProperty" or "Invoke" or "Localise";
        var grid = resolved.IsBuiltIn && resolved.DeclaringTypeName == "Array" && resolved.CallableName == "Grid";
        var resultFactory = grid || (resolved.IsBuiltIn && resolved.DeclaringTypeName == "Task" && resolved.CallableName == "FromResult");
        var reflectiveConstruction = resolved.IsBuiltIn && resolved.DeclaringTypeName == "TypeInfo" && resolved.CallableName == "CreateInstance";
        var reflectiveInvocation = resolved.IsBuiltIn && resolved.DeclaringTypeName == "MethodInfo" && resolved.CallableName == "Invoke";
        var databaseParameters = resolved.IsBuiltIn && (resolved.DeclaringTypeName == "Database" || CompiledNativeCatalogue.IsDatabaseProvider(resolved.DeclaringTypeName))
            && resolved.CallableName is "SelectSQL" or "ExecuteSQL" or "SelectSQLAsync" or "ExecuteSQLAsync";
        // The object before the dot of an extension call counts as a supplied argument, so
        // obj.M(1) against signature (self, x) supplies 2.
        var supplied = node.Arguments.Count + (resolved.IsExtensionMethod ? 1 : 0);
        // Fails for generic built-in calls except Array.Grid and Task members, for calls outside
        // the signature's arity range except Print and Input, and for built-in ParamArray
        // signatures other than the reflection, database and Invoke cases flagged above.
        if (!grid && resolved.DeclaringTypeName != "Task" && resolved.IsBuiltIn && (signature.TypeParameters.Count > 0 || node.TypeArguments?.Count > 0) ||
            !consoleGlobal && (supplied < signature.Parameters.Count(p => !p.IsOptional && !p.IsParamArray) ||
                supplied > signature.Parameters.Count && !signature.Parameters.Any(p => p.IsParamArray) ||
                signature.Parameters.Any(p => p.IsParamArray && resolved.IsBuiltIn && !reflectiveConstruction && !reflectiveInvocation && !databaseParameters && !(nativeGlobal && resolved.CallableName == "Invoke"))))
            return Fail<BoundExpression>(node, "This call requires later argument/dispatch lowering.");
        BoundExpression? receiver = null;
        var declaringType = resolved.IsExtensionMethod ? resolved.ExtensionDeclaringTypeName : resolved.DeclaringTypeName;
        string name;
        BoundCallKind kind;
        // A source callable found in _methods: instance calls take a written or implicit receiver,
        // Super calls keep the bound method id as name, other instance calls and shared type
        // members use the runtime name, and top-level callables keep the bound id for the
        // conversion further down.
        if (!resolved.IsBuiltIn && _methods.TryGetValue((declaringType?.ToUpperInvariant(), resolved.RuntimeName.ToUpperInvariant()), out var user))
        {
            name = user.BoundName; 
            var instance = declaringType is not null && !signature.IsShared && !_classes[declaringType].IsModule; kind = instance ? BoundCallKind.GeneratedInstance : BoundCallKind.GeneratedShared;
            if (instance)
            {
                receiver = node.Callee is GetExpression receiverCall ? ApplicationReceiver(Expression(receiverCall.Object)) : Receiver(ContextReceiver(Type(_input.Facts.ClassRegistry[_currentClass!], node)), point);
                if (node.Callee is SuperExpression || resolved.TargetKind == ResolvedCallTargetKind.SuperMethod) kind = BoundCallKind.GeneratedSuper;
                if (kind == BoundCallKind.GeneratedInstance) name = resolved.RuntimeName;
            }
            else if (declaringType is not null && !resolved.IsExtensionMethod)
            {
                kind = BoundCallKind.GeneratedShared;
                name = resolved.RuntimeName;
                receiver = node.Callee is GetExpression sharedCall ? Expression(sharedCall.Object) : new BoundClassValue(declaringType, point);
            }
        }
        else if (!resolved.IsBuiltIn && declaringType is not null && _classes.TryGetValue(declaringType, out var builtType) && (builtType.IsInterface || signature.IsAbstract))
        {
            // Interface and abstract members dispatch by runtime name on a written or implicit
            // receiver, since they have no registered body.
            kind = BoundCallKind.GeneratedInstance;
            name = resolved.RuntimeName;
            receiver = node.Callee is GetExpression abstractCall ? Expression(abstractCall.Object) : Receiver(ContextReceiver(Type(_input.Facts.ClassRegistry[_currentClass!], node)), point);
        }
        else if (!resolved.IsBuiltIn && node.Callee is GetExpression generic && _input.Facts.ExpressionTypes[generic.Object].IsTypeParameter && !signature.IsShared)
        {
            // A call through a value typed as a type parameter becomes an instance call on that
            // value; the constraint signature is attached at the end.
            kind = BoundCallKind.GeneratedInstance;
            name = resolved.RuntimeName;
            receiver = Expression(generic.Object);
        }
        else if (nativeGlobal)
        {
            kind = BoundCallKind.NativeGlobal;
            name = resolved.CallableName;
        }
        else if (resolved.IsBuiltIn && resolved.TargetKind == ResolvedCallTargetKind.SuperMethod && node.Callee is SuperExpression && _currentClass is not null)
        {
            // Built-in Super calls target the current class's parent, preferring the analyser's
            // exact method name.
            kind = BoundCallKind.SourceSuper;
            declaringType = _classes[_currentClass].Parent;
            name = _input.Facts.ResolvedCalls.TryGetValue(node, out var resolvedSuperCall) && !string.IsNullOrEmpty(resolvedSuperCall.ExactMethodName) ? resolvedSuperCall.ExactMethodName : resolved.CallableName;
            receiver = Receiver(ContextReceiver(Type(_input.Facts.ClassRegistry[_currentClass], node)), point);
        }
        else if (resolved.IsBuiltIn && resolved.DeclaringTypeName == "TypeInfo" && resolved.CallableName is "ForName" or "IsSubclassOf" or "HasInterface" or "CreateInstance" or "Method" or "Property" or "Field"
            || resolved.IsBuiltIn && resolved.DeclaringTypeName == "MethodInfo" && resolved.CallableName == "Invoke"
            || resolved.IsBuiltIn && resolved.DeclaringTypeName is "PropertyInfo" or "FieldInfo" && resolved.CallableName is "GetValue" or "SetValue")
        {
            // Reflection members of TypeInfo, MethodInfo, PropertyInfo and FieldInfo; instance
            // forms need a written receiver.
            kind = signature.IsShared ? BoundCallKind.NativeShared : BoundCallKind.NativeInstance;
            name = resolved.CallableName;
            if (!signature.IsShared && node.Callee is not GetExpression instance)
                return Fail<BoundExpression>(node, "A checked introspection instance call requires a receiver.", "OBJOCS1002");
            receiver = signature.IsShared ? null : Expression(((GetExpression)node.Callee).Object);
        }
        else if (resolved.IsBuiltIn && resolved.DeclaringTypeName == "System" && resolved.CallableName == "Quit")
        {
            kind = BoundCallKind.NativeShared;
            name = "Quit";
        }
        else if (resolved.IsBuiltIn && resolved.TargetKind == ResolvedCallTargetKind.Method &&
            (IsNativeCatalogueType(resolved.DeclaringTypeName) || resolved.DeclaringTypeName is "Integer" or "Integer32" or "UInteger32" or "Double" or "Object" or "Currency" or "Decimal" or "Duration" or "DateTime" or "Colour" or "Array" or "Dictionary" or "String" or "HashSet" or "Iterator" or "Comparable" or "CriticalSection" or "Task" or "CancellationToken" or "CancellationTokenSource" or "Semaphore"))
        {
            // Methods of native catalogue types and of the listed built-in types; instance forms
            // need a written receiver, and shared ones get a receiver just below.
            kind = signature.IsShared ? BoundCallKind.NativeShared : BoundCallKind.NativeInstance;
            name = _input.Facts.ResolvedCalls.TryGetValue(node, out var resolvedCall) && !string.IsNullOrEmpty(resolvedCall.ExactMethodName) ? resolvedCall.ExactMethodName : resolved.CallableName;
            if (!signature.IsShared && node.Callee is not GetExpression native) return Fail<BoundExpression>(node, "A checked native instance call requires an explicit receiver.");
            receiver = signature.IsShared ? null : Expression(((GetExpression)node.Callee).Object);
        }
        else return Fail<BoundExpression>(node, "This callable is outside the internal C03 native/generated catalogue.");
        // Every NativeShared call gets a receiver: the written object, or the declaring type's
        // class value.
        if (kind == BoundCallKind.NativeShared) receiver = node.Callee is GetExpression nativeShared ? Expression(nativeShared.Object) : new BoundClassValue(declaringType!, point);
        var arguments = ImmutableArray.CreateBuilder<BoundExpression>();
        // For extension methods the object before the dot becomes argument 0, and later argument
        // positions shift by one when matched against ByRef parameters.
        if (resolved.IsExtensionMethod)
        {
            if (node.Callee is not GetExpression extensionCall) return Fail<BoundExpression>(node, "Checked extension receiver is missing.", "OBJOCS1002");
            arguments.Add(Argument(extensionCall.Object, signature.Parameters[0].IsByRef));
        }
        arguments.AddRange(node.Arguments.Select((argument, index) => Argument(argument, index + (resolved.IsExtensionMethod ? 1 : 0) < signature.Parameters.Count && signature.Parameters[index + (resolved.IsExtensionMethod ? 1 : 0)].IsByRef)));
        // When the analyser synthesized a default for an array resize, it is appended as an extra
        // argument: type parameters, array types and enums pass their class value and switch the
        // name to $ResizeDefault, Number passes 0, and other types pass their default value.
        var defaultResizeType = _input.Facts.ResolvedCalls.GetValueOrDefault(node)?.SynthesizedArrayResizeDefaultType;
        if (defaultResizeType is not null)
        {
            if (defaultResizeType.IsTypeParameter || defaultResizeType.IsArray || _input.Facts.EnumValues.ContainsKey(defaultResizeType.Name))
            {
                name = "$ResizeDefault";
                arguments.Add(new BoundClassValue(defaultResizeType.Name, point) { IsRuntimeTypeParameter = defaultResizeType.IsTypeParameter });
            }
            else
                arguments.Add(defaultResizeType == TypeSymbol.Number ? new BoundLiteral(0L, BoundValueType.Number, point) : Default(Type(defaultResizeType, node), point));
        }
        string? sourceSignature = null;
        // A generated shared call with no declaring type is a top-level source callable: the bound
        // id becomes SourceSignatureId, and the call goes through the runtime callable name, or
        // the source name when none was recorded.
        if (kind == BoundCallKind.GeneratedShared && declaringType is null)
        {
            sourceSignature = name;
            var method = _input.Facts.ResolvedCalls.GetValueOrDefault(node)?.RuntimeCallableName;
            name = string.IsNullOrEmpty(method) ? resolved.CallableName : method!;
            kind = BoundCallKind.SourceCallable;
            receiver = new BoundGlobalCallableRead(name, point);
        }
        // Result factories drop generic arguments. A constraint signature, describing the selected
        // parameters and return type, is attached only to generated instance calls on a
        // type-parameter receiver.
        return new BoundCall(kind, name, declaringType, receiver, arguments.ToImmutable(), type, point)
        {
            SourceSignatureId = sourceSignature,
            SourceArgumentsAreExact = sourceSignature is not null && _input.Facts.ResolvedCalls.GetValueOrDefault(node)?.CanLowerArguments == true,
            GenericTypeArguments = resultFactory ? ImmutableArray<BoundValueType>.Empty : _input.Facts.ResolvedCalls.GetValueOrDefault(node)?.GenericTypeArguments.Select(t => Type(t, node)).ToImmutableArray() ?? ImmutableArray<BoundValueType>.Empty,
            ConstraintSignature = kind == BoundCallKind.GeneratedInstance && receiver?.Type.IsTypeParameter == true
                ? new(type, signature.Parameters.Select(p => new BoundCallParameter(Type(p.Type, node), p.IsByRef, p.IsOptional, p.IsParamArray)).ToImmutableArray())
                : null
        };
    }

    /// <summary>
    /// Resolves a name to storage: an active catch variable first, then the declaring node or
    /// parameter in _symbols, then globals; the result passes through CaptureStorage so enclosing
    /// closures record the capture. Anything else fails.
    /// </summary>
    private BoundSymbol Symbol(Expression node)
    {
        if (_input.Facts.ResolvedVariables.TryGetValue(node, out var variable) && variable.Catch is { } catchBinding &&
            _catchSymbols.TryGetValue((catchBinding.Owner, catchBinding.Index), out var caught)) return CaptureStorage(caught);
        if (_input.Facts.ResolvedVariables.TryGetValue(node, out var resolved) &&
            ((resolved.Declaration ?? (object?)resolved.Parameter) is { } declaration) &&
            (_symbols.TryGetValue(declaration, out var symbol) || _globals.TryGetValue(declaration, out symbol))) return CaptureStorage(symbol);
        return Fail<BoundSymbol>(node, "The checked name does not identify local, global, captured or member storage.");
    }

    /// <summary>
    /// Picks the construction form from the checked type: type parameters, arrays, dictionaries and
    /// native value types first, then native catalogue types, then source classes, classes with
    /// native or exception bases, and finally the analyser's constructor record.
    /// </summary>
    private BoundExpression New(NewExpression node, BoundValueType type, BoundSourcePoint point)
    {
        if (type.IsTypeParameter) return new BoundNew(type.Name, node.Arguments.Select(Expression).ToImmutableArray(), type, point) { ConstructorName = "Constructor" };
        // An array construction takes no arguments for an empty array, or one or two arguments
        // passed to BoundArrayCreate, the second being optional.
        if (type.IsArray && node.Arguments.Count == 0) return new BoundArrayLiteral(ImmutableArray<BoundExpression>.Empty, type, point);
        if (type.IsArray && node.Arguments.Count is 1 or 2) return new BoundArrayCreate(Expression(node.Arguments[0]), node.Arguments.Count == 2 ? Expression(node.Arguments[1]) : null, type, point);
        if (type.IsDictionary && node.Arguments.Count == 0) return new BoundDictionaryLiteral(ImmutableArray<(BoundExpression, BoundExpression)>.Empty, type, point);
        // A one-argument dictionary construction calls the native shared Constructor on
        // Dictionary.
        if (type.IsDictionary && node.Arguments.Count == 1) return new BoundCall(BoundCallKind.NativeShared, "Constructor", "Dictionary", new BoundClassValue("Dictionary", point), node.Arguments.Select(Expression).ToImmutableArray(), type, point);
        // Currency, Decimal and DateTime need the resolved type name to match; DateTime uses
        // FromComponents and the others Constructor.
        if (type == BoundValueType.Currency || type == BoundValueType.Decimal || type == BoundValueType.DateTime)
            return !_input.Facts.ResolvedTypeNames.TryGetValue(node, out var target) || target != type.Name ? Fail<BoundExpression>(node, "Checked native value constructor type is missing.", "OBJOCS1002") : new BoundCall(BoundCallKind.NativeShared, type == BoundValueType.DateTime ? "FromComponents" : "Constructor", type.Name, new BoundClassValue(type.Name, point), node.Arguments.Select(Expression).ToImmutableArray(), type, point);
        if (IsNativeCatalogueType(type.Name) || type.IsHashSet || type.Name is "CriticalSection" or "CancellationTokenSource" or "Semaphore")
        {
            // A type with only a default constructor and no arguments skips the overload checks;
            // otherwise the resolved built-in overload must belong to this type, match the
            // argument count exactly and have no ByRef or ParamArray parameters. Plugin types use
            // the overload's runtime name as constructor name.
            if (CompiledNativeCatalogue.HasDefaultOnlyConstructor(type.Name) && node.Arguments.Count == 0 &&
                _input.Facts.ResolvedTypeNames.TryGetValue(node, out var target) && target == type.Name) return new BoundNew(type.Name, ImmutableArray<BoundExpression>.Empty, type, point) { ConstructorName = "Constructor", IsNativeConstructor = true };
            if (!_input.Facts.ResolvedConstructorOverloads.TryGetValue(node, out var constructor) || !constructor.IsBuiltIn ||
                constructor.DeclaringTypeName != type.Name || constructor.SelectedOverload.Parameters.Count != node.Arguments.Count ||
                constructor.SelectedOverload.Parameters.Any(p => p.IsByRef || p.IsParamArray))
                return Fail<BoundExpression>(node, "Checked native constructor selection is missing.", "OBJOCS1002");
            return new BoundNew(type.Name, node.Arguments.Select(Expression).ToImmutableArray(), type, point) { ConstructorName = _input.Facts.BuiltInApiCatalog.PluginSurface?.IsPluginType(type.Name) == true ? constructor.RuntimeName : "Constructor",
                IsNativeConstructor = true };
        }
        if (node.TypeArguments?.Count > 0 && !type.IsClass) return Fail<BoundExpression>(node, "Generic construction requires later lowering.");
        // Source constructors pass an argument ByRef where the selected overload's parameter is
        // ByRef, and use the overload's runtime name.
        if (_input.Facts.ResolvedConstructorOverloads.TryGetValue(node, out var ordinary) && !ordinary.IsBuiltIn)
            return new BoundNew(type.Name, node.Arguments.Select((argument, index) => Argument(argument, index < ordinary.SelectedOverload.Parameters.Count && ordinary.SelectedOverload.Parameters[index].IsByRef)).ToImmutableArray(), type, point) { ConstructorName = ordinary.RuntimeName };
        // A source class whose selected constructor is a native catalogue constructor records that
        // type in RuntimeConstructorBase.
        if (ordinary?.IsBuiltIn == true && type.IsClass && IsNativeCatalogueType(ordinary.DeclaringTypeName))
            return ordinary.SelectedOverload.Parameters.Any(parameter => parameter.IsByRef || parameter.IsParamArray) ? Fail<BoundExpression>(node, "Inherited native constructor requires its checked argument adaptation.") :
                new BoundNew(type.Name, node.Arguments.Select(Expression).ToImmutableArray(), type, point) { ConstructorName = "Constructor", RuntimeConstructorBase = ordinary.DeclaringTypeName };
        TypeSymbol? builtInType = null;
        if (ordinary?.IsBuiltIn == true && (builtInType = TypeSymbol.FromBuiltInName(type.Name)) is not null &&
            (builtInType.Equals(TypeSymbol.Exception) || builtInType.IsSubtypeOf(TypeSymbol.Exception) || type.Name is "Application" or "CommandLineApplication"))
            return new BoundNew(type.Name, node.Arguments.Select(Expression).ToImmutableArray(), type, point) { ConstructorName = ordinary.RuntimeName };
        // Fallback for classes: the constructor record may be absent, in which case the name is
        // Constructor and no runtime base is set.
        var construction = _input.Facts.ResolvedConstructors.GetValueOrDefault(node);
        if (construction is null && !type.IsClass) return Fail<BoundExpression>(node, "Checked constructor selection is missing.", "OBJOCS1002");
        if (construction is not null && construction.CanLowerArguments == false && !construction.UsesRuntimeConstructorDispatch) return Fail<BoundExpression>(node, "This constructor requires later argument lowering.");
        var newNode = new BoundNew(type.Name, node.Arguments.Select(Expression).ToImmutableArray(), type, point) { ConstructorName = string.IsNullOrEmpty(construction?.ExactMethodName) ? "Constructor" : construction!.ExactMethodName! };
        // RuntimeConstructorBase is set only for runtime-dispatched constructions whose declaring
        // type is an exception, Application, CommandLineApplication or a native catalogue type.
        newNode.RuntimeConstructorBase = construction?.UsesRuntimeConstructorDispatch == true &&
            construction.DeclaringTypeName is { } constructionParent &&
            (TypeSymbol.FromBuiltInName(constructionParent) is { } constructionType &&
                (constructionType.Equals(TypeSymbol.Exception) || constructionType.IsSubtypeOf(TypeSymbol.Exception) || constructionParent is "Application" or "CommandLineApplication") ||
                IsNativeCatalogueType(constructionParent))
            ? constructionParent : null;
        return newNode;
    }

    /// <summary>
    /// Lowers a bare name read in priority order: a property of the current type, an implicit
    /// native member of the current class, a module member, shared data, a generic parameter used
    /// as a value, a type name, and finally local or global storage through Symbol.
    /// </summary>
    private BoundExpression Read(Expression node, BoundValueType type, BoundSourcePoint point)
    {
        if (_input.Facts.ResolvedPropertyBindings.TryGetValue(node, out var resolved))
            return PropertyRead(resolved, PropertyReceiver(resolved, null, point, node), type, point, node);
        if (_input.Facts.ImplicitNativeProperties.Contains(node) && node is VariableExpression variable)
        {
            var nativeReceiver = _input.Facts.ClassRegistry[_currentClass!];
            return ExceptionFieldRead(nativeReceiver, Receiver(ContextReceiver(Type(nativeReceiver, node)), point), variable.Name.Lexeme, type, point, node);
        }
        if (_input.Facts.ResolvedModuleMembers.TryGetValue(node, out var member))
            return PropertyRead(ModuleProperty(member, node), new BoundClassValue(member.DeclaringModuleName, point), type, point, node);
        var sharedVariable = SharedVariable(node);
        if (sharedVariable is not null)
            return new BoundSharedRead(new BoundClassValue(sharedVariable.DeclaringTypeName, point),
                sharedVariable.DeclaringTypeName, sharedVariable.Descriptor.Name, type, point);
        // A name typed as a generic parameter of the current body that does not resolve to a
        // variable is the type itself, read at run time.
        return type.IsTypeParameter && _methodTypeParameters.Contains(type.Name) &&
            !_input.Facts.ResolvedVariables.ContainsKey(node) ? new BoundClassValue(type.Name, point) { IsRuntimeTypeParameter = true } :
            _input.Facts.ResolvedTypeNames.TryGetValue(node, out var typeName) ? new BoundClassValue(typeName, point) :
            new BoundRead(Symbol(node), point);
    }

    /// <summary>
    /// A ByRef argument must be a plain variable that lowers to a storage read, and local constants
    /// are refused; the read is wrapped in BoundReferenceArgument, and a property read also carries
    /// the property's setter runtime name.
    /// </summary>
    private BoundExpression Argument(Expression node, bool byRef)
    {
        if (!byRef) return Expression(node);
        if (node is not VariableExpression) return Fail<BoundExpression>(node, "ByRef argument must be a variable.");
        var value = Expression(node);
        if (value is BoundRead { Symbol.IsReadonly: true }) return Fail<BoundExpression>(node, "Cannot pass a constant ByRef.");
        // Only local, shared, property and field reads count as storage here; anything else fails
        // with OBJOCS1002.
        if (value is not (BoundRead or BoundSharedRead or BoundPropertyRead or BoundFieldRead)) return Fail<BoundExpression>(node, "Checked ByRef variable storage is missing.", "OBJOCS1002");
        return new BoundReferenceArgument(value, Point(node))
        {
            SetterRuntimeName = value is BoundPropertyRead property ? _classes[property.DeclaringType].Properties.First(p => p.Name.Equals(property.Name, StringComparison.OrdinalIgnoreCase)).SetterRuntimeName : null
        };
    }

    private ImmutableArray<BoundValueType> ExplicitCallTypes(CallExpression node)
    {
        return (_input.Facts.ResolvedExplicitCallTypeArguments.GetValueOrDefault(node) ?? Array.Empty<TypeSymbol>())
            .Select(argument => Type(argument, node)).ToImmutableArray();
    }

    /// <summary>
    /// Targets are tried in the same order as Read: property, module member, shared data, then
    /// storage through Symbol.
    /// </summary>
    private BoundExpression Assign(AssignmentExpression node, BoundValueType type, BoundSourcePoint point)
    {
        if (_input.Facts.ResolvedPropertyBindings.TryGetValue(node, out var property))
            return PropertyWrite(property, PropertyReceiver(property, null, point, node), Expression(node.Value), point, node);
        if (_input.Facts.ResolvedModuleMembers.TryGetValue(node, out var member))
            return PropertyWrite(ModuleProperty(member, node), new BoundClassValue(member.DeclaringModuleName, point), Expression(node.Value), point, node);
        var sharedVariable = SharedVariable(node);
        if (sharedVariable is not null)
            return new BoundSharedAssign(new BoundClassValue(sharedVariable.DeclaringTypeName, point),
                sharedVariable.DeclaringTypeName, sharedVariable.Descriptor.Name, Expression(node.Value), point);
        return new BoundAssign(Symbol(node), Expression(node.Value), point);
    }

    /// <summary>
    /// Shared data reached by a plain name: the variable's declaring statement is looked up among
    /// the shared-data declarations.
    /// </summary>
    private ResolvedSharedDataDeclaration? SharedVariable(Expression node)
        => _input.Facts.ResolvedVariables.TryGetValue(node, out var variable) && variable.Declaration is Statement declaration ?
            _input.Facts.ResolvedSharedDataDeclarations.GetValueOrDefault(declaration) : null;

    /// <summary>
    /// Member writes without a property binding are accepted for writable properties of native
    /// catalogue types and for receivers typed Object or Unknown; otherwise lowering fails.
    /// </summary>
    private BoundExpression Set(SetExpression node, BoundValueType type, BoundSourcePoint point)
    {
        if (!_input.Facts.ResolvedPropertyBindings.TryGetValue(node, out var property))
            return _input.Facts.ExpressionTypes.GetValueOrDefault(node.Object) is { } receiverType &&
                IsNativeCatalogueType(receiverType.Name) &&
                _input.Facts.BuiltInApiCatalog.GetMember(receiverType.Name, node.Name.Lexeme) is { Kind: MemberDescriptorKind.Property, IsReadonly: false }
                ? new BoundFieldAssign(Expression(node.Object), node.Name.Lexeme, Expression(node.Value), point)
                : _input.Facts.ExpressionTypes.GetValueOrDefault(node.Object) is { } dynamic && (dynamic == TypeSymbol.Object || dynamic == TypeSymbol.Unknown)
                ? new BoundDynamicPropertyAssign(Expression(node.Object), node.Name.Lexeme, Expression(node.Value), point)
                : Fail<BoundExpression>(node, "Checked property write target is missing.", "OBJOCS1002");
        return PropertyWrite(property, PropertyReceiver(property, node.Object, point, node), Expression(node.Value), point, node);
    }

    /// <summary>
    /// Shared data comes first; otherwise a source getter runtime name is required, and built-in
    /// properties always fail here.
    /// </summary>
    private BoundExpression PropertyRead(ResolvedPropertyAccessInfo property, BoundExpression receiver, BoundValueType type, BoundSourcePoint point, AstNode node) => SharedData(property) is { } _
        ? new BoundSharedRead(receiver, property.DeclaringTypeName, property.Name, type, point)
        : property.IsBuiltIn || string.IsNullOrEmpty(property.GetterRuntimeName)
            ? Fail<BoundExpression>(node, "Checked source getter identity is missing.", "OBJOCS1002")
            : new BoundPropertyRead(receiver, property.DeclaringTypeName, property.Name, property.GetterRuntimeName, type, point);

    /// <summary>
    /// Shared-data writes refuse read-only entries; built-in properties of native catalogue types
    /// become field assignments; source properties need a setter runtime name.
    /// </summary>
    private BoundExpression PropertyWrite(ResolvedPropertyAccessInfo property, BoundExpression receiver, BoundExpression value, BoundSourcePoint point, AstNode node)
    {
        var shared = SharedData(property);
        if (shared is not null)
            return shared.IsReadonly ? Fail<BoundExpression>(node, "Checked constant cannot be assigned.", "OBJOCS1002") :
                new BoundSharedAssign(receiver, property.DeclaringTypeName, property.Name, value, point);
        return property.IsBuiltIn && IsNativeCatalogueType(property.DeclaringTypeName)
            ? new BoundFieldAssign(receiver, property.Name, value, point)
            : property.IsBuiltIn || string.IsNullOrEmpty(property.SetterRuntimeName)
                ? Fail<BoundExpression>(node, "Checked source setter identity is missing.", "OBJOCS1002")
                : new BoundPropertyAssign(receiver, property.DeclaringTypeName, property.Name, property.SetterRuntimeName, value, point);
    }

    /// <summary>
    /// Matches the name case-insensitively against the declaring class's shared data; null when the
    /// class or the entry is absent.
    /// </summary>
    private BoundSharedData? SharedData(ResolvedPropertyAccessInfo property) => _classes.GetValueOrDefault(property.DeclaringTypeName)?.SharedData.FirstOrDefault(data => data.Name.Equals(property.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Shared properties use a class value: the written receiver's resolved type name, or the
    /// current class when none is written, falling back to the declaring type. Instance properties
    /// use the written receiver or the implicit current instance.
    /// </summary>
    private BoundExpression PropertyReceiver(ResolvedPropertyAccessInfo property, Expression? receiver, BoundSourcePoint point, AstNode node)
    {
        if (property.IsShared)
        {
            var type = receiver is null ? _currentClass : _input.Facts.ResolvedTypeNames.GetValueOrDefault(receiver);
            return new BoundClassValue(type ?? property.DeclaringTypeName, point);
        }
        return receiver is null ? Receiver(ContextReceiver(Type(_input.Facts.ClassRegistry[_currentClass!], node)), point) : ApplicationReceiver(Expression(receiver));
    }

    /// <summary>
    /// A class value named App, compared case-insensitively, whose registered type is assignable to
    /// Application is replaced by the application instance; any other receiver passes through.
    /// </summary>
    private BoundExpression ApplicationReceiver(BoundExpression receiver)
        => receiver is BoundClassValue { ClassName: var className } && className.Equals("App", StringComparison.OrdinalIgnoreCase) && _input.Facts.ClassRegistry[className].IsAssignableTo(TypeSymbol.Application)
            ? new BoundApplicationInstance(receiver.Source) : receiver;

    /// <summary>
    /// Builds access info for a module member: shared data gives a non-computed entry without
    /// accessor names, a property declaration gives one carrying its getter and setter names, and
    /// anything else fails.
    /// </summary>
    private ResolvedPropertyAccessInfo ModuleProperty(ResolvedModuleMemberInfo member, AstNode node)
    {
        var declaration = _input.Facts.ResolvedPropertyDeclarations.Values.FirstOrDefault(p => p.DeclaringTypeName == member.DeclaringModuleName && string.Equals(p.Descriptor.Name, member.MemberName, StringComparison.OrdinalIgnoreCase));
        if (_input.Facts.ResolvedSharedDataDeclarations.Values.Any(d => d.DeclaringTypeName == member.DeclaringModuleName && d.Descriptor.Name.Equals(member.MemberName, StringComparison.OrdinalIgnoreCase)))
            return new(member.DeclaringModuleName, member.MemberName, true, false, false);
        if (declaration is null) return Fail<ResolvedPropertyAccessInfo>(node, "Module variables/constants require declaration initialisation lowering.");
        return new(member.DeclaringModuleName, member.MemberName, true, false, declaration.Descriptor.IsComputed)
        { GetterRuntimeName = declaration.GetterRuntimeName, SetterRuntimeName = declaration.SetterRuntimeName };
    }

    /// <summary>
    /// Lowers a member read in priority order: enum members as literals, built-in properties of
    /// native and listed types, source properties, reflection properties of the info types, type
    /// names, dynamic reads on Object or Unknown values, and last a field read.
    /// </summary>
    private BoundExpression Field(GetExpression node, BoundValueType type, BoundSourcePoint point)
    {
        if (_input.Facts.ResolvedEnumMemberValues.TryGetValue(node, out var enumerator))
            return new BoundLiteral(enumerator, type, point);
        // Shared native properties are read without a receiver expression.
        if (_input.Facts.ResolvedProperties.TryGetValue(node, out var native) && native.IsBuiltIn && (IsNativeCatalogueType(native.DeclaringTypeName) || native.DeclaringTypeName is "Integer" or "Integer32" or "UInteger32" or "Double" or "Currency" or "Decimal" or "Duration" or "DateTime" or "Colour" or "Array" or "Dictionary" or "String" or "HashSet" or "Iterator" or "KeyValuePair" or "Task" or "CancellationToken" or "CancellationTokenSource" or "Semaphore" or "LLMException"))
            return new BoundNativeProperty(native.DeclaringTypeName, native.Name, native.IsShared ? null : Expression(node.Object), type, point);
        if (_input.Facts.ResolvedProperties.TryGetValue(node, out var property) && !property.IsBuiltIn)
            return PropertyRead(property, PropertyReceiver(property, node.Object, point, node), type, point, node);
        if (_input.Facts.ResolvedProperties.TryGetValue(node, out var typeIntrospection) && typeIntrospection.IsBuiltIn &&
            ((typeIntrospection.DeclaringTypeName == "TypeInfo" && typeIntrospection.Name is "Name" or "FullName" or "Superclass" or "IsAbstract" or "IsEnum" or "IsInterface" or "IsModule" or "IsPrimitive" or "Interfaces" or "DeclaredInterfaces" or "Methods" or "DeclaredMethods" or "Constructors" or "Properties" or "DeclaredProperties" or "Fields" or "DeclaredFields" or "Events") ||
            (typeIntrospection.DeclaringTypeName == "MethodInfo" && typeIntrospection.Name is "Name" or "IsShared" or "IsAbstract" or "IsAsync" or "ReturnType" or "DeclaringType" or "Parameters") ||
            (typeIntrospection.DeclaringTypeName == "ParameterInfo" && typeIntrospection.Name is "Name" or "ParameterType" or "IsOptional" or "IsParamArray" or "IsByRef" or "Position") ||
            (typeIntrospection.DeclaringTypeName == "PropertyInfo" && typeIntrospection.Name is "Name" or "PropertyType" or "CanRead" or "CanWrite" or "IsShared" or "DeclaringType") ||
            (typeIntrospection.DeclaringTypeName == "FieldInfo" && typeIntrospection.Name is "Name" or "FieldType" or "IsShared" or "DeclaringType" or "DefaultValue")))
            return new BoundNativeProperty(typeIntrospection.DeclaringTypeName, typeIntrospection.Name, Expression(node.Object), type, point);
        if (_input.Facts.ResolvedTypeNames.TryGetValue(node, out var typeName))
            return new BoundClassValue(typeName, point);
        // The object's checked type decides between a dynamic read and a field read.
        var value = Expression(node.Object); var valueType = _input.Facts.ExpressionTypes[node.Object];
        return valueType == TypeSymbol.Object || valueType == TypeSymbol.Unknown ? new BoundDynamicPropertyRead(value, node.Name.Lexeme, type, point)
            : ExceptionFieldRead(valueType, value, node.Name.Lexeme, type, point, node);
    }

    /// <summary>
    /// StackFrame's Name, FileName and LineNumber and a listed set of exception members, compared
    /// upper-cased, are read as fields; other members of exception types fail. Receivers of any
    /// other type are read as fields.
    /// </summary>
    private BoundExpression ExceptionFieldRead(TypeSymbol checkedReceiver, BoundExpression receiver, string name, BoundValueType type, BoundSourcePoint point, AstNode node)
    {
        if (checkedReceiver.Name == "StackFrame" && name.ToUpperInvariant() is "NAME" or "FILENAME" or "LINENUMBER")
            return new BoundFieldRead(receiver, name, type, point);
        if ((checkedReceiver.Equals(TypeSymbol.Exception) || checkedReceiver.IsSubtypeOf(TypeSymbol.Exception)) &&
            name.ToUpperInvariant() is not ("MESSAGE" or "STACKFRAMES" or "CODE" or "URL" or "EXITCODE" or "WORKERNAME" or "PROCESSID" or "JOBID" or "ATTEMPT" or "REMOTEEXCEPTIONTYPE" or "ERRORCODE" or "ISCONNECTIONFAILURE" or "PROVIDERCODE" or "QUERY" or "INNEREXCEPTIONS"))
            return Fail<BoundExpression>(node, "This property requires later member lowering.");
        return new BoundFieldRead(receiver, name, type, point);
    }

    /// <summary>
    /// Dot shorthand resolves to an enum member literal, a native read without receiver for
    /// built-in Colour, Currency, Decimal, Duration, DateTime and String properties, or a property
    /// read on the declaring type's class value.
    /// </summary>
    private BoundExpression Shorthand(DotShorthandExpression node, BoundValueType type, BoundSourcePoint point)
    {
        if (_input.Facts.ResolvedEnumShorthandValues.TryGetValue(node, out var enumerator))
            return new BoundLiteral(enumerator, type, point);
        if (!_input.Facts.ResolvedPropertyBindings.TryGetValue(node, out var property))
            return Fail<BoundExpression>(node, "Checked shorthand target is missing.", "OBJOCS1002");
        return property.IsBuiltIn && property.DeclaringTypeName is "Colour" or "Currency" or "Decimal" or "Duration" or "DateTime" or "String"
            ? new BoundNativeProperty(property.DeclaringTypeName, property.Name, null, type, point)
            : PropertyRead(property, new BoundClassValue(property.DeclaringTypeName, point), type, point, node);
    }

    /// <summary>
    /// Inside a generic class, the bare current class type gets its own type parameters as
    /// arguments: within Box(Of T), a receiver typed Box becomes Box with argument T marked as a
    /// type parameter. Other types pass through.
    /// </summary>
    private BoundValueType ContextReceiver(BoundValueType type) => type.Name == _currentClass &&
        type.TypeArguments.IsEmpty && _classes.TryGetValue(type.Name, out var declared) && !declared.TypeParameters.IsEmpty
            ? type with { TypeArguments = declared.TypeParameters.Select(name => new BoundValueType(name) { IsTypeParameter = true }).ToImmutableArray() } : type;

    /// <summary>
    /// Maps a checked type to a bound value type: Unknown becomes Object, source and plugin types
    /// other than enums are classes, and element, key, value and type arguments are mapped
    /// recursively. The result must be primitive, a reference, Void or Nothing, otherwise lowering
    /// fails.
    /// </summary>
    private BoundValueType Type(TypeSymbol type, AstNode node)
    {
        if (type == TypeSymbol.Unknown) return BoundValueType.Object;
        var bound = new BoundValueType(type.Name) { IsTypeParameter = type.IsTypeParameter, IsClass = !type.IsTypeParameter && (_input.Facts.ResolvedTypeDeclarations.Values.Contains(type.Name, StringComparer.OrdinalIgnoreCase) || _input.Facts.BuiltInApiCatalog.PluginSurface?.IsPluginType(type.Name) == true) && !_input.Facts.EnumValues.ContainsKey(type.Name) };
        // Type arguments are kept only for class types.
        if (bound.IsClass && type.TypeArguments is { Count: > 0 } arguments) bound = bound with { TypeArguments = arguments.Select(argument => Type(argument, node)).ToImmutableArray() };
        if (type.IsArray && type.ArrayElementType is { } element) bound = bound with { ElementType = Type(element, node) };
        if (type.IsHashSet && type.HashSetElementType is { } member) bound = bound with { ElementType = Type(member, node) };
        if (type.IsDictionary && type.DictionaryKeyType is { } key && type.DictionaryValueType is { } value) bound = bound with { KeyType = Type(key, node), ValueType = Type(value, node) };
        if (type.IsKeyValuePair && type.KeyValuePairKeyType is { } pairKey && type.KeyValuePairValueType is { } pairValue) bound = bound with { KeyType = Type(pairKey, node), ValueType = Type(pairValue, node) };
        // Enums record their first value as default; HasEnumDefault is set only for enums known
        // both to the built-in catalogue and to the built-in enum registry.
        if (_input.Facts.EnumValues.TryGetValue(type.Name, out var enumeration))
            bound = bound with { IsEnum = true, EnumDefault = enumeration.Values.FirstOrDefault(), HasEnumDefault = _input.Facts.BuiltInApiCatalog.ContainsType(type.Name) && BuiltInEnumRegistry.TryGetMembers(type.Name, out _) };
        return bound.IsPrimitive || bound.IsReference || bound == BoundValueType.Void || bound == BoundValueType.Nothing ? bound :
            Fail<BoundValueType>(node, $"Type '{type}' is outside the internal C03 capability.");
    }

    /// <summary>
    /// Array types default to an empty array literal; other types use BoundLiteral.Default.
    /// </summary>
    private static BoundExpression Default(BoundValueType type, BoundSourcePoint point) => type.IsArray ? new BoundArrayLiteral(ImmutableArray<BoundExpression>.Empty, type, point) : BoundLiteral.Default(type, point);

    /// <summary>
    /// Index reads and writes accept array, dictionary, Object, class, type-parameter and
    /// MemoryBlock receivers. An argument is ByRef where the resolved indexer's parameter at that
    /// position is ByRef, and the assigned value takes the position after the last index.
    /// </summary>
    private BoundExpression Index(Expression node, Expression receiver, IReadOnlyList<Expression> indices, Expression? value, BoundValueType type, BoundSourcePoint point)
    {
        var boundReceiver = Expression(receiver);
        if (!boundReceiver.Type.IsArray && !boundReceiver.Type.IsDictionary && boundReceiver.Type != BoundValueType.Object && !boundReceiver.Type.IsClass && !boundReceiver.Type.IsTypeParameter && boundReceiver.Type.Name != "MemoryBlock")
            return Fail<BoundExpression>(receiver, "User/native indexers require their checked dispatch lowering.");
        var resolved = _input.Facts.ResolvedIndexers.GetValueOrDefault(node);
        bool Reference(int index) => resolved is not null && index < resolved.Descriptor.Parameters.Count && resolved.Descriptor.Parameters[index].IsByRef;
        var arguments = indices.Select((index, position) => Argument(index, Reference(position))).ToImmutableArray();
        var assignment = value is null ? null : Argument(value, Reference(indices.Count));
        // An indexer binding naming the declaring type and runtime name is attached only when some
        // argument became ByRef.
        var binding = arguments.Any(key => key is BoundReferenceArgument) || assignment is BoundReferenceArgument ? new BoundIndexerBinding(resolved!.DeclaringTypeName, resolved.RuntimeName) : null;
        return assignment is null ? new BoundIndexRead(boundReceiver, arguments, type, point) { Binding = binding } :
            new BoundIndexAssign(boundReceiver, arguments, assignment, point) { Binding = binding };
    }

    /// <summary>
    /// Every lowered node needs an identity from the emission input; its id and mapped location
    /// form the source point.
    /// </summary>
    private BoundSourcePoint Point(AstNode node) => _input.NodeIdentities.TryGetValue(node, out var identity)
        ? new(identity.Id, Map(node.Location))
        : Fail<BoundSourcePoint>(node, "Checked source identity is missing.", "OBJOCS1002");

    /// <summary>
    /// Maps a location through the checked programme's source segments.
    /// </summary>
    private SourceLocation Map(SourceLocation location) => CheckedSourceMapper.Map(_checked.SourceSegments, location);

    /// <summary>
    /// Throws LoweringError with the node's identity, or unknown when it has none, and its mapped
    /// location; the code is OBJOCS1001 unless a caller passes OBJOCS1002 for missing checked
    /// facts.
    /// </summary>
    private void Fail(AstNode node, string message, string code = "OBJOCS1001")
        => throw new LoweringError(new(code, message, new(_input.NodeIdentities.GetValueOrDefault(node)?.Id ?? "unknown", Map(node.Location))));

    /// <summary>
    /// Typed form for use inside expressions; it always throws, so the return is never reached.
    /// </summary>
    private T Fail<T>(AstNode node, string message, string code = "OBJOCS1001") { Fail(node, message, code); return default!; }

    /// <summary>
    /// Carries a diagnostic out of deep recursion to Lower, which catches it and reports it.
    /// </summary>
    private sealed class LoweringError(BoundDiagnostic diagnostic) : Exception { internal BoundDiagnostic Diagnostic { get; } = diagnostic; }
    /// <summary>
    /// Per-closure capture bookkeeping: Owned holds ids declared in the scope, Captures the outer
    /// symbols it reads in first-use order, and Edges the capture ids plus $me or $self in the
    /// order first recorded.
    /// </summary>
    private sealed class CaptureScope
    {
        internal readonly HashSet<string> Owned = new(StringComparer.Ordinal);
        internal readonly List<BoundSymbol> Captures = new();
        internal readonly List<string> Edges = new();
    }
}
