/*
 * Generates C# source text for the compiled runtime one line at a time, tagging each line with the
 * latest source point so the output maps back to the source. Expressions become owned temporaries
 * named t0, t1 and so on. Protected wraps each statement in a try block, inserts their
 * declarations at its top and releases every one in the catch before rethrowing. Symbols resolve
 * to global slots, global names, reference boxes or plain locals. By-reference arguments are boxed
 * before a call and written back after it. A binary expression over plain locals and literals may
 * be emitted inline behind type guards, and AsyncSlots moves the Value locals of emitted async
 * bodies into frame slots.
 */
using System.Collections.Immutable;
using System.Globalization;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Telsaren.CompiledRuntime;

namespace Telsaren.Compiler.CSharp;

/// <summary>
/// The emitter's shared writing rules: lines and source points, owned temporaries, storage of
/// locals, cells and globals, by-reference arguments and literals.
/// Every expression is evaluated inside Protected, which declares its temporaries up front and
/// releases them when the statement fails; on the normal path each consumer releases its inputs,
/// and the statement ends by draining the destructions those releases queued.
/// </summary>
public sealed partial class CSharpEmitter
{
    /// <summary>
    /// Pushed on _compounds while a compound assignment emits; Result is empty while the operation
    /// emits and names the operation's temporary while the write emits.
    /// </summary>
    private sealed record CompoundFrame(BoundExpression Target, string Result);

    /// <summary>
    /// Each emitted line is paired with the most recent source point, or null before the first one;
    /// points are only appended here, never removed.
    /// </summary>
    private void Line(string text) => _code.Add((text, _points.Count == 0 ? null : _points[^1]));

    private void Point(BoundSourcePoint source)
    {
        // Recording the point before emitting the call means this line and every later one carry
        // it until another point is added.
        _points.Add(source);
        Line("e.SetSourcePoint(" + Location(source.Location) + ");");
    }

    /// <summary>A statement boundary: a stop for the debugger, only in Debug images.</summary>
    private void Sequence(BoundSourcePoint source)
    {
        // Outside Debug images neither the point nor the line is recorded, so the lines that
        // follow keep the previous source point.
        if (_instrumentation != CompiledInstrumentation.Debug) return;
        _points.Add(source);
        Line("e.DebugPoint(" + Location(source.Location) + ");");
    }

    private void DebugReturned(BoundSourcePoint source)
    {
        // Only Debug images get this line; it carries the call's location but, unlike Sequence,
        // records no new source point.
        if (_instrumentation == CompiledInstrumentation.Debug) Line("e.DebugCallReturned(" + Location(source.Location) + ");");
    }

    private void DebugScope()
    {
        // The _label suffix keeps each scope variable unique within the generated method, for
        // example debugScope7.
        if (_instrumentation == CompiledInstrumentation.Debug) Line("using var debugScope" + _label++ + " = e.EnterDebugScope();");
    }

    private void DebugLocal(BoundSymbol symbol)
    {
        // Globals are skipped; the local's value is captured in a lambda so it is read when the
        // debugger asks, through the box for captured or ByRef locals.
        if (_instrumentation == CompiledInstrumentation.Debug && !symbol.IsGlobal)
            Line($"e.RegisterDebugLocal({Quote(symbol.Id)}, {Quote(symbol.DisplayName)}, () => {StorageValue(symbol)});");
    }

    private (string Continue, string Exit) Labels()
    {
        // Both labels share one id, so a counter at 5 yields continue5 and exit5, and the next
        // call gets 6.
        int id = _label++;
        return ("continue" + id, "exit" + id);
    }

    /// <summary>
    /// Produces a quoted, escaped C# string literal; a null text emits the null keyword.
    /// </summary>
    private static string Quote(string? text) => text is null ? "null" : SymbolDisplay.FormatLiteral(text, true);

    private static string Bool(bool value) => value ? "true" : "false";

    /// <summary>
    /// Line and column are printed with the invariant culture, so the generated source does not
    /// depend on the compiler's locale.
    /// </summary>
    private static string Location(SourceLocation location) =>
        $"new SourceLocation({Quote(location.File)}, {location.Line.ToString(CultureInfo.InvariantCulture)}, {location.Column.ToString(CultureInfo.InvariantCulture)})";

    private string Local(BoundSymbol symbol)
    {
        // Names are handed out in order of first use: the first symbol seen becomes l0, the next
        // l1, and asking again for the same id returns the same name.
        if (!_locals.TryGetValue(symbol.Id, out string? name)) _locals.Add(symbol.Id, name = "l" + _locals.Count.ToString(CultureInfo.InvariantCulture));
        return name;
    }

    /// <summary>A captured local or a ByRef parameter holds a reference box rather than its value.</summary>
    private bool IsBoxed(BoundSymbol symbol) => !symbol.IsGlobal && (symbol.IsByRef || _cells.Contains(symbol.Id));

    /// <summary>
    /// Indexing throws KeyNotFoundException for a global without a slot, so callers test
    /// _globalSlots first.
    /// </summary>
    private string GlobalSlot(BoundSymbol symbol) => _globalSlots[symbol.Id].ToString(CultureInfo.InvariantCulture);

    /// <summary>An owned copy of the symbol's current value.</summary>
    private string ReadStorage(BoundSymbol symbol) =>
        symbol.IsGlobal ? _globalSlots.ContainsKey(symbol.Id) ? $"e.ReadGlobalSlotOwned({GlobalSlot(symbol)})" : $"e.ReadGlobalOwned({Quote(symbol.Id)})"
        : IsBoxed(symbol) ? $"e.ReadReferenceOwned({Local(symbol)})"
        : $"e.CopyOwned({Local(symbol)})";

    /// <summary>The symbol's current value, borrowed.</summary>
    private string StorageValue(BoundSymbol symbol) =>
        symbol.IsGlobal ? ReadStorage(symbol) : IsBoxed(symbol) ? Local(symbol) + ".AsRef.Value" : Local(symbol);

    /// <summary>A statement that stores a borrowed value; the caller still releases it.</summary>
    private string WriteStorage(BoundSymbol symbol, string value) =>
        symbol.IsGlobal ? _globalSlots.ContainsKey(symbol.Id) ? $"e.SetGlobalSlot({GlobalSlot(symbol)}, {value});" : $"e.SetGlobal({Quote(symbol.Id)}, {value});"
        : IsBoxed(symbol) ? $"e.SetByRefValueFromNative({Local(symbol)}, {value});"
        : $"e.ReplaceOwned(ref {Local(symbol)}, {value});";

    /// <summary>Moves an owned temporary into a plain local, releasing the value it held.</summary>
    private string StorageWrite(BoundSymbol symbol, string value) =>
        $"e.ReleaseOwned(ref {Local(symbol)}); {Local(symbol)} = e.TakeOwned(ref {value})";

    /// <summary>Replaces the slot's value with a reference box holding it.</summary>
    private void BoxSlot(string slot)
    {
        // The box name draws on _label, so several boxings in one method never collide.
        string box = "box" + _label++;
        // The box is created from the slot's value before the slot is released, and only then is
        // the box moved into the slot; releasing first would box a value already given up.
        Line($"Value {box} = e.CreateReferenceOwned({slot}); e.ReleaseOwned(ref {slot}); {slot} = e.TakeOwned(ref {box});");
    }

    private string DeclareTemp()
    {
        // Temporaries are numbered from a counter that only grows, so names stay unique across
        // nested Protected blocks.
        string name = "t" + _temporary++.ToString(CultureInfo.InvariantCulture);
        // Registering the name in the current list is what makes Protected declare it and release
        // it on failure, and what lets ReleaseInputs recognise it as owned.
        _ownedTemporaries.Add(name);
        return name;
    }

    private string Temp(string code, BoundSourcePoint source)
    {
        // The source point is set before the assignment, so an error raised while computing the
        // value reports this expression's location.
        Point(source);
        string name = DeclareTemp();
        Line(name + " = " + code + ";");
        return name;
    }

    private string Complete(string code, BoundSourcePoint source, params string[] inputs)
    {
        string result = Temp(code, source);
        // Inputs are released only after the result line, because the generated code still reads
        // them while computing it.
        ReleaseInputs(inputs);
        return result;
    }

    /// <summary>Releases the given temporaries; names that are no temporaries (borrowed storage) are left alone.</summary>
    private void ReleaseInputs(params string[] inputs)
    {
        // A name counts as owned only if it is in the current statement's list. Borrowed storage
        // such as l0, boxes of boxed locals and shared class receivers therefore produce no
        // release line.
        foreach (string input in inputs)
            if (_ownedTemporaries.Contains(input)) Line("e.ReleaseOwned(ref " + input + ");");
    }

    /// <summary>
    /// Evaluates the expression inside a protected block and hands the name of its result to use,
    /// which is responsible for releasing it.
    /// </summary>
    private void Protected(BoundExpression expression, Action<string> use) => Protected(() => use(Expression(expression)));

    private void Protected(Action emit)
    {
        // Each statement gets its own temporary list, and the enclosing one is restored in
        // finally, so a nested Protected neither declares nor releases the outer statement's
        // temporaries.
        List<string> outer = _ownedTemporaries;
        _ownedTemporaries = [];
        try
        {
            Line("{");
            // Remembers where the try line sits; declarations are inserted there afterwards, once
            // the block's full set of temporaries is known, and they take that line's source
            // point.
            int declarations = _code.Count;
            Line("try {");
            emit();
            // Objects released by the statement are destroyed before the next statement runs.
            Line("e.Drain();");
            Line("} catch {");
            // Every temporary is declared with Value.NothingValue ahead of the try, so the catch
            // can name each one whether or not the failure came before its assignment.
            foreach (string temporary in _ownedTemporaries) Line("e.ReleaseOwned(ref " + temporary + ");");
            Line("throw;");
            Line("}");
            Line("}");
            // With no temporaries no line is inserted; for t0 and t1 the inserted line reads Value
            // t0 = Value.NothingValue, t1 = Value.NothingValue;.
            if (_ownedTemporaries.Count != 0)
                _code.Insert(declarations, ("Value " + string.Join(", ", _ownedTemporaries.Select(name => name + " = Value.NothingValue")) + ";", _code[declarations].Source));
        }
        finally { _ownedTemporaries = outer; }
    }

    private string Condition(BoundExpression condition)
    {
        string flag = "condition" + _label++;
        // The flag is declared before the protected block's opening brace, so the code that
        // follows can still read it after the block closes.
        Line("bool " + flag + " = false;");
        // The truthiness is copied into the plain bool before the condition's temporary is
        // released.
        Protected(condition, value => { Line(flag + " = " + value + ".IsTruthy;"); ReleaseInputs(value); });
        return flag;
    }

    /// <summary>
    /// Only Profile images wrap the call in a lambda handed to e.ProfileCallOwned with the callee's
    /// name and location; other images emit the call unchanged.
    /// </summary>
    private string Profiled(string code, string name, BoundSourcePoint source) =>
        _instrumentation == CompiledInstrumentation.Profile ? $"e.ProfileCallOwned({Quote(name)}, {Location(source.Location)}, () => {code})" : code;

    /// <summary>
    /// A type parameter is looked up by name at run time through e.GenericType; any other type must
    /// name a class that e.RequireClass finds.
    /// </summary>
    private string TypeToken(BoundValueType type) =>
        type.IsTypeParameter ? $"e.GenericType({Quote(type.Name)})" : $"e.RequireClass({Quote(type.Name)})";

    /// <summary>
    /// Only a literal initialiser becomes the field's default; any other expression leaves
    /// Value.NothingValue here.
    /// </summary>
    private static string FieldDefault(BoundExpression? value) => value is BoundLiteral literal ? Literal(literal) : "Value.NothingValue";

    /// <summary>
    /// Maps a literal's value to a runtime constructor. A double is emitted as its raw 64-bit
    /// pattern, so values such as -0.0 or NaN keep their exact bits. An int is widened to long for
    /// IntegralLiteral, and any other value type throws.
    /// </summary>
    private static string Literal(BoundLiteral literal) => literal.Value switch
    {
        null => "Value.NothingValue",
        bool value => value ? "Value.True" : "Value.False",
        string value => "Value.Str(" + Quote(value) + ")",
        double value => "Value.Dbl(BitConverter.Int64BitsToDouble(" + BitConverter.DoubleToInt64Bits(value).ToString(CultureInfo.InvariantCulture) + "L))",
        decimal value => "Value.Decimal(" + value.ToString(CultureInfo.InvariantCulture) + "m)",
        long value => IntegralLiteral(value, literal.Type),
        int value => IntegralLiteral(value, literal.Type),
        _ => throw new ArgumentException("Unsupported literal value.")
    };

    private static string IntegralLiteral(long value, BoundValueType type)
    {
        // long.MinValue is written by name; any other value is printed in invariant digits with an
        // L suffix, so 42 becomes 42L.
        string number = value == long.MinValue ? "long.MinValue" : value.ToString(CultureInfo.InvariantCulture) + "L";
        // The literal's declared type picks the constructor: for Integer32 the value 42 yields
        // Value.Int32(unchecked((int)42L)), where the unchecked cast wraps out-of-range values. An
        // unknown type name falls back to Value.Int.
        return type.Name switch
        {
            "Integer32" => "Value.Int32(unchecked((int)" + number + "))",
            "UInteger32" => "Value.UInt32(unchecked((uint)" + number + "))",
            "Currency" => "Value.Currency(" + number + ")",
            "Duration" => "Value.Duration(" + number + ")",
            "DateTime" => "Value.DateTime(new DateTime(" + number + "))",
            "Colour" => "Value.Colour(" + number + ")",
            "Double" => "Value.Dbl(" + number + ")",
            _ => "Value.Int(" + number + ")",
        };
    }

    /// <summary>
    /// Maps a token to its C# operator text; any token not listed throws ArgumentException.
    /// </summary>
    private static string ScalarOperator(TokenType operation) => operation switch
    {
        TokenType.Plus => "+",
        TokenType.Minus => "-",
        TokenType.Star => "*",
        TokenType.Slash => "/",
        TokenType.Less => "<",
        TokenType.Greater => ">",
        TokenType.LessEqual => "<=",
        TokenType.GreaterEqual => ">=",
        TokenType.Equal => "==",
        TokenType.NotEqual => "!=",
        _ => throw new ArgumentException("No scalar operator for " + operation + ".")
    };

    /// <summary>
    /// A by-reference argument gets a reference box: a boxed local passes its own box, any other
    /// target a new box holding its current value, written back after the call.
    /// </summary>
    private Dictionary<int, string> PrepareReferences(ImmutableArray<BoundExpression> arguments)
    {
        // Keys are argument indexes; arguments that are not by-reference get no entry.
        Dictionary<int, string> references = [];
        for (int index = 0; index < arguments.Length; index++)
        {
            if (arguments[index] is not BoundReferenceArgument reference) continue;
            // A boxed local already holds a box, so the call shares it and any write reaches the
            // local directly. Its name is no temporary, which is how WriteReferences knows to skip
            // it.
            if (reference.Target is BoundRead { Symbol: var symbol } && IsBoxed(symbol)) { references.Add(index, Local(symbol)); continue; }
            string current = Expression(reference.Target);
            // Any other target is read once, wrapped in a new box that is an owned temporary, and
            // the value that was read is released.
            references.Add(index, Complete($"e.CreateReferenceOwned({current})", reference.Source, current));
        }
        return references;
    }

    private void WriteReferences(ImmutableArray<BoundExpression> arguments, Dictionary<int, string> references)
    {
        foreach ((int index, string box) in references)
        {
            // A box that is not an owned temporary belongs to a boxed local and needs no
            // write-back.
            if (!_ownedTemporaries.Contains(box)) continue;
            var reference = (BoundReferenceArgument)arguments[index];
            // The value after the call is read out of the box into an owned temporary before the
            // target is written.
            string value = Temp($"e.ReadReferenceOwned({box})", reference.Source);
            switch (reference.Target)
            {
                case BoundRead read: Line(WriteStorage(read.Symbol, value)); break;
                // For a field target the receiver is evaluated again after the call, then released
                // once the field is set.
                case BoundFieldRead field: { string receiver = Expression(field.Receiver); Line($"e.SetField({receiver}, {Quote(field.Name)}, {value});"); ReleaseInputs(receiver); break; }
                case BoundPropertyRead property:
                {
                    // The shared flag is not needed here: a shared class receiver is no temporary,
                    // so ReleaseInputs leaves it alone anyway.
                    string receiver = PropertyReceiver(property.Receiver, out _);
                    // A missing setter runtime name is passed as an empty string.
                    Line($"e.SetSourceProperty({receiver}, {Quote(property.Name)}, {Quote(reference.SetterRuntimeName ?? "")}, {value});");
                    ReleaseInputs(receiver);
                    break;
                }
                case BoundIndexRead indexed:
                {
                    // Receiver and indices are evaluated again after the call, so the write goes
                    // to wherever they point at that moment.
                    string receiver = Expression(indexed.Receiver);
                    string[] indices = indexed.Indices.Select(Expression).ToArray();
                    // A single index is passed as one value; two or more are wrapped in a new
                    // Value[] array.
                    Line($"e.SetIndex({receiver}, {(indices.Length == 1 ? indices[0] : $"new Value[] {{ {string.Join(", ", indices)} }}")}, {value});");
                    ReleaseInputs([receiver, .. indices]);
                    break;
                }
                default: throw new ArgumentException("Unsupported by-reference argument target.");
            }
            // Releasing both the read value and the box ends the temporary box's life;
            // WriteStorage only borrowed the value.
            ReleaseInputs(value, box);
        }
    }

    /// <summary>
    /// A class named as a receiver is a shared receiver: it is no owned temporary.
    /// </summary>
    private string PropertyReceiver(BoundExpression receiver, out bool shared)
    {
        // Only a class value that is neither a runtime type parameter nor the current class
        // receiver counts as shared; it is rebuilt through e.RequireClass rather than evaluated
        // into a temporary.
        shared = receiver is BoundClassValue { IsRuntimeTypeParameter: false, IsCurrentClassReceiver: false };
        return shared ? $"Value.Class(e.RequireClass({Quote(((BoundClassValue)receiver).ClassName)}))" : Expression(receiver);
    }

    private string CheckedIndexer(BoundExpression receiver, ImmutableArray<BoundExpression> arguments, BoundIndexerBinding binding, bool setter, BoundSourcePoint source)
    {
        string target = Expression(receiver);
        Dictionary<int, string> references = PrepareReferences(arguments);
        // A by-reference argument passes an owned copy of its box's contents, and other arguments
        // pass their evaluated values. The order is receiver, then boxes, then argument values.
        string[] values = arguments.Select((argument, index) => references.TryGetValue(index, out string? reference) ? Temp($"e.CopyOwned({reference})", argument.Source) : Expression(argument)).ToArray();
        // The setter flag, the runtime name and each argument's by-reference flag are encoded into
        // one string handed to the runtime.
        string invocation = IndexerInvocation.Encode(setter, binding.RuntimeName, arguments.Select(argument => argument is BoundReferenceArgument).ToArray());
        string result = Temp($"e.InvokeCheckedIndexerOwned({target}, new Value[] {{ {string.Join(", ", values)} }}, {Quote(invocation)})", source);
        // Write-back runs after the invocation and before the receiver and argument values are
        // released.
        WriteReferences(arguments, references);
        ReleaseInputs([target, .. values]);
        return result;
    }

    /// <summary>
    /// Built-in methods and callables dispatch through a per-call-site cache; without a receiver
    /// the call is dispatched by name.
    /// </summary>
    private string SiteInvocation(BoundCall call, string receiver, string arguments, string typeArguments) =>
        call.Receiver is null
            ? $"e.InvokeDynamicTransferredOwned({Quote(call.Target)}, {receiver}, {arguments}, typeArguments: {typeArguments})"
            : $"e.InvokeSourceSiteTransferredOwned({_sourceSite++}, {Quote(call.Target)}, {receiver}, {arguments}, typeArguments: {typeArguments})";

    /// <summary>
    /// The operation reads the target through the innermost frame; the write then reads the
    /// operation's result from it. The write's value is the assignment's value.
    /// </summary>
    private string Compound(BoundCompoundAssignment compound)
    {
        string operation;
        // The operation emits first, with an empty Result because nothing has been computed yet;
        // the frame lets reads of the target inside it find the innermost compound.
        _compounds.Push(new CompoundFrame(compound.Target, ""));
        try { operation = Expression(compound.Operation); }
        finally { _compounds.Pop(); }
        string write;
        // The write sees the operation's temporary as Result; popping in finally keeps the stack
        // balanced if emission throws.
        _compounds.Push(new CompoundFrame(compound.Target, operation));
        try { write = Expression(compound.Write); }
        finally { _compounds.Pop(); }
        // The operation's temporary is released only after the write has read it, and the write's
        // result stays owned by the caller.
        ReleaseInputs(operation);
        return write;
    }

    /// <summary>
    /// A binary operation over numbers or booleans whose operands are literals or plain locals is
    /// computed inline behind a type guard; any other value takes the general path.
    /// </summary>
    private bool TryPrimitiveExpression(BoundExpression expression, out string primitive)
    {
        primitive = "";
        // The inline path is tried only when optimising, with no instrumentation, outside async
        // bodies, when fallback is not forced, and only for a binary expression.
        if (!_optimize || _instrumentation != CompiledInstrumentation.None || _primitiveFallback || _async || expression is not BoundBinary) return false;
        // Each call builds a fresh walk, because a run consumes labels and fills its lists; the
        // first run here only tests whether the expression qualifies.
        PrimitiveWalk? Walk()
        {
            PrimitiveWalk walk = new(this);
            return walk.Run(expression) ? walk : null;
        }
        if (Walk() is null) return false;
        // The result is an owned temporary of the surrounding statement, assigned on both the
        // inline and the general path.
        string result = DeclareTemp();
        // The general path evaluates the expression the ordinary way and moves its temporary into
        // the result, so the caller gets one name either way.
        new PrimitiveWalkStoreEmission(Walk, this, walk => Line(result + " = " + walk.Value + ";"),
            () => { string value = ExpressionCore(expression); Line(result + " = e.TakeOwned(ref " + value + ");"); }, expression.Source).Emit();
        primitive = result;
        return true;
    }

    private bool TryPrimitiveStatement(BoundExpression expression) => false;

    private bool TryPrimitiveInitializer(BoundDeclare declaration) => false;

    private bool ScalarRegion(BoundStatement loop) => false;

    /// <summary>
    /// The scalar subset: Integer and Boolean literals, locals, assignments, arithmetic,
    /// comparisons, logic and conditionals; calls only as the method's own recursion or as an
    /// Integer binary primitive that the execution supplies.
    /// </summary>
    private static bool ScalarExpression(BoundExpression expression, HashSet<string> operations, Func<BoundCall, bool>? selfCall, ScalarRegionAnalysis? region)
    {
        // Both helpers pass the same operation set, self-call test and region down through the
        // recursion.
        bool Scalar(BoundExpression child) => ScalarExpression(child, operations, selfCall, region);
        // With a region, its verdict on the symbol decides; without one, ScalarSymbol does.
        bool Symbol(BoundSymbol symbol) => region?.Reference(symbol) ?? ScalarSymbol(symbol);
        // Any node not listed makes the whole expression non-scalar. An integral literal must be
        // typed Integer, and arithmetic and ordering need Integer operands of one type. When
        // selfCall is given it alone judges every call. For a native Integer call, the name before
        // the first '/' is recorded; the && chain adds it only once all other tests pass, and the
        // non-short-circuit | true keeps an already recorded name from failing the test.
        return expression switch
        {
            BoundLiteral { Value: long } literal => literal.Type == BoundValueType.Integer,
            BoundLiteral { Value: bool } => true,
            BoundRead read => Symbol(read.Symbol),
            BoundAssign assign => Symbol(assign.Symbol) && assign.Value.Type == assign.Symbol.Type && Scalar(assign.Value),
            BoundDiscard discard => Scalar(discard.Value),
            BoundUnary unary => (unary.Operator == TokenType.Not ? unary.Operand.Type == BoundValueType.Boolean : unary.Operator == TokenType.Minus && unary.Operand.Type == BoundValueType.Integer) && Scalar(unary.Operand),
            BoundBinary binary => binary.Left.Type == binary.Right.Type && Scalar(binary.Left) && Scalar(binary.Right) && binary.Operator switch
            {
                TokenType.Plus or TokenType.Minus or TokenType.Star or TokenType.Mod or TokenType.Less or TokenType.Greater or TokenType.LessEqual or TokenType.GreaterEqual => binary.Left.Type == BoundValueType.Integer,
                TokenType.Equal or TokenType.NotEqual => true,
                _ => false,
            },
            BoundLogical logical => logical.Left.Type == BoundValueType.Boolean && logical.Right.Type == BoundValueType.Boolean && Scalar(logical.Left) && Scalar(logical.Right),
            BoundConditional conditional => conditional.Condition.Type == BoundValueType.Boolean && conditional.Then.Type == conditional.Else.Type && ScalarType(conditional.Then.Type) && Scalar(conditional.Condition) && Scalar(conditional.Then) && Scalar(conditional.Else),
            BoundCall call when selfCall is not null => selfCall(call) && call.Arguments.All(Scalar),
            BoundCall { Kind: BoundCallKind.NativeInstance, DeclaringType: "Integer", Receiver: { } receiver } call =>
                call.Type == BoundValueType.Integer && call.GenericTypeArguments.IsEmpty && call.Arguments.Length == 1 && receiver.Type == BoundValueType.Integer && call.Arguments[0].Type == BoundValueType.Integer
                && Scalar(receiver) && Scalar(call.Arguments[0]) && operations.Add(call.Target.Split('/')[0]) | true,
            _ => false,
        };
    }

    /// <summary>
    /// Rewrites an async body so that its Value locals live in the frame's slots, keeping one
    /// line for each original line.
    /// </summary>
    private sealed class AsyncSlots(Dictionary<string, int> slots) : CSharpSyntaxRewriter
    {
        /// <summary>
        /// Slot expressions index state.Slots directly, so index 2 gives state.Slots[2].
        /// </summary>
        private static string Slot(int index) => "state.Slots[" + index.ToString(CultureInfo.InvariantCulture) + "]";

        public override SyntaxNode? VisitIdentifierName(IdentifierNameSyntax node)
        {
            // Member names after a dot, named-argument labels and identifiers without a slot are
            // left as they are, so x.Value or typeArguments: stays untouched.
            if (node.Parent is MemberAccessExpressionSyntax access && access.Name == node || node.Parent is NameColonSyntax
                || !slots.TryGetValue(node.Identifier.ValueText, out int index)) return base.VisitIdentifierName(node);
            // Trivia is copied from the old identifier, so spacing and line breaks, and with them
            // the line count, are kept.
            return SyntaxFactory.ParseExpression(Slot(index)).WithTriviaFrom(node);
        }

        public override SyntaxNode? VisitLocalDeclarationStatement(LocalDeclarationStatementSyntax node)
        {
            // Only declarations whose type is written exactly as Value and that are not using
            // declarations are rewritten; everything else is visited normally.
            if (node.Declaration.Type.ToString() != "Value" || node.UsingKeyword != default) return base.VisitLocalDeclarationStatement(node);
            // Each initialised variable becomes an assignment to its slot, with the initialiser
            // itself rewritten. Variables without an initialiser disappear, and a declared Value
            // variable with no slot makes the lookup throw.
            string assignments = string.Concat(node.Declaration.Variables.Where(variable => variable.Initializer is not null)
                .Select(variable => Slot(slots[variable.Identifier.ValueText]) + " = " + Visit(variable.Initializer!.Value)!.ToString() + "; "));
            // A declaration with no initialisers becomes an empty statement; otherwise a braced
            // block, so Value t0 = x, t1; becomes { state.Slots[0] = x; } when t0 has slot 0.
            return SyntaxFactory.ParseStatement(assignments.Length == 0 ? ";" : "{ " + assignments + "}").WithTriviaFrom(node);
        }
    }
}

public sealed partial class CSharpEmitter
{
    private sealed partial class PrimitiveWalk
    {
        /// <summary>
        /// The emitter the walk writes through; its _label counter is shared, so walk names never
        /// clash with other labels.
        /// </summary>
        private readonly CSharpEmitter er;

        public PrimitiveWalk(CSharpEmitter emitter) => er = emitter;

        public List<string> Declarations { get; } = [];
        public List<string> Checks { get; } = [];
        public List<string> Stores { get; } = [];
        public List<(BoundExpression Expression, string Value)> Bindings { get; } = [];
        public string Value { get; private set; } = "";
        public bool DrainFast { get; init; }

        public bool Run(BoundExpression expression)
        {
            string? value = Operand(expression);
            // A walk fails when any operand is unsupported or when it produced no type check, so
            // an expression with nothing to guard takes the general path.
            if (value is null || Checks.Count == 0) return false;
            Value = value;
            return true;
        }

        /// <summary>
        /// Names such as primitive12 come from the emitter's label counter.
        /// </summary>
        private string Fresh() => "primitive" + er._label++.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Only long, double and bool literals, reads and binary nodes are handled; any other node
        /// yields null and fails the whole walk.
        /// </summary>
        private string? Operand(BoundExpression node) => node switch
        {
            BoundLiteral { Value: long or double or bool } literal => CSharpEmitter.Literal(literal),
            BoundRead => Receiver(node),
            BoundBinary binary => Binary(binary),
            _ => null,
        };

        /// <summary>Only a plain local is read in place; globals and boxed locals take the general path.</summary>
        private string? Receiver(BoundExpression node) =>
            node is BoundRead { Symbol: var symbol } && !symbol.IsGlobal && !er.IsBoxed(symbol) ? StorageValue(symbol) : null;
    }
}
