/*
 * Builds a PluginPackagePlan by running a package's registration callback against a registrar that
 * checks every call and either records it in the plan or appends an error diagnostic and skips it.
 * Plan creates the plan and the registrar, invokes the callback, and returns the plan even when
 * diagnostics were added. Exports claim a qualified, case-insensitively unique name. Member and
 * event registrations then require that name to be exported already, so a package must export a
 * type before registering its members. Each registration must also parse and carry a unique key.
 */
using System.Reflection;
using Telsaren.Compiler;
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Loader;

internal sealed class PluginPackageRegistrar : IPackageRegistrar
{
    private readonly PluginPackagePlan _plan;
    private readonly List<PluginDiagnostic> _diagnostics;
    /// <summary>
    /// Types and enums share this set, so a type and an enum whose names differ only in case
    /// collide. Because RequireExportedType also reads it, members may be registered on an enum
    /// name as well.
    /// </summary>
    private readonly HashSet<string> _exportedNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Member keys and event keys share this case-insensitive set; each key starts with its kind or
    /// "Event:", followed by type, member and parameter list.
    /// </summary>
    private readonly HashSet<string> _memberKeys = new(StringComparer.OrdinalIgnoreCase);

    private PluginPackageRegistrar(PluginPackagePlan plan, List<PluginDiagnostic> diagnostics)
    {
        _plan = plan;
        _diagnostics = diagnostics;
    }

    public string PackageId => _plan.PackageId;

    /// <summary>
    /// The caller owns diagnostics and can read every error added during planning from it.
    /// </summary>
    public static PluginPackagePlan Plan(
        PackageIdentity identity, Assembly entryAssembly,
        Action<IPackageRegistrar> invokeRegistration, List<PluginDiagnostic> diagnostics)
    {
        var plan = new PluginPackagePlan
        {
            PackageId = identity.PackageId,
            Version = identity.Version,
            ApiSha256 = identity.ApiSha256,
            EntryAssembly = identity.EntryAssembly,
            EntryType = identity.EntryType,
            EntryAssemblyInstance = entryAssembly
        };
        var registrar = new PluginPackageRegistrar(plan, diagnostics);
        // A throwing callback is reported rather than rethrown; anything it registered before the
        // exception stays in the returned plan.
        try { invokeRegistration(registrar); }
        catch (Exception ex)
        {
            diagnostics.Add(new PluginDiagnostic("OBP9006", PluginDiagnosticSeverity.Error,
                $"The generated registration of package '{plan.PackageId}' {plan.Version} threw " +
                $"{ex.GetType().Name}: {ex.Message}"));
        }
        return plan;
    }

    public void ExportType(string qualifiedTypeName, string description, string? deprecation)
    {
        if (!IsValidExportName(qualifiedTypeName)) return;
        _plan.Types.Add(new PlannedType(qualifiedTypeName, description, deprecation));
    }

    public void ExportEnum(string qualifiedEnumName, string description,
        IReadOnlyList<TelsarenEnumValue> values)
    {
        if (!IsValidExportName(qualifiedEnumName)) return;
        if (values.Count == 0)
        {
            _diagnostics.Add(new PluginDiagnostic("OBP9006", PluginDiagnosticSeverity.Error,
                $"Package '{PackageId}' exported enum '{qualifiedEnumName}' with no values."));
            return;
        }
        _plan.Enums.Add(new PlannedEnum(qualifiedEnumName, description, values));
    }

    public void RegisterConstructor(string qualifiedTypeName, string signature,
        TelsarenMethodHandler handler)
    {
        // The checks run in a fixed order and only the first failure is reported. A constructor
        // signature must name the member exactly "Constructor", ordinally.
        if (!TrySplitSignature(qualifiedTypeName, "Constructor", signature, out var parms)) return;
        if (!RequireExportedType(qualifiedTypeName) || !RequireHandler(handler, qualifiedTypeName, signature)) return;
        // ArityOf turns the split parameter list into a count, e.g. "Int32,String" gives 2.
        AddMember(new PlannedMember(PluginMemberKind.Constructor, qualifiedTypeName, "Constructor", parms, ArityOf(parms), handler));
    }

    public void RegisterSharedMethod(string qualifiedTypeName, string memberName, string signature,
        TelsarenMethodHandler handler)
    {
        if (!TrySplitSignature(qualifiedTypeName, memberName, signature, out var parms)) return;
        if (!RequireExportedType(qualifiedTypeName) || !RequireHandler(handler, qualifiedTypeName, signature)) return;
        AddMember(new PlannedMember(PluginMemberKind.SharedMethod, qualifiedTypeName, memberName, parms, ArityOf(parms), handler));
    }

    /// <summary>
    /// This overload registers a method with SafeWhilePending left false.
    /// </summary>
    public void RegisterMethod(string qualifiedTypeName, string memberName, string signature,
        TelsarenMethodHandler handler) =>
        RegisterMethod(qualifiedTypeName, memberName, signature, safeWhilePending: false, handler);

    public void RegisterMethod(string qualifiedTypeName, string memberName, string signature,
        bool safeWhilePending, TelsarenMethodHandler handler)
    {
        if (!TrySplitSignature(qualifiedTypeName, memberName, signature, out var parms)) return;
        if (!RequireExportedType(qualifiedTypeName) || !RequireHandler(handler, qualifiedTypeName, signature)) return;
        AddMember(new PlannedMember(PluginMemberKind.Method, qualifiedTypeName, memberName, parms, ArityOf(parms), handler)
        {
            SafeWhilePending = safeWhilePending
        });
    }

    public void RegisterAsyncMethod(string qualifiedTypeName, string memberName, string signature,
        TelsarenAsyncConcurrency concurrency, TelsarenMethodHandler handler)
    {
        if (!TrySplitSignature(qualifiedTypeName, memberName, signature, out var parms)) return;
        if (!RequireExportedType(qualifiedTypeName) || !RequireHandler(handler, qualifiedTypeName, signature)) return;
        // The concurrency check runs only after the signature, export and handler checks have
        // passed.
        if (!RequireDefinedConcurrency(concurrency, qualifiedTypeName, memberName)) return;
        AddMember(new PlannedMember(PluginMemberKind.AsyncMethod, qualifiedTypeName, memberName,
            parms, ArityOf(parms), handler) { Concurrency = concurrency });
    }

    public void RegisterAsyncSharedMethod(string qualifiedTypeName, string memberName, string signature,
        TelsarenAsyncConcurrency concurrency, TelsarenMethodHandler handler)
    {
        if (!TrySplitSignature(qualifiedTypeName, memberName, signature, out var parms)) return;
        if (!RequireExportedType(qualifiedTypeName) || !RequireHandler(handler, qualifiedTypeName, signature)) return;
        if (!RequireDefinedConcurrency(concurrency, qualifiedTypeName, memberName)) return;
        AddMember(new PlannedMember(PluginMemberKind.AsyncSharedMethod, qualifiedTypeName,
            memberName, parms, ArityOf(parms), handler) { Concurrency = concurrency });
    }

    private bool RequireDefinedConcurrency(
        TelsarenAsyncConcurrency concurrency, string typeName, string memberName)
    {
        // An unnamed cast value such as (TelsarenAsyncConcurrency)99 fails this check, so only named
        // policies reach the plan.
        if (Enum.IsDefined(concurrency)) return true;
        _diagnostics.Add(new PluginDiagnostic("OBP9006", PluginDiagnosticSeverity.Error,
            $"Package '{PackageId}' declared an unknown async concurrency policy for " +
            $"'{typeName}.{memberName}'."));
        return false;
    }

    public void RegisterPropertyGetter(string qualifiedTypeName, string memberName, string signature,
        bool isShared, TelsarenMethodHandler handler)
    {
        // A property signature is the bare member name with no parameter list. For that reason the
        // member is stored with an empty parameter signature.
        if (!RequirePropertyName(qualifiedTypeName, memberName, signature)) return;
        if (!RequireExportedType(qualifiedTypeName) || !RequireHandler(handler, qualifiedTypeName, signature)) return;
        // Getter and setter keys differ by kind, so one property can have both, with arity 0 for
        // the getter and 1 for the setter.
        AddMember(new PlannedMember(isShared ? PluginMemberKind.SharedPropertyGetter : PluginMemberKind.PropertyGetter, qualifiedTypeName, memberName, "", 0, handler));
    }

    public void RegisterPropertySetter(string qualifiedTypeName, string memberName, string signature,
        bool isShared, TelsarenMethodHandler handler)
    {
        if (!RequirePropertyName(qualifiedTypeName, memberName, signature)) return;
        if (!RequireExportedType(qualifiedTypeName) || !RequireHandler(handler, qualifiedTypeName, signature)) return;
        AddMember(new PlannedMember(isShared ? PluginMemberKind.SharedPropertySetter : PluginMemberKind.PropertySetter, qualifiedTypeName, memberName, "", 1, handler));
    }

    public void RegisterEvent(string qualifiedTypeName, string memberName, string signature,
        TelsarenEventCoalescing coalescing, TelsarenEventBinder binder)
    {
        // Events need a binder rather than a handler, and a missing binder is reported as OBP9008
        // instead of OBP9006.
        if (!TrySplitSignature(qualifiedTypeName, memberName, signature, out var parms)) return;
        if (!RequireExportedType(qualifiedTypeName)) return;
        if (binder is null)
        {
            _diagnostics.Add(new PluginDiagnostic("OBP9008", PluginDiagnosticSeverity.Error,
                $"Package '{PackageId}' declares event '{qualifiedTypeName}.{memberName}' without its " +
                "generated delivery bridge; this host cannot honour the declaration (diagnostic OBP9008)."));
            return;
        }
        // For example, registering "Acme.Shape.Clicked" twice with the same parameter list fails
        // here on the second call. The key is recorded before the coalescing policy is validated.
        var key = $"Event:{qualifiedTypeName}.{memberName}/{parms}";
        if (!_memberKeys.Add(key))
        {
            _diagnostics.Add(new PluginDiagnostic("OBP9006", PluginDiagnosticSeverity.Error,
                $"Package '{PackageId}' registered event '{qualifiedTypeName}.{memberName}' more than once."));
            return;
        }
        if (!Enum.IsDefined(coalescing))
        {
            _diagnostics.Add(new PluginDiagnostic("OBP9006", PluginDiagnosticSeverity.Error,
                $"Package '{PackageId}' declared an unknown coalescing policy for event " +
                $"'{qualifiedTypeName}.{memberName}'."));
            return;
        }
        // The full declared signature is stored here, not the split parameter list, and Context
        // keeps its empty default.
        _plan.Events.Add(new PlannedEvent(qualifiedTypeName, memberName, signature, coalescing, binder));
    }

    /// <summary>
    /// This requires at least one dot, so "Widget" is rejected and "Acme.Widget" passes. A later
    /// "acme.widget" then fails the Add below with OBP9007, because the set ignores case. Null or
    /// whitespace names are rejected before Contains runs.
    /// </summary>
    private bool IsValidExportName(string qualifiedTypeName)
    {
        if (string.IsNullOrWhiteSpace(qualifiedTypeName) || !qualifiedTypeName.Contains('.'))
        {
            _diagnostics.Add(new PluginDiagnostic("OBP9006", PluginDiagnosticSeverity.Error,
                $"Package '{PackageId}' exported '{qualifiedTypeName}', which is not a qualified plugin type name."));
            return false;
        }
        if (!_exportedNames.Add(qualifiedTypeName))
        {
            _diagnostics.Add(new PluginDiagnostic("OBP9007", PluginDiagnosticSeverity.Error,
                $"Package '{PackageId}' exports '{qualifiedTypeName}' more than once " +
                "(names collide case-insensitively)."));
            return false;
        }
        return true;
    }

    /// <summary>
    /// PluginCallIdentity parses the signature, and the name it returns must match memberName
    /// case-sensitively. The key sets, by contrast, compare names case-insensitively.
    /// </summary>
    private bool TrySplitSignature(
        string typeName, string memberName, string signature, out string parameterTypeSignature)
    {
        if (!PluginCallIdentity.TrySplitMetadataSignature(
                signature, out var actualName, out parameterTypeSignature) ||
            !string.Equals(actualName, memberName, StringComparison.Ordinal))
        {
            _diagnostics.Add(new PluginDiagnostic("OBP9006", PluginDiagnosticSeverity.Error,
                $"Package '{PackageId}' declared malformed signature '{signature}' for " +
                $"'{typeName}.{memberName}'."));
            return false;
        }
        return true;
    }

    private bool RequirePropertyName(string typeName, string memberName, string signature)
    {
        if (!string.Equals(signature, memberName, StringComparison.Ordinal))
        {
            _diagnostics.Add(new PluginDiagnostic("OBP9006", PluginDiagnosticSeverity.Error,
                $"Package '{PackageId}' declared property signature '{signature}' that does not " +
                $"match the property name '{memberName}' of '{typeName}'."));
            return false;
        }
        return true;
    }

    /// <summary>
    /// The lookup ignores case, so a member registered on "acme.widget" passes when "Acme.Widget"
    /// was exported. The member's TypeName is still stored exactly as it was passed.
    /// </summary>
    private bool RequireExportedType(string typeName)
    {
        if (_exportedNames.Contains(typeName)) return true;
        _diagnostics.Add(new PluginDiagnostic("OBP9006", PluginDiagnosticSeverity.Error,
            $"Package '{PackageId}' registered a member on '{typeName}', which it did not export."));
        return false;
    }

    private bool RequireHandler(TelsarenMethodHandler? handler, string typeName, string signature)
    {
        if (handler is not null) return true;
        _diagnostics.Add(new PluginDiagnostic("OBP9006", PluginDiagnosticSeverity.Error,
            $"Package '{PackageId}' registered '{typeName}.{signature}' without a handler."));
        return false;
    }

    /// <summary>
    /// The kind is part of the key, so a Method and a SharedMethod with the same name and
    /// parameters can coexist. Overloads with different parameter lists also coexist, e.g.
    /// "Method:Acme.Widget.Resize/Int32" and "Method:Acme.Widget.Resize/Int32,Int32". Only a repeat
    /// of the same kind and parameter list is rejected, and it is left out of the plan.
    /// </summary>
    private void AddMember(PlannedMember member)
    {
        var key = $"{member.Kind}:{member.TypeName}.{member.MemberName}/" +
                  $"{member.ParameterTypeSignature}";
        if (!_memberKeys.Add(key))
        {
            _diagnostics.Add(new PluginDiagnostic("OBP9006", PluginDiagnosticSeverity.Error,
                $"Package '{PackageId}' registered '{member.TypeName}.{member.MemberName}/{member.ParameterTypeSignature}' " +
                "more than once for one member kind."));
            return;
        }
        _plan.Members.Add(member);
    }

    /// <summary>
    /// The count is the number of commas plus one, with the empty list as zero. So "" gives 0,
    /// "Int32" gives 1 and "Int32,Int32,String" gives 3.
    /// </summary>
    private static int ArityOf(string parameterTypeSignature) =>
        parameterTypeSignature.Length == 0
            ? 0
            : parameterTypeSignature.AsSpan().Count(',') + 1;
}
