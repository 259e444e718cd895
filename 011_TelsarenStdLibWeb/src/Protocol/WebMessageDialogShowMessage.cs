/*
 * Message describing a dialog's texts, icon code, three captions and escape result.
 */
namespace Telsaren.StdLib.Web.Protocol;

using Telsaren.StdLib.Web.Dialogs;

public sealed record WebMessageDialogShowMessage(
    string DialogId,
    string Title,
    string Message,
    string Explanation,
    int Icon,
    string ActionCaption,
    string CancelCaption,
    string AlternateCaption,
    string EscapeResult)
{
    /// <summary>
    /// Not a positional parameter, so only code in this assembly can set it.
    /// </summary>
    internal WebMessageDialogMarkdown? Markdown { get; init; }
}
