/*
 * Declares immutable records for in-app notification messages, protocol errors and tag-field
 * edits; each notification record carries a Generation, and only the two request records derive
 * from WebClientMessage.
 */
using System;

namespace Telsaren.StdLib.Web.Protocol;

public sealed record WebInAppNotificationShowMessage(
    int Generation,
    string NotificationId,
    string Text,
    int Kind,
    string Symbol,
    long? DurationMs,
    bool ShowCountdown,
    bool DismissOnClick,
    string Title = "");

public sealed record WebInAppNotificationDismissMessage(int Generation,
    string NotificationId);

public sealed record WebInAppNotificationDismissAllMessage(int Generation);

public sealed record WebInAppNotificationPositionMessage(int Generation,
    string Position);

public sealed record WebInAppNotificationDismissedRequest(int Generation,
    string NotificationId)
    : WebClientMessage;

public sealed record WebProtocolError(string Code, string Message);

/// <summary>
/// Identifies its target by ActivationId and ControlId rather than a Generation, and carries a
/// ClientSequence alongside the edit.
/// </summary>
public sealed record WebTagFieldEditRequest(
    long ActivationId,
    Guid ControlId,
    long ClientSequence,
    string Operation,
    string Text,
    long Index)
    : WebClientMessage;
