/*
 * Holds one event reported from a web control, including its payload and optional navigation
 * position.
 */
using System;
using System.Collections.Generic;

namespace Telsaren.StdLib.Web;

/// <summary>
/// As a positional record, its properties are init-only and equality compares every member.
/// </summary>
public sealed record WebBrowserEvent(
    long ActivationId,
    Guid ControlId,
    string EventName,
    long ClientSequence,
    IReadOnlyList<WebBrowserEventValue> Payload,
    Guid? NavigationItemId = null,
    long NavigationRevision = 0);
