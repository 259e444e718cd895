/*
 * Pairs a class name with its base mobile layout control type.
 */
using Telsaren.Mobile.Layout;

namespace Telsaren.Studio.Services;

/// <summary>
/// Record equality compares both values.
/// </summary>
public sealed record MobileProjectControlDefinition(string ClassName, MobileLayoutControlType BaseType);
