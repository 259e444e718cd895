namespace Telsaren.Studio.Services;

public static partial class TelsarenIndentationEngine
{
    /// <summary>
    /// The canonical closing line of the block that <paramref name="trimmedLine"/> opens, or null
    /// when the line opens no block. Block completion (Shift+Return) inserts it.
    /// </summary>
    internal static string? GetBlockCloser(string trimmedLine) => GetOpenerKind(trimmedLine) switch
    {
        BlockKind.Class => "End Class",
        BlockKind.Interface => "End Interface",
        BlockKind.Module => "End Module",
        BlockKind.Enum => "End Enum",
        BlockKind.Constructor => "End Constructor",
        BlockKind.Destructor => "End Destructor",
        BlockKind.Sub => "End Sub",
        BlockKind.Function => "End Function",
        BlockKind.Get => "End Get",
        BlockKind.Set => "End Set",
        BlockKind.ConditionalCompilation => "@EndIf",
        BlockKind.If => "End If",
        BlockKind.Select => "End Select",
        BlockKind.While => "Wend",
        BlockKind.For => "Next",
        BlockKind.Do => "Loop",
        BlockKind.Try => "End Try",
        BlockKind.Event => "End Event",
        BlockKind.Lock => "End Lock",
        _ => null
    };
}
