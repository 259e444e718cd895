using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.VM;
using Telsaren.VM.Debugging;
using Telsaren.WorkerProtocol;
using LambdaExpression = System.Linq.Expressions.LambdaExpression;

namespace Telsaren.VM;

public partial class VM : IDebugInspection, IDebugExecution
{
    /// <summary>
    /// Read <paramref name="typeArgCount"/> evaluated type-argument values off the stack
    /// (bottom-up), convert each to an <see cref="TelsarenClass"/>, and pop + release them.
    /// Used by the typed-invocation opcodes.
    /// Returns null when typeArgCount is zero.
    /// </summary>
    private TelsarenClass[]? ReadGenericTypeArgumentsFromStack(
        int typeArgCount, Telsaren.Compiler.Chunk chunk, int errorOffset)
    {
        if (typeArgCount == 0) return null;
        var result = new TelsarenClass[typeArgCount];
        int baseSlot = _sp - typeArgCount;
        for (int i = 0; i < typeArgCount; i++)
        {
            var argVal = _stack[baseSlot + i];
            // Elements are read before the range is released, so a failed check throws with the
            // type arguments still on the stack.
            if (!argVal.IsClass)
                ThrowRuntimeError(chunk, errorOffset,
                    "Generic type argument must be a type.");
            result[i] = argVal.AsClass!;
        }
        // Pop the type-argument values now that they've been copied to TelsarenClass refs.
        ReleaseStackRange(baseSlot);
        return result;
    }

    /// <summary>
    /// Look up a runtime generic type by name: first the current frame's own
    /// generic type arguments, then the closure's lexical generic types
    /// (inherited from the enclosing frame), else null.
    /// </summary>
    private TelsarenClass? ResolveGenericTypeArgument(CallFrame frame, string typeParameterName)
    {
        // Own parameter first — the frame's GenericTypeArguments are the runtime
        // values supplied at the typed call site, so they win over any lexical
        // capture carried from an enclosing frame.
        var ownNames = frame.Closure.Function.GenericTypeParameterNames;
        var ownValues = frame.GenericTypeArguments;
        if (ownNames != null)
        {
            for (int i = 0; i < ownNames.Length; i++)
            {
                // Own type-parameter names shadow lexical ones even when no runtime value was
                // supplied. In that case the result is null rather than an outer binding of the
                // same name.
                if (string.Equals(ownNames[i], typeParameterName, StringComparison.OrdinalIgnoreCase))
                    return ownValues != null && i < ownValues.Length ? ownValues[i] : null;
            }
        }
        return frame.Closure.LexicalGenericTypes?.GetValueOrDefault(typeParameterName);
    }

    /// <summary>
    /// Build the LexicalGenericTypes for a closure created in the current frame.
    /// Starts with the current frame's already-resolved lexical types, overlays
    /// the current frame's own generic parameters (so captured closures see
    /// concrete runtime types), and subtracts the target's own generic
    /// parameter names so inner parameters shadow outer ones — returns null
    /// when the combined map is empty.
    /// </summary>
    private static Dictionary<string, TelsarenClass>? CaptureLexicalGenericTypes(
        CallFrame frame, TelsarenFunction target)
    {
        var ownNames = frame.Closure.Function.GenericTypeParameterNames;
        if (frame.Closure.LexicalGenericTypes == null &&
            (ownNames == null || ownNames.Length == 0))
            return null;

        var map = frame.Closure.LexicalGenericTypes == null
            ? new Dictionary<string, TelsarenClass>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, TelsarenClass>(frame.Closure.LexicalGenericTypes,
                StringComparer.OrdinalIgnoreCase);

        // Overlay the current frame's own generic parameters with its runtime
        // generic type arguments (when present).
        var ownValues = frame.GenericTypeArguments;
        if (ownNames != null)
        {
            for (int i = 0; i < ownNames.Length; i++)
            {
                if (ownValues != null && i < ownValues.Length)
                    map[ownNames[i]] = ownValues[i];
                else
                    map.Remove(ownNames[i]);
            }
        }

        // Shadow removal: the target closure's own generic parameters must not
        // see their enclosing-frame bindings.
        var targetNames = target.GenericTypeParameterNames ?? Array.Empty<string>();
        // Removing the target's own names means the inner closure resolves them from its own frame
        // arguments, never from the outer scope.
        foreach (var t in targetNames) map.Remove(t);

        return map.Count == 0 ? null : map;
    }

    // ===== CORE CALL MECHANISM =====

    internal void CallValue(Value callee, int argCount, Telsaren.Compiler.Chunk chunk, int errorOffset, TelsarenClass[]? genericTypeArguments = null)
    {
        if (callee.IsClosure)
        {
            CallClosure(callee.AsClosure!, argCount, chunk, errorOffset, genericTypeArguments: genericTypeArguments);
        }
        else if (callee.IsNativeFunction)
        {
            var nf = callee.AsNativeFunction!;
            if (nf.Arity >= 0 && argCount != nf.Arity)
            {
                ThrowRuntimeError(chunk, errorOffset, $"Expected {nf.Arity} arguments but got {argCount}.");
            }
            // The span covers the argument slots only. The native must not hold on to it, because
            // ReleaseStackRange then clears the callee and argument slots before the result is
            // pushed.
            var args = new ReadOnlySpan<Value>(_stack, _sp - argCount, argCount);
            var result = nf.Function(this, args);
            ReleaseStackRange(_sp - argCount - 1);
            Push(result);
        }
        else if (callee.IsClass)
        {
            var klass = callee.AsClass!;
            // Value-type sentinel classes are built inline and never run a constructor closure.
            if (IsValueTypeSentinel(klass))
            {
                ConstructInlineValueTypeFromCall(klass, argCount, chunk, errorOffset);
                return;
            }

            klass = PrepareClassForConstruction(callee, argCount, chunk, errorOffset);

            // Use cached constructor if arity matches
            if (klass.CachedConstructorArity == argCount)
            {
                CallClosure(klass.CachedConstructor!, argCount, chunk, errorOffset);
                return;
            }

            if (FindAndCacheConstructor(klass, argCount, chunk, errorOffset))
                return;

            // No matching constructor is allowed only for a zero-argument call. The instance made
            // by PrepareClassForConstruction then stays as the result.
            if (argCount > 0)
                ThrowRuntimeError(chunk, errorOffset, $"Expected 0 arguments but got {argCount}.");
        }
        else if (callee.IsBoundMethod)
        {
            // The bound receiver replaces the callee value in slot bp, so the method sees it as
            // its self slot. It is retained before the old slot value is released, in case the two
            // are the same object.
            var bound = callee.AsBoundMethod!;
            RetainValue(bound.Receiver);
            ReleaseValue(_stack[_sp - 1 - argCount]);
            _stack[_sp - 1 - argCount] = bound.Receiver;
            CallClosure(bound.Method, argCount, chunk, errorOffset, genericTypeArguments: genericTypeArguments);
        }
        else
        {
            ThrowRuntimeError(chunk, errorOffset, "Can only call functions and classes.");
        }
    }
    private void CallValueExact(Value callee, int argCount, Telsaren.Compiler.Chunk chunk, int errorOffset)
    {
        if (callee.IsClosure)
        {
            CallClosure(callee.AsClosure!, argCount, chunk, errorOffset, exactArguments: true);
        }
        else if (callee.IsBoundMethod)
        {
            var bound = callee.AsBoundMethod!;
            RetainValue(bound.Receiver);
            ReleaseValue(_stack[_sp - 1 - argCount]);
            _stack[_sp - 1 - argCount] = bound.Receiver;
            CallClosure(bound.Method, argCount, chunk, errorOffset, exactArguments: true);
        }
        else
        {
            ThrowRuntimeError(chunk, errorOffset, "Can only call functions and bound methods.");
        }
    }

    // Unified CallClosure for all closure types (functions and methods) - optimized hot path
    private void CallClosure(TelsarenClosure closure, int argCount, Telsaren.Compiler.Chunk chunk, int errorOffset, bool exactArguments = false, TelsarenClass[]? genericTypeArguments = null, bool hasReturnOverride = false, Value returnOverrideValue = default)
    {
        // In debugger read-only evaluation, only the single root call of the expression is
        // allowed. Any nested closure call could run arbitrary user code.
        if (_debuggerReadOnlyEvaluation)
        {
            if (_debuggerExpressionRootCallPending)
            {
                _debuggerExpressionRootCallPending = false;
            }
            else
            {
                throw new DebuggerUnsafeExpressionException("This expression may execute user code.");
            }
        }
        var function = closure.Function;

        // Exact-arity calls bypass default arg and param array handling.
        if (exactArguments)
        {
            if (argCount != function.Arity)
            {
                ThrowRuntimeError(chunk, errorOffset, $"Expected {function.Arity} arguments but got {argCount}.");
            }
        }
        // Check arity (now supports default arguments and param arrays)
        else if (argCount < function.MinArity || (!function.HasParamArray && argCount > function.Arity))
        {
            if (function.MinArity == function.Arity && !function.HasParamArray)
                ThrowRuntimeError(chunk, errorOffset, $"Expected {function.Arity} arguments but got {argCount}.");
            else if (function.HasParamArray)
                ThrowRuntimeError(chunk, errorOffset, $"Expected at least {function.MinArity} arguments but got {argCount}.");
            else
                ThrowRuntimeError(chunk, errorOffset, $"Expected {function.MinArity} to {function.Arity} arguments but got {argCount}.");
        }

        // _fp counts frames in use, so this check happens before any stack change to keep the
        // error path simple.
        if (_fp >= MaxCallDepth)
        {
            ThrowRuntimeError(chunk, errorOffset, "Stack overflow (too many nested calls).");
        }

        // A setter override keeps the assigned value as the result, but an async callee would
        // return a task in its place. The retained override value is released before throwing so
        // that it is not leaked.
        if (hasReturnOverride && function.IsAsync)
        {
            ReleaseValue(returnOverrideValue);
            ThrowRuntimeError(chunk, errorOffset, "Async Operator_Subscript setters are not supported.");
        }

        // Widen integer arguments to match the declared parameter types
        var ptypes = function.ParameterTypeNames;
        if (ptypes != null)
        {
            for (int i = 0; i < argCount; i++)
            {
                // With a param array, every argument at or past the last declared parameter is
                // checked against that last parameter's type. For example, with Arity 3, arguments
                // 2, 3 and 4 all use ptypes[2].
                int paramIdx = function.HasParamArray ? Math.Min(i, function.Arity - 1) : i;
                // Flag bit 4 marks a parameter that is not widened, and so is an index past the
                // declared type list. Such an argument keeps its value unchanged.
                bool referenceParam = paramIdx >= ptypes.Length ||
                    (function.ParameterFlags is { } flags && paramIdx < flags.Length &&
                     (flags[paramIdx] & 4) != 0);
                if (referenceParam)
                    continue;
                string paramType = ptypes[paramIdx];
                // The param-array parameter is declared as an array type such as "Integer()". Each
                // packed element is widened to the element type, so the trailing "()" is stripped
                // first.
                if (function.HasParamArray && paramIdx == function.Arity - 1 &&
                    paramType.EndsWith("()", StringComparison.Ordinal))
                    paramType = paramType[..^2];
                int slot = _sp - argCount + i;
                _stack[slot] = IntegralValues.Widen(_stack[slot], paramType);
            }
        }

        // Pack excess arguments into the param array if the function has one
        if (!exactArguments && function.HasParamArray)
        {
            int paramArrayIdx = function.Arity - 1;
            // Extras are the arguments at or past the param-array index. For example, with Arity 3
            // (paramArrayIdx 2) and 5 arguments, numExtra is 3; with only 1 argument, numExtra is
            // 0 and an empty array is still passed.
            int numExtra = Math.Max(0, argCount - paramArrayIdx);
            var paramArray = new TelsarenArray();
            _arc.Track(paramArray);
            for (int i = 0; i < numExtra; i++)
            {
                int srcSlot = _sp - numExtra + i;
                paramArray.Add(_stack[srcSlot]);
                // The moved values now belong to the array, so the stack slots are cleared without
                // a release. This keeps the reference counts balanced: each value is counted once,
                // by its new owner.
                _stack[srcSlot] = default;
            }
            _sp -= numExtra;

            // Fill in Nothing for any missing required params between argCount and paramArrayIdx
            for (int i = argCount; i < paramArrayIdx; i++)
                Push(Value.NothingValue);

            // Push the param array (replaces the stack space where extras were)
            Push(Value.Array(paramArray));
        }
        // Fill in default values for missing arguments
        else if (!exactArguments)
        {
            for (int i = argCount; i < function.Arity; i++)
                Push(Value.NothingValue); // Empty arg marker; prologue will replace with defaults
        }

        // bp is the callee's slot, just below its arguments. Every path above leaves exactly Arity
        // argument slots on the stack: defaults are padded with Nothing and extras are folded into
        // the param array. So bp = _sp - Arity - 1 holds for the exact, default and param-array
        // paths alike.
        int bp = _sp - function.Arity - 1;

        // If async, create fibre and wrap in task
        if (function.IsAsync)
        {
            // The call counts as an event dispatch only when a current self is set and this frame
            // depth is the one recorded for the event. In that case the async fibre must keep the
            // subscriber alive after the caller returns.
            bool isEventDispatchCall = _currentSelf.Type != TelsarenType.Nothing && _fp == _eventSelfFp;

            var asyncFibre = new TelsarenFibre();
            if (_executingWebPageOpening != null)
            {
                // Propagate the web page opening scope to the new fibre.
                asyncFibre.WebPageOpening = _executingWebPageOpening;
            }
            var task = CreateTask();
            // Cancel the task if tracking the new fibre fails.
            try
            {
                _arc.Track(asyncFibre);
            }
            catch (RuntimeError)
            {
                task.Cancel();
                throw;
            }
            if (isEventDispatchCall)
            {
                // The async fibre keeps the event's subscriber as its owned self.
                RetainValue(_currentSelf);
                asyncFibre.OwnedEventSelf = _currentSelf;
            }
            task.Fibre = asyncFibre;
            asyncFibre.Task = task;

            // Save current fibre state
            TelsarenFibre callerFibre;
            if (_currentFibre != null)
            {
                SaveStateToFibre(_currentFibre);
                callerFibre = _currentFibre;
            }
            else
            {
                callerFibre = new TelsarenFibre();
                SaveStateToFibre(callerFibre);
            }

            // Place task on caller stack at function position
            var taskVal = Value.Task(task);
            // This retain is for the caller's stack copy of the task value.
            RetainValue(taskVal);
            // The caller sees the task as the call's result, in the slot that held the callee. The
            // argument slots above it are cleared because they now move to the new fibre.
            callerFibre.Stack[bp] = taskVal;
            for (int i = bp + 1; i < callerFibre.SP; i++) callerFibre.Stack[i] = default;
            callerFibre.SP = bp + 1;

            // Link fibre to parent
            asyncFibre.ParentFibre = callerFibre;

            // Switch to the new async fibre using the fast path
            _currentFibre = asyncFibre;

            // Inline CaptureArgsToFibre: move function + args to slot 0
            int argSlotCount = function.Arity + 1;
            // The callee and its arguments are copied down to slot 0 of the live stack, which now
            // belongs to the async fibre. The caller's copy was already saved into callerFibre, so
            // overwriting these slots is allowed.
            if (bp > 0)
                Array.Copy(_stack, bp, _stack, 0, argSlotCount);
            _sp = argSlotCount;
            _fp = 0;
            // A new fibre starts with no exception handlers and no open upvalues. Leftover entries
            // would point into the caller's stack layout.
            _handlerCount = 0;
            _openUpvalues = null;
            if (isEventDispatchCall)
            {
                // Keep the subscriber as the event self for the new fibre's first frame.
                _eventSelfFp = 0;
            }
            else if (_currentSelf.Type != TelsarenType.Nothing)
            {
                // A plain async call must not inherit the caller's self. Event self is cleared so
                // that frames in the fibre do not take the event's receiver as their own.
                _currentSelf = Value.NothingValue;
                _eventSelfFp = -1;
            }

            bp = 0; // Base pointer is now at slot 0
        }

        // Push new call frame
        _frames[_fp++] = new CallFrame(closure, bp, argCount, genericTypeArguments, hasReturnOverride, returnOverrideValue);
    }

    private TelsarenUpvalue CaptureUpvalue(int location)
    {
        TelsarenUpvalue? prevUpvalue = null;
        TelsarenUpvalue? curUpvalue = _openUpvalues;

        // Sorted by highest slot first (descending). We need to find where
        // the new upvalue should be inserted.
        while (curUpvalue != null && curUpvalue.Location > location)
        {
            prevUpvalue = curUpvalue;
            curUpvalue = curUpvalue.Next;
        }

        // If we found an upvalue for this exact slot, reuse it
        if (curUpvalue != null && curUpvalue.Location == location)
        {
            return curUpvalue;
        }

        // Create new upvalue and insert it in the list
        var createdUpvalue = new TelsarenUpvalue(location);
        _arc.Track(createdUpvalue);
        createdUpvalue.Next = curUpvalue;

        if (prevUpvalue == null)
        {
            _openUpvalues = createdUpvalue;
        }
        else
        {
            prevUpvalue.Next = createdUpvalue;
        }

        return createdUpvalue;
    }

    private void CloseUpvalues(int last)
    {
        // Every open upvalue at or above last belongs to the frame or scope being discarded. Each
        // one takes a retained copy of the slot's value before the stack slot is reused.
        while (_openUpvalues != null && _openUpvalues.Location >= last)
        {
            var upvalue = _openUpvalues;
            // An upvalue with its own Storage refers to a saved fibre stack rather than the live
            // stack.
            var value = (upvalue.Storage ?? _stack)[upvalue.Location];
            RetainValue(value);
            upvalue.Close(value);
            _openUpvalues = upvalue.Next;
        }
    }

    private static Value ConstantToValue(object constant)
    {
        return constant switch
        {
            Telsaren.Compiler.Emit.Integer32Constant value => IntegralValues.FromBits(value.Value, value.IsUnsigned),
            long value => Value.Int(value),
            double value => Value.Dbl(value),
            string value => Value.Str(value),
            DateTime value => Value.DateTime(value),
            Telsaren.Compiler.Emit.ColourConstant value => Value.Colour(value.Argb),
            Telsaren.Compiler.Emit.CurrencyConstant value => Value.Currency(value.Raw),
            Telsaren.Compiler.Emit.DurationConstant value => Value.Duration(value.Ticks),
            Telsaren.Compiler.Emit.DecimalConstant value => Value.Decimal(value.Value),
            TelsarenFunction value => Value.Func(value),
            _ => throw new InvalidOperationException($"Unknown constant type: {constant.GetType()}")
        };
    }

    // Fast path for parsing integers (avoids long.TryParse overhead)
    internal static bool TryParseIntegerFast(string s, out long result)
    {
        result = 0;
        if (s.Length == 0) return false;

        int i = 0;
        bool negative = false;

        // Handle sign
        if (s[0] == '-')
        {
            negative = true;
            i = 1;
        }
        else if (s[0] == '+')
        {
            i = 1;
        }

        // A lone "+" or "-" has no digits and is not a number.
        if (i >= s.Length) return false; // just a sign

        // Parse digits
        ulong acc = 0;
        ulong max = (ulong)(negative ? long.MinValue : long.MaxValue);
        for (; i < s.Length; i++)
        {
            // Subtracting '0' in unsigned arithmetic turns any character below '0' into a huge
            // value, so one "> 9" test rejects both sides of the digit range.
            uint digit = (uint)(s[i] - '0');
            if (digit > 9) return false; // not a digit
            // Overflow check before multiplying: acc*10+digit must stay at or below max, so acc
            // may be at most (max - digit) / 10. For a positive number max is 9223372036854775807,
            // so a 19-digit value above it returns false instead of wrapping.
            if (acc > (max - digit) / 10) return false; // overflow
            acc = acc * 10 + digit;
        }

        // acc can reach 9223372036854775808 only when negative, because max is the magnitude of
        // long.MinValue; negating it as a long would overflow, so that one value maps straight to
        // long.MinValue. For example "-9223372036854775808" parses, while "9223372036854775808"
        // fails the overflow check.
        result = negative ? (acc == 9223372036854775808UL ? long.MinValue : -(long)acc) : (long)acc;
        return true;
    }

    // Create a lazily-split array value. The string is split on demand during
    // enumeration, avoiding the O(n) upfront cost and giant string[] allocation.
    // Must be tracked by ARC like every other tracked container.
    public Value CreateSplitArray(string s, string separator)
    {
        var arr = TelsarenArray.CreateSplitView(s, separator);
        _arc.Track(arr);
        return Value.Array(arr);
    }

    // Returns the type name of a value (the class name for objects), or null
    // for types without a name.
    public static string? GetValueTypeName(Value value) => value.Type switch
    {
        TelsarenType.Boolean => nameof(TelsarenType.Boolean),
        TelsarenType.Integer => nameof(TelsarenType.Integer),
        TelsarenType.Integer32 => nameof(TelsarenType.Integer32),
        TelsarenType.UInteger32 => nameof(TelsarenType.UInteger32),
        TelsarenType.Double => nameof(TelsarenType.Double),
        TelsarenType.Decimal => nameof(TelsarenType.Decimal),
        TelsarenType.DateTime => nameof(TelsarenType.DateTime),
        TelsarenType.Colour => nameof(TelsarenType.Colour),
        TelsarenType.Currency => nameof(TelsarenType.Currency),
        TelsarenType.Duration => nameof(TelsarenType.Duration),
        TelsarenType.String => nameof(TelsarenType.String),
        TelsarenType.Array => nameof(TelsarenType.Array),
        TelsarenType.Dictionary => nameof(TelsarenType.Dictionary),
        TelsarenType.Iterator => nameof(TelsarenType.Iterator),
        TelsarenType.KeyValuePair => nameof(TelsarenType.KeyValuePair),
        TelsarenType.Task => nameof(TelsarenType.Task),
        TelsarenType.Object => value.AsObject!.Class.Name,
        _ => null
    };

    // Try to resolve a method as an extension method on the receiver's type
    private bool TryResolveExtensionMethod(Value receiver, string name, string methodName, int argCount, out TelsarenClosure? method)
    {
        // Determine exact name: 'name' may already be exact (from call opcode) or bare
        string? exactName = name.Contains('/') ? name : null;

        // The receiver's class chain is tried from the most derived type to the base, then Number
        // for numeric types, then Object. The first type that has candidates and a match wins.
        foreach (var typeName in GetExtensionLookupTypeNames(receiver))
        {
            var key = $"{typeName}.{methodName}";
            if (!_extensionMethods.TryGetValue(key, out var candidates))
                continue;

            // An exact name with a "/" signature is preferred. Otherwise, exact argument types are
            // tried before compatible types, and last the first candidate whose arity accepts the
            // arguments.
            if (exactName != null)
            {
                foreach (var candidate in candidates)
                {
                    if (!string.Equals(candidate.MethodName, exactName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (candidate.SourceClass.TryGetSharedMethod(candidate.MethodName, out method))
                        return true;
                }
            }

            if (TrySelectExtensionByArgumentTypes(candidates, argCount, true, out method) ||
                TrySelectExtensionByArgumentTypes(candidates, argCount, false, out method))
                return true;

            foreach (var candidate in candidates)
            {
                if (!candidate.SourceClass.TryGetSharedMethod(candidate.MethodName, out TelsarenClosure directMethod))
                    continue;

                var function = directMethod.Function;
                // Extension methods are shared methods that take the receiver as an extra first
                // argument, so one is added to the count.
                int selectedArgCount = argCount + 1;
                if (selectedArgCount >= function.MinArity &&
                    (function.HasParamArray || selectedArgCount <= function.Arity))
                {
                    method = directMethod;
                    return true;
                }
            }
        }

        method = null;
        return false;
    }

    private bool TrySelectExtensionByArgumentTypes(
        List<(TelsarenClass Class, string MethodName)> candidates,
        int argCount,
        bool requireExactTypes,
        out TelsarenClosure? method)
    {
        var getArgTypeName = GetArgTypeNameFunc(argCount);
        foreach (var candidate in candidates)
        {
            var slash = candidate.MethodName.LastIndexOf('/');
            if (slash < 0)
                continue;
            var suffix = candidate.MethodName[(slash + 1)..];
            var parts = suffix.Length == 0 ? Array.Empty<string>() : suffix.Split(',');
            // The signature suffix lists the receiver type first, then each argument type. That is
            // why the count is argCount+1 and argument i is compared with parts[i+1].
            if (parts.Length != argCount + 1)
                continue;

            bool compatible = true;
            for (int i = 0; i < argCount; i++)
            {
                string actual = getArgTypeName(i);
                string expected = parts[i + 1];
                bool matches = requireExactTypes
                    ? string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)
                    : TelsarenClass.IsTypeCompatible(actual, expected);
                if (!matches)
                {
                    compatible = false;
                    break;
                }
            }

            if (compatible &&
                candidate.Class.TryGetSharedMethod(candidate.MethodName, out method))
                return true;
        }

        method = null;
        return false;
    }

    private static IEnumerable<string> GetExtensionLookupTypeNames(Value receiver)
    {
        if (receiver.IsObject)
        {
            TelsarenClass? current = receiver.AsObject!.Class;
            bool yieldedObject = false;
            for (; current != null; current = current.Superclass)
            {
                yield return current.Name;
                // Object is yielded only once, even when it already appears in the class chain.
                if (string.Equals(current.Name, "Object", StringComparison.OrdinalIgnoreCase))
                    yieldedObject = true;
            }
            if (!yieldedObject)
                yield return "Object";
            yield break;
        }

        string? typeName = GetValueTypeName(receiver);
        if (typeName == null)
            yield break;

        yield return typeName;
        if (IntegralTypes.IsNumber(typeName))
            yield return "Number";
        if (!string.Equals(typeName, "Object", StringComparison.OrdinalIgnoreCase))
            yield return "Object";
    }

    /// <summary>Look up the native method name for a given type and method name.</summary>
    private string? FindNativeMethodName(string typeName, string methodName)
    {
        var prefix = typeName + "." + methodName + "/";
        var objectPrefix = "Object." + methodName + "/";
        foreach (var key in _nativeMethods.Keys)
        {
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith(objectPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var dotIndex = key.IndexOf('.');
                var slashIndex = key.IndexOf('/');
                // The returned name is the method part between the type's dot and the signature
                // slash. A type-specific key and an Object fallback key are accepted alike,
                // whichever the enumeration reaches first.
                return key[(dotIndex + 1)..slashIndex];
            }
        }
        return null;
    }

    private bool TryGetNativeIndexGetter(TelsarenClass klass, out NativeFn getter)
    {
        for (TelsarenClass? current = klass; current != null; current = current.Superclass)
            if (_nativeIndexGetters.TryGetValue(current.Name, out getter))
                return true;

        getter = null!;
        return false;
    }

    private bool TryGetNativeIndexSetter(TelsarenClass klass, out NativeFn setter)
    {
        for (TelsarenClass? current = klass; current != null; current = current.Superclass)
            if (_nativeIndexSetters.TryGetValue(current.Name, out setter))
                return true;

        setter = null!;
        return false;
    }

    private bool TryGetUserIndexMethod(
        TelsarenClass klass,
        int argCount,
        bool requireSetter,
        out TelsarenClosure? method)
    {
        var signature = BuildArgTypeSignature(argCount);
        if (klass.TryGetMethod($"Operator_Subscript/{signature}", out method) &&
            IsUserIndexMethodKind(method, requireSetter))
        {
            return true;
        }

        if (klass.TryGetMethodByNameAndArgTypes(
                "Operator_Subscript", GetArgTypeNameFunc(argCount), argCount, out method) &&
            IsUserIndexMethodKind(method, requireSetter))
        {
            return true;
        }

        if (klass.TryGetMethodByArityRange("Operator_Subscript", argCount, out method) &&
            IsUserIndexMethodKind(method, requireSetter))
        {
            return true;
        }

        method = null;
        return false;
    }

    /// <summary>
    /// Invoke <c>?[]</c> (<paramref name="setter"/> false) or <c>?[]=</c>
    /// (<paramref name="setter"/> true) on the receiver whose arguments (including,
    /// for a setter, the value) are pushed directly above it.
    /// The checked-indexer opcodes evaluate the receiver and all index arguments exactly
    /// once up front; this dispatches them to the built-in array or dictionary indexer,
    /// a native indexer, or a user-defined <c>Operator_Subscript</c> method.
    /// For a getter the result is left in the receiver's place; for a setter
    /// the assigned value (the last argument) is left in the receiver's place.
    /// Returns true when a user-defined indexer frame was pushed.
    /// </summary>
    private bool InvokeCheckedIndexer(
        bool setter,
        string name,
        string references,
        int argumentCount,
        Telsaren.Compiler.Chunk chunk,
        int errorOffset)
    {
        int indexCount = argumentCount - (setter ? 1 : 0);
        Value receiver = Peek(argumentCount);
        var arguments = new Value[argumentCount];
        for (int i = 0; i < argumentCount; i++)
        {
            Value argument = _stack[_sp - argumentCount + i];
            // references has one '0' or '1' character per argument. A '1' requires a Ref, whose
            // current value is used.
            if (references[i] == '1')
            {
                if (!argument.IsRef)
                    ThrowRuntimeError(chunk, errorOffset, "Checked ByRef index argument requires a Ref.", ErrorCategory.TypeMismatch);
                argument = argument.AsRef!.Value;
            }
            arguments[i] = argument;
        }
        Value value = setter ? arguments[^1] : default;

        if (indexCount == 1 && receiver.IsArray)
        {
            if (!arguments[0].IsInt)
                ThrowRuntimeError(chunk, errorOffset, "Array index must be an Integer.", ErrorCategory.TypeMismatch);
            var arr = receiver.AsArray!;
            int index = (int)arguments[0].AsInt;
            // Out-of-range indices throw, including on a setter and beyond the int range; arrays
            // are never grown here.
            if (!arr.TryGetValue(arguments[0].AsInt, out Value old))
                ThrowRuntimeError(chunk, errorOffset, $"Array index {arguments[0].AsInt} out of bounds (0..{arr.Count - 1}).", ErrorCategory.IndexOutOfRange);
            if (setter)
            {
                RetainValue(value);
                arr[index] = value;
                ReleaseValue(old);
            }
            else value = old;
        }
        else if (indexCount == 1 && receiver.IsDictionary)
        {
            if (setter)
            {
                // A dictionary setter adds a missing key. The old value, which is default for a
                // new key, is released only after the new value is retained.
                ref Value slot = ref receiver.AsDictionary!.GetValueRefOrAddDefault(arguments[0], out _);
                Value old = slot;
                RetainValue(value);
                slot = value;
                ReleaseValue(old);
            }
            else if (!receiver.AsDictionary!.TryGetValue(arguments[0], out value))
                ThrowRuntimeError(chunk, errorOffset, $"Key '{arguments[0]}' not found in dictionary.", ErrorCategory.KeyNotFound);
        }
        else if (indexCount == 1 && receiver.IsObject && (setter ? TryGetNativeIndexSetter(receiver.AsObject!.Class, out NativeFn nativeIndexer) : TryGetNativeIndexGetter(receiver.AsObject!.Class, out nativeIndexer)))
        {
            var nativeArguments = new Value[argumentCount + 1];
            nativeArguments[0] = receiver;
            arguments.CopyTo(nativeArguments, 1);
            Value result = CallNativeFunction(nativeIndexer, nativeArguments, chunk, errorOffset);
            // A native setter's own return value is unused and released, and the assigned value is
            // left as the result.
            if (setter) ReleaseValue(result);
            else value = result;
        }
        else if (receiver.IsObject && ((receiver.AsObject!.Class.TryGetMethod(name, out TelsarenClosure? method) && IsUserIndexMethodKind(method, setter)) || receiver.AsObject!.Class.TryGetMethodByNameAndArgTypes("Operator_Subscript", GetArgTypeNameFunc(argumentCount), argumentCount, out method) && IsUserIndexMethodKind(method, setter) ||
            receiver.AsObject!.Class.TryGetMethodByArityRange("Operator_Subscript", argumentCount, out method) && IsUserIndexMethodKind(method, setter)))
        {
            // For a user setter, the value is retained and kept as the frame's return override.
            // The caller then sees the assigned value, whatever the method returns.
            if (setter) RetainValue(value);
            CallClosure(method!, argumentCount, chunk, errorOffset,
                hasReturnOverride: setter, returnOverrideValue: value);
            return true;
        }
        else ThrowCheckedIndexerFailure(receiver, indexCount, setter, chunk, errorOffset);

        // The result is retained before the range release, because the release may drop the last
        // other reference, for example to a value read out of the receiver.
        RetainValue(value);
        ReleaseStackRange(_sp - argumentCount - 1);
        Push(value);
        return false;
    }

    private void ThrowCheckedIndexerFailure(Value receiver, int indexCount, bool setter, Telsaren.Compiler.Chunk chunk, int offset)
    {
        if (indexCount != 1)
            ThrowRuntimeError(chunk, offset, setter
                ? "Only user-defined indexable objects support multiple index assignment."
                : "Only user-defined indexable objects support multiple index arguments.", ErrorCategory.TypeMismatch);
        if (receiver.IsNothing)
            ThrowRuntimeError(chunk, offset, setter
                ? "Cannot assign an index on Nothing."
                : "Cannot index Nothing.", ErrorCategory.NothingReference);
        ThrowRuntimeError(chunk, offset, setter
            ? "Only arrays, dictionaries, and indexable objects support index assignment."
            : "Only arrays, dictionaries, and indexable objects support indexing.", ErrorCategory.TypeMismatch);
    }

    private static bool IsUserIndexMethodKind(TelsarenClosure? method, bool requireSetter) =>
        method != null &&
        (requireSetter ? method.Function.ReturnTypeName == null : method.Function.ReturnTypeName != null);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void UpdateInlineCache(Telsaren.Compiler.Chunk chunk, int callSiteIP, TelsarenClass receiverClass, TelsarenClosure method, bool isSharedReceiver = false, bool exactBinding = false)
    {
        var ic = chunk.InlineCaches;
        if (ic != null)
        {
            ref var cache = ref ic[callSiteIP];
            cache.ReceiverClass = receiverClass;
            cache.Method = method;
            cache.IsSharedReceiver = isSharedReceiver;
            // The byte two after the call-site opcode holds the argument count for this site.
            byte argCount = chunk.FrozenCode[callSiteIP + 2];
            // An exact binding, or a call with no arguments, matches on receiver class alone.
            // Otherwise the argument type names are recorded, and later calls must match them
            // case-insensitively.
            cache.ArgumentTypes = exactBinding || argCount == 0
                ? null
                : new string[argCount];
            if (cache.ArgumentTypes is not null)
                for (int i = 0; i < argCount; i++)
                    cache.ArgumentTypes[i] =
                        GetValueTypeName(_stack[_sp - argCount + i]) ?? "Nothing";
            var function = method.Function;
            cache.Arity = function.Arity;
            // Param-array and async callees need the full CallClosure setup, so the cache marks
            // them as not inlinable.
            cache.CanInline = !function.HasParamArray && !function.IsAsync;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool MatchesCachedArguments(in InlineCache cache, int argumentCount)
    {
        if (cache.ArgumentTypes is null) return true;
        if (cache.ArgumentTypes.Length != argumentCount) return false;
        for (int i = 0; i < argumentCount; i++)
            if (!string.Equals(cache.ArgumentTypes[i],
                    GetValueTypeName(_stack[_sp - argumentCount + i]) ?? "Nothing",
                    StringComparison.OrdinalIgnoreCase))
                return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void UpdateNativeSharedInvokeInlineCache(
        Telsaren.Compiler.Chunk chunk, int callSiteIP, TelsarenClass receiverClass, NativeFunction method)
    {
        var cache = chunk.NativeSharedInvokeInlineCaches;
        if (cache != null)
        {
            ref var entry = ref cache[callSiteIP];
            entry.ReceiverClass = receiverClass;
            entry.Method = method;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void UpdateNativeInvokeInlineCache(
        Telsaren.Compiler.Chunk chunk, int callSiteIP, TelsarenType receiverType, NativeFn method,
        bool isObjectFallback, TelsarenClass? receiverClass)
    {
        var cache = chunk.NativeInvokeInlineCaches;
        if (cache != null)
        {
            ref var entry = ref cache[callSiteIP];
            entry.ReceiverType = (int)receiverType;
            entry.Method = method;
            entry.IsObjectFallback = isObjectFallback;
            entry.ReceiverClass = receiverClass;
        }
    }

    /// <summary>Compose an "Undefined property" error, plus a hint when the
    /// lookup happens on the frame's own receiver inside an event body, that
    /// receiver is not the event's subscriber, and the subscriber's class
    /// declares that name: Self.name is then the way to reach it.</summary>
    private string MissingInstancePropertyMessage(TelsarenInstance receiver, string name)
    {
        string message = $"Undefined property '{name}' on type '{receiver.Class.Name}'.";
        // This is an event body when the current frame is exactly one level above the event-self
        // frame and its slot-0 receiver is not the subscriber itself.
        bool eventBody = _fp == _eventSelfFp + 1 && _currentSelf.IsObject &&
            !ReferenceEquals(receiver, _currentSelf.AsObject) &&
            _stack[CurrentFrame.BP] == Value.Obj(receiver);
        if (!eventBody) return message;
        var eventClass = _currentSelf.AsObject!.Class;
        if (eventClass.HasDeclaredField(name) ||
            eventClass.TryGetMethod("$get_" + name + "/", out _) ||
            HasNativeInstancePropertyGetter(eventClass, name))
            message += " Use Self." + name + " to access the subscriber's property.";
        return message;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void UpdatePropertyInlineCache(Telsaren.Compiler.Chunk chunk, int callSiteIP, TelsarenClass receiverClass, int fieldSlot)
    {
        var cache = chunk.PropertyInlineCaches;
        if (cache != null)
        {
            ref var entry = ref cache[callSiteIP];
            entry.ReceiverClass = receiverClass;
            entry.FieldSlot = fieldSlot;
            entry.Kind = PropertyCacheKind.Field;
        }
    }

    private static bool IsExactMethodName(string name) => name.Contains('/');

    /// <summary>The runtime type names of the arguments on the stack, comma-separated, as overload keys spell them.</summary>
    private string BuildArgTypeSignature(int argCount)
        => string.Join(",", Enumerable.Range(0, argCount).Select(GetArgTypeNameFunc(argCount)));

    private Func<int, string> GetArgTypeNameFunc(int argCount)
    {
        int baseSlot = _sp - argCount;
        // The base slot is captured now, so the delegate is only valid while the arguments stay at
        // those slots.
        return i => GetValueTypeName(_stack[baseSlot + i]);
    }

}
