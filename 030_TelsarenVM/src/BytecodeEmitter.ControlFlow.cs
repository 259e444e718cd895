/*
 * Compiles loops, Select Case, exceptions and early exits into stack bytecode in the current
 * chunk. Each loop form pushes a LoopContext onto _loops before its body and pops it after its
 * body. While the body is emitted, Exit and Continue add forward jumps to that context, and the
 * loop patches them once it knows its end and its continue point. Try blocks push TryRegion
 * entries onto _tryRegions. Return, Exit and Continue read those entries to emit EndTry and inline
 * copies of finally bodies before leaving. Several hidden locals with a '$' prefix (end bound,
 * step, iterator, select value, exception, return value) take the value of the expression emitted
 * right after their declaration.
 */
using System;
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.VM;

/// <summary>
/// Emits bytecode from a type-checked AST.
/// </summary>
public partial class BytecodeEmitter : IExpressionVisitor<VoidReturn>, IStatementVisitor<VoidReturn>
{
    /// <summary>
    /// Handles a For loop whose step is the fixed ±1 of the ForInt opcodes. The check opcode
    /// carries its exit offset, and the increment opcode carries its back offset, so no separate
    /// jump opcodes are emitted. This method ends a scope it never begins, so a scope must already
    /// be open when it is called.
    /// </summary>
    private VoidReturn EmitForConstantStep(ForStatement stmt)
    {
        // Emit loop variable and bounds
        DeclareLocal(stmt.Variable.Lexeme, stmt.Location);
        EmitExpression(stmt.Start);

        // $end is declared after the loop variable, so the end bound is evaluated once, before the
        // first check, rather than on every iteration.
        DeclareLocal("$end", stmt.Location);
        EmitExpression(stmt.End);

        int varSlot = ResolveLocal(stmt.Variable.Lexeme);
        int endSlot = ResolveLocal("$end");

        // Check initial condition (skip loop if false)
        OpCode checkOp = stmt.IsDownTo ? OpCode.ForIntCheckDown : OpCode.ForIntCheckUp;
        OpCode incrementOp = stmt.IsDownTo ? OpCode.ForIntDecrementDown : OpCode.ForIntIncrementUp;

        // Mark loop start (at the condition check)
        int loopStart = CurrentChunk.Count;
        // The context captures the current scope depth, so Exit and Continue can pop every local
        // declared inside the loop back down to this depth.
        LoopContext loop = new(loopStart, _scopeDepth, LoopKind.For);
        loop.ContinueUsesForwardJump = true; // continue jumps forward to the increment expression
        _loops.Push(loop);

        // Emit condition: varSlot <= end (or >= end for downto)
        EmitOpCode(checkOp, stmt.Location);
        EmitSlot(varSlot, stmt.Location);
        EmitSlot(endSlot, stmt.Location);

        // Jump out (backpatch later) - placeholder for exit jump
        int exitJumpPos = CurrentChunk.Count;
        // The exit offset is not known until the body is emitted, so two bytes are reserved here
        // and overwritten below.
        EmitUInt16(0xffff, stmt.Location); // Placeholder

        // Emit body
        EmitStatementList(stmt.Body, stmt.Location);

        // Mark continue point (before increment instruction)
        PatchContinueJumps(loop);

        // Emit increment: IncrementLocal/IncrementLocalInt32 slot
        EmitOpCode(incrementOp, stmt.Location);
        EmitSlot(varSlot, stmt.Location);

        // Emit loop back (jump to condition check)
        int loopJump = CurrentChunk.Count - loopStart + 2; // +2 for the jump instruction itself
        // The exit offset computed below is always smaller than this distance, so this single
        // check also keeps the exit offset within 16 bits.
        if (loopJump > 65535)
        {
            Error("Loop body too large.", stmt);
            return VoidReturn.Instance;
        }
        EmitUInt16((ushort)loopJump, stmt.Location);

        // Patch the exit jump (the jump that skips the body)
        int exitOffset = CurrentChunk.Count - exitJumpPos - 2;
        CurrentChunk.Code[exitJumpPos] = (byte)((exitOffset >> 8) & 0xff);
        CurrentChunk.Code[exitJumpPos + 1] = (byte)(exitOffset & 0xff);

        // Patch break jumps
        PatchExitJumps(loop);
        _loops.Pop();

        EndScope(stmt.Location);
        return VoidReturn.Instance;
    }

    /// <summary>
    /// Handles For loops that need arithmetic on their step: a custom step, or a loop variable that
    /// is not a plain integer. As in EmitForConstantStep, this method closes a scope it expects to
    /// be already open.
    /// </summary>
    private VoidReturn EmitForGeneric(ForStatement stmt)
    {
        // Emit loop variable and bounds
        DeclareLocal(stmt.Variable.Lexeme, stmt.Location);
        EmitExpression(stmt.Start);

        DeclareLocal("$end", stmt.Location);
        EmitExpression(stmt.End);

        // Emit step (always a local, whether custom or default)
        DeclareLocal("$step", stmt.Location);
        // The default step's constant type follows the loop variable's type: a double ±1.0 for
        // Double, and a long ±1 for Integer or Unknown. An explicit step is used exactly as
        // written.
        if (stmt.Step != null)
        {
            EmitExpression(stmt.Step);
        }
        else if (GetForLoopVariableType(stmt) == TypeSymbol.Double)
        {
            // Default step for floating-point loops
            EmitConstant(stmt.IsDownTo ? -1.0 : 1.0, stmt.Location);
        }
        else
        {
            EmitConstant(stmt.IsDownTo ? -1L : 1L, stmt.Location);
        }

        // Loop start
        int loopStart = CurrentChunk.Count;
        LoopContext loop = new(loopStart, _scopeDepth, LoopKind.For);
        loop.ContinueUsesForwardJump = true; // continue jumps forward to the increment expression
        _loops.Push(loop);

        int varSlot = ResolveLocal(stmt.Variable.Lexeme);
        int endSlot = ResolveLocal("$end");
        int stepSlot = ResolveLocal("$step");

        // Check bounds: (end - varSlot) * step >= 0
        EmitGetLocal(endSlot, stmt.Location);
        EmitGetLocal(varSlot, stmt.Location);
        EmitOpCode(OpCode.Subtract, stmt.Location);

        // Scale by step so the test works in both directions
        EmitGetLocal(stepSlot, stmt.Location);
        EmitOpCode(OpCode.Multiply, stmt.Location);
        EmitConstant(0L, stmt.Location);
        EmitOpCode(OpCode.GreaterEqual, stmt.Location);

        // Out of bounds -> exit
        int exitJump = EmitJump(OpCode.And, stmt.Location);

        // Emit body
        EmitStatementList(stmt.Body, stmt.Location);

        // Mark continue point (before increment)
        PatchContinueJumps(loop);

        // Increment: varSlot = varSlot + step
        EmitGetLocal(varSlot, stmt.Location);
        EmitGetLocal(stepSlot, stmt.Location);
        EmitOpCode(OpCode.Add, stmt.Location);
        // The Pop removes the assigned value that remains on the stack after SetLocal, which keeps
        // the stack balanced on every iteration.
        EmitOpCode(OpCode.SetLocal, stmt.Location);
        EmitSlot(varSlot, stmt.Location);
        EmitOpCode(OpCode.Pop, stmt.Location);

        // Loop back
        EmitLoop(loopStart, stmt.Location);

        // Exit
        PatchJump(exitJump);
        PatchExitJumps(loop);
        _loops.Pop();

        EndScope(stmt.Location);
        return VoidReturn.Instance;
    }

    /// <summary>
    /// The type checker's resolved type is preferred. Without it, only a declared type name of
    /// Integer (any case) maps to Integer. Any other name, Double included, gives Unknown, and
    /// Unknown takes the integer default step.
    /// </summary>
    private TypeSymbol GetForLoopVariableType(ForStatement stmt)
    {
        if (_typeCheckResult?.ForLoopVariableTypes.TryGetValue(stmt, out var resolved) == true)
            return resolved;

        return stmt.TypeName.HasValue && string.Equals(stmt.TypeName.Value.Lexeme, "Integer", StringComparison.OrdinalIgnoreCase)
            ? TypeSymbol.Integer
            : TypeSymbol.Unknown;
    }

    public VoidReturn VisitForEach(ForEachStatement stmt)
    {
        // Collections hinted as arrays use an index loop. Everything else goes through
        // GetIterator, MoveNext and Current calls.
        if (TryGetIndexReceiverHint(stmt.Collection) == ContainerEmissionHint.Array)
            return EmitForEachArray(stmt);

        // The outer scope holds $iterator for the whole loop. GetIterator is invoked on the
        // collection with a zero operand byte.
        BeginScope();
        DeclareLocal("$iterator", stmt.Location);
        EmitExpression(stmt.Collection);
        EmitOpCode(OpCode.Invoke, stmt.Location);
        EmitUInt16(MakeConstant("GetIterator", stmt.Location), stmt.Location);
        EmitByte(0, stmt.Location);

        int loopStart = CurrentChunk.Count;
        LoopContext loop = new(loopStart, _scopeDepth, LoopKind.For);
        loop.ContinueUsesForwardJump = true; // continue jumps forward to the loop back-edge
        _loops.Push(loop);

        int itSlot = ResolveLocal("$iterator");
        EmitGetLocal(itSlot, stmt.Location);
        EmitOpCode(OpCode.Invoke, stmt.Location);
        EmitUInt16(MakeConstant("MoveNext", stmt.Location), stmt.Location);
        EmitByte(0, stmt.Location);

        // Not inverts the MoveNext result, so the Or jump leaves the loop once the iterator
        // reports no more items.
        EmitOpCode(OpCode.Not, stmt.Location);
        int exitJump = EmitJump(OpCode.Or, stmt.Location);

        // The loop variable lives in an inner scope and takes the value of Current on each pass.
        // That scope is closed before the continue point, because Continue has already popped
        // locals down to loop.ScopeDepth.
        BeginScope();
        DeclareLocal(stmt.Variable.Lexeme, stmt.Location);
        EmitGetLocal(itSlot, stmt.Location);
        EmitOpCode(OpCode.GetProperty, stmt.Location);
        EmitUInt16(MakeConstant("Current", stmt.Location), stmt.Location);
        foreach (Statement s in stmt.Body)
        {
            EmitStatement(s);
        }
        EndScope(stmt.Location);

        PatchContinueJumps(loop);
        EmitLoop(loopStart, stmt.Location);

        PatchJump(exitJump);
        PatchExitJumps(loop);
        _loops.Pop();

        EndScope(stmt.Location);
        return VoidReturn.Instance;
    }

    /// <summary>
    /// Index-based foreach over arrays. It reuses the ForIntCheckUp and ForIntIncrementUp encoding,
    /// with an index running from 0 to Count-1 inclusive. Example: 3 elements gives $end=2 and
    /// indexes 0, 1 and 2. An empty array gives $end=-1, so the first check exits at once.
    /// </summary>
    private VoidReturn EmitForEachArray(ForEachStatement stmt)
    {
        BeginScope();
        DeclareLocal("$collection", stmt.Location);
        EmitExpression(stmt.Collection);
        int collectionSlot = ResolveLocal("$collection");
        // Marks the slot as holding an array, so later index emission for this slot can use the
        // array form.
        _localIndexHints![collectionSlot] = ContainerEmissionHint.Array;
        DeclareLocal("$index", stmt.Location);
        EmitConstant(0L, stmt.Location);
        int indexSlot = ResolveLocal("$index");
        DeclareLocal("$end", stmt.Location);
        EmitGetLocal(collectionSlot, stmt.Location);
        EmitOpCode(OpCode.Count, stmt.Location);
        EmitConstant(1L, stmt.Location);
        EmitOpCode(OpCode.Subtract, stmt.Location);
        int endSlot = ResolveLocal("$end");

        int loopStart = CurrentChunk.Count;
        LoopContext loop = new(loopStart, _scopeDepth, LoopKind.For);
        loop.ContinueUsesForwardJump = true;
        _loops.Push(loop);

        EmitOpCode(OpCode.ForIntCheckUp, stmt.Location);
        EmitSlot(indexSlot, stmt.Location);
        EmitSlot(endSlot, stmt.Location);

        int exitJumpPos = CurrentChunk.Count;
        EmitUInt16(0xffff, stmt.Location);

        // Each element is read with IndexGetArray into the loop variable, in a scope that ends
        // before the increment.
        BeginScope();
        DeclareLocal(stmt.Variable.Lexeme, stmt.Location);
        EmitGetLocal(collectionSlot, stmt.Location);
        EmitGetLocal(indexSlot, stmt.Location);
        EmitOpCode(OpCode.IndexGetArray, stmt.Location);
        foreach (Statement s in stmt.Body)
        {
            EmitStatement(s);
        }
        EndScope(stmt.Location);

        PatchContinueJumps(loop);
        EmitOpCode(OpCode.ForIntIncrementUp, stmt.Location);
        EmitSlot(indexSlot, stmt.Location);

        // Uses the same back-offset and exit-offset arithmetic as EmitForConstantStep: both are
        // measured from the end of their own two-byte operand.
        int loopJump = CurrentChunk.Count - loopStart + 2;
        if (loopJump > 65535)
        {
            Error("Loop body too large.", stmt);
            return VoidReturn.Instance;
        }
        EmitUInt16((ushort)loopJump, stmt.Location);

        int exitOffset = CurrentChunk.Count - exitJumpPos - 2;
        CurrentChunk.Code[exitJumpPos] = (byte)((exitOffset >> 8) & 0xff);
        CurrentChunk.Code[exitJumpPos + 1] = (byte)(exitOffset & 0xff);

        PatchExitJumps(loop);
        _loops.Pop();

        EndScope(stmt.Location);
        return VoidReturn.Instance;
    }

    /// <summary>
    /// Cases are tested in order. The first case with any matching value runs its body and then
    /// jumps past everything else, so the Else branch is reached only when no case matched. The
    /// test expression is evaluated once, into $select, and every comparison reads that local
    /// again.
    /// </summary>
    public VoidReturn VisitSelectCase(SelectCaseStatement stmt)
    {
        BeginScope();
        // Store the test expression in a local.
        DeclareLocal("$select", stmt.Location);
        EmitExpression(stmt.TestExpression);
        int testSlot = ResolveLocal("$select");

        var caseExitJumps = new List<int>();

        for (int i = 0; i < stmt.Cases.Count; i++)
        {
            var (values, body, _) = stmt.Cases[i];

            // Each Case value is a separate test against the same Select value; emit a jump
            // into the body for any match (an OR between tests).
            var trueJumps = new List<int>();
            for (int j = 0; j < values.Count; j++)
            {
                EmitGetLocal(testSlot, stmt.Location);
                // For IsA, the $select value just pushed is tested against the name of the runtime
                // type, stored as a constant.
                if (values[j] is CaseIsExpression ciType && ciType.Operator.Type == TokenType.IsA)
                {
                    // Runtime type test: emit ISA against the type's name.
                    if (ciType.Operand is not VariableExpression typeNameExpr)
                    {
                        Error("Right-hand side of 'IsA' must be a type name.", ciType.Operand);
                        return VoidReturn.Instance;
                    }
                    EmitOpCode(OpCode.IsA, ciType.Location);
                    EmitUInt16(MakeConstant(GetRuntimeTypeName(typeNameExpr), ciType.Location), ciType.Location);
                }
                else if (values[j] is CaseIsExpression cie)
                {
                    // Produces the result of $select <operator> operand. Example: 'Case Is > 5'
                    // compares the select value against 5 with the comparison opcode for that
                    // operator.
                    EmitExpression(cie.Operand);
                    EmitComparisonOpCode(cie.Operator, stmt.Location);
                }
                else if (values[j] is CaseRangeExpression rng)
                {
                    // test >= lower AndAlso test <= upper (both endpoints inclusive).
                    EmitExpression(rng.LowerBound);
                    EmitOpCode(OpCode.GreaterEqual, rng.Location);
                    // When the lower test fails, the upper bound is never evaluated. Example: for
                    // 'Case 1 To 5' with a select value of 7, 7>=1 holds but 7<=5 fails, so there
                    // is no match.
                    int skipUpper = EmitJump(OpCode.JumpIfFalse, rng.Location);
                    EmitGetLocal(testSlot, stmt.Location);
                    EmitExpression(rng.UpperBound);
                    EmitOpCode(OpCode.LessEqual, rng.Location);
                    PatchJump(skipUpper);
                }
                else
                {
                    EmitExpression(values[j]);
                    EmitOpCode(OpCode.Equal, stmt.Location);
                }
                // Jump to case body if true
                trueJumps.Add(EmitJump(OpCode.Or, stmt.Location));
            }

            // No test matched, skip body
            int skipBody = EmitJump(OpCode.Jump, stmt.Location);

            // Case match, jump to body
            foreach (var j in trueJumps)
            {
                // Every matching test jumps here, after the unconditional skip. A match therefore
                // bypasses the jump that skips the body.
                PatchJump(j);
            }

            // Emit body
            EmitStatementList(body, stmt.Location);

            // Jump to end
            caseExitJumps.Add(EmitJump(OpCode.Jump, stmt.Location));

            // Skip-body point (for false case)
            PatchJump(skipBody);
        }

        // Emit 'Else' case
        if (stmt.ElseBranch != null)
        {
            EmitStatementList(stmt.ElseBranch, stmt.Location);
        }

        // Patch all 'Case' exit jumps
        foreach (int offset in caseExitJumps)
        {
            // Every case body that ran ends at this point, after the Else branch.
            PatchJump(offset);
        }

        EndScope(stmt.Location);
        return VoidReturn.Instance;
    }

    public VoidReturn VisitThrow(ThrowStatement stmt)
    {
        EmitExpression(stmt.Value);
        EmitOpCode(OpCode.Throw, stmt.Location);
        return VoidReturn.Instance;
    }

    /// <summary>
    /// The Try opcode carries two 16-bit offsets, to the handler and to the finally path. Both are
    /// relative to their own operand's position, not to the end of the operand. The emitted layout
    /// is: the try body, then EndTry and an inline finally, then a jump over the handler, then the
    /// handler. The handler contains the catch tests, each catch body followed by its own copy of
    /// the finally, and a finally-then-rethrow path for exceptions no clause matched.
    /// </summary>
    public VoidReturn VisitTryCatch(TryCatchStatement stmt)
    {
        // Emit TryEnter with placeholder offsets for the handler and finally block.
        EmitOpCode(OpCode.Try, stmt.Location);
        int handlerOffsetPos = CurrentChunk.Count;
        EmitUInt16(0xffff, stmt.Location);
        int finallyOffsetPos = CurrentChunk.Count;
        EmitUInt16(0xffff, stmt.Location);

        // Register the try region so early exits from the try body run the finally block.
        Action<SourceLocation>? emitFinallyFn = stmt.FinallyBody != null
            ? loc => { foreach (var s in stmt.FinallyBody) EmitStatement(s); }
            : null;
        // While the try body is emitted, any Return, Exit or Continue finds this region. It then
        // emits EndTry, because the handler is active, and a copy of the finally body.
        _tryRegions.Push(new TryRegion(
            emitFinallyForEarlyExit: emitFinallyFn,
            handlerActive: true,
            loopCountAtEntry: _loops.Count));

        // Emit 'Try' block.
        BeginScope();
        foreach (var s in stmt.TryBody)
        {
            EmitStatement(s);
        }
        EndScope(stmt.Location);
        // The region is popped before the normal exit path. EndTry and the finally emitted below
        // are therefore not treated as inside the try.
        _tryRegions.Pop();

        // Normal completion of the 'Try' leaves the handler and runs the finally block once.
        EmitOpCode(OpCode.EndTry, stmt.Location);
        if (stmt.FinallyBody != null)
        {
            BeginScope();
            foreach (var s in stmt.FinallyBody)
            {
                EmitStatement(s);
            }
            EndScope(stmt.Location);
        }
        int tryExitJump = EmitJump(OpCode.Jump, stmt.Location);


        // If there are any exceptions, patch the handler offset to jump here.
        int handlerStart = CurrentChunk.Count;
        // Original placeholders were 0xffff; to allow patching in-place, update the bytes directly.
        CurrentChunk.PatchUInt16(handlerOffsetPos, (ushort)(handlerStart - handlerOffsetPos));

        // Adding the 'Catch' block to check the type of exception.
        if (_instrumentation == CompilationInstrumentation.Profile)
            CurrentChunk.WriteOpCode(OpCode.ProfileExceptionHandler, stmt.Location);
        BeginScope();
        // No initializer is emitted, so this local names the exception value that is present when
        // execution enters the handler.
        DeclareLocal("$exception", stmt.Location);
        // Series of clauses.
        if (stmt.CatchClauses.Count > 0)
        {
            var endCatchJumps = new List<int>();
            for (int i = 0; i < stmt.CatchClauses.Count; i++)
            {
                var (exceptionVar, typeName, catchBody) = stmt.CatchClauses[i];
                int exceptionSlot = ResolveLocal("$exception");

                // If the exception type does not match, skip this clause.
                EmitGetLocal(exceptionSlot, SourceLocation.None);
                EmitOpCode(OpCode.IsA, SourceLocation.None);
                EmitUInt16(MakeConstant(typeName.Lexeme, stmt.Location), SourceLocation.None);
                // The And jump skips this clause when the IsA test against the clause's type name
                // fails.
                int skipClause = EmitJump(OpCode.And, SourceLocation.None);

                // Emit catch body.
                BeginScope();
                DeclareLocal(exceptionVar.Lexeme, stmt.Location);
                EmitGetLocal(exceptionSlot, SourceLocation.None);
                // Inside a catch body the handler is no longer active. Early exits from the catch
                // body therefore emit no EndTry, but they still run the finally.
                _tryRegions.Push(new TryRegion(
                    emitFinallyForEarlyExit: emitFinallyFn,
                    handlerActive: false,
                    loopCountAtEntry: _loops.Count));
                foreach (var s in catchBody)
                {
                    EmitStatement(s);
                }
                _tryRegions.Pop();
                EndScope(stmt.Location);

                // Run the finally block (if any)
                if (stmt.FinallyBody != null)
                {
                    foreach (var s in stmt.FinallyBody)
                    {
                        EmitStatement(s);
                    }
                }
                // This closes the scope that holds $exception, but only on the matched path. The
                // skip path below never ran this code, so it still has the exception.
                EndScope(stmt.Location);

                endCatchJumps.Add(EmitJump(OpCode.Jump, stmt.Location));

                // Skip this clause (point where exception does not match this clause).
                PatchJump(skipClause);

                // More clauses follow: rebind the exception local for the next test.
                if (i < stmt.CatchClauses.Count - 1)
                {
                    // Reopens a scope and redeclares $exception, so the next clause's test
                    // resolves the slot that still holds the exception on the skip path.
                    BeginScope();
                    DeclareLocal("$exception", stmt.Location);
                }
            }

            // Fallthrough = no clause matched the exception.
            // Run the finally block before rethrowing.
            BeginScope();
            DeclareLocal("$exception", stmt.Location);
            if (stmt.FinallyBody != null)
            {
                foreach (var s in stmt.FinallyBody)
                    EmitStatement(s);
            }
            EmitGetLocal(ResolveLocal("$exception"), SourceLocation.None);
            EndScope(SourceLocation.None);
            EmitOpCode(OpCode.Throw, SourceLocation.None);

            // Patch all 'Catch' clauses to jump here (point when 'Catch' completes).
            foreach (int offset in endCatchJumps)
            {
                PatchJump(offset);
            }
        }
        else
        {
            // No catch clauses: still run any finally block.
            int tryExitPos = CurrentChunk.Count;
            // Without catch clauses, the finally offset targets this rethrow path.
            CurrentChunk.PatchUInt16(finallyOffsetPos, (ushort)(tryExitPos - finallyOffsetPos));
            if (stmt.FinallyBody != null)
            {
                foreach (var s in stmt.FinallyBody)
                {
                    EmitStatement(s);
                }
            }

            // Re-throw the pending exception.
            EmitGetLocal(ResolveLocal("$exception"), SourceLocation.None);
            EndScope(SourceLocation.None);
            EmitOpCode(OpCode.Throw, SourceLocation.None);
        }
        // With catch clauses, the finally offset points at the handler start.
        if (stmt.CatchClauses.Count > 0)
        {
            // The same target as the handler gives a value smaller by 2, because the field sits
            // two bytes later. Example: 51→39 for the handler becomes 53→37 here, and both reach
            // 90.
            CurrentChunk.PatchUInt16(finallyOffsetPos, (ushort)(handlerStart - finallyOffsetPos));
        }


        PatchJump(tryExitJump);
        return VoidReturn.Instance;
    }

    /// <summary>
    /// Runs while the return value is on the stack, just before the Return opcode. When no
    /// enclosing region has a finally body, nothing is emitted. Otherwise the value is parked in
    /// $retval, the finallies run from innermost to outermost, and the value is pushed back on top.
    /// </summary>
    private void EmitTryRegionExitsForReturn(SourceLocation loc)
    {
        if (_tryRegions.Count == 0)
            return;

        // Keep the return value in a synthetic local so the finally bodies cannot clobber it.
        var regions = _tryRegions.ToArray();
        if (!Array.Exists(regions, r => r.EmitFinallyForEarlyExit != null))
            return;

        DeclareLocal("$retval", loc);
        // The local just declared is the newest one, so its slot is _localCount - 1.
        int retvalSlot = _localCount - 1;
        try
        {
            for (int i = 0; i < regions.Length; i++)
            {
                TryRegion region = regions[i];
                if (region.EmitFinallyForEarlyExit == null)
                    continue;

                // While a region's finally is emitted, the stack holds only the regions outside
                // it. An early exit inside that finally body then unwinds only the enclosing
                // regions, not this region again. Index 0 is the innermost region, because the
                // restore loops push from the end of the array back to the front.
                _tryRegions.Clear();
                for (int j = regions.Length - 1; j > i; j--)
                    _tryRegions.Push(regions[j]);

                if (region.HandlerActive)
                    EmitOpCode(OpCode.EndTry, loc);

                BeginScope();
                region.EmitFinallyForEarlyExit(loc);
                EndScope(loc);
            }
        }
        finally
        {
            _tryRegions.Clear();
            for (int i = regions.Length - 1; i >= 0; i--)
                _tryRegions.Push(regions[i]);
        }
        EmitGetLocal(retvalSlot, loc);
        EndSyntheticLocal(retvalSlot, loc);
    }

    /// <summary>
    /// Unwinds only the try regions entered inside the innermost loop. Example: with one loop open,
    /// a try inside that loop recorded 1 and is unwound, while a try around the loop recorded 0 and
    /// is left alone. EndTry is emitted for every active handler, even one without a finally.
    /// </summary>
    private void EmitTryRegionExitsForLoopExit(SourceLocation loc)
    {
        if (_tryRegions.Count == 0)
            return;

        var regions = _tryRegions.ToArray();

        // Only regions entered inside the current loop are left by an Exit or Continue.
        if (regions[0].LoopCountAtEntry < _loops.Count)
            return;

        try
        {
            for (int i = 0; i < regions.Length; i++)
            {
                TryRegion region = regions[i];
                // Regions are ordered innermost first, so once one predates the loop, every region
                // after it does too.
                if (region.LoopCountAtEntry < _loops.Count)
                    break; // Outer region predates this loop - outer regions already won't match.

                _tryRegions.Clear();
                for (int j = regions.Length - 1; j > i; j--)
                    _tryRegions.Push(regions[j]);

                if (region.HandlerActive)
                    EmitOpCode(OpCode.EndTry, loc);

                if (region.EmitFinallyForEarlyExit != null)
                {
                    BeginScope();
                    region.EmitFinallyForEarlyExit(loc);
                    EndScope(loc);
                }
            }
        }
        finally
        {
            _tryRegions.Clear();
            for (int i = regions.Length - 1; i >= 0; i--)
                _tryRegions.Push(regions[i]);
        }
    }

    public VoidReturn VisitReturn(ReturnStatement stmt)
    {
        // A constructor returns the value in local slot 0 rather than a return value. A destructor
        // returns Nothing. A value given in either is an error.
        if (_functionType == FunctionType.Constructor)
        {
            if (stmt.Value != null)
            {
                Error("Cannot return a value from a constructor.", stmt);
                return VoidReturn.Instance;
            }

            EmitGetLocal(0, stmt.Location);
        }
        else if (_functionType == FunctionType.Destructor)
        {
            if (stmt.Value != null)
            {
                Error("Cannot return a value from a destructor.", stmt);
                return VoidReturn.Instance;
            }

            EmitOpCode(OpCode.Nothing, stmt.Location);
        }
        else
        {
            if (stmt.Value != null)
                EmitExpression(stmt.Value);
            else
                EmitOpCode(OpCode.Nothing, stmt.Location);
        }

        // The return value is already on the stack when the try unwinding runs, which is why that
        // unwinding can stash and restore it.
        EmitTryRegionExitsForReturn(stmt.Location);
        EmitOpCode(_isAsyncMethod ? OpCode.AsyncReturn : OpCode.Return, stmt.Location);
        return VoidReturn.Instance;
    }

    public VoidReturn VisitExit(ExitStatement stmt)
    {
        if (_loops.Count == 0)
        {
            Error("'Exit' outside of a loop.", stmt);
            return VoidReturn.Instance;
        }

        // Only the innermost loop is targeted. A keyword that names a different loop kind is an
        // error and does not reach an outer loop.
        LoopContext loop = _loops.Peek();
        if (stmt.LoopType.HasValue && !LoopKeywordMatches(stmt.LoopType.Value, loop.Kind))
        {
            Error($"'Exit {stmt.LoopType.Value.Lexeme}' does not match the enclosing {loop.Kind} loop.", stmt);
            return VoidReturn.Instance;
        }
        // The order matters. EndTry and the finallies run first, then locals are popped to the
        // loop's depth, and then the jump is recorded for the loop to patch at its end.
        EmitTryRegionExitsForLoopExit(stmt.Location);
        EmitPopLocalsToDepth(loop.ScopeDepth, stmt.Location);
        loop.ExitJumps.Add(EmitJump(OpCode.Jump, stmt.Location));
        return VoidReturn.Instance;
    }

    public VoidReturn VisitContinue(ContinueStatement stmt)
    {
        if (_loops.Count == 0)
        {
            Error("'Continue' outside of a loop.", stmt);
            return VoidReturn.Instance;
        }

        LoopContext loop = _loops.Peek();
        if (stmt.LoopType.HasValue && !LoopKeywordMatches(stmt.LoopType.Value, loop.Kind))
        {
            Error($"'Continue {stmt.LoopType.Value.Lexeme}' does not match the enclosing {loop.Kind} loop.", stmt);
            return VoidReturn.Instance;
        }

        EmitTryRegionExitsForLoopExit(stmt.Location);
        EmitPopLocalsToDepth(loop.ScopeDepth, stmt.Location);
        // Loops that set ContinueUsesForwardJump patch these jumps at their continue point. Any
        // other loop jumps straight back to its start.
        if (loop.ContinueUsesForwardJump)
        {
            loop.ContinueJumps.Add(EmitJump(OpCode.Jump, stmt.Location));
        }
        else
        {
            EmitLoop(loop.StartOffset, stmt.Location);
        }

        return VoidReturn.Instance;
    }

    /// <summary>
    /// Any keyword other than For, While or Do never matches.
    /// </summary>
    private static bool LoopKeywordMatches(Token loopType, LoopKind kind) => loopType.Type switch
    {
        TokenType.For => kind == LoopKind.For,
        TokenType.While => kind == LoopKind.While,
        TokenType.Do => kind == LoopKind.Do,
        _ => false,
    };

    /// <summary>
    /// Emits only a Breakpoint opcode. It does not leave the loop and adds no jump.
    /// </summary>
    public VoidReturn VisitBreak(BreakStatement stmt)
    {
        EmitOpCode(OpCode.Breakpoint, stmt.Location);
        return VoidReturn.Instance;
    }

    public VoidReturn VisitPragma(PragmaStatement stmt)
    {
        return VoidReturn.Instance;
    }


    /// <summary>
    /// When profiling is on, suspend and resume markers are placed immediately around the Await
    /// opcode.
    /// </summary>
    public VoidReturn VisitAwait(AwaitExpression expr)
    {
        EmitExpression(expr.Operand);
        if (_instrumentation == CompilationInstrumentation.Profile)
            CurrentChunk.WriteOpCode(OpCode.ProfileAwaitSuspend, expr.Location);
        EmitOpCode(OpCode.Await, expr.Location);
        if (_instrumentation == CompilationInstrumentation.Profile)
            CurrentChunk.WriteOpCode(OpCode.ProfileAwaitResume, expr.Location);
        return VoidReturn.Instance;
    }
}
