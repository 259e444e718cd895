/*
 * Describes each public member of a native Web control as plain data, so callers need no
 * reflection. The three factories fix the member kind and fill in the fields that kind does not
 * use. WebControlApiDescriptor then groups a control's members with its base type name and
 * abstract flag.
 */
using System;
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>Reflection-free public member descriptor exposed by a native Web control.</summary>
public sealed record WebApiMemberDescriptor(
    string Name,
    WebApiMemberKind Kind,
    TypeSymbol Type,
    IReadOnlyList<ParameterDescriptor> Parameters,
    bool IsReadonly,
    string Description,
    WebApiExecutionSide ExecutionSide,
    bool AllowsAsyncHandler,
    TypeSymbol? AdditionalSetterInputType = null,
    DeprecationInfo? Deprecation = null)
{
    /// <summary>
    /// Builds a property with no parameters and no async handler, where only properties pass
    /// through an extra setter input type; the member is writable unless isReadOnly is set.
    /// </summary>
    public static WebApiMemberDescriptor Property(
        string name,
        TypeSymbol type,
        string description,
        bool isReadOnly = false,
        WebApiExecutionSide executionSide = WebApiExecutionSide.Server,
        TypeSymbol? setterType = null,
        DeprecationInfo? deprecation = null) => new(
        name,
        WebApiMemberKind.Property,
        type,
        Array.Empty<ParameterDescriptor>(),
        isReadOnly,
        description,
        executionSide,
        false,
        setterType,
        deprecation);

    /// <summary>
    /// Methods are always marked read-only, with no async handler and no setter input type; the
    /// type field holds the return type.
    /// </summary>
    public static WebApiMemberDescriptor Method(
        string name,
        TypeSymbol returnType,
        IReadOnlyList<ParameterDescriptor> parameters,
        string description,
        WebApiExecutionSide executionSide = WebApiExecutionSide.Server,
        DeprecationInfo? deprecation = null) => new(
        name,
        WebApiMemberKind.Method,
        returnType,
        parameters,
        true,
        description,
        executionSide,
        false,
        Deprecation: deprecation);

    /// <summary>
    /// Builds an event whose type defaults to Void when no return type is given, and async handlers
    /// are allowed unless the caller opts out.
    /// </summary>
    public static WebApiMemberDescriptor Event(
        string name,
        IReadOnlyList<ParameterDescriptor> parameters,
        string description,
        TypeSymbol? returnType = null,
        bool allowsAsyncHandler = true,
        WebApiExecutionSide executionSide = WebApiExecutionSide.Server,
        DeprecationInfo? deprecation = null) => new(
        name,
        WebApiMemberKind.Event,
        returnType ?? TypeSymbol.Void,
        parameters,
        true,
        description,
        executionSide,
        allowsAsyncHandler,
        Deprecation: deprecation);
}

/// <summary>
/// BaseTypeName is null when the control names no base type.
/// </summary>
public sealed record WebControlApiDescriptor(
    string Name,
    string? BaseTypeName,
    bool IsAbstract,
    IReadOnlyList<WebApiMemberDescriptor> Members);
