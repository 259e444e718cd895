using System;
using System.Collections.Generic;

namespace Telsaren.Compiler
{
    public class PragmaStatement : Statement
    {
        public Token Keyword { get; }
        public string PragmaType { get; }
        public string Message { get; } // Custom error message
        public IReadOnlyList<Token> Targets { get; } // Methods this pragma applies to

        public PragmaStatement(Token keyword, string pragmaType, string message, SourceLocation location, IReadOnlyList<Token>? targets = null) : base(location)
        {
            Keyword = keyword;
            PragmaType = pragmaType;
            Message = message;
            // A null or omitted targets argument becomes the shared empty array, so Targets is
            // never null and callers can enumerate it without a check.
            Targets = targets ?? Array.Empty<Token>();
        }

        public override T Accept<T>(IStatementVisitor<T> visitor) => visitor.VisitPragma(this);
    }
}
