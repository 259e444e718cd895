/*
 * Finds test methods in a parsed, type-checked program and builds a manifest that describes them.
 * Discover first collects every class reachable through namespaces and modules, each with a dotted
 * canonical name. It keeps only classes whose file maps to a test-scope source and whose registry
 * ancestry reaches TestCase. It then validates each class and every Sub or Function whose name
 * starts with "Test". Valid Subs become descriptors with a hashed ID and SetUp/TearDown resolved
 * through declared ancestors, while invalid classes or methods become diagnostics and are skipped.
 */
using System.Security.Cryptography;
using System.Text;
using Telsaren.Compiler;

namespace Telsaren.Testing;

/// <summary>
/// Discovers TestCase methods from one type-checked AST.
/// </summary>
/// <remarks>
/// Stable IDs intentionally exclude source file, line, and column. A test ID therefore identifies a
/// class/method semantically and survives source movement; any rename or signature change
/// deliberately creates a new ID. Solution, project, source, class, and canonical method
/// signature are hashed together. Discovery returns results sorted by class and method name.
/// </remarks>
public static class TestDiscoverer
{
    /// <summary>
    /// Class-level rejections use this code; once a class is rejected, none of its members are
    /// examined, so it never also yields method diagnostics.
    /// </summary>
    public const string InvalidClassDiagnosticCode = "OBJOTEST001";

    public const string InvalidMethodDiagnosticCode = "OBJOTEST002";

    public static TestDiscoveryResult Discover(
        IReadOnlyList<Statement> statements,
        TypeCheckResult typeCheckResult,
        TestDiscoveryContext context)
    {
        ArgumentNullException.ThrowIfNull(statements);
        ArgumentNullException.ThrowIfNull(typeCheckResult);
        ArgumentNullException.ThrowIfNull(context);

        var classes = new List<ClassEntry>();
        CollectClasses(statements, null, classes);
        // ToDictionary throws on duplicate keys, and the comparer ignores case, so two classes
        // named "A.Foo" and "A.FOO" make Discover throw here.
        var declarationsByName = classes.ToDictionary(
            static declaration => declaration.CanonicalName,
            StringComparer.OrdinalIgnoreCase);

        var diagnostics = new List<TestDiscoveryDiagnostic>();
        var tests = new List<TestDescriptor>();

        foreach (var entry in classes)
        {
            // The source lookup runs first because its out value is needed later. A class with no
            // matching source, a non-test scope or no TestCase ancestor is dropped without any
            // diagnostic.
            if (!TryGetSource(context, entry.Declaration.Location.File, out var source) ||
                source.BuildScope != TestSourceScope.Test ||
                !InheritsTestCase(typeCheckResult, entry.CanonicalName))
            {
                continue;
            }

            // All problems are joined into one message; an abstract generic class reads "Test
            // class 'X' is abstract and is generic."
            var problems = GetClassProblems(entry.Declaration);
            if (problems.Count > 0)
            {
                diagnostics.Add(new TestDiscoveryDiagnostic(
                    InvalidClassDiagnosticCode,
                    $"Test class '{entry.CanonicalName}' {string.Join(" and ", problems)}. " +
                    "A test class must be concrete, non-generic, and constructible by a public parameterless constructor.",
                    entry.Declaration.Name.Location,
                    entry.Declaration.Name.Lexeme.Length));
                continue;
            }

            // Lifecycle methods are resolved once per class, and every test descriptor in that
            // class shares the same SetUp and TearDown.
            var setUp = ResolveLifecycle(entry, "SetUp", declarationsByName, typeCheckResult);
            var tearDown = ResolveLifecycle(entry, "TearDown", declarationsByName, typeCheckResult);

            foreach (var member in entry.Declaration.Members)
            {
                // Only Sub and Function members carry a name here; any other member kind yields
                // null and is ignored below.
                var memberName = (member as SubDeclaration)?.Name.Lexeme
                    ?? (member as FunctionDeclaration)?.Name.Lexeme;
                // The prefix match ignores case, so "testAdd", "TESTX" and even "Testing" are all
                // treated as tests.
                if (memberName is null || !memberName.StartsWith("Test", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A Function whose name starts with "Test" always fails this check, because only
                // Subs can be tests.
                if (member is not SubDeclaration method || !IsValidTestMethod(method))
                {
                    // The diagnostic points at the member's name token when there is one,
                    // otherwise at the member itself.
                    var location = (member as SubDeclaration)?.Name.Location
                        ?? (member as FunctionDeclaration)?.Name.Location
                        ?? member.Location;
                    diagnostics.Add(new TestDiscoveryDiagnostic(
                        InvalidMethodDiagnosticCode,
                        $"'{entry.CanonicalName}.{memberName}' looks like a test but has an invalid signature. " +
                        $"Use 'Public Sub {memberName}()' or 'Public Async Sub {memberName}()'; test methods must be instance, parameterless, non-generic, and non-abstract.",
                        location,
                        memberName.Length));
                    continue;
                }

                // The signature and CreateStableId both uppercase the name, so renaming "TestAdd"
                // to "testadd" keeps the same ID.
                var canonicalSignature = CanonicalSignature(method);
                var id = CreateStableId(
                    context.SolutionId,
                    context.ProjectId,
                    source.SourceId,
                    entry.CanonicalName,
                    canonicalSignature);
                var fullyQualifiedName = entry.CanonicalName + "." + method.Name.Lexeme;
                tests.Add(new TestDescriptor(
                    StableId: id,
                    FullyQualifiedName: fullyQualifiedName,
                    DisplayName: fullyQualifiedName,
                    SolutionId: context.SolutionId,
                    ProjectId: context.ProjectId,
                    SourceId: source.SourceId,
                    SourceKey: source.SourceKey,
                    SourcePath: source.DisplayPath,
                    SourceScope: source.BuildScope,
                    Line: method.Name.Location.Line,
                    Column: method.Name.Location.Column,
                    ClassLine: entry.Declaration.Name.Location.Line,
                    ClassColumn: entry.Declaration.Name.Location.Column,
                    DeclaringClassCanonicalName: entry.CanonicalName,
                    MethodName: method.Name.Lexeme,
                    CanonicalMethodSignature: canonicalSignature,
                    CallableIdentity: method.Name.Lexeme + "/",
                    IsAsync: method.IsAsync,
                    SetUp: setUp,
                    TearDown: tearDown));
            }
        }

        tests.Sort(CompareTests);
        // Manifest metadata is copied from the context; only the sorted test list is computed by
        // this method.
        return new TestDiscoveryResult(new TestManifest(
            1,
            1,
            context.SolutionId,
            context.SolutionName,
            context.ProjectId,
            context.ProjectName,
            context.ProjectType,
            context.ProjectOrder,
            context.SourceSnapshotDigest,
            null,
            tests), diagnostics);
    }

    public static string CreateStableId(
        string solutionId,
        string projectId,
        string sourceId,
        string canonicalClassName,
        string canonicalMethodSignature)
    {
        // Fields are joined with a newline after the fixed "test-id-v1" prefix, giving six lines.
        // Each field is trimmed and uppercased first, so " proj " and "PROJ" hash identically.
        const char separator = (char)10;
        var material = string.Join(separator,
            "test-id-v1",
            solutionId.Trim().ToUpperInvariant(),
            projectId.Trim().ToUpperInvariant(),
            sourceId.Trim().ToUpperInvariant(),
            canonicalClassName.Trim().ToUpperInvariant(),
            canonicalMethodSignature.Trim().ToUpperInvariant());
        // SHA-256 yields 32 bytes, so every ID is 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Names are compared ignoring case first, so "beta" sorts before "Gamma" even though ordinal
    /// order would put 'G' first. Ordinal comparison only breaks ties, placing "Foo" before "foo".
    /// </summary>
    private static int CompareTests(TestDescriptor left, TestDescriptor right)
    {
        var comparison = StringComparer.OrdinalIgnoreCase.Compare(
            left.DeclaringClassCanonicalName, right.DeclaringClassCanonicalName);
        if (comparison != 0)
        {
            return comparison;
        }
        comparison = StringComparer.Ordinal.Compare(
            left.DeclaringClassCanonicalName, right.DeclaringClassCanonicalName);
        if (comparison != 0)
        {
            return comparison;
        }
        comparison = StringComparer.OrdinalIgnoreCase.Compare(left.MethodName, right.MethodName);
        return comparison == 0
            ? StringComparer.Ordinal.Compare(left.MethodName, right.MethodName)
            : comparison;
    }

    /// <summary>
    /// A null TypeParameters counts as non-generic. IsAsync is not checked, so both plain and Async
    /// Subs pass.
    /// </summary>
    private static bool IsValidTestMethod(SubDeclaration declaration)
    {
        return declaration.Access == AccessModifier.Public &&
               !declaration.IsShared &&
               declaration.Parameters.Count == 0 &&
               declaration.TypeParameters is not { Count: > 0 } &&
               !declaration.IsAbstract;
    }

    private static List<string> GetClassProblems(ClassDeclaration declaration)
    {
        var problems = new List<string>();
        if (declaration.IsAbstract)
        {
            problems.Add("is abstract");
        }
        if (declaration.TypeParameters is { Count: > 0 })
        {
            problems.Add("is generic");
        }

        // A class that declares no constructors passes. Once any constructor is declared, at least
        // one must be public and parameterless.
        var constructors = declaration.Members.OfType<ConstructorDeclaration>().ToList();
        if (constructors.Count > 0 && !constructors.Any(static constructor =>
                constructor.Access == AccessModifier.Public && constructor.Parameters.Count == 0))
        {
            problems.Add("has no public parameterless constructor");
        }
        return problems;
    }

    /// <summary>
    /// The walk starts at the parent, so a class that is itself named TestCase does not match.
    /// Ancestors are matched by Name alone, ignoring case. A class missing from the registry counts
    /// as not inheriting.
    /// </summary>
    private static bool InheritsTestCase(TypeCheckResult typeCheckResult, string className)
    {
        if (!typeCheckResult.ClassRegistry.TryGetValue(className, out var symbol))
        {
            return false;
        }
        for (var parent = symbol.Parent; parent is not null; parent = parent.Parent)
        {
            if (parent.Name.Equals("TestCase", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The search starts at the test class itself and takes the first instance, parameterless Sub
    /// whose name matches ignoring case; access is not checked. It climbs to the parent only while
    /// that parent's declaration was collected in this discovery run.
    /// </summary>
    private static TestLifecycleDescriptor ResolveLifecycle(
        ClassEntry entry,
        string name,
        IReadOnlyDictionary<string, ClassEntry> declarationsByName,
        TypeCheckResult typeCheckResult)
    {
        ClassEntry? current = entry;
        while (current is not null)
        {
            var method = current.Declaration.Members
                .OfType<SubDeclaration>()
                .FirstOrDefault(candidate =>
                    candidate.Name.Lexeme.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                    !candidate.IsShared &&
                    candidate.Parameters.Count == 0);
            if (method is not null)
            {
                // The identity keeps the declared casing plus "/", the same shape as a test's
                // CallableIdentity, and records which class declared the method.
                return new TestLifecycleDescriptor(
                    method.Name.Lexeme + "/",
                    method.IsAsync,
                    current.CanonicalName);
            }

            // The parent symbol's Name is used as the lookup key into declarationsByName, whose
            // keys are canonical names. A parent whose lookup fails ends the walk.
            current = typeCheckResult.ClassRegistry.TryGetValue(current.CanonicalName, out var symbol) &&
                      symbol.Parent is not null &&
                      declarationsByName.TryGetValue(symbol.Parent.Name, out var parent)
                ? parent
                : null;
        }

        // When nothing is found, the descriptor names the base: "SetUp/", not async, declared by
        // "TestCase".
        return new TestLifecycleDescriptor(name + "/", false, "TestCase");
    }

    private static bool TryGetSource(
        TestDiscoveryContext context,
        string file,
        out TestDiscoverySource source)
    {
        // The full file key is tried first, then the bare file name without extension. For
        // example, "tests/Math.telsaren" falls back to "Math".
        if (context.SourcesByKey.TryGetValue(file, out source!))
        {
            return true;
        }
        var stem = Path.GetFileNameWithoutExtension(file);
        return context.SourcesByKey.TryGetValue(stem, out source!);
    }

    private static string CanonicalSignature(SubDeclaration declaration)
    {
        // Parameters are always "()" because only parameterless Subs reach this point; "TestAdd"
        // becomes "sub TESTADD()".
        return "sub " + declaration.Name.Lexeme.ToUpperInvariant() + "()";
    }

    /// <summary>
    /// Only namespaces and modules are descended into, and their names prefix the class name. A
    /// class C in module M inside namespace App.Tests becomes "App.Tests.M.C". Classes declared
    /// inside other classes are not collected.
    /// </summary>
    private static void CollectClasses(
        IEnumerable<Statement> statements,
        string? containingName,
        ICollection<ClassEntry> result)
    {
        foreach (var statement in statements)
        {
            switch (statement)
            {
                case ClassDeclaration declaration:
                    result.Add(new ClassEntry(
                        declaration,
                        containingName is null
                            ? declaration.Name.Lexeme
                            : containingName + "." + declaration.Name.Lexeme));
                    break;
                case NamespaceDeclaration nested:
                    CollectClasses(nested.Members,
                        containingName is null ? nested.FullPath : containingName + "." + nested.FullPath,
                        result);
                    break;
                case ModuleDeclaration module:
                    CollectClasses(module.Members,
                        containingName is null ? module.Name.Lexeme : containingName + "." + module.Name.Lexeme,
                        result);
                    break;
            }
        }
    }

    /// <summary>
    /// The canonical name built by CollectClasses is the key used for both ClassRegistry lookups
    /// and declarationsByName.
    /// </summary>
    private sealed record ClassEntry(ClassDeclaration Declaration, string CanonicalName);
}
