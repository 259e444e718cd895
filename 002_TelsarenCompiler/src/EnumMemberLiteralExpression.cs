/*
 * Expression-tree node for a bare enum member name that carries the member's token and sends
 * visitors to VisitEnumMemberLiteral.
 */
namespace Telsaren.Compiler;

public class EnumMemberLiteralExpression : Expression
{
    public Token MemberName { get; }
    /// <summary>
    /// The constructor leaves this null, so it stays null until something assigns it after the node
    /// is built.
    /// </summary>
    public string? ResolvedEnumTypeName { get; set; }
    public EnumMemberLiteralExpression(Token memberName, SourceLocation location) : base(location)
    {
        MemberName = memberName;
    }

    public override T Accept<T>(IExpressionVisitor<T> visitor)
    {
        return visitor.VisitEnumMemberLiteral(this);
    }

}
