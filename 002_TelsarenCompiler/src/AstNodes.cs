/*
 * Defines the syntax tree: an abstract base that records a source span, declaration and statement
 * nodes, and expression nodes. Each concrete node stores its constructor arguments in get-only
 * properties. Its Accept method calls the one visitor method that matches its type, so a pass over
 * the tree handles each node kind through IStatementVisitor<T> or IExpressionVisitor<T> without
 * type tests. Lists passed to constructors are stored by reference, so the caller and the node
 * share them. A few nodes also have settable properties that stay at their defaults until code
 * assigns them after construction.
 */
namespace Telsaren.Compiler;

// === BASE TYPES ===

public abstract class AstNode
{
    /// <summary>
    /// Location and EndLocation read through Span rather than keeping copies, so they follow any
    /// later replacement of Span.
    /// </summary>
    public SourceLocation Location => Span.Start;
    public SourceLocation EndLocation => Span.End;
    /// <summary>
    /// The setter is internal, so only code in this assembly can replace the span after
    /// construction, for example to cover a node's full extent once parsing has reached its end.
    /// </summary>
    public SourceSpan Span { get; internal set; }
    public int StartOffset => Span.StartOffset;
    public int EndOffset => Span.EndOffset;

    /// <summary>
    /// The starting span has the given location as both start and end, and -1 for both offset
    /// arguments, until Span is reassigned.
    /// </summary>
    protected AstNode(SourceLocation location)
    {
        Span = new SourceSpan(location, location, -1, -1);
    }
}


// === STATEMENTS ===

public class ClassDeclaration : Statement
{
    /// <summary>
    /// Name is required, while SuperClass, Interfaces, TypeParameters and Deprecation are nullable.
    /// The last three default to null in the constructor, so consumers must check them before use.
    /// </summary>
    public Token Name { get; }
    public Token? SuperClass { get; }
    public List<Statement> Members { get; }
    public AccessModifier Access { get; }
    public bool IsAbstract { get; }
    public List<Token>? Interfaces { get; }
    public List<GenericTypeParameter>? TypeParameters { get; }
    public DeprecationInfo? Deprecation { get; }

    public ClassDeclaration(
        Token name,
        Token? superClass,
        List<Statement> members,
        AccessModifier access,
        bool isAbstract,
        SourceLocation location,
        List<Token>? interfaces = null,
        List<GenericTypeParameter>? typeParameters = null,
        DeprecationInfo? deprecation = null)
        : base(location)
    {
        Name = name;
        SuperClass = superClass;
        // Members keeps the caller's list rather than a copy, so later additions to that list
        // appear in this node.
        Members = members;
        Access = access;
        IsAbstract = isAbstract;
        Interfaces = interfaces;
        TypeParameters = typeParameters;
        Deprecation = deprecation;
    }

    /// <summary>
    /// Returns whatever the visitor's VisitClassDeclaration returns, unchanged; every other Accept
    /// in this file follows the same pattern with its own visitor method.
    /// </summary>
    public override T Accept<T>(IStatementVisitor<T> visitor) =>
        visitor.VisitClassDeclaration(this);
}

/// <summary>
/// Unlike VarDeclaration, a constant requires an Access value in its constructor. Its Initializer
/// is non-nullable, while TypeName may be null.
/// </summary>
public class ConstDeclaration : Statement
{
    public Token Name { get; }
    public Token? TypeName { get; }
    public Expression Initializer { get; }
    public AccessModifier Access { get; }
    public DeprecationInfo? Deprecation { get; }

    public ConstDeclaration(Token name, Token? typeName, Expression initializer, AccessModifier access, SourceLocation location, DeprecationInfo? deprecation = null)
        : base(location)
    {
        Name = name;
        TypeName = typeName;
        Initializer = initializer;
        Access = access;
        Deprecation = deprecation;
    }

    public override T Accept<T>(IStatementVisitor<T> visitor) =>
        visitor.VisitConstDeclaration(this);
}

/// <summary>
/// Has no name token; only parameters, body, access and optional deprecation identify it.
/// </summary>
public class ConstructorDeclaration : Statement
{
    public List<Parameter> Parameters { get; }
    public List<Statement> Body { get; }
    public AccessModifier Access { get; }
    public DeprecationInfo? Deprecation { get; }

    public ConstructorDeclaration(List<Parameter> parameters, List<Statement> body, AccessModifier access, SourceLocation location, DeprecationInfo? deprecation = null)
        : base(location)
    {
        Parameters = parameters;
        Body = body;
        Access = access;
        Deprecation = deprecation;
    }

    public override T Accept<T>(IStatementVisitor<T> visitor) =>
        visitor.VisitConstructorDeclaration(this);
}

/// <summary>
/// Takes no parameters; it carries only a body, access and optional deprecation.
/// </summary>
public class DestructorDeclaration : Statement
{
    public List<Statement> Body { get; }
    public AccessModifier Access { get; }
    public DeprecationInfo? Deprecation { get; }

    public DestructorDeclaration(List<Statement> body, AccessModifier access, SourceLocation location, DeprecationInfo? deprecation = null)
        : base(location)
    {
        Body = body;
        Access = access;
        Deprecation = deprecation;
    }

    public override T Accept<T>(IStatementVisitor<T> visitor) =>
        visitor.VisitDestructorDeclaration(this);
}

public class EnumDeclaration : Statement
{
    public Token Name { get; }
    /// <summary>
    /// Each member pairs a name token with an optional value expression; Value is null where no
    /// expression was given.
    /// </summary>
    public List<(Token Name, Expression? Value)> Members { get; }
    public AccessModifier Access { get; }
    public DeprecationInfo? Deprecation { get; }

    /// <summary>
    /// The parameter uses unnamed tuples, yet it can be assigned to the named-element property
    /// because tuple element names are not part of the type.
    /// </summary>
    public EnumDeclaration(Token name, List<(Token, Expression?)> members, AccessModifier access, SourceLocation location, DeprecationInfo? deprecation = null)
        : base(location)
    {
        Name = name;
        Members = members;
        Access = access;
        Deprecation = deprecation;
    }

    public override T Accept<T>(IStatementVisitor<T> visitor) =>
        visitor.VisitEnumDeclaration(this);
}

/// <summary>
/// Declares a signature with no body and no access modifier. In the constructor, location comes
/// before the optional returnType, isArrayReturn and deprecation.
/// </summary>
public class EventDeclaration : Statement
{
    public Token Name { get; }
    public List<Parameter> Parameters { get; }
    public Token? ReturnType { get; }
    public bool IsArrayReturn { get; }
    public DeprecationInfo? Deprecation { get; }

    public EventDeclaration(Token name, List<Parameter> parameters, SourceLocation location, Token? returnType = null, bool isArrayReturn = false, DeprecationInfo? deprecation = null) : base(location)
    {
        Name = name;
        Parameters = parameters;
        ReturnType = returnType;
        IsArrayReturn = isArrayReturn;
        Deprecation = deprecation;
    }

    public override T Accept<T>(IStatementVisitor<T> visitor) =>
        visitor.VisitEventDeclaration(this);
}

/// <summary>
/// Unlike EventDeclaration it has a Body and IsAsync, but it has neither Access nor Deprecation.
/// </summary>
public class EventHandlerDeclaration : Statement
{
    public Token Name { get; }
    public List<Parameter> Parameters { get; }
    public List<Statement> Body { get; }
    public Token? ReturnType { get; }
    public bool IsAsync { get; }
    public bool IsArrayReturn { get; }

    public EventHandlerDeclaration(Token name, List<Parameter> parameters, List<Statement> body, SourceLocation location, Token? returnType = null, bool isAsync = false, bool isArrayReturn = false)
        : base(location)
    {
        Name = name;
        Parameters = parameters;
        Body = body;
        ReturnType = returnType;
        IsAsync = isAsync;
        IsArrayReturn = isArrayReturn;
    }

    public override T Accept<T>(IStatementVisitor<T> visitor) =>
        visitor.VisitEventHandlerDeclaration(this);
}

/// <summary>
/// ReturnType may be null. IsArrayReturn is a separate flag, so an array return is marked by the
/// flag and not by the return type token.
/// </summary>
public class FunctionDeclaration : Statement
{
    public Token Name { get; }
    public List<Parameter> Parameters { get; }
    public Token? ReturnType { get; }
    public List<Statement> Body { get; }
    public AccessModifier Access { get; }
    public bool IsShared { get; }
    public bool IsAbstract { get; }
    public bool IsOverride { get; }
    public bool IsAsync { get; }
    public bool IsArrayReturn { get; }
    public List<GenericTypeParameter>? TypeParameters { get; }
    public DeprecationInfo? Deprecation { get; }

    /// <summary>
    /// The optional parameters do not follow the property order: typeParameters comes before
    /// isAsync. Callers that pass them by position must follow this parameter list.
    /// </summary>
    public FunctionDeclaration(
        Token name, List<Parameter> parameters,
        Token? returnType, List<Statement> body,
        AccessModifier access, bool isShared,
        SourceLocation location,
        bool isAbstract = false,
        bool isOverride = false,
        List<GenericTypeParameter>? typeParameters = null,
        bool isAsync = false,
        bool isArrayReturn = false,
        DeprecationInfo? deprecation = null)
        : base(location)
    {
        Name = name;
        Parameters = parameters;
        ReturnType = returnType;
        Body = body;
        Access = access;
        IsShared = isShared;
        IsAbstract = isAbstract;
        IsOverride = isOverride;
        IsAsync = isAsync;
        IsArrayReturn = isArrayReturn;
        // The type parameter list is stored as given, and no check is made that its names are
        // distinct.
        TypeParameters = typeParameters;
        Deprecation = deprecation;
    }

    public override T Accept<T>(IStatementVisitor<T> visitor) =>
        visitor.VisitFunctionDeclaration(this);
}

public class InterfaceDeclaration : Statement
{
    public Token Name { get; }
    /// <summary>
    /// Methods is typed as a list of Statement, so the node itself does not restrict which
    /// declaration kinds it holds.
    /// </summary>
    public List<Statement> Methods { get; }
    public AccessModifier Access { get; }
    public List<GenericTypeParameter>? TypeParameters { get; }
    public DeprecationInfo? Deprecation { get; }

    public InterfaceDeclaration(Token name, List<Statement> methods, AccessModifier access, SourceLocation location, List<GenericTypeParameter>? typeParameters = null, DeprecationInfo? deprecation = null)
        : base(location)
    {
        Name = name;
        Methods = methods;
        Access = access;
        TypeParameters = typeParameters;
        Deprecation = deprecation;
    }

    public override T Accept<T>(IStatementVisitor<T> visitor) =>
        visitor.VisitInterfaceDeclaration(this);
}

/// <summary>
/// Has the same shape as a class body without a superclass, interfaces, type parameters or abstract
/// flag.
/// </summary>
public class ModuleDeclaration : Statement
{
    public Token Name { get; }
    public List<Statement> Members { get; }
    public AccessModifier Access { get; }
    public DeprecationInfo? Deprecation { get; }

    public ModuleDeclaration(Token name, List<Statement> members, AccessModifier access, SourceLocation location, DeprecationInfo? deprecation = null)
        : base(location)
    {
        Name = name;
        Members = members;
        Access = access;
        Deprecation = deprecation;
    }

    public override T Accept<T>(IStatementVisitor<T> visitor) =>
        visitor.VisitModuleDeclaration(this);
}

public class NamespaceDeclaration : Statement
{
    public List<Token> Path { get; }
    public string FullPath { get; }
    public List<Statement> Members { get; }

    public NamespaceDeclaration(List<Token> path, List<Statement> members, SourceLocation location)
        : base(location)
    {
        Path = path;
        // FullPath is computed once here by joining the lexemes with '.'; for example, tokens A, B
        // and C give "A.B.C". Later edits to the shared Path list do not update it.
        FullPath = string.Join(".", path.Select(t => t.Lexeme));
        Members = members;
    }

    public override T Accept<T>(IStatementVisitor<T> visitor) =>
        visitor.VisitNamespaceDeclaration(this);
}

/// <summary>
/// Is not an AstNode: it has no location and no Accept, so visitors reach it only through the
/// declaration that owns it.
/// </summary>
public class Parameter
{
    public Token Name { get; }
    public Token? TypeName { get; }
    public Expression? DefaultValue { get; }
    public bool IsByRef { get; }
    public bool IsOptional { get; }
    public bool IsParamArray { get; }
    public bool IsExtends { get; }
    public bool IsArray { get; }
    public bool IsAssigns { get; }

    /// <summary>
    /// Only the name, type, default value and by-ref flag are required, and the other five flags
    /// default to false. The constructor does not reject any combination of flags.
    /// </summary>
    public Parameter(Token name, Token? typeName, Expression? defaultValue, bool isByRef, bool isOptional = false, bool isParamArray = false, bool isExtends = false, bool isArray = false, bool isAssigns = false)
    {
        Name = name;
        TypeName = typeName;
        DefaultValue = defaultValue;
        IsByRef = isByRef;
        IsOptional = isOptional;
        IsParamArray = isParamArray;
        IsExtends = isExtends;
        IsArray = isArray;
        IsAssigns = isAssigns;
    }
}

public class PropertyDeclaration : Statement
{
    public Token Name { get; }
    /// <summary>
    /// TypeName is non-nullable here, unlike the optional type tokens on constants, variables and
    /// parameters.
    /// </summary>
    public Token TypeName { get; }
    public bool IsReadonly { get; }
    public AccessModifier Access { get; }
    public bool IsShared { get; }
    public bool IsArray { get; }
    public Expression? Initializer { get; }
    /// <summary>
    /// IsComputed checks only GetBody, so a property with a SetBody but no GetBody is not treated
    /// as computed.
    /// </summary>
    public List<Statement>? GetBody { get; }
    public List<Statement>? SetBody { get; }
    public DeprecationInfo? Deprecation { get; }

    /// <summary>Whether this property uses computed Get/Set blocks.</summary>
    public bool IsComputed => GetBody != null;
    /// <summary>
    /// Is the only settable property on this node; the constructor never sets it, so it is false
    /// until assigned.
    /// </summary>
    public bool IsDebuggerHidden { get; set; }

    public PropertyDeclaration(
        Token name, Token typeName,
        bool isReadonly, AccessModifier access,
        bool isShared, Expression? initializer,
        SourceLocation location,
        List<Statement>? getBody = null,
        List<Statement>? setBody = null,
        bool isArray = false,
        DeprecationInfo? deprecation = null)
        : base(location)
    {
        Name = name;
        TypeName = typeName;
        IsReadonly = isReadonly;
        Access = access;
        IsShared = isShared;
        IsArray = isArray;
        Initializer = initializer;
        GetBody = getBody;
        SetBody = setBody;
        Deprecation = deprecation;
    }

    public override T Accept<T>(IStatementVisitor<T> visitor) =>
        visitor.VisitPropertyDeclaration(this);
}

/// <summary>
/// Mirrors FunctionDeclaration but has no ReturnType and no IsArrayReturn.
/// </summary>
public class SubDeclaration : Statement
{
    public Token Name { get; }
    public List<Parameter> Parameters { get; }
    public List<Statement> Body { get; }
    public AccessModifier Access { get; }
    public bool IsShared { get; }
    public bool IsAbstract { get; }
    public bool IsOverride { get; }
    public bool IsAsync { get; }
    public List<GenericTypeParameter>? TypeParameters { get; }
    public DeprecationInfo? Deprecation { get; }

    public SubDeclaration(
        Token name, List<Parameter> parameters,
        List<Statement> body,
        AccessModifier access, bool isShared,
        SourceLocation location,
        bool isAbstract = false,
        bool isOverride = false,
        List<GenericTypeParameter>? typeParameters = null,
        bool isAsync = false,
        DeprecationInfo? deprecation = null)
        : base(location)
    {
        Name = name;
        Parameters = parameters;
        Body = body;
        Access = access;
        IsShared = isShared;
        IsAbstract = isAbstract;
        IsOverride = isOverride;
        IsAsync = isAsync;
        // The type parameter list is stored by reference, like the parameter and body lists.
        TypeParameters = typeParameters;
        Deprecation = deprecation;
    }

    public override T Accept<T>(IStatementVisitor<T> visitor) =>
        visitor.VisitSubDeclaration(this);
}

/// <summary>
/// Initializer is non-nullable, so every variable node carries an initializer expression.
/// </summary>
public class VarDeclaration : Statement
{
    public Token Name { get; }
    public Token? TypeName { get; }
    public Expression Initializer { get; }
    public bool IsArray { get; }
    public AccessModifier Access { get; }
    public DeprecationInfo? Deprecation { get; }

    /// <summary>
    /// Access is the last parameter and defaults to Public; every other declaration that has an
    /// Access property requires it in the constructor.
    /// </summary>
    public VarDeclaration(Token name, Token? typeName, Expression initializer,
        SourceLocation location, bool isArray = false, DeprecationInfo? deprecation = null,
        AccessModifier access = AccessModifier.Public)
        : base(location)
    {
        Name = name;
        TypeName = typeName;
        Initializer = initializer;
        IsArray = isArray;
        Access = access;
        Deprecation = deprecation;
    }

    public override T Accept<T>(IStatementVisitor<T> visitor) =>
        visitor.VisitVarDeclaration(this);
}

// === EXPRESSIONS ===

public class AddressOfExpression : Expression
{
    /// <summary>
    /// Method is any expression rather than a name token, so a member access can be the target.
    /// </summary>
    public Expression Method { get; }

    public AddressOfExpression(Expression method, SourceLocation location)
        : base(location)
    {
        Method = method;
    }

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitAddressOf(this);
}

public class ArrayLiteralExpression : Expression
{
    /// <summary>
    /// Elements keeps the caller's list in source order.
    /// </summary>
    public List<Expression> Elements { get; }

    public ArrayLiteralExpression(List<Expression> elements, SourceLocation location)
        : base(location) => Elements = elements;

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitArrayLiteral(this);
}

public class AssignmentExpression : Expression
{
    /// <summary>
    /// The target is a bare name token. Member targets are held by SetExpression and indexed
    /// targets by IndexSetExpression.
    /// </summary>
    public Token Name { get; }
    public Expression Value { get; }

    public AssignmentExpression(Token name, Expression value, SourceLocation location)
        : base(location)
    {
        Name = name;
        Value = value;
    }

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitAssignment(this);
}

public class AwaitExpression : Expression
{
    /// <summary>
    /// Keeps the await token itself alongside the awaited operand.
    /// </summary>
    public Token Keyword { get; }
    public Expression Operand { get; }

    public AwaitExpression(Token keyword, Expression operand, SourceLocation location)
        : base(location)
    {
        Keyword = keyword;
        Operand = operand;
    }

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitAwait(this);
}

/// <summary>
/// Has the same shape as LogicalExpression but dispatches to VisitBinary, so visitors can treat the
/// two operator groups differently.
/// </summary>
public class BinaryExpression : Expression
{
    public Expression Left { get; }
    public Token Operator { get; }
    public Expression Right { get; }

    public BinaryExpression(Expression left, Token op, Expression right, SourceLocation location)
        : base(location)
    {
        Left = left;
        Operator = op;
        Right = right;
    }

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitBinary(this);
}

/// <summary>
/// Has a dedicated visitor method instead of going through LiteralExpression.
/// </summary>
public class BooleanExpression : Expression
{
    public bool Value { get; }

    public BooleanExpression(bool value, SourceLocation location)
        : base(location) => Value = value;

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitBoolean(this);
}

public class CallExpression : Expression
{
    public Expression Callee { get; }
    public List<Expression> Arguments { get; }
    /// <summary>
    /// TypeArguments is null unless explicit type arguments were passed.
    /// </summary>
    public List<Token>? TypeArguments { get; }
    public Token Paren { get; }
    /// <summary>
    /// Is init-only, so it can be set only in an object initializer when the node is created;
    /// otherwise it stays false.
    /// </summary>
    public bool IsAssignsCall { get; init; }

    public CallExpression(Expression callee, Token paren, List<Expression> arguments, SourceLocation location, List<Token>? typeArguments = null)
        : base(location) {
        Callee = callee;
        Paren = paren;
        Arguments = arguments;
        TypeArguments = typeArguments;
    }

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitCall(this);
}

public class CaseIsExpression : Expression
{
    public Token Operator { get; }
    public Expression Operand { get; }

    public CaseIsExpression(Token op, Expression operand, SourceLocation location)
        : base(location)
    {
        Operator = op;
        Operand = operand;
    }

    /// <summary>
    /// Throws InvalidOperationException instead of dispatching. Any generic tree walk must
    /// special-case this node and not call Accept on it.
    /// </summary>
    public override T Accept<T>(IExpressionVisitor<T> visitor)
    {
        throw new InvalidOperationException(
            "CaseIsExpression should not be visited directly. It is handled inside VisitSelectCase.");
    }
}

public class CaseRangeExpression : Expression
{
    public Expression LowerBound { get; }
    public Token ToToken { get; }
    public Expression UpperBound { get; }

    public CaseRangeExpression(Expression lowerBound, Token toToken, Expression upperBound, SourceLocation location)
        : base(location)
    {
        LowerBound = lowerBound;
        ToToken = toToken;
        UpperBound = upperBound;
    }

    /// <summary>
    /// Throws just like CaseIsExpression, so the lower and upper bounds must be read directly from
    /// this node rather than through a visitor.
    /// </summary>
    public override T Accept<T>(IExpressionVisitor<T> visitor)
    {
        throw new InvalidOperationException(
            "CaseRangeExpression should not be visited directly. It is handled inside VisitSelectCase.");
    }
}

public class CompoundAssignmentExpression : Expression
{
    public Expression Target { get; }
    public Token Operator { get; }
    public Expression Value { get; }

    /// <summary>
    /// The constructor does not set these two calls; they stay null until later code assigns them.
    /// </summary>
    public CallExpression? AssignsGetterCall { get; set; }
    public CallExpression? AssignsSetterCall { get; set; }

    public CompoundAssignmentExpression(Expression target, Token op, Expression value, SourceLocation location)
        : base(location)
    {
        Target = target;
        Operator = op;
        Value = value;
    }

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitCompoundAssignment(this);
}

/// <summary>
/// All three operands are required and non-nullable.
/// </summary>
public class ConditionalExpression : Expression
{
    public Expression Condition { get; }
    public Expression ThenBranch { get; }
    public Expression ElseBranch { get; }

    public ConditionalExpression(Expression condition, Expression thenBranch, Expression elseBranch, SourceLocation location)
        : base(location)
    {
        Condition = condition;
        ThenBranch = thenBranch;
        ElseBranch = elseBranch;
    }

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitConditional(this);
}

public class DictionaryLiteralExpression : Expression
{
    /// <summary>
    /// Entries keep source order, and duplicate keys are not checked here.
    /// </summary>
    public List<(Expression Key, Expression Value)> Entries { get; }

    public DictionaryLiteralExpression(List<(Expression, Expression)> entries, SourceLocation location)
        : base(location) => Entries = entries;

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitDictionaryLiteral(this);
}

public class DotShorthandExpression : Expression
{
    public Token MemberName { get; }
    /// <summary>
    /// Both resolved names start as null. Only the member token is known at construction, and the
    /// type names are assigned later through the public setters.
    /// </summary>
    public string? ResolvedEnumTypeName { get; set; }
    public string? ResolvedSharedPropertyTypeName { get; set; }

    public DotShorthandExpression(Token memberName, SourceLocation location)
        : base(location)
    {
        MemberName = memberName;
    }

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitDotShorthand(this);
}

public abstract class Expression : AstNode
{
    /// <summary>
    /// Every concrete expression must choose its visitor method by overriding this.
    /// </summary>
    public abstract T Accept<T>(IExpressionVisitor<T> visitor);

    /// <summary>
    /// Is protected, so an Expression is created only through a concrete subclass.
    /// </summary>
    protected Expression(SourceLocation location)
        : base(location)
    {
    }
}

public class GetExpression : Expression
{
    /// <summary>
    /// Reads the member Name of Object; SetExpression uses the same pair plus a value.
    /// </summary>
    public Expression Object { get; }
    public Token Name { get; }

    public GetExpression(Expression obj, Token name, SourceLocation location)
        : base(location)
    {
        Object = obj;
        Name = name;
    }

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitGet(this);
}

public class GroupingExpression : Expression
{
    /// <summary>
    /// Keeps parentheses as their own node instead of returning Inner directly.
    /// </summary>
    public Expression Inner { get; }

    public GroupingExpression(Expression inner, SourceLocation location)
        : base(location) => Inner = inner;

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitGrouping(this);
}

public class IndexExpression : Expression
{
    public Expression Object { get; }
    public List<Expression> Indices { get; }
    /// <summary>
    /// Index returns only the first index, so for a[1, 2] it gives the expression 1. It throws
    /// ArgumentOutOfRangeException when Indices is empty.
    /// </summary>
    public Expression Index => Indices[0];
    public Token Bracket { get; }

    public IndexExpression(Expression obj, List<Expression> indices, Token bracket, SourceLocation location)
        : base(location)
    {
        Object = obj;
        Indices = indices;
        Bracket = bracket;
    }

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitIndex(this);
}

public class IndexSetExpression : Expression
{
    public Expression Object { get; }
    public List<Expression> Indices { get; }
    /// <summary>
    /// As in IndexExpression, Index is just Indices[0] and ignores any further indices.
    /// </summary>
    public Expression Index => Indices[0];
    public Expression Value { get; }
    public Token Bracket { get; }

    public IndexSetExpression(Expression obj, List<Expression> indices, Expression value, Token bracket, SourceLocation location)
        : base(location)
    {
        Object = obj;
        Indices = indices;
        Value = value;
        Bracket = bracket;
    }

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitIndexSet(this);
}

public class InlineFunctionExpression : Expression
{
    public List<Parameter> Parameters { get; }
    /// <summary>
    /// The body is a single expression, not a statement list.
    /// </summary>
    public Expression Body { get; }

    public InlineFunctionExpression(List<Parameter> parameters, Expression body, SourceLocation location)
        : base(location)
    {
        Parameters = parameters;
        Body = body;
    }

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitInlineFunction(this);
}

public class InterpolatedStringExpression : Expression
{
    /// <summary>
    /// Parts keeps the pieces in order as expressions; this node does not store literal text
    /// separately.
    /// </summary>
    public List<Expression> Parts { get; }

    public InterpolatedStringExpression(List<Expression> parts, SourceLocation location)
        : base(location) => Parts = parts;

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitInterpolatedString(this);
}

public class LiteralExpression : Expression
{
    /// <summary>
    /// Value is a boxed object and may be null. SourceText optionally keeps the literal's spelling
    /// in source and defaults to null.
    /// </summary>
    public object? Value { get; }
    public string? SourceText { get; }

    public LiteralExpression(object? value, SourceLocation location, string? sourceText = null)
        : base(location)
    {
        Value = value;
        SourceText = sourceText;
    }

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitLiteral(this);
}

public class LogicalExpression : Expression
{
    public Expression Left { get; }
    public Token Operator { get; }
    public Expression Right { get; }

    public LogicalExpression(Expression left, Token op, Expression right, SourceLocation location)
        : base(location)
    {
        Left = left;
        Operator = op;
        Right = right;
    }

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitLogical(this);
}

public class MeExpression : Expression
{
    /// <summary>
    /// MeExpression and SelfExpression have the same shape but dispatch to separate visitor
    /// methods.
    /// </summary>
    public Token Keyword { get; }

    public MeExpression(Token keyword, SourceLocation location)
        : base(location) => Keyword = keyword;

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitMe(this);
}

public class NewExpression : Expression
{
    public Token ClassName { get; }
    /// <summary>
    /// Both the class name token and a full name string are stored as given; no check is made that
    /// they agree.
    /// </summary>
    public string FullClassName { get; }
    public List<Expression> Arguments { get; }
    public List<Token>? TypeArguments { get; }

    public NewExpression(Token className, string fullClassName, List<Expression> arguments, SourceLocation location, List<Token>? typeArguments = null)
        : base(location)
    {
        ClassName = className;
        FullClassName = fullClassName;
        Arguments = arguments;
        TypeArguments = typeArguments;
    }

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitNew(this);
}

/// <summary>
/// Carries nothing beyond its location.
/// </summary>
public class NothingExpression : Expression
{
    public NothingExpression(SourceLocation location)
        : base(location) { }

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitNothing(this);
}

public class SelfExpression : Expression
{
    public Token Keyword { get; }

    public SelfExpression(Token keyword, SourceLocation location)
        : base(location) => Keyword = keyword;

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitSelf(this);
}

public class SetExpression : Expression
{
    /// <summary>
    /// Sets member Name on Object to Value; compare GetExpression for reads.
    /// </summary>
    public Expression Object { get; }
    public Token Name { get; }
    public Expression Value { get; }

    public SetExpression(Expression obj, Token name, Expression value, SourceLocation location)
        : base(location)
    {
        Object = obj;
        Name = name;
        Value = value;
    }

    public override T Accept<T>(IExpressionVisitor<T> visitor) =>
        visitor.VisitSet(this);
}
