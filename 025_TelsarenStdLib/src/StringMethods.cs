/*
 * Exposes .NET string operations to the VM as members of its String type: instance methods, two
 * properties, a shared Empty property and shared FromCodePoints overloads. Register wires each
 * handler into a native registry. Every handler checks its argument kinds and ranges first and
 * throws a RuntimeError with category InvalidArgument or IndexOutOfRange, so the underlying .NET
 * call only sees values already accepted. The private helpers below convert between strings and
 * Unicode code points, validate UTF-16 surrogate pairs, and trim by code point. Apart from the
 * runtime's own intern pool, no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// String-object expression methods.
/// </summary>
internal static class StringMethods
{
    /// <summary>
    /// Public entry point that takes the concrete VM and wraps it in a VmNativeRegistry, so both
    /// overloads register the same set of members.
    /// </summary>
    public static void Register(VM.VM vm)
        => Register(new VmNativeRegistry(vm));

    /// <summary>
    /// Registers every String member against the registry. In instance handlers args[0] is the
    /// receiver string and the declared arity counts only the arguments after it. Contains with
    /// arity 1, for example, reads its needle from args[1]. In shared handlers such as
    /// FromCodePoints, args[0] is the first argument.
    /// </summary>
    internal static void Register(IExecutionNativeRegistry vm)
    {
        // The three FromCodePoints overloads differ only in which range arguments they pass on:
        // start defaults to 0 and a null count means "to the end of the array". Element and range
        // checks happen in the private FromCodePoints.
        vm.RegisterNativeSharedMethod("String", "FromCodePoints", 1, (_, args) =>
        {
            if (!args[0].IsArray)
                throw new RuntimeError(
                    $"String.FromCodePoints() expects Array<Integer>, got {args[0].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var codePoints = args[0].AsArray;
            var result = FromCodePoints(codePoints, 0, null);
            return Value.Str(result);
        });

        // The two-argument form converts from startIndex to the end of the array. A start equal to
        // the array length yields an empty string.
        vm.RegisterNativeSharedMethod("String", "FromCodePoints", 2, (_, args) =>
        {
            if (!args[0].IsArray)
                throw new RuntimeError(
                    $"String.FromCodePoints() expects Array<Integer>, got {args[0].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[1].IsInt)
                throw new RuntimeError(
                    $"String.FromCodePoints() startIndex must be Integer, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var codePoints = args[0].AsArray;
            var result = FromCodePoints(codePoints, args[1].AsInt, null);
            return Value.Str(result);
        });

        // The three-argument form converts exactly count elements starting at startIndex. The
        // shared range check rejects a negative count and a range that runs past the end.
        vm.RegisterNativeSharedMethod("String", "FromCodePoints", 3, (_, args) =>
        {
            if (!args[0].IsArray)
                throw new RuntimeError(
                    $"String.FromCodePoints() expects Array<Integer>, got {args[0].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[1].IsInt)
                throw new RuntimeError(
                    $"String.FromCodePoints() startIndex must be Integer, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[2].IsInt)
                throw new RuntimeError(
                    $"String.FromCodePoints() count must be Integer, got {args[2].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var codePoints = args[0].AsArray;
            var result = FromCodePoints(codePoints, args[1].AsInt, args[2].AsInt);
            return Value.Str(result);
        });

        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        // counts as 2.
        vm.RegisterNativeProperty("String", "Length",
            (_, args) => Value.Int((args[0].AsString).Length));
        // ByteCount is the UTF-8 encoded size, which can differ from Length. For example, "é" has
        // Length 1 but ByteCount 2.
        vm.RegisterNativeProperty("String", "ByteCount", (_, args) =>
        {
            var s = args[0].AsString;
            return Value.Int(System.Text.Encoding.UTF8.GetByteCount(s));
        });
        // Shared property, so it is read on the type itself and takes no receiver.
        vm.RegisterNativeSharedProperty("String", "Empty", (_, _) =>
            Value.Str(""));
        // Returns one UTF-16 code unit as a one-character string. Indexing into a surrogate pair
        // yields a lone surrogate rather than the full character.
        vm.RegisterNativeMethod("String", "CharacterAt", 1, (_, args) =>
        {
            if (!args[1].IsInt)
                throw new RuntimeError(
                    $"String.CharacterAt() index must be Integer, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var idx = args[1].AsInt;
            // The index is checked while still a long, before the int cast on the return line, so
            // no out-of-range value reaches the string indexer.
            if (idx < 0 || idx >= s.Length)
                throw new RuntimeError(
                    $"String index {idx} out of bounds (length {s.Length}).",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            return Value.Str(s[(int)idx].ToString());
        });

        // Unlike CharacterAt, this decodes surrogate pairs, so the resulting array holds one
        // Integer per Unicode scalar. Decoding and validation are done by ToCodePointValues.
        vm.RegisterNativeMethod("String", "ToCodePoints", 0, (execution, args) =>
        {
            var s = args[0].AsString;
            return execution.CreateArray(ToCodePointValues(s));
        });

        // The one-argument string.Contains compares ordinally, which is the same result as the
        // two-argument form with caseSensitive true.
        vm.RegisterNativeMethod("String", "Contains", 1, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.Contains() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var sub = args[1].AsString;
            return Value.Bool(s.Contains(sub));
        });
        // Both overloads take a caseSensitive flag that GetComparison maps to Ordinal or
        // OrdinalIgnoreCase. Because the match is found with IndexOf, an empty needle is always
        // found at index 0.
        vm.RegisterNativeMethod("String", "Contains", 2, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.Contains() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[2].IsBool)
                throw new RuntimeError(
                    $"String.Contains() expects Boolean (caseSensitive), got {args[2].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var sub = args[1].AsString;
            var method = GetComparison(args[2].AsBool);
            return Value.Bool(s.IndexOf(sub, method) >= 0);
        });

        // The one-argument .NET StartsWith uses a culture-sensitive comparison under the current
        // culture, whereas the two-argument overload below always compares ordinally.
        vm.RegisterNativeMethod("String", "StartsWith", 1, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.StartsWith() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var prefix = args[1].AsString;
            return Value.Bool(s.StartsWith(prefix));
        });
        // The caseSensitive flag selects an ordinal comparison, with or without case folding.
        vm.RegisterNativeMethod("String", "StartsWith", 2, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.StartsWith() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[2].IsBool)
                throw new RuntimeError(
                    $"String.StartsWith() expects Boolean (caseSensitive), got {args[2].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var prefix = args[1].AsString;
            var method = GetComparison(args[2].AsBool);
            return Value.Bool(s.StartsWith(prefix, method));
        });

        // The one-argument .NET EndsWith also uses the current culture's comparison, while the
        // two-argument overload compares ordinally.
        vm.RegisterNativeMethod("String", "EndsWith", 1, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.EndsWith() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var suffix = args[1].AsString;
            return Value.Bool(s.EndsWith(suffix));
        });
        vm.RegisterNativeMethod("String", "EndsWith", 2, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.EndsWith() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[2].IsBool)
                throw new RuntimeError(
                    $"String.EndsWith() expects Boolean (caseSensitive), got {args[2].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var suffix = args[1].AsString;
            var method = GetComparison(args[2].AsBool);
            return Value.Bool(s.EndsWith(suffix, method));
        });

        // Every IndexOf overload returns a zero-based UTF-16 index, or -1 when the needle is
        // absent. Matching is ordinal.
        vm.RegisterNativeMethod("String", "IndexOf", 1, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.IndexOf() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var needle = args[1].AsString;
            return Value.Int(s.IndexOf(needle, StringComparison.Ordinal));
        });
        // Same as the one-argument form, with case folding controlled by the caseSensitive flag.
        vm.RegisterNativeMethod("String", "IndexOf", 2, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.IndexOf() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[2].IsBool)
                throw new RuntimeError(
                    $"String.IndexOf() expects Boolean (caseSensitive), got {args[2].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var needle = args[1].AsString;
            var method = GetComparison(args[2].AsBool);
            return Value.Int(s.IndexOf(needle, method));
        });
        // Starts the search at startIndex. Here the comparison flag is the third argument, after
        // startIndex.
        vm.RegisterNativeMethod("String", "IndexOf", 3, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.IndexOf() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[2].IsInt)
                throw new RuntimeError(
                    $"String.IndexOf() expects Integer (startIndex), got {args[2].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[3].IsBool)
                throw new RuntimeError(
                    $"String.IndexOf() expects Boolean (caseSensitive), got {args[3].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var needle = args[1].AsString;
            var start = (int)args[2].AsInt;
            var method = GetComparison(args[3].AsBool);
            // A start equal to s.Length is allowed: the search then covers nothing, and .NET still
            // reports an empty needle as found at that position.
            if (start < 0 || start > s.Length)
                throw new RuntimeError(
                    $"String.IndexOf() startIndex {start} out of bounds (length {s.Length}).",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            return Value.Int(s.IndexOf(needle, start, method));
        });

        // Returns the start of the last ordinal match, or -1 if there is none.
        vm.RegisterNativeMethod("String", "LastIndexOf", 1, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.LastIndexOf() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var sub = args[1].AsString;
            return Value.Int(s.LastIndexOf(sub, StringComparison.Ordinal));
        });
        vm.RegisterNativeMethod("String", "LastIndexOf", 2, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.LastIndexOf() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[2].IsBool)
                throw new RuntimeError(
                    $"String.LastIndexOf() expects Boolean (caseSensitive), got {args[2].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var sub = args[1].AsString;
            var method = GetComparison(args[2].AsBool);
            return Value.Int(s.LastIndexOf(sub, method));
        });

        // Takes from start to the end of the string. A start equal to s.Length yields "".
        vm.RegisterNativeMethod("String", "Substring", 1, (_, args) =>
        {
            if (!args[1].IsInt)
                throw new RuntimeError(
                    $"String.Substring() start index must be Integer, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var start = (int)args[1].AsInt;
            if (start < 0 || start > s.Length)
                throw new RuntimeError(
                    $"String.Substring() start index {start} out of bounds (length {s.Length}).",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            return Value.Str(s[start..]);
        });
        // Both checks together keep the range [start, start+len) inside the string. For example,
        // on "hello", (1,3) gives "ell" and (3,3) is rejected because 6 > 5.
        vm.RegisterNativeMethod("String", "Substring", 2, (_, args) =>
        {
            if (!args[1].IsInt)
                throw new RuntimeError(
                    $"String.Substring() start index must be Integer, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[2].IsInt)
                throw new RuntimeError(
                    $"String.Substring() length must be Integer, got {args[2].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var start = (int)args[1].AsInt;
            var len = (int)args[2].AsInt;
            if (start < 0 || start > s.Length)
                throw new RuntimeError(
                    $"String.Substring() start index {start} out of bounds (length {s.Length}).",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (len < 0 || start + len > s.Length)
                throw new RuntimeError(
                    $"String.Substring() range ({start}, {len}) out of bounds (length {s.Length}).",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            return Value.Str(s.Substring(start, len));
        });

        // ToUpper and ToLower without arguments use the current culture's casing rules.
        vm.RegisterNativeMethod("String", "Uppercase", 0, (_, args) =>
        {
            var s = args[0].AsString;
            return Value.Str(s.ToUpper());
        });
        vm.RegisterNativeMethod("String", "Lowercase", 0, (_, args) =>
        {
            var s = args[0].AsString;
            return Value.Str(s.ToLower());
        });
        // Returns the runtime intern pool's instance for this content, adding the string to the
        // pool if no equal string is there yet.
        vm.RegisterNativeMethod("String", "Intern", 0, (_, args) =>
        {
            var s = args[0].AsString;
            var interned = InternExact(s);
            return Value.Str(interned);
        });
        // True only if this exact instance is the pooled one. An equal string held in a different
        // instance reports false.
        vm.RegisterNativeMethod("String", "IsInterned", 0, (_, args) =>
        {
            var s = args[0].AsString;
            return Value.Bool(IsExactInterned(s));
        });

        // The zero-argument trims remove space, tab, LF and CR. The one-argument forms treat each
        // code point of the given string as a character to remove, and an empty set returns the
        // receiver unchanged.
        vm.RegisterNativeMethod("String", "Trim", 0, (_, args) =>
        {
            var s = args[0].AsString;
            return Value.Str(TrimCharacters(s, " \t\n\r", true, true));
        });
        vm.RegisterNativeMethod("String", "Trim", 1, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.Trim() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var chars = args[1].AsString;
            return Value.Str(TrimCharacters(s, chars, true, true));
        });

        // TrimStart and TrimEnd reuse TrimCharacters with only the matching side enabled.
        vm.RegisterNativeMethod("String", "TrimStart", 0, (_, args) =>
        {
            var s = args[0].AsString;
            return Value.Str(TrimCharacters(s, " \t\n\r", true, false));
        });
        vm.RegisterNativeMethod("String", "TrimStart", 1, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.TrimStart() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var chars = args[1].AsString;
            return Value.Str(TrimCharacters(s, chars, true, false));
        });

        vm.RegisterNativeMethod("String", "TrimEnd", 0, (_, args) =>
        {
            var s = args[0].AsString;
            return Value.Str(TrimCharacters(s, " \t\n\r", false, true));
        });
        vm.RegisterNativeMethod("String", "TrimEnd", 1, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.TrimEnd() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var chars = args[1].AsString;
            return Value.Str(TrimCharacters(s, chars, false, true));
        });

        // Replaces every occurrence using the .NET default, which is an ordinal search.
        vm.RegisterNativeMethod("String", "Replace", 2, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.Replace() old value must be String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[2].IsString)
                throw new RuntimeError(
                    $"String.Replace() new value must be String, got {args[2].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var old = args[1].AsString;
            var new_ = args[2].AsString;
            return Value.Str(s.Replace(old, new_));
        });
        // Replacement with a caseSensitive flag, built by hand. Each pass finds the next match
        // from start, keeps the gap text before it, adds the replacement, and resumes after the
        // match.
        vm.RegisterNativeMethod("String", "Replace", 3, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.Replace() old value must be String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[2].IsString)
                throw new RuntimeError(
                    $"String.Replace() new value must be String, got {args[2].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[3].IsBool)
                throw new RuntimeError(
                    $"String.Replace() expects Boolean (caseSensitive), got {args[3].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var old = args[1].AsString;
            var new_ = args[2].AsString;
            // An empty old value would match at every position without advancing, so the string is
            // returned as is.
            if (old.Length == 0) return Value.Str(s);
            var method = GetComparison(args[3].AsBool);
            var result_arr = new TelsarenArray();
            var start = 0;
            // Trace for "aXbx" with old "x", new "-" and caseSensitive false. Index 1 matches,
            // giving "a" and "-" with start set to 2. Index 3 matches, giving "b" and "-" with
            // start set to 4. No further match, so the result is "a-b-".
            while (true)
            {
                var idx = s.IndexOf(old, start, method);
                if (idx < 0) break;
                if (idx > start) result_arr.Add(Value.Str(s[start..idx]));
                result_arr.Add(Value.Str(new_));
                start = idx + old.Length;
            }
            // Appends whatever follows the last match. When the final match ends the string,
            // nothing remains to add.
            if (start < s.Length) result_arr.Add(Value.Str(s[start..]));
            return Value.Str(string.Concat(result_arr.Select(part => part.AsString)));
        });

        // Splits on the whole separator string, not on its individual characters.
        vm.RegisterNativeMethod("String", "Split", 1, (execution, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.Split() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var sep = args[1].AsString;
            // StringSplitOptions.None keeps empty fields, so "a,,b" split on "," gives ["a", "",
            // "b"] and a trailing separator adds a final "".
            var parts = s.Split([sep], StringSplitOptions.None);
            var values = new Value[parts.Length];
            for (int i = 0; i < parts.Length; i++) values[i] = Value.Str(parts[i]);
            return execution.CreateArray(values);
        });

        // Uppercases only the first UTF-16 code unit using the current culture and leaves the rest
        // untouched. The empty case is returned early because s[0] would be out of range.
        vm.RegisterNativeMethod("String", "Capitalise", 0, (_, args) =>
        {
            var s = args[0].AsString;
            if (s.Length == 0) return Value.Str("");
            return Value.Str(char.ToUpper(s[0]) + s[1..]);
        });

        vm.RegisterNativeMethod("String", "IsEmpty", 0, (_, args) =>
        {
            var s = args[0].AsString;
            return Value.Bool(s.Length == 0);
        });

        // An empty string reports false here, whereas IsEmptyOrWhitespace below reports true for
        // it.
        vm.RegisterNativeMethod("String", "IsWhitespace", 0, (_, args) =>
        {
            var s = args[0].AsString;
            return Value.Bool(s.Length > 0 && s.All(char.IsWhiteSpace));
        });

        vm.RegisterNativeMethod("String", "IsEmptyOrWhitespace", 0, (_, args) =>
        {
            var s = args[0].AsString;
            return Value.Bool(string.IsNullOrWhiteSpace(s));
        });

        // Reverses UTF-16 code units, not code points.
        vm.RegisterNativeMethod("String", "Reverse", 0, (_, args) =>
        {
            var s = args[0].AsString;
            var arr = s.ToCharArray();
            Array.Reverse(arr);
            return Value.Str(new string(arr));
        });

        // Only the first character of the pad string is used, and an empty pad string falls back
        // to a space. If width is not greater than the current length, .NET returns the string
        // unchanged.
        vm.RegisterNativeMethod("String", "PadLeft", 2, (_, args) =>
        {
            if (!args[1].IsInt)
                throw new RuntimeError(
                    $"String.PadLeft() total width must be Integer, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[2].IsString)
                throw new RuntimeError(
                    $"String.PadLeft() pad character must be String, got {args[2].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var width = (int)args[1].AsInt;
            var ch = args[2].AsString;
            return Value.Str(s.PadLeft(width, ch.Length > 0 ? ch[0] : ' '));
        });

        // Mirror of PadLeft, adding the padding on the right.
        vm.RegisterNativeMethod("String", "PadRight", 2, (_, args) =>
        {
            if (!args[1].IsInt)
                throw new RuntimeError(
                    $"String.PadRight() total width must be Integer, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[2].IsString)
                throw new RuntimeError(
                    $"String.PadRight() pad character must be String, got {args[2].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var width = (int)args[1].AsInt;
            var ch = args[2].AsString;
            return Value.Str(s.PadRight(width, ch.Length > 0 ? ch[0] : ' '));
        });

        // Ordinal comparison. Only the sign of the result is meaningful: negative when the
        // receiver sorts first, 0 when equal, positive otherwise.
        vm.RegisterNativeMethod("String", "CompareTo", 1, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.CompareTo() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var other = args[1].AsString;
            return Value.Int(string.Compare(s, other, StringComparison.Ordinal));
        });
        // Same as CompareTo above, but the flag can make the comparison ignore case ordinally.
        vm.RegisterNativeMethod("String", "CompareTo", 2, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.CompareTo() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[2].IsBool)
                throw new RuntimeError(
                    $"String.CompareTo() expects Boolean (caseSensitive), got {args[2].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var other = args[1].AsString;
            var method = GetComparison(args[2].AsBool);
            return Value.Int(string.Compare(s, other, method));
        });

        // Registered only with the caseSensitive argument. The comparison comes from
        // GetComparison, like the other flag-taking members.
        vm.RegisterNativeMethod("String", "Equals", 2, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.Equals() expects String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[2].IsBool)
                throw new RuntimeError(
                    $"String.Equals() expects Boolean (caseSensitive), got {args[2].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var other = args[1].AsString;
            var method = GetComparison(args[2].AsBool);
            return Value.Bool(string.Equals(s, other, method));
        });

        // Returns the first len code units. The bounds check makes 0..Length valid, so a len of 0
        // gives "".
        vm.RegisterNativeMethod("String", "Left", 1, (_, args) =>
        {
            if (!args[1].IsInt)
                throw new RuntimeError(
                    $"String.Left() length must be Integer, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var len = (int)args[1].AsInt;
            if (len < 0 || len > s.Length)
                throw new RuntimeError(
                    $"String.Left() length {len} out of bounds (string length {s.Length}).",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            return Value.Str(s[..len]);
        });

        // Returns the last len code units. The index-from-end range ^len..end gives "" for len 0
        // and the whole string for len equal to Length.
        vm.RegisterNativeMethod("String", "Right", 1, (_, args) =>
        {
            if (!args[1].IsInt)
                throw new RuntimeError(
                    $"String.Right() length must be Integer, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var len = (int)args[1].AsInt;
            if (len < 0 || len > s.Length)
                throw new RuntimeError(
                    $"String.Right() length {len} out of bounds (string length {s.Length}).",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            return Value.Str(s[^len..]);
        });

        // Same bounds rules as the two-argument Substring. Here the second argument is the number
        // of code units to take.
        vm.RegisterNativeMethod("String", "Middle", 2, (_, args) =>
        {
            if (!args[1].IsInt)
                throw new RuntimeError(
                    $"String.Middle() start must be Integer, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[2].IsInt)
                throw new RuntimeError(
                    $"String.Middle() count must be Integer, got {args[2].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var start = (int)args[1].AsInt;
            var count = (int)args[2].AsInt;
            if (start < 0 || start > s.Length)
                throw new RuntimeError(
                    $"String.Middle() start {start} out of bounds (string length {s.Length}).",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (count < 0 || start + count > s.Length)
                throw new RuntimeError(
                    $"String.Middle() range ({start}, {count}) out of bounds (string length {s.Length}).",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            return Value.Str(s.Substring(start, count));
        });

        // Checks each character against the set of ASCII digits and + - . e E, not the order they
        // appear in. So the string must be non-empty and built only from those characters.
        vm.RegisterNativeMethod("String", "IsNumeric", 0, (_, args) =>
        {
            var s = args[0].AsString;
            return Value.Bool(s.Length > 0 &&
                              s.All(c => char.IsAsciiDigit(c) || c is '+' or '-' or '.' or 'e' or 'E'));
        });

        // A count of 0 produces "", and negative counts are rejected before Enumerable.Repeat sees
        // them.
        vm.RegisterNativeMethod("String", "Repeat", 1, (_, args) =>
        {
            if (!args[1].IsInt)
                throw new RuntimeError(
                    $"String.Repeat() count must be Integer, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var count = (int)args[1].AsInt;
            if (count < 0)
                throw new RuntimeError(
                    $"String.Repeat() count must be non-negative, got {count}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            return Value.Str(string.Concat(Enumerable.Repeat(s, count)));
        });

        // Counts fields as matches plus one. For example, "a,b" gives 2 and "a," also gives 2,
        // since the empty trailing field counts. An empty receiver is defined as 0 fields.
        vm.RegisterNativeMethod("String", "CountFields", 1, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.CountFields() delimiter must be String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var delim = args[1].AsString;
            if (s.Length == 0) return Value.Int(0);
            var count = 0;
            var start = 0;
            while (start < s.Length)
            {
                var idx = s.IndexOf(delim, start, StringComparison.Ordinal);
                if (idx < 0) break;
                count++;
                // Math.Max advances start by at least one position, so an empty delimiter, which
                // matches at every position, still lets the loop end.
                start = idx + Math.Max(delim.Length, 1);
            }
            // Adds one for the field after the last delimiter, or for the whole string when no
            // delimiter was found.
            count++;
            return Value.Int(count);
        });

        // Returns the zero-based nth field, or "" when the field does not exist, n is negative, or
        // the string or delimiter is empty.
        vm.RegisterNativeMethod("String", "NthField", 2, (_, args) =>
        {
            if (!args[1].IsString)
                throw new RuntimeError(
                    $"String.NthField() delimiter must be String, got {args[1].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            if (!args[2].IsInt)
                throw new RuntimeError(
                    $"String.NthField() field index must be Integer, got {args[2].Type}.",
                    SourceLocation.None, Telsaren.VM.ErrorCategory.InvalidArgument);
            var s = args[0].AsString;
            var delim = args[1].AsString;
            var n = (int)args[2].AsInt;
            if (s.Length == 0 || delim.Length == 0) return Value.Str("");
            var count = 0;
            var start = 0;
            // Trace for "a,b,c" with "," and n = 1. The match at 1 is field 0, so start moves to 2
            // and count to 1. The match at 3 now has count == n, so s[2..3] = "b" is returned.
            while (start < s.Length && count <= n)
            {
                var idx = s.IndexOf(delim, start, StringComparison.Ordinal);
                if (idx < 0)
                {
                    if (count == n) return Value.Str(s[start..]);
                    break;
                }
                if (count == n) return Value.Str(s[start..idx]);
                start = idx + delim.Length;
                count++;
            }
            return Value.Str("");
        });

        // Iteration yields one-character strings per UTF-16 code unit. It is built lazily by
        // StringCharEnumerator, and the receiver value is also handed to CreateIterator.
        vm.RegisterNativeMethod("String", "GetIterator", 0, (vm2, args) =>
        {
            var s = args[0].AsString;
            return vm2.CreateIterator(StringCharEnumerator(s), args[0]);
        });
    }

    /// <summary>
    /// Shared by every caseSensitive overload. Both choices are ordinal, so the result never
    /// depends on the current culture.
    /// </summary>
    private static StringComparison GetComparison(bool caseSensitive)
        => caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    internal static string InternExact(string value) => string.Intern(value);

    /// <summary>
    /// string.IsInterned returns the pooled instance for equal content, or null. The reference
    /// check narrows the result to "this very object is the pooled one".
    /// </summary>
    internal static bool IsExactInterned(string value)
    {
        var result = string.IsInterned(value);
        return result is not null && ReferenceEquals(value, result);
    }

    /// <summary>
    /// Validates one array element for FromCodePoints. The index is passed only for the error
    /// message, and elements are rejected if they are not Integers or not Unicode scalar values.
    /// </summary>
    private static long GetCodePointOrThrow(Value value, int index)
    {
        if (!value.IsInt)
        {
            throw new RuntimeError(
                $"String.FromCodePoints() expects every element to be an Integer code point. " +
                $"Element at index {index} is {value.Type}.",
                SourceLocation.None,
                Telsaren.VM.ErrorCategory.InvalidArgument);
        }

        var codePoint = value.AsInt;
        if (!IsUnicodeScalarValue(codePoint))
        {
            throw new RuntimeError(
                $"String.FromCodePoints() code point {codePoint} at index {index} is out of range " +
                "(0..1114111, excluding surrogates 55296..57343).",
                SourceLocation.None,
                Telsaren.VM.ErrorCategory.InvalidArgument);
        }

        return codePoint;
    }

    // Converts a validated Unicode scalar code point range into a native string.
    private static string FromCodePoints(
        TelsarenArray codePoints,
        long startIndex,
        long? requestedCount)
    {
        // Resolves the optional count and rejects bad ranges before any element is read.
        var (validatedStart, count) = ValidateCodePointRange(
            codePoints.Count,
            startIndex,
            requestedCount);

        if (count == 0)
            return "";

        // The first pass validates every element and sums the UTF-16 length, 1 unit up to 0xFFFF
        // and 2 above. For example, [0x41, 0x1F600] needs 3 units. An invalid element throws here,
        // before any output is allocated.
        var utf16Length = 0;
        var endIndex = validatedStart + count;
        for (var i = validatedStart; i < endIndex; i++)
        {
            var codePoint = GetCodePointOrThrow(codePoints[i], i);
            var scalarWidth = codePoint > 0xFFFF ? 2 : 1;
            // Checks against int.MaxValue before adding, so the running length cannot wrap round
            // to a negative or small value.
            if (utf16Length > int.MaxValue - scalarWidth)
            {
                throw new RuntimeError(
                    "String.FromCodePoints() result is too large.",
                    SourceLocation.None,
                    Telsaren.VM.ErrorCategory.InvalidArgument);
            }

            utf16Length += scalarWidth;
        }

        // The second pass writes directly into the new string's buffer. It reads elements with
        // AsInt and no rechecks, relying on the first pass having validated the same range. The
        // static lambda takes its inputs only through the state tuple.
        return string.Create(utf16Length, (codePoints, validatedStart, count), static (destination, state) =>
        {
            var offset = 0;
            var end = state.validatedStart + state.count;
            for (var i = state.validatedStart; i < end; i++)
                offset = WriteCodePoint(destination, offset, state.codePoints[i].AsInt);
        });
    }

    /// <summary>
    /// Returns an int start and count guaranteed to lie within the array, so the int casts at the
    /// end cannot truncate. A bad start or range is reported as IndexOutOfRange, while a negative
    /// count is InvalidArgument.
    /// </summary>
    private static (int start, int count) ValidateCodePointRange(
        int arrayCount,
        long startIndex,
        long? requestedCount)
    {
        if (startIndex < 0 || startIndex > arrayCount)
        {
            throw new RuntimeError(
                $"String.FromCodePoints() startIndex {startIndex} out of bounds (0..{arrayCount}).",
                SourceLocation.None,
                Telsaren.VM.ErrorCategory.IndexOutOfRange);
        }

        // Without an explicit count, the range runs to the end. For example, an array of 5 with
        // start 2 gives count 3.
        var resolvedCount = requestedCount ?? arrayCount - startIndex;
        if (resolvedCount < 0)
        {
            throw new RuntimeError(
                "String.FromCodePoints() count must be greater than or equal to 0.",
                SourceLocation.None,
                Telsaren.VM.ErrorCategory.InvalidArgument);
        }

        // Compared against the remaining length rather than computing start + count, which could
        // overflow for a huge requested count.
        if (resolvedCount > arrayCount - startIndex)
        {
            throw new RuntimeError(
                $"String.FromCodePoints() range ({startIndex}, {resolvedCount}) extends beyond array bounds (0..{arrayCount}).",
                SourceLocation.None,
                Telsaren.VM.ErrorCategory.IndexOutOfRange);
        }

        return ((int)startIndex, (int)resolvedCount);
    }

    /// <summary>
    /// True for 0 through 0x10FFFF, excluding the surrogate range 0xD800 to 0xDFFF, which cannot
    /// stand alone as characters.
    /// </summary>
    private static bool IsUnicodeScalarValue(long codePoint)
        => codePoint >= 0 && codePoint <= 0x10FFFF && (codePoint < 0xD800 || codePoint > 0xDFFF);

    // Trims any of the requested code points by decoding UTF-16 surrogate pairs.
    private static string TrimCharacters(string value, string characters, bool trimStart, bool trimEnd)
    {
        // Returns the same instance when there is nothing to trim or nothing to trim by.
        if (value.Length == 0 || characters.Length == 0)
            return value;

        // The trim set holds whole code points, so a surrogate pair in characters removes that
        // pair as a unit. A lone surrogate in characters throws.
        var trimSet = new HashSet<int>();
        for (var index = 0; index < characters.Length;)
        {
            var codePoint = ReadCodePointAt(characters, index, out var width);
            trimSet.Add(codePoint);
            index += width;
        }

        var start = 0;
        var end = value.Length;

        // Walks forward one code point at a time until it reaches one not in the set. Only the
        // scanned prefix is decoded, so bad surrogates deeper in the string are not seen here.
        if (trimStart)
        {
            while (start < end)
            {
                var codePoint = ReadCodePointAt(value, start, out var width);
                if (!trimSet.Contains(codePoint))
                    break;
                start += width;
            }
        }

        // Walks backward from the end, stopping at start, so a string trimmed entirely by the
        // first loop is not scanned again.
        if (trimEnd)
        {
            while (end > start)
            {
                var codePoint = ReadCodePointBefore(value, end, out var width);
                if (!trimSet.Contains(codePoint))
                    break;
                end -= width;
            }
        }

        // When neither end moved, the original instance is returned rather than a copy.
        return start == 0 && end == value.Length
            ? value
            : value[start..end];
    }

    /// <summary>
    /// Decodes the code point starting at index and reports its width in code units through width.
    /// A high surrogate without a following low surrogate, or a lone low surrogate, throws.
    /// </summary>
    private static int ReadCodePointAt(string value, int index, out int width)
    {
        var current = value[index];
        if (char.IsHighSurrogate(current))
        {
            if (index + 1 < value.Length && char.IsLowSurrogate(value[index + 1]))
            {
                width = 2;
                return char.ConvertToUtf32(current, value[index + 1]);
            }

            throw InvalidTrimSurrogate(index);
        }

        if (char.IsLowSurrogate(current))
            throw InvalidTrimSurrogate(index);

        width = 1;
        return current;
    }

    /// <summary>
    /// Backward counterpart of ReadCodePointAt: decodes the code point that ends just before end.
    /// The last unit may be a low surrogate whose high half sits one position earlier, and any
    /// unpaired surrogate throws.
    /// </summary>
    private static int ReadCodePointBefore(string value, int end, out int width)
    {
        var lowIndex = end - 1;
        var current = value[lowIndex];

        if (char.IsLowSurrogate(current))
        {
            if (lowIndex > 0 && char.IsHighSurrogate(value[lowIndex - 1]))
            {
                width = 2;
                return char.ConvertToUtf32(value[lowIndex - 1], current);
            }

            throw InvalidTrimSurrogate(lowIndex);
        }

        if (char.IsHighSurrogate(current))
            throw InvalidTrimSurrogate(lowIndex);

        width = 1;
        return current;
    }

    /// <summary>
    /// Builds, but does not throw, the shared trimming error. Callers throw the result, which lets
    /// them use it in expression positions.
    /// </summary>
    private static RuntimeError InvalidTrimSurrogate(int index)
        => new(
            $"String trimming encountered an invalid UTF-16 surrogate sequence at index {index}.",
            SourceLocation.None,
            Telsaren.VM.ErrorCategory.InvalidArgument);

    /// <summary>
    /// Writes one scalar at offset and returns the next free offset. The caller must have sized
    /// destination with the same 1-or-2 rule used in FromCodePoints.
    /// </summary>
    private static int WriteCodePoint(Span<char> destination, int offset, long codePoint)
    {
        var scalar = (int)codePoint;
        if (scalar <= 0xFFFF)
        {
            destination[offset] = (char)scalar;
            return offset + 1;
        }

        // Surrogate pair encoding. For 0x1F600, subtracting 0x10000 gives 0xF600. The top 10 bits,
        // 0x3D, make the high unit 0xD83D, and the low 10 bits, 0x200, make the low unit 0xDE00.
        scalar -= 0x10000;
        destination[offset] = (char)((scalar >> 10) + 0xD800);
        destination[offset + 1] = (char)((scalar & 0x3FF) + 0xDC00);
        return offset + 2;
    }

    /// <summary>
    /// Decodes the string into one Integer value per Unicode scalar, throwing on any unpaired
    /// surrogate. For example, "a😀" gives [97, 128512]. The list's capacity is the code-unit count,
    /// an upper bound on the result size.
    /// </summary>
    private static Value[] ToCodePointValues(string value)
    {
        var values = new List<Value>(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            var current = value[index];
            if (char.IsHighSurrogate(current))
            {
                if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))
                {
                    throw new RuntimeError(
                        $"String.ToCodePoints() encountered an invalid UTF-16 surrogate sequence at index {index}.",
                        SourceLocation.None,
                        Telsaren.VM.ErrorCategory.InvalidArgument);
                }

                // The pre-increment consumes the low surrogate, so the loop's own increment then
                // moves past the pair.
                values.Add(Value.Int(char.ConvertToUtf32(current, value[++index])));
                continue;
            }

            if (char.IsLowSurrogate(current))
            {
                throw new RuntimeError(
                    $"String.ToCodePoints() encountered an invalid UTF-16 surrogate sequence at index {index}.",
                    SourceLocation.None,
                    Telsaren.VM.ErrorCategory.InvalidArgument);
            }

            values.Add(Value.Int(current));
        }

        return values.ToArray();
    }

    /// <summary>
    /// Lazy iterator yielding each UTF-16 code unit as a one-character string, so a surrogate pair
    /// comes out as two separate elements.
    /// </summary>
    private static IEnumerator<Value> StringCharEnumerator(string s)
    {
        foreach (var c in s)
            yield return Value.Str(c.ToString());
    }
}
