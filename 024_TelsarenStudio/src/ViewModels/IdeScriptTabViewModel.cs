/*
 * Backs one script editor tab. It wraps an IdeScriptDocument and hands its text to the language
 * service for background compilation on every edit, save, rename or ownership change. It merges
 * the live compiler diagnostics with diagnostics supplied after execution into one sorted,
 * de-duplicated observable list. The Run, Debug and Stop commands only call delegates the host
 * assigns, and the host pushes their enabled state in through SetExecutionState. Edits also remap
 * breakpoint lines in the debugger state. Dispose unhooks every handler and disposes both the
 * language service and the document, including ones passed to the constructor.
 */
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.IdeScripts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.Studio.ViewModels;

public sealed class IdeScriptTabViewModel : ObservableObject, IDisposable
{
	/// <summary>
	/// Matches a declaration at the start of a line: leading whitespace, any run of modifiers, then
	/// a kind keyword and an identifier, ignoring case. For example, "Public Shared Function Foo"
	/// gives kind "Function" and name "Foo". It is used only as the text-scan fallback for
	/// go-to-definition.
	/// </summary>
	private static readonly Regex DeclarationRegex = new(
		@"^\s*(?:(?:Public|Private|Protected|Shared|Static|Abstract|Override|Async)\s+)*(?<kind>Class|Module|Interface|Enum|Sub|Function|Property|Const|Var)\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)",
		RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	private readonly IdeScriptLanguageService _languageService;
	private readonly ObservableCollection<CompilationError> _diagnostics = [];
	/// <summary>
	/// Replaced wholesale by each compilation snapshot.
	/// </summary>
	private IReadOnlyList<CompilationError> _liveDiagnostics = [];
	/// <summary>
	/// Set by the host after a run, and cleared on any text edit because its positions refer to the
	/// old text.
	/// </summary>
	private IReadOnlyList<CompilationError> _executionDiagnostics = [];
	private bool _canRun;
	private bool _canDebug;
	private bool _canStop;
	private bool _isRunning;
	private TimeSpan _executionElapsed;
	/// <summary>
	/// Generation number returned by the latest NotifySourceChanged call. It is read and written
	/// through Interlocked so that a read on another thread always sees a whole 64-bit value.
	/// </summary>
	private long _latestRequestedCompilationGeneration;
	private bool _disposed;

	public event Action<int>? NavigateToLineRequested;

	public event Action<string>? StatusMessageRequested;

	public event Action? UndoStateChanged;

	public event EventHandler? DebuggerStateChanged;

	internal string AiDocumentId { get; } = Guid.NewGuid().ToString("D");

	/// <summary>
	/// A null language service or debugger state is replaced by a new instance. The constructor
	/// ends by scheduling a compilation so that diagnostics appear before the first edit.
	/// </summary>
	internal IdeScriptTabViewModel(IdeScriptDocument document, IdeScriptLanguageService? languageService = null, IdeScriptDebuggerState? debuggerState = null)
	{
		ScriptDocument = document ?? throw new ArgumentNullException(nameof(document));
		DebuggerState = debuggerState ?? new IdeScriptDebuggerState();
		_languageService = languageService ?? new IdeScriptLanguageService();
		Diagnostics = new ReadOnlyObservableCollection<CompilationError>(_diagnostics);
		// The can-execute lambdas read cached flags, so the commands re-evaluate them only when
		// SetExecutionState calls NotifyCanExecuteChanged.
		RunCommand = new AsyncRelayCommand(RequestRunAsync, () => CanRun);
		DebugCommand = new AsyncRelayCommand(RequestDebugAsync, () => CanDebug);
		StopCommand = new RelayCommand(RequestStop, () => CanStop);
		ScriptDocument.PropertyChanged += OnDocumentPropertyChanged;
		ScriptDocument.TextDocument.Changed += OnTextChanged;
		_languageService.CompilationUpdated += OnCompilationUpdated;
		ScheduleCompilation();
	}

	public IdeScriptDocument ScriptDocument { get; }

	internal IdeScriptDebuggerState DebuggerState { get; }

	public TextDocument Document => ScriptDocument.TextDocument;

	public string? FilePath => ScriptDocument.FilePath;

	public bool IsSolutionOwned => ScriptDocument.IsSolutionOwned;

	public string SourceName => ScriptDocument.SourceName;

	public string DisplayName => ScriptDocument.DisplayName;

	public string DisplayPath => ScriptDocument.DisplayPath;

	public bool IsDirty => ScriptDocument.IsDirty;

	public string TabHeader => IsDirty ? $"{DisplayName} *" : DisplayName;

	public string TabToolTip => DisplayPath;

	public ReadOnlyObservableCollection<CompilationError> Diagnostics { get; }

	public bool HasDiagnostics => Diagnostics.Count > 0;

	public string DiagnosticsSummary => Diagnostics.Count switch
	{
		0 => "No diagnostics",
		1 => "1 diagnostic",
		_ => $"{Diagnostics.Count} diagnostics"
	};

	public IBuiltInApiCatalog BuiltInApiCatalog => _languageService.Catalog;

	public CompletionProvider CompletionProvider => _languageService.CompletionProvider;

	public HoverInfoProvider HoverInfoProvider => _languageService.HoverInfoProvider;

	public GoToDefinitionProvider GoToDefinitionProvider => _languageService.GoToDefinitionProvider;

	public TypeCheckResult LatestTypeCheckResult => _languageService.LatestTypeCheckResult;

	public long LatestCompilationGeneration => _languageService.LatestPublishedGeneration;

	internal IReadOnlyList<CompilationError> LiveDiagnostics => _liveDiagnostics;

	internal long LatestRequestedCompilationGeneration => Interlocked.Read(ref _latestRequestedCompilationGeneration);

	public bool CanRun => _canRun;

	public bool CanDebug => _canDebug;

	public bool CanStop => _canStop;

	public bool IsRunning => _isRunning;

	/// <summary>
	/// While running, 75 elapsed seconds show as "Running… 00:01:15". When not running the status
	/// is empty.
	/// </summary>
	public string ExecutionStatus => IsRunning ? $"Running… {_executionElapsed:hh\\:mm\\:ss}" : "";

	public IAsyncRelayCommand RunCommand { get; }

	public IAsyncRelayCommand DebugCommand { get; }

	public IRelayCommand StopCommand { get; }

	internal Func<Task>? RunRequested { get; set; }

	internal Func<Task>? DebugRequested { get; set; }

	internal Action? StopRequested { get; set; }

	/// <summary>
	/// Lines below 1 are clamped to 1 before the event is raised.
	/// </summary>
	internal void NavigateToLine(int line) => NavigateToLineRequested?.Invoke(Math.Max(1, line));

	internal void NotifyDebuggerStateChanged() => DebuggerStateChanged?.Invoke(this, EventArgs.Empty);

	public CompletionContext CreateCompletionContext(CompletionTrigger trigger, int cursorOffset)
	{
		// The offset is clamped into the document. Column is zero-based within the line, and
		// SourceColumn adds 1. For example, offset 12 on a line starting at offset 10 gives column
		// 2, lineText of two characters and SourceColumn 3.
		var offset = Math.Clamp(cursorOffset, 0, Document.TextLength);
		var line = Document.GetLineByOffset(offset);
		var column = offset - line.Offset;
		var lineText = Document.GetText(line.Offset, column);
		var prefix = ExtractPrefix(lineText, trigger);
		return new CompletionContext
		{
			MethodBodyText = Document.Text,
			CursorOffset = offset,
			ContainingTypeName = "IdeScript",
			Trigger = trigger,
			LineTextUpToCursor = lineText,
			Prefix = prefix,
			SourceFileName = DisplayName,
			SourceLine = line.LineNumber,
			SourceColumn = column + 1
		};
	}

	public DefinitionTarget? ResolveDefinition(CompletionContext context, string wordAtCursor, string fullLineText, int wordStartColumn)
	{
		// The provider is asked first, with an empty new solution and no active project. If it
		// finds nothing, this document's own lines are scanned for a matching declaration, and
		// that result is never marked built-in.
		var target = GoToDefinitionProvider.Resolve(CompletionProvider, context, wordAtCursor, fullLineText, wordStartColumn, new TelsarenSolution(), activeProject: null);
		if (target != null)
			return target;

		var declaration = FindDeclaration(wordAtCursor);
		return declaration.HasValue
			? new DefinitionTarget(DisplayName, wordAtCursor, declaration.Value.Kind, false, DisplayName, declaration.Value.Line)
			: null;
	}

	public void NavigateToDefinition(DefinitionTarget? target, string symbolName)
	{
		if (target == null)
		{
			StatusMessageRequested?.Invoke($"Cannot find definition of '{symbolName}'");
			return;
		}

		if (target.IsBuiltIn)
		{
			StatusMessageRequested?.Invoke($"'{symbolName}' is a built-in symbol");
			return;
		}

		// Targets with a null or non-positive line are silently ignored.
		if (target.SourceLine is > 0)
			NavigateToLineRequested?.Invoke(target.SourceLine.Value);
	}

	public Task SaveAsync(CancellationToken cancellationToken = default)
		=> SaveCoreAsync(null, cancellationToken);

	public Task SaveAsAsync(string filePath, CancellationToken cancellationToken = default)
		=> SaveCoreAsync(filePath, cancellationToken);

	public void Undo()
	{
		if (Document.UndoStack.CanUndo)
			Document.UndoStack.Undo();
	}

	public void Redo()
	{
		if (Document.UndoStack.CanRedo)
			Document.UndoStack.Redo();
	}

	internal Task WaitForLiveCompilationAsync()
		=> _languageService.WaitForPendingCompilationAsync();

	internal void SetExecutionState(bool canRun, bool canDebug, bool canStop, bool isRunning)
	{
		// Returning early when nothing changed avoids redundant property and command
		// notifications.
		if (_canRun == canRun && _canDebug == canDebug && _canStop == canStop && _isRunning == isRunning)
			return;

		_canRun = canRun;
		_canDebug = canDebug;
		_canStop = canStop;
		_isRunning = isRunning;
		// The elapsed time resets to zero whenever the new state is running and any flag changed.
		if (isRunning)
			_executionElapsed = TimeSpan.Zero;

		OnPropertyChanged(nameof(CanRun));
		OnPropertyChanged(nameof(CanDebug));
		OnPropertyChanged(nameof(CanStop));
		OnPropertyChanged(nameof(IsRunning));
		OnPropertyChanged(nameof(ExecutionStatus));
		RunCommand.NotifyCanExecuteChanged();
		DebugCommand.NotifyCanExecuteChanged();
		StopCommand.NotifyCanExecuteChanged();
	}

	internal void SetExecutionElapsed(TimeSpan elapsed)
	{
		// Ignored while not running, so ExecutionStatus stays empty between runs.
		if (!IsRunning || _executionElapsed == elapsed)
			return;

		_executionElapsed = elapsed;
		OnPropertyChanged(nameof(ExecutionStatus));
	}

	internal void PrepareForExecution()
	{
		// Only execution diagnostics are dropped before a run; live compiler diagnostics stay.
		_executionDiagnostics = [];
		RefreshDiagnostics();
	}

	internal void SetExecutionDiagnostics(IReadOnlyList<CompilationError>? diagnostics)
	{
		_executionDiagnostics = diagnostics ?? [];
		RefreshDiagnostics();
	}

	public void Dispose()
	{
		// Calling Dispose twice is harmless.
		if (_disposed)
			return;

		_disposed = true;
		ScriptDocument.PropertyChanged -= OnDocumentPropertyChanged;
		ScriptDocument.TextDocument.Changed -= OnTextChanged;
		_languageService.CompilationUpdated -= OnCompilationUpdated;
		// The host delegates are cleared so the tab no longer holds references to them.
		RunRequested = null;
		DebugRequested = null;
		StopRequested = null;
		_languageService.Dispose();
		ScriptDocument.Dispose();
	}

	private async Task SaveCoreAsync(string? filePath, CancellationToken cancellationToken)
	{
		if (filePath is null)
			await ScriptDocument.SaveAsync(cancellationToken);
		else
			await ScriptDocument.SaveAsAsync(filePath, cancellationToken);

		// The tab recompiles after saving, because the save may have changed the path that names
		// the source.
		ScheduleCompilation();
	}

	private void OnTextChanged(object? sender, DocumentChangeEventArgs args)
	{
		// Breakpoints must be remapped from this change before anything else reacts to the edit.
		// Execution diagnostics are cleared next, then compilation and the undo notification
		// follow.
		ReconcileDebuggerBreakpoints(args);
		if (_executionDiagnostics.Count > 0)
		{
			_executionDiagnostics = [];
			RefreshDiagnostics();
		}
		ScheduleCompilation();
		UndoStateChanged?.Invoke();
	}

	private void ReconcileDebuggerBreakpoints(DocumentChangeEventArgs change)
	{
		if (DebuggerState.Breakpoints.Count == 0)
			return;

		// The Changed event fires after the edit is applied. The pre-edit text is therefore
		// rebuilt by removing the inserted text and reinserting the removed text.
		var oldText = Document.Text
			.Remove(change.Offset, change.InsertionLength)
			.Insert(change.Offset, change.RemovedText.Text);
		var insertedStartLine = 1 + CountLineBreaks(oldText.AsSpan(0, change.Offset));
		var removedLineBreaks = CountLineBreaks(change.RemovedText.Text);
		var insertedLineBreaks = CountLineBreaks(change.InsertedText.Text);
		var removedEndLine = insertedStartLine + removedLineBreaks;
		var lineDelta = insertedLineBreaks - removedLineBreaks;
		var updated = new Dictionary<int, string>();
		foreach (var (line, condition) in DebuggerState.Breakpoints)
		{
			if (line > insertedStartLine && line <= removedEndLine)
				continue; // The old line was deleted or replaced by the edit.
			var mappedLine = line > removedEndLine ? line + lineDelta : line;
			// Mapped lines whose new text is not eligible lose their breakpoint.
			if (IsBreakpointEligibleLine(mappedLine))
				updated.TryAdd(mappedLine, condition);
		}

		// When the mapping changes nothing, no debugger notification is raised.
		if (DebuggerState.Breakpoints.Count == updated.Count &&
			DebuggerState.Breakpoints.All(item => updated.TryGetValue(item.Key, out var condition) && condition == item.Value))
		{
			return;
		}

		// The dictionary is refilled in place, so holders of the same Breakpoints instance see the
		// new lines.
		DebuggerState.Breakpoints.Clear();
		foreach (var (line, condition) in updated)
			DebuggerState.Breakpoints[line] = condition;

		NotifyDebuggerStateChanged();
	}

	private bool IsBreakpointEligibleLine(int line)
	{
		// Lines outside 1..LineCount are never eligible. Otherwise the decision rests on the
		// line's text without its delimiter.
		if (line <= 0 || line > Document.LineCount)
			return false;

		var documentLine = Document.GetLineByNumber(line);
		return Editor.BreakpointLineEligibility.IsEligible(Document.GetText(documentLine.Offset, documentLine.Length));
	}

	private static int CountLineBreaks(ReadOnlySpan<char> text)
	{
		var count = 0;
		foreach (var character in text)
		{
			// Only '\n' is counted, so "\r\n" counts once and a lone '\r' counts not at all.
			if (character == '\n')
				count++;
		}
		return count;
	}

	private void OnDocumentPropertyChanged(object? sender, PropertyChangedEventArgs args)
	{
		if (args.PropertyName == nameof(IdeScriptDocument.IsSolutionOwned))
		{
			// An ownership change discards both diagnostic lists and recompiles from scratch.
			_executionDiagnostics = [];
			_liveDiagnostics = [];
			RefreshDiagnostics();
			OnPropertyChanged(nameof(IsSolutionOwned));
			OnPropertyChanged(nameof(SourceName));
			ScheduleCompilation();
		}
		if (args.PropertyName == nameof(IdeScriptDocument.IsDirty))
		{
			OnPropertyChanged(nameof(IsDirty));
			OnPropertyChanged(nameof(TabHeader));
		}
		if (args.PropertyName is nameof(IdeScriptDocument.FilePath) or nameof(IdeScriptDocument.DisplayName) or nameof(IdeScriptDocument.DisplayPath))
		{
			OnPropertyChanged(nameof(FilePath));
			OnPropertyChanged(nameof(DisplayName));
			OnPropertyChanged(nameof(DisplayPath));
			OnPropertyChanged(nameof(TabHeader));
			OnPropertyChanged(nameof(TabToolTip));
			// A path or name change re-raises every name-derived property and recompiles under the
			// current SourceName.
			ScheduleCompilation();
		}
	}

	private void ScheduleCompilation()
	{
		// The full text is sent on every change. The stored generation can be compared with
		// LatestCompilationGeneration to tell whether the published result reflects the newest
		// text.
		var generation = _languageService.NotifySourceChanged(SourceName, Document.Text);
		Interlocked.Exchange(ref _latestRequestedCompilationGeneration, generation);
	}

	private void OnCompilationUpdated(IdeScriptCompilationSnapshot snapshot)
	{
		// Only the live list is replaced; execution diagnostics survive a recompilation.
		_liveDiagnostics = snapshot.Diagnostics;
		RefreshDiagnostics();
		OnPropertyChanged(nameof(LatestTypeCheckResult));
		OnPropertyChanged(nameof(LatestCompilationGeneration));
	}

	private void RefreshDiagnostics()
	{
		// Live diagnostics come first, so when two share phase, severity, message, file, line and
		// column, the live one is kept. The result is sorted by display line, then column, then
		// severity.
		var combined = _liveDiagnostics.Concat(_executionDiagnostics)
			.DistinctBy(diagnostic => (diagnostic.Phase, diagnostic.Severity, diagnostic.Message, diagnostic.File, diagnostic.Line, diagnostic.Column))
			.OrderBy(diagnostic => diagnostic.DisplayLine)
			.ThenBy(diagnostic => diagnostic.DisplayColumn)
			.ThenBy(diagnostic => diagnostic.Severity)
			.ToArray();
		// The collection is rebuilt from scratch on every refresh.
		_diagnostics.Clear();
		foreach (var diagnostic in combined)
			_diagnostics.Add(diagnostic);

		OnPropertyChanged(nameof(HasDiagnostics));
		OnPropertyChanged(nameof(DiagnosticsSummary));
	}

	/// <summary>
	/// With no host callback, the command completes immediately.
	/// </summary>
	private Task RequestRunAsync() => RunRequested?.Invoke() ?? Task.CompletedTask;

	private Task RequestDebugAsync() => DebugRequested?.Invoke() ?? Task.CompletedTask;

	private void RequestStop() => StopRequested?.Invoke();

	private (int Line, MemberKind? Kind)? FindDeclaration(string symbolName)
	{
		// The scan runs from the top and the first matching line wins, comparing names without
		// regard to case.
		for (var lineNumber = 1; lineNumber <= Document.LineCount; lineNumber++)
		{
			var line = Document.GetLineByNumber(lineNumber);
			var text = Document.GetText(line.Offset, line.Length);
			var match = DeclarationRegex.Match(text);
			if (match.Success && match.Groups["name"].Value.Equals(symbolName, StringComparison.OrdinalIgnoreCase))
				return (lineNumber, ParseMemberKind(match.Groups["kind"].Value));
		}

		return null;
	}

	/// <summary>
	/// Only Sub, Function, Property and Const map to a kind. Class, Module, Interface, Enum and Var
	/// give null.
	/// </summary>
	private static MemberKind? ParseMemberKind(string value) => value.ToLowerInvariant() switch
	{
		"sub" => MemberKind.Sub,
		"function" => MemberKind.Function,
		"property" => MemberKind.Property,
		"const" => MemberKind.Constant,
		_ => null
	};

	private static string ExtractPrefix(string lineText, CompletionTrigger trigger)
	{
		// For a member trigger the prefix is the trailing run of letters, digits and underscores;
		// for "obj.Fo" this gives "Fo".
		if (trigger == CompletionTrigger.Dot)
		{
			var i = lineText.Length;
			while (i > 0 && (char.IsLetterOrDigit(lineText[i - 1]) || lineText[i - 1] == '_'))
				i--;
			return lineText[i..];
		}

		// For a type position the prefix is the text after the last dot, but only when the dot is
		// not the final character. "As System.Te" gives "Te", while "As System." or a line with no
		// dot gives "".
		if (trigger == CompletionTrigger.TypePosition)
		{
			var dotIndex = lineText.LastIndexOf('.');
			if (dotIndex >= 0 && dotIndex < lineText.Length - 1)
				return lineText[(dotIndex + 1)..];
		}

		return "";
	}
}
