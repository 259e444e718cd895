/*
 * Immutable width and height pair whose instances are equal when both values match.
 */
namespace Telsaren.Studio.ViewModels;
#pragma warning disable CS1591

internal readonly record struct DesignerContentSize(double Width, double Height);
