/*
 * Code-behind for an Avalonia form that edits an enum item bound to an ItemTabViewModel. It
 * normalises identifier text as the user types, pushes only valid names to the view model and
 * shows validation errors and tooltips on the enum-name box. When the DataContext changes, it
 * detaches from the old view model's FocusNameRequested and PropertyChanged events and attaches to
 * the new one. Enum value rows can be reordered by dragging: pressing a row's handle marks a drag
 * as pending, and the drag starts only after a hold time and a small movement. Dropping calls
 * MoveEnumValue to place the value before or after the target row, depending on which half of the
 * row was hit.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class EnumFormView : UserControl
{
    /// <summary>
    /// Minimum movement from the press point before a drag starts; the drag waits while movement on
    /// both X and Y is under 4.
    /// </summary>
    private const double DragThreshold = 4d;
    /// <summary>
    /// Minimum time in milliseconds, measured with Environment.TickCount64, between the press and a
    /// movement that can start a drag.
    /// </summary>
    private const long DragHoldMs = 120;
    /// <summary>
    /// An in-process format carries the EnumValueViewModel instance itself, so drop handlers
    /// receive the same object and can compare it with ReferenceEquals.
    /// </summary>
    private static readonly DataFormat<EnumValueViewModel> EnumValueDragFormat =
        DataFormat.CreateInProcessFormat<EnumValueViewModel>("dev.telsaren.studio.enum-value");

    /// <summary>
    /// The view model whose events are currently subscribed, kept so the handlers can be detached
    /// when the DataContext changes.
    /// </summary>
    private ItemTabViewModel? _boundViewModel;
    private TextBox? _enumNameField;
    private EnumValueViewModel? _dragSourceValue;
    /// <summary>
    /// The press event is kept because DoDragDropAsync needs the pointer event that triggered the
    /// drag.
    /// </summary>
    private PointerPressedEventArgs? _dragTriggerEvent;
    private Point _dragStartPoint;
    private bool _isDragPending;
    private long _dragPressTimestamp;
    private Border? _dropHighlight;
    /// <summary>
    /// Set while NormaliseIdentifierTextBox writes Text; that write raises TextChanged again, and
    /// the nested call returns without writing a second time.
    /// </summary>
    private bool _normalisingIdentifierText;

    public EnumFormView()
    {
        InitializeComponent();
        _enumNameField = this.FindControl<TextBox>("EnumNameField");
        if (_enumNameField != null)
        {
            _enumNameField.LostFocus += (_, _) =>
                _boundViewModel?.CommitMemberNameEdit(_enumNameField.Text ?? "");
        }

        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detaching first stops a replaced view model from still calling into this view.
        if (_boundViewModel != null)
        {
            _boundViewModel.FocusNameRequested -= OnFocusNameRequested;
            _boundViewModel.PropertyChanged -= OnBoundViewModelPropertyChanged;
        }

        _boundViewModel = DataContext as ItemTabViewModel;
        if (_boundViewModel != null)
        {
            _boundViewModel.FocusNameRequested += OnFocusNameRequested;
            _boundViewModel.PropertyChanged += OnBoundViewModelPropertyChanged;
        }

        // Validation runs again for the new view model; with no view model the message is empty,
        // so any errors are cleared.
        ApplyEnumNameValidation();
        // A focus request raised before this view was bound is stored in PendingFocusTarget and is
        // honoured here.
        if (_boundViewModel?.PendingFocusTarget == ItemTabFocusTarget.NameField)
            OnFocusNameRequested();
    }

    private void OnBoundViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ItemTabViewModel.EnumName))
            ApplyEnumNameValidation();
    }

    private void OnFocusNameRequested()
    {
        // Posted at Background priority so focusing runs after pending layout work. The pending
        // target is consumed only if the box is visible, so a hidden box leaves the request in
        // place.
        Dispatcher.UIThread.Post(() =>
        {
            var nameBox = this.FindControl<TextBox>("EnumNameField");
            if (nameBox != null && nameBox.IsVisible)
            {
                nameBox.Focus();
                nameBox.SelectAll();
                _boundViewModel?.ConsumePendingFocusTarget(ItemTabFocusTarget.NameField);
            }
        }, DispatcherPriority.Background);
    }

    private void OnEnumNameFieldTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox textBox)
            return;

        // In semantic rename mode, typing only refreshes validation; the view model is updated on
        // Enter or by the commit on focus loss.
        if (_boundViewModel?.UsesSemanticRename == true)
        {
            ApplyEnumNameValidation();
            return;
        }

        // Only valid text is written to EnumName. Invalid partial text stays in the box with an
        // error, while EnumName keeps the last valid name.
        var normalised = NormaliseIdentifierTextBox(textBox);
        if (TelsarenIdentifierNameRules.IsValid(normalised)
            && _boundViewModel != null
            && _boundViewModel.EnumName != normalised)
        {
            _boundViewModel.EnumName = normalised;
        }

        ApplyEnumNameValidation();
    }

    private void ApplyEnumNameValidation()
    {
        if (_enumNameField == null)
            return;

        // Validation checks the box text rather than EnumName, because invalid text never reaches
        // EnumName.
        var error = _boundViewModel?.GetEnumNameValidationMessage(_enumNameField.Text ?? "") ?? "";
        if (string.IsNullOrWhiteSpace(error))
        {
            DataValidationErrors.SetErrors(_enumNameField, null);
            // With no error, the tooltip returns to the view model's normal EnumNameToolTip.
            ToolTip.SetTip(_enumNameField, _boundViewModel?.EnumNameToolTip);
        }
        else
        {
            DataValidationErrors.SetErrors(_enumNameField, new[] { error });
            ToolTip.SetTip(_enumNameField, error);
        }
    }

    private void OnEnumValueNameFieldTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox textBox)
            return;

        if (_boundViewModel?.UsesSemanticRename == true)
            return;

        var normalised = NormaliseIdentifierTextBox(textBox);
        // Uses the same rule as the enum name, valid text only, here calling IsValid with true as
        // its second argument; no validation message is shown for value names.
        if (TelsarenIdentifierNameRules.IsValid(normalised, true)
            && textBox.DataContext is EnumValueViewModel enumValue
            && enumValue.Name != normalised)
        {
            enumValue.Name = normalised;
        }
    }

    private void OnEnumNameKeyDown(object? sender, KeyEventArgs args)
    {
        if (sender is not TextBox textBox || _boundViewModel == null || textBox.IsReadOnly)
            return;

        if (args.Key == Key.Enter)
        {
            var value = textBox.Text ?? "";
            // Enter sets EnumName before committing, which also covers semantic rename mode, where
            // typing never sets it.
            _boundViewModel.EnumName = value;
            _boundViewModel.CommitMemberNameEdit(value);
            args.Handled = true;
        }
        else if (args.Key == Key.Escape)
        {
            // Escape restores the view model's name; the resulting TextChanged runs normalisation
            // and validation again.
            textBox.Text = _boundViewModel.EnumName;
            args.Handled = true;
        }
    }

    private void OnEnumValueNameKeyDown(object? sender, KeyEventArgs args)
    {
        if (sender is not TextBox textBox
            || textBox.DataContext is not EnumValueViewModel enumValue)
        {
            return;
        }

        if (args.Key == Key.Enter)
        {
            // Enter assigns the raw text without the validity check that typing applies.
            enumValue.Name = textBox.Text ?? "";
            args.Handled = true;
        }
        else if (args.Key == Key.Escape)
        {
            textBox.Text = enumValue.Name;
            args.Handled = true;
        }
    }

    private string NormaliseIdentifierTextBox(TextBox textBox)
    {
        var text = textBox.Text ?? "";
        var normalised = NormaliseIdentifierEditorText(text);
        // Returns without touching the box when nested inside its own write, or when nothing
        // changes, so no further TextChanged is raised.
        if (_normalisingIdentifierText || text == normalised)
            return normalised;

        // The caret is remapped so it stays after the same characters once text before it is
        // normalised.
        var caretIndex = textBox.CaretIndex;
        var normalisedCaretIndex = GetNormalisedCaretIndex(text, caretIndex);
        _normalisingIdentifierText = true;
        try
        {
            textBox.Text = normalised;
            // Min keeps the caret within the normalised text.
            textBox.CaretIndex = Math.Min(normalisedCaretIndex, normalised.Length);
        }
        finally
        {
            _normalisingIdentifierText = false;
        }

        return normalised;
    }

    internal static string NormaliseIdentifierEditorText(string text)
        => TelsarenIdentifierNameRules.NormaliseEditorText(text);

    /// <summary>
    /// The new caret position is the length of the normalised prefix. For example, if normalising
    /// the first 5 characters yields 4, caret 5 becomes 4.
    /// </summary>
    internal static int GetNormalisedCaretIndex(string text, int caretIndex)
    {
        // Clamping stops the slice from throwing; caret 10 on a 6-character text becomes 6.
        caretIndex = Math.Clamp(caretIndex, 0, text.Length);
        return NormaliseIdentifierEditorText(text[..caretIndex]).Length;
    }

    private void OnEnumValueDragHandlePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // No drag is armed when the view model disallows reordering.
        if (_boundViewModel?.CanReorderEnumValues != true)
            return;

        if (sender is not Control control || control.DataContext is not EnumValueViewModel enumValue)
            return;

        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        _dragSourceValue = enumValue;
        _dragTriggerEvent = e;
        _dragStartPoint = e.GetPosition(this);
        _dragPressTimestamp = Environment.TickCount64;
        _isDragPending = true;
        // The press is marked handled so it does not bubble further.
        e.Handled = true;
    }

    private async void OnEnumValueDragHandlePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isDragPending || _dragSourceValue == null)
            return;

        // If the left button is no longer down, the pending drag is abandoned.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            ClearEnumDragState();
            return;
        }

        // For example, a press at tick 1000 with a move at 1100 is ignored (100 < 120); a move at
        // 1130 that is 5 away on X starts the drag.
        if (Environment.TickCount64 - _dragPressTimestamp < DragHoldMs)
            return;

        var delta = e.GetPosition(this) - _dragStartPoint;
        if (Math.Abs(delta.X) < DragThreshold && Math.Abs(delta.Y) < DragThreshold)
            return;

        var enumValue = _dragSourceValue;
        // Cleared before awaiting, so PointerMoved events during the drag return early and cannot
        // start a second drag.
        _isDragPending = false;
        try
        {
            var dataTransfer = StudioDragData.Create(
                EnumValueDragFormat,
                enumValue,
                $"Telsaren Studio enum value: {enumValue.Name}");
            await DragDrop.DoDragDropAsync(
                _dragTriggerEvent ?? throw new InvalidOperationException("Drag trigger event is missing."),
                dataTransfer,
                DragDropEffects.Move);
        }
        finally
        {
            // Runs after a drop, a cancel or an exception, so drag state and highlight are always
            // reset.
            ClearEnumDragState();
            ClearEnumDropHighlight();
        }
    }

    private void OnEnumValueDragHandlePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        ClearEnumDragState();
    }

    private void OnEnumValueRowDragOver(object? sender, DragEventArgs e)
    {
        var dragged = GetDraggedEnumValue(e);
        // Rejects the drop when reordering is off, the data is not an enum value, or the row is
        // the dragged value itself.
        if (_boundViewModel?.CanReorderEnumValues != true ||
            dragged == null ||
            sender is not Border border ||
            border.DataContext is not EnumValueViewModel targetValue ||
            ReferenceEquals(dragged, targetValue))
        {
            e.DragEffects = DragDropEffects.None;
            ClearEnumDropHighlight();
            return;
        }

        e.DragEffects = DragDropEffects.Move;
        ApplyEnumDropHighlight(border);
        e.Handled = true;
    }

    private void OnEnumValueRowDragLeave(object? sender, DragEventArgs e)
    {
        ClearEnumDropHighlight();
    }

    private void OnEnumValueRowDrop(object? sender, DragEventArgs e)
    {
        var dragged = GetDraggedEnumValue(e);
        if (dragged != null &&
            _boundViewModel?.CanReorderEnumValues == true &&
            sender is Border border &&
            border.DataContext is EnumValueViewModel targetValue)
        {
            var dropPoint = e.GetPosition(border);
            // A drop in the lower half places the value after the row: on a 30-high row, Y 15 goes
            // after and Y 14 goes before.
            var placeAfter = dropPoint.Y >= border.Bounds.Height / 2d;
            _boundViewModel.MoveEnumValue(dragged, targetValue, placeAfter);
            e.DragEffects = DragDropEffects.Move;
        }
        else
        {
            e.DragEffects = DragDropEffects.None;
        }

        ClearEnumDropHighlight();
        e.Handled = true;
    }

    private static EnumValueViewModel? GetDraggedEnumValue(DragEventArgs e)
        => e.DataTransfer.TryGetValue(EnumValueDragFormat);

    private void ApplyEnumDropHighlight(Border border)
    {
        // Only one row is highlighted at a time; a previously highlighted row is reset.
        if (_dropHighlight != null && !ReferenceEquals(_dropHighlight, border))
            _dropHighlight.BorderBrush = Brushes.Transparent;

        _dropHighlight = border;
        // Uses the theme's DragDropBorder brush, falling back to DodgerBlue.
        border.BorderBrush = GetBrush("DragDropBorder", Brushes.DodgerBlue);
    }

    private void ClearEnumDropHighlight()
    {
        if (_dropHighlight != null)
            _dropHighlight.BorderBrush = Brushes.Transparent;

        _dropHighlight = null;
    }

    private IBrush GetBrush(string key, IBrush fallback)
    {
        // The resource is looked up for the current theme variant.
        if (this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush)
            return brush;
        return fallback;
    }

    private void ClearEnumDragState()
    {
        _isDragPending = false;
        _dragSourceValue = null;
        _dragTriggerEvent = null;
    }
}
