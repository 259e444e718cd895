/*
 * Finds the project classes that a mobile layout may instantiate as custom controls, and checks
 * layout documents against them. CollectForProject merges shared and project Application sources
 * and passes them to Collect. Collect preprocesses the sources with the conditional compiler and
 * parses what survives. It keeps uniquely keyed class files and follows each class's base chain
 * until it reaches a built-in MobileLayoutControlType. Validate then requires every layout control
 * that names an instance class to match a collected definition with the same base type.
 */
using System.Text;
using Telsaren.Compiler;
using Telsaren.Mobile.Layout;
using Telsaren.StdLib;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

public static class MobileProjectControlCatalog
{
    public static IReadOnlyList<MobileProjectControlDefinition> CollectForProject(
        TelsarenProject project,
        IEnumerable<SourceFile> sharedSources,
        CompilationOptions? options = null)
    {
        var shared = sharedSources.Where(source => source.BuildScope == SourceBuildScope.Application).ToArray();
        // A null project adds no local sources, so only the shared Application sources are
        // scanned.
        var local = project?.Sources.Where(source => source.BuildScope == SourceBuildScope.Application).ToArray()
                    ?? Array.Empty<SourceFile>();

        var keys = TelsarenSolution.BuildSourceKeyMap(shared);
        var owners = TelsarenSolution.BuildSourceModuleAncestors(shared);
        // Local entries are written after the shared maps, so a source present in both takes its
        // key and ancestors from the project's map.
        foreach (var pair in TelsarenSolution.BuildSourceKeyMap(local))
            keys[pair.Key] = pair.Value;
        foreach (var pair in TelsarenSolution.BuildSourceModuleAncestors(local))
            owners[pair.Key] = pair.Value;

        return Collect(keys.Keys, keys, options, owners);
    }

    public static IReadOnlyList<MobileProjectControlDefinition> Collect(
        IEnumerable<SourceFile> sources,
        IReadOnlyDictionary<SourceFile, string>? sourceKeys = null,
        CompilationOptions? options = null,
        IReadOnlyDictionary<SourceFile, IReadOnlyList<SourceFile>>? moduleOwners = null)
    {
        var files = sources.Distinct().ToArray();
        var keys = sourceKeys ?? TelsarenSolution.BuildSourceKeyMap(files);
        var owners = moduleOwners ?? TelsarenSolution.BuildSourceModuleAncestors(files);
        // Without options, a debug build for the Web target on the local OS decides which
        // conditional blocks survive preprocessing.
        options ??= CompilationOptions.DebugBuild with
        {
            Target = CompilationTargetKind.Web,
            TargetOS = BuildTargetInfo.GetLocalTargetOS()
        };
        var processedSources = PreprocessSources(files, keys, owners, options);

        var parsed = new Dictionary<SourceFile, List<Statement>>();
        foreach (var source in files)
        {
            // A source is skipped if preprocessing dropped it, if its kind is not class, module,
            // interface or mobile page, or if lexing or parsing fails. A skipped source drops out
            // of every later lookup.
            if (!processedSources.TryGetValue(source, out var sourceCode) ||
                source.Kind is not SourceKind.Class and not SourceKind.Module and not SourceKind.Interface and not SourceKind.MobilePage)
                continue;
            var lexer = new Lexer(sourceCode, file: source.Name, compilationOptions: options);
            var parser = new Parser(lexer.Tokenize());
            var statements = parser.Parse();
            if (lexer.HasErrors || parser.HasErrors)
                continue;
            parsed[source] = statements;
        }

        // A class file is kept only if it holds exactly one class, named like the file (ignoring
        // case), and its key is not a standard mobile catalog type. Its key must also be unique:
        // two files both keyed 'App.Card' are both dropped.
        var classes = parsed
            .Where(pair => pair.Key.Kind == SourceKind.Class)
            .Select(pair => (
                pair.Key,
                Classes: pair.Value.OfType<ClassDeclaration>().Take(2).ToArray()))
            .Where(item => item.Classes.Length == 1 &&
                           item.Classes[0].Name.Lexeme.Equals(item.Key.Name, StringComparison.OrdinalIgnoreCase))
            .Select(item => (item.Key, Declaration: item.Classes[0]))
            .Where(item => item.Declaration is not null && !StdLibMetadata.MobileCatalog.ContainsType(keys[item.Key]))
            .GroupBy(item => keys[item.Key], StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.OrdinalIgnoreCase);

        // Module files that declare any non-public module; classes with such a module among their
        // ancestors are left out of the result.
        var hiddenModules = parsed
            .Where(pair => pair.Key.Kind == SourceKind.Module &&
                           pair.Value.OfType<ModuleDeclaration>().Any(module => module.Access != AccessModifier.Public))
            .Select(pair => pair.Key)
            .ToHashSet();

        // Imports from sources whose key has no dot are visible to every class when its base type
        // is resolved.
        var rootImports = parsed
            .Where(pair => !keys[pair.Key].Contains('.'))
            .SelectMany(pair => pair.Value.OfType<ImportStatement>())
            .ToArray();

        // Returns the base class as a kept class key, or as the bare name if no project class
        // matches; callers then try that bare name as a control type. Returns null when there is
        // no base class or when the imports make the match ambiguous.
        string? Reference(string name)
        {
            var metadata = classes[name].Declaration;
            if (metadata.SuperClass is not { } reference)
                return null;

            // A same-namespace class wins first: for 'App.Views.Card' with base 'Panel',
            // 'App.Views.Panel' is returned if it is kept.
            var separator = name.LastIndexOf('.');
            if (separator >= 0)
            {
                var namespacePath = name[..separator];
                var candidate = namespacePath + "." + reference.Lexeme;
                if (classes.ContainsKey(candidate))
                    return candidate;
            }

            var candidates = owners[classes[name].Key]
                .Where(parsed.ContainsKey)
                .SelectMany(owner => parsed[owner].OfType<ImportStatement>())
                .Concat(parsed[classes[name].Key].OfType<ImportStatement>())
                .Concat(rootImports)
                .SelectMany(import =>
                {
                    // An import whose last segment equals the base name may name the class itself,
                    // so importing 'App.Panel' tries both 'App.Panel' and 'App.Panel.Panel'.
                    var last = import.FullPath.Split('.').Last();
                    return last.Equals(reference.Lexeme, StringComparison.OrdinalIgnoreCase)
                        ? new[] { import.FullPath, import.FullPath + "." + reference.Lexeme }
                        : [import.FullPath + "." + reference.Lexeme];
                })
                .Where(classes.ContainsKey)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Two or more matches give null, one gives that key, and none gives the bare name,
            // e.g. 'Button'.
            return candidates.Length > 1 ? null : candidates.SingleOrDefault() ?? reference.Lexeme;
        }

        // Returns the chain's first non-project base as a defined control type. A generic class on
        // the chain, a missing or ambiguous base, or a cycle gives null.
        MobileLayoutControlType? ControlType(string name)
        {
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The visited set ends inheritance cycles such as A inheriting B and B inheriting A.
            while (visited.Add(name) && classes.TryGetValue(name, out var node))
            {
                if (node.Declaration.TypeParameters is { Count: > 0 })
                    return null;
                if (Reference(name) is not { } reference)
                    return null;
                if (classes.ContainsKey(reference))
                {
                    name = reference;
                    continue;
                }
                // IsDefined rejects numeric text such as '99', which TryParse accepts even though
                // it names no control type.
                return Enum.TryParse(reference, true, out MobileLayoutControlType type) &&
                       Enum.IsDefined(type)
                    ? type
                    : null;
            }
            return null;
        }

        // The nearest class on the chain that declares constructors decides. A chain that reaches
        // a built-in control type without any constructors counts as usable.
        bool Usable(string name)
        {
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (visited.Add(name) && classes.TryGetValue(name, out var node))
            {
                var constructors = node.Declaration.Members.OfType<ConstructorDeclaration>().ToArray();
                // The class needs a public constructor whose parameters are all optional or param
                // arrays; a private parameterless one alone fails.
                if (constructors.Length > 0)
                    return constructors.Any(constructor =>
                        constructor.Access == AccessModifier.Public &&
                        constructor.Parameters.All(parameter => parameter.IsOptional || parameter.IsParamArray));
                if (Reference(name) is not { } reference)
                    return false;
                name = reference;
            }
            return Enum.TryParse(name, true, out MobileLayoutControlType type) && Enum.IsDefined(type);
        }

        // Keeps public, concrete classes outside hidden modules that are constructible and resolve
        // to a control type, sorted by key ignoring case.
        return classes
            .Where(pair => pair.Value.Declaration is { IsAbstract: false, Access: AccessModifier.Public } &&
                           !owners[pair.Value.Key].Any(hiddenModules.Contains) &&
                           Usable(pair.Key))
            .Select(pair => (Name: pair.Key, Type: ControlType(pair.Key)))
            .Where(item => item.Type is not null)
            .Select(item => new MobileProjectControlDefinition(item.Name, item.Type!.Value))
            .OrderBy(item => item.ClassName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// Runs the shared conditional compiler once per top-level source, then copies
    /// every preprocessed fragment back to its original offset in its own file.
    private static Dictionary<SourceFile, string> PreprocessSources(
        SourceFile[] files,
        IReadOnlyDictionary<SourceFile, string> keys,
        IReadOnlyDictionary<SourceFile, IReadOnlyList<SourceFile>> owners,
        CompilationOptions options)
    {
        // These lists run in parallel: ordered[i] is one combined top-level text keyed by its
        // source, and parts[i] maps that text back to its fragments.
        var ordered = new List<(string Path, string Text)>();
        var parts = new List<List<SourcePart>>();
        var emitted = new HashSet<SourceFile>();

        // Appends a source, inserting a module's children before its last closing statement so
        // that they are preprocessed in the module's context.
        void Emit(SourceFile source, ref (StringBuilder Text, List<SourcePart> Parts) owner)
        {
            if (!emitted.Add(source))
                return;
            // The namespace header and footer are not recorded as parts, so they never reach the
            // restored text.
            var wrapped = TelsarenSolution.ShouldWrapInNamespace(source, source.Code);
            if (wrapped)
                owner.Text.Append($"Namespace {source.Namespace}\n");

            int close = source.Kind == SourceKind.Module
                ? TelsarenSolution.FindLastEndModule(source.Code)
                : -1;
            // For a 100-character module whose close starts at 80, characters 0–79 are copied here
            // and 80–99 after the children.
            Add(0, close < 0 ? source.Code.Length : close, ref owner);
            if (close >= 0)
            {
                // Children are sources whose first ancestor is this module, taken in name order;
                // the blank lines keep their edges off the parent's lines.
                foreach (var child in files
                    .Where(child => owners[child].FirstOrDefault() == source)
                    .OrderBy(child => child.Name, StringComparer.OrdinalIgnoreCase))
                {
                    owner.Text.AppendLine();
                    Emit(child, ref owner);
                    owner.Text.AppendLine();
                }
                Add(close, source.Code.Length - close, ref owner);
            }
            if (wrapped)
                owner.Text.Append("\nEnd Namespace\n");

            void Add(int offset, int length, ref (StringBuilder Text, List<SourcePart> Parts) target)
            {
                target.Parts.Add(new SourcePart(source, offset, target.Text.Length, length));
                target.Text.Append(source.Code.AsSpan(offset, length));
            }
        }

        // Only parentless sources start a combined text. A child whose parent is not in files is
        // never emitted, so it gets no result.
        foreach (var source in files
            .Where(source => source.ParentModule.Length == 0 && source.ParentModuleId.Length == 0)
            .OrderBy(source => source.Name, StringComparer.OrdinalIgnoreCase))
        {
            var owner = (new StringBuilder(), new List<SourcePart>());
            Emit(source, ref owner);
            ordered.Add((keys[source], owner.Item1.ToString()));
            parts.Add(owner.Item2);
        }

        var processedFiles = ConditionalCompilation.ProcessFiles(
            ordered,
            options,
            StdLibMetadata.MobileCatalog);
        var result = new Dictionary<SourceFile, string>();
        for (int i = 0; i < ordered.Count; i++)
        {
            // An error in one combined text drops every source inside it, nested children
            // included.
            if (processedFiles[i].Errors.Count > 0)
                continue;
            foreach (var group in parts[i].GroupBy(part => part.Source))
            {
                // Each fragment's processed span is written over the raw code at its raw offset.
                // This is correct only while preprocessing keeps every fragment's position and
                // length.
                var restored = group.Key.Code.ToCharArray();
                foreach (var part in group)
                    processedFiles[i].Source.AsSpan(part.Offset, part.Length)
                        .CopyTo(restored.AsSpan(part.RawOffset));
                result[group.Key] = new string(restored);
            }
        }
        return result;
    }

    /// <summary>
    /// Maps Length characters at Offset in a combined, preprocessed text back to RawOffset in
    /// Source's own code.
    /// </summary>
    private sealed record SourcePart(SourceFile Source, int RawOffset, int Offset, int Length);

    /// <summary>
    /// The first control that fails throws, and later controls are not checked.
    /// </summary>
    public static void Validate(
        MobileLayoutDocument document,
        IReadOnlyList<MobileProjectControlDefinition> classes)
    {
        foreach (var control in document.Controls.Values.Where(control => control.InstanceClass is not null))
        {
            var resolved = classes.FirstOrDefault(item =>
                item.ClassName.Equals(control.InstanceClass, StringComparison.OrdinalIgnoreCase));
            // Both a missing class and a class whose resolved control type differs from the
            // control's type fail.
            if (resolved is null || resolved.BaseType != control.Type)
                throw new MobileLayoutFormatException([
                    new MobileLayoutValidationError(
                        "mob.layout.invalid-document",
                        $"Control '{control.Name}' references unavailable or incompatible project class '{control.InstanceClass}'. " +
                        $"Use a public, concrete, non-generic {control.Type} subclass with a public constructor callable without arguments.",
                        control.Id)]);
            // Matching ignores case, so the stored name is rewritten to the collected key's
            // spelling.
            control.InstanceClass = resolved.ClassName;
        }
    }
}
