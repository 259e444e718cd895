/*
 * Keeps a designer control's view model consistent when its generated observable properties
 * change, raising notifications for dependent properties and setting flags. A change of base
 * control type seeds defaults for that type inside RunWithoutDesignerPropertyTracking, so they are
 * not recorded as designer edits, and several of them are skipped once the property counts as
 * explicit. Colour changes mark the matching explicit flag. Width and height changes carry a
 * scroll-box content size along with them, and range edits go through one shared coercion helper.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.ViewModels;

public partial class DesignerControlViewModel : ObservableObject
{
    partial void OnItemKindChanged(DesignerItemKind value)
    {
        // These three properties are computed from ItemKind, so bindings to them must be told to
        // refresh.
        OnPropertyChanged(nameof(IsComponent));
        OnPropertyChanged(nameof(IsNonVisual));
        OnPropertyChanged(nameof(CanBeAddedToWindow));
    }

    partial void OnBaseControlTypeChanged(string oldValue, string newValue)
    {
        var defaultAlignment = DefaultVerticalTextAlignmentForType(newValue);
        // Alignment follows the type only while it still holds the old type's default and was
        // never set explicitly. A value the user picked, or one that already matches the new
        // default, is kept.
        if (VerticalTextAlignment != defaultAlignment
            && VerticalTextAlignment == DefaultVerticalTextAlignmentForType(oldValue)
            && !HasExplicitDesignerProperty(nameof(VerticalTextAlignment)))
        {
            RunWithoutDesignerPropertyTracking(() => VerticalTextAlignment = defaultAlignment);
        }

        if (newValue.Equals("RadioButtonGroup", StringComparison.OrdinalIgnoreCase)
            && !HasExplicitDesignerProperty(nameof(Orientation)))
        {
            RunWithoutDesignerPropertyTracking(() => Orientation = "Vertical");
        }

        if (newValue.Equals("ListBox", StringComparison.OrdinalIgnoreCase)
            && !HasBorder)
        {
            HasBorder = true;
        }

        if (newValue.Equals("Link", StringComparison.OrdinalIgnoreCase)
            && !HasExplicitTextColour)
        {
            // Setting TextColour runs OnTextColourChanged, which turns HasExplicitTextColour on.
            // Clearing it afterwards keeps this colour counted as a type default, so a later type
            // change can replace it.
            RunWithoutDesignerPropertyTracking(() =>
            {
                TextColour = -16746284;
                HasExplicitTextColour = false;
            });
        }

        // A GroupBox and a ProgressBar start from the values the window code generator leaves unwritten.
        if (newValue.Equals("GroupBox", StringComparison.OrdinalIgnoreCase))
        {
            RunWithoutDesignerPropertyTracking(() =>
            {
                // An existing caption is kept. Only an empty one gets the type name.
                if (Caption.Length == 0) Caption = "GroupBox";
                ShowCaption = true;
                ClipContents = true;
                BorderColour = -6250336;
                BorderThickness = 1;
                CornerRadius = 4;
            });
        }

        if (newValue.Equals("ProgressBar", StringComparison.OrdinalIgnoreCase))
            RunWithoutDesignerPropertyTracking(() => FillColour = unchecked((int)0xFF0078D4));

        if (newValue.Equals("MarkdownViewer", StringComparison.OrdinalIgnoreCase))
        {
            RunWithoutDesignerPropertyTracking(() =>
            {
                TextColour = -15656921;
                // As for Link, the explicit flag raised by the TextColour hook is reset so this
                // colour stays a default.
                HasExplicitTextColour = false;
                BorderColour = -3025445;
                BackgroundColour = 0;
            });
        }
    }

    partial void OnWidthChanging(double oldValue, double newValue)
    {
        // Changing hooks run before the new width is stored, so oldValue is the current width. For
        // example, content 200 with width 200 going to 250 gives content 250. A content width that
        // differs from the old width is left alone.
        if (IsScrollBoxViewportContentSize(BaseControlType, ContentWidth, oldValue))
        {
            // A negative width is clamped so the content size never goes below zero.
            ContentWidth = Math.Max(0, newValue);
        }
    }

    partial void OnHeightChanging(double oldValue, double newValue)
    {
        if (IsScrollBoxViewportContentSize(BaseControlType, ContentHeight, oldValue))
        {
            ContentHeight = Math.Max(0, newValue);
        }
    }

    partial void OnSelectionBackgroundChanged(int value)
    {
        HasExplicitSelectionBackground = true;
    }

    partial void OnSelectionTextChanged(int value)
    {
        HasExplicitSelectionText = true;
    }

    partial void OnTagBackgroundColourChanged(int value)
    {
        if (!HasExplicitTagBackgroundColour)
        {
            HasExplicitTagBackgroundColour = true;
        }
    }

    partial void OnTagTextColourChanged(int value)
    {
        if (!HasExplicitTagTextColour)
        {
            HasExplicitTagTextColour = true;
        }
    }

    partial void OnFontSizeChanged(double value)
    {
        // TabFontSize is derived from FontSize, so its binding is refreshed here.
        OnPropertyChanged(nameof(TabFontSize));
    }

    partial void OnTextColourChanged(int value)
    {
        if (!HasExplicitTextColour)
        {
            HasExplicitTextColour = true;
        }

        // HasTextColour is only ever switched on here, and only for a colour that differs from the
        // type default on a type that allows an override.
        if (!HasTextColour
            && value != DefaultTextColourForType(BaseControlType)
            && SupportsTextColourOverrideForType(BaseControlType))
        {
            HasTextColour = true;
        }
    }

    partial void OnCaptionColourChanged(int value)
    {
        if (!HasExplicitCaptionColour)
        {
            HasExplicitCaptionColour = true;
        }
    }

    partial void OnValueChanged(double value)
    {
        // Each range hook names the property that changed, so the shared coercion knows which
        // bound to keep and which to adjust.
        CoerceRangeAfterPropertyChange(RangePropertyChange.Value);
    }

    partial void OnMinimumChanged(double value)
    {
        CoerceRangeAfterPropertyChange(RangePropertyChange.Minimum);
    }

    partial void OnMaximumChanged(double value)
    {
        CoerceRangeAfterPropertyChange(RangePropertyChange.Maximum);
    }

    partial void OnBackgroundColourChanged(int value)
    {
        // A background of zero is not treated as an override. Any other value turns
        // HasBackgroundColour on for types that support it.
        if (!HasBackgroundColour
            && value != 0
            && SupportsBackgroundColourOverrideForType(BaseControlType))
        {
            HasBackgroundColour = true;
        }
    }

    partial void OnShapeBorderColourChanged(int value)
    {
        if (!HasExplicitShapeBorderColour)
        {
            HasExplicitShapeBorderColour = true;
        }
    }

    partial void OnSpinnerColourChanged(int value)
    {
        if (!HasExplicitSpinnerColour)
        {
            HasExplicitSpinnerColour = true;
        }
    }
}
