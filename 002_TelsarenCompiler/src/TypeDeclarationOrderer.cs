/*
 * Reorders statement lists so that class, interface, module, enum and namespace declarations come
 * after the sibling declarations they depend on, working inward first. Each scope builds a
 * case-insensitive map from declared names to positions. It then collects dependency edges from
 * class superclasses and implemented interfaces, preferring names resolved by the optional
 * type-check result, and runs a depth-first topological sort. Nested member lists are rewritten in
 * place through ReplaceMembersIfReordered. The outer pass only reads their names.
 */
using System.Collections.Immutable;

namespace Telsaren.Compiler;

/// <summary>
/// Orders runtime type declarations so that superclasses and implemented interfaces
/// come before the declarations that depend on them.
/// When several declarations share a name, the first one wins;
/// if a dependency cycle is found, the original order is kept.
/// </summary>
public static class TypeDeclarationOrderer
{
    /// <summary>
    /// The top-level scope has no container name, so the names it declares and looks up stay
    /// unqualified.
    /// </summary>
    public static List<Statement> Order(List<Statement> statements, TypeCheckResult? typeCheckResult = null) =>
        OrderScope(statements, null, typeCheckResult);

    private static List<Statement> OrderScope(List<Statement> statements, string? currentContainerName, TypeCheckResult? typeCheckResult)
    {
        // Nested modules and namespaces are sorted before this scope's own pass. This scope only
        // reads their member names and dependencies, which the inner reorder leaves unchanged.
        foreach (Statement statement in statements)
        {
            switch (statement)
            {
                case ModuleDeclaration module:
                {
                    var moduleName = QualifyName(module.Name.Lexeme, currentContainerName);
                    ReplaceMembersIfReordered(module.Members, OrderScope(module.Members, moduleName, typeCheckResult));
                    break;
                }
                case NamespaceDeclaration @namespace:
                {
                    var namespaceName = QualifyName(@namespace.FullPath, currentContainerName);
                    ReplaceMembersIfReordered(@namespace.Members, OrderScope(@namespace.Members, namespaceName, typeCheckResult));
                    break;
                }
            }
        }

        // Nested declarations are ordered separately above; only the direct scope's type
        // declarations participate in this pass.
        var typeDeclarations = statements.Where(IsRuntimeTypeDeclaration).ToList();
        // Returning the same list instance signals "unchanged" to ReplaceMembersIfReordered, which
        // compares by reference.
        if (typeDeclarations.Count == 0) return statements;

        var declarationIndex = BuildDeclarationIndex(typeDeclarations, currentContainerName);
        // A SortedSet removes duplicate edges and visits dependencies in ascending index order.
        // When nothing else constrains them, earlier declarations therefore come out first, and
        // the output is deterministic.
        var dependencies = Enumerable.Range(0, typeDeclarations.Count)
            .Select(_ => new SortedSet<int>())
            .ToArray();

        for (var index = 0; index < typeDeclarations.Count; index++)
        {
            foreach (var typeName in EnumerateDependencyNames(typeDeclarations[index], currentContainerName, typeCheckResult))
            {
                // Self-edges are skipped because a container maps all its members' names to its
                // own index. For example, in module M holding A and B inheriting A, B's dependency
                // "M.A" points back at M and must not count as a cycle.
                if (declarationIndex.TryGetValue(typeName, out var reachableIndex) && reachableIndex != index)
                {
                    dependencies[index].Add(reachableIndex);
                }
            }
        }

        // Maps each type declaration back to its slot in typeDeclarations, so the main loop can
        // tell which statements to route through Visit.
        var indexByDeclaration = typeDeclarations
            .Select((declaration, index) => (declaration, index))
            .ToDictionary(pair => pair.declaration, pair => pair.index);
        var visitStates = new VisitState[typeDeclarations.Count];
        var ordered = new List<Statement>(statements.Count);
        var cycleDetected = false;

        // This is a three-state depth-first search. Visiting marks the current path, and meeting
        // such a node again means a cycle. A declaration is appended only after all its
        // dependencies, which gives post-order placement.
        void Visit(int index)
        {
            if (visitStates[index] == VisitState.Visited) return;
            if (visitStates[index] == VisitState.Visiting)
            {
                cycleDetected = true;
                return;
            }

            visitStates[index] = VisitState.Visiting;
            foreach (var dependency in dependencies[index])
            {
                Visit(dependency);
                // Unwinds at once after a cycle, because the partly built list is thrown away.
                if (cycleDetected) return;
            }

            visitStates[index] = VisitState.Visited;
            ordered.Add(typeDeclarations[index]);
        }

        // Trace: [B inherits A, print, A]. Visit(B) first visits A and appends it, then appends B.
        // Next comes print. A is already Visited and is skipped. The result is [A, B, print].
        foreach (var statement in statements)
        {
            if (indexByDeclaration.TryGetValue(statement, out var typeIndex)) Visit(typeIndex);
            else ordered.Add(statement);
            // On a cycle the original list comes back untouched, so the enclosing container keeps
            // its members as written.
            if (cycleDetected) return statements;
        }

        return ordered;
    }

    private static void ReplaceMembersIfReordered(List<Statement> members, List<Statement> ordered)
    {
        // Without this check, Clear would empty the very list AddRange is about to copy from.
        if (ReferenceEquals(members, ordered)) return;
        members.Clear();
        members.AddRange(ordered);
    }

    /// <summary>
    /// Modules and namespaces count here so they move as whole units when a sibling needs a type
    /// declared inside them.
    /// </summary>
    private static bool IsRuntimeTypeDeclaration(Statement statement) => statement is
        ClassDeclaration or InterfaceDeclaration or ModuleDeclaration or EnumDeclaration or NamespaceDeclaration;

    private static Dictionary<string, int> BuildDeclarationIndex(IReadOnlyList<Statement> declarations, string? currentContainerName)
    {
        // The case-insensitive comparer lets a reference match a declaration whatever its letter
        // case.
        var declarationIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < declarations.Count; index++)
        {
            // At this level both the qualified and the short name are registered. Nested members
            // add only qualified names, all mapped to their container's index. With no container,
            // module M holding class A yields "M" and "M.A".
            foreach (var name in EnumerateDeclaredTypeNames(declarations[index], currentContainerName, true))
                declarationIndex.TryAdd(name, index);
        }

        return declarationIndex;
    }

    private static IEnumerable<string> EnumerateDeclaredTypeNames(Statement statement, string? currentContainerName, bool includeShortName)
    {
        switch (statement)
        {
            case ClassDeclaration classDeclaration:
                foreach (var name in EnumerateScopedNames(classDeclaration.Name.Lexeme, currentContainerName, includeShortName))
                    yield return name;
                yield break;
            case InterfaceDeclaration interfaceDeclaration:
                foreach (var name in EnumerateScopedNames(interfaceDeclaration.Name.Lexeme, currentContainerName, includeShortName))
                    yield return name;
                yield break;
            case EnumDeclaration enumDeclaration:
                foreach (var name in EnumerateScopedNames(enumDeclaration.Name.Lexeme, currentContainerName, includeShortName))
                    yield return name;
                yield break;
            case ModuleDeclaration module:
            {
                // The module's own name is registered alongside its members, which are qualified
                // with the module name.
                var moduleName = QualifyName(module.Name.Lexeme, currentContainerName);
                foreach (var name in EnumerateScopedNames(module.Name.Lexeme, currentContainerName, includeShortName))
                    yield return name;
                foreach (var member in module.Members)
                {
                    foreach (var name in EnumerateDeclaredTypeNames(member, moduleName, false))
                        yield return name;
                }
                yield break;
            }
            case NamespaceDeclaration namespaceDeclaration:
            {
                // A namespace contributes no name of its own, only its members' qualified names.
                var namespaceName = QualifyName(namespaceDeclaration.FullPath, currentContainerName);
                foreach (var member in namespaceDeclaration.Members)
                {
                    foreach (var name in EnumerateDeclaredTypeNames(member, namespaceName, false))
                        yield return name;
                }
                yield break;
            }
        }
    }

    private static IEnumerable<string> EnumerateDependencyNames(Statement statement, string? currentContainerName, TypeCheckResult? typeCheckResult)
    {
        switch (statement)
        {
            case ClassDeclaration @class:
            {
                if (@class.SuperClass != null)
                {
                    // A resolved superclass name is used as written with no container prefix.
                    // Otherwise the raw lexeme is tried both qualified by the current container
                    // and bare.
                    var resolvedName = typeCheckResult?.ResolvedSuperclassNames.GetValueOrDefault(@class);
                    foreach (var name in EnumerateDependencyCandidates(resolvedName ?? @class.SuperClass.Value.Lexeme, resolvedName == null ? currentContainerName : null))
                        yield return name;
                }

                IReadOnlyList<string>? resolvedInterfaces = null;
                // Resolved interface names are matched to the written interfaces by position.
                // Missing or out-of-range entries fall back to the lexeme.
                typeCheckResult?.ResolvedImplementedInterfaces.TryGetValue(@class, out resolvedInterfaces);
                if (@class.Interfaces != null)
                {
                    for (var index = 0; index < @class.Interfaces.Count; index++)
                    {
                        var resolvedName = resolvedInterfaces != null && index < resolvedInterfaces.Count
                            ? resolvedInterfaces[index]
                            : null;
                        foreach (var name in EnumerateDependencyCandidates(resolvedName ?? @class.Interfaces[index].Lexeme, resolvedName == null ? currentContainerName : null))
                            yield return name;
                    }
                }
                yield break;
            }
            case ModuleDeclaration module:
            {
                var moduleName = QualifyName(module.Name.Lexeme, currentContainerName);
                // A module's dependencies are the union of its members' dependencies, so the whole
                // module is placed after anything its classes need.
                foreach (var member in module.Members)
                {
                    foreach (var name in EnumerateDependencyNames(member, moduleName, typeCheckResult))
                        yield return name;
                }
                yield break;
            }
            case NamespaceDeclaration namespaceDeclaration:
            {
                var namespaceName = QualifyName(namespaceDeclaration.FullPath, currentContainerName);
                foreach (var member in namespaceDeclaration.Members)
                {
                    foreach (var name in EnumerateDependencyNames(member, namespaceName, typeCheckResult))
                        yield return name;
                }
                yield break;
            }
        }
    }

    private static IEnumerable<string> EnumerateDependencyCandidates(string typeName, string? currentContainerName)
    {
        var erasedName = EraseConstructedTypeName(typeName);
        // Example: "Shape(Of T)" inside container "Geo" yields "Geo.Shape" and then "Shape". Every
        // candidate found in the index adds an edge. Dotted names are never prefixed.
        if (currentContainerName != null && !erasedName.Contains('.')) yield return currentContainerName + "." + erasedName;
        yield return erasedName;
    }

    private static IEnumerable<string> EnumerateScopedNames(string shortName, string? currentContainerName, bool includeShortName)
    {
        // With includeShortName false inside a container, only the qualified form is produced. At
        // the top level the short name is always produced.
        if (currentContainerName != null) yield return currentContainerName + "." + shortName;
        if (currentContainerName == null || includeShortName) yield return shortName;
    }

    private static string EraseConstructedTypeName(string typeName)
    {
        // Everything from "(Of " onward is cut, ignoring case, so "List(Of Integer)" becomes
        // "List" and matches the generic declaration's name.
        var constructedTypeMarker = typeName.IndexOf("(Of ", StringComparison.OrdinalIgnoreCase);
        return constructedTypeMarker >= 0 ? typeName[..constructedTypeMarker] : typeName;
    }

    private static string QualifyName(string name, string? currentContainerName) =>
        currentContainerName == null ? name : currentContainerName + "." + name;

    /// <summary>
    /// NotVisited comes first so that a freshly allocated VisitState array starts every declaration
    /// as unvisited.
    /// </summary>
    private enum VisitState
    {
        NotVisited,
        Visiting,
        Visited,
    }
}
