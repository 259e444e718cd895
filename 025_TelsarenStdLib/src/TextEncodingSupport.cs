using System.Text;

namespace Telsaren.StdLib;

/// <summary>The .NET encoding of a script TextEncoding value (UTF8 0, ASCII 1, UTF16 2, Latin1 3).</summary>
internal static class TextEncodingSupport
{
    public static Encoding Resolve(long textEncoding) => textEncoding switch
    {
        1 => Encoding.ASCII,
        2 => Encoding.Unicode,
        3 => Encoding.Latin1,
        _ => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
    };
}
