/*
 * Gives three choices for a text selection: clear it within the window, or retain it either hidden
 * or visible.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ColorTextBlock.Avalonia;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Markdig.Renderers;
using Markdig.Helpers;
using RenderContext = Markdig.Renderers.IMarkdownRenderer;
using ColorCode.Styling;
using Avalonia.Skia;
using Telsaren.MarkdownCore;

namespace Telsaren.StdLib.Desktop;

public enum TextSelectionFocusBehaviour
{
    ClearWithinWindow,
    RetainHidden,
    RetainVisible
}
