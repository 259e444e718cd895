using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.WebCanvas.Client;

/// <summary>This browser's lifetime-scoped Canvas-control state, keyed by VM instance and by generated control ID.</summary>
public sealed class WebCanvasClientRuntimeContext
{
    private readonly IReadOnlyDictionary<string, int> _assetHandles;
    /// <summary>
    /// Keyed by reference identity, so two VM instances that compare equal still get separate
    /// states.
    /// </summary>
    private readonly Dictionary<TelsarenInstance, WebCanvasClientControlState> _byInstance = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Guid, WebCanvasClientControlState> _byId = new();

    /// <summary>Initializes the handles valid for this browser's logical app.</summary>
    public WebCanvasClientRuntimeContext(IReadOnlyDictionary<string, int>? assetHandles = null)
    {
        // The catalogue is copied into a case-insensitive map, so later changes to the caller's
        // dictionary have no effect and lookups ignore case.
        _assetHandles = assetHandles is null
            ? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, int>(assetHandles, StringComparer.OrdinalIgnoreCase);
        // Rejects the whole catalogue if it has more than 256 entries, any name is blank, longer
        // than 256 or contains whitespace or control characters, any handle lies outside 1..65535,
        // or two names share a handle.
        if (_assetHandles.Count > 256
            || _assetHandles.Any(pair => string.IsNullOrWhiteSpace(pair.Key)
                || pair.Key.Length > 256
                || pair.Key.Any(char.IsWhiteSpace)
                || pair.Key.Any(char.IsControl)
                || pair.Value <= 0
                || pair.Value > 0xFFFF)
            || _assetHandles.Values.Distinct().Count() != _assetHandles.Count)
            throw new ArgumentException("The Canvas image-asset handle catalogue is invalid.", nameof(assetHandles));
    }

    /// <summary>Maps a compiled-app logical asset name to the image/font handle valid in this browser.</summary>
    public int ResolveAssetHandle(string logicalName)
    {
        // A name missing from the catalogue is a runtime contract error raised to the VM, not a
        // silent zero handle.
        if (!_assetHandles.TryGetValue(logicalName, out int handle))
            throw new RuntimeError($"Canvas image asset '{logicalName}' is unavailable.", SourceLocation.None, ErrorCategory.General);
        return handle;
    }

    /// <summary>Creates the unique state owner for one Canvas instance.</summary>
    public WebCanvasClientControlState Create(TelsarenInstance instance)
    {
        var state = new WebCanvasClientControlState(instance);
        // Throws if the instance already has a state, so each instance keeps exactly one owner.
        _byInstance.Add(instance, state);
        return state;
    }

    /// <summary>Returns the registered state for a Canvas instance.</summary>
    public WebCanvasClientControlState Get(TelsarenInstance instance)
    {
        if (!_byInstance.TryGetValue(instance, out var state))
            throw new RuntimeError("The Canvas instance is not registered.", SourceLocation.None, ErrorCategory.General);
        return state;
    }

    /// <summary>Resolves a server-generated control ID to a live Canvas state.</summary>
    public WebCanvasClientControlState Get(Guid id)
    {
        if (!_byId.TryGetValue(id, out var state))
            throw new ArgumentException($"Canvas '{id:D}' is not part of the active page.", nameof(id));
        return state;
    }

    /// <summary>Publishes one control ID and rejects ambiguous owners.</summary>
    public void Bind(Guid id, TelsarenInstance instance)
    {
        // The empty GUID is never published, and an ID is checked for reuse before the state is
        // touched, so a rejected call leaves the state's Id unchanged.
        if (id == Guid.Empty || _byId.ContainsKey(id))
            throw new InvalidOperationException("Canvas IDs must be non-empty and unique within a page.");
        // Throws first if the instance was never created, so no ID is published for an
        // unregistered control.
        var state = Get(instance);
        state.Id = id;
        // Binding a second ID to the same instance leaves the older ID mapped to it as well.
        _byId.Add(id, state);
    }
}
