/*
 * Emits bytecode for variable and constant declarations, type default values, ByRef argument
 * writeback, indexed stores, If chains and the While, Do and For loops. Declarations choose their
 * storage from the emitter's shared state: module and class members become shared fields, code
 * inside a scope gets stack slots, and top-level script names become globals. Forward jumps are
 * emitted with placeholder offsets and patched by PatchJump once their target is reached. Loops
 * push a LoopContext on _loops before their body so that PatchContinueJumps and PatchExitJumps can
 * later resolve jumps recorded in it, then pop it when the loop is done.
 */
using Telsaren.Compiler;
using Telsaren.Compiler.Emit;
namespace Telsaren.VM;
/// <summary>
/// Bytecode emitter - compiles AST to bytecode.
/// </summary>
public partial class BytecodeEmitter : IExpressionVisitor<VoidReturn>, IStatementVisitor<VoidReturn>
{
    /// <summary>
    /// Calls an indexer getter or setter and writes changed ByRef arguments back to where they came
    /// from.
    /// </summary>
    private void EmitIndexerCallWithWriteback(IReadOnlyList<Expression> arguments, ResolvedIndexerInfo info, bool setter, SourceLocation location)
    {
        // An argument counts as ByRef only when the descriptor has a parameter at that position
        // marked IsByRef; arguments beyond the parameter list are treated as plain inputs.
        var references = Enumerable.Range(0, arguments.Count)
            .Select(index => index < info.Descriptor.Parameters.Count && info.Descriptor.Parameters[index].IsByRef)
            .ToArray();
        EmitVectorCallWithWriteback(arguments, references, location, () =>
        {
            EmitOpCode(OpCode.Invoke, location);
            // One constant-pool entry encodes the setter flag, the runtime name and the same ByRef
            // flags computed above.
            EmitUInt16(MakeConstant(IndexerInvocation.Encode(setter, info.RuntimeName, references), location), location);
            EmitArgCount(arguments.Count, location);
        });
    }

    /// <summary>
    /// Emits a call through invoke, then stores each returned ByRef value into the variable or
    /// module property it came from. Positions with no entry in references, or a false one, are
    /// plain inputs.
    /// </summary>
    private void EmitVectorCallWithWriteback(IReadOnlyList<Expression> arguments, IReadOnlyList<bool> references, SourceLocation location, Action invoke)
    {
        // Maps an argument position to the variable to write back and, when the type checker
        // resolved it to a module member, that member's info.
        var writebackRoots = new Dictionary<int, (VariableExpression Variable, ResolvedModuleMemberInfo? ModuleMember)>();
        for (var index = 0; index < arguments.Count; index++)
        {
            if (index >= references.Count || !references[index])
                continue;
            // A ByRef argument that is not a bare variable has nowhere to be written back, so it
            // is reported and left out of writebackRoots.
            if (arguments[index] is not VariableExpression variable)
            {
                Error("ByRef argument must be a variable.", arguments[index]);
                continue;
            }
            var moduleMember = _typeCheckResult?.ResolvedModuleMembers.GetValueOrDefault(variable);
            // A readonly module member is reported, yet it is still recorded as a writeback root.
            if (moduleMember?.IsReadonly == true)
                Error($"Cannot pass constant '{variable.Name.Lexeme}' ByRef.", variable.Location);
            writebackRoots.Add(index, (variable, moduleMember));
        }

        // Existing bridged callables already return changed ByRef values in order.
        // Reconstruct every argument, optionally apply the existing owner mutation,
        // then lazily rebuild writable ModuleName.Property roots from the request.
        EmitOpCode(OpCode.DupAt, location);
        // DupAt at depth arguments.Count first copies the value under all the arguments; each copy
        // raises the stack by one, so the same depth in the loop then reaches each argument in
        // order. With two arguments over an owner, depth 2 yields the owner, then the first
        // argument, then the second.
        EmitUInt16((ushort)arguments.Count, location);
        foreach (var argument in arguments)
        {
            EmitOpCode(OpCode.DupAt, argument.Location);
            EmitUInt16((ushort)arguments.Count, argument.Location);
        }
        // invoke runs only here, once the copies of the owner and every argument are in place.
        invoke();
        for (var index = 0; index < arguments.Count; index++)
        {
            if (!writebackRoots.TryGetValue(index, out var root)) continue;
            // With three arguments, index 0 reads depth 3 and index 2 depth 1: the returned values
            // come in argument order, so earlier arguments lie deeper.
            var result = arguments.Count - index;
            // A ModuleName.Property root is written with SetProperty on the receiver emitted by
            // TryEmitByRefPropertyReceiver; every other root goes through EmitSetNamedVariable.
            if (TryEmitByRefPropertyReceiver(root.Variable.Name.Lexeme, root.ModuleMember, location, out var propertyName))
            {
                // The receiver just emitted sits above the results, so the returned value is one
                // slot deeper than result.
                EmitOpCode(OpCode.DupAt, location);
                EmitUInt16((ushort)(result + 1), location); // root
                EmitOpCode(OpCode.Deref, location);
                EmitOpCode(OpCode.SetProperty, location);
                EmitUInt16(MakeConstant(propertyName!, location), location);
                // Popping what the store leaves keeps the stack depth that the next iteration's
                // result offset assumes.
                EmitOpCode(OpCode.Pop, location);
            }
            else
            {
                EmitOpCode(OpCode.DupAt, location);
                EmitUInt16((ushort)result, location);
                EmitOpCode(OpCode.Deref, location);
                EmitSetNamedVariable(root.Variable.Name.Lexeme, location);
                // Same balancing Pop as in the property branch.
                EmitOpCode(OpCode.Pop, location);
            }
        }
        // The count covers the original inputs: the owner plus every argument.
        EmitCollapseInputs(arguments.Count + 1, location);
    }

    /// <summary>
    /// Emits only the store opcode; the caller must already have pushed the operands it consumes. A
    /// single index with a known Array or Dictionary receiver hint gets a specialized opcode, any
    /// other single index IndexSetN, and several indices the generic IndexSet with their count.
    /// </summary>
    private void EmitIndexSetFromPreparedTarget(IndexSetExpression expr)
    {
        if (expr.Indices.Count == 1)
        {
            var hint = TryGetIndexReceiverHint(expr.Object);
            switch (hint)
            {
                case ContainerEmissionHint.Array:
                    EmitOpCode(OpCode.IndexSetArray, expr.Location);
                    break;
                case ContainerEmissionHint.Dictionary:
                    EmitOpCode(OpCode.IndexSetDictionary, expr.Location);
                    break;
                default:
                    EmitOpCode(OpCode.IndexSetN, expr.Location);
                    break;
            }
        }
        else
        {
            EmitOpCode(OpCode.IndexSet, expr.Location);
            EmitArgCount(expr.Indices.Count, expr.Location);
        }
    }

    /// <summary>
    /// Same choice of store opcode as the IndexSetExpression overload, for an IndexExpression used
    /// as an assignment target.
    /// </summary>
    private void EmitIndexSetFromPreparedTarget(IndexExpression expr)
    {
        if (expr.Indices.Count == 1)
        {
            var hint = TryGetIndexReceiverHint(expr.Object);
            switch (hint)
            {
                case ContainerEmissionHint.Array:
                    EmitOpCode(OpCode.IndexSetArray, expr.Location);
                    break;
                case ContainerEmissionHint.Dictionary:
                    EmitOpCode(OpCode.IndexSetDictionary, expr.Location);
                    break;
                default:
                    EmitOpCode(OpCode.IndexSetN, expr.Location);
                    break;
            }
        }
        else
        {
            EmitOpCode(OpCode.IndexSet, expr.Location);
            EmitArgCount(expr.Indices.Count, expr.Location);
        }
    }

    // ===== Statement Visitors =====

    public VoidReturn VisitExpressionStatement(ExpressionStatement stmt)
    {
        EmitExpression(stmt.Expression);
        // The value of an expression used as a statement is discarded, so the stack keeps its
        // depth from one statement to the next.
        EmitOpCode(OpCode.Pop, stmt.Location);
        return VoidReturn.Instance;
    }

    public VoidReturn VisitBlock(BlockStatement stmt)
    {
        // Locals declared in the block get slots in this scope, which EndScope closes after the
        // last statement.
        BeginScope();
        foreach (var s in stmt.Statements)
        {
            EmitStatement(s);
        }
        EndScope(stmt.Location);
        return VoidReturn.Instance;
    }

    /// <summary>
    /// Adds the type name to the function's ReferencedTypeNames once, comparing case-insensitively;
    /// the list is created on first use and a null token records nothing.
    /// </summary>
    private void RecordReferencedType(Token? typeName)
    {
        if (typeName is null) return;
        _function.ReferencedTypeNames ??= new List<string>();
        if (!_function.ReferencedTypeNames.Contains(typeName.Value.Lexeme, StringComparer.OrdinalIgnoreCase))
            _function.ReferencedTypeNames.Add(typeName.Value.Lexeme);
    }

    /// <summary>
    /// Chooses storage by position: a current module at scope depth 0 makes a shared field, any
    /// nested scope a stack local, and the top level of an entry script a global.
    /// </summary>
    public VoidReturn VisitVarDeclaration(VarDeclaration stmt)
    {
        RecordReferencedType(stmt.TypeName);
        // The hint is stored in _globalIndexHints only when known; module keys are
        // QualifiedName.Name, entry-script keys the bare name.
        var indexHint = InferIndexHintFromDeclaration(stmt);
        // Check if we're at global scope (module level) or local scope
        if (_currentModule != null && _scopeDepth == 0)
        {
            // Module-level variable - emit as global variable
            if (indexHint != ContainerEmissionHint.Unknown)
                _globalIndexHints[_currentModule.QualifiedName + "." + stmt.Name.Lexeme] = indexHint;
            EmitVarInitializerOrDefault(stmt);
            // The value becomes a shared field of the module object held below it.
            EmitOpCode(OpCode.DeclareSharedField, stmt.Location);
            EmitUInt16(MakeConstant(stmt.Name.Lexeme, stmt.Location), stmt.Location);
            return VoidReturn.Instance;
        }
        else if (_scopeDepth > 0)
        {
            // Local variable in block scope
            DeclareLocal(stmt.Name.Lexeme, stmt.Location, false);
            // The local is declared before its initializer is emitted, and the value pushed next
            // becomes the slot's contents.
            var slot = ResolveLocal(stmt.Name.Lexeme);
            // The hint is stored for the slot even when Unknown, replacing any hint left there by
            // an earlier local.
            if (slot >= 0) _localIndexHints[slot] = InferIndexHintFromDeclaration(stmt);
            EmitVarInitializerOrDefault(stmt);
            // Value stays on stack at the local slot position
            return VoidReturn.Instance;
        }
        else
        {
            // Global variable in entry script - try stack slot, fall back to dictionary
            if (indexHint != ContainerEmissionHint.Unknown)
                _globalIndexHints[stmt.Name.Lexeme] = indexHint;
            EmitVarInitializerOrDefault(stmt);
            // The name is added to _globalValueNames before DefineGlobal binds the value just
            // pushed.
            _globalValueNames.Add(stmt.Name.Lexeme);
            EmitOpCode(OpCode.DefineGlobal, stmt.Location);
            EmitUInt16(MakeConstant(stmt.Name.Lexeme, stmt.Location), stmt.Location);
            return VoidReturn.Instance;
        }
    }

    /// <summary>
    /// Emit default value based on variable type.
    /// </summary>
    private void EmitVarInitializerOrDefault(VarDeclaration stmt)
    {
        if (stmt.Initializer != null)
        {
            EmitExpression(stmt.Initializer);
        }
        else
        {
            // With no initializer the declared type, or the IsArray flag, decides the default
            // pushed in its place.
            EmitDefaultValueForType(stmt.TypeName, stmt.Location, stmt.IsArray);
        }
    }

    /// <summary>
    /// Emit default return value based on return type.
    /// </summary>
    private void EmitDefaultReturn(Token? returnType, SourceLocation loc, bool isArrayReturn = false)
    {
        // The default is pushed first so the return opcode has a value; async methods use
        // AsyncReturn instead of Return.
        EmitDefaultValueForType(returnType, loc, isArrayReturn);
        EmitOpCode(_isAsyncMethod ? OpCode.AsyncReturn : OpCode.Return, loc);
    }
    /// <summary>
    /// Pushes the zero value for a declared type. Array types win over any element type and give an
    /// empty array; a missing type gives Nothing. Names match case-insensitively, so 'string' and
    /// 'String' both push an empty string. Unmatched names try built-in enum defaults, then fall
    /// back to Nothing.
    /// </summary>
    private void EmitDefaultValueForType(Token? typeName, SourceLocation loc, bool isArray = false)
    {
        if (isArray || IsArrayTypeName(typeName))
        {
            EmitOpCode(OpCode.Array, loc);
            // Element count 0, so the array is empty.
            EmitUInt16(0, loc);
            return;
        }
        if (typeName == null)
        {
            EmitOpCode(OpCode.Nothing, loc);
            return;
        }
        switch (typeName.Value.Lexeme.ToUpperInvariant())
        {
            case "INTEGER32":
                // The second argument is false here and true for UInteger32, separating signed
                // from unsigned zero.
                EmitConstant(new Integer32Constant(0, false), loc);
                return;
            case "UINTEGER32":
                EmitConstant(new Integer32Constant(0, true), loc);
                return;
            case "INTEGER":
                // The long literal makes the Integer default a 64-bit zero.
                EmitConstant(0L, loc);
                return;
            case "DOUBLE":
                EmitConstant(0.0, loc);
                return;
            case "DECIMAL":
                EmitConstant(new DecimalConstant(0), loc);
                return;
            case "STRING":
                EmitConstant("", loc);
                return;
            case "BOOLEAN":
                EmitOpCode(OpCode.False, loc);
                return;
            case "DATETIME":
                EmitConstant(DateTime.MinValue, loc);
                return;
            case "COLOUR":
                EmitConstant(new ColourConstant(0xFF000000), loc);
                return;
            case "CURRENCY":
                EmitConstant(new CurrencyConstant(0), loc);
                return;
            case "DURATION":
                EmitConstant(new DurationConstant(0), loc);
                return;
        }
        if (TryGetBuiltInEnumDefaultValue(typeName.Value, out var enumValue))
        {
            EmitConstant(enumValue, loc);
            return;
        }
        EmitOpCode(OpCode.Nothing, loc);
    }

    /// <summary>
    /// Pushes the zero value for a resolved TypeSymbol. Unlike the token overload it also maps
    /// Number to the Integer zero, and it has no array or built-in enum cases: every unlisted name
    /// gives Nothing.
    /// </summary>
    private void EmitDefaultValueForType(Telsaren.Compiler.TypeSymbol type, SourceLocation loc)
    {
        switch (type.Name.ToUpperInvariant())
        {
            case "INTEGER32":
                EmitConstant(new Integer32Constant(0, false), loc);
                break;
            case "UINTEGER32":
                EmitConstant(new Integer32Constant(0, true), loc);
                break;
            case "NUMBER":
            case "INTEGER":
                EmitConstant(0L, loc);
                break;
            case "DOUBLE":
                EmitConstant(0.0, loc);
                break;
            case "DECIMAL":
                EmitConstant(new DecimalConstant(0), loc);
                break;
            case "STRING":
                EmitConstant("", loc);
                break;
            case "BOOLEAN":
                EmitOpCode(OpCode.False, loc);
                break;
            case "DATETIME":
                EmitConstant(DateTime.MinValue, loc);
                break;
            case "COLOUR":
                EmitConstant(new ColourConstant(0xFF000000), loc);
                break;
            case "CURRENCY":
                EmitConstant(new CurrencyConstant(0), loc);
                break;
            case "DURATION":
                EmitConstant(new DurationConstant(0), loc);
                break;
            default:
                EmitOpCode(OpCode.Nothing, loc);
                break;
        }
    }

    /// <summary>
    /// Picks storage for a constant: inside a type member declaration of the class that is the
    /// current module (names compared case-insensitively) it becomes a module shared constant with
    /// its hint recorded; in any other class a shared constant with no hint; inside a scope a local
    /// declared with the constant flag; otherwise an entry-script global.
    /// </summary>
    public VoidReturn VisitConstDeclaration(ConstDeclaration stmt)
    {
        var indexHint = InferIndexHintFromExpression(stmt.Initializer);
        if (_emittingTypeMemberDeclaration && _currentModule != null && _currentClass != null &&
            string.Equals(_currentClass.Name, _currentModule.QualifiedName, StringComparison.OrdinalIgnoreCase))
        {
            if (indexHint != ContainerEmissionHint.Unknown)
                _globalIndexHints[_currentModule.QualifiedName + "." + stmt.Name.Lexeme] = indexHint;
            EmitSharedConstantDeclaration(stmt);
            return VoidReturn.Instance;
        }
        else if (_emittingTypeMemberDeclaration && _currentClass != null)
        {
            // Shared constant in class - store in class static
            EmitSharedConstantDeclaration(stmt);
            return VoidReturn.Instance;
        }
        else if (_scopeDepth > 0)
        {
            // Local constant
            DeclareLocal(stmt.Name.Lexeme, stmt.Location, true);
            EmitExpression(stmt.Initializer);
            // Value stays on stack at the local slot position
            return VoidReturn.Instance;
        }
        else
        {
            // Global constant - mark immutable, use SET_GLOBAL (stack or dict)
            _globalConstants.Add(stmt.Name.Lexeme);
            // The name goes into both _globalConstants and _globalValueNames before the value is
            // emitted and bound with DefineGlobal.
            _globalValueNames.Add(stmt.Name.Lexeme);
            if (indexHint != ContainerEmissionHint.Unknown)
                _globalIndexHints[stmt.Name.Lexeme] = indexHint;
            EmitExpression(stmt.Initializer);
            EmitOpCode(OpCode.DefineGlobal, stmt.Location);
            EmitUInt16(MakeConstant(stmt.Name.Lexeme, stmt.Location), stmt.Location);
            return VoidReturn.Instance;
        }
    }

    /// <summary>
    /// DeclareSharedField stores the value under the name, then FieldTypeMeta and PropertyMeta
    /// attach metadata to the type still on the stack.
    /// </summary>
    private void EmitSharedConstantDeclaration(ConstDeclaration stmt)
    {
        EmitExpression(stmt.Initializer);
        // The value becomes a shared field of the type held below it; the type stays on the
        // stack for the field's type and property metadata.
        EmitOpCode(OpCode.DeclareSharedField, stmt.Location);
        EmitUInt16(MakeConstant(stmt.Name.Lexeme, stmt.Location), stmt.Location);
        // Prefers the canonical spelling from TryGetCanonicalDeclaredTypeName, falls back to the
        // written lexeme, and uses Object when no type was declared.
        var typeName = stmt.TypeName.HasValue
            ? TryGetCanonicalDeclaredTypeName(stmt.TypeName.Value) ?? stmt.TypeName.Value.Lexeme
            : "Object";
        EmitOpCode(OpCode.FieldTypeMeta, stmt.Location);
        EmitUInt16(MakeConstant(stmt.Name.Lexeme, stmt.Location), stmt.Location);
        EmitUInt16(MakeConstant(typeName, stmt.Location), stmt.Location);
        EmitOpCode(OpCode.PropertyMeta, stmt.Location);
        EmitUInt16(MakeConstant(stmt.Name.Lexeme, stmt.Location), stmt.Location);
        EmitByte(1, stmt.Location); // 1 = PROP_SHAREDCONST
    }

    /// <summary>
    /// EmitJump with And is the jump taken on a false condition, as the loop exits below also use
    /// it. A false test skips to the next ElseIf test or the Else, and each taken Then or ElseIf
    /// body jumps to the common end.
    /// </summary>
    public VoidReturn VisitIf(IfStatement stmt)
    {
        EmitExpression(stmt.Condition);
        int thenJump = EmitJump(OpCode.And, stmt.Location);

        EmitStatementList(stmt.ThenBranch, stmt.Location);

        int elseJump = EmitJump(OpCode.Jump, stmt.Location);
        // The Then branch's false jump lands here, at the first ElseIf test or the Else body.
        PatchJump(thenJump);

        var elseIfJumps = new List<int>();
        foreach (var (cond, body) in stmt.ElseIfBranches)
        {
            EmitExpression(cond);
            int ifJump = EmitJump(OpCode.And, stmt.Location);
            EmitStatementList(body, stmt.Location);
            // Each ElseIf body ends with its own jump to the end, collected to be patched once the
            // end is known.
            elseIfJumps.Add(EmitJump(OpCode.Jump, stmt.Location));
            PatchJump(ifJump);
        }

        if (stmt.ElseBranch != null)
        {
            EmitStatementList(stmt.ElseBranch, stmt.Location);
        }

        // Patched after the Else body, so every end jump lands past the whole statement.
        PatchJump(elseJump);

        foreach (var jump in elseIfJumps)
        {
            PatchJump(jump);
        }

        return VoidReturn.Instance;
    }

    /// <summary>
    /// loopStart is taken before the condition, so each backward EmitLoop re-tests it. The exit
    /// jump and any exits recorded in the LoopContext are patched after the backward jump, so they
    /// land just past the loop.
    /// </summary>
    public VoidReturn VisitWhile(WhileStatement stmt)
    {
        int loopStart = CurrentChunk.Count;
        var loop = new LoopContext(loopStart, _scopeDepth, LoopKind.While);
        _loops.Push(loop);

        EmitExpression(stmt.Condition);
        int exitJump = EmitJump(OpCode.And, stmt.Location);

        EmitStatementList(stmt.Body, stmt.Location);

        EmitLoop(loopStart, stmt.Location);
        PatchJump(exitJump);

        PatchExitJumps(loop);
        _loops.Pop();

        return VoidReturn.Instance;
    }

    /// <summary>
    /// Pre-tested kinds test before the body, post-tested kinds after it; While kinds exit on a
    /// false condition with And, Until kinds on a true one with Or.
    /// </summary>
    public VoidReturn VisitDoLoop(DoLoopStatement stmt)
    {
        int loopStart = CurrentChunk.Count;
        // A post-tested loop's continue jumps forward to its condition.
        var loop = new LoopContext(loopStart, _scopeDepth, LoopKind.Do)
        { ContinueUsesForwardJump = stmt.Kind is DoLoopKind.LoopWhile or DoLoopKind.LoopUntil };
        _loops.Push(loop);

        switch (stmt.Kind)
        {
            case DoLoopKind.DoWhile:
                {
                    EmitExpression(stmt.Condition);
                    int exitJump = EmitJump(OpCode.And, stmt.Location);
                    EmitStatementList(stmt.Body, stmt.Location);
                    EmitLoop(loopStart, stmt.Location);
                    PatchJump(exitJump);
                }
                break;

            case DoLoopKind.DoUntil:
                {
                    EmitExpression(stmt.Condition);
                    int exitJump = EmitJump(OpCode.Or, stmt.Location);
                    EmitStatementList(stmt.Body, stmt.Location);
                    EmitLoop(loopStart, stmt.Location);
                    PatchJump(exitJump);
                }
                break;

            case DoLoopKind.LoopWhile:
                {
                    EmitStatementList(stmt.Body, stmt.Location);
                    // Continue jumps are patched here, before the condition, so continue in a
                    // post-tested loop re-tests rather than rerunning the body unchecked.
                    PatchContinueJumps(loop);
                    EmitExpression(stmt.Condition);
                    int exitJump = EmitJump(OpCode.And, stmt.Location);
                    EmitLoop(loopStart, stmt.Location);
                    PatchJump(exitJump);
                }
                break;

            case DoLoopKind.LoopUntil:
                {
                    EmitStatementList(stmt.Body, stmt.Location);
                    PatchContinueJumps(loop);
                    EmitExpression(stmt.Condition);
                    int exitJump = EmitJump(OpCode.Or, stmt.Location);
                    EmitLoop(loopStart, stmt.Location);
                    PatchJump(exitJump);
                }
                break;

            case DoLoopKind.Infinite:
                {
                    // The Infinite kind has no condition; only jumps recorded as exits leave it.
                    EmitStatementList(stmt.Body, stmt.Location);
                    EmitLoop(loopStart, stmt.Location);
                }
                break;
        }

        PatchExitJumps(loop);
        _loops.Pop();

        return VoidReturn.Instance;
    }

    public VoidReturn VisitFor(ForStatement stmt)
    {
        // Opens the scope holding the counter and hidden locals. Fixed-width counters take
        // EmitForFixedWidth; an Integer counter with no Step the constant-step path; any other
        // type or an explicit step the generic path.
        BeginScope();

        if (IntegralTypes.IsFixedWidth(GetForLoopVariableType(stmt).Name))
            return EmitForFixedWidth(stmt);
        else if (stmt.Step == null && GetForLoopVariableType(stmt) == TypeSymbol.Integer)
        {
            // For loop with constant step - emit as super-instruction
            return EmitForConstantStep(stmt);
        }
        else
        {
            // Generic for loop (non-integer or variable step)
            return EmitForGeneric(stmt);
        }
    }

    /// <summary>
    /// Emit a fixed-width for loop with an explicit step. The bound check runs on
    /// an Integer copy of the counter; the step direction is tested at runtime.
    /// </summary>
    private VoidReturn EmitForFixedWidth(ForStatement stmt)
    {
        // With no Step the direction is known from IsDownTo, so the specialized check and advance
        // opcodes are used instead.
        if (stmt.Step == null)
            return EmitForFixedWidthConstantStep(stmt);
        var width = GetForLoopVariableType(stmt).Name;

        // Four locals are declared in order, each taking the value pushed right after it: the
        // counter from Start, $end, $step, and $next, an Integer copy of the counter. The bound
        // test uses $next, and the cast to the counter's width happens only after the test passes.
        DeclareLocal(stmt.Variable.Lexeme, stmt.Location, false);
        EmitExpression(stmt.Start);
        var counterSlot = ResolveLocal(stmt.Variable.Lexeme);

        DeclareLocal("$end", stmt.Location, false);
        EmitExpression(stmt.End);
        var endSlot = ResolveLocal("$end");

        DeclareLocal("$step", stmt.Location, false);
        EmitExpression(stmt.Step);
        var stepSlot = ResolveLocal("$step");

        DeclareLocal("$next", stmt.Location, false);
        EmitGetLocal(counterSlot, stmt.Location);
        EmitOpCode(OpCode.Cast, stmt.Location);
        EmitUInt16(MakeConstant("Integer", stmt.Location), stmt.Location);
        var nextSlot = ResolveLocal("$next");

        var loopStart = CurrentChunk.Count;
        var loop = new LoopContext(loopStart, _scopeDepth, LoopKind.For)
        { ContinueUsesForwardJump = true };
        _loops.Push(loop);

        // Step direction tested at runtime: upward while $next <= end, downward while $next >= end.
        EmitGetLocal(stepSlot, stmt.Location);
        // A negative step jumps to the downward test; zero counts as upward. With start 5, end 1,
        // step -2, $next is 5, 3, 1, then -1 fails next >= end and the loop exits.
        EmitConstant(0L, stmt.Location);
        EmitOpCode(OpCode.GreaterEqual, stmt.Location);
        var downward = EmitJump(OpCode.And, stmt.Location);
        EmitGetLocal(nextSlot, stmt.Location);
        EmitGetLocal(endSlot, stmt.Location);
        EmitOpCode(OpCode.LessEqual, stmt.Location);
        var conditionDone = EmitJump(OpCode.Jump, stmt.Location);
        PatchJump(downward);
        EmitGetLocal(nextSlot, stmt.Location);
        EmitGetLocal(endSlot, stmt.Location);
        EmitOpCode(OpCode.GreaterEqual, stmt.Location);
        PatchJump(conditionDone);
        // Both tests leave one boolean here, so a single exit jump serves both directions.
        var exitJump = EmitJump(OpCode.And, stmt.Location);

        // Bind the owner-width loop variable at body start.
        EmitGetLocal(nextSlot, stmt.Location);
        EmitOpCode(OpCode.Cast, stmt.Location);
        EmitUInt16(MakeConstant(width, stmt.Location), stmt.Location);
        // The narrowed value is stored in the counter and the leftover copy popped.
        EmitOpCode(OpCode.SetLocal, stmt.Location);
        EmitSlot(counterSlot, stmt.Location);
        EmitOpCode(OpCode.Pop, stmt.Location);

        EmitStatementList(stmt.Body, stmt.Location);
        // Continue lands at the increment, so the step is still applied.
        PatchContinueJumps(loop);

        // The next value comes from the counter as it stands after the body, so an assignment to
        // the loop variable carries into the next step. With start 1, end 3, step 1, $next becomes
        // 2, 3, then 4, which fails next <= end.
        EmitGetLocal(counterSlot, stmt.Location);
        EmitOpCode(OpCode.Cast, stmt.Location);
        EmitUInt16(MakeConstant("Integer", stmt.Location), stmt.Location);
        EmitGetLocal(stepSlot, stmt.Location);
        EmitOpCode(OpCode.Add, stmt.Location);
        EmitOpCode(OpCode.SetLocal, stmt.Location);
        EmitSlot(nextSlot, stmt.Location);
        EmitOpCode(OpCode.Pop, stmt.Location);

        EmitLoop(loopStart, stmt.Location);

        // Exits land after the backward jump, past the whole loop, before EndScope closes the
        // scope opened in VisitFor.
        PatchJump(exitJump);

        PatchExitJumps(loop);
        _loops.Pop();
        EndScope(stmt.Location);

        return VoidReturn.Instance;
    }

    private VoidReturn EmitForFixedWidthConstantStep(ForStatement stmt)
    {
        // Used when no Step is given: the counter, $end widened to Integer and $next, a widened
        // copy of the counter, are the only locals, and the direction comes from IsDownTo.
        DeclareLocal(stmt.Variable.Lexeme, stmt.Location, false);
        EmitExpression(stmt.Start);
        var counterSlot = ResolveLocal(stmt.Variable.Lexeme);

        DeclareLocal("$end", stmt.Location, false);
        EmitExpression(stmt.End);
        // The end and the widened counter are converted once here; FOR_INIT and FOR_NEXT then
        // compare in Integer form without rereading the expression.
        EmitOpCode(OpCode.WidenIntegral, stmt.Location);
        EmitUInt16(MakeConstant("Integer", stmt.Location), stmt.Location);
        var endSlot = ResolveLocal("$end");

        DeclareLocal("$next", stmt.Location, false);
        EmitGetLocal(counterSlot, stmt.Location);
        EmitOpCode(OpCode.WidenIntegral, stmt.Location);
        EmitUInt16(MakeConstant("Integer", stmt.Location), stmt.Location);
        var nextSlot = ResolveLocal("$next");

        // The loop start is the check opcode, which the advance's backward offset returns to.
        var loop = new LoopContext(CurrentChunk.Count, _scopeDepth, LoopKind.For)
        { ContinueUsesForwardJump = true };
        _loops.Push(loop);

        EmitOpCode(stmt.IsDownTo ? OpCode.ForFixedCheckDown : OpCode.ForFixedCheckUp,
            stmt.Location);
        EmitSlot(counterSlot, stmt.Location);
        EmitSlot(nextSlot, stmt.Location);
        EmitSlot(endSlot, stmt.Location);
        // exitOffset marks a 16-bit placeholder, 0xFFFF, that PatchJump fills with the exit
        // distance once the loop's end is known.
        var exitOffset = CurrentChunk.Count;
        EmitUInt16(0xFFFF, stmt.Location);

        EmitStatementList(stmt.Body, stmt.Location);
        // Continue lands on the advance opcode, so the counter still steps.
        PatchContinueJumps(loop);

        EmitOpCode(stmt.IsDownTo ? OpCode.ForFixedAdvanceDown : OpCode.ForFixedAdvanceUp,
            stmt.Location);
        EmitSlot(counterSlot, stmt.Location);
        EmitSlot(nextSlot, stmt.Location);
        // The + 2 counts the offset operand not yet written, so the distance runs from the end of
        // the instruction. A check at 100 and Count 130 here give 32, and 132 - 32 = 100.
        var backOffset = CurrentChunk.Count - loop.StartOffset + 2;
        // The operand is 16 bits, so a longer distance is reported as an error.
        if (backOffset > 0xFFFF)
        {
            Error("Loop body too large.", stmt);
            return VoidReturn.Instance;
        }
        EmitUInt16((ushort)backOffset, stmt.Location);

        // The exit placeholder now points past the advance instruction.
        PatchJump(exitOffset);
        PatchExitJumps(loop);
        _loops.Pop();
        EndScope(stmt.Location);
        return VoidReturn.Instance;
    }
}
