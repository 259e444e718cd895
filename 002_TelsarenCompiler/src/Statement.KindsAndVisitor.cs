/*
 * Names loop forms, Do loop test variants and for-each strategies, and declares the visitor
 * interface with one method per statement node kind.
 */
namespace Telsaren.Compiler;

public enum LoopKind
{
    For,
    While,
    Do
}

/// <summary>
/// Several names are aliases: PreWhile and PreTestWhile equal DoWhile, PostWhile and PostTestWhile
/// equal LoopWhile, and the Until names match likewise, so only the five base values are distinct
/// and aliases cannot be separate switch cases.
/// </summary>
public enum DoLoopKind
{
    DoWhile,
    DoUntil,
    LoopWhile,
    LoopUntil,
    Infinite,
    PreWhile = DoWhile,
    PreTestWhile = DoWhile,
    PreUntil = DoUntil,
    PreTestUntil = DoUntil,
    PostWhile = LoopWhile,
    PostTestWhile = LoopWhile,
    PostUntil = LoopUntil,
    PostTestUntil = LoopUntil
}

/// <summary>
/// Only two distinct values exist; the four extra names alias Iterator or CountedArray, so code
/// comparing them sees just those two.
/// </summary>
public enum ForEachStrategy
{
    Iterator,
    CountedArray,
    RuntimeIterator = Iterator,
    FacadeIndexedOrEnumerator = Iterator,
    ArrayIndexed = CountedArray,
    DirectArray = CountedArray
}

/// <summary>
/// T is covariant; adding a statement kind means adding a method here that every visitor must then
/// implement.
/// </summary>
public interface IStatementVisitor<out T>
{
    T VisitExpressionStatement(ExpressionStatement stmt);
    T VisitBlock(BlockStatement stmt);
    T VisitIf(IfStatement stmt);
    T VisitWhile(WhileStatement stmt);
    T VisitDoLoop(DoLoopStatement stmt);
    T VisitFor(ForStatement stmt);
    T VisitForEach(ForEachStatement stmt);
    T VisitReturn(ReturnStatement stmt);
    T VisitExit(ExitStatement stmt);
    T VisitContinue(ContinueStatement stmt);
    T VisitVarDeclaration(VarDeclaration stmt);
    T VisitConstDeclaration(ConstDeclaration stmt);
    T VisitSubDeclaration(SubDeclaration stmt);
    T VisitFunctionDeclaration(FunctionDeclaration stmt);
    T VisitClassDeclaration(ClassDeclaration stmt);
    T VisitConstructorDeclaration(ConstructorDeclaration stmt);
    T VisitPropertyDeclaration(PropertyDeclaration stmt);
    T VisitSelectCase(SelectCaseStatement stmt);
    T VisitTryCatch(TryCatchStatement stmt);
    T VisitThrow(ThrowStatement stmt);
    T VisitDestructorDeclaration(DestructorDeclaration stmt);
    T VisitEnumDeclaration(EnumDeclaration stmt);
    T VisitInterfaceDeclaration(InterfaceDeclaration stmt);
    T VisitModuleDeclaration(ModuleDeclaration stmt);
    T VisitNamespaceDeclaration(NamespaceDeclaration stmt);
    T VisitImport(ImportStatement stmt);
    T VisitEventDeclaration(EventDeclaration stmt);
    T VisitRaiseEvent(RaiseEventStatement stmt);
    T VisitAddHandler(AddHandlerStatement stmt);
    T VisitRemoveHandler(RemoveHandlerStatement stmt);
    T VisitBreak(BreakStatement stmt);
    T VisitEventHandlerDeclaration(EventHandlerDeclaration stmt);
    T VisitPragma(PragmaStatement stmt);
    T VisitLock(LockStatement stmt);
}
