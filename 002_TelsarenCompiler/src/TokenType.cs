/*
 * Lists the token kinds: literals, interpolated string pieces, identifiers, operators and
 * punctuation, Newline and Eof, keywords and an Error kind.
 */
using System.Collections.Frozen;

namespace Telsaren.Compiler;

public enum TokenType
{
    IntegerLiteral, DoubleLiteral, DecimalLiteral, StringLiteral,
    InterpolatedStringStart, InterpolatedStringMiddle, InterpolatedStringEnd, InterpolatedStringFull,
    Identifier,

    Plus, Minus, Star, Slash, Backslash, Caret,
    Equal, NotEqual, Less, Greater, LessEqual, GreaterEqual,
    PlusEqual, MinusEqual, StarEqual, SlashEqual, BackslashEqual,
    Dot, LeftParen, RightParen, LeftBracket, RightBracket,
    LeftBrace, RightBrace, Comma, Colon,

    Newline, Eof,

    /// <summary>
    /// Keyword kinds run in mostly alphabetical order, but AddHandler, RemoveHandler, AddressOf and
    /// Error come last, so their values follow Xor.
    /// </summary>
    Abstract, And, As, Assigns, Async, Await, Boolean, Break, ByRef, ByVal,
    Case, Catch, Class, Const, Constructor, Continue, DateTime, Decimal, Destructor, Do,
    DownTo, Double, Each, Else, ElseIf, End, Enum, Event, Exit,
    Extends, False, Finally, For, Function, Get, If, Implements, Import, In,
    Inherits, Integer, Interface, Is, IsA, Lock, Loop, Me, Mod, Module, New, Next,
    Not, Nothing, Of, Optional, Or, Override, ParamArray, Pragma, Private, Property, Protected,
    Public, RaiseEvent, Readonly, Return, Select, Self, Set, Shared, Static, Step, String, Sub,
    Super, Then, Throw, To, True, Try, Until, Var, Wend, While, Xor,
    AddHandler, RemoveHandler, AddressOf, Error
}
