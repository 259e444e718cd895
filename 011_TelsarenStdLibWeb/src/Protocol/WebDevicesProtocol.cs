/*
 * Immutable records describe upload and notification messages, alongside the permission-state
 * constants used to validate a permission string. Records named Request derive from
 * WebClientMessage, while the others have no base type.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.StdLib.Web.Protocol;

public sealed record WebUploadFinishedMessage(
    long ActivationId,
    string UploadId,
    string State,
    string ErrorCode,
    string ErrorMessage);

public sealed record WebUploadControlCancelledMessage(
    long ActivationId,
    Guid ControlId);

public static class WebNotificationPermissionStates
{
    public const string Unsupported = "unsupported";
    public const string Default = "default";
    public const string Granted = "granted";
    public const string Denied = "denied";

    /// <summary>
    /// Compares with string ==, which is ordinal and case-sensitive, so "Granted", "" or null all
    /// return false.
    /// </summary>
    public static bool IsValid(string state)
    {
        return state == Unsupported
            || state == Default
            || state == Granted
            || state == Denied;
    }
}

public sealed record WebNotificationPermissionRequestMessage(string RequestId);

/// <summary>
/// Permission is a plain string; WebNotificationPermissionStates.IsValid is the check that confirms
/// it holds one of the four states.
/// </summary>
public sealed record WebNotificationPermissionResultRequest(
    string RequestId,
    string Permission) : WebClientMessage;

public sealed record WebNotificationShowMessage(
    string NotificationId,
    string Title,
    string Body,
    string IconAssetName,
    string Tag,
    bool Silent);

public sealed record WebNotificationClickedRequest(
    string NotificationId) : WebClientMessage;

public sealed record WebNotificationClosedRequest(
    string NotificationId) : WebClientMessage;

public sealed record WebNotificationFailedRequest(
    string NotificationId,
    string Permission) : WebClientMessage;
