using System;
using System.Collections.Generic;
using Telsaren.TestProtocol;

namespace Telsaren.Studio.Services;

/// <summary>Options for a logical test run.</summary>
/// <param name="SelectedTestIds">Null or empty selects all discovered tests.</param>
/// <param name="PerTestTimeout">Null applies the 30 second default.</param>
/// <param name="FailFast">Stop after the first failure.</param>
/// <param name="KeepTestTemp">Retain per-test temporary folders.</param>
/// <param name="MaximumTestOutputBytes">Output limit per test.</param>
/// <param name="MaximumRunOutputBytes">Output limit per run.</param>
/// <param name="Debugger">Optional test-time debugger engine.</param>
/// <param name="TestStarted">Called when a selected test is launched.</param>
/// <param name="ResultReported">Called when a test result is reported.</param>
public sealed record TestRunRequest(
    IReadOnlyList<string>? SelectedTestIds = null,
    TimeSpan? PerTestTimeout = null,
    bool FailFast = false,
    bool KeepTestTemp = false,
    int MaximumTestOutputBytes = 1024 * 1024,
    int MaximumRunOutputBytes = 8 * 1024 * 1024,
    TestDebuggerBootstrap? Debugger = null,
    Action<string>? TestStarted = null,
    Action<Telsaren.Testing.TestResult>? ResultReported = null)
{
    /// <summary>Per-test timeout, defaulting to 30 seconds.</summary>
    public TimeSpan EffectiveTimeout => PerTestTimeout ?? TimeSpan.FromSeconds(30);
}
