/*
 * Three immutable records, each starting with a schema version and scope, hold a release
 * operation's state, a review draft and a secret reference.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Telsaren.Studio.Services.MobilePublishing;

internal sealed record MobileStoreReleaseOperation(
    int SchemaVersion, string Scope, string VersionId, string BuildId,
    string Version, string BuildNumber, bool RequestStarted, bool Accepted,
    string ObservedState);

/// <summary>
/// Record equality compares Attachments by list reference, not by its items.
/// </summary>
internal sealed record MobileReviewDraft(
    int SchemaVersion, string Scope, string ContextId, string Text,
    IReadOnlyList<string> Attachments);

internal sealed record MobileReviewSecretReference(
    int SchemaVersion, string Scope, string Reference);
