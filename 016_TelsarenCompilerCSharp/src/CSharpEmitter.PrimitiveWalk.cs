/*
 * Turns bound Telsaren expressions and statements into C# source text for fast scalar paths.
 * PrimitiveWalk gives each binary operation a fresh temporary and a check string that tests the
 * operand tags, computes the result and confirms its tag. PrimitiveWalkStoreEmission re-runs such
 * a walk and emits its checks as one `if`, with the stores and fast code in the taken branch and a
 * fallback writer in the `else`. ScalarRegionAnalysis records which scalar symbols a region
 * declares and which it reads from outside. ScalarMemoEntryEmission lowers a validated scalar body
 * into raw locals, labels and `goto` jumps.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Telsaren.CompiledRuntime;

namespace Telsaren.Compiler.CSharp;

public sealed partial class CSharpEmitter
{
    /// <summary>
    /// Recursively validates a scalar condition or value expression and its locally scoped temporaries.
    /// </summary>
    private sealed partial class PrimitiveWalk
    {
        /// <summary>
        /// Integer and Double both count as numbers, so a mixed Integer/Double pair takes the
        /// floating-point path in Binary.
        /// </summary>
        private static bool IsNumber(BoundValueType type) => type == BoundValueType.Integer || type == BoundValueType.Double;
        /// <summary>
        /// Widens an operand to a C# double expression; an Integer operand "t1" becomes
        /// "(double)t1.AsInt", and any other type reads AsDouble.
        /// </summary>
        private string Number(string operand, BoundValueType type) => type == BoundValueType.Integer ? $"(double){operand}.AsInt" : $"{operand}.AsDouble";
        /// <summary>
        /// Names the Value property that must be true for the operand's static type; every type
        /// other than Integer maps to IsDouble.
        /// </summary>
        private static string Tag(BoundValueType type) => type == BoundValueType.Integer ? "IsInt" : "IsDouble";
        /// <summary>
        /// Maps a unary function name to the tag its result must carry; names not listed give null.
        /// </summary>
        private static string? DoubleUnaryTag(string name) => name switch { "Floor" or "Ceiling" or "Truncate" or "Abs" or "Sqrt" => "IsDouble", "ToInteger" => "IsInt", _ => null };
        /// <summary>
        /// Builds a guard that the divisor has the expected tag and is non-zero, e.g. "t2.IsInt
        /// &amp;&amp; t2.AsInt != 0L". Other types give null, which callers treat as unprovable.
        /// </summary>
        private static string? DivisorGuard(string right, BoundValueType type) => type switch
        {
            _ when type == BoundValueType.Integer => $"{right}.IsInt && {right}.AsInt != 0L",
            _ when type == BoundValueType.Double => $"{right}.IsDouble && {right}.AsDouble != 0.0",
            _ => null,
        };
        /// <summary>
        /// Because &amp;&amp; short-circuits, the operation runs only after the guard holds, and
        /// the tag read on the assignment confirms the result type. For example, the output is
        /// "(a.IsInt &amp;&amp; b.IsInt &amp;&amp; (t = Value.Int(...)).IsInt)".
        /// </summary>
        private string Assign(string guard, string operation, string tag)
        {
            string name = Fresh();
            // The temporary is only assigned inside the condition, so it is recorded here and
            // declared with a default before the emitted `if`.
            Declarations.Add(name);
            // The assignment itself is the proof of the declared type.
            Checks.Add($"({guard} && ({name} = {operation}).{tag})");
            return name;
        }
        /// <summary>
        /// Returns the name of the temporary that holds the result. null! means the operation
        /// cannot be proven: an operand failed, the types are not both numeric or both Boolean, or
        /// no divisor guard exists.
        /// </summary>
        private string Binary(BoundBinary binary)
        {
            string? l = Operand(binary.Left), r = Operand(binary.Right);
            // A failed operand makes the whole expression fail.
            if (l is null || r is null) return null!;
            BoundValueType left = binary.Left.Type, right = binary.Right.Type;
            bool integer = left == BoundValueType.Integer && right == BoundValueType.Integer;
            bool numeric = integer || (IsNumber(left) && IsNumber(right));
            bool logical = left == BoundValueType.Boolean && right == BoundValueType.Boolean;
            if (!numeric && !logical) return null!;
            switch (binary.Operator)
            {
                // Integer add, subtract and multiply wrap through unchecked. Any mix with Double
                // is computed in double.
                case TokenType.Plus or TokenType.Minus or TokenType.Star when numeric:
                    if (integer) return Assign($"{l}.IsInt && {r}.IsInt", $"Value.Int(unchecked({l}.AsInt {CSharpEmitter.ScalarOperator(binary.Operator)} {r}.AsInt))", "IsInt");
                    // Two Doubles use AsDouble directly. A mixed pair converts each side, e.g.
                    // Integer + Double gives "(double)l.AsInt + r.AsDouble".
                    string raw = left == BoundValueType.Double && right == BoundValueType.Double ? $"{l}.AsDouble {CSharpEmitter.ScalarOperator(binary.Operator)} {r}.AsDouble" : $"{Number(l, left)} {CSharpEmitter.ScalarOperator(binary.Operator)} {Number(r, right)}";
                    return Assign($"{l}.{Tag(left)} && {r}.{Tag(right)}", $"Value.Dbl({raw})", "IsDouble");
                // Slash always yields a Double, even for two Integers. A zero divisor fails the
                // guard, so the fallback branch runs.
                case TokenType.Slash when numeric:
                    string? floatingGuard = DivisorGuard(r, right);
                    return floatingGuard is null ? null! : Assign($"{l}.{Tag(left)} && {floatingGuard}", $"Value.Dbl({Number(l, left)} / {Number(r, right)})", "IsDouble");
                // Backslash is integer division and is proven here only when both sides are
                // Integer; a mixed pair falls to the default case.
                case TokenType.Backslash when integer:
                    string? integerGuard = DivisorGuard(r, right);
                    return integerGuard is null ? null! : Assign($"{l}.IsInt && {integerGuard}", $"Value.Int({l}.AsInt / {r}.AsInt)", "IsInt");
                // The remainder stays integral for two Integers and is computed in double for a
                // mixed pair. The divisor guard follows the right operand's type.
                case TokenType.Mod when numeric:
                    string? modGuard = DivisorGuard(r, right);
                    if (modGuard is null) return null!;
                    if (integer) return Assign($"{l}.IsInt && {modGuard}", $"Value.Int({l}.AsInt % {r}.AsInt)", "IsInt");
                    return Assign($"{l}.{Tag(left)} && {modGuard}", $"Value.Dbl({Number(l, left)} % {Number(r, right)})", "IsDouble");
                // Integer comparisons compare the longs directly, so values above 2^53 are not
                // rounded through double.
                case TokenType.Less or TokenType.Greater or TokenType.LessEqual or TokenType.GreaterEqual when numeric:
                    string comparison = integer ? $"{l}.AsInt {CSharpEmitter.ScalarOperator(binary.Operator)} {r}.AsInt" : $"{Number(l, left)} {CSharpEmitter.ScalarOperator(binary.Operator)} {Number(r, right)}";
                    return Assign($"{l}.{Tag(left)} && {r}.{Tag(right)}", $"Value.Bool({comparison})", "IsBool");
                // Boolean pairs compare AsBool, Integer pairs compare AsInt, and mixed numeric
                // pairs compare as doubles.
                case TokenType.Equal or TokenType.NotEqual when numeric || logical:
                    string equality = logical ? $"{l}.AsBool {CSharpEmitter.ScalarOperator(binary.Operator)} {r}.AsBool" : integer ? $"{l}.AsInt {CSharpEmitter.ScalarOperator(binary.Operator)} {r}.AsInt" : $"{Number(l, left)} {CSharpEmitter.ScalarOperator(binary.Operator)} {Number(r, right)}";
                    return Assign($"{l}.{Tag(left)} && {r}.{Tag(right)}", $"Value.Bool({equality})", "IsBool");
                // Reached for operator and type pairs the cases above reject, such as Backslash on
                // an Integer and a Double, or an ordering operator on Booleans.
                default:
                    // Textual divisors cannot have an independent proof from their inferred static type. The
                    // stateless evaluator shares the emitter rule while preserving source provenance for failures.
                    string rawChecked = Fresh();
                    // The out variable is declared inline in the check, so unlike Assign it is not
                    // added to Declarations.
                    Checks.Add($"e.TryPrimitiveBinary(TokenType.{binary.Operator}, {l}, {r}, {CSharpEmitter.Location(binary.Source.Location)}, out var {rawChecked})");
                    return rawChecked;
            }
        }
        /// <summary>
        /// A string literal is inlined with no check. A string read is resolved as a receiver and
        /// must pass IsString. Anything else goes through Operand.
        /// </summary>
        private string? IndexKey(BoundExpression node)
        {
            if (node is BoundLiteral { Value: string } literal) return CSharpEmitter.Literal(literal);
            // A receiver that cannot be resolved fails the key.
            if (node is BoundRead read && read.Type == BoundValueType.String) { var result = Receiver(node); if (result is null) return null; Checks.Add($"{result}.IsString"); return result; }
            return Operand(node);
        }
        /// <summary>
        /// Storage text comes from the enclosing emitter.
        /// </summary>
        private string StorageValue(BoundSymbol symbol) => er.StorageValue(symbol);
        private static string Bool(bool value) => value ? "true" : "false";
    }

    /// <summary>
    /// Symbols listed in cells, and symbols that are not scalar, are refused by both Declare and
    /// Reference.
    /// </summary>
    private sealed class ScalarRegionAnalysis(HashSet<string> cells)
    {
        public HashSet<string> Declared { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, BoundSymbol> LiveIns { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Loops { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Jumps { get; } = new(StringComparer.Ordinal);
        public bool Returns { get; set; }
        private bool Allowed(BoundSymbol symbol) => ScalarSymbol(symbol) && !cells.Contains(symbol.Id);
        /// <summary>
        /// Also returns false for a second declaration of the same id, because HashSet.Add returns
        /// false for a duplicate.
        /// </summary>
        public bool Declare(BoundSymbol symbol) => Allowed(symbol) && Declared.Add(symbol.Id);
        /// <summary>
        /// A reference before any declaration in the region records the symbol as live-in. Declare
        /// must therefore come first for region-local symbols, or they are reported as inputs.
        /// </summary>
        public bool Reference(BoundSymbol symbol)
        {
            if (!Allowed(symbol)) return false;
            if (!Declared.Contains(symbol.Id)) LiveIns[symbol.Id] = symbol;
            return true;
        }
    }

    /// <summary>
    /// Emits the stackless numeric-final variant only when the inherited walk proved every guard and the exact
    /// cycle proved no same-pass publish side effect. Runtime state remains identical to the public call.
    /// </summary>
    private sealed class PrimitiveWalkStoreEmission(
        Func<PrimitiveWalk?> run,
        CSharpEmitter owner,
        Action<PrimitiveWalk> emitFast,
        Action emitFallback,
        BoundSourcePoint storeSource)
    {
        /// <summary>
        /// Emits the declarations, then `if (checks) { stores; fast code } else { fallback }`.
        /// </summary>
        public void Emit()
        {
            // The walk is run again here; if it no longer succeeds, that is an internal error
            // rather than a reason to fall back.
            PrimitiveWalk result = run() ?? throw new InvalidOperationException("The validated primitive walk failed to revalidate.");
            // Precomputed values are owned by the emitted path that consumes them and must not leak into the
            // fallback writer. Bind only this already-verified attempt around both emitted alternatives.
            foreach ((BoundExpression Expression, string Value) binding in result.Bindings)
            {
                // The indexer overwrites an existing entry for the same expression while the
                // bindings are active.
                owner._boundValues[binding.Expression] = binding.Value;
            }
            try
            {
                foreach (string declaration in result.Declarations)
                {
                    owner.Line($"Value {declaration} = default;");
                }
                // The checks are joined with && in order, so each temporary is assigned before a
                // later check reads it.
                owner.Line($"if ({string.Join(" && ", result.Checks)}) {{");
                if (result.Stores.Count > 0)
                {
                    // A source point is recorded only when at least one store is written.
                    owner.Point(storeSource);
                }
                foreach (string store in result.Stores)
                {
                    // Each store template holds a "{0}" placeholder. Plain string replacement puts
                    // the result name there and leaves other braces untouched.
                    owner.Line(store.Replace("{0}", result.Value));
                }
                emitFast(result);
                if (result.DrainFast) owner.Line("e.Drain();");
                owner.Line("} else {");
                // The flag is set only while the fallback writes, and the finally block clears it
                // even if the fallback throws.
                owner._primitiveFallback = true;
                try { emitFallback(); } finally { owner._primitiveFallback = false; }
                owner.Line("}");
            }
            finally
            {
                // The bindings are removed after both branches, so code emitted later cannot reuse
                // this attempt's temporaries.
                foreach ((BoundExpression Expression, string Value) binding in result.Bindings)
                {
                    _ = owner._boundValues.Remove(binding.Expression);
                }
            }
        }
    }

    /// <summary>Emits a validated scalar body as raw C# locals, labels, and jumps.</summary>
    private sealed class ScalarMemoEntryEmission(Dictionary<string, string> names, bool recursive, BoundMethod method, BoundStatement? region, CSharpEmitter owner, int label, Dictionary<string, (string Next, string Exit)> loops, int operationSuffix)
    {

        /// <summary>Uses a generated name only when no earlier alias already covers the source declaration.</summary>
        private string Local(BoundSymbol symbol)
        {
            // An id that already has an alias keeps it; otherwise the name is numbered by the map
            // size, e.g. with two entries the new name is "scalarLocal2".
            if (!names.TryGetValue(symbol.Id, out string? name)) names.Add(symbol.Id, name = "scalarLocal" + names.Count.ToString(CultureInfo.InvariantCulture));
            return name;
        }
        /// <summary>Returns a public value only in the ordinary function; memo's lowered body remains raw.</summary>
        private string Result(string value) => recursive ? value : "Value." + (method.ReturnType == BoundValueType.Integer ? "Int" : "Bool") + "(" + value + ")";
        /// <summary>Records exact source only outside a memoized region, matching language-visible failure order.</summary>
        private void RegionPoint(BoundSourcePoint point) { if (region is null) owner.Point(point); }
        /// <summary>
        /// Loop labels come from the shared counter, and their targets are stored in loops by
        /// LoopId for later jumps.
        /// </summary>
        public void Generate(BoundStatement statement)
        {
            switch (statement)
            {
                // The braces give nested declarations their own C# scope.
                case BoundBlock block:
                    owner.Line("{");
                    foreach (BoundStatement child in block.Statements) Generate(child);
                    owner.Line("}");
                    return;
                case BoundDeclare declare: owner.Line(CSharpEmitter.ClrType(declare.Symbol.Type) + " " + Local(declare.Symbol) + " = " + ScalarText(declare.Initializer) + ";"); return;
                case BoundEvaluate evaluate: owner.Line("_ = " + ScalarText(evaluate.Expression) + ";"); return;
                case BoundReturn result:
                    // A source point is recorded only in the ordinary function; recursive bodies
                    // return a raw value.
                    if (!recursive) owner.Point(result.Source);
                    owner.Line("return " + Result(ScalarText(result.Value)) + ";"); return;
                case BoundIf conditional:
                    owner.Line("if (" + ScalarText(conditional.Condition) + ") {");
                    Generate(conditional.Then);
                    owner.Line("} else {");
                    Generate(conditional.Else);
                    owner.Line("}");
                    return;
                case BoundWhile loop:
                    // Two labels are used, e.g. label 4 gives scalarNext4 and scalarExit5.
                    // SafePoint runs on every pass before the condition, and loops.Add throws if
                    // the LoopId repeats.
                    string nextWhile = $"scalarNext{label++}", exitWhile = $"scalarExit{label++}"; loops.Add(loop.LoopId, (nextWhile, exitWhile)); owner.Line(nextWhile + ": ;"); owner.Line("e.SafePoint();");
                    RegionPoint(loop.Source);
                    owner.Line("if (!(" + ScalarText(loop.Condition) + ")) goto " + exitWhile + ";");
                    Generate(loop.Body); owner.Line("goto " + nextWhile + ";"); owner.Line(exitWhile + ": ;"); return;
                case BoundFor loop:
                    // The start and the limit are each evaluated once. The range is inclusive:
                    // Start 1 and End 3 run 1, 2 and 3, then exit at 4. The outer braces scope the
                    // variable and the limit.
                    string check = $"scalarCheck{label++}", next = $"scalarNext{label++}", exit = $"scalarExit{label++}", limit = $"scalarLimit{label++}"; loops.Add(loop.LoopId, (next, exit)); owner.Line("{");
                    owner.Line("long " + Local(loop.Variable) + " = " + ScalarText(loop.Start) + ";"); owner.Line("long " + limit + " = " + ScalarText(loop.End) + ";"); owner.Line(check + ": ;"); owner.Line("e.SafePoint();");
                    RegionPoint(loop.Source);
                    owner.Line("if (" + Local(loop.Variable) + (loop.Descending ? " < " : " > ") + limit + ") goto " + exit + ";");
                    // The next label sits before the step, so a continue still advances the
                    // variable. The step wraps through unchecked.
                    Generate(loop.Body); owner.Line(next + ": ;"); RegionPoint(loop.Source); owner.Line(Local(loop.Variable) + " = unchecked(" + Local(loop.Variable) + (loop.Descending ? " - " : " + ") + "1L);");
                    owner.Line("goto " + check + ";"); owner.Line(exit + ": ;"); owner.Line("}"); return;
                case BoundLoopJump jump:
                    // A continue jumps to the loop's Next label and a break to its Exit label. The
                    // lookup throws if the loop was not generated first.
                    owner.Point(jump.Source); owner.Line("goto " + (jump.IsContinue ? loops[jump.LoopId].Next : loops[jump.LoopId].Exit) + ";"); return;
            }
        }
        /// <summary>Renders only the validated primitive subset without changing checked operand order.</summary>
        private string ScalarText(BoundExpression expression) => expression switch
        {
            BoundLiteral { Value: long value } => "unchecked((long)0x" + value.ToString("X16", CultureInfo.InvariantCulture) + "UL)",
            BoundLiteral { Value: bool value } => Bool(value),
            BoundRead read => Local(read.Symbol),
            BoundAssign assign => "(" + Local(assign.Symbol) + " = " + ScalarText(assign.Value) + ")",
            BoundDiscard discard => ScalarText(discard.Value),
            BoundUnary unary => unary.Operator == TokenType.Not ? "(!" + ScalarText(unary.Operand) + ")" : "unchecked(-" + ScalarText(unary.Operand) + ")",
            BoundBinary { Operator: TokenType.Mod } binary => $"e.IntegerRemainder({ScalarText(binary.Left)}, {ScalarText(binary.Right)}, {Location(binary.Source.Location)})",
            BoundBinary binary => $"unchecked({ScalarText(binary.Left)} {CSharpEmitter.ScalarOperator(binary.Operator)} {ScalarText(binary.Right)})",
            BoundLogical binary => $"({ScalarText(binary.Left)} {(binary.Operator == TokenType.And ? "&&" : binary.Operator == TokenType.Or ? "||" : "^")} {ScalarText(binary.Right)})",
            BoundConditional conditional => $"({ScalarText(conditional.Condition)} ? {ScalarText(conditional.Then)} : {ScalarText(conditional.Else)})",
            BoundCall call when recursive => $"recursiveInvoke{owner._methodNames[method.Id]}(e, scalarSelf, {Location(call.Source.Location)}{string.Concat(call.Arguments.Select(argument => ", " + ScalarText(argument)))})",
            BoundCall call => $"e.ApplyIntegerBinary(scalar{call.Target.Split('/', StringSplitOptions.None)[0]}{(operationSuffix == 0 ? "" : operationSuffix.ToString(CultureInfo.InvariantCulture))}, {ScalarText(call.Receiver!)}, {ScalarText(call.Arguments[0])}, {Location(call.Source.Location)})",
            _ => throw new InvalidOperationException("The validated scalar expression is unavailable.")
        };
    }
}
