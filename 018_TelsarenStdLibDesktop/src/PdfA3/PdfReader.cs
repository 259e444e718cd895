/*
 * Parses a PDF byte array into a PdfDocument by following the last startxref keyword to one
 * classic cross-reference table and its trailer. Parse drives the steps: check the header and
 * version, locate the table, and read the offsets and trailer. It then parses each in-use object
 * numbered below /Size and checks that every reference resolves. A single Lexer instance is shared
 * and repositioned with Seek before each read. The lexer also remembers the dictionary that opened
 * the current object, because ReadStreamBody takes the /Length from that dictionary.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Telsaren.StdLib.Desktop.PdfA3;

// Reads the subset of PDF that the A-3 transform needs: a single classic cross-reference table, direct objects
// and streams with a direct /Length. PDFs with cross-reference streams are rejected rather than mis-read.
internal static class PdfReader
{
    public static PdfDocument Parse(byte[] bytes)
    {
        // The shortest accepted header, "%PDF-1.n", is 8 bytes long, so anything shorter cannot be
        // a PDF this reader handles.
        if (bytes.Length < 8 || bytes[0] != '%' || bytes[1] != 'P' || bytes[2] != 'D' || bytes[3] != 'F' || bytes[4] != '-')
            throw new PdfA3TransformException("The data does not start with a PDF header.");
        int minorVersion = ParseMinorVersion(bytes);
        // Only the last startxref in the file is used, so for an incrementally updated file the
        // newest table is the one that gets read.
        int startXref = FindLastStartXref(bytes);

        var lexer = new Lexer(bytes);
        // The lexer is placed on the keyword itself, so ExpectKeyword consumes "startxref" before
        // the offset number that follows it is read.
        lexer.Seek(startXref);
        lexer.ExpectKeyword("startxref");
        long xrefOffset = lexer.ReadNumber();
        if (xrefOffset < 0 || xrefOffset >= bytes.Length)
            throw new PdfA3TransformException("The PDF startxref entry points outside the file.");

        var (trailer, offsets) = ReadXrefAndTrailer(lexer, bytes, (int)xrefOffset);
        if (trailer.Get("Encrypt") != null)
            throw new PdfA3TransformException("The PDF is encrypted, which the PDF/A writer does not support.");

        var document = new PdfDocument { MinorVersion = minorVersion, Trailer = trailer };
        // A missing or non-numeric /Size becomes 0 and is rejected just below, as is any value of
        // 0 or less.
        long? size = trailer.Get("Size") is PdfNumber sizeNumber ? sizeNumber.IntegerValue : 0;
        if (size <= 0)
            throw new PdfA3TransformException("The PDF trailer declares no object /Size.");

        // Object numbers are parsed in ascending order. Any number outside 1 to Size-1 is dropped,
        // so with /Size 5 only objects 1 to 4 are kept.
        var numbers = new List<int>(offsets.Keys);
        numbers.Sort();
        foreach (int number in numbers)
        {
            if (number >= 1 && number < size)
            {
                document.AddObject(number, ParseObjectAt(lexer, bytes, number, offsets[number]));
            }
        }

        // This runs only after every object is loaded, so forward references to higher-numbered
        // objects are valid.
        RequireResolvableReferences(document);

        return document;
    }

    /// <summary>
    /// Only the 1.x family is accepted. For example, "%PDF-1.7" yields 7, while "%PDF-2.0" or
    /// "%PDF-1.8" is rejected.
    /// </summary>
    private static int ParseMinorVersion(byte[] bytes)
    {
        if (bytes.Length < 8 || bytes[5] != '1' || bytes[6] != '.')
            throw new PdfA3TransformException("The PDF header is not of the form %PDF-1.n.");
        byte digit = bytes[7];
        if (digit < '0' || digit > '7')
            throw new PdfA3TransformException($"Unsupported PDF minor version '{(char)digit}'.");
        return digit - '0';
    }

    /// <summary>
    /// Scans backwards from the last position where the keyword still fits, so the first match
    /// found is the last occurrence in the file.
    /// </summary>
    private static int FindLastStartXref(byte[] bytes)
    {
        // The keyword bytes are copied from the UTF-8 literal into a span so the inner loop can
        // compare them byte by byte.
        ReadOnlySpan<byte> keyword = [.. "startxref"u8];
        for (int i = bytes.Length - keyword.Length; i >= 0; i--)
        {
            bool match = true;
            for (int j = 0; j < keyword.Length; j++)
            {
                if (bytes[i + j] != keyword[j])
                {
                    match = false;
                    break;
                }
            }
            if (match)
                return i;
        }
        throw new PdfA3TransformException("The PDF has no startxref entry; only PDFs with a classic cross-reference table are supported.");
    }

    // Reads one cross-reference section and the trailer that follows it; a later entry for the same number wins.
    private static (PdfDictionary trailer, Dictionary<int, long> offsets) ReadXrefAndTrailer(Lexer lexer, byte[] bytes, int xrefOffset)
    {
        var offsets = new Dictionary<int, long>();

        // The offset must point at the "xref" keyword itself, after optional whitespace or
        // comments.
        lexer.Seek(xrefOffset);
        lexer.ExpectKeyword("xref");
        while (true)
        {
            // Each subsection begins with a first object number and an entry count. For example,
            // "0 6" describes objects 0 to 5.
            long start = lexer.ReadNumber();
            long count = lexer.ReadNumber();
            if (count < 0 || start < 0)
                throw new PdfA3TransformException("Invalid cross-reference subsection header.");
            for (int i = 0; i < count; i++)
            {
                long entryOffset = lexer.ReadNumber();
                // The generation number is read and discarded. Only the byte offset and the entry
                // type are kept.
                lexer.ReadNumber();
                char type = lexer.ReadTypeChar();
                // Free entries ('f') are skipped, so only in-use objects get an offset. A repeated
                // number simply overwrites the earlier offset.
                if (type == 'n')
                    offsets[(int)(start + i)] = entryOffset;
            }
            // Another subsection header starts with a digit, and anything else ends the table. The
            // next token must then be "trailer".
            if (!lexer.TryPeekDigit())
                break;
        }
        lexer.SkipWhitespace();
        if (!lexer.TryExpectKeyword("trailer"))
            throw new PdfA3TransformException("Expected a trailer dictionary after the cross-reference table; hybrid or cross-reference-stream files are not supported.");
        if (lexer.ReadValue() is not PdfDictionary trailer)
            throw new PdfA3TransformException("The PDF trailer is not a dictionary.");

        return (trailer, offsets);
    }

    private static PdfValue ParseObjectAt(Lexer lexer, byte[] bytes, int number, long offset)
    {
        if (offset < 0 || offset >= bytes.Length)
            throw new PdfA3TransformException($"PDF object {number} has an offset outside the file.");

        lexer.Seek((int)offset);
        // The cross-reference offset must land exactly on the object header, with no leading
        // whitespace, generation 0, and single spaces. Otherwise the entry is treated as pointing
        // at the wrong place.
        string header = $"{number} 0 obj";
        foreach (char c in header)
        {
            if (lexer.Position >= bytes.Length || bytes[lexer.Position] != c)
                throw new PdfA3TransformException($"The cross-reference entry for object {number} does not point at that object.");
            lexer.Advance();
        }

        // ReadTopLevelValue records a leading dictionary in the lexer, which is what lets the
        // stream check below find the stream dictionary and its /Length.
        PdfValue value = lexer.ReadTopLevelValue();
        // When "stream" follows the value, the object becomes a PdfStream. It pairs that
        // dictionary with the raw, still-encoded body bytes.
        if (lexer.TryReadStreamHeader())
        {
            PdfDictionary dictionary = lexer.CurrentTopLevelDictionary
                ?? throw new PdfA3TransformException($"PDF object {number} has a stream without a stream dictionary.");
            var stream = new PdfStream { Dictionary = dictionary, Data = lexer.ReadStreamBody() };
            value = stream;
        }

        // Whitespace is skipped before "endobj" so that line breaks after the value or after
        // "endstream" are accepted.
        lexer.SkipWhitespace();
        lexer.ExpectKeyword("endobj");
        return value;
    }

    private static void RequireResolvableReferences(PdfDocument document)
    {
        // Recursively visits arrays, dictionaries and stream dictionaries looking for references.
        // Strings, names, numbers and other leaf values end the descent.
        void Walk(PdfValue? value)
        {
            // The stack check turns extremely deep nesting into a PdfA3TransformException instead
            // of letting the recursion exhaust the thread stack.
            if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
                throw new PdfA3TransformException("The PDF nests its objects too deeply.");
            switch (value)
            {
                // A reference counts as unresolved whenever the document has no object under its
                // number. The generation number is not compared.
                case PdfReference reference when document.GetObject(reference.ObjectNumber) == null:
                    throw new PdfA3TransformException($"The PDF references missing object {reference.ObjectNumber}.");
                case PdfArray array:
                    foreach (PdfValue item in array.Items)
                        Walk(item);
                    break;
                case PdfDictionary dictionary:
                    foreach (KeyValuePair<PdfName, PdfValue> entry in dictionary.Entries)
                        Walk(entry.Value);
                    break;
                case PdfStream stream:
                    foreach (KeyValuePair<PdfName, PdfValue> entry in stream.Dictionary.Entries)
                        Walk(entry.Value);
                    break;
            }
        }

        foreach (PdfValue value in document.Objects.Values)
            Walk(value);
    }

    // A small recursive-descent object reader over the file bytes.
    private sealed class Lexer
    {
        /// <summary>
        /// _position is the single read cursor that every method moves forward. Seek is the only
        /// way to move it elsewhere.
        /// </summary>
        private readonly byte[] _bytes;
        private int _position;
        /// <summary>
        /// Set by ReadTopLevelValue when an object opens with a dictionary, then read by
        /// ReadStreamBody for the /Length. This is why the object value must be read before the
        /// stream header.
        /// </summary>
        private PdfDictionary? _topLevelDictionary;

        public Lexer(byte[] bytes) => _bytes = bytes;

        public int Position => _position;

        public PdfDictionary? CurrentTopLevelDictionary => _topLevelDictionary;

        public void Seek(int position) => _position = position;

        public void Advance() => _position++;

        public void SkipWhitespace()
        {
            while (_position < _bytes.Length)
            {
                byte b = _bytes[_position];
                // These are the six PDF whitespace bytes: NUL, tab, line feed, form feed, carriage
                // return and space.
                if (b is 0 or 9 or 10 or 12 or 13 or 32)
                {
                    _position++;
                }
                else if (b == '%')
                {
                    SkipToEndOfLine();
                }
                else
                {
                    break;
                }
            }
        }

        public void SkipToEndOfLine()
        {
            while (_position < _bytes.Length && _bytes[_position] is not (10 or 13))
                _position++;
            SkipLineBreak();
        }

        /// <summary>
        /// Consumes exactly one end-of-line marker, whether CR LF, a lone LF or a lone CR, and
        /// nothing more.
        /// </summary>
        private void SkipLineBreak()
        {
            if (_position < _bytes.Length && _bytes[_position] == 13)
            {
                _position++;
                if (_position < _bytes.Length && _bytes[_position] == 10)
                    _position++;
            }
            else if (_position < _bytes.Length && _bytes[_position] == 10)
            {
                _position++;
            }
        }

        public void ExpectKeyword(string keyword)
        {
            if (!TryExpectKeyword(keyword))
                throw new PdfA3TransformException($"Expected '{keyword}' at byte {_position} but found {Describe(_position)}.");
        }

        public bool TryExpectKeyword(string keyword)
        {
            SkipWhitespace();
            // The check that the keyword fits inside the file must come first, because the
            // comparison loop indexes ahead of the cursor.
            if (_position + keyword.Length > _bytes.Length)
                return false;
            for (int i = 0; i < keyword.Length; i++)
            {
                if (_bytes[_position + i] != keyword[i])
                    return false;
            }
            // The cursor moves only on a full match, so a failed try leaves the position just past
            // the skipped whitespace.
            _position += keyword.Length;
            return true;
        }

        private string Describe(int position)
        {
            if (position >= _bytes.Length)
                return "end of file";
            byte b = _bytes[position];
            // Printable ASCII bytes are shown as characters in error messages, and all others as
            // hexadecimal.
            return b >= 32 && b < 127 ? $"'{(char)b}'" : $"byte 0x{b:X2}";
        }

        public bool TryPeekDigit()
        {
            SkipWhitespace();
            return _position < _bytes.Length && IsDigit(_bytes[_position]);
        }

        /// <summary>
        /// Reads an unsigned-looking integer as used in xref tables and trailers. For example,
        /// "0000000017" yields 17. The first byte must be a digit, so "-1" is rejected here.
        /// </summary>
        public long ReadNumber()
        {
            SkipWhitespace();
            int start = _position;
            // Sign characters are consumed along with digits. Text such as "12-3" is then rejected
            // by long.TryParse rather than split into two tokens.
            while (_position < _bytes.Length && (IsDigit(_bytes[_position]) || _bytes[_position] is (byte)'+' or (byte)'-'))
                _position++;
            if (start == _position || !IsDigit(_bytes[start]))
                throw new PdfA3TransformException($"Expected a number at byte {start}.");
            string text = Encoding.Latin1.GetString(_bytes, start, _position - start);
            if (!long.TryParse(text, out long value))
                throw new PdfA3TransformException($"'{text}' at byte {start} is not a valid integer.");
            return value;
        }

        public char ReadTypeChar()
        {
            SkipWhitespace();
            if (_position >= _bytes.Length)
                throw new PdfA3TransformException("Unexpected end of file in a cross-reference entry.");
            // The cursor advances past the byte before it is validated, but an invalid byte throws
            // anyway.
            char c = (char)_bytes[_position++];
            if (c != 'f' && c != 'n')
                throw new PdfA3TransformException($"Unexpected cross-reference entry type '{c}'.");
            return c;
        }

        public PdfValue ReadTopLevelValue()
        {
            // A top-level '<' '<' introduces a dictionary that may be the stream dictionary of the enclosing object.
            SkipWhitespace();
            // The two-byte lookahead tells a dictionary "<<" apart from a hexadecimal string that
            // starts with a single '<'.
            if (_position + 1 < _bytes.Length && _bytes[_position] == '<' && _bytes[_position + 1] == '<')
            {
                _topLevelDictionary = ReadDictionary();
                return _topLevelDictionary;
            }
            return ReadValue();
        }

        public PdfValue ReadValue()
        {
            // ReadValue recurses through ReadArray and ReadDictionary, so this guard bounds
            // nesting depth the same way the reference walk does.
            if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
                throw new PdfA3TransformException($"PDF values are nested too deeply at byte {_position}.");
            SkipWhitespace();
            if (_position >= _bytes.Length)
                throw new PdfA3TransformException("Unexpected end of file while reading a PDF value.");

            // The first byte selects the value kind. Anything unrecognised falls through to number
            // parsing, which throws if no numeric characters are present.
            return _bytes[_position] switch
            {
                (byte)'/' => ReadName(),
                (byte)'(' => new PdfString(ReadLiteralString(), false),
                (byte)'<' when PeekAt(1) == '<' => ReadDictionary(),
                (byte)'<' => new PdfString(ReadHexString(), true),
                (byte)'[' => ReadArray(),
                (byte)'t' => ReadKeywordValue("true", new PdfBoolean(true)),
                (byte)'f' => ReadKeywordValue("false", new PdfBoolean(false)),
                (byte)'n' => ReadKeywordValue("null", PdfNull.Instance),
                _ => ReadNumberOrReference()
            };
        }

        public bool TryReadStreamHeader()
        {
            const string keyword = "stream";
            SkipWhitespace();
            if (_position + keyword.Length > _bytes.Length)
                return false;
            for (int i = 0; i < keyword.Length; i++)
            {
                if (_bytes[_position + i] != keyword[i])
                    return false;
            }
            int end = _position + keyword.Length;
            // The byte after "stream" must be a delimiter or whitespace, so a token such as
            // "streamx" is not mistaken for the keyword.
            if (end < _bytes.Length && !IsDelimiterOrWhitespace(_bytes[end]))
                return false;
            _position = end;
            // The single line break after "stream" belongs to the keyword, so the body data starts
            // right after it.
            SkipLineBreak();
            return true;
        }

        public byte[] ReadStreamBody()
        {
            // Only a direct integer /Length is accepted. An indirect reference such as "12 0 R" is
            // read as a PdfReference, not a PdfNumber, and is rejected.
            if (_topLevelDictionary?.Get("Length") is not PdfNumber lengthNumber || lengthNumber.IntegerValue is not long declaredLength)
                throw new PdfA3TransformException("A PDF stream has no direct /Length; only PDFs with direct stream lengths are supported.");
            int length = (int)declaredLength;
            if (length < 0 || _position + length > _bytes.Length)
                throw new PdfA3TransformException("A PDF stream declares a length beyond the end of the file.");
            // The range expression on an array copies the bytes into a new array, so the stream
            // data does not share storage with the input.
            byte[] data = _bytes[_position..(_position + length)];
            _position += length;
            // Whitespace before "endstream" is allowed, which covers the usual line break that
            // follows the data.
            SkipWhitespace();
            if (!TryExpectKeyword("endstream"))
                throw new PdfA3TransformException("A PDF stream is not terminated by endstream.");
            return data;
        }

        private static bool IsDigit(byte b) => b is >= (byte)'0' and <= (byte)'9';

        private static bool IsDelimiterOrWhitespace(byte b) =>
            b is 0 or 9 or 10 or 12 or 13 or 32
                or (byte)'%' or (byte)'(' or (byte)')' or (byte)'/' or (byte)'<' or (byte)'>'
                or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}';

        /// <summary>
        /// Reading past the end yields 0 instead of throwing, which lets callers test for
        /// "&lt;&lt;" or "&gt;&gt;" near the end of the file.
        /// </summary>
        private byte PeekAt(int offset) => _position + offset >= _bytes.Length ? (byte)0 : _bytes[_position + offset];

        /// <summary>
        /// Matches the keyword byte by byte and returns the given value. For example, "fals" at the
        /// end of the file throws instead of producing false.
        /// </summary>
        private PdfValue ReadKeywordValue(string keyword, PdfValue result)
        {
            foreach (char c in keyword)
            {
                if (_position >= _bytes.Length || _bytes[_position] != c)
                    throw new PdfA3TransformException($"Malformed keyword at byte {_position}.");
                _position++;
            }
            return result;
        }

        /// <summary>
        /// PDF references look like "12 0 R", so after one number the reader looks ahead for a
        /// second number followed by 'R'. For example, "12 0 R" yields reference 12 generation 0.
        /// </summary>
        private PdfValue ReadNumberOrReference()
        {
            double first = ReadReal();
            int checkpoint = _position;
            SkipWhitespace();
            if (_position < _bytes.Length && IsDigit(_bytes[_position]))
            {
                double second = ReadReal();
                SkipWhitespace();
                if (_position < _bytes.Length && _bytes[_position] == 'R')
                {
                    _position++;
                    return new PdfReference((int)first, (int)second);
                }
            }
            // When no 'R' follows, the cursor returns to just after the first number. In "[1 2 3]"
            // the first read yields 1, and 2 and 3 are read again later.
            _position = checkpoint;
            // Values that are whole numbers become integer PdfNumbers. For example, "3" and "3.0"
            // both give an integer 3, while "0.5" keeps the double form.
            return double.IsInteger(first) ? new PdfNumber((long)first) : new PdfNumber(first);
        }

        private double ReadReal()
        {
            SkipWhitespace();
            int start = _position;
            // Exponent letters are consumed as well, so text like "1e3" parses as 1000 under the
            // invariant culture.
            while (_position < _bytes.Length && (IsDigit(_bytes[_position]) || _bytes[_position] is (byte)'+' or (byte)'-' or (byte)'.' or (byte)'e' or (byte)'E'))
                _position++;
            if (start == _position)
                throw new PdfA3TransformException($"Expected a number at byte {start}.");
            string text = Encoding.Latin1.GetString(_bytes, start, _position - start);
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                throw new PdfA3TransformException($"'{text}' at byte {start} is not a number.");
            return value;
        }

        private PdfName ReadName()
        {
            _position++; // '/'
            using var builder = new MemoryStream();
            while (_position < _bytes.Length)
            {
                byte b = _bytes[_position];
                if (IsDelimiterOrWhitespace(b))
                    break;
                // A '#' followed by two hex digits becomes that byte. For example, "/A#20B" reads
                // as "A B". A '#' without valid hex is kept literally.
                if (b == '#' && _position + 2 < _bytes.Length
                    && byte.TryParse(Encoding.Latin1.GetString(_bytes, _position + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte decoded))
                {
                    builder.WriteByte(decoded);
                    _position += 3;
                }
                else
                {
                    builder.WriteByte(b);
                    _position++;
                }
            }
            // Latin-1 maps each byte to one char, so the name keeps every byte value from 0 to 255
            // unchanged.
            return new PdfName(Encoding.Latin1.GetString(builder.ToArray()));
        }

        private byte[] ReadLiteralString()
        {
            _position++; // '('
            using var builder = new MemoryStream();
            // Unescaped parentheses must balance. Depth counts them, and only the ')' that brings
            // depth back to 0 ends the string.
            int depth = 1;
            while (true)
            {
                if (_position >= _bytes.Length)
                    throw new PdfA3TransformException("An unterminated PDF string.");
                byte b = _bytes[_position++];
                if (b == '\\')
                {
                    // A backslash as the very last byte leaves the loop and reaches the
                    // unterminated-string exception below.
                    if (_position >= _bytes.Length)
                        break;
                    byte escaped = _bytes[_position++];
                    switch (escaped)
                    {
                        case (byte)'n': builder.WriteByte((byte)'\n'); break;
                        case (byte)'r': builder.WriteByte((byte)'\r'); break;
                        case (byte)'t': builder.WriteByte((byte)'\t'); break;
                        case (byte)'b': builder.WriteByte((byte)'\b'); break;
                        case (byte)'f': builder.WriteByte((byte)'\f'); break;
                        // A backslash before a line break is a line continuation. The break,
                        // including a CR LF pair, is dropped from the string.
                        case (byte)'\r':
                            if (_position < _bytes.Length && _bytes[_position] == '\n')
                                _position++;
                            break;
                        case (byte)'\n':
                            break;
                        // Octal escapes take up to three digits. For example, "\101" is 1, then
                        // 1*8+0=8, then 8*8+1=65, which is 'A'.
                        case >= (byte)'0' and <= (byte)'7':
                            int octal = escaped - '0';
                            int digits = 1;
                            while (digits < 3 && _position < _bytes.Length && _bytes[_position] is >= (byte)'0' and <= (byte)'7')
                            {
                                octal = octal * 8 + (_bytes[_position++] - '0');
                                digits++;
                            }
                            builder.WriteByte((byte)octal);
                            break;
                        default:
                            // Any other escaped byte stands for itself, which is how "\(", "\)"
                            // and "\\" produce literal characters.
                            builder.WriteByte(escaped);
                            break;
                    }
                    continue;
                }
                if (b == '(')
                    depth++;
                else if (b == ')' && --depth == 0)
                    return builder.ToArray();
                // Nested parentheses stay in the text. For example, "(a(b)c)" yields "a(b)c".
                builder.WriteByte(b);
            }
            throw new PdfA3TransformException("An unterminated PDF string.");
        }

        private byte[] ReadHexString()
        {
            _position++; // '<'
            using var builder = new MemoryStream();
            var pending = new List<byte>(2);
            while (true)
            {
                if (_position >= _bytes.Length)
                    throw new PdfA3TransformException("An unterminated hexadecimal PDF string.");
                byte b = _bytes[_position++];
                if (b == '>')
                {
                    // An odd final digit is padded with a zero nibble. For example, "<ABC>" yields
                    // the bytes AB and C0.
                    if (pending.Count == 1)
                        builder.WriteByte((byte)(ToHexValue(pending[0]) << 4));
                    return builder.ToArray();
                }
                if (IsHexDigit(b))
                {
                    pending.Add(b);
                    if (pending.Count == 2)
                    {
                        builder.WriteByte((byte)(ToHexValue(pending[0]) << 4 | ToHexValue(pending[1])));
                        pending.Clear();
                    }
                    continue;
                }
                // Whitespace between digits is skipped. Delimiter bytes are also skipped silently,
                // and any other non-hex byte throws.
                if (!IsDelimiterOrWhitespace(b))
                    throw new PdfA3TransformException($"Invalid hexadecimal string digit '{(char)b}'.");
            }
        }

        private static int ToHexValue(byte b) => b switch
        {
            >= (byte)'0' and <= (byte)'9' => b - '0',
            >= (byte)'a' and <= (byte)'f' => b - 'a' + 10,
            >= (byte)'A' and <= (byte)'F' => b - 'A' + 10,
            _ => throw new PdfA3TransformException("Invalid hexadecimal digit.")
        };

        private static bool IsHexDigit(byte b) => b is >= (byte)'0' and <= (byte)'9' or >= (byte)'a' and <= (byte)'f' or >= (byte)'A' and <= (byte)'F';

        private PdfValue ReadArray()
        {
            _position++; // '['
            var array = new PdfArray();
            while (true)
            {
                SkipWhitespace();
                if (_position >= _bytes.Length)
                    throw new PdfA3TransformException("An unterminated PDF array.");
                // Checking for ']' before each ReadValue allows empty arrays and lets whitespace
                // appear anywhere between items.
                if (_bytes[_position] == ']')
                {
                    _position++;
                    return array;
                }
                array.Add(ReadValue());
            }
        }

        private PdfDictionary ReadDictionary()
        {
            _position += 2; // '<<'
            var dictionary = new PdfDictionary();
            while (true)
            {
                SkipWhitespace();
                if (_position >= _bytes.Length)
                    throw new PdfA3TransformException("An unterminated PDF dictionary.");
                // The closing ">>" is checked before requiring a key, so "<<>>" reads as an empty
                // dictionary.
                if (_bytes[_position] == '>' && PeekAt(1) == '>')
                {
                    _position += 2;
                    return dictionary;
                }
                if (_bytes[_position] != '/')
                    throw new PdfA3TransformException($"Expected a dictionary key at byte {_position}.");
                // Keys must be names. Each value is read with ReadValue, which consumes the
                // reference form "n g R" as a single value.
                PdfName key = ReadName();
                PdfValue value = ReadValue();
                dictionary.Set(key.Name, value);
            }
        }
    }
}
