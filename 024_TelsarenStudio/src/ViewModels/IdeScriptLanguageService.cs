using Telsaren.Compiler;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.IdeScripts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Breakpoints (line → condition, null when unconditional), watches and watchpoints of one IDE
/// Script tab; the main window persists them with the script.
/// </summary>
internal sealed class IdeScriptDebuggerState
{
	public Dictionary<int, string?> Breakpoints { get; } = new();
	public bool BreakOnException { get; set; }
	public List<Telsaren.DebugProtocol.WatchExpressionSpec> Watches { get; } = new();
	public List<Telsaren.DebugProtocol.WatchpointSpec> Watchpoints { get; } = new();
}

/// <summary>
/// One published live compilation of an IDE Script: the generation it answers and its
/// lexer, parser and type-checker diagnostics.
/// </summary>
internal sealed record IdeScriptCompilationSnapshot(
	long Generation,
	TypeCheckResult TypeCheckResult,
	IReadOnlyList<CompilationError> Diagnostics);

/// <summary>
/// Live compilation of an IDE Script against the Studio Scripting catalogue. Each text change
/// queues a compilation; only the newest queued text is compiled, and its result is published
/// through <see cref="CompilationUpdated"/> on the thread that created the service.
/// </summary>
internal sealed class IdeScriptLanguageService : IDisposable
{
	private readonly object _gate = new();
	private readonly SynchronizationContext? _context = SynchronizationContext.Current;
	private Task _pending = Task.CompletedTask;
	private long _requestedGeneration;
	private long _publishedGeneration;
	private TypeCheckResult _latestTypeCheckResult = new();
	private bool _disposed;

	public IdeScriptLanguageService(IBuiltInApiCatalog? catalog = null)
	{
		Catalog = catalog ?? StudioScriptCatalogFactory.Catalog;
		CompletionProvider = new CompletionProvider(Catalog);
	}

	public event Action<IdeScriptCompilationSnapshot>? CompilationUpdated;

	public IBuiltInApiCatalog Catalog { get; }

	public CompletionProvider CompletionProvider { get; }

	public HoverInfoProvider HoverInfoProvider { get; } = new();

	public GoToDefinitionProvider GoToDefinitionProvider { get; } = new();

	public TypeCheckResult LatestTypeCheckResult => Volatile.Read(ref _latestTypeCheckResult);

	public long LatestPublishedGeneration => Interlocked.Read(ref _publishedGeneration);

	/// <summary>Queues a compilation of the text and returns the generation that will answer it.</summary>
	public long NotifySourceChanged(string sourceName, string text)
	{
		var generation = Interlocked.Increment(ref _requestedGeneration);
		lock (_gate)
		{
			_pending = _pending.ContinueWith(
				_ => CompileIfLatest(generation, sourceName, text),
				CancellationToken.None,
				TaskContinuationOptions.None,
				TaskScheduler.Default);
		}
		return generation;
	}

	public Task WaitForPendingCompilationAsync()
	{
		lock (_gate)
			return _pending;
	}

	public void Dispose()
	{
		_disposed = true;
		CompilationUpdated = null;
	}

	private void CompileIfLatest(long generation, string sourceName, string text)
	{
		// A newer text is already queued behind this one, so this result would be stale at once.
		if (_disposed || generation != Interlocked.Read(ref _requestedGeneration))
			return;

		var snapshot = Compile(generation, sourceName, text, Catalog);
		Volatile.Write(ref _latestTypeCheckResult, snapshot.TypeCheckResult);
		Interlocked.Exchange(ref _publishedGeneration, generation);
		if (_context is null)
			Publish(snapshot);
		else
			_context.Post(_ => Publish(snapshot), null);
	}

	private void Publish(IdeScriptCompilationSnapshot snapshot)
	{
		if (!_disposed)
			CompilationUpdated?.Invoke(snapshot);
	}

	/// <summary>
	/// Phases run in order and stop at the first with errors; type-checker warnings are kept with
	/// its errors.
	/// </summary>
	internal static IdeScriptCompilationSnapshot Compile(long generation, string sourceName, string text, IBuiltInApiCatalog catalog)
	{
		var diagnostics = new List<CompilationError>();
		var lexer = new Lexer(text, sourceName, builtInApiCatalog: catalog);
		var tokens = lexer.Tokenize();
		if (lexer.HasErrors)
		{
			diagnostics.AddRange(lexer.Errors.Select(error => ToCompilationError("Compile Error", DiagnosticSeverity.Error, error)));
			return new IdeScriptCompilationSnapshot(generation, new TypeCheckResult(), diagnostics);
		}

		var parser = new Parser(tokens);
		var statements = parser.Parse();
		if (parser.HasErrors)
		{
			diagnostics.AddRange(parser.Errors.Select(error => ToCompilationError("Compile Error", DiagnosticSeverity.Error, error)));
			return new IdeScriptCompilationSnapshot(generation, new TypeCheckResult(), diagnostics);
		}

		var result = new TypeChecker(catalog).Check(statements);
		diagnostics.AddRange(result.Errors.Select(error => ToCompilationError("Type Error", DiagnosticSeverity.Error, error)));
		diagnostics.AddRange(result.Warnings.Select(warning => ToCompilationError("Warning", DiagnosticSeverity.Warning, warning)));
		return new IdeScriptCompilationSnapshot(generation, result, diagnostics);
	}

	private static CompilationError ToCompilationError(string phase, DiagnosticSeverity severity, IStructuredDiagnostic diagnostic)
	{
		var start = diagnostic.Span.Start;
		return new CompilationError(phase, diagnostic.Message, start.File, start.Line, start.Column)
		{
			Code = diagnostic.Code,
			Span = diagnostic.Span,
			Severity = severity,
			Fixes = diagnostic.Fixes,
			RelatedSpans = diagnostic.RelatedSpans,
			Length = Math.Max(0, diagnostic.Span.EndOffset - diagnostic.Span.StartOffset),
		};
	}
}
