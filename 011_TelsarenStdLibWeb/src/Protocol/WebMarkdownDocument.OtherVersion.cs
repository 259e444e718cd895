/*
 * Immutable record pairing a control id and two revision numbers with raw payload bytes and a
 * projection.
 */
using System;

namespace Telsaren.StdLib.Web.Protocol;

/// <summary>
/// Generated equality compares Payload by array reference, not byte contents.
/// </summary>
public sealed record WebMarkdownDocument(
    Guid ControlId,
    long Revision,
    long StyleRevision,
    byte[] Payload,
    WebMarkdownProjection Projection);
