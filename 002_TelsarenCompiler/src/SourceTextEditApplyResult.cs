/*
 * Outcome of applying a text edit: Applied means success with an empty error, while Rejected
 * carries the text and an error message.
 */
namespace Telsaren.Compiler;

public sealed record SourceTextEditApplyResult(bool Success, string Text, string Error)
{
	public static SourceTextEditApplyResult Applied(string text) => new(true, text, "");

	public static SourceTextEditApplyResult Rejected(string text, string error) => new(false, text, error);
}
