/*
 * Exposes a script RadioButton class backed by an Avalonia RadioButton, and does the mutual
 * exclusion and arrow-key behavior itself rather than through Avalonia's grouping. Register builds
 * one Groups object per VM, and each constructed button's RadioState joins it through a weak
 * reference. The property setters route their edits through Groups.Change, which runs the edit on
 * the UI thread, compares every live button's checked state before and after, and queues
 * CheckedChanged for those that flipped. User clicks and arrow keys reach Groups through the
 * native IsCheckedChanged and tunneling KeyDown handlers. Two buttons exclude each other only when
 * they share a non-empty group name and the same Owner, which RadioState recomputes whenever its
 * ancestor chain changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Telsaren.Compiler;
using Telsaren.VM;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsaren.StdLib.Desktop;

internal static class RadioButtonMethods {
    public static void Register(VM.VM vm) {
        // One Groups per Register call, shared by every RadioButton this VM constructs, so
        // exclusion and tab stops are computed across all of them.
        var manager = new Groups(vm);
        vm.TryGetGlobal("Control", out var baseClass);
        var controlClass = new TelsarenClass("RadioButton", null);
        controlClass.InheritFrom(baseClass.AsClass);
        controlClass.DeclareEvent("CheckedChanged");
        vm.RegisterBuiltInClass(controlClass);
        vm.RegisterNativeMethod(
            "RadioButton",
            "Constructor",
            0,
            (v, args) => {
                var instance = args[0].AsObject;
                var state = Dispatcher.UIThread.Invoke(() => {
                    EventHandler<AvaloniaPropertyChangedEventArgs>? ancestorChanged = null;
                    EventHandler<VisualTreeAttachmentEventArgs>? attached = null;
                    EventHandler<VisualTreeAttachmentEventArgs>? detached = null;
                    // Each native button gets a fresh GUID group name, so Avalonia never groups
                    // two of them or unchecks one by itself; exclusion comes from Groups alone.
                    var control = new RadioButton {
                        Content = "RadioButton",
                        Width = 150,
                        Height = 30,
                        GroupName = Guid.NewGuid().ToString("N"),
                    };
                    var result = new RadioState(instance, control, manager) {
                        AvaloniaControl = control,
                    };
                    // A weak reference lets an unreachable state be collected; Live prunes such
                    // entries later.
                    manager.Members.Add(new WeakReference<RadioState>(result));
                    // Moving the button to another parent recomputes its Owner, so its group follows it.
                    result.ParentChanged += result.UpdateOwner;
                    // Raised for clicks, keys and programmatic changes alike; NativeChanged
                    // decides whether to queue the script event.
                    control.IsCheckedChanged += (_, _) => manager.NativeChanged(result);
                    // Tunnel routing lets KeyDown see arrow, Home and End keys before the button's
                    // own handlers, and marking them handled there stops further processing.
                    control.AddHandler(
                        InputElement.KeyDownEvent,
                        (_, e) => manager.KeyDown(result, e),
                        RoutingStrategies.Tunnel,
                        handledEventsToo: false);
                    // The button's own visibility, enablement and tab index all affect which group
                    // member becomes the tab stop.
                    ancestorChanged = (_, e) => {
                        if (e.Property == Visual.IsVisibleProperty ||
                            e.Property == InputElement.IsEffectivelyEnabledProperty ||
                            e.Property == KeyboardNavigation.TabIndexProperty) {
                            manager.RefreshTabStops();
                        }
                    };
                    control.PropertyChanged += ancestorChanged;
                    control.AttachedToVisualTree += attached = (_, _) => manager.RefreshTabStops();
                    control.DetachedFromVisualTree += detached = (_, _) => manager.RefreshTabStops();
                    return result;
                });
                ControlMethods.Attach(instance, state);
                return Value.NothingValue;
            });
        vm.RegisterNativeProperty(
            "RadioButton",
            "Text",
            (_, args) => {
                var state = State(args[0]);
                // Non-string content is returned through ToString, and null content reads as an
                // empty string.
                return Value.Str(Dispatcher.UIThread.Invoke(
                    () => state.Button.Content?.ToString() ?? ""));
            });
        vm.RegisterNativePropertySetter(
            "RadioButton",
            "Text",
            (_, args) => {
                var text = ControlMethods.RequireStringPropertyValue(
                    args[1],
                    "RadioButton",
                    "Text");
                var state = State(args[0]);
                Dispatcher.UIThread.Invoke(() => state.Button.Content = text);
                return args[1];
            });
        vm.RegisterNativeProperty(
            "RadioButton",
            "GroupName",
            (_, args) => {
                var state = State(args[0]);
                return Value.Str(Dispatcher.UIThread.Invoke(() => state.Group));
            });
        vm.RegisterNativePropertySetter(
            "RadioButton",
            "GroupName",
            (_, args) => {
                var name = ControlMethods.RequireStringPropertyValue(
                    args[1],
                    "RadioButton",
                    "GroupName");
                var state = State(args[0]);
                // Running inside Change means that, if this button is checked, peers already in
                // the new group are unchecked and get CheckedChanged.
                manager.Change(() => {
                    state.Group = name;
                    manager.ExcludePeers(state);
                });
                return args[1];
            });
        vm.RegisterNativeProperty(
            "RadioButton",
            "Checked",
            (_, args) => {
                var state = State(args[0]);
                return Value.Bool(
                    Dispatcher.UIThread.Invoke(
                        () => state.Button.IsChecked ?? false));
            });
        vm.RegisterNativePropertySetter(
            "RadioButton",
            "Checked",
            (_, args) => {
                var state = State(args[0]);
                // Anything but a Bool throws a TypeMismatch error before any UI work happens.
                var value = args[1].IsBool
                    ? args[1].AsBool
                    : throw new RuntimeError("RadioButton.Checked requires Bool.", SourceLocation.None, ErrorCategory.TypeMismatch);
                // Inside Change, NativeChanged still does the exclusion but queues no event.
                // Change's before/after comparison queues one instead for each button that
                // flipped, including peers unchecked as a side effect.
                manager.Change(() => state.Button.IsChecked = value);
                return args[1];
            });
    }

    static RadioState State(Value value) =>
        (RadioState)ControlMethods.GetState(value.AsObject);

    /// <summary>
    /// Per-button state that tracks the group name, the Owner that scopes the group, and the
    /// ancestor chain being watched for moves and visibility changes.
    /// </summary>
    sealed class RadioState : ControlState {
        Groups manager;
        readonly System.Collections.Generic.List<ControlState> _ancestors = new();
        bool _detached;
        /// <summary>
        /// The script's requested tab-stop setting. The effective IsTabStop is set by
        /// RefreshTabStops, which gives it to only one eligible member of each group.
        /// </summary>
        bool _requestedTabStop = true;

        public RadioState(TelsarenInstance instance, RadioButton button, Groups manager) {
            this.manager = manager;
            Instance = instance;
            Button = button;
            // With an empty group, SameGroup matches this button only with itself, so a new button
            // excludes nothing until GroupName is set.
            Group = "";
        }

        public TelsarenInstance Instance { get; }
        public RadioButton Button { get; }
        public string Group { get; set; }
        public TelsarenInstance? Owner { get; set; }

        internal override bool GetTabStop() => _requestedTabStop;

        internal override void OnTabStopChanged(bool tabStop) {
            _requestedTabStop = tabStop;
            manager.RefreshTabStops();
        }

        /// <summary>
        /// Hidden or disabled ancestors change Eligible for this button, so the group's tab stop
        /// must be recomputed.
        /// </summary>
        void OnAncestorPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e) {
            if (e.Property == Visual.IsVisibleProperty ||
                e.Property == InputElement.IsEffectivelyEnabledProperty) {
                manager.RefreshTabStops();
            }
        }

        /// <summary>
        /// Rebuilds the ancestor chain, resubscribes to ParentChanged at every level so a move
        /// anywhere above also lands here, then sets Owner inside Change.
        /// </summary>
        public void UpdateOwner() {
            if (_detached) return;
            // The old list is copied because the UI-thread step below must unhook PropertyChanged
            // from ancestors that are no longer in the chain.
            var previousAncestors = _ancestors.ToArray();
            foreach (var ancestor in _ancestors) ancestor.ParentChanged -= UpdateOwner;
            _ancestors.Clear();
            // The walk stops at the first ancestor instance without control state, and that
            // instance becomes Owner. If every ancestor has state up to the root, Owner ends as
            // null and the button groups with nothing.
            var owner = ParentInstance;
            while (owner != null) {
                var parentState = ControlMethods.GetState(owner);
                if (parentState == null) break;
                _ancestors.Add(parentState);
                parentState.ParentChanged += UpdateOwner;
                owner = parentState.ParentInstance;
            }
            manager.Change(() => {
                foreach (var ancestor in previousAncestors) {
                    ancestor.AvaloniaControl.PropertyChanged -= OnAncestorPropertyChanged;
                }
                foreach (var ancestor in _ancestors) {
                    ancestor.AvaloniaControl.PropertyChanged += OnAncestorPropertyChanged;
                }
                Owner = owner;
                // If this button is checked and now shares a group with checked peers, those peers
                // are unchecked and notified.
                manager.ExcludePeers(this);
            });
        }

        /// <summary>
        /// The _detached flag makes any later UpdateOwner a no-op, so a late ParentChanged cannot
        /// re-subscribe this button.
        /// </summary>
        public void Detach() {
            _detached = true;
            ParentChanged -= UpdateOwner;
            foreach (var ancestor in _ancestors) ancestor.ParentChanged -= UpdateOwner;
            var ancestors = _ancestors.ToArray();
            _ancestors.Clear();
            Dispatcher.UIThread.Invoke(() => {
                foreach (var ancestor in ancestors) {
                    ancestor.AvaloniaControl.PropertyChanged -= OnAncestorPropertyChanged;
                }
                Owner = null;
                // Removes this button's own entry along with any dead references, so later group
                // scans no longer see it.
                manager.Members.RemoveAll(reference =>
                    !reference.TryGetTarget(out var member) || ReferenceEquals(member, this));
                manager.RefreshTabStops();
            });
        }
    }

    /// <summary>
    /// Shared registry of live buttons that applies exclusion, picks tab stops, handles arrow keys
    /// and turns checked-state changes into script events.
    /// </summary>
    sealed class Groups {
        VM.VM vm;
        public Groups(VM.VM vm) {
            this.vm = vm;
            Members = new List<WeakReference<RadioState>>();
        }

        public List<WeakReference<RadioState>> Members { get; }
        /// <summary>
        /// Nonzero while Change runs an edit; NativeChanged then leaves event queuing to Change so
        /// each flip is reported once.
        /// </summary>
        int _mutationDepth;

        /// <summary>
        /// Iterates backwards so RemoveAt never shifts an index not yet visited, then reverses to
        /// restore registration order.
        /// </summary>
        List<RadioState> Live() {
            var result = new List<RadioState>();
            for (int i = Members.Count - 1; i >= 0; i--) {
                if (Members[i].TryGetTarget(out var state)) {
                    result.Add(state);
                } else {
                    Members.RemoveAt(i);
                }
            }
            result.Reverse();
            return result;
        }

        /// <summary>
        /// For example, "Size" and "size" under the same Owner match; any two buttons with an empty
        /// group or a null Owner never match unless identical.
        /// </summary>
        static bool SameGroup(RadioState a, RadioState b) =>
            ReferenceEquals(a, b) ||
            (a.Owner is not null &&
             ReferenceEquals(a.Owner, b.Owner) &&
             a.Group.Length > 0 &&
             string.Equals(a.Group, b.Group, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Only a checked button excludes; unchecking a peer re-enters NativeChanged for it, which
        /// returns here at once because that peer is unchecked.
        /// </summary>
        public void ExcludePeers(RadioState selected) {
            if (selected.Button.IsChecked != true) return;
            foreach (var peer in Live()) {
                if (!ReferenceEquals(peer, selected) && SameGroup(peer, selected)) {
                    peer.Button.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// At depth zero this is a user or keyboard change, so CheckedChanged is queued for the
        /// button directly.
        /// </summary>
        public void NativeChanged(RadioState state) {
            ExcludePeers(state);
            RefreshTabStops();
            if (_mutationDepth == 0) {
                vm.EnqueueCallback(_ => ControlMethods.FireEvent(
                    vm,
                    state.Instance,
                    "CheckedChanged"));
            }
        }

        /// <summary>
        /// The VM-side part captures handler snapshots for every live button before the edit, so
        /// only handlers registered at that moment run.
        /// </summary>
        public void Change(Action change) {
            var states = Dispatcher.UIThread.Invoke(Live);
            var notifications = states
                .Select(state => Capture(state.Instance))
                .ToArray();
            try {
                // The edit, the before/after comparison and the queuing all happen in one
                // UI-thread call, so no click can interleave between them.
                var changed = Dispatcher.UIThread.Invoke(() => {
                    var before = states
                        .Select(state => state.Button.IsChecked == true)
                        .ToArray();
                    _mutationDepth++;
                    try {
                        change();
                    } finally {
                        _mutationDepth--;
                        RefreshTabStops();
                    }
                    var result = states
                        .Select((state, index) =>
                            before[index] != (state.Button.IsChecked == true))
                        .ToArray();
                    for (int i = 0; i < states.Count; i++) {
                        if (result[i] && notifications[i] is { } notification) {
                            vm.EnqueueCallback(notification.Queue);
                        }
                    }
                    return result;
                });
                // Unused snapshots are released now; queued ones release themselves after running.
                for (int i = 0; i < states.Count; i++) {
                    if (!changed[i]) notifications[i]?.Release();
                }
            } catch {
                foreach (var notification in notifications) notification?.Release();
                throw;
            }
        }

        (Action<VM.VM> Queue, Action Release)? Capture(TelsarenInstance instance) {
            // Returns null when the instance has no handler field or no handlers, so buttons
            // nobody listens to cost nothing.
            if (!instance.TryGetField(
                EventRuntimeNames.EventField("RadioButton", "CheckedChanged"),
                out var handlerList)) {
                return null;
            }
            var handlers = vm.CaptureEventHandlerSnapshot(handlerList);
            if (handlers.Length == 0) return null;
            // The instance and handlers stay retained until Release, which runs after the queued
            // call or when VM execution ends, whichever comes first.
            vm.RetainValueForNativeStorage(Value.Obj(instance));
            bool released = false;
            void Release() {
                if (released) return;
                released = true;
                vm.ExecutionEnded -= Release;
                vm.ReleaseEventHandlerSnapshot(handlers);
                vm.ReleaseValueFromNativeStorage(Value.Obj(instance));
            }
            vm.ExecutionEnded += Release;
            return (_ => {
                // If execution already ended and Release ran, the queued callback does nothing.
                if (released) return;
                try {
                    foreach (var handler in handlers) {
                        ControlMethods.CallControlEventHandler(vm, instance, handler, Array.Empty<Value>());
                    }
                } finally {
                    Release();
                }
            }, Release);
        }

        /// <summary>
        /// Ungrouped eligible buttons stay tab stops, and ineligible ones never are.
        /// </summary>
        public void RefreshTabStops() {
            var states = Live();
            foreach (var state in states) {
                var eligible = states.Where(peer =>
                    SameGroup(state, peer) &&
                    Eligible(peer)).ToList();
                // A checked member wins; otherwise the lowest TabIndex wins. For example, with
                // A(2), B(1) and C(3, checked), C wins; with none checked, B wins. OrderBy is
                // stable, so ties fall to registration order.
                var focusStop = eligible
                    .Where(peer => peer.Button.IsChecked == true)
                    .OrderBy(peer => KeyboardNavigation.GetTabIndex(peer.Button))
                    .FirstOrDefault()
                    ?? eligible.OrderBy(peer => KeyboardNavigation.GetTabIndex(peer.Button))
                        .FirstOrDefault();
                KeyboardNavigation.SetIsTabStop(
                    state.Button,
                    ReferenceEquals(state, focusStop));
            }
        }

        /// <summary>
        /// A button that is hidden, disabled, opted out, or not attached to a TopLevel cannot take
        /// focus or be selected by arrow keys.
        /// </summary>
        static bool Eligible(RadioState state) =>
            state.GetTabStop() &&
            state.Button.IsEffectivelyEnabled &&
            state.Button.IsEffectivelyVisible &&
            TopLevel.GetTopLevel(state.Button) is not null;

        public void KeyDown(RadioState state, KeyEventArgs e) {
            if (e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End) ||
                e.KeyModifiers != KeyModifiers.None) {
                return;
            }
            var group = Live()
                .Where(peer => SameGroup(state, peer) && Eligible(peer))
                .OrderBy(peer => KeyboardNavigation.GetTabIndex(peer.Button))
                .ToList();
            if (group.Count == 0) return;
            // If the button itself is ineligible, current is -1, so Right selects index 0.
            int current = group.IndexOf(state);
            // The list wraps around at both ends. With three members, Right at index 2 gives
            // (2+1+3)%3 = 0, and Left at index 0 gives (0-1+3)%3 = 2.
            int next = e.Key switch {
                Key.Home => 0,
                Key.End => group.Count - 1,
                _ => (current + (e.Key is Key.Right or Key.Down ? 1 : -1) + group.Count) % group.Count,
            };
            // Checking goes through IsCheckedChanged, so NativeChanged unchecks peers and queues
            // CheckedChanged.
            group[next].Button.IsChecked = true;
            group[next].Button.Focus(NavigationMethod.Directional);
            e.Handled = true;
        }

    }
}
