/*
 * Declares four immutable positional records, each pairing a row label with the
 * DesignerControlViewModel instances the row applies to. Each also carries the per-control
 * accessors or picker settings that a multi-selection editor row needs. The records contain no
 * logic of their own.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.AppThemes;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib.Desktop;

namespace Telsaren.Studio.Views;

/// <summary>
/// Getter and setter work on one control at a time. commitWithUndo defaults to null, so callers may
/// leave it out.
/// </summary>
internal sealed record MultiBoolRowArguments(
  string label,
  IReadOnlyList<DesignerControlViewModel> controls,
  System.Func<DesignerControlViewModel, bool> getter,
  System.Action<DesignerControlViewModel, bool> setter,
  System.Action<bool>?                                commitWithUndo = null);

/// <summary>
/// min and max are stored exactly as given; the record itself does not clamp values to them.
/// </summary>
internal sealed record MultiBoundedIntegerRowArguments(
  string              label,
  IReadOnlyList<DesignerControlViewModel>        controls,
  System.Func<DesignerControlViewModel, int>     getter,
  System.Action<DesignerControlViewModel, int>   setter,
  int                                 min,
  int                                 max,
  string                              singleValueWatermark);

/// <summary>
/// Carries picker configuration instead of accessors, and identifies the edited property only by
/// the propertyName string.
/// </summary>
internal sealed record MultiColourRowArguments(
  string              label,
  IReadOnlyList<DesignerControlViewModel>        controls,
  int                   pickerSelectedView,
  int                   pickerPalette,
  bool                  pickerShowsComponents,
  ColourPaletteToolTipMode pickerToolTipMode,
  double                labelColumnWidth,
  string                propertyName);

/// <summary>
/// options is an array kept by reference, so later changes to that array show through this record.
/// </summary>
internal sealed record MultiComboRowArguments(
  string              label,
  IReadOnlyList<DesignerControlViewModel>        controls,
  System.Func<DesignerControlViewModel, string>  getter,
  string[]                            options,
  System.Action<DesignerControlViewModel, string> setter);
