/*
 * Builds and shows Avalonia dialogs that edit a PrinterSetupState: a page-setup form, and a print
 * form that adds first and last page rows. ShowPageSetupAsync and ShowPrintDialogAsync each build
 * a window through CreateDialog and wait in ShowDialogWindowAsync until it closes. Only if it was
 * accepted do they copy the parsed field values back into the setup object. PrintingDialogFields
 * owns the editor controls, and its Validate and ApplyTo run the same Read helpers, so text that
 * passes Validate on the accept click parses the same way when applied. Acceptance is a local flag
 * set by the accept handler and read back through the WasAccepted delegate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace Telsaren.Printing
{
    public static class PrintingDialogFactory
    {
        /// <summary>
        /// Shared by the cancel and accept buttons, so both get the same 80-pixel minimum width and
        /// a centred caption.
        /// </summary>
        public static Button CreateDialogButton(string caption) => new()
        {
            Content = caption,
            MinWidth = 80,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };

        /// <summary>
        /// The page-setup form has no page range rows, so on acceptance ApplyTo leaves FirstPage
        /// and LastPage as they were. On cancel, setup is not touched at all.
        /// </summary>
        public static async Task<bool> ShowPageSetupAsync(
            PrinterSetupState setup,
            IReadOnlyList<string> printers,
            PrintingDialogStrings strings)
        {
            var dialog = CreateDialog(false, setup, printers, strings);
            bool accepted = await ShowDialogWindowAsync(dialog);
            // ApplyTo parses the text boxes again rather than reusing values from Validate; both
            // use the same rules, so this cannot throw for text that was accepted.
            if (accepted) dialog.Fields.ApplyTo(setup);
            return accepted;
        }

        /// <summary>
        /// Same flow as ShowPageSetupAsync, but includeRange is true, which adds the first and last
        /// page rows, validates them and writes them back.
        /// </summary>
        public static async Task<bool> ShowPrintDialogAsync(
            PrinterSetupState setup,
            IReadOnlyList<string> printers,
            PrintingDialogStrings strings)
        {
            var dialog = CreateDialog(true, setup, printers, strings);
            bool accepted = await ShowDialogWindowAsync(dialog);
            if (accepted) dialog.Fields.ApplyTo(setup);
            return accepted;
        }

        /// <summary>
        /// Builds the window without showing it. The returned record exposes the controls and the
        /// acceptance check to code in this assembly.
        /// </summary>
        internal static PrintingDialog CreateDialog(
            bool includeRange,
            PrinterSetupState setup,
            IReadOnlyList<string> printers,
            PrintingDialogStrings strings)
        {
            var fields = new PrintingDialogFields(setup, printers, includeRange, strings);
            // Captured by the accept handler and by the WasAccepted closure. Closing the window
            // any other way leaves it false.
            bool accepted = false;
            // The width is fixed while the height follows the content, so the print form, with its
            // two extra rows, comes out taller than the page-setup form.
            var window = new Window
            {
                Title = includeRange ? strings.PrintTitle : strings.PageSetupTitle,
                Width = 420,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false
            };

            var root = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 12
            };
            fields.AddRows(root);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
                Margin = new Thickness(0, 8, 0, 0)
            };
            var cancel = CreateDialogButton(strings.Cancel);
            // Closes without setting accepted, so the result is false, the same as closing from
            // the title bar.
            cancel.Click += (_, _) => window.Close();
            var accept = CreateDialogButton(includeRange ? strings.PrintAccept : strings.PageSetupAccept);
            // Validate throws InvalidOperationException at the first field that fails. The empty
            // catch keeps the window open with the entered text as it is, and accepted stays
            // false.
            accept.Click += (_, _) =>
            {
                try
                {
                    fields.Validate();
                    // Set before Close, so WasAccepted already reads true when the awaiting code
                    // resumes after the window closes.
                    accepted = true;
                    window.Close();
                }
                catch
                {
                }
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(accept);
            root.Children.Add(buttons);
            window.Content = root;
            return new PrintingDialog(window, root, cancel, accept, fields, () => accepted);
        }

        /// <summary>
        /// Either branch returns only after the window has closed. With an owner, the window is
        /// shown modal to it. Without one, it is shown as a plain window and the method awaits its
        /// Closed event.
        /// </summary>
        private static async Task<bool> ShowDialogWindowAsync(PrintingDialog dialog)
        {
            var window = dialog.Window;
            var owner = FindOwner();
            if (owner is not null)
            {
                await window.ShowDialog(owner);
            }
            else
            {
                var closed = new TaskCompletionSource();
                // Subscribed before Show so the close cannot be missed. TrySetResult does not
                // throw if the event is raised more than once.
                window.Closed += (_, _) => closed.TrySetResult();
                window.Show();
                await closed.Task;
            }
            return dialog.WasAccepted();
        }

        /// <summary>
        /// Returns null unless the app runs under the classic desktop lifetime. It prefers the
        /// currently active window and falls back to MainWindow, which may itself be null.
        /// </summary>
        private static Window? FindOwner()
        {
            if (Application.Current?.ApplicationLifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
                return null;
            return lifetime.Windows.FirstOrDefault(window => window.IsActive) ?? lifetime.MainWindow;
        }

        internal sealed record PrintingDialog(
            Window Window,
            StackPanel Root,
            Button CancelButton,
            Button AcceptButton,
            PrintingDialogFields Fields,
            Func<bool> WasAccepted);

        /// <summary>
        /// Holds one editor per setting. The text boxes are filled with invariant-culture text, so
        /// a width of 210.5 shows with a dot and parses back through the same culture.
        /// </summary>
        internal sealed class PrintingDialogFields
        {
            private readonly bool _includeRange;
            private readonly PrintingDialogStrings _strings;
            private readonly ComboBox _printer = new();
            private readonly ComboBox _orientation = new();
            private readonly TextBox _paperWidth = new();
            private readonly TextBox _paperHeight = new();
            private readonly TextBox _leftMargin = new();
            private readonly TextBox _topMargin = new();
            private readonly TextBox _rightMargin = new();
            private readonly TextBox _bottomMargin = new();
            private readonly TextBox _copies = new();
            private readonly TextBox _firstPage = new();
            private readonly TextBox _lastPage = new();

            public PrintingDialogFields(
                PrinterSetupState setup,
                IReadOnlyList<string> printers,
                bool includeRange,
                PrintingDialogStrings strings)
            {
                _includeRange = includeRange;
                _strings = strings;
                // With no printers listed, the combo holds just the current name, so it has at
                // least one item to select.
                _printer.ItemsSource = printers.Count == 0 ? new[] { setup.PrinterName } : printers;
                // A blank name selects the first item. Otherwise the stored name is selected even
                // if it is not in the list, which the editable combo can show as text.
                _printer.SelectedItem = string.IsNullOrWhiteSpace(setup.PrinterName)
                    ? _printer.Items.Cast<object>().FirstOrDefault()
                    : setup.PrinterName;
                _printer.IsEditable = true;
                _orientation.ItemsSource = new[] { strings.Portrait, strings.Landscape };
                // Any stored orientation other than 1 opens as portrait; for example 2 maps to
                // index 0.
                _orientation.SelectedIndex = setup.Orientation == 1 ? 1 : 0;
                _paperWidth.Text = setup.PaperWidth.ToString(CultureInfo.InvariantCulture);
                _paperHeight.Text = setup.PaperHeight.ToString(CultureInfo.InvariantCulture);
                _leftMargin.Text = setup.LeftMargin.ToString(CultureInfo.InvariantCulture);
                _topMargin.Text = setup.TopMargin.ToString(CultureInfo.InvariantCulture);
                _rightMargin.Text = setup.RightMargin.ToString(CultureInfo.InvariantCulture);
                _bottomMargin.Text = setup.BottomMargin.ToString(CultureInfo.InvariantCulture);
                _copies.Text = setup.Copies.ToString(CultureInfo.InvariantCulture);
                _firstPage.Text = setup.FirstPage.ToString(CultureInfo.InvariantCulture);
                _lastPage.Text = setup.LastPage.ToString(CultureInfo.InvariantCulture);
            }

            internal ComboBox OrientationSelector => _orientation;

            /// <summary>
            /// Rows appear in the order added. CreateDialog appends the button row after this call,
            /// so the buttons stay at the bottom.
            /// </summary>
            public void AddRows(StackPanel root)
            {
                root.Children.Add(Row(_strings.Printer, _printer));
                root.Children.Add(Row(_strings.Orientation, _orientation));
                root.Children.Add(Row(_strings.PaperWidth, _paperWidth));
                root.Children.Add(Row(_strings.PaperHeight, _paperHeight));
                root.Children.Add(Row(_strings.LeftMargin, _leftMargin));
                root.Children.Add(Row(_strings.TopMargin, _topMargin));
                root.Children.Add(Row(_strings.RightMargin, _rightMargin));
                root.Children.Add(Row(_strings.BottomMargin, _bottomMargin));
                root.Children.Add(Row(_strings.Copies, _copies));
                if (_includeRange)
                {
                    root.Children.Add(Row(_strings.FirstPage, _firstPage));
                    root.Children.Add(Row(_strings.LastPage, _lastPage));
                }
            }

            /// <summary>
            /// Parsed values are discarded here; only the throw matters. The page range fields are
            /// checked only when their rows were shown.
            /// </summary>
            public void Validate()
            {
                ReadPositiveDouble(_paperWidth);
                ReadPositiveDouble(_paperHeight);
                ReadNonNegativeDouble(_leftMargin);
                ReadNonNegativeDouble(_topMargin);
                ReadNonNegativeDouble(_rightMargin);
                ReadNonNegativeDouble(_bottomMargin);
                ReadPositiveInt(_copies);
                if (_includeRange)
                {
                    // First and last page are checked separately; nothing compares one with the
                    // other.
                    ReadNonNegativeInt(_firstPage);
                    ReadLastPage(_lastPage);
                }
            }

            public void ApplyTo(PrinterSetupState setup)
            {
                // Typed text wins over the selected item, then an empty string is used. The result
                // is trimmed, so "  Office  " is stored as "Office".
                setup.PrinterName = (_printer.Text ?? _printer.SelectedItem?.ToString() ?? "").Trim();
                // Mirrors the constructor's mapping: index 1 gives 1, and anything else, including
                // -1 for no selection, gives 0.
                setup.Orientation = _orientation.SelectedIndex == 1 ? 1 : 0;
                setup.PaperWidth = ReadPositiveDouble(_paperWidth);
                setup.PaperHeight = ReadPositiveDouble(_paperHeight);
                setup.LeftMargin = ReadNonNegativeDouble(_leftMargin);
                setup.TopMargin = ReadNonNegativeDouble(_topMargin);
                setup.RightMargin = ReadNonNegativeDouble(_rightMargin);
                setup.BottomMargin = ReadNonNegativeDouble(_bottomMargin);
                setup.Copies = ReadPositiveInt(_copies);
                if (_includeRange)
                {
                    setup.FirstPage = ReadNonNegativeInt(_firstPage);
                    setup.LastPage = ReadLastPage(_lastPage);
                }
            }

            /// <summary>
            /// The label column is a fixed 130 pixels and the editor takes the remaining width.
            /// Longer labels wrap instead of pushing the editor.
            /// </summary>
            private static Grid Row(string label, Control editor)
            {
                var row = new Grid { MinHeight = 32 };
                row.ColumnDefinitions.Add(new ColumnDefinition(130, GridUnitType.Pixel));
                row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
                Grid.SetColumn(text, 0);
                Grid.SetColumn(editor, 1);
                row.Children.Add(text);
                row.Children.Add(editor);
                return row;
            }

            private static double ReadPositiveDouble(TextBox textBox)
            {
                double value = ReadDouble(textBox);
                // Zero is rejected here, so paper sizes must be strictly greater than zero.
                if (value <= 0) throw new InvalidOperationException();
                return value;
            }

            private static double ReadNonNegativeDouble(TextBox textBox)
            {
                double value = ReadDouble(textBox);
                // Zero passes, so margins may be 0 but not negative.
                if (value < 0) throw new InvalidOperationException();
                return value;
            }

            private static double ReadDouble(TextBox textBox)
            {
                // NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding
                // spaces, but no thousands separator, so "1,5" fails. Null text also fails.
                // "Infinity" and "NaN" parse but are rejected by the IsFinite check.
                if (!double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                    || !double.IsFinite(value))
                    throw new InvalidOperationException();
                return value;
            }

            private static int ReadPositiveInt(TextBox textBox)
            {
                // "0" passes the non-negative read and is then rejected here, so copies must be at
                // least 1.
                int value = ReadNonNegativeInt(textBox);
                if (value <= 0) throw new InvalidOperationException();
                return value;
            }

            private static int ReadNonNegativeInt(TextBox textBox)
            {
                // Integer style allows a sign and spaces only, so "+3" passes, "3.0" fails, and
                // values beyond int.MaxValue fail TryParse.
                if (!int.TryParse(textBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value < 0)
                    throw new InvalidOperationException();
                return value;
            }

            private static int ReadLastPage(TextBox textBox)
            {
                // Like ReadNonNegativeInt except that -1 is also accepted; it is the only negative
                // value that passes.
                if (!int.TryParse(textBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value < -1)
                    throw new InvalidOperationException();
                return value;
            }
        }
    }
}
