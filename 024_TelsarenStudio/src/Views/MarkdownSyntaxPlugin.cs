/*
 * Replaces Markdown.Avalonia's rendering of fenced code blocks. The plugin registers a block
 * override for the library's code-block parser. The override finds the closing fence and passes
 * the code and its language to CreateCodeBlock. That method wraps a read-only AvaloniaEdit
 * TextEditor in a grid, with an optional copy button, inside a border that carries the library's
 * code-block class, so the block keeps the library's code-block styling.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using AvaloniaEdit;
using Markdown.Avalonia;
using Markdown.Avalonia.Parsers;
using Markdown.Avalonia.Plugins;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Editor;

/// <summary>
/// Shows the fenced code blocks of rendered Markdown in a read-only code editor, with the
/// Studio's Telsaren highlighting for Telsaren code (a block with no language or "telsaren").
/// ShowCodeCopyButton adds a button that copies the block's code.
/// </summary>
public sealed class MarkdownSyntaxPlugin : IMdAvPlugin
{
    /// <summary>
    /// Read each time a block is built, so changing it affects only blocks rendered afterwards.
    /// </summary>
    public bool ShowCodeCopyButton { get; set; }

    public void Setup(SetupInfo info) => info.Register(new CodeBlockOverride(this, info));

    private sealed class CodeBlockOverride(MarkdownSyntaxPlugin plugin, SetupInfo info) : IBlockOverride
    {
        public string ParserName => "CodeBlocksWithLangEvaluator";

        public IEnumerable<Control>? Convert(
            string text,
            Match match,
            ParseStatus status,
            IMarkdownEngine engine,
            out int parseTextBegin,
            out int parseTextEnd)
        {
            // Group 1 is the opening fence and group 2 the language; the code runs up to the line
            // that repeats the fence.
            var closing = new Regex($"\n[ ]*{Regex.Escape(match.Groups[1].Value)}[ ]*\n")
                .Match(text, match.Index + match.Length);
            // The closing fence must stand on its own line, may be indented with spaces, and must
            // be followed by a newline; the search starts right after the opening match. For
            // example, with an opening match ending at index 20 and "\n```\n" at index 50, the
            // code is text[20..50] and the block consumes text up to index 55.
            int codeEnd;
            if (closing.Success)
            {
                codeEnd = closing.Index;
                parseTextEnd = closing.Index + closing.Length;
            }
            else if (info.EnablePreRenderingCodeBlock)
            {
                // With no closing fence and pre-rendering enabled, the rest of the text is taken
                // as code.
                codeEnd = text.Length;
                parseTextEnd = text.Length;
            }
            else
            {
                // Otherwise the override declines with -1 positions and null, which leaves the
                // text to the library.
                parseTextBegin = parseTextEnd = -1;
                return null;
            }

            // The consumed range begins at the opening fence, so the whole block, fences included,
            // is replaced.
            parseTextBegin = match.Index;
            var codeStart = match.Index + match.Length;
            var code = text[codeStart..codeEnd];
            // The language is trimmed, so " Telsaren " still selects the Studio highlighting.
            return [plugin.CreateCodeBlock(match.Groups[2].Value.Trim(), code)];
        }
    }

    private Control CreateCodeBlock(string language, string code)
    {
        var editor = new TextEditor
        {
            Text = code,
            IsReadOnly = true,
            ShowLineNumbers = false,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Only an empty language or "telsaren" in any case gets the Studio highlighting, loaded
        // for the dark or light theme current when the block is built; other languages show as
        // plain text.
        if (language.Length == 0 || string.Equals(language, "telsaren", StringComparison.OrdinalIgnoreCase))
            editor.SyntaxHighlighting = SyntaxHighlightingLoader.Load(EditorTheme.IsDarkTheme());

        var grid = new Grid();
        grid.Children.Add(editor);
        if (ShowCodeCopyButton)
        {
            var copy = new Button
            {
                Content = "Copy",
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(4),
            };
            // The handler copies the code captured when the block was built; with no top level or
            // clipboard the click does nothing.
            copy.Click += async (_, _) =>
            {
                if (TopLevel.GetTopLevel(copy)?.Clipboard is { } clipboard)
                    await clipboard.SetTextAsync(code);
            };
            grid.Children.Add(copy);
        }

        var border = new Border { Child = grid };
        border.Classes.Add(Markdown.Avalonia.Markdown.CodeBlockClass);
        return border;
    }
}
