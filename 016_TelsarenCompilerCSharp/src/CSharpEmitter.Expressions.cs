/*
 * Translates one bound expression into generated C# statements and returns the name of the
 * generated local that holds its result. Each branch first emits code for its operands by
 * recursing through Expression, then writes a runtime call on `e` that consumes those operand
 * locals. Argument locals are handed over as `e.TakeOwned(ref …)`, and the caller later releases
 * operands through ReleaseInputs or by passing them to Complete. Shared emitter state (`_label`,
 * `_nativeSite`, `_compounds` and `_boundValues`) keeps generated names unique and lets nested
 * compound reads find their enclosing target.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using Telsaren.CompiledRuntime;

namespace Telsaren.Compiler.CSharp;

public sealed partial class CSharpEmitter
{
    /// <summary>
    /// Returns a generated local name, never an inline expression, so callers can pass the result
    /// by `ref`. Statements for operands are emitted in evaluation order before the statement that
    /// computes this node.
    /// </summary>
    private string ExpressionCore(BoundExpression expression)
    {
        // Checked once per visited node, so a cancelled compile stops partway through a deep
        // expression tree instead of finishing it.
        _cancellation.ThrowIfCancellationRequested();
        // An expression already tied to a generated value is not re-emitted; the result is a fresh
        // copy of that value, so the original stays owned by whoever registered it.
        if (_boundValues.TryGetValue(expression, out var bound)) return Temp($"e.CopyOwned({bound})", expression.Source);
        // Primitive fast paths are tried before the general switch, so any expression they accept
        // never reaches the cases below.
        if (TryPrimitiveExpression(expression, out var primitive)) return primitive;
        switch (expression)
        {
            case BoundAwait await: { var operand = Expression(await.Operand); return Complete($"await e.AwaitOwned({operand})", expression.Source, operand); }
            case BoundCompoundAssignment compound: return Compound(compound);
            // Both compound placeholders read the innermost entry of `_compounds`, so they are
            // only valid while Compound is emitting the node that pushed it.
            case BoundCompoundRead: return Expression(_compounds.Peek().Target);
            case BoundCompoundResult: return Temp($"e.CopyOwned({_compounds.Peek().Result})", expression.Source);
            case BoundLiteral literal: return Temp(Literal(literal), expression.Source);
            case BoundRead read: return Temp(ReadStorage(read.Symbol), expression.Source);
            case BoundClosure closure:
            {
                // A closure with no receiver binds to the literal `Value.NothingValue`; captures
                // are read straight from the locals already declared for their ids.
                var receiver = closure.Receiver == null ? "Value.NothingValue" : Expression(closure.Receiver);
                var result = Temp($"e.BindOwned({Quote(closure.MethodId)}, {receiver}, new Value[] {{ {string.Join(", ", closure.Captures.Select(c => _locals[c.Id]))} }})", expression.Source);
                // Only a receiver that was emitted as a local is released; the literal
                // `Value.NothingValue` is never passed to ReleaseInputs.
                if (closure.Receiver != null) ReleaseInputs(receiver);
                return result;
            }
            case BoundNativeCallableRead callable: return Temp($"e.ReadNativeCallableOwned(null, {Quote(callable.Name)}, NativeMemberKind.Global)", expression.Source);
            case BoundMemberCallableRead callable: { var receiver = Expression(callable.Receiver); return Complete($"e.ReadMemberCallableOwned({receiver}, {Quote(callable.Name)})", expression.Source, receiver); }
            case BoundCallableCall callable:
            {
                // Maps argument index to reference storage; those arguments are sent as copies of
                // the storage, and WriteReferences writes results back after the call.
                var callableReferences = PrepareReferences(callable.Arguments);
                var callee = Expression(callable.Callee);
                var arguments = callable.Arguments.Select((argument, index) => callableReferences.TryGetValue(index, out var reference) ? Temp($"e.CopyOwned({reference})", argument.Source) : Expression(argument)).ToArray();
                // Every argument is moved into the span with `TakeOwned(ref …)`, so the callee
                // receives the arguments rather than copies.
                var span = $"(ReadOnlySpan<Value>)[{string.Join(", ", arguments.Select(argument => $"e.TakeOwned(ref {argument})"))}]";
                var types = "null";
                if (!callable.GenericTypeArguments.IsEmpty)
                {
                    // `_label` makes each type-argument array name unique within the generated
                    // method, for example `types4` followed by `types5`.
                    types = "types" + _label++;
                    Line($"TelsarenClass[] {types} = new TelsarenClass[] {{ {string.Join(", ", callable.GenericTypeArguments.Select(TypeToken))} }};");
                }
                var result = Temp(Profiled($"e.InvokeSourceCallableTransferredOwned(e.TakeOwned(ref {callee}), {span}, typeArguments: {types})", "<callable>", expression.Source), expression.Source);
                WriteReferences(callable.Arguments, callableReferences);
                // With optimization on, no instrumentation and no reference arguments, the callee
                // is not released here. In every other combination, for example a debug build or a
                // call with a reference argument, ReleaseInputs runs on the callee local.
                if (!_optimize || _instrumentation != CompiledInstrumentation.None || callableReferences.Count > 0) ReleaseInputs(callee);
                return result;
            }
            case BoundGlobalCallableRead callable: return Temp($"e.ReadClassReferenceOwned({Quote(callable.Name)})", expression.Source);
            case BoundAssign assignment:
            {
              // The value is computed before the source point is marked, so the point attaches to
              // the store, not to the evaluation of the right-hand side.
              var value = Expression(assignment.Value); Point(expression.Source);
              Line(WriteStorage(assignment.Symbol, value));
              // The assignment expression yields a copy of the stored value, and the original
              // value local goes to Complete.
              return Complete($"e.CopyOwned({value})", expression.Source, value);
            }
            case BoundDiscard discard: return Expression(discard.Value);
            case BoundConversion conversion: { var value = Expression(conversion.Operand); return Complete($"e.CastOwned({value}, {Quote(conversion.Type.Name)})", expression.Source, value); }
            case BoundIntegralWidening widen: { var value = Expression(widen.Operand); return Complete($"e.WidenIntegralOwned({value}, {Quote(widen.TargetType)})", expression.Source, value); }
            case BoundRuntimeTypeCheck check: { var value = Expression(check.Operand); return Complete($"e.AssertRuntimeTypeOwned({value}, {(check.IsRuntimeTypeParameter ? $"e.GenericType({Quote(check.TargetType)}).Name" : Quote(check.TargetType))})", expression.Source, value); }
            case BoundUnary unary: { var operand = Expression(unary.Operand); return Complete($"e.UnaryOwned(TokenType.{unary.Operator}, {operand})", expression.Source, operand); }
            case BoundBinary binary: { var left = Expression(binary.Left); var right = Expression(binary.Right); return Complete($"e.BinaryOwned(TokenType.{binary.Operator}, {left}, {right})", expression.Source, left, right); }
            case BoundLogical logical:
              {
                // The result local is declared before any branch so it remains in scope after the
                // generated `if`/`else` closes.
                var left = Expression(logical.Left); var result = DeclareTemp();
                // Xor cannot short-circuit, so both sides are always evaluated and the result is a
                // plain Bool of their differing truthiness.
                if (logical.Operator == TokenType.Xor)
                {
                    var right = Expression(logical.Right);
                    Point(expression.Source);
                    Line($"{result} = Value.Bool({left}.IsTruthy != {right}.IsTruthy);");
                    ReleaseInputs(right);
                    ReleaseInputs(left);
                    return result;
                }
                Point(expression.Source);
                // For And the test is negated: a falsy left becomes the result. For Or a truthy
                // left becomes the result. Example: `false And x` copies `false` and never
                // evaluates `x`.
                Line($"if ({(logical.Operator == TokenType.And ? "!" : "")}{left}.IsTruthy) {{ {result} = e.CopyOwned({left}); }} else {{");
                // The right operand is emitted inside the else block, so its statements run only
                // when the left side did not decide the result.
                var right2 = Expression(logical.Right); Line($"{result} = e.CopyOwned({right2});");
                // Released before the closing brace because the right operand's local exists only
                // on that path.
                ReleaseInputs(right2);
                Line("}");
                ReleaseInputs(left);
                return result;
              }
            case BoundConditional conditional:
              {
                var condition = Expression(conditional.Condition);
                var result = DeclareTemp();
                Point(expression.Source);
                var flag = "conditional" + _label++;
                // Truthiness is captured into a bool first so the condition value can be released
                // before either branch runs.
                Line($"bool {flag} = {condition}.IsTruthy;");
                ReleaseInputs(condition);
                Line($"if ({flag}) {{");
                var then = Expression(conditional.Then);
                Line($"{result} = e.CopyOwned({then});");
                // Each branch copies its value into the shared result and releases its own local
                // inside its own block.
                ReleaseInputs(then);
                Line("} else {");
                var @else = Expression(conditional.Else);
                Line($"{result} = e.CopyOwned({@else});");
                ReleaseInputs(@else);
                Line("}");
                return result;
              }
            case BoundCall call:
              {
                var references = PrepareReferences(call.Arguments);
                var receiver = call.Receiver == null ? "Value.NothingValue" : Expression(call.Receiver);
                // A source instance call with no declaring type gets a runtime check that the
                // generated target exists before the arguments are evaluated.
                if (call.Kind == BoundCallKind.SourceInstance && call.DeclaringType == null) { Point(expression.Source); Line($"e.RequireGeneratedTarget({Quote(call.Target)});"); }
                var arguments = call.Arguments.Select((a, i) => references.TryGetValue(i, out var reference) ? Temp($"e.CopyOwned({reference})", a.Source) : Expression(a)).ToArray();
                string[] @out;
                // When arguments match the source signature exactly, the last parameter is treated
                // as a packed array. Example: 3 parameters and 5 arguments gives fixedCount 2,
                // arguments 2 to 4 are moved into one array, and `@out` holds 3 locals.
                if (call.SourceArgumentsAreExact)
                {
                    var parameters = _sourceSignatures[call.SourceSignatureId].Parameters;
                    var fixedCount = parameters.Length - 1;
                    var packedVariable = Temp($"e.CreateArrayTransferredOwned(new Value[] {{ {string.Join(", ", arguments.Skip(fixedCount).Select(a => $"e.TakeOwned(ref {a})"))} }})", call.Source);
                    @out = arguments.Take(fixedCount).Concat([packedVariable]).ToArray();
                }
                else
                    @out = arguments;
                var typeArguments = "null";
                if (!call.GenericTypeArguments.IsEmpty)
                {
                    typeArguments = "types" + _label++;
                    Point(expression.Source);
                    Line($"TelsarenClass[] {typeArguments} = new TelsarenClass[] {{ {string.Join(", ", call.GenericTypeArguments.Select(TypeToken))} }};");
                }
                // This array form is used only by the builtin constructor branch; the other
                // branches take the span built in `arg`.
                var s = @out.Length == 0 ? "Array.Empty<Value>()" : $"new Value[] {{ {string.Join(", ", @out.Select(a => $"e.TakeOwned(ref {a})"))} }}";
                // With no receiver the literal `Value.NothingValue` is passed as is, and
                // `receiverTransferred` reports false so the runtime knows no local was moved in.
                var owned = call.Receiver == null ? receiver : $"e.TakeOwned(ref {receiver})";
                var receiverTransferred = call.Receiver == null ? "false" : "true";
                // The part before the first slash is the plain method name, for example `BitAnd/1`
                // gives `BitAnd`; it selects the integer fast path and labels the profile entry.
                var methodName = call.Target.Split('/')[0];
                var arg = $"(ReadOnlySpan<Value>)[{string.Join(", ", @out.Select(argument => $"e.TakeOwned(ref {argument})"))}]";
                // Conditions are tried top to bottom and the first match wins. GeneratedShared
                // with a receiver goes through dynamic dispatch, while GeneratedShared without one
                // reaches the generated-source branch. Kinds not listed fall through to the last
                // native invocation.
                var expressionCode =
                    call.Kind == BoundCallKind.NativeInstance && call.DeclaringType == "Integer" && @out.Length == 1 && methodName is "BitAnd" or "BitOr" or "BitXor"
                        ? $"e.InvokeIntegerBinaryTransferredOwned({Quote(call.Target)}, {Quote(methodName)}, {owned}, e.TakeOwned(ref {@out[0]}))"
                    : call.Kind == BoundCallKind.SourceCallable ? $"e.InvokeSourceCallableTransferredOwned({owned}, {arg}, typeArguments: {typeArguments}, exactArguments: {(call.SourceArgumentsAreExact ? "true" : "false")})"
                    : call.Kind is BoundCallKind.BuiltinCallable or BoundCallKind.BuiltinMethod or BoundCallKind.GeneratedInstance ? SiteInvocation(call, owned, arg, typeArguments)
                    : call.Kind is BoundCallKind.Dynamic or BoundCallKind.NativeShared or BoundCallKind.ForeignCallable or BoundCallKind.Runtime or BoundCallKind.RuntimeMember or BoundCallKind.SourceMember || call.Kind == BoundCallKind.GeneratedShared && call.Receiver != null ? $"e.InvokeDynamicTransferredOwned({Quote(call.Target)}, {owned}, {arg}, typeArguments: {typeArguments})"
                    : call.Kind is BoundCallKind.SourceSuperInstance or BoundCallKind.SourceSuper or BoundCallKind.RuntimeSuperMember ? $"e.InvokeSourceSuperTransferredOwned({Quote(call.DeclaringType)}, {Quote(call.Target)}, {owned}, {arg}, typeArguments: {typeArguments})"
                    : call.Kind is BoundCallKind.SourceInstance or BoundCallKind.SourceGlobal or BoundCallKind.GeneratedSuper or BoundCallKind.GeneratedShared ? $"e.InvokeSourceGeneratedTransferredOwned({Quote(call.Target)}, {owned}, {arg}, receiverTransferred: {receiverTransferred}, typeArguments: {typeArguments})"
                    : call.Kind == BoundCallKind.BuiltinConstructor ? $"e.InvokeBuiltinConstructorTransferredOwned({Quote(call.DeclaringType)}, {owned}, {s}, receiverTransferred: {receiverTransferred})"
                    : call.Kind == BoundCallKind.NativeInstance ? $"e.InvokeNativeSiteTransferredOwned({_nativeSite++}, {Quote(call.Target)}, {owned}, {arg}, receiverTransferred: {receiverTransferred})"
                    : $"e.InvokeNativeTransferredOwned({(call.DeclaringType == null ? "null" : Quote(call.DeclaringType))}, {Quote(call.Target)}, NativeMemberKind.{(call.Kind == BoundCallKind.NativeGlobal ? "Global" : call.Kind == BoundCallKind.NativeShared ? "SharedMethod" : "InstanceMethod")}, {owned}, {arg}, receiverTransferred: {receiverTransferred})";
                var measured = Profiled(expressionCode, call.Target.Split('/')[0], expression.Source);
                var result = Temp(measured, expression.Source);
                WriteReferences(call.Arguments, references);
                // Same release rule as callable calls, applied only when a receiver local was
                // actually emitted.
                if (call.Receiver != null && (!_optimize || _instrumentation != CompiledInstrumentation.None || references.Count > 0)) ReleaseInputs(receiver);
                return result;
              }
            case BoundTypeTest test: { var source = Expression(test.Operand); return Complete($"Value.Bool(e.IsA({source}, {(test.IsRuntimeTypeParameter ? $"e.GenericType({Quote(test.TargetType)}).Name" : Quote(test.TargetType))}))", expression.Source, source); }
            case BoundNativeProperty property:
              {
                var receiver = property.Receiver == null ? "Value.NothingValue" : Expression(property.Receiver);
                // A property with no receiver is read as a shared native property with no
                // arguments; one with a receiver is read as a dynamic property.
                var result = Temp(property.Receiver == null ? $"e.InvokeNativeOwned({Quote(property.DeclaringType)}, {Quote(property.Name)}, NativeMemberKind.SharedProperty, Value.NothingValue, Array.Empty<Value>())"
                    : $"e.ReadDynamicPropertyOwned({receiver}, {Quote(property.Name)})", expression.Source);
                if (property.Receiver != null) ReleaseInputs(receiver);
                return result;
              }
            case BoundNew creation:
              {
                var constructorReferences = PrepareReferences(creation.Arguments);
                // The class is produced first, either from a type parameter token or from a class
                // reference looked up by name, so constructor arguments are evaluated after it.
                var type = Temp(creation.Type.IsTypeParameter ? $"Value.Class({TypeToken(creation.Type)})" : $"e.ReadClassReferenceOwned({Quote(creation.ClassName)})", creation.Source);
                var arguments = creation.Arguments.Select((argument, index) => constructorReferences.TryGetValue(index, out var reference) ? Temp($"e.CopyOwned({reference})", argument.Source) : Expression(argument)).ToArray();
                var classValue = $"e.ClassForConstruction({type})";
                // Constructor selection order: type parameter, then runtime base, then native
                // `Constructor`, then an exact source constructor by name.
                var construct = creation.Type.IsTypeParameter ? $"e.ConstructSourceGenericTransferredOwned({classValue}, "
                    : creation.RuntimeConstructorBase != null ? $"e.ConstructBuiltinBaseTransferredOwned({classValue}, {Quote(creation.RuntimeConstructorBase)}, "
                    : creation.IsNativeConstructor && creation.ConstructorName == "Constructor" ? $"e.ConstructNativeTransferredOwned({classValue}, "
                    : $"e.ConstructSourceExactTransferredOwned({classValue}, {Quote(creation.ConstructorName)}, ";
                var measuredConstructorCode = Profiled(construct + $"new Value[] {{ {string.Join(", ", arguments.Select(a => $"e.TakeOwned(ref {a})"))} }})", $"{creation.ClassName}.Constructor", expression.Source);
                // Only the class local is handed to Complete here; argument locals were already
                // moved into the constructor array.
                var result = Complete(measuredConstructorCode, expression.Source, type);
                WriteReferences(creation.Arguments, constructorReferences);
                return result;
              }
            case BoundFieldRead read:
              { var receiver = Expression(read.Receiver); return Complete($"e.CopyOwned(e.ReadFieldBorrowed({receiver}, {Quote(read.Name)}))", expression.Source, receiver); }
            case BoundApplicationInstance: return Temp("e.ReadApplicationInstanceOwned()", expression.Source);
            // Elements are emitted left to right and each local is moved into the new array.
            case BoundArrayLiteral literal: { var elements = literal.Elements.Select(Expression).ToArray(); return Temp($"e.CreateArrayTransferredOwned(new Value[] {{ {string.Join(", ", elements.Select(e => $"e.TakeOwned(ref {e})"))} }})", expression.Source); }
            case BoundArrayCreate create:
              { var count = Expression(create.Count); if (create.Fill == null) { return Complete($"e.CreateArrayDefaultOwned({count}, {((create.Type.ElementType?.IsTypeParameter ?? false) ? TypeToken(create.Type.ElementType) + ".Name" : Quote(create.Type.ElementType?.Name ?? "Object"))})", expression.Source, count); } var fill = Expression(create.Fill); return Complete($"e.CreateArrayFilledOwned({count}, {fill})", expression.Source, count, fill); }
            // Entries are flattened as key, value, key, value, with each key emitted before its
            // value, and the pairs are moved into the dictionary call.
            case BoundDictionaryLiteral literal: { var entries = literal.Entries.SelectMany(entry => new[] { Expression(entry.Key), Expression(entry.Value) }).ToArray(); return Temp($"e.CreateDictionaryTransferredOwned(new Value[] {{ {string.Join(", ", entries.Select(e => $"e.TakeOwned(ref {e})"))} }})", expression.Source); }
            case BoundIndexRead indexRead:
              {
                // Bound indexers go through CheckedIndexer with `false` for a read; unbound ones
                // use the generic runtime index read below.
                if (indexRead.Binding != null) return CheckedIndexer(indexRead.Receiver, indexRead.Indices, indexRead.Binding, false, indexRead.Source);
                var receiver = Expression(indexRead.Receiver);
                var indices = indexRead.Indices.Select(Expression).ToArray();
                // A single index is passed as the value itself; several indices are wrapped in an
                // array without TakeOwned, so they stay listed as inputs for Complete.
                var argument = indices.Length == 1 ? indices[0] : $"new Value[] {{ {string.Join(", ", indices)} }}";
                return Complete($"e.ReadIndexOwned({receiver}, {argument})", indexRead.Source, new[] { receiver }.Concat(indices).ToArray());
              }
            case BoundIndexAssign assign:
              {
                // For a bound indexer the assigned value is appended as the final index, and
                // `true` marks the call as a write.
                if (assign.Binding != null) return CheckedIndexer(assign.Receiver, assign.Indices.Concat(new[] { assign.Value }).ToImmutableArray(), assign.Binding, true, assign.Source);
                var receiver = Expression(assign.Receiver);
                var indices = assign.Indices.Select(Expression).ToArray();
                var value = Expression(assign.Value);
                var argument = indices.Length == 1 ? indices[0] : $"new Value[] {{ {string.Join(", ", indices)} }}";
                Point(expression.Source);
                Line($"e.SetIndex({receiver}, {argument}, {value});");
                // The result is a copy of the assigned value, and receiver, indices and value are
                // all handed to Complete.
                return Complete($"e.CopyOwned({value})", assign.Source, new[] { receiver }.Concat(indices).Concat(new[] { value }).ToArray());
              }
            // Relies on a `receiver` variable being in scope in the generated method body.
            case BoundReceiver receiver: return Temp(receiver.IsMe ? "e.ReadMeOwned(receiver)" : "e.CopyOwned(receiver)", expression.Source);
            // Three sources for a class value: a runtime generic type, the current class context,
            // or a class reference looked up by name.
            case BoundClassValue value: return Temp(value.IsRuntimeTypeParameter ? $"Value.Class(e.GenericType({Quote(value.ClassName)}))" : value.IsCurrentClassReceiver ? $"e.ReadClassContextOwned({Quote(value.ClassName)})" : $"e.ReadClassReferenceOwned({Quote(value.ClassName)})", expression.Source);
            case BoundDynamicPropertyRead read: { var receiver = Expression(read.Receiver); return Complete($"e.ReadDynamicPropertyOwned({receiver}, {Quote(read.Name)})", expression.Source, receiver); }
            case BoundDynamicPropertyAssign assign: { var receiver = Expression(assign.Receiver); var value = Expression(assign.Value); Point(expression.Source); Line($"e.WriteDynamicProperty({receiver}, {Quote(assign.Name)}, {value});"); return Complete($"e.CopyOwned({value})", expression.Source, receiver, value); }
            // When PropertyReceiver reports a shared receiver it is not listed as an input, so
            // only per-instance receivers are handed to Complete.
            case BoundPropertyRead read: { var receiver = PropertyReceiver(read.Receiver, out var shared); return Complete($"e.ReadPropertyOwned({receiver}, {Quote(read.Name)}, {Quote(read.GetterRuntimeName)})", expression.Source, shared ? Array.Empty<string>() : new[] { receiver }); }
            case BoundPropertyAssign assign: { var receiver = PropertyReceiver(assign.Receiver, out var shared); var value = Expression(assign.Value); Point(expression.Source); Line($"e.SetSourceProperty({receiver}, {Quote(assign.Name)}, {Quote(assign.SetterRuntimeName)}, {value});"); return Complete($"e.CopyOwned({value})", expression.Source, shared ? new[] { value } : new[] { receiver, value }); }
            // Shared members are read with an empty getter name, unlike source properties, which
            // pass their runtime getter name.
            case BoundSharedRead read: { var receiver = Expression(read.Receiver); return Complete($"e.ReadPropertyOwned({receiver}, {Quote(read.Name)}, \"\")", expression.Source, receiver); }
            case BoundSharedAssign assign: { var receiver = Expression(assign.Receiver); var value = Expression(assign.Value); Point(expression.Source); Line($"e.SetSourceProperty({receiver}, {Quote(assign.Name)}, \"\", {value});"); return Complete($"e.CopyOwned({value})", expression.Source, receiver, value); }
            case BoundFieldAssign assign: { var receiver = Expression(assign.Receiver); var value = Expression(assign.Value); Point(expression.Source); Line($"e.SetField({receiver}, {Quote(assign.Name)}, {value});"); return Complete($"e.CopyOwned({value})", expression.Source, receiver, value); }
        }
        // Reached only by a bound expression type with no case above.
        throw new ArgumentException("Unknown validated bound expression.");
    }
}
