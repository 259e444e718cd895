/*
 * Pairs an identifier with a source's authored state before and after a rename, plus its edits.
 */
using System.Collections.Immutable;
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal sealed record RenameSourceCandidate(string Id, SourceAuthoredState Before, SourceAuthoredState After,
    ImmutableArray<DiagnosticSourceEdit> Edits);
