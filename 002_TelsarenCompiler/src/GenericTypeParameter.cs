/*
 * Pairs a generic parameter's name token with its constraint tokens; unlike the statement nodes it
 * has no location and no Accept method.
 */
using System.Collections.Generic;

namespace Telsaren.Compiler
{
    public class GenericTypeParameter
    {
        public Token Name { get; }
        public IReadOnlyList<Token> Constraints { get; }

        public GenericTypeParameter(Token name, IReadOnlyList<Token> constraints)
        {
            Name = name;
            Constraints = constraints;
        }
    }
}
