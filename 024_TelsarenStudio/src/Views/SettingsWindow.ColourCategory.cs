/*
 * Adds to the partial SettingsWindow class a private three-member enum whose integer values are
 * set explicitly to 0, 1 and 2.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Telsaren.AppThemes;
using Telsaren.Studio.Views;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Highlighting.Xshd;
using AvaloniaEdit.Indentation;
using AvaloniaEdit.Rendering;
using Markdown.Avalonia;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Controls;

namespace Telsaren.Studio.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Because it is private and nested, only code inside SettingsWindow's partial declarations can
    /// use this enum.
    /// </summary>
    private enum ColourCategory
    {
        /// <summary>
        /// The explicit numbers keep each member's integer value fixed even if the members are
        /// reordered.
        /// </summary>
        Token = 0,
        Editor = 1,
        Markdown = 2,
    }
}
