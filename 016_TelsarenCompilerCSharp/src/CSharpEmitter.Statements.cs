/*
 * Turns bound statements into C# source text, written line by line through Line, that drives the
 * compiled runtime object `e`. Block is the entry point: it hoists a block's locals, dispatches
 * each statement, and wraps the block in try/finally so its owned slots are released and e.Drain
 * runs however the block is left. Loops become label-and-goto regions; while a loop's body is
 * emitted, its labels sit in _loops and its owning helper level in _loopOwners. Try bodies,
 * handlers and finallies become local helper functions returning CompiledControlFlow, so a return
 * or loop jump that has to cross a helper boundary travels as a record that Try dispatches once
 * the chosen finally has run.
 */
using Telsaren.CompiledRuntime;

namespace Telsaren.Compiler.CSharp;

public sealed partial class CSharpEmitter
{
    private void Block(BoundBlock block)
    {
        Line("{");
        DebugScope();
        // Non-global declarations are hoisted to the top of the block and set to
        // Value.NothingValue, so the finally below can release every slot whether or not control
        // ever reached its declaration.
        string[] locals = block.Statements.OfType<BoundDeclare>()
            .Where(declaration => !declaration.Symbol.IsGlobal)
            .Select(declaration => Local(declaration.Symbol)).ToArray();
        foreach (string local in locals) Line("Value " + local + " = Value.NothingValue;");
        Line("try {");
        foreach (BoundStatement statement in block.Statements)
        {
            // Checked once per statement while emitting, so cancelling stops code generation, not
            // the generated program.
            _cancellation.ThrowIfCancellationRequested();
            // Blocks and loops get no sequence point here: nested blocks mark their own
            // statements, and each loop calls Sequence itself after its check label, once per
            // iteration.
            if (statement is not (BoundBlock or BoundWhile or BoundFor or BoundDoLoop or BoundForEach)) Sequence(statement.Source);
            switch (statement)
            {
                case BoundBlock nested: Block(nested); break;
                case BoundDeclare declaration:
                    // TryPrimitiveInitializer is tried first; Protected is used only when it emits
                    // nothing. Protected hands the callback the C# expression that holds the
                    // evaluated value.
                    if (!TryPrimitiveInitializer(declaration)) Protected(declaration.Initializer, value =>
                    {
                        // A global is defined in the execution; a captured local is boxed once it
                        // holds its first value.
                        if (declaration.Symbol.IsGlobal) { Line($"e.DefineGlobal({Quote(declaration.Symbol.Id)}, {value});"); Line($"e.ReleaseOwned(ref {value});"); return; }
                        Line(Local(declaration.Symbol) + " = e.TakeOwned(ref " + value + ");");
                        if (_cells.Contains(declaration.Symbol.Id)) BoxSlot(Local(declaration.Symbol));
                    });
                    // Only locals are reported to the debugger, after their initialization code.
                    if (!declaration.Symbol.IsGlobal) DebugLocal(declaration.Symbol);
                    break;
                // These four statements evaluate nothing, so they emit only a location point and
                // one runtime call with quoted names.
                case BoundActivateClass activate: Point(activate.Source); Line("e.ActivateClass(" + Quote(activate.ClassName) + ");"); break;
                case BoundActivateMethod activate: Point(activate.Source); Line("e.ActivateMethod(" + Quote(activate.MethodId) + ");"); break;
                case BoundDeclareEvent declaration: Point(declaration.Source); Line($"e.DeclareEvent({Quote(declaration.ClassName)}, {Quote(declaration.EventName)});"); break;
                case BoundBindEventHandler handler: Point(handler.Source); Line($"e.BindEventHandler({Quote(handler.ClassName)}, {Quote(handler.EventOwner)}, {Quote(handler.EventName)}, {Quote(handler.MethodId)});"); break;
                case BoundEventSubscription subscription: Protected(() =>
                {
                    // The receiver is evaluated before the handler, both before the location
                    // point, and both are released once ChangeEventHandler has used them.
                    string receiver = Expression(subscription.Receiver), handler = Expression(subscription.Handler);
                    Point(subscription.Source);
                    Line($"e.ChangeEventHandler({receiver}, {Quote(subscription.EventOwner)}, {Quote(subscription.EventName)}, {handler}, {Bool(subscription.Remove)});");
                    ReleaseInputs(receiver, handler);
                }); break;
                case BoundRaiseEvent raise: Protected(() =>
                {
                    string receiver = Expression(raise.Receiver);
                    string[] arguments = raise.Arguments.Select(Expression).ToArray();
                    Point(raise.Source);
                    // The arguments go to RaiseEvent as a span built from the evaluated
                    // temporaries, in source order, and are released together with the receiver
                    // afterwards.
                    Line($"e.RaiseEvent({receiver}, {Quote(raise.EventOwner)}, {Quote(raise.EventName)}, (ReadOnlySpan<Value>)[{string.Join(", ", arguments)}]);");
                    ReleaseInputs([receiver, .. arguments]);
                }); break;
                case BoundDeclareShared shared: Protected(shared.Initializer, value =>
                {
                    Line($"e.DeclareShared({Quote(shared.ClassName)}, {Quote(shared.Storage.Name)}, {value}, {Quote(shared.Storage.MetadataTypeName)}, {Bool(shared.Storage.IsReadonly)});");
                    ReleaseInputs(value);
                }); break;
                case BoundActivateProperty property:
                {
                    var declared = property.Property;
                    // One closure serves both branches. Without a field default, the literal
                    // Value.NothingValue is passed and there is nothing to release.
                    Action<string> update = value => Line($"e.DeclareProperty({Quote(property.ClassName)}, {Quote(declared.Name)}, {Quote(declared.Type.Name)}, {Bool(declared.IsShared)}, {Bool(declared.IsComputed)}, {Bool(declared.IsReadonly)}, {value});");
                    if (property.Field?.Default is null) update("Value.NothingValue");
                    else Protected(property.Field.Default, value => { update(value); ReleaseInputs(value); });
                    break;
                }
                case BoundEvaluate evaluate:
                {
                    // A discard wrapper is looked through so that an assignment under it can still
                    // take the fast path.
                    var target = evaluate.Expression is BoundDiscard discard ? discard.Value : evaluate.Expression;
                    var assignment = target as BoundAssign;
                    // Fast path: when optimizing without instrumentation, a call result assigned
                    // to a local that is neither by-ref nor captured in a cell is written straight
                    // to storage through StorageWrite. Otherwise TryPrimitiveStatement is tried,
                    // and as a last resort the whole expression is evaluated and its value
                    // released.
                    if (_optimize && _instrumentation == CompiledInstrumentation.None && assignment?.Symbol is { IsGlobal: false, IsByRef: false } variable && assignment.Value is BoundCall or BoundCallableCall && !_cells.Contains(assignment.Symbol.Id)) Protected(assignment.Value, value => Line(StorageWrite(variable, value) + ";"));
                    else if (!TryPrimitiveStatement(target)) Protected(evaluate.Expression, value => ReleaseInputs(value));
                    break;
                }
                // The debug hook is emitted only under Debug instrumentation, but every breakpoint
                // statement still gets a SafePoint.
                case BoundBreakpoint breakpoint: Point(breakpoint.Source); if (_instrumentation == CompiledInstrumentation.Debug) Line("e.DebugBreakpoint(" + Location(breakpoint.Source.Location) + ");"); Line("e.SafePoint();"); break;
                case BoundReturn returned:
                    // Direct return is allowed only outside helpers (_helper == 0), when
                    // optimizing without instrumentation, outside async code and constructors, and
                    // only for a literal or a plain read, which need no protected evaluation.
                    if (_helper == 0 && _optimize && _instrumentation == CompiledInstrumentation.None && !_async && _currentMethodKind != BoundMethodKind.Constructor && returned.Value is BoundLiteral or BoundRead)
                    {
                        Point(returned.Source);
                        Line("return " + (returned.Value is BoundLiteral constant ? Literal(constant) : ReadStorage(((BoundRead)returned.Value).Symbol)) + ";");
                        break;
                    }
                    // Inside a helper a plain return would only leave the local function, so the
                    // value is wrapped in a Return control record for the enclosing Try to pass on
                    // after its finally runs.
                    Protected(returned.Value, value => Line(_helper == 0 ? "return " + value + ";" : $"return new CompiledControlFlow {{ Kind = CompiledControlFlowKind.Return, Result = {value} }};"));
                    break;
                case BoundIf condition:
                {
                    // The condition is emitted before the location point. The else branch is
                    // always written, even for an empty Else block.
                    string value = Condition(condition.Condition);
                    Point(condition.Source);
                    Line("if (" + value + ")");
                    Block(condition.Then);
                    Line("else");
                    Block(condition.Else);
                    break;
                }
                case BoundWhile loop:
                    // ScalarRegion is tried first and returns true once it has emitted the whole
                    // loop. Only then is the generic While skipped.
                    if (!ScalarRegion(loop))
                        While(loop);
                    break;
                case BoundDoLoop loop: DoLoop(loop); break;
                case BoundFor loop:
                    if (!ScalarRegion(loop))
                        For(loop);
                    break;
                case BoundForEach loop: ForEach(loop); break;
                case BoundLoopJump jump:
                {
                    Point(jump.Source);
                    (string Continue, string Exit) labels = _loops[jump.LoopId];
                    // When the loop's labels were emitted at the current helper level, a plain
                    // goto works. Otherwise goto cannot leave the local function, so a Jump record
                    // carrying the loop id, the continue flag and the transfer origin is returned,
                    // and Try at the owning level turns it back into a goto.
                    Line(_loopOwners[jump.LoopId] == _helper ? "goto " + (jump.IsContinue ? labels.Continue : labels.Exit) + ";" : $"control{_helper} = CompiledControlFlow.Jump({Quote(jump.LoopId)}, {(jump.IsContinue ? "true" : "false")}, {jump.TransferOrigin}); return control{_helper};");
                    break;
                }
                // A throw inside a try helper leaves the helper as an exception too, so Try's
                // handlers see it the same way.
                case BoundThrow thrown: Protected(thrown.Value, value => { Point(thrown.Source); Line("e.Throw(" + value + ");"); }); break;
                case BoundTry guarded: Try(guarded); break;
                // Only the statement kinds listed above can be emitted. Anything else fails code
                // generation.
                default: throw new ArgumentException("Unknown validated bound statement.");
            }
        }
        Line("} finally {");
        // Slots are released in reverse declaration order. A later local is released before an
        // earlier one.
        foreach (string local in Enumerable.Reverse(locals)) ReleaseSlot(local);
        Line("e.Drain();");
        Line("}");
        Line("}");
    }

    /// <summary>
    /// At the top level a slot is released at once. Inside a helper, when the control record is not
    /// Normal, the slot is handed to that record through DeferOwned. The outermost Try calls
    /// ReleaseDeferred on the record before it returns the result.
    /// </summary>
    private void ReleaseSlot(string slot) => Line(_helper == 0
        ? "e.ReleaseOwned(ref " + slot + ");"
        : $"if (control{_helper}.Kind != CompiledControlFlowKind.Normal) control{_helper}.DeferOwned(e, ref {slot}); else e.ReleaseOwned(ref {slot});");

    /// <summary>
    /// The loop's labels are registered before the body is emitted, so a BoundLoopJump inside it
    /// can find them, and removed afterwards, so they are valid only inside the loop.
    /// </summary>
    private void While(BoundWhile loop)
    {
        (string Continue, string Exit) labels = Labels();
        _loops.Add(loop.LoopId, labels);
        _loopOwners.Add(loop.LoopId, _helper);
        Line("{");
        // The continue label sits at the top, so a continue re-tests the condition after a
        // SafePoint.
        Line(labels.Continue + ": ;");
        Line("e.SafePoint();");
        Sequence(loop.Source);
        string condition = Condition(loop.Condition);
        Point(loop.Source);
        Line($"if (!{condition}) goto {labels.Exit};");
        Block(loop.Body);
        Line("goto " + labels.Continue + ";");
        Line(labels.Exit + ": ;");
        Line("}");
        _loops.Remove(loop.LoopId);
        _loopOwners.Remove(loop.LoopId);
    }
    private void For(BoundFor loop)
    {
        // There are three strategies: fixed-width integral types get ForFixedWidth, and any
        // explicit step, any non-Integer variable or a captured variable falls back to ForGeneric.
        // Only an unstepped Integer loop over an uncaptured variable reaches the fast path below.
        if (IntegralTypes.IsFixedWidth(loop.Variable.Type.Name))
        {
            ForFixedWidth(loop);
            return;
        }
        if (loop.Step is not null || loop.Variable.Type != BoundValueType.Integer || _cells.Contains(loop.Variable.Id))
        {
            ForGeneric(loop);
            return;
        }
        (string Continue, string Exit) labels = Labels();
        string check = "check" + _label++;
        _loops.Add(loop.LoopId, labels);
        Line("{");
        _loopOwners.Add(loop.LoopId, _helper);
        string variable = Local(loop.Variable);
        string limit = "limit" + _label++;
        Line($"Value {variable} = Value.NothingValue; long {limit};");
        Protected(loop.Start, start => Line(variable + " = " + start + ";"));
        // The limit is evaluated once, before the first test, and kept as a native long. Later
        // changes to the end expression's inputs do not affect it.
        Protected(loop.End, end => Line(limit + " = " + end + ".AsInt;"));
        DebugScope();
        DebugLocal(loop.Variable);
        Line(check + ": ;");
        Line("e.SafePoint();");
        Sequence(loop.Source);
        Point(loop.Source);
        // For i = 1 To 3 the test reads i.AsInt > limit: 1, 2 and 3 pass, and after the third
        // increment 4 > 3 jumps to the exit. A descending loop uses < instead.
        Line($"if ({variable}.AsInt {(loop.Descending ? "<" : ">")} {limit}) goto {labels.Exit};");
        Block(loop.Body);
        Line(labels.Continue + ": ;");
        Point(loop.Source);
        // The increment is placed after the continue label, so a continue still advances the
        // variable.
        Line($"{variable} = Value.Int(unchecked({variable}.AsInt {(loop.Descending ? "-" : "+")} 1L));");
        Line("goto " + check + ";");
        Line(labels.Exit + ": ;");
        Line("}");
        _loops.Remove(loop.LoopId);
        _loopOwners.Remove(loop.LoopId);
    }
    private void ForFixedWidth(BoundFor loop)
    {
        (string Continue, string Exit) labels = Labels();
        string check = "check" + _label++;
        _loops.Add(loop.LoopId, labels);
        _loopOwners.Add(loop.LoopId, _helper);
        string variable = Local(loop.Variable);
        string limit = "limit" + _label++;
        string step = "step" + _label++;
        string current = "next" + _label++;
        Line("{");
        // The limit, the step and the current position are native longs. The loop variable itself
        // holds the typed Value seen by the body.
        Line($"Value {variable} = Value.NothingValue; long {limit}, {step}, {current};");
        Protected(loop.Start, start => Line(variable + " = " + start + ";"));
        Protected(loop.End, end => Line(limit + " = " + end + ".AsIntegral;"));
        if (loop.Step is not null) Protected(loop.Step, increment => Line(step + " = " + increment + ".AsIntegral;"));
        else Line(step + " = " + (loop.Descending ? "-1L" : "1L") + ";");
        Line(current + " = " + variable + ".AsIntegral;");
        bool cell = _cells.Contains(loop.Variable.Id);
        // A captured variable is boxed into a cell, and the extra try/finally releases that cell
        // on every way out of the loop.
        if (cell) { Line("try {"); BoxSlot(variable); }
        DebugScope();
        DebugLocal(loop.Variable);
        // For a captured variable, progression reads through the cell. In both cases the next
        // position is computed from the variable's stored value, so an assignment in the body
        // moves the loop.
        string progression = cell ? StorageValue(loop.Variable) : variable;
        Line(check + ": ;");
        Line("e.SafePoint();");
        Sequence(loop.Source);
        Point(loop.Source);
        // The step's sign picks the direction, and a zero step counts as ascending. With start 1,
        // end 6 and step 2 the positions are 1, 3 and 5; then 7 > 6 exits.
        Line($"if ({step} >= 0 ? {current} > {limit} : {current} < {limit}) goto {labels.Exit};");
        // Because current is a long and is tested before conversion, the checked cast cannot
        // overflow for an in-range limit. With limit 2147483647, the position 2147483648 fails the
        // test and exits before it would be cast to int.
        string value = loop.Step is null
            ? loop.Variable.Type.Name == "UInteger32" ? "Value.UInt32(checked((uint)" + current + "))" : "Value.Int32(checked((int)" + current + "))"
            : $"e.CastOwned(Value.Int({current}), {Quote(loop.Variable.Type.Name)})";
        Line(cell ? $"e.SetByRefValueFromNative({variable}, {value});" : variable + " = " + value + ";");
        Block(loop.Body);
        Line(labels.Continue + ": ;");
        Point(loop.Source);
        Line($"{current} = {progression}.AsIntegral + {step};");
        Line("goto " + check + ";");
        Line(labels.Exit + ": ;");
        if (cell) { Line("} finally {"); ReleaseSlot(variable); Line("e.Drain();"); Line("}"); }
        Line("}");
        _loops.Remove(loop.LoopId);
        _loopOwners.Remove(loop.LoopId);
    }
    private void ForGeneric(BoundFor loop)
    {
        (string Continue, string Exit) labels = Labels();
        string check = "check" + _label++;
        _loops.Add(loop.LoopId, labels);
        _loopOwners.Add(loop.LoopId, _helper);
        string variable = Local(loop.Variable);
        string limit = "limit" + _label++;
        string step = "step" + _label++;
        Line("{");
        // Start, limit and step stay runtime Values, so the arithmetic and comparison go through
        // e.BinaryOwned with the runtime's own operator rules.
        Line($"Value {variable} = Value.NothingValue, {limit} = Value.NothingValue, {step} = Value.NothingValue;");
        Protected(loop.Start, start => Line(variable + " = " + start + ";"));
        Protected(loop.End, end => Line(limit + " = " + end + ";"));
        if (loop.Step is not null) Protected(loop.Step, increment => Line(step + " = " + increment + ";"));
        else Line(step + " = " + (loop.Variable.Type == BoundValueType.Double ? "Value.Dbl(" + (loop.Descending ? "-" : "") + "1.0)" : "Value.Int(" + (loop.Descending ? "-" : "") + "1L)") + ";");
        bool cell = _cells.Contains(loop.Variable.Id);
        if (cell) { Line("try {"); BoxSlot(variable); }
        DebugScope();
        DebugLocal(loop.Variable);
        string progression = cell ? StorageValue(loop.Variable) : variable;
        Line(check + ": ;");
        Line("e.SafePoint();");
        Sequence(loop.Source);
        Point(loop.Source);
        // The test (limit - position) * step >= 0 covers both directions in one expression. For
        // start 10, end 1, step -3: 27, 18, 9 and 0 pass for 10, 7, 4 and 1, then position -2
        // gives -9 and exits.
        Line($"if (!e.BinaryOwned(TokenType.GreaterEqual, e.BinaryOwned(TokenType.Star, e.BinaryOwned(TokenType.Minus, {limit}, {progression}), {step}), Value.Int(0L)).IsTruthy) goto {labels.Exit};");
        Block(loop.Body);
        Line(labels.Continue + ": ;");
        Point(loop.Source);
        Line(cell ? $"e.SetByRefValueFromNative({variable}, e.BinaryOwned(TokenType.Plus, {progression}, {step}));" : $"{variable} = e.BinaryOwned(TokenType.Plus, {variable}, {step});");
        Line("goto " + check + ";");
        Line(labels.Exit + ": ;");
        if (cell) { Line("} finally {"); ReleaseSlot(variable); Line("e.Drain();"); Line("}"); }
        Line("}");
        _loops.Remove(loop.LoopId);
        _loopOwners.Remove(loop.LoopId);
    }
    private void DoLoop(BoundDoLoop loop)
    {
        (string Continue, string Exit) labels = Labels();
        string top = "top" + _label++;
        // Post kinds test after the body, so their body always runs at least once.
        bool post = loop.Kind is DoLoopKind.PostWhile or DoLoopKind.PostUntil;
        // While kinds negate the condition, exiting when it is false. Until kinds exit when it is
        // true.
        void Test() { string value = Condition(loop.Condition); Point(loop.Source); Line($"if ({(loop.Kind is DoLoopKind.PreWhile or DoLoopKind.PostWhile ? "!" : "")}{value}) goto {labels.Exit};"); }
        _loops.Add(loop.LoopId, labels);
        _loopOwners.Add(loop.LoopId, _helper);
        Line("{");
        Line(top + ": ;");
        // In pre-test loops, continue jumps to the top and the test there. In post-test loops, the
        // continue label is placed right before the trailing test instead.
        if (!post) Line(labels.Continue + ": ;");
        Line("e.SafePoint();");
        Sequence(loop.Source);
        // A kind outside the four named here gets no Test call and repeats until a jump or
        // exception leaves it.
        if (loop.Kind is DoLoopKind.PreWhile or DoLoopKind.PreUntil) Test();
        Block(loop.Body);
        if (post) { Line(labels.Continue + ": ;"); Test(); }
        Line("goto " + top + ";");
        Line(labels.Exit + ": ;");
        Line("}");
        _loops.Remove(loop.LoopId);
        _loopOwners.Remove(loop.LoopId);
    }
    private void ForEach(BoundForEach loop)
    {
        (string Continue, string Exit) labels = Labels();
        _loops.Add(loop.LoopId, labels);
        _loopOwners.Add(loop.LoopId, _helper);
        string check = "check" + _label++;
        string source = "collection" + _label++;
        string iterator = "iterator" + _label++;
        string index = "index" + _label++;
        string end = "end" + _label++;
        Line("{");
        // Both source and iterator are declared up front, so the outer finally can release the two
        // of them whichever strategy ran.
        Line($"Value {source} = Value.NothingValue, {iterator} = Value.NothingValue;");
        Line("try {");
        Protected(loop.Collection, value => Line(source + " = e.TakeOwned(ref " + value + ");"));
        Point(loop.Source);
        // The direct-array bounds are read once. An empty array gives end -1, and the first test 0
        // > -1 exits at once.
        if (loop.Strategy == ForEachStrategy.DirectArray) Line($"long {index} = 0L, {end} = {source}.AsArray.Count - 1L;");
        else
        {
            Line(iterator + " = e.GetIteratorOwned(" + source + ");");
            // With an iterator, the collection value is released right after GetIteratorOwned,
            // once it is no longer needed.
            Line("e.ReleaseOwned(ref " + source + "); e.Drain();");
        }
        Line(check + ": ;");
        Line("e.SafePoint();");
        Sequence(loop.Source);
        Point(loop.Source);
        Line(loop.Strategy == ForEachStrategy.DirectArray ? $"if ({index} > {end}) goto {labels.Exit};" : $"if (!e.MoveIteratorNext({iterator})) goto {labels.Exit};");
        string variable = Local(loop.Variable);
        // The loop variable lives in its own inner block and try/finally, so each iteration's
        // element is released before the next one is read, even when the body throws or jumps.
        Line("{");
        Line("Value " + variable + " = Value.NothingValue;");
        Line("try {");
        Line((loop.Strategy == ForEachStrategy.DirectArray ? $"{variable} = e.ReadIndexOwned({source}, Value.Int({index}));" : variable + " = e.IteratorCurrentOwned(" + iterator + ");"));
        if (_cells.Contains(loop.Variable.Id)) BoxSlot(variable);
        DebugScope();
        DebugLocal(loop.Variable);
        Block(loop.Body);
        Line("} finally {");
        ReleaseSlot(variable);
        Line("e.Drain();");
        Line("}");
        Line("}");
        Line(labels.Continue + ": ;");
        // The index advances after the continue label, so a continue moves to the next element.
        if (loop.Strategy == ForEachStrategy.DirectArray) Line(index + " = unchecked(" + index + " + 1L);");
        Line("goto " + check + ";");
        Line(labels.Exit + ": ;");
        Line("} finally {");
        ReleaseSlot(iterator);
        ReleaseSlot(source);
        Line("e.Drain();");
        Line("}");
        Line("}");
        _loops.Remove(loop.LoopId);
        _loopOwners.Remove(loop.LoopId);
    }

    /// <summary>
    /// Emits a local function h&lt;n&gt; and returns its name. _helper is switched to a new id from
    /// _helperIdentity while the body is written, which changes how returns, jumps and ReleaseSlot
    /// are emitted inside it, and is restored afterwards.
    /// </summary>
    private string Helper(BoundBlock body, BoundSymbol? catchVariable = null)
    {
        int outer = _helper;
        _helper = ++_helperIdentity;
        string helper = "h" + _helper;
        Line($"CompiledControlFlow {helper}({(catchVariable is null ? "" : "Value caught")}) {{");
        Line($"CompiledControlFlow control{_helper} = default;");
        // A catch handler gets its own copy of the caught value. The caller keeps and releases its
        // original.
        if (catchVariable is not null) Line("Value " + Local(catchVariable) + " = e.CopyOwned(caught);");
        Line("try {");
        if (catchVariable is not null && _cells.Contains(catchVariable.Id)) BoxSlot(Local(catchVariable));
        DebugScope();
        if (catchVariable is not null) DebugLocal(catchVariable);
        Block(body);
        // Falling off the end of the helper body yields a default control record.
        Line("return default;");
        // If an exception escapes the helper, any pending control record is released before the
        // exception is rethrown.
        Line($"}} catch {{ control{_helper}.Release(e); throw; }} finally {{");
        if (catchVariable is not null) ReleaseSlot(Local(catchVariable));
        Line("e.Drain();");
        Line("}");
        Line("}");
        _helper = outer;
        return helper;
    }
    /// <summary>
    /// All helpers are emitted before the dispatch code: body, one per catch, the main finally, one
    /// finally per catch handler, an unhandled-error finally that reuses the main one when absent,
    /// and finally copies keyed by transfer origin.
    /// </summary>
    private void Try(BoundTry guarded)
    {
        Line("{");
        string body = Helper(guarded.Body);
        string[] catches = guarded.Catches.Select(handler => Helper(handler.Body, handler.Variable)).ToArray();
        string final = Helper(guarded.Finally);
        string[] catchFinally = guarded.CatchFinallyBodies.Select(block => Helper(block)).ToArray();
        string unhandledFinally = guarded.UnhandledFinally is null ? final : Helper(guarded.UnhandledFinally);
        var transferFinally = guarded.TransferFinallyBodies.Select(copy => (copy.TransferOrigin, Helper(copy.Body))).ToArray();
        int id = _label++;
        string result = "flow" + id;
        string pending = "pending" + id;
        string selected = "final" + id;
        string catchException = "exception" + id;
        string selectedHandler = "handled" + id;
        Line($"CompiledControlFlow {result} = default; Exception {pending} = null; int {selectedHandler} = -1;");
        Line("try {");
        Line("try {");
        if (guarded.Catches.IsEmpty) Line(result + " = " + body + "();");
        else
        {
            // Only a RuntimeError is tested against the handlers, in declaration order. The error
            // stays pending until a handler matches.
            Line($"try {{ {result} = {body}(); }} catch (RuntimeError error) {{");
            Line(pending + " = error;");
            for (int index = 0; index < guarded.Catches.Length; index++)
            {
                Line((index == 0 ? "if" : "else if") + " (e.ExceptionMatches(error, " + Quote(guarded.Catches[index].TypeName) + ")) {");
                Line("Value " + catchException + " = e.ExceptionOwned(error); try {");
                // A matching handler clears the pending error, records its index for the finally
                // choice, discards the error and runs with the exception value.
                Line($"{pending} = null; {selectedHandler} = {index}; e.DiscardError(error); {result} = {catches[index]}({catchException});");
                Line("}");
                Line("finally { e.ReleaseOwned(ref " + catchException + "); e.Drain(); }");
                Line("}");
            }
            Line("}");
        }
        // Any exception thrown by the body or by a handler replaces the pending one, and the error
        // it displaces is discarded first.
        Line($"}} catch (Exception error) {{ e.DiscardError({pending}); {pending} = error; }}");
        Line("CompiledControlFlow " + selected + ";");
        // The finally choice is a chain of if/else. A matching transfer origin wins, then a
        // pending error, then the finally of the handler that ran, and otherwise the main finally.
        foreach (var (transferOrigin, copy) in transferFinally)
            Line($"if ({result}.TransferOrigin == {transferOrigin}) {selected} = {copy}(); else");
        Line($"if ({pending} != null) {selected} = {unhandledFinally}(); else");
        for (int index = 0; index < catchFinally.Length; index++) Line($"if ({selectedHandler} == {index}) {selected} = {catchFinally[index]}(); else");
        Line(selected + " = " + final + "();");
        // A pending exception that is not a RuntimeError is rethrown with its original stack trace
        // right after the finally ran, and the finally's own control record is released and
        // ignored.
        Line($"if ({pending} != null && {pending} is not RuntimeError) {{ {selected}.Release(e); var signal = {pending}; {pending} = null; System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(signal).Throw(); }}");
        // A return or jump out of the finally overrides the body's result and cancels a pending
        // RuntimeError.
        Line("if (" + selected + ".Kind != CompiledControlFlowKind.Normal) {");
        Line($"{result}.Override(e, {selected}.Transfer()); e.DiscardError({pending}); {pending} = null;");
        Line("}");
        Line(selected + ".Release(e);");
        Line($"if ({pending} != null) {{ var raised = {pending}; {pending} = null; System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(raised).Throw(); }}");
        // At the top level a Return releases the deferred slots and returns the owned result.
        // Inside a helper it is passed outward as a record.
        Line("if (" + result + ".Kind == CompiledControlFlowKind.Return) {");
        Line(_helper == 0 ? result + ".ReleaseDeferred(e); return e.TakeOwned(ref " + result + ".Result);" : $"control{_helper} = {result}.Transfer(); return control{_helper};");
        Line("}");
        // Jump records aimed at loops whose labels belong to this helper level are turned back
        // into gotos here.
        foreach (KeyValuePair<string, (string ContinueLabel, string ExitLabel)> loop in _loops.Where(loop => _loopOwners[loop.Key] == _helper))
        {
            Line($"if ({result}.LoopId == {Quote(loop.Key)}) {{");
            Line($"if ({result}.Kind == CompiledControlFlowKind.Continue) {{ {result}.Release(e); goto {loop.Value.ContinueLabel}; }}");
            Line($"if ({result}.Kind == CompiledControlFlowKind.Exit) {{ {result}.Release(e); goto {loop.Value.ExitLabel}; }}");
            Line("}");
        }
        // Inside a helper, any other non-Normal record is passed outward to the next Try.
        if (_helper != 0) Line($"if ({result}.Kind != CompiledControlFlowKind.Normal) {{ control{_helper} = {result}.Transfer(); return control{_helper}; }}");
        Line($"}} finally {{ {result}.Release(e); e.DiscardError({pending}); e.Drain(); }}");
        Line("}");
    }

    private string Expression(BoundExpression expression)
    {
        string result = ExpressionCore(expression);
        // Every expression emitted through this wrapper gets a debug hook for its returned value
        // after its code.
        DebugReturned(expression.Source);
        return result;
    }
}
