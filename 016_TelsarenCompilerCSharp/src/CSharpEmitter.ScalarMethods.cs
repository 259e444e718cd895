/*
 * Recognises small, fixed shapes of bound methods and emits specialised C# fast paths for them
 * when optimisation is on and instrumentation is off. Property getters that only return a receiver
 * property, or only negate a boolean property and return the receiver, get a direct runtime call.
 * Methods whose parameters, locals and result are integers or booleans get a guarded branch that
 * runs on unboxed long/bool values. Self-recursive scalar methods get a pair of helpers. Each
 * emitted guard checks argument count, argument kinds and e.CanUsePureScalarBody() before taking
 * the fast path.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Telsaren.Compiler;
using Telsaren.CompiledRuntime;

namespace Telsaren.Compiler.CSharp;

public sealed partial class CSharpEmitter
{
    /// <summary>
    /// True when a BoundCall or BoundCallableCall appears anywhere in the listed node kinds. Any
    /// other node kind, including property reads, is not searched and counts as free of calls.
    /// </summary>
    private static bool ContainsOpaqueCall(BoundExpression expression) => expression switch
    {
        BoundCall or BoundCallableCall => true,
        BoundBinary binary => ContainsOpaqueCall(binary.Left) || ContainsOpaqueCall(binary.Right),
        BoundUnary unary => ContainsOpaqueCall(unary.Operand),
        BoundLogical logical => ContainsOpaqueCall(logical.Left) || ContainsOpaqueCall(logical.Right),
        BoundAssign assignment => ContainsOpaqueCall(assignment.Value),
        BoundDiscard discard => ContainsOpaqueCall(discard.Value),
        BoundIndexRead read => ContainsOpaqueCall(read.Receiver) || read.Indices.Any(ContainsOpaqueCall),
        BoundIndexAssign assignment => ContainsOpaqueCall(assignment.Receiver)
            || assignment.Indices.Any(ContainsOpaqueCall) || ContainsOpaqueCall(assignment.Value),
        BoundPropertyAssign assignment => ContainsOpaqueCall(assignment.Value),
        _ => false,
    };
    /// <summary>
    /// Returns a named-argument fragment that starts with a comma, ready to append inside a
    /// generated call, or "" when the getter matches neither shape. A plain read gives toggle
    /// false, and the negate-and-return-receiver shape gives toggle true.
    /// </summary>
    private string StoredPropertyBodyArguments(BoundMethod method)
    {
        string Descriptor(string name, bool toggle, BoundSourcePoint operation, BoundSourcePoint returned) =>
            $", storedPropertyBody: new CompiledStoredPropertyBody({Quote(name)}, {Bool(toggle)}, {Location(operation.Location)}, {Location(returned.Location)})";
        // The same eligibility gate is repeated in EmitBooleanPropertyUpdate and
        // EmitPropertyGetter, so the three stay in step only if all of them are edited together.
        if (!_optimize || _instrumentation != CompiledInstrumentation.None
            || method.Kind != BoundMethodKind.PropertyGetter || method.IsAsync
            || method.Parameters.Length != 0 || method.Captures.Length != 0
            || method.TypeParameters.Length != 0 || method.LexicalTypeParameters.Length != 0) return "";
        // Peels blocks that hold exactly one nested block, so `{ { return x; } }` is matched like
        // `return x;`.
        var block = method.Body;
        while (block.Statements.Length == 1 && block.Statements[0] is BoundBlock inner) block = inner;
        if (block.Statements.Length == 1 && block.Statements[0] is BoundReturn readReturn
            && readReturn.Value is BoundPropertyRead read && read.Receiver is BoundReceiver)
            return Descriptor(read.Name, false, read.Source, readReturn.Source);
        // The toggle shape is exactly two statements: an evaluated assignment, then a return of
        // the receiver itself.
        if (block.Statements.Length != 2 || block.Statements[0] is not BoundEvaluate evaluated
            || block.Statements[1] is not BoundReturn { Value: BoundReceiver returnReceiver } toggleReturn)
            return "";
        // An evaluated assignment may be wrapped in a discard, so the discard is unwrapped before
        // matching.
        var expression = evaluated.Expression is BoundDiscard discard ? discard.Value : evaluated.Expression;
        // The assignment, the negated read and the returned receiver must all agree on IsMe. The
        // assigned and read names must match, ignoring case. The negated property must be boolean.
        if (expression is not BoundPropertyAssign assign || assign.Receiver is not BoundReceiver assignReceiver
            || assign.Value is not BoundUnary { Operator: TokenType.Not, Operand: BoundPropertyRead { Receiver: BoundReceiver readReceiver } @not }
            || @not.Type != BoundValueType.Boolean || assignReceiver.IsMe != readReceiver.IsMe
            || assignReceiver.IsMe != returnReceiver.IsMe || !assign.Name.Equals(@not.Name, StringComparison.OrdinalIgnoreCase))
            return "";
        return Descriptor(assign.Name, true, assign.Source, toggleReturn.Source);
    }
    /// <summary>
    /// Emits only an `if` fast path for the toggle getter shape. When the runtime toggle fails, or
    /// the shape does not match, the code emitted after it still runs.
    /// </summary>
    private void EmitBooleanPropertyUpdate(BoundMethod method)
    {
        if (!_optimize || _instrumentation != CompiledInstrumentation.None
            || method.Kind != BoundMethodKind.PropertyGetter || method.IsAsync
            || method.Parameters.Length != 0 || method.Captures.Length != 0
            || method.TypeParameters.Length != 0 || method.LexicalTypeParameters.Length != 0) return;
        var block = method.Body;
        while (block.Statements.Length == 1 && block.Statements[0] is BoundBlock inner) block = inner;
        if (block.Statements.Length != 2 || block.Statements[0] is not BoundEvaluate evaluated
            || block.Statements[1] is not BoundReturn { Value: BoundReceiver returned })
            return;
        var expression = evaluated.Expression is BoundDiscard discard ? discard.Value : evaluated.Expression;
        if (expression is not BoundPropertyAssign assign || assign.Receiver is not BoundReceiver receiver
            || assign.Value is not BoundUnary { Operator: TokenType.Not, Operand: BoundPropertyRead read }
            || read.Receiver is not BoundReceiver readReceiver || read.Type != BoundValueType.Boolean
            || receiver.IsMe != readReceiver.IsMe || receiver.IsMe != returned.IsMe
            || !assign.Name.Equals(read.Name, StringComparison.OrdinalIgnoreCase))
            return;
        // Point records the source location for the next emitted line, so runtime errors map to
        // the assignment and then to the return.
        Point(assign.Source);
        // On success, TryToggleBooleanProperty hands back a context through `toggledContext`, and
        // the fast path returns a copy of it.
        Line($"if (e.TryToggleBooleanProperty(receiver, {Bool(receiver.IsMe)}, {Quote(assign.Name)}, out var toggledContext)) {{");
        Point(((BoundStatement)block.Statements[1]).Source);
        Line("return e.CopyOwned(toggledContext);");
        Line("}");
    }
    /// <summary>
    /// Emits a complete replacement getter method for the single `return receiver.Property` shape.
    /// It returns true only then, so the caller knows the method body has already been written.
    /// </summary>
    private bool EmitPropertyGetter(BoundMethod method)
    {
        if (!_optimize || _instrumentation != CompiledInstrumentation.None
            || method.Kind != BoundMethodKind.PropertyGetter || method.IsAsync
            || method.Parameters.Length != 0 || method.Captures.Length != 0
            || method.TypeParameters.Length != 0 || method.LexicalTypeParameters.Length != 0) return false;
        var block = method.Body;
        while (block.Statements.Length == 1 && block.Statements[0] is BoundBlock inner) block = inner;
        if (block.Statements.Length != 1 || block.Statements[0] is not BoundReturn returned
            || returned.Value is not BoundPropertyRead read || read.Receiver is not BoundReceiver receiver) return false;
        // The generated method takes `receiver` and `args` like other compiled methods, but it
        // reads no arguments, since the gate demands zero parameters.
        Line($"private static Value g{_methodNames[method.Id]}(CompiledExecution e, Value receiver, ReadOnlySpan<Value> args) {{");
        // Initialised to Nothing so the finally block can release it even if the read throws
        // before assignment.
        Line("Value fusedProperty = Value.NothingValue;");
        Line("try {");
        Point(read.Source);
        Line($"fusedProperty = e.ReadCurrentPropertyOwned(receiver, {Bool(receiver.IsMe)}, {Quote(read.Name)}, {Quote(read.GetterRuntimeName)});");
        Point(returned.Source);
        Line("return e.TakeOwned(ref fusedProperty);");
        // The finally block always releases the property slot and the receiver and then drains,
        // whether the read returns or throws.
        Line("} finally { e.ReleaseOwned(ref fusedProperty); e.ReleaseOwned(ref receiver); e.Drain(); }");
        Line("}");
        return true;
    }
    /// <summary>
    /// Decides once per method id, caching false results too, whether the method is a scalar method
    /// that calls itself by its global name. For example, a runtime name "a/b" has the global name
    /// "a".
    /// </summary>
    private bool RecursiveScalarCandidate(BoundMethod method)
    {
        if (_recursiveScalarMethods.TryGetValue(method.Id, out var cached)) return cached;
        var prototype = ScalarPrototype(method);
        var globalName = method.RuntimeName.Split('/')[0];
        // Built lazily on first use. It holds global names shared by exactly one non-entry plain
        // method, compared case-insensitively, so a self call by name cannot resolve to an
        // overload.
        _uniqueScalarGlobalNames ??= _sourceSignatures.Values
            .Where(candidate => candidate.Kind == BoundMethodKind.Method && candidate.Id != "entry")
            .GroupBy(candidate => candidate.RuntimeName.Split('/')[0], StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Passed as ScalarStatement's operations set. A candidate must leave it empty, because the
        // recursive entry emits no GetIntegerBinary guards.
        var locals = new HashSet<string>(StringComparer.Ordinal);
        var recursive = false;
        // The callback accepts a call only if it is a global call to the same name with the same
        // return type and no generic arguments. It must not have exact source arguments, and its
        // argument count and types must equal the parameters. Any accepted call sets `recursive`,
        // and at least one is required.
        prototype = prototype && _uniqueScalarGlobalNames.Contains(globalName) && ScalarStatement(method.Body, locals, method.ReturnType,
            call => {
                if (call.Kind != BoundCallKind.GlobalFunction
                    || call.Receiver is not BoundGlobalCallableRead receiver || !receiver.Name.Equals(globalName, StringComparison.OrdinalIgnoreCase)
                    || call.Type != method.ReturnType || !call.GenericTypeArguments.IsEmpty || call.SourceArgumentsAreExact
                    || call.Arguments.Length != method.Parameters.Length
                    || call.Arguments.Where((argument, index) => argument.Type != method.Parameters[index].Type).Any()) return false;
                recursive = true;
                return true;
            }) && recursive && locals.Count == 0;
        _recursiveScalarMethods.Add(method.Id, prototype);
        return prototype;
    }
    /// <summary>
    /// Emits the guarded call into the recursive body. With parameters (int, bool) the guard reads
    /// `args.Length == 2 &amp;&amp; args[0].IsInt &amp;&amp; args[1].IsBool &amp;&amp;
    /// e.CanUsePureScalarBody() &amp;&amp; e.TryGetRecursiveScalarMethod(...)`.
    /// </summary>
    private void RecursiveScalarEntry(BoundMethod method)
    {
        if (!RecursiveScalarCandidate(method)) return;
        var conditions = new List<string> { $"args.Length == {method.Parameters.Length}" };
        // ScalarSymbol allows only Integer or Boolean, so any non-integer parameter here is
        // boolean.
        conditions.AddRange(method.Parameters.Select((parameter, index) => $"args[{index}].{(parameter.Type == BoundValueType.Integer ? "IsInt" : "IsBool")}"));
        conditions.Add("e.CanUsePureScalarBody()");
        conditions.Add($"e.TryGetRecursiveScalarMethod({Quote(method.RuntimeName.Split('/')[0])}, {Quote(method.Id)}, out var scalarSelf)");
        var arguments = string.Concat(method.Parameters.Select((parameter, index) => $", args[{index}].{(parameter.Type == BoundValueType.Integer ? "AsInt" : "AsBool")}"));
        // `scalarSelf` is bound by the out variable inside the guard, so the return is only
        // reached when the lookup succeeded.
        Line($"if ({string.Join(" && ", conditions)}) return Value.{(method.ReturnType == BoundValueType.Integer ? "Int" : "Bool")}(recursiveBody{_methodNames[method.Id]}(e, scalarSelf{arguments}));");
    }
    /// <summary>
    /// Emits two helpers. recursiveInvoke brackets a call with Enter/LeaveScalarInvocation and
    /// error capture, and recursiveBody holds the unboxed body.
    /// </summary>
    private void RecursiveScalarHelpers(BoundMethod method)
    {
        if (!RecursiveScalarCandidate(method)) return;
        var id = _methodNames[method.Id];
        var parameters = string.Concat(method.Parameters.Select((parameter, index) => $", {ClrType(parameter.Type)} scalarArgument{index}"));
        var values = string.Concat(method.Parameters.Select((_, index) => $", scalarArgument{index}"));
        Line($"private static {ClrType(method.ReturnType)} recursiveInvoke{id}(CompiledExecution e, CompiledMethod scalarSelf, SourceLocation callSource{parameters}) {{");
        Line("e.EnterScalarInvocation(scalarSelf, callSource);");
        Line($"try {{ return recursiveBody{id}(e, scalarSelf{values}); }}");
        // A RuntimeError is replaced by the result of CaptureError. Other exceptions are recorded
        // and rethrown unchanged. Exceptions implementing IExecutionControlSignal skip both
        // handlers and pass straight through.
        Line("catch (RuntimeError error) { throw e.CaptureError(error); }");
        Line("catch (Exception error) when (error is not IExecutionControlSignal) { e.CaptureBackendFailure(error); throw; }");
        Line("finally { e.LeaveScalarInvocation(); }");
        Line("}");
        Line("[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]");
        Line($"private static {ClrType(method.ReturnType)} recursiveBody{id}(CompiledExecution e, CompiledMethod scalarSelf{parameters}) {{");
        // Maps each parameter id to its positional argument name, so body code refers to
        // scalarArgument0, scalarArgument1, and so on.
        var names = method.Parameters.Select((parameter, index) => (parameter.Id, "scalarArgument" + index))
            .ToDictionary(item => item.Id, item => item.Item2, StringComparer.Ordinal);
        ScalarBody(method, names, recursive: true);
        Line("}");
    }
    /// <summary>
    /// Emits a guarded unboxed branch for a non-recursive scalar method. When the guard fails, the
    /// code emitted after this branch runs.
    /// </summary>
    private void ScalarMethod(BoundMethod method)
    {
        if (!ScalarPrototype(method)) return;
        var operations = new HashSet<string>(StringComparer.Ordinal);
        // With no selfCall callback, this check runs without a call-acceptance callback, and it
        // also collects the integer binary operations the body needs.
        if (!ScalarStatement(method.Body, operations, method.ReturnType)) return;
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        string Name(BoundSymbol symbol)
        {
            // Gives each symbol id a sequential name on first sight. Parameters are named first,
            // so parameter i becomes scalarLocal i.
            if (!names.TryGetValue(symbol.Id, out var name)) names.Add(symbol.Id, name = "scalarLocal" + names.Count);
            return name;
        }
        var conditions = new List<string> { $"args.Length == {method.Parameters.Length}" };
        for (var index = 0; index < method.Parameters.Length; ++index) conditions.Add($"args[{index}].{(method.Parameters[index].Type == BoundValueType.Integer ? "IsInt" : "IsBool")}");
        conditions.Add("e.CanUsePureScalarBody()");
        // Operations are sorted ordinally so the emitted guard is deterministic. Each one binds
        // `scalar{operation}` from e.GetIntegerBinary, and the branch is taken only if every
        // lookup returns non-null.
        foreach (var operation in operations.Order(StringComparer.Ordinal)) conditions.Add($"e.GetIntegerBinary({Quote(operation)}) is {{ }} scalar{operation}");
        Line($"if ({string.Join(" && ", conditions)}) {{");
        Line("e.SafePoint();");
        for (var index = 0; index < method.Parameters.Length; ++index)
        {
            var parameter = method.Parameters[index];
            Line($"{ClrType(parameter.Type)} {Name(parameter)} = args[{index}].{(parameter.Type == BoundValueType.Integer ? "AsInt" : "AsBool")};");
        }
        ScalarBody(method, names);
        Line("}");
    }
    /// <summary>
    /// Generates the scalar statements through a ScalarMemoEntryEmission. With a region, only that
    /// statement is emitted and no trailing return is added.
    /// </summary>
    private void ScalarBody(BoundMethod method, Dictionary<string, string> names, bool recursive = false, BoundStatement? region = null, int operationSuffix = 0)
    {
        var emission = new ScalarMemoEntryEmission(names, recursive, method, region, this, 0, new(StringComparer.Ordinal), operationSuffix);
        void Statement(BoundStatement statement) => emission.Generate(statement);
        // Recursive bodies return raw long/bool. Non-recursive ones box into Value, for example
        // `Value.Int(0L)`.
        string Expression(string value) => recursive ? value : "Value." + (method.ReturnType == BoundValueType.Integer ? "Int" : "Bool") + "(" + value + ")";
        if (region != null) { Statement(region); return; }
        Statement(method.Body);
        Point(method.Source);
        // The fall-off-the-end result is 0 or false, emitted after the body in case no return was
        // reached.
        Line($"return {Expression(method.ReturnType == BoundValueType.Integer ? "0L" : "false")};");
    }
    private static string ClrType(BoundValueType type) => type == BoundValueType.Integer ? "long" : "bool";
    /// <summary>
    /// Plain, synchronous, non-entry, non-generic methods with no captures, no parameter array and
    /// no parameter defaults qualify. Their return type and every parameter must be an integer or
    /// boolean local.
    /// </summary>
    private bool ScalarPrototype(BoundMethod method)
        => _optimize && _instrumentation == CompiledInstrumentation.None && method.Kind == BoundMethodKind.Method
           && method.Id != "entry" && !method.IsAsync && !method.HasParamArray && method.Captures.Length == 0
           && method.TypeParameters.Length == 0 && method.LexicalTypeParameters.Length == 0
           && ScalarType(method.ReturnType) && method.Parameters.All(ScalarSymbol)
           && method.ParameterDefaults.All(parameter => parameter == null);
    private static bool ScalarType(BoundValueType type) => type == BoundValueType.Integer || type == BoundValueType.Boolean;
    private static bool ScalarSymbol(BoundSymbol symbol) => ScalarType(symbol.Type) && !symbol.IsGlobal && !symbol.IsByRef;
    /// <summary>
    /// Accepts only blocks, declarations, evaluations, returns, ifs, whiles, step-less integer
    /// for-loops and loop jumps, and rejects every other statement. With region analysis,
    /// declarations, loop ids and jumps are recorded in the region, and any return fails.
    /// </summary>
    private static bool ScalarStatement(BoundStatement statement, HashSet<string> operations, BoundValueType returnType, Func<BoundCall, bool>? selfCall = null, ScalarRegionAnalysis? region = null)
        => statement switch
        {
            BoundBlock block => block.Statements.All(child => ScalarStatement(child, operations, returnType, selfCall, region)),
            BoundDeclare declaration => (region?.Declare(declaration.Symbol) ?? ScalarSymbol(declaration.Symbol)) && declaration.Initializer.Type == declaration.Symbol.Type
                && ScalarExpression(declaration.Initializer, operations, selfCall, region),
            BoundEvaluate evaluation => ScalarExpression(evaluation.Expression, operations, selfCall, region),
            BoundReturn returned => region is not null ? IneligibleReturn(region)
                : returned.Value.Type == returnType && ScalarExpression(returned.Value, operations, selfCall, region),
            BoundIf branch => branch.Condition.Type == BoundValueType.Boolean && ScalarExpression(branch.Condition, operations, selfCall, region)
                && ScalarStatement(branch.Then, operations, returnType, selfCall, region) && ScalarStatement(branch.Else, operations, returnType, selfCall, region),
            BoundWhile loop => (region?.Loops.Add(loop.LoopId) ?? true) && loop.Condition.Type == BoundValueType.Boolean
                && ScalarExpression(loop.Condition, operations, selfCall, region) && ScalarStatement(loop.Body, operations, returnType, selfCall, region),
            BoundFor loop => (region?.Loops.Add(loop.LoopId) ?? true) && (region?.Declare(loop.Variable) ?? ScalarSymbol(loop.Variable)) && loop.Step == null
                && loop.Variable.Type == BoundValueType.Integer && loop.Start.Type == BoundValueType.Integer && loop.End.Type == BoundValueType.Integer
                && ScalarExpression(loop.Start, operations, selfCall, region) && ScalarExpression(loop.End, operations, selfCall, region)
                && ScalarStatement(loop.Body, operations, returnType, selfCall, region),
            BoundLoopJump jump => region?.Jumps.Add(jump.LoopId) ?? true,
            _ => false,
        };
    /// <summary>
    /// Marks that the region contains a return and yields false, so the caller both learns why the
    /// region failed and rejects it.
    /// </summary>
    private static bool IneligibleReturn(ScalarRegionAnalysis region)
    {
        region.Returns = true;
        return false;
    }
}
