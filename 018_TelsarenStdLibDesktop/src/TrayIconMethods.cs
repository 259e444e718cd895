/*
 * Exposes a TrayIcon class to the VM whose native constructor builds a per-instance TrayIconState
 * holding a backend, retained Picture and Menu references, a tooltip and visibility flags. State
 * is found through a weak table keyed by the script instance. A per-VM registry maps identifiers
 * to the instance currently shown, so two visible icons cannot share an identifier. Show registers
 * and retains the instance, subscribes to theme and menu changes and pushes icon, menu, tooltip
 * and visibility to the backend; Hide undoes those steps. Availability reports are queued as VM
 * callbacks before raising AvailabilityChanged, and finalization or VM shutdown hide the icon and
 * release everything.
 */
using Avalonia.Controls;
using Telsaren.VM;
using SkiaSharp;
using System.Runtime.CompilerServices;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Native methods for TrayIcon control.
/// </summary>
internal static class TrayIconMethods
{
    /// <summary>
    /// Only this availability value makes Show refuse; every other value is passed to scripts
    /// unchanged.
    /// </summary>
    private const int UnsupportedAvailability = 3;

    /// <summary>
    /// Weak keys tie each state's lifetime to its script instance; entries are added only by the
    /// constructor.
    /// </summary>
    internal static readonly ConditionalWeakTable<TelsarenInstance, TrayIconState> StateTable = new();
    /// <summary>
    /// Holds the optional factory installed by SetBackendFactory; when it is absent or null,
    /// CreateBackend falls back to the Avalonia backend.
    /// </summary>
    private static readonly ConditionalWeakTable<VM.VM, BackendFactoryHolder> BackendFactories = new();
    /// <summary>
    /// Created on the first Show for a VM and mutated only by Show and Hide.
    /// </summary>
    private static readonly ConditionalWeakTable<VM.VM, ActiveIconRegistry> ActiveIcons = new();

    private sealed class BackendFactoryHolder
    {
        public Func<string, ITrayIconBackend>? Factory { get; set; }
    }

    private sealed class ActiveIconRegistry
    {
        /// <summary>
        /// Ordinal comparison, so identifiers differing only in case are distinct keys.
        /// </summary>
        public Dictionary<string, TelsarenInstance> ByIdentifier { get; } = new(StringComparer.Ordinal);
    }

    public static void Register(VM.VM vm)
    {
        var trayIconClass = new TelsarenClass("TrayIcon");
        trayIconClass.DeclareEvent("AvailabilityChanged");
        vm.RegisterBuiltInClass(trayIconClass);
        // A null identifier argument becomes "". The state is stored only after the icon argument
        // validates, and the finalizer hook disposes it when the instance is finalized.
        vm.RegisterNativeMethod("TrayIcon", "Constructor", 2, static (v, inst, args) =>
        {
            // The constructor takes the identifier, which also keys the backend, and the icon.
            var state = new TrayIconState(CreateBackend(v, args[0].AsString ?? ""), v, inst, args[0].AsString ?? "");
            var icon = RequirePicture(args[1], "Icon");
            // The fresh state has no icon yet, so this only retains the new picture.
            ReplaceRetainedReference(v, state.Icon, icon, updated => state.Icon = updated);
            state.Backend.AvailabilityChanged += availability => OnAvailabilityChanged(state, availability);
            StateTable.Add(inst, state);
            v.OnObjectFinalizing(inst, (finalizerVm, _) => DisposeState(finalizerVm, state));
            return Value.NothingValue;
        });
        vm.RegisterNativeProperty("TrayIcon", "Identifier", static (v, inst) => Value.Str(GetRequiredState(inst).Identifier));
        // Icon rejects Nothing in both setter and getter, while the three variant icons accept
        // Nothing to clear them. Each setter calls UpdateIcon at once, which skips only disposed
        // states, so the backend gets the new image even while hidden.
        RegisterPictureProperty(vm, "Icon", state => state.Icon,
            (v, state, value) => { var icon = RequirePicture(value, "Icon"); ReplaceRetainedReference(v, state.Icon, icon, updated => state.Icon = updated); UpdateIcon(state); }, allowNothing: false);
        RegisterPictureProperty(vm, "LightModeIcon", state => state.LightModeIcon,
            (v, state, value) => { var icon = OptionalPicture(value, "LightModeIcon"); ReplaceRetainedReference(v, state.LightModeIcon, icon, updated => state.LightModeIcon = updated); UpdateIcon(state); }, allowNothing: true);
        RegisterPictureProperty(vm, "DarkModeIcon", state => state.DarkModeIcon,
            (v, state, value) => { var icon = OptionalPicture(value, "DarkModeIcon"); ReplaceRetainedReference(v, state.DarkModeIcon, icon, updated => state.DarkModeIcon = updated); UpdateIcon(state); }, allowNothing: true);
        RegisterPictureProperty(vm, "TemplateIcon", state => state.TemplateIcon,
            (v, state, value) => { var icon = OptionalPicture(value, "TemplateIcon"); ReplaceRetainedReference(v, state.TemplateIcon, icon, updated => state.TemplateIcon = updated); UpdateIcon(state); }, allowNothing: true);
        // Returns Nothing when no menu has been assigned.
        vm.RegisterNativeProperty("TrayIcon", "Menu", static (_, inst) => GetRequiredState(inst).Menu is { } menu ? Value.Obj(menu) : Value.NothingValue);
        vm.RegisterNativePropertySetter("TrayIcon", "Menu", static (v, inst, value) =>
        {
            var state = GetRequiredState(inst);
            var menu = OptionalMenu(value);
            ReplaceRetainedReference(v, state.Menu, menu, updated => state.Menu = updated);
            // A hidden icon gets its menu pushed later by Show, so only a visible one is rebuilt
            // here.
            if (state.IsVisible) UpdateMenu(state);
            return Value.NothingValue;
        });
        vm.RegisterNativeProperty("TrayIcon", "ToolTip", static (_, inst) => Value.Str(GetRequiredState(inst).ToolTip));
        vm.RegisterNativePropertySetter("TrayIcon", "ToolTip", static (_, inst, value) =>
        {
            var state = GetRequiredState(inst);
            state.ToolTip = value.AsString ?? "";
            // As with the menu, Show sends the stored tooltip when a hidden icon becomes visible.
            if (state.IsVisible && !state.IsDisposed) state.Backend.SetToolTip(state.ToolTip);
            return Value.NothingValue;
        });
        vm.RegisterNativeProperty("TrayIcon", "IsVisible", static (_, inst) => Value.Bool(GetRequiredState(inst).IsVisible));
        // Changes only through OnAvailabilityChanged after construction.
        vm.RegisterNativeProperty("TrayIcon", "Availability", static (_, inst) => Value.Int(GetRequiredState(inst).Availability));
        vm.RegisterNativeMethod("TrayIcon", "Show", 0, static (v, inst, _) => { Show(v, GetRequiredState(inst)); return Value.NothingValue; });
        vm.RegisterNativeMethod("TrayIcon", "Hide", 0, static (v, inst, _) => { Hide(v, GetRequiredState(inst)); return Value.NothingValue; });
    }

    /// <summary>
    /// Passing null clears the factory for later constructors; instances already built keep their
    /// backend.
    /// </summary>
    internal static void SetBackendFactory(VM.VM vm, Func<string, ITrayIconBackend>? factory) => BackendFactories.GetOrCreateValue(vm).Factory = factory;

    internal static TrayIconState? GetState(TelsarenInstance instance) => StateTable.TryGetValue(instance, out var state) ? state : null;

    // Snapshot the registry first, because Hide removes entries from it.
    internal static void HideAllForVmShutdown(VM.VM vm)
    {
        // No registry means Show never ran for this VM.
        if (!ActiveIcons.TryGetValue(vm, out var registry) || registry.ByIdentifier.Count == 0)
            return;
        foreach (var instance in registry.ByIdentifier.Values.Distinct().ToArray())
        {
            // Icons already hidden, or whose state is gone, are skipped.
            if (!StateTable.TryGetValue(instance, out var state) || !state.IsVisible) continue;
            try { Hide(vm, state); }
            catch { /* Abortive shutdown continues through the other icons. */ }
        }
    }

    private static void Show(VM.VM vm, TrayIconState state)
    {
        // Showing a visible icon again, or one already disposed, does nothing.
        if (state.IsDisposed || state.IsVisible) return;
        if (state.Availability == UnsupportedAvailability)
            throw new RuntimeError("Tray icons are not supported by this desktop host.", Compiler.SourceLocation.None);
        var icons = ActiveIcons.GetOrCreateValue(vm);
        // Only a different instance holding the identifier conflicts. Example: two icons
        // constructed with "app"; the first Show succeeds and the second throws until the first is
        // hidden.
        if (icons.ByIdentifier.TryGetValue(state.Identifier, out var active) && !ReferenceEquals(active, state.Instance))
            throw InvalidArgument($"A visible TrayIcon with identifier '{state.Identifier}' already exists. Hide it before showing another icon with the same identifier.");
        // Registration, the visible flag, resource retention and subscriptions are all in place
        // before the backend is touched, so the catch below can undo each one.
        icons.ByIdentifier[state.Identifier] = state.Instance;
        state.IsVisible = true;
        vm.RetainDesktopResource(state.Instance);
        SubscribeToChanges(state);
        try { UpdateIcon(state); UpdateMenu(state); state.Backend.SetToolTip(state.ToolTip); state.Backend.SetVisible(true); }
        catch (Exception ex)
        {
            // The rollback restores the state as it was before Show, and the backend's failure is
            // rethrown as a RuntimeError carrying its message.
            UnsubscribeFromChanges(state); icons.ByIdentifier.Remove(state.Identifier);
            state.IsVisible = false; vm.ReleaseDesktopResource(state.Instance);
            throw new RuntimeError($"Could not show TrayIcon '{state.Identifier}': {ex.Message}", Compiler.SourceLocation.None);
        }
    }

    private static void Hide(VM.VM vm, TrayIconState state)
    {
        if (!state.IsVisible) return;
        // The finally block undoes the bookkeeping even when the backend throws; that exception
        // still reaches the caller.
        try { state.Backend.SetVisible(false); }
        finally { UnsubscribeFromChanges(state); ActiveIcons.GetOrCreateValue(vm).ByIdentifier.Remove(state.Identifier); state.IsVisible = false; vm.ReleaseDesktopResource(state.Instance); }
    }

    private static void UpdateIcon(TrayIconState state)
    {
        if (state.IsDisposed) return;
        // The template icon wins only when the backend uses templates and one is set. Otherwise,
        // with dark mode reported and DarkModeIcon Nothing, the choice falls back to Icon; a
        // missing dark-mode provider counts as light mode.
        var templateIsSupportedAndConfigured = state.Backend.UsesTemplateIcons && state.TemplateIcon != null;
        var selected = templateIsSupportedAndConfigured ? state.TemplateIcon :
            (state.Vm.IsDarkModeProvider?.Invoke() == true ? state.DarkModeIcon ?? state.Icon : state.LightModeIcon ?? state.Icon);
        // The flag tells the backend whether the chosen picture is the template icon.
        state.Backend.SetIcon(selected, templateIsSupportedAndConfigured);
    }

    private static void UpdateMenu(TrayIconState state)
    {
        if (state.IsDisposed) return;
        // Captured before SetMenu, so the rebuild uses the menu assigned at this call, while the
        // refresh hook reads state.Menu each time it runs.
        var telsarenMenu = state.Menu;
        state.Backend.SetMenu(nativeMenu =>
        {
            // The refresh hook is wired once per state, on the first native menu the backend hands
            // back.
            if (!state.IsNativeMenuRefreshWired)
            {
                WindowMethods.WireNativeMenuRefresh(state.Vm, nativeMenu, () => state.Menu);
                state.IsNativeMenuRefreshWired = true;
            }
            WindowMethods.RebuildNativeMenuFromMenu(state.Vm, nativeMenu, telsarenMenu);
        });
    }

    private static void SubscribeToChanges(TrayIconState state)
    {
        // The null check prevents double subscription; without a running Avalonia application the
        // icon does not follow theme changes.
        if (state.ThemeChangedHandler == null && Avalonia.Application.Current is { } application)
        {
            EventHandler handler = (_, _) => UpdateIcon(state);
            application.ActualThemeVariantChanged += handler;
            state.ThemeChangedApplication = application; state.ThemeChangedHandler = handler;
        }
        if (state.MenuChangedHandler == null)
        {
            // MenuMethods.Changed is shared by all menus, so the handler reacts only to changes
            // inside this icon's menu tree.
            Action<TelsarenInstance> handler = changed => { if (state.Menu != null && MenuContains(state.Menu, changed)) UpdateMenu(state); };
            MenuMethods.Changed += handler; state.MenuChangedHandler = handler;
        }
    }

    private static void UnsubscribeFromChanges(TrayIconState state)
    {
        if (state.ThemeChangedApplication != null && state.ThemeChangedHandler != null)
            state.ThemeChangedApplication.ActualThemeVariantChanged -= state.ThemeChangedHandler;
        // Cleared unconditionally so a later SubscribeToChanges starts fresh.
        state.ThemeChangedApplication = null; state.ThemeChangedHandler = null;
        if (state.MenuChangedHandler != null) MenuMethods.Changed -= state.MenuChangedHandler;
        state.MenuChangedHandler = null;
    }

    private static bool MenuContains(TelsarenInstance root, TelsarenInstance target)
    {
        // The visited set stops cycles in the menu graph; the target test runs first, so a match
        // is found even on an item already seen.
        var visited = new HashSet<TelsarenInstance>();
        bool Visit(TelsarenInstance item)
        {
            if (ReferenceEquals(item, target)) return true;
            if (!visited.Add(item)) return false;
            // Items without menu state are treated as leaves; Any stops at the first match.
            return MenuMethods.GetState(item) is { } menu && menu.Items.Any(Visit);
        }
        return Visit(root);
    }

    private static void OnAvailabilityChanged(TrayIconState state, int availability)
    {
        if (state.IsDisposed) return;
        // The change is applied through the VM callback queue and rechecked there, because the
        // state may be disposed or already hold this value when it runs; repeated reports of the
        // same value fire no event.
        state.Vm.EnqueueCallback(_ =>
        {
            if (state.IsDisposed || state.Availability == availability) return;
            state.Availability = availability;
            ControlMethods.FireEvent(state.Vm, state.Instance, "AvailabilityChanged", [Value.Int(availability)]);
        });
    }

    /// <summary>Hides the icon, disposes the backend and releases the retained references.</summary>
    private static void DisposeState(VM.VM vm, TrayIconState state)
    {
        if (state.IsDisposed) return;
        try { if (state.IsVisible) Hide(vm, state); } catch { /* Cleanup continues even if hiding fails. */ }
        // IsDisposed is set before the backend is disposed, so UpdateIcon, UpdateMenu and Show
        // stop touching it.
        UnsubscribeFromChanges(state); state.IsDisposed = true;
        try { state.Backend.Dispose(); } catch { /* A resilient cleanup path tolerates a host backend failure. */ }
        // These releases balance the retains taken by ReplaceRetainedReference; nulls are skipped.
        ReleaseReference(vm, state.Icon); ReleaseReference(vm, state.LightModeIcon);
        ReleaseReference(vm, state.DarkModeIcon); ReleaseReference(vm, state.TemplateIcon);
        ReleaseReference(vm, state.Menu);
    }

    private static void RegisterPictureProperty(VM.VM vm, string propertyName,
        Func<TrayIconState, TelsarenInstance?> getter,
        Action<VM.VM, TrayIconState, Value> setter,
        bool allowNothing = true)
    {
        // The getter throws only for the non-nullable Icon when it is unset, which the constructor
        // normally prevents.
        vm.RegisterNativeProperty("TrayIcon", propertyName, (_, instance) =>
        {
            var state = GetRequiredState(instance);
            var picture = getter(state);
            if (picture == null)
            {
                if (allowNothing) {
                    return Value.NothingValue;
                }
                throw new RuntimeError($"TrayIcon {propertyName} has not been initialised.", Compiler.SourceLocation.None);
            }
            return Value.Obj(picture);
        });
        vm.RegisterNativePropertySetter("TrayIcon", propertyName, (v, instance, value) =>
        {
            setter(v, GetRequiredState(instance), value);
            return Value.NothingValue;
        });
    }

    /// <summary>
    /// The identifier given here is the TrayIcon's identifier, which keys its backend.
    /// </summary>
    private static ITrayIconBackend CreateBackend(VM.VM vm, string identifier) =>
        BackendFactories.GetOrCreateValue(vm).Factory?.Invoke(identifier) ?? new AvaloniaTrayIconBackend(identifier);

    /// <summary>
    /// An instance has no state when its constructor never ran or failed before StateTable.Add.
    /// </summary>
    private static TrayIconState GetRequiredState(TelsarenInstance instance) =>
        GetState(instance) ?? throw new RuntimeError("TrayIcon has not been initialised.", Compiler.SourceLocation.None);

    private static TelsarenInstance RequirePicture(Value value, string parameterName)
    {
        // The value must be an object that has Picture state; Nothing and non-objects are rejected
        // alike.
        if (value.IsNothing || !value.IsObject || PictureMethods.GetState(value.AsObject) == null)
            throw InvalidArgument($"TrayIcon {parameterName} must be a Picture.");
        return value.AsObject;
    }

    private static TelsarenInstance? OptionalPicture(Value value, string propertyName) =>
        value.IsNothing ? null : RequirePicture(value, propertyName);

    private static TelsarenInstance? OptionalMenu(Value value)
    {
        if (value.IsNothing) return null;
        if (!value.IsObject || MenuMethods.GetState(value.AsObject) == null)
            throw InvalidArgument("TrayIcon.Menu must be a Menu or Nothing.");
        return value.AsObject;
    }

    private static void ReplaceRetainedReference(VM.VM vm, TelsarenInstance? oldValue, TelsarenInstance? newValue, Action<TelsarenInstance?> assign)
    {
        // Retain the new value before releasing the old one.
        if (ReferenceEquals(oldValue, newValue)) return;
        // The same instance returns early so it is neither retained twice nor released; a null new
        // value only releases the old one.
        if (newValue != null) vm.RetainValueForNativeStorage(Value.Obj(newValue));
        assign(newValue);
        ReleaseReference(vm, oldValue);
    }

    private static void ReleaseReference(VM.VM vm, TelsarenInstance? value)
    {
        if (value != null) vm.ReleaseValueFromNativeStorage(Value.Obj(value));
    }

    /// <summary>
    /// Argument errors carry the TypeMismatch category and no source location.
    /// </summary>
    private static RuntimeError InvalidArgument(string message) => new(message, Compiler.SourceLocation.None, ErrorCategory.TypeMismatch);
}
