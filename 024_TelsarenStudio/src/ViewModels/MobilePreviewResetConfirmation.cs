/*
 * Immutable record holding a project name with its solution and project identifiers.
 */
using System;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public sealed record MobilePreviewResetConfirmation(
    string ProjectName,
    Guid SolutionId,
    Guid ProjectId);
