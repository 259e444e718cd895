/*
 * Immutable records that bundle a label, a property name and controls with per-control delegates
 * for reading and writing a double value.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Markdown.Avalonia;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal sealed record MeterCollectionEditorArguments(
  IReadOnlyList<DesignerControlViewModel> controls,
  bool thresholds
);

/// <summary>
/// The getter and setter each take the control as an argument.
/// </summary>
internal sealed record RangeDoubleRowArguments(
  string label,
  string propertyName,
  DesignerControlViewModel control,
  Func<DesignerControlViewModel, double> getter,
  Action<DesignerControlViewModel, double> setter
);

/// <summary>
/// Carries a list of controls instead of one, with the same per-control getter and setter.
/// </summary>
internal sealed record MultiRangeDoubleRowArguments(
  string label,
  string propertyName,
  IReadOnlyList<DesignerControlViewModel> controls,
  Func<DesignerControlViewModel, double> getter,
  Action<DesignerControlViewModel, double> setter
);
