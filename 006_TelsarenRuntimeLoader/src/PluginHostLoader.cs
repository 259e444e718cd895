using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Telsaren.Runtime.Abstractions;
using Telsaren.VM;

namespace Telsaren.Runtime.Loader;

/// <summary>
/// The host-side loader for application packages (SPEC §6.8, §8):
/// staging validation, dependency/reference planning, package-owned
/// dependency-preserving isolated loading, and exactly version-checked
/// registration of native members into the VM.
/// </summary>
public static class PluginHostLoader
{
    /// <summary>
    /// Validates the app runtime manifest of a staged application payload and the
    /// staged asset hashes without registering anything in any VM.
    /// </summary>
    public static bool TryValidateStagedPayload(
        string manifestPath,
        out IReadOnlyList<PluginDiagnostic> diagnostics)
    {
        // Unlike `TryPrepare`, this method keeps going after SDK, RID and asset problems, so the
        // caller sees every diagnostic at once. It never loads an assembly.
        var list = new List<PluginDiagnostic>();
        if (!File.Exists(manifestPath))
        {
            list.Add(new PluginDiagnostic(
                "OBP9003",
                PluginDiagnosticSeverity.Error,
                $"The app runtime manifest was not found: {manifestPath}"));
            diagnostics = list;
            return false;
        }

        AppRuntimeManifest manifest;
        try
        {
            manifest = AppRuntimeManifest.FromJson(File.ReadAllText(manifestPath));
        }
        catch (PluginContractException ex)
        {
            // Parse failures return only the exception's diagnostics. Nothing else is checked on a
            // manifest that fails to parse.
            diagnostics = ex.Diagnostics;
            return false;
        }

        if (!TelsarenRuntimeVersions.IsSdkSupported(manifest.SdkVersion))
        {
            list.Add(new PluginDiagnostic(
                "OBP9001",
                PluginDiagnosticSeverity.Error,
                $"The application's plugin payload requires SDK {manifest.SdkVersion}; " +
                "this host implements 1.1.0."));
        }

        if (!string.Equals(manifest.Rid, RuntimeInformation.RuntimeIdentifier, System.StringComparison.Ordinal))
        {
            list.Add(new PluginDiagnostic(
                "OBP9002",
                PluginDiagnosticSeverity.Error,
                $"The application's plugin payload targets RID '{manifest.Rid}'; " +
                $"this host is '{RuntimeInformation.RuntimeIdentifier}'."));
        }

        // Staged paths are resolved relative to the directory that holds the manifest.
        var root = Path.GetDirectoryName(Path.GetFullPath(manifestPath))!;
        ValidateStagedAssets(manifest, root, list);
        diagnostics = list;
        // Warnings and other non-error diagnostics still allow a true result. Only an Error
        // severity fails validation.
        return list.All(error => error.Severity != PluginDiagnosticSeverity.Error);
    }

    /// <summary>
    /// Loads and registers all valid application packages against a runtime VM (tools and
    /// legacy in-VM hosting). All-or-nothing: a package with any error is not
    /// registered, and nothing is registered at all if the graph cannot be
    /// prepared.
    /// </summary>
    public static bool TryLoad(
        VM.VM vm,
        string manifestPath,
        out PluginHostLoadResult result,
        IPluginPictureAdapter? pictureAdapter = null)
    {
        var graph = TryPrepare(manifestPath, out result);
        if (graph is null)
            return false;
        return TryRegister(vm, graph, attachExecutionEndedHook: true, out result, pictureAdapter) is not null;
    }

    /// <summary>
    /// Registers an already planned graph into the VM serving a per-document UI
    /// host. The host framework (which owns the runtime VM) detaches the returned
    /// registration when the host shuts down.
    /// </summary>
    public static PluginVmRegistration? TryLoadHosted(
        VM.VM vm,
        string manifestPath,
        out PluginHostLoadResult result,
        IPluginPictureAdapter? pictureAdapter = null)
    {
        var graph = TryPrepare(manifestPath, out result);
        if (graph is null)
            return null;
        return TryRegister(vm, graph, attachExecutionEndedHook: false, out result, pictureAdapter);
    }

    /// <summary>
    /// Loads the application's packages once: the VM-independent half of package
    /// hosting. The returned graph can be registered into any number of VMs (the
    /// per-document UI host creates one per open document), while the package
    /// assemblies stay isolated in their own collectible contexts.
    /// </summary>
    public static PluginHostGraph? TryPrepare(string manifestPath, out PluginHostLoadResult result)
    {
        var diagnostics = new List<PluginDiagnostic>();
        // The root is computed before the existence check. `GetFullPath` still runs on a path
        // whose file is absent.
        var root = Path.GetDirectoryName(Path.GetFullPath(manifestPath))!;

        if (!File.Exists(manifestPath))
        {
            diagnostics.Add(new PluginDiagnostic(
                "OBP9003",
                PluginDiagnosticSeverity.Error,
                $"The app runtime manifest was not found: {manifestPath}"));
            result = Failure(diagnostics);
            return null;
        }

        AppRuntimeManifest manifest;
        try
        {
            manifest = AppRuntimeManifest.FromJson(File.ReadAllText(manifestPath));
        }
        catch (PluginContractException ex)
        {
            // Diagnostics from a parse failure are copied into a fresh list, because `Failure`
            // needs a `List`.
            result = Failure(ex.Diagnostics.ToList());
            return null;
        }

        if (!TelsarenRuntimeVersions.IsSdkSupported(manifest.SdkVersion))
        {
            diagnostics.Add(new PluginDiagnostic(
                "OBP9001",
                PluginDiagnosticSeverity.Error,
                $"The application's plugin payload requires SDK {manifest.SdkVersion}; " +
                "this host implements 1.1.0."));
        }

        var rid = RuntimeInformation.RuntimeIdentifier;
        if (!string.Equals(manifest.Rid, rid, System.StringComparison.Ordinal))
        {
            diagnostics.Add(new PluginDiagnostic(
                "OBP9002",
                PluginDiagnosticSeverity.Error,
                $"The application's plugin payload targets RID '{manifest.Rid}'; " +
                $"this host is '{rid}'."));
        }

        // A failed asset check stops here, before any assembly is loaded. SDK and RID errors do
        // not stop hashing, so they are reported together with asset errors; they cause failure
        // only at the error check after `Prepare`.
        if (!ValidateStagedAssets(manifest, root, diagnostics))
        {
            result = Failure(diagnostics);
            return null;
        }

        var assemblies = PluginAssemblyLoader.Prepare(manifest, root, diagnostics);
        // Diagnostics from `Prepare` are added to the SDK and RID diagnostics already collected,
        // so an earlier version or RID error also fails here.
        if (diagnostics.Any(d => d.Severity == PluginDiagnosticSeverity.Error))
        {
            result = Failure(diagnostics);
            return null;
        }

        var plans = new List<PluginPackagePlan>();
        var seenNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        foreach (var package in manifest.Packages)
        {
            var plan = PlanPackage(package, root, assemblies, seenNames, diagnostics);
            if (plan is not null)
                plans.Add(plan);
        }

        // Aliases need every plan's enum set, so they are planned only after all packages are
        // planned.
        PlanConstructorRuntimeAliases(plans);

        if (diagnostics.Any(d => d.Severity == PluginDiagnosticSeverity.Error))
        {
            result = Failure(diagnostics);
            return null;
        }

        var exportedTypeNames = PluginTypeMapping.CollectExportedTypeNames(plans);
        // Events are grouped by type name ignoring case. Events from several packages for the same
        // type name end up in one list.
        var eventsByType = new Dictionary<string, IReadOnlyList<PlannedEvent>>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var plan in plans)
        {
            foreach (var ev in plan.Events)
            {
                // For example: "Plugin event Shapes.Circle.Moved (plugin acme.shapes 1.2.0)".
                ev.Context =
                    $"Plugin event {ev.TypeName}.{ev.EventName} " +
                    $"(plugin {plan.PackageId} {plan.Version})";
                if (!eventsByType.TryGetValue(ev.TypeName, out var eventList))
                    eventsByType[ev.TypeName] = eventList = new List<PlannedEvent>();
                ((List<PlannedEvent>)eventList).Add(ev);
            }
        }

        result = new PluginHostLoadResult
        {
            Success = true,
            Diagnostics = diagnostics,
            Packages = plans.OrderBy(p => p.PackageId, System.StringComparer.Ordinal)
                .Select(p => new LoadedPluginPackage(
                    p.PackageId, p.Version, p.ApiSha256, p.EntryAssembly, p.EntryType,
                    [.. p.Types.Select(t => t.QualifiedName).OrderBy(n => n, System.StringComparer.Ordinal)],
                    p.EntryAssemblyInstance))
                .ToList(),
        };

        return new PluginHostGraph(manifest, root, assemblies, plans, eventsByType, exportedTypeNames, result.Packages);
    }

    /// <summary>
    /// Registers a prepared graph into a runtime VM: runtime classes, contextual
    /// pure metadata, and native members.
    /// </summary>
    public static PluginVmRegistration? TryRegister(
        VM.VM vm,
        PluginHostGraph graph,
        bool attachExecutionEndedHook,
        out PluginHostLoadResult result,
        IPluginPictureAdapter? pictureAdapter = null)
    {
        System.ArgumentNullException.ThrowIfNull(vm);
        System.ArgumentNullException.ThrowIfNull(graph);

        // Legacy in-process VM hosting: the tools are a runtime and use that VM
        // directly (§6.9). The registry facade delegates to the same VM.
        var registry = new VmNativeRegistry(vm);
        var state = CreateRegistrationState(registry, graph, out result, pictureAdapter, vm);
        if (state is null)
        {
            return null;
        }

        if (attachExecutionEndedHook)
        {
            // These hooks are attached only on the in-VM path. On the hosted path
            // (`attachExecutionEndedHook` false) the host shuts the state down through the
            // returned registration.
            vm.ExecutionEnded += state.Delivery.Shutdown;
            vm.ExecutionEnded += state.Async.Shutdown;
            vm.ExecutionEnded += state.Objects.ShutdownOnOwner;
        }

        Apply(registry, graph.Plans, state);

        return new PluginVmRegistration(state);
    }

    /// <summary>
    /// Registers a prepared package graph into a fresh execution session (hosted
    /// runtime §6.9.3). The host framework disposes the returned registration when
    /// the session's execution ends.
    /// </summary>
    public static PluginExecutionRegistration? TryRegister(
        Telsaren.VM.IExecutionPluginRegistry registry,
        PluginHostGraph graph,
        out PluginHostLoadResult result,
        IPluginPictureAdapter? pictureAdapter = null)
    {
        System.ArgumentNullException.ThrowIfNull(registry);
        System.ArgumentNullException.ThrowIfNull(graph);

        // A registry served by the runtime VM itself registers through that VM,
        // with the execution-ended hooks attached.
        if (registry is VmNativeRegistry vmRegistry)
        {
            return TryRegister(vmRegistry.Vm, graph, attachExecutionEndedHook: true,
                out result, pictureAdapter);
        }

        var state = CreateRegistrationState(registry, graph, out result, pictureAdapter);
        if (state is null)
        {
            return null;
        }

        Apply(registry, graph.Plans, state);

        return new PluginExecutionRegistration(state);
    }

    /// <summary>
    /// Pre-registration share of every VM registration path: the global-collision
    /// check and the shared per-registration plugin state over a serving registry
    /// and optional VM-side effect hook. Reports false (registering nothing) when a
    /// runtime global already carries a plugin export's name.
    /// </summary>
    private static PluginLoadState? CreateRegistrationState(
        Telsaren.VM.IExecutionPluginRegistry registry,
        PluginHostGraph graph,
        out PluginHostLoadResult result,
        IPluginPictureAdapter? pictureAdapter,
        Telsaren.VM.VM? legacyVm = null)
    {
        var diagnostics = new List<PluginDiagnostic>();

        // Registration may be called once per plugin loading context
        // (document). The graph's exported type set — shared with
        // every other package graph in the same loading context — is the source of truth
        // for what belongs to plugins; a plugin export whose name is already a
        // defined runtime global collides with it (SPEC §7.10, OBP9007), so
        // nothing is registered.
        foreach (var plan in graph.Plans)
        {
            foreach (var name in plan.ExportedNames)
            {
                // The check runs on every registration, not once per graph. A graph that passed
                // for one VM can still fail in another VM whose globals differ.
                if (registry.IsGlobalDefined(name))
                {
                    diagnostics.Add(new PluginDiagnostic(
                        "OBP9007",
                        PluginDiagnosticSeverity.Error,
                        $"Plugin type '{name}' of package '{plan.PackageId}' {plan.Version} collides " +
                        $"with an existing global of the application runtime."));
                }
            }
        }

        // Any collision fails the whole registration before `Apply`, so a VM never ends up with
        // only part of a graph.
        if (diagnostics.Any(d => d.Severity == PluginDiagnosticSeverity.Error))
        {
            result = Failure(diagnostics);
            return null;
        }

        result = new PluginHostLoadResult
        {
            Success = true,
            Diagnostics = diagnostics,
            Packages = graph.Packages,
        };

        // Loading-context-wide package capabilities: published handlers, live
        // runtime instances, async completion routing, and send identity. They live
        // beside the runtime VM, independent of any one module execution.
        return new PluginLoadState(
            registry.Execution,
            graph.ExportedTypeNames,
            graph.EventsByType,
            pictureAdapter,
            legacyVm);
    }

    /// <summary>
    /// A failure never reports packages, even when some packages were planned without errors.
    /// </summary>
    private static PluginHostLoadResult Failure(List<PluginDiagnostic> diagnostics) =>
        new() { Success = false, Diagnostics = diagnostics, Packages = System.Array.Empty<LoadedPluginPackage>() };

    private static bool ValidateStagedAssets(
        AppRuntimeManifest manifest,
        string root,
        List<PluginDiagnostic> diagnostics)
    {
        foreach (var asset in manifest.Assets)
        {
            // A staged path that resolves outside the root yields null and is reported, never
            // opened.
            var path = ResolveStagedPath(root, asset.StagedPath);
            if (path is null)
            {
                diagnostics.Add(new PluginDiagnostic(
                    "OBP9003",
                    PluginDiagnosticSeverity.Error,
                    $"Staged plugin asset '{asset.StagedPath}' escapes the application directory."));
                continue;
            }

            if (!File.Exists(path))
            {
                diagnostics.Add(new PluginDiagnostic(
                    "OBP9003",
                    PluginDiagnosticSeverity.Error,
                    $"Staged plugin asset '{asset.StagedPath}' is missing from the application payload."));
                continue;
            }

            string actual;
            try
            {
                using var stream = File.OpenRead(path);
                actual = Hashing.Sha256Hex(stream);
            }
            catch (IOException ex)
            {
                diagnostics.Add(new PluginDiagnostic(
                    "OBP9004",
                    PluginDiagnosticSeverity.Error,
                    $"Staged plugin asset '{asset.StagedPath}' could not be read: {ex.Message}"));
                continue;
            }

            // The comparison is ordinal and case-sensitive. The recorded hash must match the text
            // `Sha256Hex` produces exactly.
            if (!string.Equals(actual, asset.Sha256, System.StringComparison.Ordinal))
            {
                diagnostics.Add(new PluginDiagnostic(
                    "OBP9004",
                    PluginDiagnosticSeverity.Error,
                    $"Staged plugin asset '{asset.StagedPath}' does not match the hash recorded in the " +
                    $"app runtime manifest; the payload has been altered."));
            }
        }

        foreach (var package in manifest.Packages)
        {
            var entryStagedPath = PluginStagedPaths.Asset(
                package.PackageId.Value, package.Version.Value, package.EntryAssembly);
            // Each entry assembly must also be listed as an asset. Its bytes are then covered by
            // the hash check above.
            var entrySp = manifest.Assets.FirstOrDefault(a => string.Equals(a.StagedPath, entryStagedPath, System.StringComparison.Ordinal));
            if (entrySp is null)
            {
                diagnostics.Add(new PluginDiagnostic(
                    "OBP9005",
                    PluginDiagnosticSeverity.Error,
                    $"Package '{package.PackageId.Value}' {package.Version.Value} declares entry assembly " +
                    $"'{package.EntryAssembly}', which is not staged in the application payload."));
            }
            else if (!string.Equals(entrySp.Role, "managed", System.StringComparison.Ordinal))
            {
                diagnostics.Add(new PluginDiagnostic(
                    "OBP9005",
                    PluginDiagnosticSeverity.Error,
                    $"Package '{package.PackageId.Value}' entry assembly '{package.EntryAssembly}' is staged " +
                    $"with role '{entrySp.Role}' instead of 'managed'."));
            }
        }

        // Errors added before this call, such as SDK or RID errors, also make the result false.
        return !diagnostics.Any(d => d.Severity == PluginDiagnosticSeverity.Error);
    }

    /// <summary>
    /// Resolves a staged path against the application directory; null when it escapes the
    /// directory (manifest paths are untrusted input).
    /// </summary>
    private static string? ResolveStagedPath(string root, string stagedPath)
        => PluginStagedPaths.ResolveAbsolute(root, stagedPath);

    /// <summary>
    /// Isolated-loads one package, runs its static registration entry
    /// <c>Register(IPackageRegistrar)</c>, validates the recorded plan, and checks
    /// exact version capability availability.
    /// </summary>
    private static PluginPackagePlan? PlanPackage(
        AppRuntimePackage package,
        string root,
        PluginAssemblyLoader assemblies,
        HashSet<string> seenNames,
        List<PluginDiagnostic> diagnostics)
    {
        var entryPackagePath = PluginStagedPaths.Asset(
            package.PackageId.Value, package.Version.Value, package.EntryAssembly);
        // The null-forgiving operator rests on `ValidateStagedAssets` having passed. That pass
        // requires each entry assembly to be a staged asset whose path resolved inside the root.
        var entryPath = ResolveStagedPath(root, entryPackagePath)!;

        System.Reflection.Assembly assembly;
        try
        {
            assembly = assemblies.LoadEntryAssembly(entryPath, entryPackagePath);
        }
        catch (System.Exception ex) when (ex is not PluginAssemblyResolutionException)
        {
            diagnostics.Add(new PluginDiagnostic(
                "OBP9005",
                PluginDiagnosticSeverity.Error,
                $"The entry assembly of package '{package.PackageId.Value}' {package.Version.Value} " +
                $"could not be loaded: {ex.Message}"));
            return null;
        }

        // The app-load-scope validation doubles as the reference-version
        // handshake for embedders (§6.8.2).
        assemblies.ValidateEntryReferences(package, assembly, diagnostics);

        // The static registration entry lives in the package entry type (SPEC §8.1), by
        // convention `<EntryType>.Register(IPackageRegistrar)`.
        var entryType = assembly.GetType(package.EntryType, throwOnError: false);
        var registrationMethod = entryType?.GetMethod(
            "Register",
            BindingFlags.Public | BindingFlags.Static,
            binder: null,
            types: [typeof(IPackageRegistrar)],
            modifiers: null);

        if (entryType is null || registrationMethod is null)
        {
            diagnostics.Add(new PluginDiagnostic(
                "OBP9005",
                PluginDiagnosticSeverity.Error,
                $"Package '{package.PackageId.Value}' {package.Version.Value} does not provide the static " +
                $"registration entry '{package.EntryType}.Register(IPackageRegistrar)'."));
            return null;
        }

        var identity = new PackageIdentity(
            package.PackageId.Value,
            package.Version.Value,
            package.ApiSha256,
            package.EntryAssembly,
            package.EntryType);

        var plan = PluginPackageRegistrar.Plan(
            identity,
            assembly,
            registrar =>
            {
                try
                {
                    // The registrar records its plan while this runs. Any exception the package's
                    // `Register` throws therefore happens during planning, before any VM
                    // registration.
                    registrationMethod.Invoke(null, [registrar]);
                }
                catch (TargetInvocationException tie) when (tie.InnerException is not null)
                {
                    // The registrar's own exception surfaces, not wrapper noise.
                    throw tie.InnerException;
                }
            },
            diagnostics);

        // `seenNames` is shared by all packages of one manifest and ignores case. If one package
        // exports "Foo" and another exports "foo", the second package gets OBP9007.
        foreach (var name in plan.ExportedNames)
        {
            if (!seenNames.Add(name))
            {
                diagnostics.Add(new PluginDiagnostic(
                    "OBP9007",
                    PluginDiagnosticSeverity.Error,
                    $"Packages in this application both export '{name}'; one exact version of each plugin type may be registered per application."));
            }
        }

        RequireDeclaredMethods(package, root, plan, diagnostics);
        return plan;
    }

    /// <summary>
    /// Holds the registration to the package's API where it is staged beside the package
    /// (PluginAppRuntimeBuilder): each method the API declares must be registered under its
    /// signature, or the app's call to it would fail only when it runs.
    /// </summary>
    private static void RequireDeclaredMethods(
        AppRuntimePackage package, string root, PluginPackagePlan plan, List<PluginDiagnostic> diagnostics)
    {
        var path = ResolveStagedPath(root, PluginStagedPaths.Asset(
            package.PackageId.Value, package.Version.Value, Telsaren.Runtime.Packaging.PackageArchiveLayout.ApiEntry));
        if (path is null || !File.Exists(path))
            return;
        foreach (var type in ApiMetadata.FromJson(File.ReadAllText(path)).Types)
        {
            foreach (var member in type.Members.Where(member => member.Kind == "method"))
            {
                var parameters = string.Join(",", member.Parameters.Select(parameter => parameter.TypeName));
                if (!plan.Members.Any(planned => planned.Kind is PluginMemberKind.Method or PluginMemberKind.SharedMethod
                        or PluginMemberKind.AsyncMethod or PluginMemberKind.AsyncSharedMethod
                    && planned.TypeName == type.Name && planned.MemberName == member.Name && planned.ParameterTypeSignature == parameters))
                {
                    diagnostics.Add(new PluginDiagnostic("OBP9006", PluginDiagnosticSeverity.Error,
                        $"Package '{package.PackageId.Value}' {package.Version.Value} declares method '{type.Name}.{member.Signature}' " +
                        $"in its API but registers no method with the signature '{member.Signature}'."));
                }
            }
        }
    }

    /// <summary>
    /// Adds the runtime signature beside a unique enum-parameter constructor.
    /// The core signature remains the contract identity and public import slot.
    /// </summary>
    private static void PlanConstructorRuntimeAliases(IReadOnlyList<PluginPackagePlan> plans)
    {
        // The enum names are gathered across all plans. A constructor can take an enum exported by
        // a different package and still get its alias.
        var enumNames = new HashSet<string>(plans.SelectMany(p => p.Enums).Select(e => e.QualifiedName), System.StringComparer.Ordinal);
        foreach (var plan in plans)
        {
            foreach (var group in plan.Members
                .Where(member => member.Kind == PluginMemberKind.Constructor)
                .GroupBy(member => (member.TypeName, Runtime: PluginTypeMapping.RuntimeConstructorSignature(member.ParameterTypeSignature, enumNames))))
            {
                // An alias is added only when exactly one constructor of a type maps to a given
                // runtime signature. For example, if (MyEnum) and (Int) both reduce to the same
                // runtime signature, the group has two members and neither gets an alias.
                if (group.Count() != 1)
                    continue;
                var member = group.First();
                // A constructor whose signature has no enum parameters maps to itself, so it gets
                // no alias and is not registered twice.
                if (group.Key.Runtime != member.ParameterTypeSignature)
                    member.RuntimeConstructorAlias = group.Key.Runtime;
            }
        }
    }

    /// <summary>
    /// Registers a prepared graph into a runtime VM: runtime classes plus contextual
    /// pure metadata, native members. Called only after the global-collision check
    /// passed (nothing has been registered yet).
    /// </summary>
    private static void Apply(Telsaren.VM.IExecutionPluginRegistry registry, IReadOnlyList<PluginPackagePlan> plans, PluginLoadState state)
    {
        foreach (var plan in plans)
        {
            foreach (var type in plan.Types)
            {
                var runtimeClass = new TelsarenClass(type.QualifiedName);
                // Every plugin contract class gets a `$pluginOwner` field that starts as
                // `Nothing`. Enum classes never get this field.
                runtimeClass.AddDeclaredField("$pluginOwner", Telsaren.VM.Value.Nothing());
                // Public-event bindings are contextual metadata on the contract
                // class; native method and property dispatch goes through the
                // dispatch table (SPEC §8.2.6).
                foreach (var ev in plan.Events.Where(e => e.TypeName.Equals(type.QualifiedName, System.StringComparison.OrdinalIgnoreCase)))
                    runtimeClass.DeclareEvent(ev.EventName);
                registry.RegisterPluginClass(runtimeClass);
            }

            foreach (var en in plan.Enums)
            {
                var runtimeEnum = new TelsarenClass(en.QualifiedName)
                {
                    IsAbstract = true,
                    // Enums are plain `TelsarenClass` instances marked abstract and enum. Each
                    // value becomes a declared field holding its integer.
                    IsEnum = true,
                };
                foreach (var value in en.Values)
                    runtimeEnum.AddDeclaredField(value.Name, Telsaren.VM.Value.Int(value.Value));
                registry.RegisterPluginClass(runtimeEnum);
            }

            foreach (var member in plan.Members)
            {
                ApplyMember(registry, plan, member, state);
            }
        }

        // Linking runs after every plan's classes are registered, so a base class exported by a
        // later package is already findable.
        LinkExportedSupertypes(registry, state);
    }

    /// <summary>
    /// Links runtime superclasses from host inheritance among exported
    /// contract types: a derived type inherits its most derived exported
    /// base's members, declared events and enum statics. Runs once after
    /// type registration so registration order is irrelevant; best-effort — a
    /// missing pair links nothing (SPEC §8.2.4).
    /// </summary>
    private static void LinkExportedSupertypes(Telsaren.VM.IExecutionPluginRegistry registry, PluginLoadState state)
    {
        foreach (var (type, qualified) in state.ExportedTypeNames)
        {
            var runtimeClass = registry.Execution.FindRuntimeClass(qualified);
            if (runtimeClass is null)
                continue;
            // The walk stops at the first exported ancestor and skips non-exported ones. If A
            // derives from B and B from C, and only A and C are exported, A links directly to C.
            for (var baseType = type.BaseType; baseType is not null && baseType != typeof(object); baseType = baseType.BaseType)
            {
                if (!state.ExportedTypeNames.TryGetValue(baseType, out var baseQualified))
                    continue;
                var baseClass = registry.Execution.FindRuntimeClass(baseQualified);
                // The reference check keeps a class from being linked as its own superclass. The
                // `break` still ends the walk for that type.
                if (baseClass is not null && !ReferenceEquals(baseClass, runtimeClass))
                    runtimeClass.LinkSuperclass(baseClass);
                break;
            }
        }
    }

    /// <summary>
    /// Registers one contract member as a native callable. The native handler type
    /// is sealed here, per member kind: static, asynchronous, property and
    /// indexer members capture the package capability handlers and build their
    /// own execution layout at call time (SPEC §8.1, §8.2, §8.4).
    /// </summary>
    private static void ApplyMember(
        Telsaren.VM.IExecutionPluginRegistry registry,
        PluginPackagePlan plan,
        PlannedMember member,
        PluginLoadState state)
    {
        var context = MemberContext(plan, member);
        var policy = new PluginCallPolicy(
            IsAsync: member.Kind is PluginMemberKind.AsyncMethod or PluginMemberKind.AsyncSharedMethod,
            member.SafeWhilePending,
            member.Concurrency);

        switch (member.Kind)
        {
            case PluginMemberKind.Constructor:
                var constructor = (Telsaren.VM.ExecutionNativeFn)((_, nativeArgs) =>
                    PluginInvocation.Run(nativeArgs, PluginCallLayout.Instance, context, state, null, member.Handler!, policy));
                registry.RegisterNativeConstructorWithSignature(
                    member.TypeName, member.ParameterTypeSignature, member.Arity, constructor);
                // The alias shares the same handler delegate, so both signatures construct through
                // one code path.
                if (member.RuntimeConstructorAlias is { } alias)
                    registry.RegisterNativeConstructorWithSignature(member.TypeName, alias, member.Arity, constructor);
                break;

            case PluginMemberKind.Method:
                registry.RegisterNativeMethodWithSignature(
                    member.TypeName, member.MemberName, member.ParameterTypeSignature, member.Arity,
                    (_, nativeArgs) => PluginInvocation.Run(nativeArgs, PluginCallLayout.Instance, context, state, null, member.Handler!, policy));
                break;

            case PluginMemberKind.SharedMethod:
                registry.RegisterNativeSharedMethodWithSignature(
                    member.TypeName, member.MemberName, member.ParameterTypeSignature, member.Arity,
                    (_, nativeArgs) => PluginInvocation.Run(nativeArgs, PluginCallLayout.Shared, context, state, null, member.Handler!, policy));
                break;

            case PluginMemberKind.AsyncMethod:
                registry.RegisterNativeMethodWithSignature(
                    member.TypeName, member.MemberName, member.ParameterTypeSignature, member.Arity,
                    (_, nativeArgs) => PluginInvocation.Run(nativeArgs, PluginCallLayout.Instance, context, state, null, member.Handler!, policy));
                break;

            case PluginMemberKind.AsyncSharedMethod:
                registry.RegisterNativeSharedMethodWithSignature(
                    member.TypeName, member.MemberName, member.ParameterTypeSignature, member.Arity,
                    (_, nativeArgs) => PluginInvocation.Run(nativeArgs, PluginCallLayout.Shared, context, state, null, member.Handler!, policy));
                break;

            case PluginMemberKind.PropertyGetter:
                ((Telsaren.VM.IExecutionNativeRegistry)registry).RegisterNativeProperty(
                    member.TypeName, member.MemberName,
                    (_, nativeArgs) => PluginInvocation.Run(nativeArgs, PluginCallLayout.Instance, context, state, null, member.Handler!, policy));
                break;

            case PluginMemberKind.PropertySetter:
                // The receiver comes first, the assigned value last; the setter
                // returns the assigned value.
                ((Telsaren.VM.IExecutionNativeRegistry)registry).RegisterNativePropertySetter(
                    member.TypeName, member.MemberName,
                    (_, nativeArgs) =>
                    {
                        PluginInvocation.Run(nativeArgs, PluginCallLayout.Instance, context, state, null, member.Handler!, policy);
                        // The handler's result is discarded. The script sees the assigned value,
                        // which is the last native argument.
                        return nativeArgs[^1];
                    });
                break;

            case PluginMemberKind.SharedPropertyGetter:
                ((Telsaren.VM.IExecutionNativeRegistry)registry).RegisterNativeSharedProperty(
                    member.TypeName, member.MemberName,
                    (_, nativeArgs) => PluginInvocation.Run(nativeArgs, PluginCallLayout.Shared, context, state, null, member.Handler!, policy));
                break;

            case PluginMemberKind.SharedPropertySetter:
                registry.RegisterNativeSharedPropertySetter(
                    member.TypeName, member.MemberName,
                    (_, nativeArgs) =>
                    {
                        PluginInvocation.Run(nativeArgs, PluginCallLayout.Shared, context, state, null, member.Handler!, policy);
                        return nativeArgs[^1];
                    });
                break;
        }
    }

    /// <summary>
    /// Member context disambiguating overloads: carries the core signature when
    /// present, none for property members (SPEC §11.1).
    /// </summary>
    private static string MemberContext(PluginPackagePlan plan, PlannedMember member)
    {
        // With a signature the context reads, for example, "T.M(Int,String) (plugin p 1.0.0)".
        // Without one it reads "T.M (plugin p 1.0.0)", which is how property members appear.
        if (member.ParameterTypeSignature.Length != 0)
            return $"{member.TypeName}.{member.MemberName}({member.ParameterTypeSignature}) (plugin {plan.PackageId} {plan.Version})";
        return $"{member.TypeName}.{member.MemberName} (plugin {plan.PackageId} {plan.Version})";
    }
}
