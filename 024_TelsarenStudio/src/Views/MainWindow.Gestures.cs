using System;
using Avalonia.Input;

namespace Telsaren.Studio.Views;

/// <summary>
/// The main window's keyboard shortcuts, with Cmd on macOS where other systems use Ctrl, in the
/// style of App.IsSettingsKeyGesture.
/// </summary>
public partial class MainWindow
{
    private static KeyModifiers Command(bool isMac) => isMac ? KeyModifiers.Meta : KeyModifiers.Control;

    /// <summary>Save: Ctrl+S, or Cmd+S on macOS.</summary>
    internal static bool IsSaveGesture(Key key, KeyModifiers modifiers, bool isMac) =>
        key == Key.S && modifiers == Command(isMac);

    /// <summary>Save As: Ctrl+Shift+S, or Cmd+Shift+S on macOS.</summary>
    internal static bool IsSaveAsGesture(Key key, KeyModifiers modifiers, bool isMac) =>
        key == Key.S && modifiers == (Command(isMac) | KeyModifiers.Shift);

    /// <summary>Paste without formatting: Ctrl+Shift+V, or Cmd+Shift+V on macOS.</summary>
    internal static bool IsAlternatePasteGesture(Key key, KeyModifiers modifiers, bool isMac) =>
        key == Key.V && modifiers == (Command(isMac) | KeyModifiers.Shift);

    /// <summary>Larger editor font: Ctrl+Plus (with or without Shift, or the keypad key).</summary>
    internal static bool IsIncreaseEditorFontSizeGesture(Key key, KeyModifiers modifiers, bool isMac) =>
        key is Key.OemPlus or Key.Add && (modifiers & ~KeyModifiers.Shift) == Command(isMac);

    /// <summary>Smaller editor font: Ctrl+Minus (or the keypad key).</summary>
    internal static bool IsDecreaseEditorFontSizeGesture(Key key, KeyModifiers modifiers, bool isMac) =>
        key is Key.OemMinus or Key.Subtract && modifiers == Command(isMac);

    /// <summary>Upper case: Ctrl+Shift+U, or Cmd+Shift+U on macOS.</summary>
    internal static bool IsConvertUppercaseGesture(Key key, KeyModifiers modifiers, bool isMac) =>
        key == Key.U && modifiers == (Command(isMac) | KeyModifiers.Shift);

    /// <summary>Lower case: Ctrl+Alt+U, or Cmd+Option+U on macOS.</summary>
    internal static bool IsConvertLowercaseGesture(Key key, KeyModifiers modifiers, bool isMac) =>
        key == Key.U && modifiers == (Command(isMac) | KeyModifiers.Alt);

    /// <summary>Find: Ctrl+F, or Cmd+F on macOS.</summary>
    internal static bool IsFindGesture(Key key, KeyModifiers modifiers, bool isMac) =>
        key == Key.F && modifiers == Command(isMac);

    /// <summary>Replace: Ctrl+H, or Cmd+Option+F on macOS (Cmd+H hides the application there).</summary>
    internal static bool IsReplaceGesture(Key key, KeyModifiers modifiers, bool isMac) =>
        isMac
            ? key == Key.F && modifiers == (KeyModifiers.Meta | KeyModifiers.Alt)
            : key == Key.H && modifiers == KeyModifiers.Control;

    /// <summary>Find in solution: the find gesture with Shift added.</summary>
    internal static bool IsFindInSolutionGesture(Key key, KeyModifiers modifiers, bool isMac) =>
        key == Key.F && modifiers == (Command(isMac) | KeyModifiers.Shift);

    /// <summary>Replace in solution: the replace gesture with Shift added.</summary>
    internal static bool IsReplaceInSolutionGesture(Key key, KeyModifiers modifiers, bool isMac) =>
        isMac
            ? key == Key.F && modifiers == (KeyModifiers.Meta | KeyModifiers.Alt | KeyModifiers.Shift)
            : key == Key.H && modifiers == (KeyModifiers.Control | KeyModifiers.Shift);

    /// <summary>Go to line: Ctrl+G, or Cmd+L on macOS.</summary>
    internal static bool IsGoToLineGesture(Key key, KeyModifiers modifiers, bool isMac) =>
        isMac ? key == Key.L && modifiers == KeyModifiers.Meta : key == Key.G && modifiers == KeyModifiers.Control;

    /// <summary>Duplicate: Ctrl+D, or Cmd+D on macOS.</summary>
    internal static bool IsDuplicateGesture(Key key, KeyModifiers modifiers, bool isMac) =>
        key == Key.D && modifiers == Command(isMac);

    /// <summary>The duplicate gesture as a menu shows it.</summary>
    internal static KeyGesture CreateDuplicateKeyGesture(bool isMac) => new(Key.D, Command(isMac));

    /// <summary>
    /// Toggle comment: Ctrl+/ or Cmd+/. The typed symbol is checked as well as the key, because
    /// '/' sits on different keys on different layouts.
    /// </summary>
    internal static bool IsToggleCommentGesture(Key key, string? keySymbol, KeyModifiers modifiers) =>
        (keySymbol == "/" || key is Key.OemQuestion or Key.Divide) && modifiers == Command(OperatingSystem.IsMacOS());

    /// <summary>The IDE script gestures as the Scripts menu shows them: Ctrl+Alt (Cmd+Option) with a letter.</summary>
    internal static KeyGesture CreateNewIdeScriptKeyGesture(bool isMac) => new(Key.N, Command(isMac) | KeyModifiers.Alt);

    internal static KeyGesture CreateOpenIdeScriptKeyGesture(bool isMac) => new(Key.O, Command(isMac) | KeyModifiers.Alt);

    internal static KeyGesture CreateRunIdeScriptKeyGesture(bool isMac) => new(Key.R, Command(isMac) | KeyModifiers.Alt);

    internal static KeyGesture CreateDebugIdeScriptKeyGesture(bool isMac) => new(Key.D, Command(isMac) | KeyModifiers.Alt);

    internal static KeyGesture CreateStopIdeScriptKeyGesture(bool isMac) => new(Key.OemPeriod, Command(isMac) | KeyModifiers.Alt);
}
