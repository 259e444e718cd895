/*
 * Serialises an in-memory PDF object graph to bytes in the classic layout: header, numbered
 * indirect objects, cross-reference table, trailer and startxref. Write drives the process. It
 * first sets the trailer's Size entry on the passed document itself, then writes objects in the
 * enumeration order of document.Objects, recording each one's byte offset, and finally builds an
 * xref table covering every number from 0 to the highest used. WriteValue recurses through arrays,
 * dictionaries and streams, handing dictionaries to WriteDictionary, names to WriteName and
 * numbers to FormatNumber. All syntax goes through Latin-1, so each character becomes exactly one
 * byte.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Telsaren.StdLib.Desktop.PdfA3;

internal static class PdfWriter
{
    public static byte[] Write(PdfDocument document, int minorVersion)
    {
        using var stream = new MemoryStream();
        using var binaryWriter = new BinaryWriter(stream, Encoding.Latin1, leaveOpen: true);
        // The second header line is a comment whose four bytes are all above 127; Latin-1 writes
        // each of them as a single byte.
        binaryWriter.Write(Encoding.Latin1.GetBytes($"%PDF-1.{minorVersion}\n%\u00E2\u00E3\u00CF\u00D3\n"));

        // With no objects the maximum is 0, so Size becomes 1 and the xref holds only the free
        // entry 0. With objects 1, 2 and 5, Size is 6 and the xref header reads "0 6".
        var maxObjectNumber = document.Objects.Count == 0 ? 0 : document.Objects.Keys.Max();
        document.Trailer.Set("Size", new PdfNumber((long)(maxObjectNumber + 1)));
        var offsets = new SortedDictionary<int, long>();
        foreach (var (objectNumber, value) in document.Objects)
        {
            // The offset is taken before the "N 0 obj" header, because xref entries must point at
            // the header's first byte. Every object is written with generation 0.
            offsets[objectNumber] = binaryWriter.BaseStream.Position;
            binaryWriter.Write(Encoding.Latin1.GetBytes($"{objectNumber} 0 obj\n"));
            WriteValue(binaryWriter, value, document);
            binaryWriter.Write(Encoding.Latin1.GetBytes("\nendobj\n"));
        }

        var xrefOffset = binaryWriter.BaseStream.Position;
        binaryWriter.Write(Encoding.Latin1.GetBytes($"xref\n0 {maxObjectNumber + 1}\n"));
        // Entry 0 heads the free list with generation 65535. Each entry is exactly 20 bytes: a
        // 10-digit offset, a space, a 5-digit generation, a space, a keyword, a space and a
        // newline.
        binaryWriter.Write(Encoding.Latin1.GetBytes("0000000000 65535 f \n"));
        for (var objectNumber = 1; objectNumber <= maxObjectNumber; objectNumber++)
        {
            if (offsets.TryGetValue(objectNumber, out var offset))
            {
                // D10 zero-pads the offset, so 1234 becomes 0000001234.
                binaryWriter.Write(Encoding.Latin1.GetBytes($"{offset:D10} 00000 n \n"));
            }
            else
            {
                // Unused numbers become free entries, so the table stays contiguous; objects 1 and
                // 5 alone still give rows for 2, 3 and 4.
                binaryWriter.Write(Encoding.Latin1.GetBytes("0000000000 65535 f \n"));
            }
        }
        binaryWriter.Write(Encoding.Latin1.GetBytes("trailer\n"));
        WriteValue(binaryWriter, document.Trailer, document);
        // startxref gives the byte position of the "xref" keyword recorded above.
        binaryWriter.Write(Encoding.Latin1.GetBytes($"\nstartxref\n{xrefOffset}\n%%EOF\n"));
        // Flushes any bytes still buffered in the writer before the stream is copied out.
        binaryWriter.Flush();
        return stream.ToArray();
    }

    private static void WriteValue(BinaryWriter writer, PdfValue value, PdfDocument document)
    {
        switch (value)
        {
            case PdfName name:
                WriteName(writer, name.Name);
                break;
            case PdfString text:
                // Each byte becomes two uppercase hex digits, so bytes 0x0A 0xFF are written as
                // <0AFF>.
                if (text.Hex)
                {
                    writer.Write(Encoding.Latin1.GetBytes("<"));
                    writer.Write(Encoding.Latin1.GetBytes(Convert.ToHexString(text.Bytes)));
                    writer.Write(Encoding.Latin1.GetBytes(">"));
                }
                else
                {
                    writer.Write(Encoding.Latin1.GetBytes("("));
                    // Parentheses, backslash and the listed control bytes are backslash-escaped.
                    // Every other byte, including those above 127, is written raw.
                    foreach (var b in text.Bytes)
                    {
                        switch (b)
                        {
                            case (byte)'(':
                                writer.Write(Encoding.Latin1.GetBytes("\\(")); break;
                            case (byte)')':
                                writer.Write(Encoding.Latin1.GetBytes("\\)")); break;
                            case (byte)'\\':
                                writer.Write(Encoding.Latin1.GetBytes("\\\\")); break;
                            case (byte)'\n':
                                writer.Write(Encoding.Latin1.GetBytes("\\n")); break;
                            case (byte)'\r':
                                writer.Write(Encoding.Latin1.GetBytes("\\r")); break;
                            case (byte)'\t':
                                writer.Write(Encoding.Latin1.GetBytes("\\t")); break;
                            case (byte)'\b':
                                writer.Write(Encoding.Latin1.GetBytes("\\b")); break;
                            case (byte)'\f':
                                writer.Write(Encoding.Latin1.GetBytes("\\f")); break;
                            default:
                                writer.Write(b); break;
                        }
                    }
                    writer.Write(Encoding.Latin1.GetBytes(")"));
                }
                break;
            case PdfNumber number:
                writer.Write(Encoding.Latin1.GetBytes(FormatNumber(number)));
                break;
            case PdfBoolean boolean:
                writer.Write(Encoding.Latin1.GetBytes(boolean.Value ? "true" : "false"));
                break;
            case PdfNull:
                writer.Write(Encoding.Latin1.GetBytes("null"));
                break;
            case PdfReference reference:
                writer.Write(Encoding.Latin1.GetBytes($"{reference.ObjectNumber} {reference.Generation} R"));
                break;
            case PdfArray array:
                writer.Write(Encoding.Latin1.GetBytes("["));
                for (var i = 0; i < array.Items.Count; i++)
                {
                    // Items are separated by single spaces, and an empty array is written as [].
                    if (i > 0)
                    {
                        writer.Write((byte)' ');
                    }
                    WriteValue(writer, array.Items[i], document);
                }
                writer.Write(Encoding.Latin1.GetBytes("]"));
                break;
            case PdfDictionary dictionary:
                WriteDictionary(writer, dictionary, document);
                break;
            case PdfStream stream:
                writer.Write(Encoding.Latin1.GetBytes("<<\n"));
                foreach (var (key, entry) in stream.Dictionary.Entries)
                {
                    // Any stored Length entry is dropped and replaced below by the real data
                    // length, so the declared length always matches Data.
                    if (!string.Equals(key.Name, "Length", StringComparison.Ordinal))
                    {
                        writer.Write((byte)'/');
                        writer.Write(Encoding.Latin1.GetBytes(key.Name));
                        writer.Write((byte)' ');
                        WriteValue(writer, entry, document);
                        writer.Write((byte)'\n');
                    }
                }
                writer.Write(Encoding.Latin1.GetBytes($"/Length {stream.Data.Length}\n>>\nstream\n"));
                writer.Write(stream.Data);
                // The newline before endstream comes after Data and is not counted in Length.
                writer.Write(Encoding.Latin1.GetBytes("\nendstream"));
                break;
            default:
                // A value subclass not matched above stops serialisation with an exception.
                throw new PdfA3TransformException($"Unexpected PDF value type {value.GetType().Name} while serialising.");
        }
    }

    private static void WriteDictionary(BinaryWriter writer, PdfDictionary dictionary, PdfDocument document)
    {
        // Each key is preceded by a space and no space comes before the closing delimiter, so an
        // empty dictionary is written as <<>>.
        writer.Write(Encoding.Latin1.GetBytes("<<"));
        foreach (var (key, value) in dictionary.Entries)
        {
            writer.Write((byte)' ');
            WriteName(writer, key.Name);
            writer.Write((byte)' ');
            WriteValue(writer, value, document);
        }
        writer.Write(Encoding.Latin1.GetBytes(">>"));
    }

    private static void WriteName(BinaryWriter writer, string name)
    {
        writer.Write((byte)'/');
        foreach (var b in Encoding.Latin1.GetBytes(name))
        {
            // Regular characters are printable ASCII (33..126), excluding the delimiter bytes.
            if (b is >= 33 and <= 126 && b != 0x28 && b != 0x29 && b != 0x3C && b != 0x3E && b != 0x5B
                && b != 0x5D && b != 0x7B && b != 0x7D && b != 0x2F && b != 0x25)
            {
                writer.Write(b);
            }
            else
            {
                // Each excluded byte is written as # plus two uppercase hex digits, so a space
                // inside a name becomes #20.
                writer.Write(Encoding.Latin1.GetBytes($"#{b:X2}"));
            }
        }
    }

    internal static string FormatNumber(PdfNumber number)
    {
        // An exact integer value takes precedence over any real value.
        if (number.IntegerValue is {} exactInteger)
        {
            return exactInteger.ToString(CultureInfo.InvariantCulture);
        }
        var numeric = number.RealValue!.Value;
        // The range check keeps the cast to long valid. A whole number such as 1e20 fails it and
        // falls through to the decimal format, which prints all of its digits.
        if (double.IsInteger(numeric) && Math.Abs(numeric) < long.MaxValue)
        {
            return ((long)numeric).ToString(CultureInfo.InvariantCulture);
        }
        // Keeps at most six decimals and drops trailing zeros, so 2.5 gives "2.5" and 1/3 gives
        // "0.333333".
        var text = numeric.ToString("0.######", CultureInfo.InvariantCulture);
        return text.Length == 0 ? "0" : text;
    }
}
