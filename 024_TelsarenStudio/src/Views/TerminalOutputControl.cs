/*
 * An Avalonia control that shows a program's standard output, error output and operating-system
 * messages in an XTerm terminal buffer, draws that buffer cell by cell, and collects one line of
 * typed input at a time. Each written string is first stored in a capped list of retained chunks
 * and is then written to the terminal only if its kind passes the message filter. Changing that
 * filter or clearing the control recreates the terminal and replays the stored chunks into it.
 * ReadLineAsync opens a line-edit session that key and text events feed until Enter completes the
 * task or cancellation drops it. Scroll state is mirrored into styled properties so a bound scroll
 * bar can both follow and drive the buffer viewport, with a guard flag to stop feedback loops.
 * Nothing appears until Initialize creates the terminal, and writes made before that are only
 * retained.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using XTerm;
using XTerm.Buffer;
using XTerm.Selection;
using XTerm.Options;
using SelectionMode = XTerm.Selection.SelectionMode;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views
{
    /// <summary>
    /// Owns one Terminal at a time, replaced wholesale by ResetTerminal, plus the retained chunk
    /// list that can rebuild it.
    /// </summary>
    public class TerminalOutputControl : Control
    {
        /// <summary>
        /// Absolute buffer line shown at the top of the view. Two-way so a scroll bar can write it,
        /// and external writes scroll through OnViewportYChanged.
        /// </summary>
        public static readonly StyledProperty<double> ViewportYProperty =
            AvaloniaProperty.Register<TerminalOutputControl, double>(
                nameof(ViewportY),
                defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

        /// <summary>
        /// Number of scrollback lines above the live screen (the buffer's YBase). Only
        /// UpdateScrollProperties sets it.
        /// </summary>
        public static readonly StyledProperty<double> ScrollMaximumProperty =
            AvaloniaProperty.Register<TerminalOutputControl, double>(
                nameof(ScrollMaximum),
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        /// <summary>
        /// Visible row count for a bound scroll bar's thumb. It starts at 1 and
        /// UpdateScrollProperties never sets it below 1.
        /// </summary>
        public static readonly StyledProperty<double> ScrollViewportSizeProperty =
            AvaloniaProperty.Register<TerminalOutputControl, double>(
                nameof(ScrollViewportSize),
                defaultValue: 1,
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        /// <summary>
        /// True only when at least one line has scrolled off the top, so there is somewhere to
        /// scroll to.
        /// </summary>
        public static readonly StyledProperty<bool> CanScrollProperty =
            AvaloniaProperty.Register<TerminalOutputControl, bool>(
                nameof(CanScroll),
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        /// <summary>
        /// Controls whether operating-system message chunks are drawn. Preference changes overwrite
        /// it, and any change triggers OnOutputFilterChanged.
        /// </summary>
        public static readonly StyledProperty<bool> ShowOperatingSystemMessagesProperty =
            AvaloniaProperty.Register<TerminalOutputControl, bool>(
                nameof(ShowOperatingSystemMessages),
                defaultValue: true,
                defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

        /// <summary>
        /// Null until Initialize; most members return early while it is null.
        /// </summary>
        private Terminal? _terminal;
        /// <summary>
        /// Cell size measured from the glyph "W". While these are zero, Render, resizing and
        /// pointer-to-cell mapping do nothing.
        /// </summary>
        private double _charWidth;
        private double _charHeight;
        /// <summary>
        /// True from a left-button press until release or capture loss; gates drag updates and
        /// auto-scroll ticks.
        /// </summary>
        private bool _isSelecting;
        /// <summary>
        /// Blink phase of the input cursor. It is forced on when a read starts and after each typed
        /// text so the cursor is visible right after typing.
        /// </summary>
        private bool _cursorVisible = true;
        private DispatcherTimer? _cursorBlinkTimer;
        /// <summary>
        /// Runs only while a selection drag sits in the top or bottom edge band and scrollback
        /// exists.
        /// </summary>
        private DispatcherTimer? _selectionAutoScrollTimer;
        /// <summary>
        /// Last pointer position during a drag, reused by auto-scroll ticks because timer ticks
        /// carry no pointer data.
        /// </summary>
        private Point _selectionPointerPosition;
        /// <summary>
        /// Tick count of the last immediate invalidate, used by RequestInvalidate to coalesce
        /// repaints.
        /// </summary>
        private long _lastRenderTick;
        private bool _pendingInvalidate;
        /// <summary>
        /// Set while UpdateScrollProperties writes ViewportY, so OnViewportYChanged does not treat
        /// that write as a user scroll.
        /// </summary>
        private bool _isUpdatingScrollProperties;
        /// <summary>
        /// Tracks the PreferencesService subscription so attach/detach pairs subscribe once, and
        /// queued preference callbacks after detach do nothing.
        /// </summary>
        private bool _preferencesSubscribed;
        /// <summary>
        /// Fractional wheel lines carried between wheel events by GetWheelScrollLines.
        /// </summary>
        private double _wheelScrollRemainder;
        /// <summary>
        /// Retained output, oldest first; the only source used to rebuild the terminal.
        /// </summary>
        private readonly LinkedList<RetainedOutputChunk> _retainedOutput = new();
        /// <summary>
        /// Running sum of the Text lengths in the retained list. RetainOutput trims it back to the
        /// cap after every call.
        /// </summary>
        private int _retainedOutputCharacters;
        /// <summary>
        /// Set when the filter changed mid-read; the rebuild runs when the read ends.
        /// </summary>
        private bool _rebuildOutputAfterInput;

        // IO state
        private StringBuilder? _inputBuffer;
        /// <summary>
        /// Non-null exactly while a read is pending; IsInputPending is derived from it.
        /// </summary>
        private TaskCompletionSource<string>? _inputTcs;
        /// <summary>
        /// Column and absolute buffer row (YBase + Y) of the cursor when the current read began.
        /// </summary>
        private int _inputStartCol;
        private int _inputStartRow;

        /// <summary>
        /// Console font and size from preferences, replaced by OnPreferencesChanged.
        /// </summary>
        private FontFamily _terminalFont;
        private double _fontSize;
        /// <summary>
        /// Start as EditorTheme values and are replaced by theme resources in RefreshThemeBrushes.
        /// </summary>
        private IBrush _defaultForeground = EditorTheme.TerminalForeground;
        private IBrush _defaultBackground = EditorTheme.TerminalBackground;
        private IBrush _selectionBrush = EditorTheme.TerminalSelection;
        private IBrush _cursorBrush = EditorTheme.TerminalCursor;
        private IBrush DefaultForeground => _defaultForeground;
        private IBrush DefaultBackground => _defaultBackground;
        private IBrush SelectionBrush => _selectionBrush;
        private IBrush CursorBrush => _cursorBrush;
        /// <summary>
        /// Inset of the cell grid. It is applied on both sides when sizing and subtracted when
        /// turning pointer positions into cells.
        /// </summary>
        private const double PaddingLeft = 6;
        private const double PaddingTop = 4;
        /// <summary>
        /// Lines scrolled per unit of wheel delta.
        /// </summary>
        private const double WheelLinesPerDelta = 3;
        private const int DefaultCols = 80;
        private const int DefaultRows = 24;
        private const int ScrollbackLines = 1000;
        private const int MaximumSelectionAutoScrollLines = 8;
        /// <summary>
        /// Cap on retained characters (2,097,152); chunks are at most 16,384 characters so trimming
        /// removes output in bounded steps.
        /// </summary>
        private const int MaximumRetainedOutputCharacters = 2 * 1024 * 1024;
        private const int MaximumRetainedChunkCharacters = 16 * 1024;

        /// <summary>
        /// Class handlers route ViewportY writes into scrolling and filter changes into a rebuild
        /// for every instance.
        /// </summary>
        static TerminalOutputControl()
        {
            ViewportYProperty.Changed.AddClassHandler<TerminalOutputControl>((control, args) => control.OnViewportYChanged(args));
            ShowOperatingSystemMessagesProperty.Changed.AddClassHandler<TerminalOutputControl>((control, _) => control.OnOutputFilterChanged());
        }

        public bool IsInputPending => _inputTcs != null;

        /// <summary>
        /// Loads the font from preferences before Initialize measures the cell size. The terminal
        /// itself is created later.
        /// </summary>
        public TerminalOutputControl()
        {
            Focusable = true;
            ClipToBounds = true;
            IsHitTestVisible = true;
            var prefs = PreferencesService.Load();
            _terminalFont = EditorFontService.Resolve(prefs.ConsoleFontFamily);
            _fontSize = prefs.ConsoleFontSize;
            ActualThemeVariantChanged += OnActualThemeVariantChanged;
            RefreshThemeBrushes();
            SetupContextMenu();
        }

        /// <summary>
        /// Subscribes once, then reapplies current preferences and theme, because both may have
        /// changed while the control was detached.
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            if (!_preferencesSubscribed)
            {
                PreferencesService.Changed += OnPreferencesChanged;
                _preferencesSubscribed = true;
            }
            OnPreferencesChanged(PreferencesService.Load());
            RefreshTheme();
        }

        /// <summary>
        /// Clearing the flag also turns any already-posted OnPreferencesChanged call into a no-op.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            if (_preferencesSubscribed)
            {
                PreferencesService.Changed -= OnPreferencesChanged;
                _preferencesSubscribed = false;
            }
            base.OnDetachedFromVisualTree(e);
        }

        internal void RefreshTheme()
        {
            RefreshThemeBrushes();
            RequestInvalidate();
        }

        private void OnActualThemeVariantChanged(object? sender, EventArgs e)
        {
            RefreshTheme();
        }

        /// <summary>
        /// Looks up four theme keys for the current variant, falling back to EditorTheme for any
        /// that are missing.
        /// </summary>
        private void RefreshThemeBrushes()
        {
            _defaultForeground = ResolveThemeBrush("TerminalForegroundColor", EditorTheme.TerminalForeground);
            _defaultBackground = ResolveThemeBrush("TerminalBackgroundColor", EditorTheme.TerminalBackground);
            _selectionBrush = ResolveThemeBrush("TerminalSelectionColor", EditorTheme.TerminalSelection);
            _cursorBrush = ResolveThemeBrush("TerminalCursorColor", EditorTheme.TerminalCursor);
        }

        /// <summary>
        /// Accepts either a Color resource, wrapped in a new SolidColorBrush, or a brush resource.
        /// Any other resource type or a missing key yields the fallback.
        /// </summary>
        private IBrush ResolveThemeBrush(string key, IBrush fallback)
        {
            if (this.TryFindResource(key, ActualThemeVariant, out object? resource))
            {
                if (resource is Color color)
                {
                    return new SolidColorBrush(color);
                }

                if (resource is IBrush brush)
                {
                    return brush;
                }
            }

            return fallback;
        }

        /// <summary>
        /// May be raised off the UI thread, so it re-posts itself to the UI thread before touching
        /// properties or layout.
        /// </summary>
        private void OnPreferencesChanged(Models.Preferences prefs)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => OnPreferencesChanged(prefs));
                return;
            }
            // A posted call can run after detach; the flag check stops it updating a detached
            // control.
            if (!_preferencesSubscribed)
            {
                return;
            }

            _terminalFont = EditorFontService.Resolve(prefs.ConsoleFontFamily);
            _fontSize = prefs.ConsoleFontSize;
            // SetCurrentValue keeps any binding on the property; a real change still fires the
            // filter handler and can rebuild the output.
            SetCurrentValue(ShowOperatingSystemMessagesProperty, prefs.ShowOperatingSystemMessages);

            // Re-measures only once Initialize has run. Before that, Initialize will measure with
            // the font stored above.
            if (_terminal != null && _charWidth > 0)
            {
                var typeface = new Typeface(_terminalFont, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
                var formattedText = new FormattedText(
                    "W",
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    _fontSize,
                    Brushes.White);
                _charWidth = formattedText.Width;
                _charHeight = formattedText.Height;
                // New cell size changes how many columns and rows fit, so the terminal is resized
                // to the current bounds.
                ResizeTerminalToViewport(Bounds.Size);
                InvalidateArrange();
                RequestInvalidate();
            }
        }

        public double ViewportY
        {
            get => GetValue(ViewportYProperty);
            set => SetValue(ViewportYProperty, value);
        }

        /// <summary>
        /// Private setters use SetCurrentValue so the one-way bindings on these properties are not
        /// replaced.
        /// </summary>
        public double ScrollMaximum
        {
            get => GetValue(ScrollMaximumProperty);
            private set => SetCurrentValue(ScrollMaximumProperty, value);
        }

        public double ScrollViewportSize
        {
            get => GetValue(ScrollViewportSizeProperty);
            private set => SetCurrentValue(ScrollViewportSizeProperty, value);
        }

        public bool CanScroll
        {
            get => GetValue(CanScrollProperty);
            private set => SetCurrentValue(CanScrollProperty, value);
        }

        public bool ShowOperatingSystemMessages
        {
            get => GetValue(ShowOperatingSystemMessagesProperty);
            set => SetValue(ShowOperatingSystemMessagesProperty, value);
        }

        public bool HasSelection => _terminal?.Selection.HasSelection ?? false;

        /// <summary>
        /// Returns true whenever a selection existed, even if its normalised text is empty or no
        /// clipboard is reachable. Unlike the keyboard and menu copy, it leaves the selection in
        /// place.
        /// </summary>
        public async Task<bool> CopySelectionToClipboardAsync()
        {
            if (_terminal == null || !_terminal.Selection.HasSelection)
            {
                return false;
            }

            string selectionText = NormaliseClipboardText(_terminal.Selection.GetSelectionText());
            if (!string.IsNullOrEmpty(selectionText))
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(selectionText);
                }
            }

            return true;
        }

        /// <summary>
        /// Order matters here. The cell size must be measured before ResizeTerminalToViewport,
        /// which skips when it is zero, and retained output is replayed after the resize so it
        /// wraps at the real width rather than 80 columns.
        /// </summary>
        public void Initialize()
        {
            _terminal = CreateTerminal(DefaultCols, DefaultRows);

            var typeface = new Typeface(_terminalFont, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
            var formattedText = new FormattedText(
                "W",
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                typeface,
                _fontSize,
                Brushes.White);
            _charWidth = formattedText.Width;
            _charHeight = formattedText.Height;
            ResizeTerminalToViewport(Bounds.Size);
            InvalidateArrange();

            // The tick flips the blink phase only while a read is pending; otherwise RenderCursor
            // draws nothing anyway.
            _cursorBlinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(530) };
            _cursorBlinkTimer.Tick += (_, _) =>
            {
                if (IsInputPending)
                {
                    _cursorVisible = !_cursorVisible;
                    RequestInvalidate();
                }
            };
            _cursorBlinkTimer.Start();

            // Created stopped; UpdateSelectionAutoScrollState starts it when a drag reaches an
            // edge band.
            _selectionAutoScrollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _selectionAutoScrollTimer.Tick += (_, _) => ContinueSelectionAutoScroll();

            ReplayRetainedOutput();
            UpdateScrollProperties();
        }

        /// <summary>
        /// The three public writers differ only in kind, which decides colouring and whether the
        /// filter hides the text.
        /// </summary>
        public void WriteOutput(string text)
        {
            WriteRetainedOutput(text, RetainedOutputKind.Standard);
        }

        public void WriteError(string text)
        {
            WriteRetainedOutput(text, RetainedOutputKind.Error);
        }

        public void WriteOperatingSystemMessage(string text)
        {
            WriteRetainedOutput(text, RetainedOutputKind.OperatingSystemMessage);
        }

        /// <summary>
        /// Text is retained even when its kind is hidden, so re-enabling the filter later reveals
        /// it. The view sticks to the bottom only if it was there before the write; a user scrolled
        /// up stays put. With no terminal, wasAtBottom defaults to true and the text is only
        /// retained.
        /// </summary>
        private void WriteRetainedOutput(string text, RetainedOutputKind kind)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            RetainOutput(text, kind);
            if (!ShouldShow(kind))
            {
                return;
            }

            bool wasAtBottom = _terminal?.Buffer.IsAtBottom ?? true;
            WriteTerminalChunk(text, kind);

            if (wasAtBottom)
            {
                _terminal?.Buffer.ScrollToBottom();
            }
            UpdateScrollProperties();
            RequestInvalidate();
        }

        /// <summary>
        /// Splits text into pieces of at most 16,384 characters, so 40,000 characters become 16,384
        /// + 16,384 + 7,232. Whole oldest chunks are then dropped until the total is within the
        /// cap. This can leave the total below the cap, and it can drop the start of this same text
        /// if the text alone exceeds the cap.
        /// </summary>
        private void RetainOutput(string text, RetainedOutputKind kind)
        {
            for (int index = 0; index < text.Length; index += MaximumRetainedChunkCharacters)
            {
                int length = Math.Min(MaximumRetainedChunkCharacters, text.Length - index);
                var chunk = new RetainedOutputChunk(text.Substring(index, length), kind);
                _retainedOutput.AddLast(chunk);
                _retainedOutputCharacters += length;
            }

            while (_retainedOutputCharacters > MaximumRetainedOutputCharacters)
            {
                LinkedListNode<RetainedOutputChunk>? first = _retainedOutput.First;
                if (first == null)
                {
                    break;
                }

                _retainedOutput.RemoveFirst();
                _retainedOutputCharacters -= first.Value.Text.Length;
            }
        }

        /// <summary>
        /// Only operating-system messages are ever filtered; standard and error output always show.
        /// </summary>
        private bool ShouldShow(RetainedOutputKind kind)
        {
            return kind != RetainedOutputKind.OperatingSystemMessage || ShowOperatingSystemMessages;
        }

        private void WriteTerminalChunk(string text, RetainedOutputKind kind)
        {
            if (_terminal == null)
            {
                return;
            }

            _terminal.Write(FormatTerminalChunk(text, kind));
        }

        /// <summary>
        /// Error and operating-system chunks are wrapped in an ANSI SGR colour sequence followed by
        /// a reset, so the colour ends with the chunk; standard text passes through unchanged.
        /// </summary>
        internal static string FormatTerminalChunk(string text, RetainedOutputKind kind)
        {
            return kind switch
            {
                RetainedOutputKind.Error => "\u001b[31m" + text + "\u001b[0m",
                RetainedOutputKind.OperatingSystemMessage => "\u001b[90m" + text + "\u001b[0m",
                _ => text
            };
        }

        private void OnOutputFilterChanged()
        {
            if (IsInputPending)
            {
                // An in-flight cooked read may have already echoed the current field. Apply
                // the filter after that line is submitted, when the terminal is idle.
                _rebuildOutputAfterInput = true;
                return;
            }

            // No read is in progress, so the terminal can be rebuilt at once.
            RebuildOutput();
        }

        /// <summary>
        /// Called from every path that ends a read: Enter, CancelInput and token cancellation.
        /// </summary>
        private void RebuildOutputIfPending()
        {
            if (!_rebuildOutputAfterInput)
            {
                return;
            }

            _rebuildOutputAfterInput = false;
            RebuildOutput();
        }

        /// <summary>
        /// Rebuilding discards the current screen, scroll position and selection, then always lands
        /// at the bottom.
        /// </summary>
        private void RebuildOutput()
        {
            if (_terminal == null)
            {
                return;
            }

            ResetTerminal();
            ReplayRetainedOutput();
            _terminal.Buffer.ScrollToBottom();
            UpdateScrollProperties();
            RequestInvalidate();
        }

        private void ReplayRetainedOutput()
        {
            foreach (RetainedOutputChunk chunk in _retainedOutput)
            {
                if (ShouldShow(chunk.Kind))
                {
                    WriteTerminalChunk(chunk.Text, chunk.Kind);
                }
            }
        }

        /// <summary>
        /// A fresh terminal of the same size replaces the old one. Auto-scroll and drag state are
        /// reset because the selection they were extending belonged to the discarded terminal.
        /// </summary>
        private void ResetTerminal()
        {
            if (_terminal == null)
            {
                return;
            }

            StopSelectionAutoScroll();
            _isSelecting = false;
            int cols = _terminal.Cols;
            int rows = _terminal.Rows;
            _terminal = CreateTerminal(cols, rows);
            _wheelScrollRemainder = 0;
            UpdateScrollProperties();
            RequestInvalidate();
        }

        /// <summary>
        /// Unlike a rebuild, this forgets retained output too. A deferred rebuild is dropped
        /// because there is nothing left to replay, and any pending read is left running.
        /// </summary>
        public void Clear()
        {
            _retainedOutput.Clear();
            _retainedOutputCharacters = 0;
            _rebuildOutputAfterInput = false;
            if (_terminal != null)
            {
                ResetTerminal();
            }
        }

        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        /// Enter key handler when TrySetResult is called.
        /// </summary>
        public Task<string> ReadLineAsync(CancellationToken ct)
        {
            _inputBuffer = new StringBuilder();
            _inputTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            if (_terminal != null)
            {
                _inputStartCol = _terminal.Buffer.X;
                _inputStartRow = _terminal.Buffer.YBase + _terminal.Buffer.Y;
            }

            _cursorVisible = true;
            RequestInvalidate();
            Focus();

            // The token may fire on any thread, so teardown is posted to the UI thread, where the
            // input fields are used.
            ct.Register(() =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    _inputTcs?.TrySetCanceled();
                    _inputBuffer = null;
                    _inputTcs = null;
                    RebuildOutputIfPending();
                    RequestInvalidate();
                });
            });

            return _inputTcs.Task;
        }

        /// <summary>
        /// Ends a pending read as cancelled without writing a newline or retaining the partly typed
        /// text.
        /// </summary>
        public void CancelInput()
        {
            _inputTcs?.TrySetCanceled();
            _inputBuffer = null;
            _inputTcs = null;
            RebuildOutputIfPending();
            RequestInvalidate();
        }

        /// <summary>
        /// Draws only the rows from ViewportY onward, stopping early if the buffer is shorter than
        /// the screen. Selection and cursor are painted over the text in that order.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            if (_terminal == null || _charWidth <= 0 || _charHeight <= 0)
            {
                return;
            }

            double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
            var bounds = Bounds;
            context.FillRectangle(DefaultBackground, new Rect(0, 0, bounds.Width, bounds.Height));

            var buffer = _terminal.Buffer;
            int viewportY = buffer.ViewportY;
            int firstLine = viewportY;
            int lastLine = Math.Min(buffer.Length, firstLine + _terminal.Rows);

            for (int y = firstLine; y < lastLine; y++)
            {
                var line = buffer.GetLine(y);
                if (line == null) continue;

                int screenY = y - firstLine;
                // Each row's height is taken from the snapped top of the next row, so adjacent
                // rows share an edge with no gaps. At scale 1.5 with charHeight 15.3, row 0 runs
                // from 4 to 19.333.
                double yPos = Snap(screenY * _charHeight + PaddingTop, scale);
                double rowHeight = Math.Max(0, Snap((screenY + 1) * _charHeight + PaddingTop, scale) - yPos);

                RenderLine(context, line, screenY, yPos, rowHeight, scale);
            }

            RenderSelection(context, scale);
            RenderCursor(context, viewportY, scale);
        }

        /// <summary>
        /// Consecutive width-1 cells with identical attributes are joined into one run, drawn with
        /// one background rectangle and one FormattedText. Width-0 cells are skipped, and width-2
        /// cells are drawn alone across two columns.
        /// </summary>
        private void RenderLine(DrawingContext context, BufferLine line, int screenY, double yPos, double rowHeight, double scale)
        {
            int col = 0;
            while (col < (_terminal?.Cols ?? 0))
            {
                if (col >= line.Length)
                {
                    break;
                }

                BufferCell cell = line[col];
                if (cell.Width == 0)
                {
                    col++;
                    continue;
                }

                if (cell.Width == 1)
                {
                    var sb = new StringBuilder();
                    int startCol = col;
                    int span = 0;

                    while (col < line.Length && col < _terminal.Cols)
                    {
                        var runCell = line[col];
                        // A run ends at a wide cell, a filler cell or any attribute change, so
                        // each run has a single colour and style.
                        if (runCell.Width != 1 || runCell.Attributes != cell.Attributes)
                        {
                            break;
                        }

                        // Empty cells become spaces so the run text keeps one character per
                        // column.
                        sb.Append(string.IsNullOrEmpty(runCell.Content) ? " " : runCell.Content);
                        span++;
                        col++;
                    }

                    string text = sb.ToString();
                    double xPosEdge = Snap(startCol * _charWidth + PaddingLeft, scale);
                    double xEndEdge = Snap((startCol + span) * _charWidth + PaddingLeft, scale);
                    var rect = new Rect(xPosEdge, yPos, Math.Max(0, xEndEdge - xPosEdge), rowHeight);

                    var fg = XTermColourPalette.GetForegroundBrush(cell, DefaultForeground);
                    var bg = XTermColourPalette.GetBackgroundBrush(cell, DefaultBackground);

                    // Inverse video swaps the resolved foreground and background brushes for the
                    // run.
                    if (cell.Attributes.IsInverse())
                    {
                        var temp = bg;
                        bg = fg;
                        fg = temp;
                    }

                    context.FillRectangle(bg!, rect);

                    var typeface = new Typeface(
                        _terminalFont,
                        XTermColourPalette.GetFontStyle(cell),
                        XTermColourPalette.GetFontWeight(cell),
                        FontStretch.Normal);

                    var formattedText = new FormattedText(
                        text,
                        CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        typeface,
                        _fontSize,
                        fg!);

                    var textDecorations = XTermColourPalette.GetTextDecorations(cell);
                    if (textDecorations != null)
                    {
                        formattedText.SetTextDecorations(textDecorations);
                    }

                    // Text starts at the snapped left edge of the run's first cell, matching its
                    // background rectangle.
                    context.DrawText(formattedText, new Point(xPosEdge, yPos));
                }
                else if (cell.Width == 2)
                {
                    // Wide character (e.g. emoji)
                    string text = string.IsNullOrEmpty(cell.Content) ? "  " : cell.Content;
                    int startCol = col;
                    int span = 2;
                    col += 2;

                    double xPosEdge = Snap(startCol * _charWidth + PaddingLeft, scale);
                    double xEndEdge = Snap((startCol + span) * _charWidth + PaddingLeft, scale);
                    var rect = new Rect(xPosEdge, yPos, Math.Max(0, xEndEdge - xPosEdge), rowHeight);

                    var fg = XTermColourPalette.GetForegroundBrush(cell, DefaultForeground);
                    var bg = XTermColourPalette.GetBackgroundBrush(cell, DefaultBackground);

                    if (cell.Attributes.IsInverse())
                    {
                        var temp = bg;
                        bg = fg;
                        fg = temp;
                    }

                    context.FillRectangle(bg!, rect);

                    var typeface = new Typeface(
                        _terminalFont,
                        XTermColourPalette.GetFontStyle(cell),
                        XTermColourPalette.GetFontWeight(cell),
                        FontStretch.Normal);

                    var formattedText = new FormattedText(
                        text,
                        CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        typeface,
                        _fontSize,
                        fg!);

                    var textDecorations = XTermColourPalette.GetTextDecorations(cell);
                    if (textDecorations != null)
                    {
                        formattedText.SetTextDecorations(textDecorations);
                    }

                    context.DrawText(formattedText, new Point(xPosEdge, yPos));
                }
            }
        }

        /// <summary>
        /// Draws a bar no wider than 2 units at the buffer cursor, only while a read is pending and
        /// in the visible blink phase. It is skipped when the cursor's absolute line (YBase + Y) is
        /// scrolled out of view.
        /// </summary>
        private void RenderCursor(DrawingContext context, int viewportY, double scale)
        {
            if (_terminal == null || !IsInputPending || !_cursorVisible)
            {
                return;
            }

            int cursorCol = _terminal.Buffer.X;
            int lineY = _terminal.Buffer.YBase + _terminal.Buffer.Y;

            if (lineY < viewportY || lineY >= viewportY + _terminal.Rows)
            {
                return;
            }

            int screenY = lineY - viewportY;
            double sx = Snap(cursorCol * _charWidth + PaddingLeft, scale);
            double sy = Snap(screenY * _charHeight + PaddingTop, scale);
            double cursorWidth = Math.Min(2, _charWidth);
            var rect = new Rect(sx, sy, cursorWidth, Math.Max(0, Snap((screenY + 1) * _charHeight + PaddingTop, scale) - sy));
            context.FillRectangle(CursorBrush, rect);
        }

        /// <summary>
        /// Scans each screen row and merges contiguous selected columns into one rectangle.
        /// Selected columns 3, 4, 5 and 9 give the rectangles [3,6) and [9,10).
        /// </summary>
        private void RenderSelection(DrawingContext context, double scale)
        {
            if (_terminal == null || !_terminal.Selection.HasSelection)
            {
                return;
            }

            for (int row = 0; row < _terminal.Rows; row++)
            {
                int? startCol = null;
                int? endCol = null;

                for (int col = 0; col < _terminal.Cols; col++)
                {
                    if (_terminal.Selection.IsCellSelected(col, row))
                    {
                        startCol ??= col;
                        endCol = col;
                    }
                    else
                    {
                        if (startCol.HasValue)
                        {
                            DrawSelectionRect(context, startCol.Value, endCol!.Value + 1, row, scale);
                            startCol = null;
                            endCol = null;
                        }
                    }
                }

                // Closes a run that reaches the last column, which the inner loop never ends.
                if (startCol.HasValue)
                {
                    DrawSelectionRect(context, startCol.Value, endCol!.Value + 1, row, scale);
                }
            }
        }

        /// <summary>
        /// endCol is exclusive. Both edges are snapped, so adjacent rectangles meet exactly.
        /// </summary>
        private void DrawSelectionRect(DrawingContext context, int startCol, int endCol, int screenY, double scale)
        {
            double left = Snap(startCol * _charWidth + PaddingLeft, scale);
            double right = Snap(endCol * _charWidth + PaddingLeft, scale);
            double top = Snap(screenY * _charHeight + PaddingTop, scale);
            double bottom = Snap((screenY + 1) * _charHeight + PaddingTop, scale);
            var rect = new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
            context.FillRectangle(SelectionBrush, rect);
        }

        /// <summary>
        /// Every arrange pass refits the terminal grid to the control's final size.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            ResizeTerminalToViewport(finalSize);
            return finalSize;
        }

        /// <summary>
        /// Rejects infinite, NaN and non-positive sizes, which occur before measurement or layout.
        /// A width of 800 with charWidth 8.4 gives floor(788 / 8.4) = 93 columns, and a height of
        /// 400 with charHeight 17 gives floor(392 / 17) = 23 rows. Each is at least 1.
        /// </summary>
        private void ResizeTerminalToViewport(Size viewport)
        {
            if (_terminal == null ||
                !double.IsFinite(viewport.Width) ||
                !double.IsFinite(viewport.Height) ||
                !double.IsFinite(_charWidth) ||
                !double.IsFinite(_charHeight) ||
                viewport.Width <= 0 ||
                viewport.Height <= 0 ||
                _charWidth <= 0 ||
                _charHeight <= 0)
            {
                return;
            }

            int cols = Math.Max(1, (int)Math.Floor((viewport.Width - PaddingLeft * 2) / _charWidth));
            int rows = Math.Max(1, (int)Math.Floor((viewport.Height - PaddingTop * 2) / _charHeight));
            // Unchanged grid size returns early, so repeated arrange passes do not touch the
            // buffer or scroll state.
            if (cols == _terminal.Cols && rows == _terminal.Rows)
            {
                return;
            }

            bool wasAtBottom = _terminal.Buffer.IsAtBottom;
            _terminal.Resize(cols, rows);
            if (wasAtBottom)
            {
                _terminal.Buffer.ScrollToBottom();
            }
            UpdateScrollProperties();
        }

        /// <summary>
        /// Copy and Select All use Cmd on macOS and Ctrl elsewhere. Copy needs a selection;
        /// otherwise the key falls through to the later handling.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (_terminal == null)
            {
                base.OnKeyDown(e);
                return;
            }

            KeyModifiers shortcutModifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

            if (e.Key == Key.C && e.KeyModifiers == shortcutModifier && _terminal.Selection.HasSelection)
            {
                _ = CopySelectionAsync();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.A && e.KeyModifiers == shortcutModifier)
            {
                SelectAll();
                e.Handled = true;
                return;
            }

            // With no read pending, keys only navigate. Page moves by rows − 1 so one line stays
            // in view, and Ctrl+End goes to YBase, the live screen.
            if (!IsInputPending)
            {
                switch (e.Key)
                {
                    case Key.PageUp:
                        ScrollByLines(-Math.Max(1, _terminal.Rows - 1));
                        e.Handled = true;
                        return;
                    case Key.PageDown:
                        ScrollByLines(Math.Max(1, _terminal.Rows - 1));
                        e.Handled = true;
                        return;
                    case Key.Home when e.KeyModifiers == KeyModifiers.Control:
                        ScrollToViewportLine(0);
                        e.Handled = true;
                        return;
                    case Key.End when e.KeyModifiers == KeyModifiers.Control:
                        ScrollToViewportLine(_terminal.Buffer.YBase);
                        e.Handled = true;
                        return;
                }

                base.OnKeyDown(e);
                return;
            }

            // During a read only Backspace and Enter are handled here; printable text arrives
            // through OnTextInput.
            switch (e.Key)
            {
                // "\b \b" moves left, blanks the cell and moves left again. It only runs while the
                // buffer holds typed text, so earlier output cannot be erased.
                case Key.Back:
                    if (_inputBuffer != null && _inputBuffer.Length > 0)
                    {
                        _inputBuffer.Remove(_inputBuffer.Length - 1, 1);
                        _terminal.Write("\b \b");
                        RequestInvalidate();
                    }
                    e.Handled = true;
                    break;

                case Key.Enter:
                    // The typed echo exists only on the terminal until here. Retaining it with a
                    // newline makes later replays show the submitted line.
                    var result = _inputBuffer?.ToString() ?? "";
                    _terminal.Write("\r\n");

                    // The cooked read returns the line without its newline. Keep the line
                    // belonging to the process so filtering out Telsaren Studio's own lines
                    // cannot merge the next process prompt onto that hidden line.
                    RetainOutput(result + "\n", RetainedOutputKind.Standard);

                    _inputBuffer = null;
                    // _inputTcs is cleared and any deferred rebuild is run before the result is
                    // set, so the caller's next output lands on the rebuilt terminal and
                    // IsInputPending is already false.
                    var tcs = _inputTcs;
                    _inputTcs = null;
                    RebuildOutputIfPending();
                    tcs?.TrySetResult(result);
                    RequestInvalidate();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Typed text is both stored in the line buffer and echoed at the terminal cursor. Outside
        /// a read it is passed on unhandled.
        /// </summary>
        protected override void OnTextInput(TextInputEventArgs e)
        {
            if (!IsInputPending || _terminal == null || string.IsNullOrEmpty(e.Text))
            {
                base.OnTextInput(e);
                return;
            }

            _inputBuffer?.Append(e.Text);
            _terminal.Write(e.Text);
            _cursorVisible = true;
            RequestInvalidate();
            e.Handled = true;
        }

        /// <summary>
        /// Focus is taken first so keyboard copy and typing reach this control. The pointer is
        /// mapped to a cell by truncation and clamped only at zero.
        /// </summary>
        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            Focus();

            if (_terminal == null)
            {
                return;
            }

            var pos = e.GetPosition(this);
            int col = (int)((pos.X - PaddingLeft) / _charWidth);
            int row = (int)((pos.Y - PaddingTop) / _charHeight);
            col = Math.Max(0, col);
            row = Math.Max(0, row);

            var props = e.GetCurrentPoint(this).Properties;
            if (props.IsLeftButtonPressed)
            {
                if (_terminal.Selection.HasSelection)
                {
                    _terminal.Selection.ClearSelection();
                    RequestInvalidate();
                }

                // A double-click selects a word and a triple-click a line; any other count starts
                // a plain character selection.
                SelectionMode mode = e.ClickCount switch
                {
                    2 => SelectionMode.Word,
                    3 => SelectionMode.Line,
                    _ => SelectionMode.Normal
                };

                _terminal.Selection.StartSelection(col, row, mode);
                _isSelecting = true;
                _selectionPointerPosition = pos;
                // Capture keeps move events arriving when the pointer leaves the control, which
                // edge auto-scroll depends on.
                e.Pointer.Capture(this);
                e.Handled = true;
            }
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (_isSelecting && _terminal != null)
            {
                var pos = e.GetPosition(this);
                _selectionPointerPosition = pos;
                UpdateSelectionFromPointer(pos);
                UpdateSelectionAutoScrollState(pos);
                RequestInvalidate();
                e.Handled = true;
            }
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (_isSelecting && _terminal != null)
            {
                _terminal.Selection.EndSelection();
                _isSelecting = false;
                StopSelectionAutoScroll();
                e.Pointer.Capture(null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends the drag even when capture is taken away without a release, so the auto-scroll
        /// timer cannot keep running.
        /// </summary>
        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            base.OnPointerCaptureLost(e);
            if (_isSelecting && _terminal != null)
            {
                _terminal.Selection.EndSelection();
            }
            _isSelecting = false;
            StopSelectionAutoScroll();
        }

        /// <summary>
        /// Marking the event handled even when no whole line results stops it bubbling to
        /// ancestors.
        /// </summary>
        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);

            if (_terminal == null)
            {
                return;
            }

            int lines = GetWheelScrollLines(e.Delta.Y, ref _wheelScrollRemainder);
            if (lines != 0)
            {
                ScrollByLines(lines);
            }
            e.Handled = true;
        }

        /// <summary>
        /// The Copy item's enabled state is refreshed each time the menu opens. Copying from it
        /// clears the selection afterwards.
        /// </summary>
        private void SetupContextMenu()
        {
            var copyItem = new MenuItem { Header = "Copy" };
            copyItem.Click += (_, _) => CopySelectionAsync();

            var selectAllItem = new MenuItem { Header = "Select All" };
            selectAllItem.Click += (_, _) => SelectAll();

            var contextMenu = new ContextMenu
            {
                Items =
                {
                    copyItem,
                    new Separator(),
                    selectAllItem
                }
            };

            contextMenu.Opening += (_, _) =>
            {
                copyItem.IsEnabled = HasSelection;
            };

            ContextMenu = contextMenu;
        }

        public void SelectAll()
        {
            if (_terminal == null)
            {
                return;
            }

            _terminal.Selection.SelectAll();
            RequestInvalidate();
        }

        /// <summary>
        /// Clears the selection after copying, even when the text was empty or no clipboard was
        /// available.
        /// </summary>
        private async Task CopySelectionAsync()
        {
            if (_terminal == null || !_terminal.Selection.HasSelection)
            {
                return;
            }

            string selectionText = NormaliseClipboardText(_terminal.Selection.GetSelectionText());
            if (!string.IsNullOrEmpty(selectionText))
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(selectionText);
                }
            }
            _terminal.Selection.ClearSelection();
            RequestInvalidate();
        }

        private void OnViewportYChanged(AvaloniaPropertyChangedEventArgs args)
        {
            if (_isUpdatingScrollProperties || _terminal == null)
            {
                return;
            }

            if (args.NewValue is not double value)
            {
                return;
            }

            ScrollToViewportLine((int)Math.Round(value, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Negative counts scroll up, toward older output.
        /// </summary>
        public void ScrollByLines(int lines)
        {
            if (_terminal == null || lines == 0)
            {
                return;
            }

            ScrollToViewportLine(_terminal.Buffer.ViewportY + lines);
        }

        /// <summary>
        /// Clamps to the range 0 through YBase, where YBase is the live bottom. Even when nothing
        /// changes it republishes the properties, snapping a bound scroll bar back to the clamped
        /// value.
        /// </summary>
        public void ScrollToViewportLine(int viewportY)
        {
            if (_terminal == null)
            {
                return;
            }

            int clamped = Math.Clamp(viewportY, 0, _terminal.Buffer.YBase);
            if (clamped == _terminal.Buffer.ViewportY)
            {
                UpdateScrollProperties();
                return;
            }

            _terminal.Buffer.ViewportY = clamped;
            UpdateScrollProperties();
            RequestInvalidate();
        }

        /// <summary>
        /// Clamped to the grid, so dragging outside the control extends the selection to the
        /// nearest edge cell.
        /// </summary>
        private void UpdateSelectionFromPointer(Point point)
        {
            if (_terminal == null || _charWidth <= 0 || _charHeight <= 0)
            {
                return;
            }

            int col = Math.Clamp((int)((point.X - PaddingLeft) / _charWidth), 0, Math.Max(0, _terminal.Cols - 1));
            int row = Math.Clamp((int)((point.Y - PaddingTop) / _charHeight), 0, Math.Max(0, _terminal.Rows - 1));
            _terminal.Selection.UpdateSelection(col, row);
        }

        /// <summary>
        /// Starts the timer only when the pointer is in an edge band and scrollback exists;
        /// otherwise it stops the timer.
        /// </summary>
        private void UpdateSelectionAutoScrollState(Point point)
        {
            if (_selectionAutoScrollTimer == null)
            {
                return;
            }

            if (GetSelectionAutoScrollLines(point.Y, Bounds.Height, _charHeight) == 0 || !CanScroll)
            {
                StopSelectionAutoScroll();
                return;
            }

            if (!_selectionAutoScrollTimer.IsEnabled)
            {
                _selectionAutoScrollTimer.Start();
            }
        }

        /// <summary>
        /// Each tick scrolls, then re-extends the selection from the stored pointer position. When
        /// the scroll made no progress, the timer stops at the buffer's end.
        /// </summary>
        private void ContinueSelectionAutoScroll()
        {
            if (!_isSelecting || _terminal == null)
            {
                StopSelectionAutoScroll();
                return;
            }

            int lines = GetSelectionAutoScrollLines(
                _selectionPointerPosition.Y,
                Bounds.Height,
                _charHeight);
            if (lines == 0)
            {
                StopSelectionAutoScroll();
                return;
            }

            int previousViewportY = _terminal.Buffer.ViewportY;
            ScrollToViewportLine(previousViewportY + lines);
            UpdateSelectionFromPointer(_selectionPointerPosition);
            RequestInvalidate();

            if (_terminal.Buffer.ViewportY == previousViewportY)
            {
                StopSelectionAutoScroll();
            }
        }

        private void StopSelectionAutoScroll()
        {
            _selectionAutoScrollTimer?.Stop();
        }

        /// <summary>
        /// The guard flag is reset in finally, so an exception cannot leave later scroll-bar input
        /// ignored.
        /// </summary>
        private void UpdateScrollProperties()
        {
            _isUpdatingScrollProperties = true;
            try
            {
                if (_terminal == null)
                {
                    ScrollMaximum = 0;
                    ScrollViewportSize = 1;
                    CanScroll = false;
                    ViewportY = 0;
                    return;
                }

                // YBase counts the lines scrolled off the top, which is the maximum ViewportY.
                int scrollbackCount = Math.Max(0, _terminal.Buffer.YBase);
                int clampedViewportY = Math.Clamp(_terminal.Buffer.ViewportY, 0, scrollbackCount);

                ScrollMaximum = scrollbackCount;
                ScrollViewportSize = Math.Max(1, _terminal.Rows);
                CanScroll = scrollbackCount > 0;
                ViewportY = clampedViewportY;
            }
            finally
            {
                _isUpdatingScrollProperties = false;
            }
        }

        /// <summary>
        /// Positive delta (wheel away from the user) scrolls up. Truncation toward zero keeps the
        /// sign in the remainder, so ten touchpad deltas of 0.1 each add −0.3 and yield one line up
        /// on the fourth, carrying −0.2.
        /// </summary>
        internal static int GetWheelScrollLines(double deltaY, ref double remainder)
        {
            double requested = -deltaY * WheelLinesPerDelta + remainder;
            int lines = (int)Math.Truncate(requested);
            remainder = requested - lines;
            return lines;
        }

        /// <summary>
        /// The edge bands are PaddingTop deep. Overshoot is converted to whole rows, rounded up and
        /// clamped to 1 through 8. With height 400 and charHeight 17, pointer Y 420 overshoots by
        /// 24 and gives +2, and Y −200 gives −12, clamped to −8. NaN or non-positive sizes give 0.
        /// </summary>
        internal static int GetSelectionAutoScrollLines(
            double pointerY,
            double viewportHeight,
            double charHeight)
        {
            if (double.IsNaN(pointerY) ||
                double.IsNaN(viewportHeight) ||
                double.IsNaN(charHeight) ||
                viewportHeight <= 0 ||
                charHeight <= 0)
            {
                return 0;
            }

            int direction = 0;
            double overshoot = 0;
            if (pointerY < PaddingTop)
            {
                direction = -1;
                overshoot = PaddingTop - pointerY;
            }
            else if (pointerY > viewportHeight - PaddingTop)
            {
                direction = 1;
                overshoot = pointerY - (viewportHeight - PaddingTop);
            }

            if (direction == 0)
            {
                return 0;
            }

            int rows = Math.Clamp(
                (int)Math.Ceiling(overshoot / charHeight),
                1,
                MaximumSelectionAutoScrollLines);
            return direction * rows;
        }

        /// <summary>
        /// Within 33 ms of the last immediate invalidate, one Background-priority invalidate is
        /// posted, and only one may be outstanding. Otherwise it invalidates at once, posting to
        /// the UI thread when called from another thread.
        /// </summary>
        private void RequestInvalidate()
        {
            long now = Environment.TickCount64;
            if (now - _lastRenderTick < 33)
            {
                if (!_pendingInvalidate)
                {
                    _pendingInvalidate = true;
                    Dispatcher.UIThread.Post(() =>
                    {
                        _pendingInvalidate = false;
                        _lastRenderTick = Environment.TickCount64;
                        InvalidateVisual();
                    }, DispatcherPriority.Background);
                }
                return;
            }

            _lastRenderTick = now;
            if (Dispatcher.UIThread.CheckAccess())
            {
                InvalidateVisual();
            }
            else
            {
                Dispatcher.UIThread.Post(InvalidateVisual);
            }
        }

        /// <summary>
        /// Rounds to the device pixel grid. At scale 1.25, 10.3 becomes 12.875 pixels, rounds to 13
        /// and maps back to 10.4.
        /// </summary>
        private static double Snap(double value, double scale)
        {
            return Math.Round(value * scale, MidpointRounding.AwayFromZero) / scale;
        }

        /// <summary>
        /// Unifies line endings to "\n", trims trailing whitespace from each line and drops
        /// trailing empty lines; interior blank lines are kept. "ab  \r\ncd\r\n\r\n" becomes
        /// "ab\ncd".
        /// </summary>
        internal static string NormaliseClipboardText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var lines = text
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n')
                .Split('\n')
                .Select(line => line.TrimEnd())
                .ToList();

            while (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Every terminal, first or rebuilt, uses the same options, so replayed output lays out the
        /// same way. ConvertEol is on because retained output, including the line stored at Enter,
        /// ends lines with a bare "\n".
        /// </summary>
        private static Terminal CreateTerminal(int cols, int rows)
        {
            var options = new TerminalOptions
            {
                Cols = cols,
                Rows = rows,
                Scrollback = ScrollbackLines,
                ConvertEol = true
            };
            return new Terminal(options);
        }

        /// <summary>
        /// One retained piece of output; Text is at most 16,384 characters.
        /// </summary>
        private sealed record RetainedOutputChunk(string Text, RetainedOutputKind Kind);

        /// <summary>
        /// The kind decides colouring in FormatTerminalChunk and whether ShouldShow lets the filter
        /// hide the chunk.
        /// </summary>
        internal enum RetainedOutputKind
        {
            Standard,
            Error,
            OperatingSystemMessage
        }
    }
}
