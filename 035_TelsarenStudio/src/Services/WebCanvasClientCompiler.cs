/*
 * Turns a Web project's page and container source into a browser-side client image that holds only
 * the code ListBox client events can reach. Prepare finds layout pages with ListBox controls and
 * keeps those that have client event handlers or event-declaring control classes. ProjectPage then
 * blanks every page or container member that no handler reaches, keeps the original line
 * positions, and appends generated properties and a constructor that wires the handlers. Helper
 * classes and modules named in the kept code are pulled in transitively by identifier. Compile
 * passes the collected sources to MultiFileCompiler with the Web target, then builds and verifies
 * the image.
 */
using Telsaren.Compiler;
using Telsaren.StdLib;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.VM;
using Telsaren.WebCanvas.Client;

namespace Telsaren.Studio.Services;

/// <summary>
/// Compiles Web Container controls and WebPage root source code into the formal
/// OWCB Wasm ListBox client image. No server-side WebPage compilation participates.
/// </summary>
public static class WebCanvasClientCompiler
{
    /// <summary>
    /// Looks up the API descriptor for a control type and keeps only its event members that execute
    /// on the client side; the result is materialized so callers can enumerate it repeatedly.
    /// </summary>
    private static IReadOnlyList<WebApiMemberDescriptor> ClientEvents(string type)
        => WebControlApiDescriptors.Find(type).Members
            .Where(member => member.Kind == WebApiMemberKind.Event && member.ExecutionSide == WebApiExecutionSide.Client)
            .ToArray();

    public static Result Compile(
        TelsarenSolution solution,
        TelsarenProject project,
        bool includeDebugInfo,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(solution);
        ArgumentNullException.ThrowIfNull(project);
        // A non-Web project is a caller error rather than an empty result, so this throws instead
        // of returning a Result.
        if (project.Type != ProjectType.Web)
            throw new ArgumentException("Only Web projects have a ListBox client compilation target.", nameof(project));

        var prepared = Prepare(solution, project);
        // Preparation errors stop the build before MultiFileCompiler runs; the Result still
        // reports the pages and the source count gathered so far, with a null image.
        if (prepared.Errors.Count > 0)
            return new Result(null, prepared.Errors, Array.Empty<MultiFileCompiler.PragmaInfo>(), prepared.Pages, prepared.Sources.Count, includeDebugInfo);
        // With no page needing client code the call succeeds without an image: Errors is empty, so
        // Result.Success is true while Image and ContentHash are null.
        if (prepared.Pages.Count == 0)
            return new Result(null, Array.Empty<CompilationError>(), Array.Empty<MultiFileCompiler.PragmaInfo>(), Array.Empty<WebCanvasClientPageEntry>(), 0, includeDebugInfo);

        // includeDebugInfo chooses the debug or release base options, and the with expression
        // overrides only the target, set to Web with no target OS; the ListBox client catalog
        // supplies the built-in API visible to the projected code.
        var compile = MultiFileCompiler.Compile(prepared.Sources.ToList(),
            cancellationToken,
            prepared.RawSources, eventHandlerSources: prepared.EventHandlerSources,
            builtInApiCatalog: WebCanvasClientCatalog.Catalog,
            options: (includeDebugInfo ? CompilationOptions.DebugBuild : CompilationOptions.ReleaseBuild) with
            {
                Target = CompilationTargetKind.Web,
                TargetOS = CompilationTargetOS.Unspecified
            });
        if (compile.Function is null || compile.Errors.Count > 0)
            return new Result(null, compile.Errors, compile.Pragmas ?? [], prepared.Pages, prepared.Sources.Count, includeDebugInfo);

        // Verify is run on the freshly created image with the same debug flag used to build it;
        // compile.Errors is empty at this point, so the returned Result reports success.
        byte[] image = WebCanvasClientImage.Create(compile.Function, prepared.Pages, includeDebugInfo);
        WebCanvasClientImage.Verify(image, includeDebugInfo);
        return new Result(image, compile.Errors, compile.Pragmas ?? [], prepared.Pages, prepared.Sources.Count, includeDebugInfo);
    }

    /// <summary>
    /// Yields controls in pre-order, each parent before its slot children, but does not descend
    /// into a ContainerControl: the container itself is yielded, while its inner controls belong to
    /// the container's own definition. Example: a page with List1 and a container Header holding
    /// List2 yields List1 and Header only.
    /// </summary>
    private static IEnumerable<WebPageLayoutControlEntry> OwnedControls(IEnumerable<WebPageLayoutControlEntry> controls)
    {
        foreach (var control in controls)
        {
            yield return control;
            if (control.Type == "ContainerControl")
                continue;
            foreach (var child in OwnedControls(control.Slots.SelectMany(slot => slot.Controls)))
                yield return child;
        }
    }

    /// <summary>
    /// Links a ListBox that sits inside a container to a page-level field: FieldName is the
    /// generated property name, and Expression is the dotted path that reaches the ListBox through
    /// the container fields.
    /// </summary>
    private sealed record ContainerClientBinding(
        string FieldName,
        string Expression,
        WebPageLayoutControlEntry Control);

    /// <summary>
    /// Recurses into containers, extending the prefix with each container name, and emits a binding
    /// only for ListBoxes reached through at least one container. Top-level ListBoxes, whose prefix
    /// is empty, get none. Example: ListBox Items inside container Inner inside container Outer
    /// gives the Expression Outer.Inner.Items and a field named from the control Id in N format.
    /// </summary>
    private static IEnumerable<ContainerClientBinding> ContainerClientBindings(
        IEnumerable<WebPageLayoutControlEntry> controls, string prefix = "")
    {
        foreach (var control in OwnedControls(controls))
        {
            if (control.Type == "ListBox" && prefix.Length != 0)
                yield return new ContainerClientBinding(
                    $"__TelsarenContainerListBox_{control.Id:N}", prefix + control.Name, control);
            if (control.Type == "ContainerControl")
                foreach (var child in ContainerClientBindings(
                    control.Slots.SelectMany(slot => slot.Controls), prefix + control.Name + "."))
                    yield return child;
        }
    }

    /// <summary>
    /// Builds the inputs for MultiFileCompiler: projected sources by path, the original code for
    /// the same paths, page entries, event handler metadata and every error found. Layout
    /// diagnostics or the absence of ListBox pages return early with empty collections; other
    /// errors are collected so that one call reports as many as it can.
    /// </summary>
    internal static PreparedCompilation Prepare(
        TelsarenSolution solution, TelsarenProject project, CompilationSources? application = null)
    {
        application ??= solution.GetCompilationSourcesWithMap(project, CompilationTarget.Application);
        if (application.WebLayoutDiagnostics.Count > 0)
            return new([], new Dictionary<string, string>(),
                [], [], application.WebLayoutDiagnostics);

        // Keeps only the layout pages whose pre-order control walk contains at least one ListBox,
        // each paired with those ListBoxes.
        var canvasPages = application.WebLayoutManifest
            .Select(page => (Page: page,
                Canvases: page.ControlsPreOrder()
                    .Where(control => control.Type == "ListBox")
                    .ToArray()))
            .Where(item => item.Canvases.Length != 0)
            .ToArray();
        if (canvasPages.Length == 0)
            return new([], new Dictionary<string, string>(),
                [], [], application.WebLayoutDiagnostics);

        // Shared code of any scope plus the project's application-scope sources form the pool from
        // which classes, containers and helpers are resolved by key.
        var allSources = solution.SharedCode.Concat(project.Sources.Where(source =>
                source.BuildScope == SourceBuildScope.Application)).ToArray();
        var sourceNames = TelsarenSolution.BuildSourceKeyMap(allSources);
        // Class sources are indexed by source key; a key shared by more than one class, compared
        // case-insensitively, is dropped, so lookups never have to choose between duplicates.
        var classSources = allSources.Where(source => source.Kind == SourceKind.Class)
            .GroupBy(source => sourceNames[source], StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.OrdinalIgnoreCase);
        var parser = new SourceMemberParser();
        // Each class is parsed once here; a parse result may be null, which both the inheritance
        // walk and the name closure below tolerate.
        var parsedClasses = classSources.ToDictionary(
            item => item.Key, item => parser.Parse(item.Value.Code), StringComparer.OrdinalIgnoreCase);
        // Collects the class sources reached from ListBox instance classes and their base classes,
        // compared by reference; these are later projected down to client-reachable members rather
        // than copied whole.
        var clientControlSources = new HashSet<SourceFile>(ReferenceEqualityComparer.Instance);

        var errors = new List<CompilationError>(application.WebLayoutDiagnostics);
        // Container definitions are keyed by source key; ToDictionary throws if two container
        // sources share a key.
        var containerSources = allSources
            .Where(source => source.Kind == SourceKind.WebContainer)
            .ToDictionary(source => sourceNames[source], source => source, StringComparer.OrdinalIgnoreCase);
        // Records container classes already emitted, so a container used on several pages is
        // projected only once.
        var includedContainers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var entries = new List<(string Path, string Source)>();
        var raw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var pages = new List<WebCanvasClientPageEntry>();
        var eventSources = new List<EventHandlerSourceInfo>();

        // Walks the control's instance class and its base classes and returns true if any of them
        // declares a block event, closed by End Event, whose name matches a client event of the
        // control type. The visited set ends the walk on an inheritance cycle, and a class missing
        // from classSources ends it too. The walk continues after a match so that every class in
        // the chain is recorded.
        bool ClassDeclaresClientEvents(WebPageLayoutControlEntry control)
        {
            string? className = control.InstanceClass;
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool declares = false;
            while (className is not null && visited.Add(className) &&
                   classSources.TryGetValue(className, out var classSource))
            {
                clientControlSources.Add(classSource);
                var parsedClass = parsedClasses[className];
                if (parsedClass is null)
                    break;
                declares |= parsedClass.Members.Any(member =>
                    member.Kind == MemberKind.Event
                    && member.CloserText.Trim().Equals("End Event", StringComparison.OrdinalIgnoreCase)
                    && ClientEvents(control.Type).Any(@event =>
                        @event.Name.Equals(member.Name, StringComparison.OrdinalIgnoreCase)));
                // The base name is tried first qualified with the current class's namespace and
                // otherwise used as written; a null Inherits clause makes className null, which
                // ends the loop.
                string? inherits = parsedClass.InheritsClause;
                string? qualified = classSource.Namespace.Length == 0
                    ? inherits
                    : classSource.Namespace + "." + inherits;
                className = qualified is not null && classSources.ContainsKey(qualified) ? qualified : inherits;
            }
            return declares;
        }

        // Reports whether a container definition declares a method named ListBoxName_EventName for
        // any ListBox it owns, not counting ListBoxes inside nested containers; a container with
        // no known definition counts as having none.
        bool ContainerHasClientHandlers(WebPageLayoutControlEntry container)
        {
            if (!containerSources.TryGetValue(container.InstanceClass, out var definition))
                return false;
            return OwnedControls(container.Slots.SelectMany(slot => slot.Controls))
                .Where(child => child.Type == "ListBox")
                .Any(child => ClientEvents(child.Type).Any(@event =>
                    WebHandlerSource.DeclaredMethodNames(definition.Code).Contains(child.Name + "_" + @event.Name)));
        }

        foreach (var item in canvasPages)
        {
            // The layout page is matched to its WebPage source by parsing each source Id as a Guid
            // and comparing it with the layout's SourceId.
            var page = project.Sources.FirstOrDefault(candidate =>
                candidate.Kind == SourceKind.WebPage
                && Guid.TryParse(candidate.Id, out var id)
                && id == item.Page.SourceId);
            // A layout page with no source is reported at the start of the page name and skipped,
            // and the remaining pages are still processed.
            if (page is null)
            {
                errors.Add(new CompilationError("ListBox Client",
                    $"Web page '{item.Page.PageName}' is missing from the project source model.",
                    item.Page.PageName, 1, 1));
                continue;
            }

            var declaredMethods = WebHandlerSource.DeclaredMethodNames(page.Code);
            // ToArray runs ClassDeclaresClientEvents for every canvas before Any is checked; Any
            // alone would stop at the first match and leave the classes of later canvases out of
            // clientControlSources.
            bool canvasDeclaresEvents = item.Canvases.Select(ClassDeclaresClientEvents)
                .ToArray()
                .Any(found => found);
            // A page is skipped, with no entry and no page record, only when no container on it
            // has client handlers, no ListBox class declares client events, and the page declares
            // no ListBoxName_EventName handler for any ListBox it owns.
            if (!item.Page.ControlsPreOrder()
                    .Where(control => control.Type == "ContainerControl")
                    .Any(ContainerHasClientHandlers) &&
                !canvasDeclaresEvents)
            {
                var owned = OwnedControls(item.Page.Controls).ToArray();
                if (!owned.Any(control =>
                    control.Type == "ListBox"
                    && ClientEvents(control.Type).Any(eventInfo =>
                        declaredMethods.Contains(control.Name + "_" + eventInfo.Name))))
                {
                    continue;
                }
            }
            // ListBoxes the page owns become generated properties, containers become generated
            // fields, and bindings give the ListBoxes inside containers their own page-level
            // fields.
            var ownedControls = OwnedControls(item.Page.Controls).ToArray();
            var containerBindings = ContainerClientBindings(item.Page.Controls).ToArray();
            string? projected = ProjectPage(
                page,
                ownedControls.Where(control => control.Type == "ListBox").ToArray(),
                errors,
                containerFields: ownedControls.Where(control => control.Type == "ContainerControl").ToArray(),
                aliases: containerBindings);
            // A null projection means ProjectPage has already added an error, so this page
            // contributes nothing further.
            if (projected is null)
                continue;
            // ProjectPage emits only the class, so the page's namespace, if it has one, is wrapped
            // around it here.
            if (page.Namespace.Length != 0)
                projected = $"Namespace {page.Namespace}\n{projected}\nEnd Namespace";
            // The same path keys the projected text in entries and the unprojected page code in
            // raw.
            string path = $"Sources/{sourceNames[page]}.objobasic";
            entries.Add((path, projected));
            raw[path] = page.Code;
            // The page record lists every ListBox found on the page, including those inside
            // containers; those take their binding's generated field name instead of their control
            // name.
            pages.Add(new WebCanvasClientPageEntry(
                item.Page.SourceId, sourceNames[page],
                item.Canvases.Select(control => new WebCanvasClientControlEntry(
                    control.Id,
                    containerBindings.FirstOrDefault(binding => binding.Control.Id == control.Id)?.FieldName
                        ?? control.Name,
                    control.Type)).ToArray()));
            // Each container class is projected with its own ListBoxes and nested container fields
            // but without aliases, and its handlers are recorded against the container's source
            // key.
            foreach (var container in item.Page.ControlsPreOrder().Where(
                         control => control.Type == "ContainerControl"))
            {
                // The class name is marked as seen before the definition lookup, so a container
                // class with no definition is also not looked up again on later pages.
                if (!includedContainers.Add(container.InstanceClass) ||
                    !containerSources.TryGetValue(container.InstanceClass, out var definition))
                    continue;
                var containerControls = OwnedControls(container.Slots.SelectMany(slot => slot.Controls)).ToArray();
                var containerListBoxes = containerControls
                    .Where(control => control.Type == "ListBox").ToArray();
                string? containerProjected = ProjectPage(
                    definition,
                    containerListBoxes,
                    errors,
                    containerFields: containerControls.Where(control => control.Type == "ContainerControl").ToArray());
                if (containerProjected is null)
                    continue;
                string containerPath = $"Sources/{sourceNames[definition]}.objobasic";
                entries.Add((containerPath, definition.Namespace.Length == 0
                    ? containerProjected
                    : $"Namespace {definition.Namespace}\n{containerProjected}\nEnd Namespace"));
                raw[containerPath] = definition.Code;
                var method = WebHandlerSource.DeclaredMethodNames(definition.Code);
                foreach (var control in containerListBoxes)
                    foreach (var eventInfo in ClientEvents(control.Type))
                        if (method.Contains(control.Name + "_" + eventInfo.Name))
                            eventSources.Add(new EventHandlerSourceInfo(
                                sourceNames[definition], control.Name + "_" + eventInfo.Name,
                                control.Name, eventInfo.Name,
                                control.InstanceClass ?? control.Type));
            }
            // Page handlers are recorded only for ListBoxes the page owns directly and are matched
            // by the ListBoxName_EventName convention; the instance class, when set, is recorded
            // as the control's type.
            foreach (var control in ownedControls.Where(control => control.Type == "ListBox")) foreach (var eventInfo in ClientEvents(control.Type))
            {
                string eventHandlerName = control.Name + "_" + eventInfo.Name;
                if (declaredMethods.Contains(eventHandlerName))
                    eventSources.Add(new EventHandlerSourceInfo(
                        sourceNames[page], eventHandlerName,
                        control.Name, eventInfo.Name, control.InstanceClass ?? control.Type));
            }
        }

        // Seeds the set of names client code may use with the ListBox client event names and every
        // identifier in the projected pages and containers.
        var clientNames = ClientEvents("ListBox")
            .Select(@event => @event.Name)
            .Concat(entries.SelectMany(source => IdentifierSet(source.Source)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool changed;
        // Repeats until no new name is added: each member of a client control class whose name is
        // already in the set contributes every identifier of its text. Names reached through
        // chains, such as A calling B calling C, are therefore all collected before the classes
        // are projected.
        do
        {
            changed = false;
            foreach (var source in clientControlSources)
                foreach (var member in parsedClasses[sourceNames[source]]?.Members
                    ?? new List<MemberInfo>())
                {
                    if (!clientNames.Contains(member.Name))
                        continue;
                    foreach (var name in IdentifierSet(MemberText(member)))
                        changed |= clientNames.Add(name);
                }
        } while (changed);
        // Starts a breadth-first search over source text: each queued text is scanned for helper
        // class and module names, and the text of each newly found helper is queued in turn.
        var queue = new Queue<string>(entries.Select(item => item.Source));
        var included = new HashSet<SourceFile>(ReferenceEqualityComparer.Instance);
        // Candidates are application-scope classes and modules that are not themselves ListBox
        // pages; shared and project sources both qualify when their scope is Application.
        var referenced = allSources.Where(source =>
            source.BuildScope == SourceBuildScope.Application
            && source.Kind is SourceKind.Class or SourceKind.Module
            && !canvasPages.Any(item =>
                item.Page.SourceId.ToString().Equals(source.Id, StringComparison.OrdinalIgnoreCase))).ToArray();
        while (queue.TryDequeue(out string? code))
        {
            HashSet<string> identifiers = IdentifierSet(code);
            foreach (var source in referenced)
            {
                // Matching compares the source's plain Name, not its key, with the identifiers,
                // and each helper is taken at most once.
                if (included.Contains(source) || !identifiers.Contains(source.Name))
                    continue;
                included.Add(source);
                // Client control classes are reduced to the members named in clientNames and get
                // no generated constructor, while any other helper is copied whole.
                string? projected = clientControlSources.Contains(source)
                    ? ProjectPage(
                        source,
                        Array.Empty<WebPageLayoutControlEntry>(),
                        errors,
                        true, clientNames)
                    : source.Code;
                if (projected is null)
                    continue;
                // The check parses the projected text, so shared members removed by projection
                // raise no error; the helper is still added to the entries after the check.
                RejectMutableSharedHelperState(source, errors, projected);
                if (source.Namespace.Length != 0)
                    projected = $"Namespace {source.Namespace}\n{projected}\nEnd Namespace";
                string path = $"Sources/{sourceNames[source]}.objobasic";
                entries.Add((path, projected));
                raw[path] = source.Code;
                queue.Enqueue(projected);
            }
        }

        return new PreparedCompilation(entries, raw, pages, eventSources, errors);
    }

    /// <summary>
    /// Produces a copy of a class source in which only the members reachable from client handlers
    /// keep their text, and every other line is left empty so that line numbers match the original.
    /// Handler and extra names seed a worklist, dependencies are found by identifier, and
    /// properties shared with server code are rejected. Unless projectControl is set, generated
    /// properties and a constructor replace the End Class line. Returns null after adding an error.
    /// </summary>
    private static string? ProjectPage(
        SourceFile source,
        IReadOnlyList<WebPageLayoutControlEntry> canvases,
        List<CompilationError> errors,
        bool projectControl = false,
        IReadOnlySet<string>? additionalMemberNames = null,
        IReadOnlyList<WebPageLayoutControlEntry>? containerFields = null,
        IReadOnlyList<ContainerClientBinding>? aliases = null)
    {
        // This is not preprocessing: each selected member is parsed as a complete
        // Telsaren declaration, inactive members are removed, and active line positions
        // are retained exactly for diagnostics and debugger source mapping.
        var parser = new SourceMemberParser();
        var parsed = parser.Parse(source.Code);
        // The parsed type must carry the source's own name, ignoring case; otherwise nothing is
        // projected.
        if (parsed is null || !parsed.TypeName.Equals(source.Name, StringComparison.OrdinalIgnoreCase))
        {
            errors.Add(new CompilationError("ListBox Client",
                $"Web page '{source.Name}' does not contain its expected class declaration.",
                source.Name, 1, 1));
            return null;
        }
        var members = parsed.Members.ToArray();
        // Constructors and destructors are left out of the client members but kept in members, so
        // a constructor that reads a client property still counts as server use below.
        var clientMembers = members.Where(member => member.Kind is not (MemberKind.Constructor or MemberKind.Destructor)).ToArray();
        // Grouping by name keeps overloads together, so one matching name includes every overload.
        var membersByName = clientMembers
            .GroupBy(member => member.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);
        // For control classes the handler names are the bare client event names; for pages and
        // containers they are ListBoxName_EventName for each given canvas.
        var clientHandlerNames = projectControl
            ? ClientEvents("ListBox").Select(@event => @event.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : canvases.SelectMany(canvas =>
                ClientEvents(canvas.Type).Select(@event => canvas.Name + "_" + @event.Name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var memberIdentifiers = new Dictionary<MemberInfo, HashSet<string>>(ReferenceEqualityComparer.Instance);
        HashSet<string> Identifiers(MemberInfo member)
        {
            if (!memberIdentifiers.TryGetValue(member, out var identifiers))
            {
                identifiers = IdentifierSet(MemberText(member));
                memberIdentifiers[member] = identifiers;
            }
            return identifiers;
        }
        var included = new HashSet<MemberInfo>(ReferenceEqualityComparer.Instance);
        var queue = new Queue<MemberInfo>();
        // Seed names that match no member are ignored; an Async method that matches is reported
        // and left out, so no AddHandler is generated for it.
        foreach (var name in clientHandlerNames.Concat(additionalMemberNames ?? new HashSet<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
            if (membersByName.TryGetValue(name, out var matches))
                foreach (var match in matches)
                {
                    // ListBox event dispatch is a synchronous browser/Wasm call and
                    // the browser instruction set has no Telsaren async suspension
                    // support. Only the server runtime owns Async coroutine frames;
                    // reject the invalid Web target before generating a browser image.
                    if (match is MethodMemberInfo { IsAsync: true })
                    {
                        // For page handlers the message names the event by the text after the last
                        // underscore, so Grid1_Pick gives Pick.
                        errors.Add(new CompilationError(
                            "ListBox Client",
                            $"Browser-local ListBox {(projectControl ? name : name[(name.LastIndexOf('_')+1)..])} handler '{name}' is synchronous and cannot be Async.",
                            source.Name, match.OpenerLine, 1));
                        continue;
                    }
                    if (included.Add(match))
                        queue.Enqueue(match);
                }
        // A client member is included whenever its name appears among the identifiers of an
        // included member, and it is scanned in turn; reachability is by name alone, so a member
        // that shares a name with a local identifier is also pulled in.
        while (queue.TryDequeue(out var current))
        {
            var identifiers = Identifiers(current);
            foreach (var dependency in clientMembers)
                if (!included.Contains(dependency) && identifiers.Contains(dependency.Name)) { included.Add(dependency); queue.Enqueue(dependency); }
        }
        // Every included property is checked against the members left out of the projection, other
        // than destructors and conventional client handlers. A match reports an error at that
        // member's opener line, and all conflicts are reported before null is returned.
        var stateMembers = included.Where(member => member.Kind is MemberKind.Property or MemberKind.ComputedProperty).ToArray();
        bool stateConflict = false;
        foreach (var stateMember in stateMembers)
        {
            var serverUse = members.FirstOrDefault(member =>
                !included.Contains(member) && member.Kind != MemberKind.Destructor &&
                !IsConventionalClientHandler(member, clientHandlerNames) &&
                Identifiers(member).Contains(stateMember.Name));
            if (serverUse is null)
                continue;
            stateConflict = true;
            errors.Add(new CompilationError(
                "ListBox Client",
                $"Page property '{stateMember.Name}' is referenced by both browser-local ListBox event code and server page code. Keep the property browser-client-only or move the shared state behind an explicit supported boundary.",
                source.Name, serverUse.OpenerLine, 1));
        }
        if (stateConflict)
            return null;
        // Output starts as one empty string per source line, so lines not copied below stay blank
        // and the kept lines keep their original positions.
        var lines = source.Code.ReplaceLineEndings("\n").Split('\n');
        var output = Enumerable.Repeat("", lines.Length).ToArray();
        // The class opener is found by exact text match; the class end is the last line that,
        // after leading spaces, starts with End Class.
        int classLine = Array.FindIndex(lines, line =>
            line.Equals(parsed.TypeDeclarationLine, StringComparison.Ordinal));
        int classEnd = Array.FindLastIndex(lines, line =>
            line.TrimStart().StartsWith("End Class", StringComparison.OrdinalIgnoreCase));
        if (classLine < 0 || classEnd <= classLine)
        {
            errors.Add(new CompilationError("ListBox Client",
                $"Web page '{source.Name}' has an incomplete class declaration.", source.Name, 1, 1));
            return null;
        }
        // A container class gets a bare Class line, which drops anything else written on its
        // declaration line; pages keep their line unchanged.
        output[classLine] = source.Kind == SourceKind.WebContainer
            ? "Class " + source.Name : lines[classLine];
        foreach (var member in included)
        {
            // Parser line numbers are 1-based. Copying starts at the member's description when it
            // has one, also takes the line before that start for a deprecated member, and runs
            // through the closer, bounded by the source length.
            int start = Math.Max(1, member.DescriptionStartLine > 0
                ? member.DescriptionStartLine : member.OpenerLine);
            if (member.IsDeprecated && start > 1) start--;
            for (int line = start; line <= member.CloserLine && line <= lines.Length; line++)
                output[line - 1] = lines[line - 1];
        }
        // Control classes need no generated members, so only the End Class line is restored.
        if (projectControl)
        {
            output[classEnd] = "End Class";
            return string.Join('\n', output);
        }
        // The generated declarations and the constructor all fill the End Class slot as one
        // multi-line entry, so every line before it keeps its original number.
        var constructor = new System.Text.StringBuilder();
        foreach (var canvas in canvases)
            constructor.AppendLine($"Property {canvas.Name} As {canvas.InstanceClass ?? canvas.Type}");
        constructor.AppendLine();
        // A container class gets a Name property, which the parent's generated constructor sets
        // after creating the container.
        if (source.Kind == SourceKind.WebContainer)
            constructor.AppendLine("Property Name As String");
        foreach (var container in containerFields ?? [])
            constructor.AppendLine($"Property {container.Name} As {container.InstanceClass}");
        foreach (var alias in aliases ?? [])
            constructor.AppendLine($"Property {alias.FieldName} As {alias.Control.InstanceClass ?? alias.Control.Type}");
        constructor.AppendLine("Constructor()");
        // Containers are created before aliases are assigned because each alias expression, such
        // as Outer.Inner.Items, reads through container fields.
        foreach (var container in containerFields ?? [])
        {
            constructor.AppendLine($"{container.Name} = New {container.InstanceClass}()");
            constructor.AppendLine($"{container.Name}.Name = \"{container.Name}\"");
        }
        foreach (var alias in aliases ?? [])
            constructor.AppendLine($"{alias.FieldName} = {alias.Expression}");
        foreach (var canvas in canvases)
        {
            constructor.AppendLine($"{canvas.Name} = New {canvas.InstanceClass ?? canvas.Type}()");
            constructor.AppendLine($"{canvas.Name}.Name = \"{canvas.Name}\"");
            foreach (var @event in ClientEvents(canvas.Type))
            {
                string handlerName = canvas.Name + "_" + @event.Name;
                // AddHandler is emitted only for handlers that survived projection, so a handler
                // rejected as Async, or one that does not exist, gets no wiring.
                if (included.Any(member => member.Name.Equals(handlerName, StringComparison.OrdinalIgnoreCase)))
                    constructor.AppendLine(
                        $"AddHandler {canvas.Name}.{@event.Name}, AddressOf {handlerName}");
            }
        }
        constructor.AppendLine("End Constructor");
        constructor.Append("End Class");
        output[classEnd] = constructor.ToString();
        return string.Join('\n', output);
    }

    /// <summary>
    /// Tokenizes text with the language lexer and keeps only the lexemes of tokens it classes as
    /// identifiers, compared case-insensitively.
    /// </summary>
    private static HashSet<string> IdentifierSet(string text)
        => new Lexer(text, "ListBox client projection").Tokenize()
            .Where(token => token.Type == TokenType.Identifier)
            .Select(token => token.Lexeme)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Member text for scanning is the opener, body and closer; description lines are not scanned.
    /// </summary>
    private static string MemberText(MemberInfo member)
        => $"{member.OpenerText}\n{member.Body}\n{member.CloserText}";

    /// <summary>
    /// A Sub, Function or Event named as a client handler is not counted as server use of a client
    /// property.
    /// </summary>
    private static bool IsConventionalClientHandler(MemberInfo member, IReadOnlySet<string> clientHandlerNames)
        => member.Kind is MemberKind.Sub or MemberKind.Function or MemberKind.Event &&
           clientHandlerNames.Contains(member.Name);

    /// <summary>
    /// Helper modules are shared by host and Wasm implementations. Mutable shared
    /// state cannot be compiled with stable per-application semantics for Web, so
    /// reject the helper instead of quietly compiling a browser-local copy.
    /// </summary>
    private static void RejectMutableSharedHelperState(
        SourceFile source, List<CompilationError> errors, string? projected = null)
    {
        // The projected text is parsed when one is given, so only members kept for the client are
        // checked; if parsing fails, nothing is reported.
        var parsed = new SourceMemberParser().Parse(projected ?? source.Code);
        if (parsed is null)
            return;
        bool module = parsed.TypeKeyword.Equals("Module", StringComparison.OrdinalIgnoreCase);
        foreach (var member in parsed.Members)
        {
            // Every member of a Module counts as shared; in a class, only members whose access
            // modifier contains the word Shared do.
            bool shared = module || member.AccessModifier.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Contains("Shared", StringComparer.OrdinalIgnoreCase);
            // Writable means a property not marked read-only or a computed property with a setter;
            // methods and constants never match.
            bool writable = member is PropertyMemberInfo { IsReadonly: false } or ComputedPropertyMemberInfo { HasSetter: true };
            if (shared && writable)
                errors.Add(new CompilationError("ListBox Client",
                    $"Helper '{source.Name}' declares mutable shared state '{member.Name}'. " +
                    "ListBox client helpers may use pure Shared methods, constants, and instance state; " +
                    "keep mutable browser-local state on the owning WebPage.",
                    source.Name, member.OpenerLine, 1));
        }
    }

    public sealed record Result(
        byte[]? Image,
        IReadOnlyList<CompilationError> Errors,
        IReadOnlyList<MultiFileCompiler.PragmaInfo> Pragmas,
        IReadOnlyList<WebCanvasClientPageEntry> Pages,
        int SourceCount,
        bool IncludesDebugInfo)
    {
        /// <summary>
        /// Success depends only on Errors, so a successful result can still have a null image when
        /// no page needed client code.
        /// </summary>
        public bool Success => Errors.Count == 0;
        /// <summary>
        /// The hash is not stored: it comes from verifying the image again on every access.
        /// </summary>
        public string? ContentHash => Image is null
            ? null
            : WebCanvasClientImage.Verify(Image, IncludesDebugInfo).Sha256;
    }

    /// <summary>
    /// Each path in Sources is also a key in RawSources, which pairs the projected file with its
    /// original code.
    /// </summary>
    internal sealed record PreparedCompilation(
        IReadOnlyList<(string Path, string Source)> Sources,
        IReadOnlyDictionary<string, string> RawSources,
        IReadOnlyList<WebCanvasClientPageEntry> Pages,
        IReadOnlyList<EventHandlerSourceInfo> EventHandlerSources,
        IReadOnlyList<CompilationError> Errors);
}
