/*
 * Chooses the built-in API catalogue a project compiles against. For projects other than Worker,
 * Mobile or Web, it also exposes a Workers type with one read-only shared property per referenced
 * Worker project. GetReferencedWorkers resolves the project's worker ids and CreateIdentifier
 * turns each project name into a property name. Create applies the result through a wrapping
 * catalogue, and Register writes it into a type registry.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Text;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.StdLib;

namespace Telsaren.Studio.Services;

public static class WorkerProjectCatalog
{
    /// <summary>
    /// A shared wrapper with no workers, so a project that references none still sees an empty
    /// Workers type over the application catalogue.
    /// </summary>
    private static readonly IBuiltInApiCatalog ApplicationWithoutWorkers = new WorkerCatalogueApi(StdLibMetadata.ApplicationCatalog, []);

    public static IBuiltInApiCatalog Create(TelsarenSolution solution, TelsarenProject project)
    {
        ArgumentNullException.ThrowIfNull(solution);
        ArgumentNullException.ThrowIfNull(project);
        // Worker, Mobile and Web projects get their stock catalogues directly, with no Workers
        // overlay.
        if (project.Type == ProjectType.Worker) return StdLibMetadata.WorkerCatalog;
        if (project.Type == ProjectType.Mobile) return StdLibMetadata.MobileCatalog;
        if (project.Type == ProjectType.Web) return StdLibMetadata.WebCatalog;
        if (!CanReferenceWorkers(project)) return ApplicationWithoutWorkers;

        var workers = GetReferencedWorkers(solution, project).ToArray();
        if (workers.Length == 0)
            return ApplicationWithoutWorkers;

        return new WorkerCatalogueApi(StdLibMetadata.ApplicationCatalog, workers);
    }

    public static void Register(BuiltInTypeRegistry registry, TelsarenSolution solution, TelsarenProject project)
    {
        ArgumentNullException.ThrowIfNull(registry);
        // The Workers type is ensured before the early return, so even a Worker project gets an
        // empty Workers type.
        registry.EnsureType("Workers");
        if (!CanReferenceWorkers(project)) return;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var worker in GetReferencedWorkers(solution, project))
        {
            var name = CreateIdentifier(worker.Name);
            // Names that collapse to the same identifier, compared case-insensitively, keep only
            // the first project. For example, "my worker" and "My-Worker" both give "MyWorker".
            if (!seen.Add(name)) continue;
            registry.RegisterProperty("Workers", name, TypeSymbol.WorkerProject, true, true, $"The referenced {worker.Name} Worker project.");
        }
    }

    /// <summary>
    /// Yields lazily in the order of the project's WorkerProjectIds. Ids that are blank, repeated
    /// in any case, missing from the solution or pointing at a non-Worker project are skipped.
    /// </summary>
    public static IEnumerable<TelsarenProject> GetReferencedWorkers(TelsarenSolution solution, TelsarenProject project)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var projectId in project.BuildSettings.WorkerProjectIds)
        {
            if (string.IsNullOrWhiteSpace(projectId) || !seen.Add(projectId)) continue;
            var referenced = solution.Projects.FirstOrDefault(candidate => candidate.Id.Equals(projectId, StringComparison.OrdinalIgnoreCase));
            if (referenced?.Type == ProjectType.Worker) yield return referenced;
        }
    }

    private static bool CanReferenceWorkers(TelsarenProject project) => project.Type != ProjectType.Worker;

    /// <summary>
    /// Splits the name at each character that is not a letter, digit or non-spacing mark, then
    /// upper-cases the first character of each piece and keeps the rest as written. For example,
    /// "order sync-2" becomes "OrderSync2".
    /// </summary>
    public static string CreateIdentifier(string projectName)
    {
        var result = new StringBuilder();
        var word = new StringBuilder();

        void AppendWord()
        {
            if (word.Length == 0) return;
            var value = word.ToString();
            result.Append(char.ToUpper(value[0], CultureInfo.InvariantCulture));
            if (value.Length > 1) result.Append(value.AsSpan(1));
            word.Clear();
        }

        foreach (var character in projectName ?? "")
        {
            if (char.IsLetterOrDigit(character) || char.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
                word.Append(character);
            else
                AppendWord();
        }

        AppendWord();
        // A null name, or one with no letters or digits, falls back to "Worker".
        var identifier = result.Length == 0 ? "Worker" : result.ToString();
        // A name that starts with a digit, starts with a character the language's identifier rules
        // reject, or is a keyword gets a "Worker" prefix. For example, "2nd job" becomes
        // "Worker2ndJob".
        if (!TelsarenIdentifierNameRules.IsIdentifierStart(identifier[0]) || char.IsDigit(identifier[0]) || Lexer.IsKeyword(identifier))
            identifier = "Worker" + identifier;
        return identifier;
    }

    /// <summary>
    /// Overlays a Workers type onto a base catalogue. Queries naming Workers, in any case, are
    /// answered from the worker properties, and everything else is forwarded.
    /// </summary>
    private sealed class WorkerCatalogueApi : IBuiltInApiCatalog
    {
        private static readonly IReadOnlySet<string> NoInterfaces = FrozenSet<string>.Empty;
        private readonly IBuiltInApiCatalog _baseCatalog;
        private readonly IReadOnlyDictionary<string, MemberDescriptor> _membersByName;
        private readonly IReadOnlyList<MemberDescriptor> _members;

        public WorkerCatalogueApi(IBuiltInApiCatalog baseCatalog, IEnumerable<TelsarenProject> workers)
        {
            _baseCatalog = baseCatalog;
            var members = new Dictionary<string, MemberDescriptor>(StringComparer.OrdinalIgnoreCase);
            foreach (var worker in workers)
            {
                var name = CreateIdentifier(worker.Name);
                // TryAdd keeps the first worker when two names give the same identifier.
                members.TryAdd(name, new MemberDescriptor
                {
                    Name = name,
                    Kind = MemberDescriptorKind.Property,
                    Type = TypeSymbol.WorkerProject,
                    IsReadonly = true,
                    IsShared = true,
                    Description = $"The referenced {worker.Name} Worker project.",
                });
            }
            _membersByName = members;
            // The values are copied into a read-only array, so GetMembers hands out the same list
            // on every call.
            _members = Array.AsReadOnly(_membersByName.Values.ToArray());
        }

        public bool ContainsGlobalFunction(string functionName) => _baseCatalog.ContainsGlobalFunction(functionName);
        public IReadOnlyList<MemberDescriptor> GetGlobalFunctionOverloads(string functionName) => _baseCatalog.GetGlobalFunctionOverloads(functionName);
        public MemberDescriptor? GetGlobalFunction(string functionName) => _baseCatalog.GetGlobalFunction(functionName);
        public IEnumerable<string> GetRegisteredGlobalFunctionNames() => _baseCatalog.GetRegisteredGlobalFunctionNames();
        public IReadOnlyList<MemberDescriptor> GetEvents(TypeSymbol type) => _baseCatalog.GetEvents(type);
        public IReadOnlyList<MemberDescriptor> GetMembers(string typeName) => IsWorkers(typeName) ? _members : _baseCatalog.GetMembers(typeName);
        public MemberDescriptor? GetMember(string typeName, string memberName, bool preferShared = false) => IsWorkers(typeName) ? _membersByName.GetValueOrDefault(memberName) : _baseCatalog.GetMember(typeName, memberName, preferShared);
        public IReadOnlyList<MemberDescriptor> GetMemberOverloads(string typeName, string memberName) => IsWorkers(typeName) ? (_membersByName.TryGetValue(memberName, out var member) ? [member] : Array.Empty<MemberDescriptor>()) : _baseCatalog.GetMemberOverloads(typeName, memberName);
        /// <summary>
        /// Worker properties come first, so they shadow base members with the same name. A group
        /// whose first entry is a method keeps all its entries as overloads; any other group keeps
        /// only its first entry.
        /// </summary>
        public IReadOnlyList<MemberDescriptor> GetAllMembers(TypeSymbol type) => IsWorkers(type.Name) ? [.. _members.Concat(_baseCatalog.GetAllMembers(type)).GroupBy(member => member.Name, StringComparer.OrdinalIgnoreCase).SelectMany(group => group.First().Kind == MemberDescriptorKind.Method ? group : group.Take(1))] : _baseCatalog.GetAllMembers(type);
        public bool ContainsType(string typeName) => IsWorkers(typeName) || _baseCatalog.ContainsType(typeName);
        public bool HasType(string typeName) => IsWorkers(typeName) || _baseCatalog.HasType(typeName);
        public bool CanConstructType(string typeName) => _baseCatalog.CanConstructType(typeName);
        public bool CanInheritType(string typeName) => _baseCatalog.CanInheritType(typeName);
        /// <summary>
        /// Workers reports Object as its base, has no deprecation and no interfaces, while
        /// construct and inherit checks are left to the base catalogue.
        /// </summary>
        public string? GetTypeBaseName(string typeName) => IsWorkers(typeName) ? "Object" : _baseCatalog.GetTypeBaseName(typeName);
        public DeprecationInfo? GetTypeDeprecation(string typeName) => IsWorkers(typeName) ? null : _baseCatalog.GetTypeDeprecation(typeName);
        /// <summary>
        /// Workers is listed first, and any base entry with that name in any case is dropped, so it
        /// appears only once.
        /// </summary>
        public IEnumerable<string> GetRegisteredTypeNames() { yield return "Workers"; foreach (var name in _baseCatalog.GetRegisteredTypeNames()) if (!IsWorkers(name)) yield return name; }
        public IReadOnlySet<string> GetInterfaces(string typeName) => IsWorkers(typeName) ? NoInterfaces : _baseCatalog.GetInterfaces(typeName);
        private static bool IsWorkers(string typeName) => typeName.Equals("Workers", StringComparison.OrdinalIgnoreCase);
    }
}
