/*
 * Holds the fixed set of compilation symbols the compiler defines itself, and checks a name
 * against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Compiler;

public static class ConditionalCompilationSymbols
{
	/// <summary>
	/// Matching ignores case, so "debugbuild" counts as defined.
	/// </summary>
	public static bool IsCompilerDefined(string name) => CompilerDefined.Contains(name, StringComparer.OrdinalIgnoreCase);

	public static readonly IReadOnlyList<string> CompilerDefined =
	[
		"DebugBuild", "TestBuild",
		"TargetDesktop", "TargetWeb", "TargetCommandLine", "TargetWorker", "TargetMobile",
		"TargetWindows", "TargetMacOS", "TargetLinux",
	];
}
