/*
 * The debugger's expression evaluator resolves a call expression in a fixed order: super calls,
 * then one-argument conversions named after built-in types, then member calls on a read object,
 * then bare names looked up on the frame's receiver and then among native globals, and finally any
 * other callable. Each path reads its arguments first, flags possible side effects, passes
 * retained copies to the execution, and roots the owned result through Own. Dispose releases those
 * roots and removes lambda methods added during evaluation. Small records and classes used for
 * debug locals, globals, dispatch and native members follow.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.CompiledRuntime;

public sealed partial class CompiledExecution : ITelsarenExecution, IExecutionPluginRegistry, IExecutionNativeRegistry, IArcLifetimeHost, IExecutionTimerRegistry, IExecutionBufferRegistry, IDisposable, IDebugExecution, IDebugInspection, IExecutionIntegerBinaryRegistry, IExecutionDoubleUnaryRegistry
{
    private sealed partial class DebugExpression : IDisposable
    {
        private Value Call(CallExpression call)
        {
            // A super call dispatches on the superclass name and the method lexeme, using a copy
            // of the current frame's receiver.
            if (call.Callee is SuperExpression super)
            {
                var args = call.Arguments.Select(Read).ToArray();
                SideEffects("This expression may execute user code.");
                return Own(_execution.InvokeSourceSuperTransferredOwned(Superclass().Name, super.Method.Lexeme, _execution.CopyOwned(_frame!.Receiver), CopyArguments(args), TypeArguments(call)));
            }
            // The keyword is matched case-insensitively and only with exactly one argument, so
            // both integer(x) and INTEGER(x) cast, while integer(x, y) falls through to the
            // general paths.
            if (call.Callee is VariableExpression constructorKeyword && call.Arguments.Count == 1 && constructorKeyword.Name.Lexeme.ToUpperInvariant() is "INTEGER" or "DECIMAL" or "BOOLEAN" or "INTEGER32" or "UINTEGER32" or "DOUBLE" or "STRING")
            {
                var value = Read(call.Arguments[0]);
                // Side effects are flagged only when the value is an object; casting a primitive
                // skips that flag.
                if (value.IsObject)
                {
                    SideEffects("This expression may execute user code.");
                }
                return Own(_execution.CastOwned(value, constructorKeyword.Name.Lexeme));
            }
            if (call.Callee is GetExpression get)
            {
                var receiver = Read(get.Object);
                var args = call.Arguments.Select(Read).ToArray();
                SideEffects("This expression may execute user code.");
                return Own(_execution.InvokeDynamicTransferredOwned(get.Name.Lexeme, _execution.CopyOwned(receiver), CopyArguments(args), TypeArguments(call)));
            }
            if (call.Callee is VariableExpression name)
            {
                // When the frame has no receiver, the declaring class itself becomes the receiver,
                // so members of that class can still be resolved by bare name.
                var receiver = _frame?.Receiver ?? default;
                if (receiver.IsNothing && _frame?.Method.DeclaringType is { } declaring)
                    receiver = Value.Class(_execution.RequireClass(declaring));
                if (!receiver.IsNothing && HasMember(receiver, name.Name.Lexeme))
                {
                    var args = call.Arguments.Select(Read).ToArray();
                    SideEffects("This expression may execute user code.");
                    return Own(_execution.InvokeDynamicTransferredOwned(name.Name.Lexeme, _execution.CopyOwned(receiver), CopyArguments(args), TypeArguments(call)));
                }
                // Reached only when no receiver member matches the name. Arguments go to the
                // native call as read, without the extra retain that CopyArguments adds on the
                // source paths.
                if (_execution.NativeCallableCandidates(null, name.Name.Lexeme, NativeMemberKind.Global).Length != 0)
                {
                    var args = call.Arguments.Select(Read).ToArray();
                    SideEffects("This expression may execute user code.");
                    return Own(_execution.InvokeNativeOwned(null, name.Name.Lexeme, NativeMemberKind.Global, default, args));
                }
            }
            // Fallback for every other callee, including a bare name that matched neither a member
            // nor a native global: the callee is evaluated as a value and invoked.
            var callee = Read(call.Callee);
            var arguments = call.Arguments.Select(Read).ToArray();
            SideEffects("This expression may execute user code.");
            return Own(_execution.InvokeSourceCallableTransferredOwned(_execution.CopyOwned(callee), CopyArguments(arguments), TypeArguments(call), false));
        }

        /// <summary>
        /// Retains each value in place and returns the same array. The callee takes these
        /// references while the evaluator's own reads stay rooted.
        /// </summary>
        private Value[] CopyArguments(Value[] values)
        {
            _execution.RetainAll(values);
            return values;
        }

        /// <summary>
        /// Returns null when the call has no type arguments; otherwise each token must name a known
        /// class.
        /// </summary>
        private TelsarenClass[]? TypeArguments(CallExpression call)
            => call.TypeArguments?.Select(token => _execution.RequireClass(token.Lexeme)).ToArray();

        private static string TypeName(Expression node)
        {
            if (!TryQualifiedName(node, out var name)) throw new InvalidOperationException("A type name is required.");
            return name;
        }

        /// <summary>
        /// Recurses through member accesses, so a.b.c yields "a.b.c". Any other node shape returns
        /// false with an empty name.
        /// </summary>
        private static bool TryQualifiedName(Expression node, out string name)
        {
            if (node is VariableExpression variable) { name = variable.Name.Lexeme; return true; }
            if (node is GetExpression get && TryQualifiedName(get.Object, out var owner)) { name = owner + "." + get.Name.Lexeme; return true; }
            name = "";
            return false;
        }

        public void Dispose()
        {
            // Roots are released from last to first, which is the reverse of the order they were
            // taken.
            for (var index = _roots.Count - 1; index >= 0; index--) _execution.ReleaseValue(_roots[index]);
            _roots.Clear();
            foreach (var mangled in _lambdaMethods) _execution._methods.Remove(mangled);
            _lambdaMethods.Clear();
        }
    }

    internal sealed record DebugBinding(string Identity, string Name, Func<Value> Read);
    private sealed class DebugScope : IDisposable
    {
        private readonly Frame _frame;
        private readonly int _start;

        /// <summary>
        /// Records how many debug locals exist when the scope opens; Dispose trims back to that
        /// count, so scopes must be disposed innermost first.
        /// </summary>
        public DebugScope(Frame frame)
        {
            _frame = frame;
            _start = _frame.DebugLocals.Count;
        }

        public void Dispose() => _frame.DebugLocals.RemoveRange(_start, _frame.DebugLocals.Count - _start);
    }
    private sealed class ErrorRoots(Value[] fields)
    {
        internal Value Exception;

        internal Value[] Fields { get; } = fields;
    }
    /// <summary>
    /// Defined is kept apart from Value, so a global holding nothing can be told apart from one
    /// that was never defined.
    /// </summary>
    private sealed class GlobalSlot(string name)
    {
        internal readonly string Name = name;
        internal Value Value;
        internal bool Defined;
    }
    private sealed record DispatchTable(TelsarenClass[] Hierarchy, CompiledMethod[] Methods, Dictionary<string, CompiledMethod> Slots);
    private sealed record NativeMetadataTarget(string Type, string Name);
    private sealed record NativePropertySite(string Owner, NativeEntry Entry, ulong Version);
    /// <summary>
    /// Wraps a native entry and its arity as a callable value whose base reference holds Nothing.
    /// </summary>
    private sealed class NativeCallable(CompiledExecution execution, int arity, NativeEntry entry) : TelsarenRef(Value.NothingValue), IExecutionCallableValue
    {
        internal CompiledExecution Execution { get; } = execution;
        internal int Arity { get; } = arity;
        internal NativeEntry Entry { get; } = entry;
        public string DisplayString => "<native fn>";
    }
    private sealed record NativeSite(TelsarenType Type, string Name, int Arity, ulong Version, string Owner, NativeEntry Entry);
}
