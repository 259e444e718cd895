/*
 * Carries one activity entry as a positional record: timestamp, client and tool names, status and
 * code, duration, whether state changed, and an optional target name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Telsaren.Studio.Services.ExternalAgents;

internal sealed record ExternalAgentActivityEntry(
    DateTimeOffset TimestampUtc,
    string ClientDisplayName,
    string ToolName,
    string Status,
    string Code,
    TimeSpan Duration,
    bool ChangedState,
    string? SafeTargetDisplayName = null);
