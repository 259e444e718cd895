/*
 * Compiles the active project for its error list, retrying while the errors look transient. Each
 * attempt first saves the open tabs, then runs work on the thread pool. That work puts a non-blank
 * generated ARB tab's text into the raw sources, prepares the localisation bundle and the layout
 * events, and compiles with either the C# compiler client or the default one. Web layout
 * diagnostics are then split by severity between the static errors and the compiler errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Compiler;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
	/// <summary>
	/// The result is an empty list when there is no active project or no compilation sources;
	/// otherwise it holds the errors of the last attempt.
	/// </summary>
	internal async Task<List<CompilationError>> CompileAndGetErrorsAsync(CancellationToken ct = default)
	{
		var errors = new List<CompilationError>();
		var project = ActiveProject;
		if (project == null) return errors;

		SaveAllOpenTabs();

		var sources = CurrentSolution?.GetCompilationSources(project);
		if (sources == null) return errors;
		var (compSources, rawSources, nestedSegments) = sources.Value;

		// The C# client is chosen only when this plugin is enabled; a null solution or plugin
		// state selects the default client.
		bool useCSharp =
			CurrentSolution?.PluginState?.IsPluginEnabled("TelsarenCSharpCompiler") == true;

		// At most five attempts. A new attempt starts only after an attempt whose errors include
		// an empty-receiver error, 100 ms after it.
		for (int i = 0; i < 5; i++)
		{
			ct.ThrowIfCancellationRequested();
			// Clearing the list keeps each attempt's errors separate from the last one's.
			errors.Clear();

			CompilationError[] staticErrors;

			var result = await Task.Run(() =>
			{
				ct.ThrowIfCancellationRequested();
				string? generatedArbSource = null;
				// The raw sources dictionary is changed in place here, so later attempts see the
				// written entries.
				if (ActiveTab is ItemTabViewModel generatedArbTab
				    && generatedArbTab.SourceFile.IsGeneratedArbFile
				    && !string.IsNullOrWhiteSpace(generatedArbTab.EditorText))
				{
					generatedArbSource = generatedArbTab.EditorText;
					rawSources[generatedArbTab.SourceFile.Id] = generatedArbTab.EditorText;
				}

				byte[] localisationBundle;
				if (generatedArbSource is not null)
				{
					rawSources[LocalisationCompilation.BundleSourceId] =
						LocalisationCompilation.CreateBundleSource(generatedArbSource);
				}
				if (LocalisationCompilation.TryPrepareBundle(rawSources, out localisationBundle))
					LocalisationCompilation.ConfigureWebClientBundle(rawSources, localisationBundle);

				AddSyntheticApiArbTranslation();

				var preparation = useCSharp
					? Progress.CSharpCompilerClient.PrepareLayoutEvents(compSources, rawSources, nestedSegments)
					: CompilerClient.PrepareLayoutEvents(compSources, rawSources, nestedSegments);

				// With preparation errors, the unprepared sources are compiled, and those errors
				// become the static errors.
				if (preparation.PreparationErrors.Count > 0)
				{
					foreach (var prep in preparation.PreparationErrors)
						errors.Add(prep);
					return (useCSharp
						? Progress.CSharpCompilerClient.CompileWithSeededStaticErrors(compSources, rawSources, nestedSegments)
						: CompilerClient.CompileWithSeededStaticErrors(compSources, rawSources, nestedSegments),
						rawSources, preparation.PreparationErrors.ToArray(),
						new WebLayoutValidator().Validate(compSources, rawSources));
				}

				var layoutErrors = new WebLayoutValidator().Validate(compSources, rawSources);
				
				var modifiedSources = preparation.ModifiedSources;
				foreach (var err in preparation.SeededErrors)
				{
					errors.Add(err);
				}

				var compilerResult = useCSharp
					? Progress.CSharpCompilerClient.CompileWithSeededStaticErrors(modifiedSources, rawSources, nestedSegments)
					: CompilerClient.CompileWithSeededStaticErrors(modifiedSources, rawSources, nestedSegments);
				return (compilerResult, rawSources, preparation.SeededErrors, layoutErrors);
			}, ct);

			// The compiled sources replace the inputs, so a retry compiles those.
			compSources = result.Item1.Sources;
			// Error-severity layout diagnostics count as static errors; all others join the
			// compiler errors. For example, one error and two warnings add one static error and
			// two compiler errors.
			staticErrors = result.Item3
				.Concat(result.Item4.Where(error => error.Severity == CompilationErrorSeverity.Error))
				.ToArray();
			var compilerErrors = result.Item1.Errors
				.Concat(result.Item4.Where(error => error.Severity != CompilationErrorSeverity.Error))
				.ToArray();
			if (project != null)
				CurrentSolution?.UpdateNativeDerivedSymbolCache(project, result.Item1.TypeCheckResult);
			RemoveInsertEventDiagnosticKeys(staticErrors, compilerErrors);

			errors.AddRange(staticErrors);
			foreach (var ce in compilerErrors)
				errors.Add(ce);

			if (staticErrors.Length == 0 && compilerErrors.Length == 0)
				return errors;

			var hasEmptyReceiverError = staticErrors
				.Concat(compilerErrors)
				.Any(CompilationProvisioningErrorClassifier.HasEmptyReceiver);
			// Without an empty-receiver error, retrying cannot help.
			if (!hasEmptyReceiverError)
				break;

			await Task.Delay(100, ct);
		}

		return errors;
	}
}
