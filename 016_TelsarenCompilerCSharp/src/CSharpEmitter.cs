/*
 * Translates a validated bound Telsaren programme into the text of one C# static class called
 * `Programme`, together with a map from generated lines back to source points. `Emit` first writes
 * a `Register` method that declares plugin types, global slots, classes, enums and methods with
 * the runtime. It then writes one `g{index}` body per method and one static field per direct call
 * site. Every emitted line goes through the shared `_code` list, so later passes can cut and
 * rewrite a range. Async methods are emitted like any other method, then reparsed with Roslyn and
 * rewritten to keep their `Value` locals in frame slots.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Text.Json;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Telsaren.CompiledRuntime;
using Telsaren.Compiler;

namespace Telsaren.Compiler.CSharp;

public sealed partial class CSharpEmitter
{
    /// <summary>
    /// Each generated line paired with the source point it came from; `AsyncMethod` removes and
    /// re-adds ranges of this list in place.
    /// </summary>
    private List<(string Text, BoundSourcePoint? Source)> _code = [];
    private readonly List<BoundSourcePoint?> _points = [];
    /// <summary>
    /// Maps a method id to its position in `programme.Methods`, which becomes the numeric suffix of
    /// the generated `g`/`a` method names.
    /// </summary>
    private readonly Dictionary<string, int> _methodNames = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _locals = new(StringComparer.Ordinal);
    /// <summary>
    /// Global id to slot number; slots are handed out in the order of `programme.Globals`, starting
    /// at zero.
    /// </summary>
    private readonly Dictionary<string, int> _globalSlots = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of every symbol captured by any method in the programme; parameters listed here are
    /// boxed on entry. Unlike most per-method state, it is not cleared between methods.
    /// </summary>
    private readonly HashSet<string> _cells = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Continue, string Break)> _loops = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _loopOwners = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by object identity, so two structurally equal expressions never share an entry.
    /// </summary>
    private readonly Dictionary<BoundExpression, string> _boundValues = new(ReferenceEqualityComparer.Instance);
    private readonly Stack<CompoundFrame> _compounds = new();
    private readonly Dictionary<string, bool> _recursiveScalarMethods = new(StringComparer.Ordinal);
    private readonly CancellationToken _cancellation;
    private List<string> _ownedTemporaries = [];
    private IReadOnlyDictionary<string, BoundMethod> _sourceSignatures = new Dictionary<string, BoundMethod>();
    /// <summary>
    /// `_temporary` and `_helper` restart at zero for each method, while `_directSite` keeps
    /// counting across the whole programme and sets how many `s` fields are emitted at the end.
    /// </summary>
    private int _temporary, _label, _nativeSite, _helper, _sourceSite, _directSite, _helperIdentity, _scalarRegion;
    private BoundMethodKind _currentMethodKind;
    private BoundMethod _currentMethod = null!;
    private bool _async;
    private bool _optimize;
    private CompiledInstrumentation _instrumentation;
    private bool _primitiveFallback;
    private HashSet<string>? _uniqueScalarGlobalNames;
    private CSharpEmitter(CancellationToken cancellation) => _cancellation = cancellation;

    /// <summary>
    /// Throws `ArgumentException` carrying the first validator message if the programme has any
    /// diagnostics. No code is produced in that case.
    /// </summary>
    public static GeneratedSource Emit(BoundProgramme programme, CancellationToken cancellation = default, CompiledInstrumentation instrumentation = CompiledInstrumentation.None, bool optimize = true)
    {
        cancellation.ThrowIfCancellationRequested();
        ImmutableArray<BoundDiagnostic> diagnostics = BoundValidator.Validate(programme);
        if (!diagnostics.IsEmpty) throw new ArgumentException(diagnostics[0].Message, nameof(programme));
        CSharpEmitter emitter = new(cancellation); emitter._instrumentation = instrumentation;
        emitter._optimize = optimize;
        // `ToDictionary` and the `Add` calls below throw if two methods share an id, so method ids
        // must be unique.
        emitter._sourceSignatures = programme.Methods.ToDictionary(method => method.Id, StringComparer.Ordinal);
        emitter._cells.UnionWith(programme.Methods.SelectMany(m => m.Captures).Select(c => c.Id));
        for (int i = 0; i < programme.Methods.Length; i++) emitter._methodNames.Add(programme.Methods[i].Id, i);
        emitter.Line("// Deterministic internal Telsaren compiled image.");
        emitter.Line("using System; using Telsaren.VM; using Telsaren.Compiler; using Telsaren.CompiledRuntime;");
        emitter.Line("namespace Telsaren.Generated { public static class Programme {");
        emitter.Line("public static void Register(CompiledExecution e) {");
        emitter.Line("e.SetInstrumentation(CompiledInstrumentation." + instrumentation + ");");
        foreach (BoundPluginType type in programme.PluginTypes)
        {
            emitter.Line("e.RequireClass(" + Quote(type.Name) + ");");
        }
        emitter.Line("e.RegisterMethodCatalogResource(typeof(Programme).Assembly);");
        foreach (BoundSymbol global in programme.Globals)
        {
            // The slot is taken from the current count before adding, so the first global gets
            // slot 0, the next gets 1, and so on.
            int slot = emitter._globalSlots.Count;
            emitter._globalSlots.Add(global.Id, slot);
            emitter.Line("e.RegisterGlobalSlot(" + slot + ", " + Quote(global.Id) + ", " + Quote(global.RuntimeGlobalName ?? global.Id) + ");");
        }
        for (int i = 0; i < programme.Classes.Length; i++)
        {
            // Classes get local names `c0`, `c1`, ... in declaration order; these names are only
            // valid inside the generated `Register` body.
            BoundClass boundClass = programme.Classes[i]; string name = "c" + i;
            emitter.Line("var " + name + " = new TelsarenClass(" + Quote(boundClass.Name) + ") { IsAbstract = " + Bool(boundClass.IsAbstract) + ", IsInterface = " + Bool(boundClass.IsInterface) + ", IsModule = " + Bool(boundClass.IsModule) + " };");
            // In declaration-order mode the superclass must already be prepared and is linked to
            // it; otherwise the class inherits from a class looked up by name.
            if (boundClass.Parent != null) emitter.Line(programme.PreservesDeclarationOrder ? name + ".LinkSuperclass(e.RequirePreparedClass(" + Quote(boundClass.Parent) + "));" : name + ".InheritFrom(e.RequireClass(" + Quote(boundClass.Parent) + "));");
            // The filter ignores the field itself, so in declaration-order mode no field metadata
            // is emitted here at all.
            foreach (BoundField field in boundClass.Fields.Where(_ => !programme.PreservesDeclarationOrder))
            {
                emitter.Line(field.IsShared ? name + ".SharedFields[" + Quote(field.Name) + "] = " + FieldDefault(field.Default) + ";" : name + ".AddDeclaredField(" + Quote(field.Name) + ", " + FieldDefault(field.Default) + ");");
                // The name sets are created lazily with case-insensitive comparison, so the first
                // field of a class allocates them and later fields reuse them.
                emitter.Line("(" + name + ".FieldTypeNames ??= new(System.StringComparer.OrdinalIgnoreCase))[" + Quote(field.Name) + "] = " + Quote(field.Type.MetadataName) + ";");
                emitter.Line("(" + name + ".DeclaredPropertyNames ??= new(System.StringComparer.OrdinalIgnoreCase)).Add(" + Quote(field.Name) + ");");
                if (field.IsReadonly) emitter.Line("(" + name + ".ReadonlyPropertyNames ??= new(System.StringComparer.OrdinalIgnoreCase)).Add(" + Quote(field.Name) + ");");
                if (field.IsDebuggerHidden) emitter.Line("(" + name + ".DebuggerHiddenFieldNames ??= new(System.StringComparer.OrdinalIgnoreCase)).Add(" + Quote(field.Name) + ");");
            }
            foreach (BoundProperty property in boundClass.Properties.Where(p => p.IsComputed && !programme.PreservesDeclarationOrder))
            {
                if (property.IsShared) emitter.Line(name + ".SharedComputedProperties.Add(" + Quote(property.Name) + ");");
                if (property.IsReadonly) emitter.Line("(" + name + ".ReadonlyPropertyNames ??= new(System.StringComparer.OrdinalIgnoreCase)).Add(" + Quote(property.Name) + ");");
            }
            // Classes start inactive when declaration order is preserved.
            emitter.Line("e.RegisterClass(" + name + ", active: " + Bool(!programme.PreservesDeclarationOrder) + ");");
            if (instrumentation == CompiledInstrumentation.Debug) emitter.Line("e.RegisterDebugType(" + Quote(boundClass.Name) + ");");
        }
        // Interface links are emitted only after every class is registered, so an interface
        // declared after its implementer can still be found.
        foreach (BoundClass boundClass in programme.Classes) foreach (string parent in boundClass.Interfaces) emitter.Line("e.RequirePreparedClass(" + Quote(boundClass.Name) + ").Interfaces.Add(e.RequirePreparedClass(" + Quote(parent) + "));");
        foreach (BoundEnum enumeration in programme.Enums)
        {
            // `&&` binds tighter than `||`: an enum is emitted if it is source-declared, or if it
            // is neither in the native catalogue nor the name of a plugin type (compared
            // case-insensitively).
            if (enumeration.IsSourceDeclaration || !CompiledNativeCatalogue.Contains(enumeration.Name) &&
                !programme.PluginTypes.Any(type => type.Name.Equals(enumeration.Name, StringComparison.OrdinalIgnoreCase)))
            {
                emitter.Line("{ var enumeration = new TelsarenClass(" + Quote(enumeration.Name) + ") { IsEnum = true };");
                foreach (KeyValuePair<string, long> member in enumeration.Members)
                    emitter.Line("enumeration.AddDeclaredField(" + Quote(member.Key) + ", " + Literal(new BoundLiteral(member.Value, BoundValueType.Integer, new BoundSourcePoint("enum", SourceLocation.None))) + ");");
                // A source-declared enum stays inactive only in declaration-order mode; every
                // other emitted enum is active.
                emitter.Line("e.RegisterClass(enumeration, active: " + Bool(!programme.PreservesDeclarationOrder || !enumeration.IsSourceDeclaration) + "); }");
                if (instrumentation == CompiledInstrumentation.Debug && enumeration.IsSourceDeclaration) emitter.Line("e.RegisterDebugType(" + Quote(enumeration.Name) + ");");
            }
        }
        // Each method is bound to its `g{index}` delegate. In declaration-order mode only the
        // entry method and closures start active.
        foreach (BoundMethod method in programme.Methods)
            emitter.Line("e.Register(new CompiledMethod(" + Quote(method.Id) + ", " + Quote(method.RuntimeName) + ", " + (method.DeclaringType == null ? "null" : Quote(method.DeclaringType)) + ", CompiledMethodKind." + method.Kind + ", new string[] { " + string.Join(", ", method.Parameters.Select(p => Quote(p.Type.RuntimeName))) + " }, " + Location(method.Source.Location) + ", g" + emitter._methodNames[method.Id] + ", isAsync: " + Bool(method.IsAsync) + ", ownsArgumentSlots: true, " + $"minimumArity: {method.MinimumArity}, ownsReceiverSlot: true, paramArrayElementType: {(method.HasParamArray ? Quote((method.Parameters[^1].Type.ElementType ?? BoundValueType.Object).RuntimeName) : "null")}, byRefParameters: new bool[] {{ {string.Join(", ", method.Parameters.Select(p => Bool(p.IsByRef)))} }}, " + $"typeParameters: new string[] {{ {string.Join(", ", method.TypeParameters.Select(Quote))} }}{MetadataArguments(method)}{emitter.StoredPropertyBodyArguments(method)}, displayName: {Quote(TraceName(method, method.Id == programme.EntryId))}, lexicalTypeParameters: new string[] {{ {string.Join(", ", method.LexicalTypeParameters.Select(Quote))} }}{(method.Kind == BoundMethodKind.Closure ? ", closureEdges: new int[] { " + string.Join(", ", method.ClosureEdges) + " }" : "")})" +
                          ", active: " + Bool(!programme.PreservesDeclarationOrder || method.Id == programme.EntryId || method.Kind == BoundMethodKind.Closure) + ");");
        emitter.Line("}");
        // Bodies are emitted after `Register` closes, so they become sibling static methods of
        // `Programme`.
        foreach (BoundMethod method in programme.Methods) emitter.Method(method);
        // Written after all bodies, because emitting the bodies is what advances `_directSite`.
        for (int i = 0; i < emitter._directSite; i++) emitter.Line("private static CompiledDirectSite? s" + i + ";");
        emitter.Line("} }");
        // Generated lines are joined with `\n` and a trailing newline is added. Each source
        // mapping uses the line's one-based position in that text, and lines with no source are
        // dropped from the map.
        return new(string.Join("\n", emitter._code.Select(line => line.Text)) + "\n", emitter._points.Distinct().ToImmutableArray(),
            emitter._code.Select((line, index) => line.Source == null ? null : new GeneratedLineSource(index + 1, line.Source)).OfType<GeneratedLineSource>().ToImmutableArray())
        { LibraryRequirements = CompiledLibraryRequirementDetector.Detect(programme, cancellation),
          MethodCatalogJson = programme.MethodCatalog.Serialize() };
    }

    /// <summary>
    /// Emits the method normally with `_async` set, then removes those lines and reparses them.
    /// Every declared `Value` local is assigned a frame slot, with `receiver` fixed at slot 0. The
    /// code is rewritten through `AsyncSlots`, and a synchronous `g{id}` entry is added that starts
    /// `a{id}` with the slot count.
    /// </summary>
    private void AsyncMethod(BoundMethod method)
    {
        int start = _code.Count;
        _async = true;
        // The flag is reset in `finally`, so a failure during emission does not leave later
        // methods in async mode.
        try { Method(method); }
        finally { _async = false; }
        (string Text, BoundSourcePoint? Source)[] emitted = _code.Skip(start).ToArray();
        _code.RemoveRange(start, emitted.Length);
        SyntaxNode root = CSharpSyntaxTree.ParseText(string.Join("\n", emitted.Select(line => line.Text))).GetRoot();
        Dictionary<string, int> slots = new(StringComparer.Ordinal) { ["receiver"] = 0 };
        foreach (VariableDeclarationSyntax declaration in root.DescendantNodes().OfType<VariableDeclarationSyntax>().Where(d => d.Type.ToString() == "Value"))
            foreach (VariableDeclaratorSyntax variable in declaration.Variables) slots.TryAdd(variable.Identifier.ValueText, slots.Count);
        string[] lines = new AsyncSlots(slots).Visit(root).ToFullString().Split('\n');
        int id = _methodNames[method.Id];
        Line($"private static Value g{id}(CompiledExecution e, Value receiver, ReadOnlySpan<Value> args) => e.StartAsyncOwned(receiver, args, {slots.Count}, a{id});");
        for (int i = 0; i < lines.Length; i++)
        {
            // The first line, the sync header written by `Method`, is replaced with the async
            // signature. The `args` parameter becomes a `Value[]` because spans cannot live in
            // async methods.
            string text = i == 0 ? $"private static async System.Threading.Tasks.Task<Value> a{id}(CompiledExecution e, CompiledAsyncFrame state, Value[] args) {{" : lines[i];
            // Source points are copied back by position, so a rewritten line keeps the source of
            // the line at the same index.
            _code.Add((text, i < emitted.Length ? emitted[i].Source : null));
        }
    }

    private void Method(BoundMethod method)
    {
        // Reached again from `AsyncMethod` with `_async` set, which stops this from recursing.
        if (method.IsAsync && !_async) { AsyncMethod(method); return; }
        _currentMethod = method;
        // A method handled as a property getter produces no general body.
        if (EmitPropertyGetter(method)) return;
        // Per-method naming and loop state is reset here. `_cells` and `_directSite` carry over.
        _currentMethodKind = method.Kind; _temporary = 0; _locals.Clear(); _loops.Clear(); _loopOwners.Clear(); _helper = 0;
        // The aggressive-optimization attribute is added only for optimized, synchronous,
        // uninstrumented methods whose body contains a loop.
        if (_optimize && !method.IsAsync && _instrumentation == CompiledInstrumentation.None && ContainsLoop(method.Body))
            Line("[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]");
        Line("private static Value g" + _methodNames[method.Id] + "(CompiledExecution e, Value receiver, ReadOnlySpan<Value> args) {");
        // Parameters missing from `args` become `Nothing`. With a param array, the array is always
        // the last argument. For example, with parameters `(a, b, rest)`, a param array and two
        // args: `a` = args[0], `b` = Nothing because 1 > 1 is false, and `rest` = args[1].
        for (int i = 0; i < method.Parameters.Length; i++)
            Line(method.HasParamArray && i == method.Parameters.Length - 1 ? "Value " + Local(method.Parameters[i]) + " = args[^1];"
                : $"Value {Local(method.Parameters[i])} = args.Length{(method.HasParamArray ? " - 1" : "")} > {i} ? args[{i}] : Value.NothingValue;");
        // Captures start as `Nothing` before the `try`, so the `finally` can release them even if
        // copying a capture throws.
        foreach (BoundSymbol capture in method.Captures) Line("Value " + Local(capture) + " = Value.NothingValue;");
        if (_instrumentation == CompiledInstrumentation.Profile) Line("using var profileMethod = e.EnterProfileMethod(" + Quote(method.Id) + ");");
        Line("try {");
        for (int i = 0; i < method.Captures.Length; i++) Line(Local(method.Captures[i]) + $" = e.CopyOwned(e.Capture({i}));");
        foreach (BoundSymbol parameter in method.Parameters.Where(p => _cells.Contains(p.Id))) BoxSlot(Local(parameter));
        foreach (BoundSymbol symbol in method.Parameters.Concat(method.Captures)) DebugLocal(symbol);
        // A default runs only when the caller supplied too few arguments, using the same
        // param-array adjustment as above.
        for (int index = 0; index < method.ParameterDefaults.Length; index++)
        {
            BoundExpression? initializer = method.ParameterDefaults[index];
            if (initializer == null) continue;
            Line($"if (args.Length{(method.HasParamArray ? " - 1" : "")} <= {index}) {{");
            Protected(initializer, value =>
            {
                BoundSymbol parameter = method.Parameters[index];
                // A by-ref parameter is given a fresh reference that holds the default. Captured
                // by-ref parameters are already boxed, so the value is written through the cell
                // instead of replacing the slot.
                if (parameter.IsByRef)
                {
                    string reference = Temp("e.CreateReferenceOwned(" + value + ")", initializer.Source);
                    Line(_cells.Contains(parameter.Id) ? $"e.SetByRefValueFromNative({Local(parameter)}, {reference});"
                        : $"e.ReplaceOwned(ref {Local(parameter)}, {reference});");
                    ReleaseInputs(reference);
                }
                else Line(WriteStorage(parameter, value));
                ReleaseInputs(value);
            });
            Line("}");
        }
        EmitBooleanPropertyUpdate(method);
        RecursiveScalarEntry(method);
        ScalarMethod(method);
        Block(method.Body); Point(method.Source);
        // This is the fall-through result when the body does not return: initialisers return a
        // copy of the receiver, array-returning methods return an empty array, and all others
        // return their type's default literal.
        Line(method.Kind == BoundMethodKind.Initialiser ? "return e.CopyOwned(receiver);"
            : method.ReturnType.IsArray ? "return e.CreateArrayOwned([]);" : "return " + Literal(BoundLiteral.Default(method.ReturnType, method.Source)) + ";");
        // In async bodies, runtime errors and backend failures are recorded on the execution
        // before propagating. Control signals pass through untouched.
        Line(_async ? "} catch (RuntimeError error) { throw e.CaptureError(error); } catch (Exception error) when (error is not IExecutionControlSignal) { e.CaptureBackendFailure(error); throw; } finally {"
            : "} finally {");
        // Releases the receiver, parameters and captures on every exit path, then drains the
        // execution.
        Line("e.ReleaseOwned(ref receiver);");
        foreach (BoundSymbol parameter in method.Parameters) Line("e.ReleaseOwned(ref " + Local(parameter) + ");");
        foreach (BoundSymbol capture in method.Captures) Line("e.ReleaseOwned(ref " + Local(capture) + ");");
        Line("e.Drain();");
        Line("}");     // close try/finally
        Line("}");     // close method
        // Helpers are emitted after the method's closing brace, so they are separate members
        // rather than nested code.
        RecursiveScalarHelpers(method);
    }

    /// <summary>
    /// Walks statements looking for any while, for, do or for-each loop, including loops inside if
    /// branches, nested blocks and every try, catch and finally body. Any other statement kind
    /// counts as loop-free.
    /// </summary>
    private static bool ContainsLoop(BoundStatement statement) => statement switch
    {
        BoundWhile or BoundFor or BoundDoLoop or BoundForEach => true,
        BoundBlock block => block.Statements.Any(ContainsLoop),
        BoundIf conditional => ContainsLoop(conditional.Then) || ContainsLoop(conditional.Else),
        BoundTry handler => ContainsLoop(handler.Body) || ContainsLoop(handler.Finally) || handler.Catches.Any(caught => ContainsLoop(caught.Body)) || handler.CatchFinallyBodies.Any(ContainsLoop) || (handler.UnhandledFinally is { } finalizer && ContainsLoop(finalizer)) || handler.TransferFinallyBodies.Any(transfer => ContainsLoop(transfer.Body)),
        _ => false,
    };
    /// <summary>
    /// The entry method is shown as `&lt;script&gt;`. Accessors are recognised by a `$get_`/`$set_`
    /// runtime-name prefix and tagged, and the name is qualified by its declaring type. For
    /// example, a getter with display name `Count` on type `List` becomes `List.Count (Get)`.
    /// </summary>
    private static string TraceName(BoundMethod method, bool entry)
    {
        if (entry) return "<script>";
        if (method.Kind == BoundMethodKind.Closure) return method.DisplayName;
        string name = method.Kind == BoundMethodKind.Destructor ? "Destructor"
            : method.RuntimeName.StartsWith("$get_", StringComparison.OrdinalIgnoreCase) ? method.DisplayName + " (Get)"
            : method.RuntimeName.StartsWith("$set_", StringComparison.OrdinalIgnoreCase) ? method.DisplayName + " (Set)" : method.DisplayName;
        return method.DeclaringType == null ? name : method.DeclaringType + "." + name;
    }
    /// <summary>
    /// Adds named metadata arguments only when both metadata arrays line up one-to-one with the
    /// parameters; otherwise it adds nothing.
    /// </summary>
    private static string MetadataArguments(BoundMethod method) => method.MetadataParameterTypes.Length != method.Parameters.Length || method.MetadataParameterFlags.Length != method.Parameters.Length ? ""
        : $", metadataParameterNames: new string[] {{ {string.Join(", ", method.Parameters.Select(p => Quote(p.DisplayName)))} }}" +
          $", metadataParameterTypes: new string[] {{ {string.Join(", ", method.MetadataParameterTypes.Select(Quote))} }}" +
          $", metadataParameterFlags: new byte[] {{ {string.Join(", ", method.MetadataParameterFlags)} }}" +
          $", metadataReturnType: {(method.MetadataReturnType == null ? "null" : Quote(method.MetadataReturnType))}";
}
