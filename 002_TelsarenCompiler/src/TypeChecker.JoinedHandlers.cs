using System.Collections;
using System.Reflection;

namespace Telsaren.Compiler;

/// <summary>
/// Me inside a handler a class joins with AddHandler: the VM runs a bound handler with the event's
/// source as its receiver (the subscriber is reached with Self), so the checker types Me in such a
/// method as the source's type, as it does for the handlers a host configures.
/// </summary>
public partial class TypeChecker
{
    /// <summary>Per class, the type Me has in each of its methods joined with AddHandler (null when it cannot be told).</summary>
    private readonly Dictionary<string, Dictionary<string, TypeSymbol?>> _joinedHandlerMeTypes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Finds the class's own methods named by <c>AddHandler source.Event, AddressOf Method</c> in
    /// its members and the type of each source, read from the declarations without checking them:
    /// a local declared with a type or with New, a property of the class, or Me. A method joined to
    /// sources of different types has their nearest common type; one that is also called directly,
    /// or whose source's type cannot be read, keeps Me as the class.
    /// </summary>
    private void RegisterJoinedHandlerMeTypes(ClassDeclaration declaration, TypeSymbol classType)
    {
        var methodNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in declaration.Members)
            if (member is SubDeclaration sub) methodNames.Add(sub.Name.Lexeme);
            else if (member is FunctionDeclaration function) methodNames.Add(function.Name.Lexeme);
        if (methodNames.Count == 0) return;

        var joined = new Dictionary<string, TypeSymbol?>(StringComparer.OrdinalIgnoreCase);
        var calledDirectly = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in declaration.Members)
        {
            if (member is PropertyDeclaration or VarDeclaration) continue;
            var locals = new Dictionary<string, TypeSymbol?>(StringComparer.OrdinalIgnoreCase);
            var joins = new List<AddHandlerStatement>();
            var handlerReferences = new HashSet<Expression>(ReferenceEqualityComparer.Instance);
            foreach (var node in Descendants(member))
            {
                switch (node)
                {
                    case VarDeclaration local:
                        var localType = local.TypeName is { } typeName && !local.IsArray ? ResolveTypeName(typeName.Lexeme)
                            : local.Initializer is NewExpression created ? ResolveTypeName(created.FullClassName)
                            : null;
                        locals[local.Name.Lexeme] = locals.ContainsKey(local.Name.Lexeme) ? null : localType;
                        break;
                    case AddHandlerStatement join when join.Handler is AddressOfExpression address:
                        joins.Add(join);
                        handlerReferences.Add(address.Method);
                        break;
                    case VariableExpression variable when methodNames.Contains(variable.Name.Lexeme) && !handlerReferences.Contains(variable):
                        calledDirectly.Add(variable.Name.Lexeme);
                        break;
                    case GetExpression { Object: MeExpression or SelfExpression } get when methodNames.Contains(get.Name.Lexeme) && !handlerReferences.Contains(get):
                        calledDirectly.Add(get.Name.Lexeme);
                        break;
                }
            }
            foreach (var join in joins)
            {
                var method = ((AddressOfExpression)join.Handler).Method switch
                {
                    VariableExpression variable => variable.Name.Lexeme,
                    GetExpression { Object: MeExpression or SelfExpression } get => get.Name.Lexeme,
                    _ => null,
                };
                if (method == null || !methodNames.Contains(method)) continue;
                var sourceType = join.EventSource switch
                {
                    MeExpression or SelfExpression => classType,
                    VariableExpression variable when locals.TryGetValue(variable.Name.Lexeme, out var local) => local,
                    VariableExpression variable => LookupPropertyType(classType, variable.Name.Lexeme),
                    GetExpression { Object: MeExpression or SelfExpression } get => LookupPropertyType(classType, get.Name.Lexeme),
                    _ => null,
                };
                if (sourceType is null || ReferenceEquals(sourceType, TypeSymbol.Unknown)) sourceType = null;
                joined[method] = !joined.TryGetValue(method, out var earlier) ? sourceType
                    : earlier is null || sourceType is null ? null
                    : CommonJoinedSourceType(earlier, sourceType);
            }
        }
        foreach (var name in calledDirectly) joined.Remove(name);
        if (joined.Count > 0) _joinedHandlerMeTypes[classType.Name] = joined;
    }

    /// <summary>Me's type in a method the current class joins with AddHandler, if it can be told.</summary>
    private TypeSymbol? JoinedHandlerMeType(string methodName) =>
        _environment.CurrentClass is { } currentClass
        && _joinedHandlerMeTypes.TryGetValue(currentClass.Name, out var methods)
        && methods.TryGetValue(methodName, out var type)
            ? type
            : null;

    private static TypeSymbol? CommonJoinedSourceType(TypeSymbol first, TypeSymbol second)
    {
        for (var candidate = first; candidate != null; candidate = candidate.Parent)
            for (var other = second; other != null; other = other.Parent)
                if (string.Equals(candidate.Name, other.Name, StringComparison.OrdinalIgnoreCase))
                    return ReferenceEquals(candidate, TypeSymbol.Object) || candidate.Name == "Object" ? null : candidate;
        return null;
    }

    /// <summary>Every syntax node under a member, read through the nodes' public properties.</summary>
    private static IEnumerable<object> Descendants(object root)
    {
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<object>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            if (!seen.Add(node)) continue;
            yield return node;
            foreach (var property in SyntaxProperties(node.GetType()))
            {
                object? value;
                try { value = property.GetValue(node); }
                catch (TargetInvocationException) { continue; }
                Expand(value, pending, 0);
            }
        }
    }

    /// <summary>Queues the nodes a property holds: a node, or those in a list or tuple of them.</summary>
    private static void Expand(object? value, Stack<object> pending, int depth)
    {
        if (value is null || depth > 4 || value is string or Token or TypeSymbol) return;
        if (value is System.Runtime.CompilerServices.ITuple tuple)
        {
            for (var i = 0; i < tuple.Length; i++) Expand(tuple[i], pending, depth + 1);
            return;
        }
        if (value is IEnumerable items)
        {
            foreach (var item in items) Expand(item, pending, depth + 1);
            return;
        }
        var type = value.GetType();
        if (!type.IsValueType && type.Assembly == typeof(AstNode).Assembly) pending.Push(value);
    }

    private static readonly Dictionary<Type, PropertyInfo[]> SyntaxPropertyCache = [];

    private static PropertyInfo[] SyntaxProperties(Type type)
    {
        lock (SyntaxPropertyCache)
        {
            if (!SyntaxPropertyCache.TryGetValue(type, out var properties))
                SyntaxPropertyCache[type] = properties = type
                    .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(property => property.GetIndexParameters().Length == 0
                        && property.PropertyType != typeof(string)
                        && property.PropertyType != typeof(Token)
                        && !typeof(TypeSymbol).IsAssignableFrom(property.PropertyType)
                        && (!property.PropertyType.IsValueType || typeof(System.Runtime.CompilerServices.ITuple).IsAssignableFrom(property.PropertyType)))
                    .ToArray();
            return properties;
        }
    }
}
