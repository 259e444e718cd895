/*
 * Describes one preview run: the solution, project and compilation manifest, with the target
 * defaulting to Mobile Preview and an optional verified host and scenario feed.
 */
using Telsaren.Mobile.Layout;
using Telsaren.Runtime.Abstractions;
using Telsaren.Studio.Models.MobileDesigner;
using Avalonia.Threading;
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;

namespace Telsaren.Studio.Services;

internal sealed record MobilePreviewRunRequest(Guid SolutionId, Guid ProjectId, MobileCompilationManifest Manifest,
   MobileExecutionTarget Target = MobileExecutionTarget.MobilePreview, BundledHost? VerifiedHost = null,
   MobilePreviewScenarioFeed? Scenarios = null);
