/*
 * Groups a control type name, its base type name and its string-keyed custom property values.
 */
namespace Telsaren.Studio.ViewModels;

internal sealed record DesignerControlTypeState(
  string ControlType,
  string BaseControlType,
  IReadOnlyDictionary<string, string> CustomPropertyValues);
