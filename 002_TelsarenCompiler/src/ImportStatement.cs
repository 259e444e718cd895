/*
 * Holds an import's module path as tokens and also as one dotted string joined from their lexemes.
 */
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Compiler
{
    public class ImportStatement : Statement
    {
        public List<Token> ModulePath { get; }
        public string FullPath { get; }

        public ImportStatement(List<Token> modulePath, SourceLocation location) : base(location)
        {
            ModulePath = modulePath;
            // Computed once here, so tokens with lexemes a, b and c give "a.b.c", and later edits
            // to the ModulePath list do not update it.
            FullPath = string.Join(".", modulePath.Select(t => t.Lexeme));
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitImport(this);
    }
}
