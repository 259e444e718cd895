/*
 * Installs the testing vocabulary into a Telsaren runtime: the TestCase base class, the abstract
 * Assert and Test modules, and two signal classes derived from RuntimeException. Class setup looks
 * up RuntimeException first and aborts if it is absent, and only then are native methods attached.
 * Each assertion is a native shared method that returns Nothing on success and, on failure, throws
 * a RuntimeError whose HostPayload carries an AssertionFailureSignal for the host to read.
 * TestingRuntimeServices is the seam every native goes through: it wraps a plugin registry, and
 * its VM-backed subclass forwards the abstract operations to a concrete VM.
 */
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.VM;

namespace Telsaren.Testing;

public static class TestingRuntimeRegistry
{
    /// <summary>
    /// Name of the registered class that marks assertion failures; Fail uses it as the
    /// RuntimeError's exception type name.
    /// </summary>
    private const string AssertionSignalType = "__TelsarenAssertionFailure";
    /// <summary>
    /// Name of the registered class for skipped tests, created next to the failure class with the
    /// same base.
    /// </summary>
    private const string SkipSignalType = "__TelsarenSkippedTest";

    /// <summary>
    /// Convenience entry that wraps a VM in the VM-backed services adapter before registering.
    /// </summary>
    public static void Register(VM.VM vm, TestExecutionContext context) =>
        Register(TestingRuntimeServices.ForVm(vm), context);

    public static void Register(TestingRuntimeServices vm, TestExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(vm);
        ArgumentNullException.ThrowIfNull(context);
        // Classes are registered before any native method names them as its owning type.
        RegisterClasses(vm);
        RegisterTestCase(vm);
        RegisterAssertions(vm);
        RegisterTestContext(vm, context);
    }

    private static void RegisterClasses(TestingRuntimeServices vm)
    {
        // Looked up before anything is registered, so a runtime without RuntimeException fails
        // with InvalidOperationException before any class is added.
        var runtimeException = RequireClass(vm, "RuntimeException");
        vm.RegisterBuiltInClass(new TelsarenClass("TestCase"));
        // Assert and Test are abstract modules, and every member attached to them below is a
        // shared method or property.
        vm.RegisterBuiltInClass(new TelsarenClass("Assert") { IsAbstract = true, IsModule = true });
        vm.RegisterBuiltInClass(new TelsarenClass("Test") { IsAbstract = true, IsModule = true });

        var failure = new TelsarenClass(AssertionSignalType);
        // Both signal classes derive from RuntimeException, so they share the ancestry that
        // ordinary runtime exceptions have.
        failure.InheritFrom(runtimeException);
        vm.RegisterBuiltInClass(failure);

        var skipped = new TelsarenClass(SkipSignalType);
        skipped.InheritFrom(runtimeException);
        vm.RegisterBuiltInClass(skipped);
    }

    private static void RegisterTestCase(TestingRuntimeServices vm)
    {
        // Constructor returns args[0] unchanged; SetUp and TearDown do nothing and return Nothing.
        vm.RegisterNativeMethod("TestCase", "Constructor", 0, static (_, args) => args[0]);
        vm.RegisterNativeMethod("TestCase", "SetUp", 0, static (_, _) => Value.NothingValue);
        vm.RegisterNativeMethod("TestCase", "TearDown", 0, static (_, _) => Value.NothingValue);
    }

    private static void RegisterAssertions(TestingRuntimeServices vm)
    {
        // Fail has no required argument, so it exists as Assert.Fail() and Assert.Fail(message);
        // with no message and no difference the thrown text is "Assert.Fail failed.".
        RegisterOptionalMessage(vm, "Fail", 0, static (v, _, message) =>
            Fail(v, "Fail", message, null, null, null));
        RegisterOptionalMessage(vm, "True", 1, static (v, args, message) =>
            {
                // Value.True is recorded only for the report; the check is IsTruthy, so any truthy
                // value passes.
                if (!args[0].IsTruthy) Fail(v, "True", message, Value.True, args[0], "Expected truthy value.");
                return Value.NothingValue;
            });
        RegisterOptionalMessage(vm, "False", 1, static (v, args, message) =>
            {
                if (args[0].IsTruthy) Fail(v, "False", message, Value.False, args[0], "Expected falsey value.");
                return Value.NothingValue;
            });
        RegisterOptionalMessage(vm, "Equal", 2, static (v, args, message) =>
            {
                // TestingValueComparer decides equality, and its Difference text becomes the
                // failure explanation.
                var comparison = TestingValueComparer.Compare(v, args[0], args[1]);
                if (!comparison.Equal) Fail(v, "Equal", message, args[0], args[1], comparison.Difference);
                return Value.NothingValue;
            });
        RegisterOptionalMessage(vm, "NotEqual", 2, static (v, args, message) =>
            {
                if (TestingValueComparer.Compare(v, args[0], args[1]).Equal)
                    Fail(v, "NotEqual", message, args[0], args[1], "Values are equal.");
                return Value.NothingValue;
            });
        RegisterOptionalMessage(vm, "Same", 2, static (v, args, message) =>
            {
                // Same checks identity through AreSame, so two separate arrays with equal contents
                // fail it.
                if (!AreSame(args[0], args[1])) Fail(v, "Same", message, args[0], args[1], "Values do not have the same identity.");
                return Value.NothingValue;
            });
        RegisterOptionalMessage(vm, "NotSame", 2, static (v, args, message) =>
            {
                if (AreSame(args[0], args[1])) Fail(v, "NotSame", message, args[0], args[1], "Values have the same identity.");
                return Value.NothingValue;
            });
        RegisterOptionalMessage(vm, "IsNothing", 1, static (v, args, message) =>
            {
                if (!args[0].IsNothing) Fail(v, "IsNothing", message, Value.NothingValue, args[0], "Expected Nothing.");
                return Value.NothingValue;
            });
        RegisterOptionalMessage(vm, "IsNotNothing", 1, static (v, args, message) =>
            {
                // No expected value is recorded, so the failure's expected text and type name stay
                // null.
                if (args[0].IsNothing) Fail(v, "IsNotNothing", message, null, args[0], "Expected a non-Nothing value.");
                return Value.NothingValue;
            });
        RegisterOptionalMessage(vm, "Empty", 1, static (v, args, message) =>
            {
                // TryGetCount leaves count at -1 only for values it cannot count, which picks the
                // message: 42 gives the not-a-collection text, "ab" gives "Collection contains 2
                // item(s).".
                if (!TryGetCount(v, args[0], out var count) || count != 0)
                    Fail(v, "Empty", message, Value.Int(0), args[0], count < 0 ? "Value is not a string or collection." : $"Collection contains {count} item(s).");
                return Value.NothingValue;
            });
        RegisterOptionalMessage(vm, "NotEmpty", 1, static (v, args, message) =>
            {
                // An uncountable value fails too, since NotEmpty needs a successful count above
                // zero; a countable empty value reports "Value is empty.".
                if (!TryGetCount(v, args[0], out var count) || count == 0)
                    Fail(v, "NotEmpty", message, null, args[0], count < 0 ? "Value is not a string or collection." : "Value is empty.");
                return Value.NothingValue;
            });
        RegisterOptionalMessage(vm, "Contains", 2, static (v, args, message) =>
            {
                // The script passes the item first and the collection second, so the arguments are
                // swapped for Contains; Assert.Contains("b", "abc") passes as an ordinal substring
                // match.
                if (!Contains(v, args[1], args[0])) Fail(v, "Contains", message, args[0], args[1], "Expected item was not found.");
                return Value.NothingValue;
            });
        RegisterOptionalMessage(vm, "DoesNotContain", 2, static (v, args, message) =>
            {
                if (Contains(v, args[1], args[0])) Fail(v, "DoesNotContain", message, args[0], args[1], "Unexpected item was found.");
                return Value.NothingValue;
            });
        RegisterOptionalMessage(vm, "AlmostEqual", 3, static (v, args, message) =>
            {
                // Each of the three arguments must be Integer or Double; if any is not, the
                // assertion fails with the requirement message.
                var expected = args[0].Type is TelsarenType.Integer or TelsarenType.Double;
                var actual = args[1].Type is TelsarenType.Integer or TelsarenType.Double;
                var tolerance = args[2].Type is TelsarenType.Integer or TelsarenType.Double;
                // The tolerance is used as an absolute value and the bound is inclusive: expected
                // 1.0, actual 1.05, tolerance -0.1 gives 0.05 <= 0.1, which passes.
                if (expected && actual && tolerance &&
                    System.Math.Abs(args[0].AsNumber - args[1].AsNumber) <= System.Math.Abs(args[2].AsNumber))
                    return Value.NothingValue;
                Fail(v, "AlmostEqual", message, args[0], args[1],
                    expected && actual && tolerance
                        ? $"Expected {args[0].AsNumber} and {args[1].AsNumber} to differ by at most {System.Math.Abs(args[2].AsNumber)}."
                        : "AlmostEqual requires numeric values and a numeric tolerance.");
                return Value.NothingValue;
            });
        // Throws and ThrowsAsync share one body; they differ only in their name and in the await
        // flag.
        RegisterThrows(vm, asynchronous: false);
        RegisterThrows(vm, asynchronous: true);
    }

    private static void RegisterThrows(TestingRuntimeServices vm, bool asynchronous)
    {
        var name = asynchronous ? "ThrowsAsync" : "Throws";
        // Not a static lambda, because the body captures name and asynchronous.
        RegisterOptionalMessage(vm, name, 2, (v, args, message) =>
        {
            // The expected type is validated before the callable runs, so a bad TypeInfo raises a
            // plain RuntimeError without invoking it.
            var expected = RequireTypeInfoName(v, args[0]);
            try
            {
                // The callable gets no arguments, and asynchronous is passed as awaitCompletion.
                var value = v.InvokeCallableFromNativePreservingCaller(args[1], Array.Empty<Value>(), asynchronous);
                // Fail throws a RuntimeError from inside this try, so the catch below sees it
                // first.
                Fail(v, name, message, Value.Str(expected), value,
                    "Expected " + expected + ", but no exception was thrown.");
                return Value.NothingValue;
            }
            catch (RuntimeError error)
            {
                // Rethrowing the assertion and skip signals stops this failure, and any assert or
                // skip raised inside the callable, from being judged as the thrown exception;
                // otherwise, because those classes derive from RuntimeException, an expectation of
                // RuntimeException could accept them.
                if (error.HostPayload is AssertionFailureSignal or SkipTestSignal) throw;
                // Assignability is checked rather than an exact name match, so expecting a base
                // type accepts a derived exception.
                if (!v.IsRuntimeTypeAssignableTo(error.ExceptionTypeName, expected))
                    Fail(v, name, message, Value.Str(expected), Value.Str(error.ExceptionTypeName),
                        $"Expected {expected}, but {error.ExceptionTypeName} was thrown.");
                // On a match, the caught error becomes a script exception value and is returned,
                // wrapped in a completed task for ThrowsAsync, so the test can inspect it.
                var exception = v.CreateExceptionValueForHost(error);
                return asynchronous ? v.CreateCompletedTaskForHost(exception) : exception;
            }
        });
    }

    private static void RegisterTestContext(TestingRuntimeServices vm, TestExecutionContext context)
    {
        // These closures capture context, so each value read comes from the context passed to
        // Register; TempFolder calls GetOrCreateTemporaryFolder on every read.
        vm.RegisterNativeSharedProperty("Test", "Name", (_, _) => Value.Str(context.DisplayName));
        vm.RegisterNativeSharedProperty("Test", "TempFolder",
            (v, _) => v.CreateFileSystemItemForHost(context.GetOrCreateTemporaryFolder()));
        vm.RegisterNativeSharedMethod("Test", "Log", 1, (v, args) =>
        {
            // Logged text goes through the same formatter used for assertion values.
            context.Log(TestingValueFormatter.Format(v, args[0]));
            return Value.NothingValue;
        });
        vm.RegisterNativeSharedMethod("Test", "Skip", 1, static (_, _) => Value.NothingValue);
    }

    /// <summary>
    /// Each assertion is registered twice: once with its required arity and an empty message, and
    /// once with one extra trailing argument formatted as the message. For example, Equal gets
    /// arities 2 and 3, and Assert.Equal(a, b, m) passes Format(m) while the implementation still
    /// reads args[0] and args[1].
    /// </summary>
    private static void RegisterOptionalMessage(
        TestingRuntimeServices vm, string name, int requiredArity,
        Func<TestingRuntimeServices, ReadOnlySpan<Value>, string, Value> implementation)
    {
        vm.RegisterNativeSharedMethod("Assert", name, requiredArity, (v, args) => implementation(v, args, ""));
        vm.RegisterNativeSharedMethod("Assert", name, requiredArity + 1,
            (v, args) => implementation(v, args, TestingValueFormatter.Format(v, args[^1])));
    }

    /// <summary>
    /// Always throws: it builds a structured AssertionFailure for the host and a RuntimeError typed
    /// as the assertion signal class.
    /// </summary>
    private static Value Fail(
        TestingRuntimeServices vm, string kind, string userMessage,
        Value? expected, Value? actual, string difference)
    {
        // When expected or actual is absent, both its formatted text and its type name are null.
        var failure = new AssertionFailure(kind, userMessage,
            expected is { } e ? TestingValueFormatter.Format(vm, e) : null,
            expected is { } et ? TestingValueFormatter.TypeName(et) : null,
            actual is { } a ? TestingValueFormatter.Format(vm, a) : null,
            actual is { } at ? TestingValueFormatter.TypeName(at) : null,
            difference, SourceLocation.None);
        // The text is the difference alone, or "Assert.<kind> failed." when it is null, prefixed
        // by "userMessage: " when the message is not blank; for Fail with message "setup" this
        // gives "setup: Assert.Fail failed.".
        throw new RuntimeError(
            string.IsNullOrWhiteSpace(userMessage) ? difference ?? "Assert." + kind + " failed." : userMessage + ": " + (difference ?? "Assert." + kind + " failed."),
            SourceLocation.None, ErrorCategory.General, AssertionSignalType)
        {
            HostPayload = new AssertionFailureSignal(failure)
        };
    }

    /// <summary>
    /// Strings count characters, arrays elements and dictionaries entries; other values are tried
    /// as hash sets, and if that fails the result is false with count -1.
    /// </summary>
    private static bool TryGetCount(TestingRuntimeServices vm, Value value, out int count)
    {
        count = value.Type switch
        {
            TelsarenType.String => value.AsString.Length,
            TelsarenType.Array => value.AsArray.Count,
            TelsarenType.Dictionary => value.AsDictionary.Count,
            _ => -1
        };
        if (count >= 0) return true;
        if (HashSetMethods.TryGetValues(value, out var values))
        {
            count = values.Count;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Strings use an ordinal substring search only when both sides are strings; dictionaries are
    /// searched by key only; arrays and hash sets compare each element with TestingValueComparer.
    /// Any other pairing falls through to the hash-set check.
    /// </summary>
    private static bool Contains(TestingRuntimeServices vm, Value collection, Value item) =>
        collection.IsString && item.IsString
            ? collection.AsString.Contains(item.AsString, StringComparison.Ordinal)
            : collection.IsArray ? collection.AsArray.Any(value => TestingValueComparer.Compare(vm, item, value).Equal)
            : collection.IsDictionary ? collection.AsDictionary.Keys.Any(key => TestingValueComparer.Compare(vm, item, key).Equal)
            : HashSetMethods.TryGetValues(collection, out var values) && values.Any(value => TestingValueComparer.Compare(vm, item, value).Equal);

    /// <summary>
    /// Accepts only an object whose class is named TypeInfo, compared case-insensitively; a Name
    /// that is not a string falls back to "RuntimeException".
    /// </summary>
    private static string RequireTypeInfoName(TestingRuntimeServices vm, Value value)
    {
        if (!value.IsObject || !((TelsarenObject)value.AsObject).Class.Name.Equals("TypeInfo", StringComparison.OrdinalIgnoreCase))
            throw new RuntimeError("Assert.Throws expectedType must be a TypeInfo.", SourceLocation.None, ErrorCategory.General);
        var name = vm.ReadPropertyForHost(value, "Name");
        return name.IsString ? name.AsString : "RuntimeException";
    }

    /// <summary>
    /// Values of different types are never the same; the listed reference-backed types compare
    /// their underlying objects by reference, and all other types use Value.Equals.
    /// </summary>
    private static bool AreSame(Value left, Value right) => left.Type != right.Type ? false :
        left.Type switch
        {
            TelsarenType.Array => ReferenceEquals(left.AsArray, right.AsArray),
            TelsarenType.Dictionary => ReferenceEquals(left.AsDictionary, right.AsDictionary),
            TelsarenType.Object => ReferenceEquals(left.AsObject, right.AsObject),
            TelsarenType.Task => ReferenceEquals(left.AsTask, right.AsTask),
            TelsarenType.Class => ReferenceEquals(left.AsClass, right.AsClass),
            TelsarenType.Closure => ReferenceEquals(left.AsClosure, right.AsClosure),
            TelsarenType.BoundMethod => ReferenceEquals(left.AsBoundMethod, right.AsBoundMethod),
            _ => left.Equals(right)
        };

    /// <summary>
    /// Only runtime classes qualify, since TryGetGlobal resolves names through FindRuntimeClass.
    /// </summary>
    private static TelsarenClass RequireClass(TestingRuntimeServices vm, string name) =>
        vm.TryGetGlobal(name, out var value) && value.IsClass ? value.AsClass :
        throw new InvalidOperationException($"Testing runtime requires built-in class '{name}'.");
}

/// <summary>
/// Adapter between the testing natives and an execution plugin registry: registration wraps each
/// body so it receives this adapter in place of the registry's first argument, and the abstract
/// members expose the VM operations the assertions call.
/// </summary>
public abstract class TestingRuntimeServices
{
    private readonly IExecutionPluginRegistry _registry;
    protected TestingRuntimeServices(IExecutionPluginRegistry registry) => _registry = registry;

    public abstract bool SemanticEquals(Value left, Value right);
    public abstract Value InvokeCallableFromNativePreservingCaller(Value callable, Value[] arguments, bool awaitCompletion);
    public abstract bool IsRuntimeTypeAssignableTo(string actual, string expected);
    public abstract Value CreateExceptionValueForHost(RuntimeError error);
    public abstract Value CreateFileSystemItemForHost(string path);
    public abstract Value CreateCompletedTaskForHost(Value result);
    public abstract Value ReadPropertyForHost(Value target, string name);
    public abstract Value InvokeByName(Value target, string name, Value[] arguments);
    /// <summary>
    /// A runtime class found by name is returned as a class value; a name that is not found yields
    /// Nothing and false.
    /// </summary>
    public bool TryGetGlobal(string name, out Value value)
    {
        var type = _registry.Execution.FindRuntimeClass(name);
        value = type is null ? Value.NothingValue : Value.Class(type);
        return type is not null;
    }
    public void RegisterBuiltInClass(TelsarenClass type) => _registry.RegisterPluginClass(type);
    /// <summary>
    /// The registry is cast to IExecutionNativeRegistry, so a registry that does not implement it
    /// throws InvalidCastException here.
    /// </summary>
    public void RegisterNativeMethod(string type, string name, int arity, Func<TestingRuntimeServices, ReadOnlySpan<Value>, Value> body)
    {
        ((IExecutionNativeRegistry)_registry).RegisterNativeMethod(type, name, arity, (_, args) => body(this, args));
    }
    public void RegisterNativeSharedMethod(string type, string name, int arity, Func<TestingRuntimeServices, ReadOnlySpan<Value>, Value> body)
    {
        ((IExecutionNativeRegistry)_registry).RegisterNativeSharedMethod(type, name, arity, (_, args) => body(this, args));
    }
    public void RegisterNativeSharedProperty(string type, string name, Func<TestingRuntimeServices, ReadOnlySpan<Value>, Value> body)
    {
        ((IExecutionNativeRegistry)_registry).RegisterNativeSharedProperty(type, name, (_, args) => body(this, args));
    }

    internal static TestingRuntimeServices ForVm(VM.VM vm) => new VmServices(vm);

    /// <summary>
    /// Forwards each abstract operation to the VM and registers through a VmNativeRegistry over the
    /// same VM.
    /// </summary>
    private sealed class VmServices(VM.VM vm) : TestingRuntimeServices(new VmNativeRegistry(vm))
    {
        public override bool SemanticEquals(Value left, Value right) => vm.SemanticEquals(left, right);
        public override Value InvokeCallableFromNativePreservingCaller(Value callable, Value[] arguments, bool awaitCompletion) =>
            vm.InvokeCallableFromNativePreservingCaller(callable, arguments, awaitCompletion, default);
        public override bool IsRuntimeTypeAssignableTo(string actual, string expected) => vm.IsRuntimeTypeAssignableTo(actual, expected);
        public override Value CreateExceptionValueForHost(RuntimeError error) => vm.CreateExceptionValueForHost(error);
        public override Value CreateFileSystemItemForHost(string path) => vm.CreateFileSystemItemForHost(path);
        public override Value CreateCompletedTaskForHost(Value result) => vm.CreateCompletedTaskForHost(result);
        public override Value ReadPropertyForHost(Value target, string name) => vm.ReadPropertyForHost(target, name);
        public override Value InvokeByName(Value target, string name, Value[] arguments) => vm.InvokeByName(target, name, arguments);
    }
}
