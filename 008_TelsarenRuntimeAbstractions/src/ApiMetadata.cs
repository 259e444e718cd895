/*
 * Parses, validates and canonically re-encodes a plugin's exported API description. FromJson
 * parses the text strictly, then FromElement reads the top-level fields and passes types, enums,
 * members and parameters to nested Read helpers, which all share one DiagnosticBuilder so one pass
 * collects many errors before ThrowIfErrors ends it. Because of the HasErrors checks, no further
 * type, member or enum is added to a result list after the first recorded error. ToCanonicalJson
 * writes the parsed record back out with names sorted ordinally and default values left out.
 * ComputeApiSha256 hashes that text, so two documents that differ only in order or in explicit
 * defaults get the same hash.
 */
namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// The exported API surface of a plugin (<c>api.json</c>): every public type, member and enum the
/// package makes callable from Telsaren script.
/// </summary>
public sealed record ApiMetadata
{
    /// <summary>
    /// JSON schema identifier — exactly <c>"telsaren-api/1.0"</c>.
    /// </summary>
    public string Schema { get; init; } = "telsaren-api/1.0";

    /// <summary>
    /// The plugin's package id (e.g. <c>"sample.plugin"</c>).
    /// </summary>
    public PackageId PackageId { get; init; }

    /// <summary>
    /// The plugin package version (SemVer 2.0).
    /// </summary>
    public SemanticVersion Version { get; init; }

    /// <summary>
    /// The Telsaren plugin SDK version the plugin was built against (SemVer 2.0).
    /// </summary>
    public string SdkVersion { get; init; } = "1.1.0";

    /// <summary>
    /// The script namespace the plugin's globals live in (e.g. <c>"DemoNamespace"</c>).
    /// </summary>
    public string Namespace { get; init; } = "";

    /// <summary>The exported classes.</summary>
    public IReadOnlyList<ApiType> Types { get; init; } = [];

    /// <summary>The exported enums.</summary>
    public IReadOnlyList<ApiEnum> Enums { get; init; } = [];

    /// <summary>
    /// Unknown fields a <i>future</i> schema version added, carried verbatim and preserved through the
    /// canonical encoding.
    /// </summary>
    public IReadOnlyDictionary<string, System.Text.Json.JsonElement> ExtensionFields { get; init; } =
        new Dictionary<string, System.Text.Json.JsonElement>();

    /// <summary>
    /// The pinned API integrity hash: <see cref="Hashing.Sha256Hex"/> of <see cref="ToCanonicalJson"/> —
    /// canonical metadata JSON with exported members sorted ordinally by name and overload signature,
    /// insensitive to discovery order.
    /// </summary>
    public string ComputeApiSha256() => Hashing.Sha256Hex(ToCanonicalJson());

    /// <summary>
    /// Parses and validates an api.json document.
    /// </summary>
    /// <exception cref="PluginContractException">Any schema violation.</exception>
    public static ApiMetadata FromJson(string json)
    {
        // One builder is shared by every helper below, so errors from all levels end up in a
        // single report.
        var diagnostics = new DiagnosticBuilder();
        System.Text.Json.JsonDocument document;
        try
        {
            // Only a JsonException from the strict parse is turned into an OBP2006 diagnostic
            // here; the limit and code arguments go to the parser as given.
            document = CanonicalJson.ParseStrict(json, 16777216L, "OBP2006");
        }
        catch (System.Text.Json.JsonException exception)
        {
            // The parser's own message is appended to the diagnostic text.
            throw new PluginContractException(new[]
            {
                new PluginDiagnostic("OBP2006",
                    PluginDiagnosticSeverity.Error, "The API metadata document is not valid JSON: " + exception.Message),
            });
        }

        // The JsonDocument is disposed when this block ends, after FromElement has read what it
        // needs from RootElement; an exception from ThrowIfErrors still disposes it.
        using (document)
        {
            var metadata = FromElement(document.RootElement, diagnostics);
            diagnostics.ThrowIfErrors();
            return metadata;
        }
    }

    /// <summary>The non-throwing counterpart of <see cref="FromJson" />.</summary>
    public static bool TryFromJson(
        string json,
        out ApiMetadata? metadata,
        out IReadOnlyList<PluginDiagnostic> diagnostics)
    {
        // Only PluginContractException is mapped to a false result; any other exception from
        // FromJson still reaches the caller.
        try
        {
            metadata = FromJson(json);
            // A successful parse reports an empty diagnostics list rather than null.
            diagnostics = Array.Empty<PluginDiagnostic>();
            return true;
        }
        catch (PluginContractException exception)
        {
            metadata = null;
            // The diagnostics carried by the exception are handed out as they are, including the
            // OBP2006 one built for malformed JSON.
            diagnostics = exception.Diagnostics;
            return false;
        }
    }

    /// <summary>
    /// Reads the root object field by field and records every problem instead of stopping at the
    /// first. PackageId and SemanticVersion are parsed only after the final ThrowIfErrors, once
    /// their text has passed IsValid.
    /// </summary>
    internal static ApiMetadata FromElement(System.Text.Json.JsonElement root, DiagnosticBuilder diagnostics)
    {
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            // ThrowIfErrors is called at once because none of the field reads below make sense on
            // an array or scalar root.
            diagnostics.AddError("OBP2006", "The API metadata document must be a JSON object.");
            diagnostics.ThrowIfErrors();
        }

        // Every RecordJsonReader in this file is created with "OBP2002", the same code this file
        // uses when a required value such as returnTypeName or an enum value is missing.
        var reader = new RecordJsonReader(root, diagnostics, "OBP2002");

        // A missing schema counts as "telsaren-api/1.0". A present but different one, such as
        // "telsaren-api/2.0", gets OBP2001 and reading goes on.
        var schema = reader.GetOptionalString("schema") ?? "telsaren-api/1.0";
        if (schema != "telsaren-api/1.0")
        {
            diagnostics.AddError("OBP2001",
                $"API metadata schema '{schema}' is not supported; this engine implements 'telsaren-api/1.0'.");
        }

        // A bad package id is reported, but its text is still used below for the namespace claim
        // check.
        var packageIdText = reader.GetRequiredString("packageId");
        if (!Telsaren.Runtime.Abstractions.PackageId.IsValid(packageIdText))
        {
            diagnostics.AddError("OBP0001", $"Package identifier '{packageIdText}' is invalid.");
        }

        var versionText = reader.GetRequiredString("version");
        if (!SemanticVersion.IsValid(versionText))
        {
            diagnostics.AddError("OBP0002", $"Version '{versionText}' is invalid.");
        }

        // sdkVersion is optional and defaults to "1.1.0", the same default as the property; only a
        // value that is present can fail IsValid.
        var sdkVersion = reader.GetOptionalString("sdkVersion") ?? "1.1.0";
        if (!SemanticVersion.IsValid(sdkVersion))
        {
            diagnostics.AddError("OBP0002", "Field 'sdkVersion' must be a valid SemVer 2.0 version.");
        }

        var namespaceName = reader.GetRequiredString("namespace");
        // The namespace is checked against the raw package id text, so this check runs even when
        // the id was rejected above.
        if (!PluginNamespaces.IsClaimableBy(namespaceName, packageIdText))
        {
            diagnostics.AddError("OBP0004", PluginNamespaces.DescribeReservation(namespaceName));
        }

        // Types are read before enums. Because the builder is shared, any error while reading
        // types keeps every enum out of its list as well.
        var types = ReadTypes(reader, diagnostics);
        var enums = ReadEnums(reader, diagnostics);
        // Every top-level property except these seven is kept as an extension field and re-emitted
        // by ToCanonicalJson, so such fields count toward the API hash.
        var extensions = reader.ReadExtensionFields(new HashSet<string>
        {
            "schema", "packageId", "version", "sdkVersion", "namespace", "types", "enums",
        });

        // Any error recorded anywhere in the document stops parsing here, which is why the Parse
        // calls below only see text that passed IsValid.
        diagnostics.ThrowIfErrors();

        return new ApiMetadata
        {
            Schema = schema,
            PackageId = Telsaren.Runtime.Abstractions.PackageId.Parse(packageIdText),
            Version = SemanticVersion.Parse(versionText),
            SdkVersion = sdkVersion,
            Namespace = namespaceName,
            Types = types,
            Enums = enums,
            ExtensionFields = extensions,
        };
    }

    /// <summary>
    /// Reads the "types" array into ApiType records, checking name, duplicates and base type for
    /// each entry, then checks the accepted set for base-type cycles. With more than 512 entries
    /// the whole array is rejected and no entry is inspected.
    /// </summary>
    private static IReadOnlyList<ApiType> ReadTypes(RecordJsonReader reader, DiagnosticBuilder diagnostics)
    {
        var elements = reader.GetObjectArray("types");
        if (elements.Count > 512)
        {
            diagnostics.AddError("OBP2003",
                $"The API declares {elements.Count} types; the limit is 512.");
            return Array.Empty<ApiType>();
        }

        // Names compare ignoring case, so "Demo.Widget" and "demo.widget" are the same type.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<ApiType>();
        foreach (var element in elements)
        {
            var typeReader = new RecordJsonReader(element, diagnostics, "OBP2002");
            var name = typeReader.GetRequiredString("name");
            if (!IsValidQualifiedName(name))
            {
                diagnostics.AddError("OBP2005",
                    $"Type name '{name}' is not a valid qualified name.");
                continue;
            }

            // A name is claimed before the base type and members are checked, so a later entry
            // with the same name is reported as a duplicate even when this one is rejected.
            if (!seen.Add(name))
            {
                diagnostics.AddError("OBP2003",
                    $"Type '{name}' is declared more than once (names are case-insensitive).");
                continue;
            }

            var description = typeReader.GetOptionalString("description");
            var deprecation = typeReader.GetOptionalString("deprecation");
            var baseTypeName = typeReader.GetOptionalString("baseTypeName");
            // The base name need not belong to a declared type. It only has to be a valid
            // qualified name that differs from the type's own name ignoring case, so type "A" with
            // base "a" fails.
            if (baseTypeName is not null &&
                (!IsValidQualifiedName(baseTypeName) ||
                 string.Equals(baseTypeName, name, StringComparison.OrdinalIgnoreCase)))
            {
                diagnostics.AddError("OBP2005",
                    $"Type '{name}' declares invalid base type '{baseTypeName}'.");
                continue;
            }

            // Members are still read after earlier failures, so their own errors are reported. The
            // HasErrors check below then keeps this type, and every type after the first error,
            // out of the result.
            var members = ReadMembers(name, typeReader, diagnostics);
            if (diagnostics.HasErrors)
            {
                continue;
            }

            result.Add(new ApiType
            {
                Name = name,
                BaseTypeName = baseTypeName,
                Description = description,
                Deprecation = deprecation,
                Members = members,
            });
        }

        // Cycle detection sees only types that made it into result, so a base link from a rejected
        // type is not followed.
        ValidateBaseTypeCycles(result, diagnostics);
        return result;
    }

    /// <summary>
    /// Exported metadata must describe an acyclic class hierarchy.
    /// </summary>
    private static void ValidateBaseTypeCycles(List<ApiType> types, DiagnosticBuilder diagnostics)
    {
        // Only types with a base get an entry. A walk ends at the first name missing from this
        // map, which includes base names that are not declared types.
        var baseNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in types)
        {
            if (type.BaseTypeName is { } baseName)
            {
                baseNames[type.Name] = baseName;
            }
        }

        // Walks the base chain from every type. With A→B and B→A, the walk from A adds B, moves to
        // A, fails to add A and reports 'A'; the walk from B reports 'B'. A type C→A leading into
        // that cycle reports 'A' again. Each step either adds a new name or breaks, so every walk
        // ends.
        foreach (var type in types)
        {
            // The starting type is put into seen first, so a chain that comes back to it is
            // caught.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { type.Name };
            var cursor = type.BaseTypeName;
            while (cursor is not null && baseNames.TryGetValue(cursor, out var next))
            {
                if (!seen.Add(cursor))
                {
                    diagnostics.AddError("OBP2005",
                        $"Type '{cursor}' participates in a base-type cycle; exported class hierarchies must be acyclic.");
                    break;
                }

                cursor = next;
            }
        }
    }

    /// <summary>
    /// Reads one type's "members" array and checks each entry in a fixed order: name, kind,
    /// parameters, return type, hosts, coalescing, constant rules, signature. An entry is skipped
    /// at the first failed check, except unknown hosts, which are all reported. It then checks that
    /// no constant shares its name with another member. More than 8192 entries rejects the list
    /// without inspecting any entry.
    /// </summary>
    private static IReadOnlyList<ApiMember> ReadMembers(
        string typeName,
        RecordJsonReader typeReader,
        DiagnosticBuilder diagnostics)
    {
        var elements = typeReader.GetObjectArray("members");
        if (elements.Count > 8192)
        {
            diagnostics.AddError("OBP2004",
                $"Type '{typeName}' declares {elements.Count} members; the limit is 8192.");
            return Array.Empty<ApiMember>();
        }

        // Signatures compare ignoring case, so overloads must differ in more than letter case.
        var signatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var members = new List<ApiMember>();
        foreach (var element in elements)
        {
            var reader = new RecordJsonReader(element, diagnostics, "OBP2002");
            var name = reader.GetRequiredString("name");
            if (!IsValidIdentifier(name))
            {
                diagnostics.AddError("OBP2005",
                    $"Member name '{name}' on '{typeName}' is not a valid identifier.");
                continue;
            }

            var kind = reader.GetRequiredString("kind");
            if (!ApiMemberKinds.IsKnown(kind))
            {
                diagnostics.AddError("OBP2005",
                    $"Member '{typeName}.{name}' declares unknown kind '{kind}'.");
                continue;
            }

            var parameters = ReadParameters(typeName, name, kind, reader, diagnostics);
            // HasErrors covers the whole shared builder, so this skips the member whenever any
            // error has been recorded anywhere, not only in its own parameters.
            if (diagnostics.HasErrors)
            {
                continue;
            }

            var returnTypeName = reader.GetOptionalString("returnTypeName");
            // Every kind except "event" must name a return type, and an event must not; an empty
            // string counts as missing in both checks.
            if (kind != "event" && string.IsNullOrEmpty(returnTypeName))
            {
                diagnostics.AddError("OBP2002",
                    $"Member '{typeName}.{name}' must declare 'returnTypeName'.");
                continue;
            }

            if (kind == "event" && !string.IsNullOrEmpty(returnTypeName))
            {
                diagnostics.AddError("OBP2005",
                    $"Event '{typeName}.{name}' must not declare a return type.");
                continue;
            }

            // As IsValidTypeName allows, the return type may end in one "()".
            if (returnTypeName is { Length: > 0 } && !IsValidTypeName(returnTypeName))
            {
                diagnostics.AddError("OBP2005",
                    $"Member '{typeName}.{name}' declares invalid return type '{returnTypeName}'.");
                continue;
            }

            // Every unknown host is reported without a continue. The HasErrors check before
            // members.Add still keeps such a member out.
            var hosts = reader.GetStringArray("hosts");
            foreach (var host in hosts)
            {
                if (!PluginHosts.IsKnown(host))
                {
                    diagnostics.AddError("OBP1005",
                        $"Member '{typeName}.{name}' declares unknown host '{host}'.");
                }
            }

            // Coalescing is accepted only on events, and only when TelsarenEventCoalescingNames
            // parses it. A method with coalescing "latest" gets the second message; an event with
            // an unparseable value gets the first.
            var coalescing = reader.GetOptionalString("coalescing");
            if (coalescing is not null &&
                (!TelsarenEventCoalescingNames.TryParse(coalescing, out _) || kind != "event"))
            {
                diagnostics.AddError("OBP2005",
                    kind == "event"
                        ? $"Event '{typeName}.{name}' declares unknown coalescing '{coalescing}'."
                        : $"Member '{typeName}.{name}' declares coalescing '{coalescing}' but only events carry a coalescing policy.");
                continue;
            }

            // When absent, the flags default to not shared, read-only and synchronous. A constant
            // therefore passes the checks below without declaring isReadonly, but it must declare
            // isShared as true.
            var member = new ApiMember
            {
                Name = name,
                Kind = kind,
                Parameters = parameters,
                ReturnTypeName = returnTypeName,
                IsShared = reader.GetOptionalBool("isShared", false),
                IsReadonly = reader.GetOptionalBool("isReadonly", true),
                IsAsync = reader.GetOptionalBool("isAsync", false),
                ConstantValue = reader.GetOptionalString("constantValue"),
                Coalescing = coalescing,
                Description = reader.GetOptionalString("description"),
                Deprecation = reader.GetOptionalString("deprecation"),
                Hosts = hosts,
            };

            if (kind == "constant")
            {
                if (!member.IsShared || !member.IsReadonly || member.IsAsync || parameters.Count != 0)
                {
                    diagnostics.AddError("OBP2005",
                        $"Constant '{typeName}.{name}' must be shared, read-only, synchronous and have no parameters.");
                    continue;
                }

                // GetConstantValue is called only to validate; the parsed value is discarded. Each
                // diagnostic it throws is re-added as an error with its own code and message,
                // whatever severity it had.
                try
                {
                    _ = member.GetConstantValue();
                }
                catch (PluginContractException exception)
                {
                    foreach (var diagnostic in exception.Diagnostics)
                    {
                        diagnostics.AddError(diagnostic.Code, diagnostic.Message);
                    }

                    continue;
                }
            }
            else if (member.ConstantValue is not null)
            {
                // A constantValue on any other kind is rejected, so only constants carry a
                // literal.
                diagnostics.AddError("OBP2005",
                    $"Member '{typeName}.{name}' declares a literal but is not a constant.");
                continue;
            }

            // The signature is claimed even when the member is then skipped for earlier errors, so
            // a later repeat of it is still reported as a duplicate.
            if (!signatures.Add(member.Signature))
            {
                diagnostics.AddError("OBP2004",
                    $"Member '{typeName}.{name}' declares duplicate signature '{member.Signature}' (names and signatures are case-insensitive).");
            }
            else
            {
                if (diagnostics.HasErrors)
                {
                    continue;
                }

                members.Add(member);
            }
        }

        // Runs over accepted members only. A constant "Max" beside a method "max" forms one group
        // of two and is reported, while overloads of a non-constant name pass.
        foreach (var group in members.GroupBy(member => member.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (group.Count() > 1 && group.Any(member => member.Kind == "constant"))
            {
                diagnostics.AddError("OBP2004",
                    $"Constant '{typeName}.{group.Key}' collides case-insensitively with another member.");
            }
        }

        return members;
    }

    /// <summary>
    /// Reads a member's "parameters" array in declared order, checking each name, duplicate names
    /// ignoring case, and each type name. Optional, assigns and defaultValue are taken as given,
    /// and defaultValue is not checked against the type. More than 64 entries yields an empty list
    /// and an OBP2005 error.
    /// </summary>
    private static IReadOnlyList<ApiParameter> ReadParameters(
        string typeName,
        string memberName,
        string memberKind,
        RecordJsonReader memberReader,
        DiagnosticBuilder diagnostics)
    {
        var elements = memberReader.GetObjectArray("parameters");
        if (elements.Count > 64)
        {
            diagnostics.AddError("OBP2005",
                $"Member '{typeName}.{memberName}' declares {elements.Count} parameters; the limit is 64.");
            return Array.Empty<ApiParameter>();
        }

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<ApiParameter>();
        foreach (var element in elements)
        {
            var reader = new RecordJsonReader(element, diagnostics, "OBP2002");
            var name = reader.GetRequiredString("name");
            if (!IsValidIdentifier(name))
            {
                diagnostics.AddError("OBP2005",
                    $"Parameter name '{name}' on '{typeName}.{memberName}' is not a valid identifier.");
                continue;
            }

            if (!names.Add(name))
            {
                diagnostics.AddError("OBP2005",
                    $"Parameter '{name}' is declared more than once on '{typeName}.{memberName}'.");
                continue;
            }

            var typeNameText = reader.GetRequiredString("typeName");
            if (!IsValidTypeName(typeNameText))
            {
                diagnostics.AddError("OBP2005",
                    $"Parameter '{name}' on '{typeName}.{memberName}' declares invalid type '{typeNameText}'.");
                continue;
            }

            // Parameters are added even when other errors exist; ReadMembers decides whether the
            // member is kept.
            result.Add(new ApiParameter
            {
                Name = name,
                TypeName = typeNameText,
                IsOptional = reader.GetOptionalBool("optional", false),
                IsAssigns = reader.GetOptionalBool("assigns", false),
                DefaultValue = reader.GetOptionalString("defaultValue"),
                Description = reader.GetOptionalString("description"),
            });
        }

        ValidateAssignsParameters(typeName, memberName, memberKind, result, diagnostics);
        return result;
    }

    /// <summary>
    /// Checks the Assigns rules in order: the member must be a method, the parameter must be last,
    /// and it must not be optional; only the first broken rule is reported for each parameter. For
    /// a method (index, value) with Assigns on value, all rules pass; with Assigns also on index,
    /// index fails the last-position rule. On a property, every Assigns parameter is reported.
    /// </summary>
    private static void ValidateAssignsParameters(
        string typeName,
        string memberName,
        string memberKind,
        IReadOnlyList<ApiParameter> parameters,
        DiagnosticBuilder diagnostics)
    {
        for (var index = 0; index < parameters.Count; index++)
        {
            var parameter = parameters[index];
            if (!parameter.IsAssigns)
            {
                continue;
            }

            // An Assigns parameter is only allowed on methods.
            if (memberKind != "method")
            {
                diagnostics.AddError(
                    "OBP2005",
                    $"Parameter '{parameter.Name}' on '{typeName}.{memberName}' declares Assigns but only a " +
                    "method's final parameter can be the Assigns value.");
            }
            else if (index != parameters.Count - 1)
            {
                // An Assigns value must be the method's last parameter.
                diagnostics.AddError(
                    "OBP2005",
                    $"Parameter '{parameter.Name}' on '{typeName}.{memberName}' declares Assigns but is not the " +
                    "final parameter; Assigns can only be used on the last parameter.");
            }
            else if (parameter.IsOptional)
            {
                diagnostics.AddError(
                    "OBP2005",
                    $"Parameter '{parameter.Name}' on '{typeName}.{memberName}' cannot be both Optional and Assigns.");
            }
        }
    }

    /// <summary>
    /// Reads the "enums" array with the same 512 limit and the same case-insensitive duplicate rule
    /// as types, then reads each enum's values. The values array has no count limit here.
    /// </summary>
    private static IReadOnlyList<ApiEnum> ReadEnums(RecordJsonReader reader, DiagnosticBuilder diagnostics)
    {
        var elements = reader.GetObjectArray("enums");
        if (elements.Count > 512)
        {
            diagnostics.AddError("OBP2003",
                $"The API declares {elements.Count} enums; the limit is 512.");
            return Array.Empty<ApiEnum>();
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<ApiEnum>();
        foreach (var element in elements)
        {
            var enumReader = new RecordJsonReader(element, diagnostics, "OBP2002");
            var name = enumReader.GetRequiredString("name");
            if (!IsValidQualifiedName(name))
            {
                diagnostics.AddError("OBP2005",
                    $"Enum name '{name}' is not a valid qualified name.");
                continue;
            }

            if (!seen.Add(name))
            {
                diagnostics.AddError("OBP2003",
                    $"Enum '{name}' is declared more than once (names are case-insensitive).");
                continue;
            }

            // The underlying type must match "Integer" or "Double" exactly, including case, so
            // "integer" is rejected.
            var underlying = enumReader.GetRequiredString("underlyingTypeName");
            if (underlying is not ("Integer" or "Double"))
            {
                diagnostics.AddError("OBP2005",
                    $"Enum '{name}' must declare 'underlyingTypeName' as 'Integer' or 'Double'.");
                continue;
            }

            var values = new List<ApiEnumValue>();
            // Value names compare ignoring case, so "Red" and "red" collide.
            var valueNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var valueElement in enumReader.GetObjectArray("values"))
            {
                var valueReader = new RecordJsonReader(valueElement, diagnostics, "OBP2002");
                var valueName = valueReader.GetRequiredString("name");
                if (!IsValidIdentifier(valueName))
                {
                    diagnostics.AddError("OBP2005",
                        $"Enum value name '{valueName}' on '{name}' is not a valid identifier.");
                    continue;
                }

                if (!valueNames.Add(valueName))
                {
                    diagnostics.AddError("OBP2004",
                        $"Enum value '{valueName}' is declared more than once on '{name}'.");
                    continue;
                }

                // The value must be a JSON number that fits Int64, even for a "Double" enum. So
                // 1.5 and the string "3" are rejected, and a missing value is an OBP2002 error
                // rather than a default of zero.
                var numericValue = 0L;
                if (valueElement.TryGetProperty("value", out var valueProperty) &&
                    valueProperty.ValueKind == System.Text.Json.JsonValueKind.Number &&
                    valueProperty.TryGetInt64(out var longValue))
                {
                    numericValue = longValue;
                }
                else
                {
                    diagnostics.AddError("OBP2002",
                        $"Enum value '{name}.{valueName}' must declare an integer 'value'.");
                    continue;
                }

                values.Add(new ApiEnumValue
                {
                    Name = valueName,
                    Value = numericValue,
                    Description = valueReader.GetOptionalString("description"),
                });
            }

            // As with types and members, an enum is kept only when no error has been recorded
            // anywhere so far.
            if (diagnostics.HasErrors)
            {
                continue;
            }

            // Values keep their declared order here; only the canonical writer sorts them.
            result.Add(new ApiEnum
            {
                Name = name,
                UnderlyingTypeName = underlying,
                Values = values,
                Description = enumReader.GetOptionalString("description"),
            });
        }

        return result;
    }

    /// <summary>
    /// Qualified names: one or more dot-separated Telsaren identifiers (type names and enum names).
    /// </summary>
    public static bool IsValidQualifiedName(string? name)
    {
        // Splitting on '.' leaves an empty segment for a leading or doubled dot, which
        // IsValidIdentifier rejects. "Demo.Widget" passes, while ".Widget", "Demo..Widget" and
        // "2D.Point" fail. The 256 limit covers the whole name, and each segment also has the 128
        // limit.
        if (string.IsNullOrEmpty(name) || name.Length > 256 || name.EndsWith('.'))
        {
            return false;
        }

        foreach (var segment in name.Split('.'))
        {
            if (!IsValidIdentifier(segment))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Plain Telsaren identifiers: ASCII letter or underscore start, then ASCII letters, digits, underscores.
    /// </summary>
    public static bool IsValidIdentifier(string? name)
    {
        // Only ASCII counts: "_x1" and "Widget2" pass, while "1x", "a-b" and "é" fail, as does any
        // name over 128 characters.
        if (string.IsNullOrEmpty(name) || name.Length > 128)
        {
            return false;
        }

        if (!(name[0] == '_' || char.IsAsciiLetter(name[0])))
        {
            return false;
        }

        foreach (var character in name.AsSpan(1))
        {
            if (!(character == '_' || char.IsAsciiLetterOrDigit(character)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Accepts a qualified name with an optional trailing <c>()</c>.
    /// </summary>
    internal static bool IsValidTypeName(string? name)
    {
        // Only one trailing "()" is stripped. "Demo.List()" checks "Demo.List" and passes; "()"
        // leaves an empty core and fails; "List()()" keeps "List()", whose parentheses fail the
        // identifier check.
        if (string.IsNullOrEmpty(name) || name.Length > 256)
        {
            return false;
        }

        var core = name.EndsWith("()", StringComparison.Ordinal)
            ? name[..^2]
            : name;
        return core.Length != 0 && IsValidQualifiedName(core);
    }

    // ----- canonical encoding --------------------------------------------------------------------

    /// <summary>
    /// Canonical JSON of the metadata: types, members, enums and enum values sorted ordinally by name
    /// (members also by overload signature).
    /// </summary>
    /// <remarks>
    /// This canonical form is the single source of <see cref="ComputeApiSha256"/>.
    /// </remarks>
    public string ToCanonicalJson()
    {
        // Writes the top-level strings, then the sorted arrays, then extension fields. Types and
        // enums are left out entirely when empty, so an empty list and a missing one encode the
        // same.
        var root = new CanonicalObjectWriter();
        root.SetString("schema", Schema);
        root.SetString("packageId", PackageId.Value);
        root.SetString("version", Version.Value);
        root.SetString("sdkVersion", SdkVersion);
        root.SetString("namespace", Namespace);

        if (Types.Count > 0)
        {
            // Ordinal order compares code points, so "Zeta" sorts before "alpha", whatever the
            // culture. Parsed type names are unique ignoring case, so no two entries tie.
            root.SetObjectArray("types", Types
                .OrderBy(type => type.Name, StringComparer.Ordinal)
                .Select(WriteType)
                .ToList());
        }

        if (Enums.Count > 0)
        {
            root.SetObjectArray("enums", Enums
                .OrderBy(@enum => @enum.Name, StringComparer.Ordinal)
                .Select(WriteEnum)
                .ToList());
        }

        root.SetExtensionFields(ExtensionFields);
        // This text is what ComputeApiSha256 hashes. Descriptions and deprecations are included,
        // so editing their wording changes the hash.
        return root.ToCanonicalJson();
    }

    /// <summary>
    /// Unlike the top-level arrays, "members" is written even when empty. Members sort by name,
    /// then by signature, so overloads of one name have a fixed order.
    /// </summary>
    private static CanonicalObjectWriter WriteType(ApiType type)
    {
        var writer = new CanonicalObjectWriter();
        writer.SetString("name", type.Name);
        writer.SetStringIfPresent("baseTypeName", type.BaseTypeName);
        writer.SetStringIfPresent("description", type.Description);
        writer.SetStringIfPresent("deprecation", type.Deprecation);
        writer.SetObjectArray("members", type.Members
            .OrderBy(member => member.Name, StringComparer.Ordinal)
            .ThenBy(member => member.Signature, StringComparer.Ordinal)
            .Select(WriteMember)
            .ToList());
        return writer;
    }

    /// <summary>
    /// Flags are written only when they differ from the parser's defaults, so an explicit
    /// "isShared": false encodes, and hashes, the same as leaving it out.
    /// </summary>
    private static CanonicalObjectWriter WriteMember(ApiMember member)
    {
        var writer = new CanonicalObjectWriter();
        writer.SetString("name", member.Name);
        writer.SetString("kind", member.Kind);
        // Parameters keep their declared order and are not sorted, because position matters: an
        // Assigns parameter must be last.
        if (member.Parameters.Count > 0)
        {
            writer.SetObjectArray("parameters", member.Parameters.Select(WriteParameter).ToList());
        }

        writer.SetStringIfPresent("returnTypeName", member.ReturnTypeName);
        writer.SetBoolIfTrue("isShared", member.IsShared);
        // isReadonly false is written only for properties and constants; for methods and events
        // the flag never reaches the canonical text or the hash.
        if (!member.IsReadonly && member.Kind is "property" or "constant")
        {
            writer.SetBool("isReadonly", false);
        }

        if (member.ConstantValue is { } constantValue)
        {
            writer.SetString("constantValue", constantValue);
        }

        writer.SetBoolIfTrue("isAsync", member.IsAsync);
        // A coalescing value that is missing, or that parses to anything but Latest, is dropped,
        // so it hashes the same as no value.
        if (member.Kind == "event" &&
            TelsarenEventCoalescingNames.TryParse(member.Coalescing, out var coalescing) &&
            coalescing == TelsarenEventCoalescing.Latest)
        {
            // Only the non-default coalescing policy is written.
            writer.SetString("coalescing", "latest");
        }

        writer.SetStringIfPresent("description", member.Description);
        writer.SetStringIfPresent("deprecation", member.Deprecation);
        writer.SetStringArrayIfPresent("hosts", member.Hosts);
        return writer;
    }

    /// <summary>
    /// Parameters follow the same rule: false flags and missing strings are left out.
    /// </summary>
    private static CanonicalObjectWriter WriteParameter(ApiParameter parameter)
    {
        var writer = new CanonicalObjectWriter();
        writer.SetString("name", parameter.Name);
        writer.SetString("typeName", parameter.TypeName);
        writer.SetBoolIfTrue("optional", parameter.IsOptional);
        writer.SetBoolIfTrue("assigns", parameter.IsAssigns);
        writer.SetStringIfPresent("defaultValue", parameter.DefaultValue);
        writer.SetStringIfPresent("description", parameter.Description);
        return writer;
    }

    /// <summary>
    /// Values are sorted by name, so neither their declared order nor their numeric order affects
    /// the hash; values B=1 and A=2 are written as A, then B.
    /// </summary>
    private static CanonicalObjectWriter WriteEnum(ApiEnum @enum)
    {
        var writer = new CanonicalObjectWriter();
        writer.SetString("name", @enum.Name);
        writer.SetString("underlyingTypeName", @enum.UnderlyingTypeName);
        writer.SetObjectArray("values", @enum.Values
            .OrderBy(value => value.Name, StringComparer.Ordinal)
            .Select(WriteEnumValue)
            .ToList());
        writer.SetStringIfPresent("description", @enum.Description);
        return writer;
    }

    private static CanonicalObjectWriter WriteEnumValue(ApiEnumValue value)
    {
        var writer = new CanonicalObjectWriter();
        writer.SetString("name", value.Name);
        // The value is written as a number, from the Int64 that ReadEnums read.
        writer.SetInt("value", value.Value);
        writer.SetStringIfPresent("description", value.Description);
        return writer;
    }
}
