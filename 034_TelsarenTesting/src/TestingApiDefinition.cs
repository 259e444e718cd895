/*
 * Describes the script-visible testing API to the compiler's built-in registry, as metadata only.
 * TestCase is a base type with a constructor and overridable SetUp and TearDown. Assert holds
 * shared assertion methods that each end in an optional message. Test holds shared members for the
 * test's name, temporary folder, logging and skipping. Private helpers build the parameter
 * descriptors so each assertion's signature stays one line.
 */
using Telsaren.Compiler;

namespace Telsaren.Testing;

public static class TestingApiDefinition
{
    public const string TestCaseType = "TestCase";
    public const string AssertType = "Assert";
    public const string TestType = "Test";

    public static void RegisterMetadata(BuiltInTypeRegistry registry)
    {
        registry.EnsureType(TestCaseType);
        // TestCase takes the Object type's name as its base name.
        registry.SetTypeBaseName(TestCaseType, TypeSymbol.Object.Name);
        registry.RegisterMethod(
            TestCaseType, "Constructor", [], TypeSymbol.Void);
        registry.RegisterMethod(
            TestCaseType, "SetUp", [], TypeSymbol.Void, allowsAsyncOverride: true);
        registry.RegisterMethod(
            TestCaseType, "TearDown", [], TypeSymbol.Void, allowsAsyncOverride: true);

        registry.EnsureType(AssertType);
        // Every assertion ends with the same optional message parameter, and most return Void.
        RegisterAssertion(registry, "Fail", [OptionalMessage()]);
        RegisterAssertion(registry, "True", [Param("condition", TypeSymbol.Boolean), OptionalMessage()]);
        RegisterAssertion(registry, "False", [Param("condition", TypeSymbol.Boolean), OptionalMessage()]);
        RegisterAssertion(registry, "Equal", [Param("expected", TypeSymbol.Object), Param("actual", TypeSymbol.Object), OptionalMessage()]);
        RegisterAssertion(registry, "NotEqual", [Param("notExpected", TypeSymbol.Object), Param("actual", TypeSymbol.Object), OptionalMessage()]);
        RegisterAssertion(registry, "Same", [Param("expected", TypeSymbol.Object), Param("actual", TypeSymbol.Object), OptionalMessage()]);
        RegisterAssertion(registry, "NotSame", [Param("notExpected", TypeSymbol.Object), Param("actual", TypeSymbol.Object), OptionalMessage()]);
        RegisterAssertion(registry, "IsNothing", [Param("actual", TypeSymbol.Object), OptionalMessage()]);
        RegisterAssertion(registry, "IsNotNothing", [Param("actual", TypeSymbol.Object), OptionalMessage()]);
        RegisterAssertion(registry, "Empty", [Param("actual", TypeSymbol.Object), OptionalMessage()]);
        RegisterAssertion(registry, "NotEmpty", [Param("actual", TypeSymbol.Object), OptionalMessage()]);
        RegisterAssertion(registry, "Contains", [Param("expectedItem", TypeSymbol.Object), Param("actual", TypeSymbol.Object), OptionalMessage()]);
        RegisterAssertion(registry, "DoesNotContain", [Param("item", TypeSymbol.Object), Param("actual", TypeSymbol.Object), OptionalMessage()]);
        // AlmostEqual is the only assertion typed on Number, taking an explicit tolerance.
        RegisterAssertion(registry, "AlmostEqual", [Param("expected", TypeSymbol.Number), Param("actual", TypeSymbol.Number), Param("tolerance", TypeSymbol.Number), OptionalMessage()]);
        // Throws returns the Exception type, so a script can inspect what was thrown.
        RegisterAssertion(registry, "Throws", [Param("expectedType", TypeSymbol.TypeInfo), Param("callback", TypeSymbol.Object), OptionalMessage()], TypeSymbol.Exception);
        // ThrowsAsync also passes its return type's name as text, since the TaskOf symbol is built
        // here and not a named constant.
        RegisterAssertion(registry, "ThrowsAsync", [Param("expectedType", TypeSymbol.TypeInfo), Param("callback", TypeSymbol.Object), OptionalMessage()], TypeSymbol.TaskOf(TypeSymbol.Exception), "Task(Of Exception)");

        registry.EnsureType(TestType);
        // Name and TempFolder are registered shared and not read-only, so scripts may assign them
        // as well as read them.
        registry.RegisterProperty(
            TestType, "Name", TypeSymbol.String, isReadonly: false, isShared: true);
        registry.RegisterProperty(
            TestType, "TempFolder", TypeSymbol.FileSystemItem,
            isReadonly: false, isShared: true);
        // Log takes Object, so any value can be passed to it.
        registry.RegisterMethod(
            TestType, "Log", [Param("value", TypeSymbol.Object)], TypeSymbol.Void,
            isShared: true);
        registry.RegisterMethod(
            TestType, "Skip", [Param("reason", TypeSymbol.String)], TypeSymbol.Void,
            isShared: true);

    }

    private static void RegisterAssertion(
        BuiltInTypeRegistry registry,
        string name,
        List<ParameterDescriptor> parameters,
        TypeSymbol? returnType = null,
        string? declaredReturnTypeName = null)
    {
        // A null returnType defaults to Void, and every assertion is registered as shared on
        // Assert.
        registry.RegisterMethod(
            AssertType, name, parameters, returnType ?? TypeSymbol.Void,
            isShared: true, declaredReturnTypeName: declaredReturnTypeName);
    }

    private static ParameterDescriptor Param(string name, TypeSymbol type)
    {
        return new ParameterDescriptor { Name = name, Type = type };
    }

    private static ParameterDescriptor OptionalMessage()
    {
        return new ParameterDescriptor
        {
            Name = "message",
            Type = TypeSymbol.String,
            IsOptional = true,
            DefaultValue = "\"\"",
        };
    }

}
