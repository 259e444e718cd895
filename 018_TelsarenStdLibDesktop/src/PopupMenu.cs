/*
 * Holds the native side of a popup menu: an optional ComboBox and its rows, each plain text or a
 * separator. Every row builds its own ComboBoxItem at a given font size and keeps a VM tag
 * retained for native storage until replaced or released.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop
{
    /// <summary>
    /// Native state associated with an Telsaren PopupMenu value.
    /// </summary>
    internal class PopupMenuState
    {
        public Avalonia.Controls.ComboBox? ComboBox { get; set; }
        public List<PopupMenuRowData> Rows { get; } = new();
    }

    internal class PopupMenuRowData
    {
        private Value _tag = Value.NothingValue;
        private bool _isEnabled = true;

        public PopupMenuRowData(string text)
        {
            Text = text;
        }

        public string Text { get; }
        public Value Tag => _tag;
        public PopupMenuRowKind Kind { get; init; }
        public bool IsSeparator => Kind == PopupMenuRowKind.Separator;
        /// <summary>
        /// Separators are never enabled, whatever SetEnabled stored.
        /// </summary>
        public bool IsEnabled => !IsSeparator && _isEnabled;

        public static PopupMenuRowData CreateSeparator() =>
            new(string.Empty) { Kind = PopupMenuRowKind.Separator };

        /// <summary>
        /// Separator rows become disabled, unfocusable items holding a Separator, so they cannot be
        /// chosen or reached by keyboard.
        /// </summary>
        public ComboBoxItem CreateVisual(double fontSize)
        {
            if (IsSeparator)
            {
                var separator = new ComboBoxItem { Content = new Separator() };
                separator.IsEnabled = false;
                separator.Focusable = false;
                separator.FontSize = fontSize;
                return separator;
            }
            var item = new ComboBoxItem { Content = Text, FontSize = fontSize };
            item.IsEnabled = IsEnabled;
            return item;
        }

        public void SetTag(VM.VM vm, Value tag)
        {
            if (IsSeparator) return;

            // Retains the new tag before releasing the old one, so setting the same value again
            // never releases it before it is held again.
            vm.RetainValueForNativeStorage(tag);
            vm.ReleaseValueFromNativeStorage(_tag);
            _tag = tag;
        }

        public void SetEnabled(bool enabled)
        {
            _isEnabled = enabled;
        }

        public void ReleaseTag(VM.VM vm)
        {
            // Separators never hold a tag, so there is nothing to release.
            if (IsSeparator) return;

            vm.ReleaseValueFromNativeStorage(_tag);
            _tag = Value.NothingValue;
        }
    }
}
