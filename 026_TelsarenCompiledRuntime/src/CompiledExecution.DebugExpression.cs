/*
 * Evaluates a debugger expression tree against a paused frame's locals, its receiver and the
 * runtime's globals, and returns a Value. Evaluate dispatches on each node kind and reads child
 * nodes through Read. Values produced by the runtime's ...Owned calls go through Own, while values
 * that already exist go through Borrow. Before any step that may run user or native code,
 * SideEffects is called with a reason. Name and Property resolve identifiers. Lambdas become
 * registered closure methods that evaluate their body in a nested DebugExpression each time they
 * are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;
using Telsaren.VM;
using Telsaren.VM.Debugging;

namespace Telsaren.CompiledRuntime;

public sealed partial class CompiledExecution
{
    private sealed partial class DebugExpression : IDisposable
    {
        /// <summary>
        /// Maps one syntax node to a Value. Any node kind not listed here throws, so the debugger
        /// supports only this subset of the language.
        /// </summary>
        Value Evaluate(Expression node)
        {
            switch (node)
            {
                case LiteralExpression literal:
                    // Both int and long literals become Int values. A literal of any other CLR
                    // type, such as float or char, is rejected.
                    return literal.Value switch
                    {
                        long value => Value.Int(value),
                        int value => Value.Int(value),
                        double value => Value.Dbl(value),
                        decimal value => Value.Decimal(value),
                        string value => Value.Str(value),
                        _ => throw new InvalidOperationException("Unsupported debugger literal.")
                    };
                case BooleanExpression boolean: return Value.Bool(boolean.Value);
                case NothingExpression: return Value.NothingValue;
                case GroupingExpression grouping: return Read(grouping.Inner);
                case VariableExpression variable: return Name(variable.Name.Lexeme);
                // With no frame, Me evaluates to the default Value.
                case MeExpression: return Borrow(_frame?.Me ?? default);
                // Self prefers the frame's receiver and falls back to Me, then to the default
                // Value.
                case SelfExpression: return Borrow(_frame?.Receiver ?? _frame?.Me ?? default);
                case UnaryExpression unary:
                {
                    var operand = Read(unary.Operand);
                    // Not is exempt from the guard. Any other unary operator on an object,
                    // currency, decimal or duration operand is reported as possibly running user
                    // code.
                    if (unary.Operator.Type != TokenType.Not)
                        GuardOperator(operand, default);
                    return Own(_execution.UnaryOwned(unary.Operator.Type, operand));
                }
                case BinaryExpression binary:
                {
                    var left = Read(binary.Left);
                    // The right side of IsA is read as a type name, not evaluated, so it is
                    // handled before the right operand is read.
                    if (binary.Operator.Type == TokenType.IsA)
                        return Value.Bool(_execution.IsA(left, TypeName(binary.Right)));
                    var right = Read(binary.Right);
                    GuardOperator(left, right);
                    return Own(_execution.BinaryOwned(binary.Operator.Type, left, right));
                }
                case LogicalExpression logical:
                {
                    var left = Read(logical.Left);
                    // And/Or short-circuit without reading the right side, and they return an
                    // operand's own value rather than a Boolean. For example, And with a truthy
                    // left returns whatever the right side evaluates to. Xor always reads both
                    // sides and yields a Bool.
                    if (logical.Operator.Type == TokenType.And && !left.IsTruthy || logical.Operator.Type == TokenType.Or && left.IsTruthy)
                        return left;
                    var right = Read(logical.Right);
                    return logical.Operator.Type == TokenType.Xor ? Value.Bool(left.IsTruthy ^ right.IsTruthy) : right;
                }
                case ConditionalExpression conditional:
                    // Only the chosen branch is read, so side effects in the other branch never
                    // occur.
                    return Read(Read(conditional.Condition).IsTruthy ? conditional.ThenBranch : conditional.ElseBranch);
                case GetExpression readProperty:
                    // A qualified name found in the globals is returned directly, and its object
                    // part is not evaluated. Otherwise the object is read and the member is looked
                    // up with Property.
                    return TryQualifiedName(readProperty, out var qualified) && _execution._globals.TryGetValue(qualified, out var global)
                        ? Borrow(global)
                        : Property(Read(readProperty.Object), readProperty.Name.Lexeme);
                case CallExpression call:
                    return Call(call);
                case NewExpression construct:
                {
                    // The class reference and all arguments are read before the side-effect check,
                    // because running the constructor is the step that may execute user code.
                    var className = Own(_execution.ReadClassReferenceOwned(construct.FullClassName));
                    var arguments = construct.Arguments.Select(Read).ToArray();
                    SideEffects("This expression may execute user code.");
                    return Own(_execution.ConstructOwned(_execution.ClassForConstruction(className), arguments));
                }
                case ArrayLiteralExpression array:
                {
                    var values = array.Elements.Select(Read).ToArray();
                    return Own(_execution.CreateArrayOwned(values));
                }
                case DictionaryLiteralExpression dictionary:
                {
                    // The dictionary is created before its entries are evaluated. Keys and values
                    // are read pairwise in entry order, each key before its value.
                    var result = _execution.CreateDictionary(dictionary.Entries.Count, false);
                    Own(_execution.CopyOwned(result));
                    foreach (var (key, value) in dictionary.Entries)
                        _execution.SetIndex(result, Read(key), Read(value));
                    return result;
                }
                case IndexExpression index:
                {
                    var target = Read(index.Object);
                    // Only object targets trigger the check, because indexing arrays, dictionaries
                    // or strings does not call a user indexer.
                    if (target.IsObject) SideEffects("This indexer may execute user code.");
                    return Own(_execution.ReadIndexOwned(target, index.Indices.Select(Read).ToArray()));
                }
                case InterpolatedStringExpression interpolated:
                {
                    var parts = interpolated.Parts.Select(Read).ToArray();
                    // All parts are read first. The check fires if any part is an object, since
                    // stringifying it may call user code.
                    if (parts.Any(part => part.IsObject)) SideEffects("This expression may execute user code.");
                    return Value.Str(string.Concat(parts.Select(_execution.StringifyValue)));
                }
                // AddressOf obj.Method binds the member to the evaluated object. A plain name
                // resolves like a variable, and any other operand is rejected.
                case AddressOfExpression address when address.Method is GetExpression method:
                    return MemberReference(Read(method.Object), method.Name.Lexeme);
                case AddressOfExpression { Method: VariableExpression functionName }:
                    return Name(functionName.Name.Lexeme);
                case AddressOfExpression:
                    throw new InvalidOperationException("Invalid AddressOf expression.");
                case SuperExpression superExpression:
                {
                    // Collects instance methods of the superclass chain whose unmangled name
                    // matches case-insensitively, excluding methods declared by the current
                    // method's own type.
                    var owner = Superclass();
                    var matches = _execution.GetDispatchMethods(owner, false, false).Where(method => method.Kind == CompiledMethodKind.Instance && TelsarenClass.UnmangleMethodName(method.RuntimeName).Equals(superExpression.Method.Lexeme, StringComparison.OrdinalIgnoreCase) && method.DeclaringType != _frame!.Method.DeclaringType).ToArray();
                    // Exactly one candidate is required. Zero matches, or several overloads with
                    // the same name, both throw.
                    if (matches.Length != 1) throw new InvalidOperationException("An unambiguous inherited method is required.");
                    // The chosen method is bound to the frame's receiver, so the call runs against
                    // the current object.
                    return Own(_execution.BindOwned(matches[0].Identity, _frame!.Receiver, default));
                }
                case InlineFunctionExpression lambda:
                    return Lambda(lambda);
                case AwaitExpression awaited:
                {
                    // The check comes before the operand is read. A Running task throws, and so do
                    // Cancelled and Faulted tasks. Any other state returns the stored result.
                    SideEffects("This expression may execute user code.");
                    var operand = Read(awaited.Operand);
                    if (!operand.IsTask) throw new InvalidOperationException("Await requires a Task value.");
                    if (operand.AsTask.State == TaskState.Running) throw new InvalidOperationException("Cannot Await outside of an async method.");
                    if (operand.AsTask.State == TaskState.Cancelled) throw new InvalidOperationException("The awaited task was cancelled.");
                    if (operand.AsTask.State == TaskState.Faulted) throw _execution.TaskError((CompiledTask)operand.AsTask);
                    return Borrow(operand.AsTask.Result);
                }
                default:
                    throw new InvalidOperationException("This debugger expression is not supported.");
            }
        }

        /// <summary>
        /// Needs a frame whose method has a declaring type, and that class must have a superclass.
        /// Otherwise it throws.
        /// </summary>
        TelsarenClass Superclass()
        {
            var name = _frame?.Method.DeclaringType ?? throw new InvalidOperationException("Super requires an inherited member context.");
            return _execution.RequireClass(name).Superclass ?? throw new InvalidOperationException("Super requires an inherited member context.");
        }

        /// <summary>
        /// Compiles an inline function into a closure method. The GUID gives each lambda its own
        /// internal type name, which is recorded in _lambdaMethods after registration.
        /// </summary>
        Value Lambda(InlineFunctionExpression lambda)
        {
            var internalType = "debugger-expression:" + Guid.NewGuid().ToString("N");
            var names = lambda.Parameters.Select(parameter => parameter.Name.Lexeme).ToArray();
            // Me and Self locals are captured only when the body refers to the receiver. Otherwise
            // the nested evaluation runs with no frame.
            var usesReceiver = UsesReceiver(lambda.Body, names.ToHashSet(StringComparer.OrdinalIgnoreCase));
            var captured = usesReceiver
                ? _locals.Where(local => local.Name is "Me" or "Self").ToArray()
                : Array.Empty<DebugLocal>();
            var budget = _budget;
            var method = new CompiledMethod(internalType, "<lambda>", null, CompiledMethodKind.Closure, Enumerable.Repeat("Object", names.Length), lambda.Location,
                (runtime, _, arguments) =>
                {
                    // Captured locals come first and parameters after them. Because Name takes the
                    // last matching local, a parameter shadows a captured local of the same name.
                    var locals = new DebugLocal[captured.Length + names.Length];
                    captured.CopyTo(locals, 0);
                    for (var index = 0; index < names.Length; index++)
                        locals[captured.Length + index] = new DebugLocal(names[index], arguments[index], index);
                    // A lambda run under the read-only policy gets a fresh budget, so it is not charged
                    // against this evaluation's budget; in any other mode it shares the captured
                    // budget of the enclosing expression.
                    using var lambdaExpression = new DebugExpression(runtime, usesReceiver ? _frame : null, locals, _policy, ReadOnly ? new DebugExpressionBudget() : budget);
                    // The body's result is copied as an owned value before the nested expression
                    // is disposed.
                    return runtime.CopyOwned(lambdaExpression.Read(lambda.Body));
                });
            _execution.Register(method, active: true);
            _lambdaMethods.Add(internalType);
            // The values of the captured locals are bound into the closure, in the same order as
            // the captured array.
            return Own(_execution.BindOwned(internalType, default, captured.Select(local => local.Value).ToArray()));
        }

        /// <summary>
        /// Returns true when the tree contains Me, Self or Super, or a variable that is not a
        /// parameter and names a member of the receiver. When there is no receiver, the current
        /// class is used instead.
        /// </summary>
        bool UsesReceiver(Expression node, HashSet<string> parameters)
        {
            if (node is MeExpression or SelfExpression or SuperExpression) return true;
            if (node is VariableExpression variable)
            {
                var receiver = _frame?.Receiver ?? default;
                if (receiver.IsNothing)
                {
                    var currentClass = _frame?.Method.DeclaringType;
                    if (currentClass is not null) receiver = Value.Class(_execution.RequireClass(currentClass));
                }
                // A parameter name hides a same-named member, so it does not count as receiver
                // use.
                return !parameters.Contains(variable.Name.Lexeme) && HasMember(receiver, variable.Name.Lexeme);
            }
            IEnumerable<Expression> children = node switch
            {
                GroupingExpression grouping => [grouping.Inner],
                UnaryExpression unary => [unary.Operand],
                BinaryExpression binary => [binary.Left, binary.Right],
                LogicalExpression logical => [logical.Left, logical.Right],
                ConditionalExpression conditional => [conditional.Condition, conditional.ThenBranch, conditional.ElseBranch],
                GetExpression read => [read.Object],
                CallExpression call => [call.Callee, .. call.Arguments],
                NewExpression construct => construct.Arguments,
                ArrayLiteralExpression array => array.Elements,
                DictionaryLiteralExpression dictionary => dictionary.Entries.SelectMany(pair => new[] { pair.Item1, pair.Item2 }),
                IndexExpression index => [index.Object, .. index.Indices],
                InterpolatedStringExpression interpolated => interpolated.Parts,
                AddressOfExpression address => [address.Method],
                AwaitExpression awaited => [awaited.Operand],
                InlineFunctionExpression inner => [inner.Body],
                _ => Array.Empty<Expression>()
            };
            // A nested lambda's parameters join the set before its body is visited, so they shadow
            // members inside that body only.
            if (node is InlineFunctionExpression lambda) parameters = parameters.Concat(lambda.Parameters.Select(parameter => parameter.Name.Lexeme)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return children.Any(child => UsesReceiver(child, parameters));
        }

        /// <summary>
        /// Fires when either operand is an object, currency, decimal or duration. Unary callers
        /// pass the default Value as the right operand, which never triggers the check.
        /// </summary>
        void GuardOperator(Value left, Value right)
        {
            if (left.IsObject || right.IsObject || left.IsCurrency || right.IsCurrency || left.IsDecimal || right.IsDecimal || left.IsDuration || right.IsDuration)
                SideEffects("This operator may execute user code.");
        }

        /// <summary>
        /// Resolves a name in this order: the most recent local, a member of the receiver or
        /// current class, a global, then a unique native global. For example, a local X hides a
        /// field X.
        /// </summary>
        Value Name(string name)
        {
            var local = _locals.LastOrDefault(local => local.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (local.Name is not null) return Borrow(local.Value);
            var receiver = _frame?.Receiver ?? default;
            if (receiver.IsNothing)
            {
                var currentClass = _frame?.Method.DeclaringType;
                if (currentClass is not null) receiver = Value.Class(_execution.RequireClass(currentClass));
            }
            if (!receiver.IsNothing && HasMember(receiver, name)) return Property(receiver, name);
            if (_execution._globals.TryGetValue(name, out var global)) return Borrow(global);
            // A native global is used only when exactly one candidate matches. With no candidate
            // or with overloads, resolution falls through to the undefined-variable error.
            if (_execution.NativeCallableCandidates(null, name, NativeMemberKind.Global).Length == 1) return Own(_execution.ReadNativeCallableOwned(null, name, NativeMemberKind.Global));
            throw _execution.Error($"Undefined variable '{name}'.", ErrorCategory.General);
        }
        /// <summary>
        /// Only objects and classes can have members. A class receiver is checked against shared
        /// members and an object against instance members, and a method matches either by its own
        /// name or as the $get_ getter for that name.
        /// </summary>
        bool HasMember(Value receiver, string name)
        {
            if (!receiver.IsObject && !receiver.IsClass) return false;
            var type = receiver.IsClass ? receiver.AsClass : receiver.AsObject.Class;
            return type.HasDeclaredField(name) || type.SharedFields.ContainsKey(name) ||
                _execution.GetDispatchMethods(type, shared: receiver.IsClass, declaredOnly: true).Any(method => TelsarenClass.UnmangleMethodName(method.RuntimeName).Equals(name, StringComparison.OrdinalIgnoreCase) || TelsarenClass.UnmangleMethodName(method.RuntimeName).Equals("$get_" + name, StringComparison.OrdinalIgnoreCase)) ||
                _execution.HasNativeProperty(type.Name, name, shared: receiver.IsClass);
        }
        /// <summary>
        /// Resolution order: a declared field, an enum member on the class, a shared field, a
        /// property getter, then a method reference. Anything else is read through the runtime's
        /// metadata or dynamic property path.
        /// </summary>
        Value Property(Value receiver, string name)
        {
            if (receiver.IsObject && receiver.AsObject.Class.HasDeclaredField(name))
                return Borrow(receiver.AsObject.GetField(name));
            var type = receiver.IsClass ? receiver.AsClass : receiver.IsObject ? receiver.AsObject.Class : null;
            if (type is not null)
            {
                if (type.IsEnum && receiver.IsClass && type.DeclaredFields.TryGetValue(name, out var enumeration)) return Borrow(enumeration);
                if (type.SharedFields.TryGetValue(name, out var shared)) return Borrow(shared);
                // The trailing slash anchors the name in the runtime name. For example, $get_Size/
                // cannot match a getter for SizeX.
                if (_execution.FindMember(type, "$get_" + name + "/", receiver.IsClass ? CompiledMethodKind.Shared : CompiledMethodKind.Instance) is not null)
                {
                    SideEffects("This expression may execute user code.");
                    return Own(_execution.ReadMetadataPropertyOwned(receiver, name));
                }
                // The same slash rule applies here, so a method named Count/... matches the name
                // Count but not Counter.
                if (_execution.GetRuntimeMethods(type, shared: receiver.IsClass, declaredOnly: true).Any(method => method.RuntimeName.StartsWith(name + "/", StringComparison.OrdinalIgnoreCase)))
                    return MemberReference(receiver, name);
            }
            if (receiver.IsNothing) return Own(_execution.ReadDynamicPropertyOwned(receiver, name));
            TelsarenClass? declaredNativeType = type;
            // Walks up the superclass chain until some class declares a native property with this
            // name.
            while (declaredNativeType is not null && !_execution.HasNativeProperty(declaredNativeType.Name, name, shared: receiver.IsClass))
                declaredNativeType = declaredNativeType.Superclass;
            // For values that are neither objects nor classes, the native property is looked up by
            // the value's type name.
            if (declaredNativeType is not null || type is null && _execution.HasNativeProperty(receiver.TypeName, name, false)) SideEffects("This property may execute native code.");
            return Own(_execution.ReadMetadataPropertyOwned(receiver, name));
        }
        /// <summary>
        /// Produces a callable bound to the receiver, used for method references and AddressOf.
        /// </summary>
        Value MemberReference(Value receiver, string name) => Own(_execution.ReadMemberCallableOwned(receiver, name));
    }
}
