/*
 * Exposes a MarkdownSection script class whose constructor and AddCopyAction keep each instance's
 * markdown and optional copy text in a side table keyed by the instance, plus a MarkdownCopyResult
 * enum class. Snapshot later turns a script array of sections into value copies, which JoinSource
 * merges into one markdown source.
 */
using System.Linq;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

internal readonly record struct MarkdownSectionSnapshot(string Markdown, string? CopyText = null);

internal static class MarkdownSectionMethods
{
    internal static void Register(VM.VM vm)
    {
        vm.RegisterBuiltInClass(new TelsarenClass("MarkdownSection"));
        vm.RegisterNativeMethod("MarkdownSection", "Constructor", 1,
            static (_, args) =>
            {
                if (args[1].AsString is not { } markdown)
                {
                    throw InvalidArgument("MarkdownSection.Constructor requires a String.");
                }

                // AddOrUpdate replaces any earlier entry, so running the constructor again on the
                // same instance discards copy text added before.
                Sections.AddOrUpdate(args[0].AsObject, new Section(markdown));
                return Value.NothingValue;
            });

        vm.RegisterNativeMethod("MarkdownSection", "AddCopyAction", 1,
            static (_, args) =>
            {
                string copyText = RequireString(
                    args[1],
                    "MarkdownSection::AddCopyAction requires a String");
                if (!Sections.TryGetValue(args[0].AsObject, out Section? section))
                {
                    throw InvalidArgument("MarkdownSection::AddCopyAction requires a MarkdownSection.");
                }

                // The snapshot is a struct, so arrays already returned by Snapshot keep their old
                // copies and do not see this copy text.
                section.Snapshot = section.Snapshot with { CopyText = copyText };
                return Value.NothingValue;
            });

        vm.RegisterBuiltInClass(new TelsarenClass("MarkdownCopyResult") { IsAbstract = true, IsEnum = true });
        // Each enum member becomes a shared property returning its integer value, so scripts see
        // results as Int values.
        foreach (MarkdownCopyResult result in Enum.GetValues<MarkdownCopyResult>())
        {
            vm.RegisterNativeSharedProperty(
                "MarkdownCopyResult",
                result.ToString(),
                (_, _) => Value.Int((int)result));
        }
    }

    internal static MarkdownSectionSnapshot[] Snapshot(Value value)
    {
        if (!value.IsArray)
        {
            throw InvalidArgument("MarkdownViewer.SetSections requires an array of MarkdownSection values.");
        }

        TelsarenArray array = value.AsArray;
        MarkdownSectionSnapshot[] snapshots = new MarkdownSectionSnapshot[array.Count];
        for (int i = 0; i < snapshots.Length; i++)
        {
            Value item = array[i];
            // Any non-object element, or an object never passed through the MarkdownSection
            // constructor, fails the whole call rather than being skipped.
            if (!item.IsObject || !Sections.TryGetValue(item.AsObject, out Section section))
            {
                throw InvalidArgument("MarkdownViewer.SetSections requires a MarkdownSection at every index.");
            }

            snapshots[i] = section.Snapshot;
        }

        return snapshots;
    }

    /// <summary>
    /// Sections are separated by one blank line, e.g. "# A" and "b" give "# A\n\nb"; copy text is
    /// not included.
    /// </summary>
    internal static string JoinSource(IEnumerable<MarkdownSectionSnapshot> sections) =>
        string.Join("\n\n", sections.Select(static section => section.Markdown));

    private static string RequireString(Value value, string message)
    {
        if (!value.IsString)
        {
            throw InvalidArgument(message);
        }

        return value.AsString;
    }

    private static RuntimeError InvalidArgument(string message) =>
        new(message, SourceLocation.None, ErrorCategory.TypeMismatch);

    /// <summary>
    /// A weak table lets an entry go once its script instance is collected, so sections need no
    /// explicit cleanup.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TelsarenInstance, Section>
        Sections = [];

    private sealed class Section(string markdown)
    {
        public MarkdownSectionSnapshot Snapshot = new(markdown);
    }
}
