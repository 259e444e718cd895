using System;
using Avalonia.Controls;
using Markdown.Avalonia;

namespace Telsaren.Studio.Views;

/// <summary>
/// The MarkdownViewer sample of the theme editor's preview gallery: a bordered Markdown view
/// that takes the theme being edited, like the other gallery samples.
/// </summary>
internal static class MarkdownViewerMethods
{
    public sealed class MarkdownViewerState
    {
        private readonly MarkdownScrollViewer _viewer = new();

        public MarkdownViewerState()
        {
            Border = new Border { Child = _viewer };
        }

        public Border Border { get; }

        public string MarkdownText
        {
            get => _viewer.Markdown ?? "";
            set => _viewer.Markdown = value;
        }
    }

    public static MarkdownViewerState CreateThemePreview(Action<MarkdownViewerState> configure)
    {
        var state = new MarkdownViewerState();
        configure(state);
        return state;
    }
}
