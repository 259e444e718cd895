using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// The StdLibMetadata pieces register members through BuiltInTypeRegistry with argument names
/// that differ from piece to piece (isStatic for isShared, doc, summary or notes for description,
/// hasSetter, writable or isGetOnly for the read-only flag, ret for the return type …). These
/// forms are picked only where the registry's own method does not take the names used, and hand
/// on to it with the registry's meaning.
/// </summary>
internal static class StdLibMetadataRegistration
{
    public static void RegisterMethod(
        this BuiltInTypeRegistry registry,
        string typeName,
        string methodName,
        List<ParameterDescriptor> parameters,
        TypeSymbol? returnType = null,
        bool? isShared = null,
        string? description = null,
        bool? isStatic = null,
        bool? isSharedOnly = null,
        bool? shared = null,
        bool? classScope = null,
        bool? isFunction = null,
        bool? isAsync = null,
        bool returnsNewInstance = false,
        TypeSymbol? ret = null,
        string? doc = null,
        string? Doc = null,
        string? documentation = null,
        string? summary = null,
        string? docSummary = null,
        string? notes = null,
        string? comment = null,
        string? docComment = null,
        DeprecationInfo? deprecation = null,
        DeprecationInfo? deprecationInfo = null,
        TypeSymbol? extensionTargetType = null,
        List<GenericTypeParameter>? typeParameters = null,
        string? declaredReturnTypeName = null,
        bool allowsAsyncOverride = false,
        List<GenericTypeParameter>? genericTypeParameters = null,
        string? typeSignature = null)
        => registry.RegisterMethod(
            typeName,
            methodName,
            parameters,
            returnType ?? ret ?? TypeSymbol.Void,
            isShared ?? isStatic ?? isSharedOnly ?? shared ?? classScope ?? false,
            description ?? doc ?? Doc ?? documentation ?? summary ?? docSummary ?? notes ?? comment ?? docComment,
            declaredReturnTypeName ?? typeSignature,
            typeParameters ?? genericTypeParameters,
            deprecation ?? deprecationInfo,
            allowsAsyncOverride);

    /// <summary>The form RegisterGraphicsMethod uses: owner, name and result.</summary>
    public static void RegisterMethod(
        this BuiltInTypeRegistry registry,
        string owner,
        string name,
        List<ParameterDescriptor> parameters,
        TypeSymbol result,
        bool isStatic,
        string? description)
        => registry.RegisterMethod(owner, name, parameters, result, isStatic, description);

    /// <summary>
    /// A property is read-only unless a setter flag (setter, writable, canWrite …) says otherwise;
    /// an explicit read-only flag wins, and a lone getter flag (hasGetter, isGet …) means get-only.
    /// </summary>
    public static void RegisterProperty(
        this BuiltInTypeRegistry registry,
        string typeName,
        string propertyName,
        TypeSymbol type,
        bool? isReadonly = null,
        bool? isShared = null,
        string? description = null,
        bool? isReadOnly = null,
        bool? IsReadonly = null,
        bool? readOnly = null,
        bool? isGetOnly = null,
        bool? isConst = null,
        bool? isConstant = null,
        bool? setter = null,
        bool? hasSetter = null,
        bool? isSet = null,
        bool? writable = null,
        bool? isWritable = null,
        bool? canWrite = null,
        bool? settable = null,
        bool? isSettable = null,
        bool? isWriteOnly = null,
        bool? getter = null,
        bool? hasGetter = null,
        bool? isGet = null,
        bool? hasGet = null,
        bool? readable = null,
        bool? isReadable = null,
        bool? isStatic = null,
        bool? shared = null,
        bool? classScope = null,
        string? doc = null,
        string? Doc = null,
        string? documentation = null,
        string? summary = null,
        string? docSummary = null,
        string? notes = null,
        string? comment = null,
        string? docComment = null,
        DeprecationInfo? deprecation = null,
        DeprecationInfo? deprecationInfo = null,
        TypeSymbol? additionalSetterInputType = null,
        bool isArray = false,
        bool isDefault = false)
    {
        var readOnlyFlag = isReadonly ?? isReadOnly ?? IsReadonly ?? readOnly ?? isGetOnly ?? isConst ?? isConstant;
        var setterFlag = setter ?? hasSetter ?? isSet ?? writable ?? isWritable ?? canWrite ?? settable ?? isSettable;
        var getterFlag = getter ?? hasGetter ?? isGet ?? hasGet ?? readable ?? isReadable;
        var isReadonlyProperty = readOnlyFlag
            ?? (setterFlag is { } canSet ? !canSet
                : isWriteOnly is true ? false
                : getterFlag ?? true);
        registry.RegisterProperty(
            typeName,
            propertyName,
            type,
            isReadonlyProperty,
            isShared ?? isStatic ?? shared ?? classScope ?? false,
            description ?? doc ?? Doc ?? documentation ?? summary ?? docSummary ?? notes ?? comment ?? docComment,
            deprecation ?? deprecationInfo,
            additionalSetterInputType);
    }

    /// <summary>The form RegisterProperty(type, name, symbol, isReadOnly: …, isStatic: …, description).</summary>
    public static void RegisterProperty(
        this BuiltInTypeRegistry registry,
        string typeName,
        string propertyName,
        TypeSymbol type,
        bool isReadOnly,
        bool isStatic,
        string? description = null,
        DeprecationInfo? deprecation = null)
        => registry.RegisterProperty(typeName, propertyName, type, isReadOnly, isStatic, description, deprecation);

    /// <summary>The form RegisterProperty(type, name, symbol, getter: …, isStatic: …, description): get-only when getter is True.</summary>
    public static void RegisterProperty(
        this BuiltInTypeRegistry registry,
        string typeName,
        string propertyName,
        TypeSymbol type,
        bool getter,
        bool? isStatic,
        string? description = null,
        bool? setter = null)
        => registry.RegisterProperty(typeName, propertyName, type, setter is { } canSet ? !canSet : getter,
            isStatic ?? false, description);

    public static void RegisterEvent(
        this BuiltInTypeRegistry registry,
        string typeName,
        string eventName,
        List<ParameterDescriptor> parameters,
        TypeSymbol? returnType = null,
        string? description = null,
        string? doc = null,
        string? summary = null,
        string? documentation = null,
        DeprecationInfo? deprecation = null)
        => registry.RegisterEvent(typeName, eventName, parameters, returnType,
            description ?? doc ?? summary ?? documentation, deprecation);

    public static void RegisterGlobalFunction(
        this BuiltInTypeRegistry registry,
        string functionName,
        List<ParameterDescriptor> parameters,
        TypeSymbol returnType,
        string? description = null,
        string? doc = null,
        DeprecationInfo? deprecation = null)
        => registry.RegisterGlobalFunction(functionName, parameters, returnType, description ?? doc, deprecation);

    /// <summary>
    /// The desktop notification types register with additive member flags; this registry keeps
    /// no such flags, so the form only makes sure the type exists.
    /// </summary>
    public static void SetTypeCapabilities(
        this BuiltInTypeRegistry registry,
        string typeName,
        bool additiveMembers,
        bool additiveProperties)
        => registry.EnsureType(typeName);
}
