/*
 * Checks an AI-proposed Telsaren test class by compiling a copy of the whole solution with the
 * proposal in place. TestClassApplicationContextBuilder records, for one conversation, the
 * solution, project, source, destination test-class name, any existing test class and the solution
 * revision. AiTestClassValidator.Prepare rejects the proposal if any of these no longer match,
 * performs the cheap checks, and builds the cloned solution with the new code. It then returns a
 * delegate that does the slow compile and test discovery. Every outcome comes back as an
 * AiTestClassValidation with readable messages, and only clones are edited here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Telsaren.Studio.Models;
using Telsaren.Testing;

namespace Telsaren.Studio.Services;

/// <summary>
/// Outcome of applying a proposal; RetrySafe is true unless the caller passes otherwise.
/// </summary>
public sealed record AiTestClassApplicationResult(bool Succeeded, string Code, string Message, bool RetrySafe = true);

/// <summary>Binds an AI test-generation conversation to its one compile/test run.</summary>
public sealed class TestClassApplicationContextBuilder
{
    /// <summary>
    /// Checks that the source is in the project and is a kind this tool handles, then derives the
    /// destination. For an application Class named Invoice, the preferred name is InvoiceTests. The
    /// existing test is then the first Test-scoped Class in the project with that name, ignoring
    /// case, or none. For a Test-scoped Class, the source itself is both the name and the
    /// destination.
    /// </summary>
    public TestClassApplicationContext Build(TelsarenSolution solution, TelsarenProject project, SourceFile source)
    {
        ArgumentNullException.ThrowIfNull(solution);
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(source);
        if (!project.Sources.Contains(source)) throw new ArgumentException("The selected source does not belong to the project.", nameof(source));
        // An application source must be a Class or Module, and a Test-scoped source must be a
        // Class, since that class is the one being rewritten.
        if (source.BuildScope == SourceBuildScope.Application && source.Kind is not (SourceKind.Class or SourceKind.Module)) throw new ArgumentException("Tests can only be created for an application Class or Module.", nameof(source));
        if (source.BuildScope == SourceBuildScope.Test && source.Kind != SourceKind.Class) throw new ArgumentException("Only a Test-scoped Class can be updated through this tool.", nameof(source));

        var preferredName = source.BuildScope == SourceBuildScope.Test ? source.Name : source.Name + "Tests";
        SourceFile? existingTest = source.BuildScope == SourceBuildScope.Test
            ? source
            : project.Sources.FirstOrDefault(candidate => candidate.BuildScope == SourceBuildScope.Test && candidate.Kind == SourceKind.Class && candidate.Name.Equals(preferredName, StringComparison.OrdinalIgnoreCase));
        // The solution revision is captured so Prepare can refuse the proposal if the solution was
        // edited after this context was built.
        return new(solution.Id, project.Id, source.Id, source.Name, preferredName, existingTest?.Id, solution.SolutionRevision);
    }
}

/// <summary>
/// Validates an AI-generated test class against a clone of the current project and
/// compiles the complete Studio project so references and inherited members are real.
/// </summary>
public sealed class AiTestClassValidator
{
    /// <summary>
    /// Anchored ASCII identifier: a letter or underscore, then letters, digits or underscores, so
    /// "3Tests" or "My-Tests" fail.
    /// </summary>
    private static readonly Regex ValidName = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);
    private readonly TestCompilationService _compiler = new();

    /// <summary>
    /// Runs both phases on the calling thread with the given token.
    /// </summary>
    public AiTestClassValidation Validate(TelsarenSolution currentSolution, TelsarenProject currentProject,
        TestClassApplicationContext context, AiTestClassProposal proposal, CancellationToken cancellationToken = default)
        => Prepare(currentSolution, currentProject, context, proposal)(cancellationToken);

    /// <summary>Runs synchronous cloning and parser validation; let one worker task call the returned delegate.</summary>
    internal Func<CancellationToken, AiTestClassValidation> Prepare(TelsarenSolution currentSolution, TelsarenProject currentProject,
        TestClassApplicationContext context, AiTestClassProposal proposal)
    {
        // Each early check returns a delegate that ignores the token and yields the failure, so
        // callers handle a rejection and a compile result the same way. A differing revision means
        // the context is stale.
        if (context.SolutionId != currentSolution.Id || context.ProjectId != currentProject.Id ||
            context.SolutionRevision != currentSolution.SolutionRevision)
            return _ => Failed("The solution changed while the test class was being checked. Read the current source and call ApplyTestClass again.");
        if (!ValidName.IsMatch(proposal.DestinationSourceName))
            return _ => Failed("The destination test-class name is not a valid Telsaren identifier.");
        if (!Guid.TryParse(proposal.DestinationSourceId, out var destinationSourceId))
            return _ => Failed("The destination test-class ID is invalid.");
        // The limit counts characters: a 1,000,001-character proposal is refused before any
        // parsing.
        if (string.IsNullOrWhiteSpace(proposal.ProposedCode) || proposal.ProposedCode.Length > 1_000_000)
            return _ => Failed("sourceCode is empty or exceeds Studio's source-size limit.");
        // If the context resolved an existing test class, the proposal must update exactly that
        // ID, ignoring case, and must not claim to be new. If the context resolved none, the
        // proposal must create one.
        if (context.ExistingDestinationSourceId is { } existingId)
        {
            if (proposal.IsNewSource || !proposal.DestinationSourceId.Equals(existingId, StringComparison.OrdinalIgnoreCase))
                return _ => Failed("The request targets a different Test-scoped class from the resolved destination.");
        }
        else if (!proposal.IsNewSource)
        {
            return _ => Failed("The request must create a new Test-scoped class.");
        }
        // Parsing checks only the outer shape. A null result, a type other than Class, or a name
        // other than the destination fails; member bodies are left to the compiler.
        var parsed = new SourceMemberParser().Parse(proposal.ProposedCode);
        if (parsed is null || !parsed.TypeKeyword.Equals("Class", StringComparison.OrdinalIgnoreCase) ||
            !parsed.TypeName.Equals(proposal.DestinationSourceName, StringComparison.OrdinalIgnoreCase))
            return _ => Failed($"sourceCode must be the complete Telsaren Class '{proposal.DestinationSourceName}', including its Class and End Class lines.");

        // Looked up in the live project only to check for clashes; the object found here is not
        // edited.
        var existing = currentProject.Sources.FirstOrDefault(source => source.Id == proposal.DestinationSourceId);
        if (proposal.IsNewSource)
        {
            // A new class may reuse neither the proposed ID nor, ignoring case, the name of any
            // source already in the project.
            if (existing is not null || currentProject.Sources.Any(source =>
                    source.Name.Equals(proposal.DestinationSourceName, StringComparison.OrdinalIgnoreCase)))
                return _ => Failed("The destination test-class name collides with an existing source.");
        }
        else if (existing is null || existing.BuildScope != SourceBuildScope.Test || existing.Kind != SourceKind.Class)
        {
            return _ => Failed("ApplyTestClass may only update an existing Test-scoped Class.");
        }
        else if (!existing.Name.Equals(proposal.DestinationSourceName, StringComparison.OrdinalIgnoreCase))
        {
            return _ => Failed("ApplyTestClass cannot rename its destination Test-scoped class.");
        }

        // From here on only the clones are touched, so the live solution stays as it was whatever
        // the compile reports.
        var (solution, project) = CloneForValidation(currentSolution, currentProject);
        // Re-resolves the destination inside the cloned project, because writing to the instance
        // found earlier would change the live source.
        existing = project.Sources.FirstOrDefault(source => source.Id == proposal.DestinationSourceId);
        if (existing is null)
        {
            // A new class is added only to the clone, as a Test-scoped Class marked dirty.
            existing = new SourceFile
            {
                Id = proposal.DestinationSourceId,
                Name = proposal.DestinationSourceName,
                Kind = SourceKind.Class,
                BuildScope = SourceBuildScope.Test,
                Code = proposal.ProposedCode,
                IsDirty = true
            };
            project.Sources.Add(existing);
        }
        else
        {
            existing.Code = proposal.ProposedCode;
        }
        // The delegate captures the prepared clones; per Prepare's summary, one worker task should
        // call it.
        return cancellationToken => CompilePrepared(solution, project, proposal, cancellationToken);
    }

    private AiTestClassValidation CompilePrepared(TelsarenSolution solution, TelsarenProject project,
        AiTestClassProposal proposal, CancellationToken cancellationToken)
    {
        // Compiles the whole cloned solution, so calls into application classes and inherited
        // members are checked against real code.
        var snapshot = _compiler.Compile(solution, project, cancellationToken);
        // Any compiler error ends validation, even one from another file. The formatted
        // diagnostics then replace the single generic message.
        if (snapshot.Errors.Count > 0)
            return new(false, FormatCompilerDiagnostics(snapshot.Errors, proposal), null, Array.Empty<TestDescriptor>());
        if (snapshot.Manifest is null)
            return Failed("The test class compiled, but Studio could not build the test list. Read the current source and call ApplyTestClass again.");

        // Only tests whose SourceId is the destination count, so tests elsewhere in the project
        // cannot satisfy the check.
        var tests = snapshot.Manifest.Tests.Where(test => test.SourceId == proposal.DestinationSourceId).ToArray();
        if (tests.Length == 0)
            return Failed("The code compiles but contains no discoverable tests. A test must be a public instance Sub whose name begins with Test and which takes no parameters.");
        return new(true, Array.Empty<string>(), snapshot.Manifest, tests);
    }

    /// <summary>
    /// Appends the shared note that nothing changed, plus the retry instruction, to the given
    /// message.
    /// </summary>
    private static AiTestClassValidation Failed(string message)
        => new(false, [message + " The project was not changed. Correct sourceCode and call ApplyTestClass again."],
            null, Array.Empty<TestDescriptor>());

    /// <summary>
    /// Builds a header with the total error count, then at most five numbered entries. Each entry
    /// covers one distinct message (trimmed, ignoring case) and carries its location, repeat count,
    /// an optional hint and the offending source line.
    /// </summary>
    private static IReadOnlyList<string> FormatCompilerDiagnostics(IReadOnlyList<CompilationError> errors, AiTestClassProposal proposal)
    {
        var lines = new List<string>
        {
            $"The proposed test class is not valid Telsaren ({errors.Count} compiler " +
            $"{(errors.Count == 1 ? "error" : "errors")}). The project was not changed. " +
            "Correct sourceCode and call ApplyTestClass again. Start with the first item; later errors may be consequences of it."
        };
        string[] sourceLines = proposal.ProposedCode.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var groups = errors.GroupBy(error => error.Message.Trim(), StringComparer.OrdinalIgnoreCase).Take(5).ToArray();
        for (int i = 0; i < groups.Length; i++)
        {
            var group = groups[i];
            var first = group.First();
            var location = first.HasLocation ? $"{first.File}, line {first.Line}, column {first.Column}: " : "";
            // A message reported 3 times reads " (also reported 2 more times)"; one reported twice
            // drops the "s".
            var repeated = group.Count() > 1 ? $" (also reported {group.Count() - 1} more time{(group.Count() == 2 ? "" : "s")})" : "";
            var hint = ExplainCompilerMessage(first.Message);
            lines.Add($"{i + 1}. {location}{first.Message.Trim()}{repeated}" + (hint is null ? "" : " — " + hint));
            // The source line is echoed only if its number is in range and the error names no
            // file, or a file whose name without extension matches the destination. This keeps
            // text from another file from being quoted as this one's.
            if (first.Line > 0 && first.Line <= sourceLines.Length &&
                (string.IsNullOrWhiteSpace(first.File) || Path.GetFileNameWithoutExtension(first.File)
                    .Equals(proposal.DestinationSourceName, StringComparison.OrdinalIgnoreCase)))
            {
                var text = sourceLines[first.Line - 1].Trim();
                if (text.Length > 0) lines.Add("   Source: " + text);
            }
        }
        // Counts every error inside the shown groups. For example, 12 errors in 7 distinct
        // messages, whose first five groups hold 9 errors, yield "3 additional compiler errors
        // were condensed."
        int shown = groups.Sum(group => group.Count());
        if (shown < errors.Count)
            lines.Add($"{errors.Count - shown} additional compiler " +
                $"{(errors.Count - shown == 1 ? "error was" : "errors were")} condensed.");
        return lines;
    }

    /// <summary>
    /// Adds a plain-language hint for a few known parser messages by substring match, ignoring
    /// case. The first match wins, and any other message gets no hint.
    /// </summary>
    private static string? ExplainCompilerMessage(string message)
    {
        if (message.Contains("Expected class member declaration", StringComparison.OrdinalIgnoreCase))
            return "Only declarations such as a Sub, Function, property, or field may appear directly inside a class.";
        if (message.Contains("Expected end of line", StringComparison.OrdinalIgnoreCase))
            return "Telsaren expects one declaration or statement per line; check for inline or unsupported syntax.";
        if (message.Contains("Unexpected token 'Sub'", StringComparison.OrdinalIgnoreCase))
            return "Check this method declaration and the preceding line for a missing line break or End Sub.";
        if (message.Contains("Expected 'Sub' after 'End'", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Expected 'End Sub'", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Expected 'End Class'", StringComparison.OrdinalIgnoreCase))
            return "An earlier method or class declaration is malformed or has not been closed.";
        return null;
    }

    /// <summary>
    /// Copies the shared code and every project, with their sources, into a new solution that keeps
    /// the original IDs. It then returns the copy of the selected project; First throws if that
    /// project is not in the solution.
    /// </summary>
    private static (TelsarenSolution Solution, TelsarenProject Project) CloneForValidation(TelsarenSolution current, TelsarenProject selected)
    {
        var solution = new TelsarenSolution { Id = current.Id, Name = current.Name };
        foreach (var source in current.SharedCode) solution.SharedCode.Add(CloneSource(source));
        foreach (var project in current.Projects)
        {
            var clone = new TelsarenProject { Id = project.Id, Name = project.Name, Type = project.Type };
            foreach (var source in project.Sources) clone.Sources.Add(CloneSource(source));
            solution.Projects.Add(clone);
        }
        return (solution, solution.Projects.First(project => project.Id == selected.Id));
    }

    /// <summary>
    /// Creates a fresh SourceFile with the listed properties copied, so assigning Code on the clone
    /// does not reach the original object.
    /// </summary>
    private static SourceFile CloneSource(SourceFile source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        Kind = source.Kind,
        BuildScope = source.BuildScope,
        Namespace = source.Namespace,
        Folder = source.Folder,
        ParentModule = source.ParentModule,
        ParentModuleId = source.ParentModuleId,
        Code = source.Code,
        Layout = source.Layout,
        AvailableInDesigner = source.AvailableInDesigner
    };
}
