// ===================================================================
// ToolbarContentMethods
//
// Binds native segmented-button and label content to Toolbar items.
// ===================================================================

using System;
using System.Runtime.CompilerServices;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop
{

    /// <summary>
    /// Registers the native constructors and properties for three toolbar item classes: segmented
    /// buttons, labels and search fields. It also connects changes in the segmented-button model to
    /// the matching toolbar item and its SelectionChanged event.
    /// </summary>
    internal static class ToolbarContentMethods
    {
        /// <summary>
        /// Maps each segmented-button instance to the action that raises its SelectionChanged
        /// event. Because ConditionalWeakTable holds its keys weakly, an entry does not keep a
        /// collected instance alive.
        /// </summary>
        private static readonly ConditionalWeakTable<TelsarenInstance, Action> SegmentEvents = new();

        /// <summary>
        /// Call once per VM. It registers segmented-button natives, the Label and SearchField
        /// constructors with their Width, and Overflow and OverflowPriority for all three classes,
        /// then hands off to the search-field registration.
        /// </summary>
        internal static void Register(VM.VM vm)
        {

            // ==================== SegmentedButton ====================

            // ---- SegmentedButtonModel wiring ----
            // The shared model actor maintains rows and selection. The toolbar
            // item keeps an immutable snapshot for Avalonia updates and exact
            // attachment-specific native events.
            SegmentedButtonNatives.Register(vm,
                initialise: (instance, modelState) =>
                {
                    // Creates the toolbar item state with empty text. The GetState call on the
                    // next line uses a null-forgiving operator, so this step must come first.
                    ToolbarItemMethods.Initialise(
                        vm,
                        Value.Obj(instance),
                        ToolbarItemKind.SegmentedButton,
                        "");
                    // Binding happens after the state exists, because the bound action captures
                    // that state object.
                    BindSegmentEvents(vm, ToolbarItemMethods.GetState(instance)!);
                },
                changed: SegmentsChanged,
                isPicture: (Value value) => PictureMethods.GetState(value.AsObject) is not null,
                className: "ToolbarSegmentedButton");

            // Label and SearchField share one registration loop. Each iteration captures its own
            // name and kind.
            foreach (var (name, kind) in new[]
            {
                ("ToolbarLabel", ToolbarItemKind.Label),
                ("ToolbarSearchField", ToolbarItemKind.SearchField)
            })
            {
                // Shared by both constructor arities. It initialises the item, sets the default
                // width, and for a search field builds the native TextBox state.
                Value Construct(Value receiver, string text)
                {
                    ToolbarItemMethods.Initialise(vm, receiver, kind, text);
                    var state = ToolbarItemMethods.GetState(receiver.AsObject)!;
                    // A label defaults to width 0 and a search field to width 200.
                    state.Width = kind == ToolbarItemKind.Label ? 0 : 200;
                    if (kind == ToolbarItemKind.SearchField)
                    {
                        // The search state must exist before the text is set. SetText goes through
                        // ApplyEdit, so the initial text counts as a programmatic edit.
                        state.Search = new ToolbarSearchFieldState(vm, state);
                        state.Search.SetText(text);
                    }
                    return receiver;
                }

                // The zero-argument constructor behaves like the one-argument constructor given an
                // empty string.
                vm.RegisterNativeMethod(name, "Constructor", 0, (_, args) => Construct(args[0], ""));
                vm.RegisterNativeMethod(name, "Constructor", 1, (_, args) => Construct(
                    args[0],
                    ControlMethods.RequireStringPropertyValue(args[1], name, "Text")));
                vm.RegisterNativeProperty(name, "Width",
                    (_, args) =>
                    {
                        var state = ToolbarItemMethods.GetState(args[0].AsObject)!;
                        // Only Label and SearchField kinds report their stored width; any other
                        // kind reads as 0.
                        return Value.Int(state.Kind is ToolbarItemKind.Label or ToolbarItemKind.SearchField ? state.Width : 0);
                    });
                vm.RegisterNativePropertySetter(name, "Width",
                    (_, args) =>
                    {
                        var state = ToolbarItemMethods.GetState(args[0].AsObject)!;
                        // A Label takes the raw integer without type checking, while a search
                        // field validates it first. Both clamp negatives, so -5 is stored as 0.
                        // The setter returns the assigned value, not the clamped one.
                        state.Width = state.Kind == ToolbarItemKind.Label
                            ? Math.Max(0, (int)args[1].AsInt)
                            : (int)Math.Max(0, ControlMethods.RequireIntPropertyValue(args[1], name, "Width"));
                        return args[1];
                    });
            }
            // Overflow and OverflowPriority are shared by all three item classes and live in the
            // common toolbar item state.
            foreach (var name in new[] { "ToolbarSegmentedButton", "ToolbarLabel", "ToolbarSearchField" })
            {
                vm.RegisterNativeProperty(name, "Overflow",
                    (_, args) =>
                    {
                        var state = ToolbarItemMethods.GetState(args[0].AsObject)!;
                        return Value.Int(state.Overflow);
                    });
                vm.RegisterNativePropertySetter(name, "Overflow",
                    (_, args) =>
                    {
                        var state = ToolbarItemMethods.GetState(args[0].AsObject)!;
                        // Normalise keeps only Always (1) and Never (2). Any other value, such as
                        // 7, is stored as Automatic (0).
                        state.Overflow = ToolbarItemOverflowMethods.Normalise((int)
                            ControlMethods.RequireIntPropertyValue(
                                args[1],
                                args[0].AsObject.Class.Name,
                                "Overflow"));
                        return args[1];
                    });
                vm.RegisterNativeProperty(name, "OverflowPriority",
                    (_, args) =>
                    {
                        var state = ToolbarItemMethods.GetState(args[0].AsObject)!;
                        return Value.Dbl(state.OverflowPriority);
                    });
                vm.RegisterNativePropertySetter(name, "OverflowPriority",
                    (_, args) =>
                    {
                        var state = ToolbarItemMethods.GetState(args[0].AsObject)!;
                        var value = ControlMethods.RequireFloatPropertyValue(
                            args[1],
                            args[0].AsObject.Class.Name,
                            "OverflowPriority");
                        // Values outside 0 to 1 are reset to 0.0 rather than clamped, so 1.5
                        // becomes 0.0. NaN fails both comparisons and also becomes 0.0.
                        state.OverflowPriority = value is >= 0.0 and <= 1.0 ? value : 0.0;
                        return args[1];
                    });
            }

            // Adds the search-field-only properties on top of the shared ones registered above.
            ToolbarSearchFieldState.Register(vm);
        }

        // Refreshes the item's segment snapshot and notifies
        // SelectionChanged handlers when the selection changed.
        internal static void SegmentsChanged(
            TelsarenInstance instance,
            SegmentedButtonModel model,
            bool selectionChanged)
        {
            // A model update can arrive for an instance with no toolbar state, or one whose native
            // storage is already released. Both cases are ignored.
            var item = ToolbarItemMethods.GetState(instance);
            if (item is null || item.NativeStorageReleased)
                return;

            // Carry only an immutable snapshot to Avalonia. The actor-owned
            // SegmentedButtonModel remains the sole mutable source of truth.
            item.Segments = new ToolbarSegmentSnapshot(
                model.Rows.ToArray(),
                model.Multiple,
                model.EqualSegmentWidths,
                model.Revision);
            // Tells observers the item changed so the presentation can pick up the new snapshot.
            item.NotifyChanged();

            // Only selection changes raise SelectionChanged; other updates
            // stay silent.
            if (selectionChanged && SegmentEvents.TryGetValue(instance, out var fire))
                fire();
        }

        /// <summary>
        /// Stores a per-instance action that SegmentsChanged invokes. AddOrUpdate replaces any
        /// earlier action for the same instance, so binding twice never fires twice.
        /// </summary>
        internal static void BindSegmentEvents(VM.VM vm, ToolbarItemState state)
        {
            SegmentEvents.AddOrUpdate(state.Instance, () =>
            {
                // Handlers are checked at fire time, so when none are attached nothing is queued
                // at all.
                if (!ControlMethods.HasEventHandlers(state.Instance, "SelectionChanged"))
                    return;

                vm.EnqueueCallback(_ =>
                {
                    // Checked again at delivery, because the item may be released between queueing
                    // and running the callback.
                    if (!state.NativeStorageReleased)
                        ControlMethods.FireEvent(vm, state.Instance, "SelectionChanged");
                });
            });
        }
    }

    /// <summary>
    /// Owns the Avalonia TextBox behind a ToolbarSearchField. It turns user edits, Enter and Escape
    /// into queued VM events. Each queued event is dropped if the item's attachment or presentation
    /// has changed since it was queued.
    /// </summary>
    internal sealed class ToolbarSearchFieldState : IDisposable
    {
        private readonly VM.VM _vm;
        private readonly ToolbarItemState _item;
        /// <summary>
        /// Starts true, so a new field gets a clear button until the HasClearButton property turns
        /// it off.
        /// </summary>
        private bool _hasClearButton = true;
        /// <summary>
        /// While true, text changes update the clear button but raise no TextChanged event.
        /// </summary>
        private bool _initialising;
        /// <summary>
        /// True only during ApplyEdit. Events queued then count as programmatic and skip the
        /// presentation checks.
        /// </summary>
        private bool _programmatic;
        private bool _presented;
        /// <summary>
        /// Bumped on every real change of _presented. Native events queued under an older value are
        /// dropped.
        /// </summary>
        private long _presentationRevision;

        internal TextBox View { get; }
        /// <summary>
        /// Reads synchronously on the UI thread and maps a null Text to the empty string.
        /// </summary>
        internal string Text => Dispatcher.UIThread.Invoke(() => View.Text ?? "");

        internal ToolbarSearchFieldState(VM.VM vm, ToolbarItemState item)
        {
            _vm = vm;
            _item = item;
            // The TextBox is built and wired on the UI thread, because Avalonia controls must be
            // created and touched there.
            View = Dispatcher.UIThread.Invoke(() =>
            {
                var box = new TextBox
                {
                    PlaceholderText = "Search",
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                box.InnerLeftContent = SearchFieldMethods.CreateMagnifierIcon(box);
                box.PropertyChanged += OnPropertyChanged;
                box.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, OnKeyDown, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
                return box;
            });
            // Registers the TextBox as this instance's control in the shared state table. This
            // lets the generic control helpers reach it.
            ControlMethods.StateTable.AddOrUpdate(
                item.Instance,
                Dispatcher.UIThread.Invoke(() => new ControlState { AvaloniaControl = View }));
            // Sets the initial clear-button presence and visibility for the starting empty text.
            Dispatcher.UIThread.Invoke(UpdateClearButton);
        }

        /// <summary>
        /// A read-only change only refreshes the clear button. A text change also refreshes it and
        /// then queues TextChanged, unless it is suppressed or the old and new strings are equal.
        /// </summary>
        private void OnPropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == TextBox.IsReadOnlyProperty)
                UpdateClearButton();

            if (e.Property != TextBox.TextProperty)
                return;

            UpdateClearButton();

            if (_initialising)
                return;

            var oldValue = e.OldValue as string ?? "";
            var newValue = e.NewValue as string ?? "";
            if (!string.Equals(oldValue, newValue, StringComparison.Ordinal))
                QueueEvent("TextChanged");
        }

        /// <summary>
        /// Enter raises Pressed without marking the key handled. Escape clears only when
        /// CanUserClear allows it, and only then is the key marked handled.
        /// </summary>
        private void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Handled)
                return;
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                QueueEvent("Pressed");
                return;
            }
            if (e.Key != Avalonia.Input.Key.Escape || !CanUserClear())
                return;
            ClearFromUser();
            e.Handled = true;
        }

        // Expanded-toolbar visibility depends on whether the search item is
        // currently editable. Rebuilding an existing Avalonia subtree merely to
        // add or remove the clear button would invalidate focus and selection
        // state; replace the button's presentation in place when appropriate.
        private void UpdateClearButton()
        {
            // The button is created lazily, the first time a clear button is wanted. Once created
            // it is kept, and turning the option off later only hides it.
            if (View.InnerRightContent is not Button && _hasClearButton)
                View.InnerRightContent = SearchFieldMethods.CreateClearButton(View, false, ClearFromUser);

            if (View.InnerRightContent is Button button)
                button.IsVisible = _hasClearButton && !View.IsReadOnly && !string.IsNullOrEmpty(View.Text);
        }

        /// <summary>
        /// Unlike the visibility rule above, this also requires the field to be enabled. A visible
        /// button on a disabled field does nothing.
        /// </summary>
        private bool CanUserClear()
            => _hasClearButton && !View.IsReadOnly && View.IsEnabled && !string.IsNullOrEmpty(View.Text);

        /// <summary>
        /// Setting Text fires OnPropertyChanged, which may queue TextChanged first. Cleared is then
        /// queued after it, so handlers see TextChanged before Cleared.
        /// </summary>
        private void ClearFromUser()
        {
            if (!CanUserClear())
                return;
            View.Text = "";
            QueueEvent("Cleared");
        }

        /// <summary>
        /// Records the attachment revision, whether the edit is native, and the presentation
        /// revision at queue time. The callback compares these with the values current at delivery.
        /// </summary>
        private void QueueEvent(string name)
        {
            var revision = _item.AttachmentRevision;
            var native = !_programmatic;
            var presentation = _presentationRevision;

            // Native edits before the item has been installed, or while the
            // Avalonia field is detached, are display backlog and not App input.
            if (native && !_presented)
                return;

            _vm.EnqueueCallback(_ =>
            {
                if (_item.NativeStorageReleased ||
                    revision != _item.AttachmentRevision ||
                    (native && presentation != _presentationRevision))
                {
                    return;
                }
                // Text is re-read from the view at delivery time, so handlers see the latest text
                // rather than the value at the moment of the edit.
                // The field shows its own text, so the toolbar is not rebuilt for it (a rebuild
                // would take the field's focus while the user types).
                _item.Text = Text;
                ControlMethods.FireEvent(_vm, _item.Instance, name);
            });
        }

        /// <summary>
        /// Only a real change counts, so repeated calls with the same value keep pending native
        /// events valid.
        /// </summary>
        internal void SetPresented(bool value)
        {
            if (_presented == value)
                return;
            _presented = value;
            // Generation only grows. Epoch alternation would resurrect stale
            // callbacks after an odd number of hide/show cycles.
            _presentationRevision++;
        }

        /// <summary>
        /// The handler check runs on the calling thread before marshalling. With no TextChanged
        /// handler the edit runs as initialising and queues nothing. With a handler it queues a
        /// programmatic TextChanged even while the field is hidden. The previous _initialising
        /// value is restored, so a nested call leaves an outer suppression in place.
        /// </summary>
        internal void ApplyEdit(Action<TextBox> edit)
        {
            var notify = ControlMethods.HasEventHandlers(_item.Instance, "TextChanged");
            Dispatcher.UIThread.Invoke(() =>
            {
                var previousInit = _initialising;
                _initialising |= !notify;
                _programmatic = true;
                try
                {
                    edit(View);
                }
                finally
                {
                    _programmatic = false;
                    _initialising = previousInit;
                }
            });
        }

        /// <summary>
        /// The value is fitted to the field's maximum length before it is assigned, so the stored
        /// text never exceeds that limit.
        /// </summary>
        internal void SetText(string value)
            => ApplyEdit(view => view.Text = TextBoxControlHelpers.ApplyMaximumCharactersAllowed(view, value));

        /// <summary>
        /// Copies placeholder, read-only state, clear-button option, length limit, text and
        /// selection from another search field state. This happens on the UI thread with
        /// TextChanged suppressed throughout.
        /// </summary>
        internal void CopyFrom(ToolbarSearchFieldState source)
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                _initialising = true;
                try
                {
                    View.PlaceholderText = source.View.PlaceholderText;
                    View.IsReadOnly = source.View.IsReadOnly;
                    _hasClearButton = source._hasClearButton;
                    // Configure the new native control to the same capacity
                    // before restoring its Telsaren-visible value exactly.
                    TextBoxControlHelpers.SetMaximumCharactersAllowed(View, source.View.MaxLength);
                    View.Text = source.View.Text;
                    // Selection is restored after the text, because assigning Text can reset the
                    // selection.
                    View.SelectionStart = source.View.SelectionStart;
                    View.SelectionEnd = source.View.SelectionEnd;
                    UpdateClearButton();
                }
                finally
                {
                    _initialising = false;
                }
            });
        }

        /// <summary>
        /// Posts the teardown without waiting. It detaches both handlers and removes the clear
        /// button from the TextBox.
        /// </summary>
        public void Dispose()
        {
            Dispatcher.UIThread.Post(() =>
            {
                View.PropertyChanged -= OnPropertyChanged;
                View.RemoveHandler(Avalonia.Input.InputElement.KeyDownEvent, OnKeyDown);
                View.InnerRightContent = null;
            });
        }

        /// <summary>
        /// Each getter and setter here reads or writes the TextBox synchronously on the UI thread.
        /// The exception is HasClearButton's getter, which reads the field directly.
        /// </summary>
        internal static void Register(VM.VM vm)
        {
            vm.RegisterNativeProperty("ToolbarSearchField", "Text",
                (_, args) => Value.Str(Require(args[0]).Text));
            vm.RegisterNativePropertySetter("ToolbarSearchField", "Text", (_, args) =>
            {
                var data = Require(args[0]);
                data.SetText(ControlMethods.RequireStringPropertyValue(args[1], "ToolbarSearchField", "Text"));
                return args[1];
            });

            vm.RegisterNativeProperty("ToolbarSearchField", "PlaceholderText", (_, args) =>
            {
                var data = Require(args[0]);
                return Value.Str(Dispatcher.UIThread.Invoke(() => data.View.PlaceholderText ?? ""));
            });
            vm.RegisterNativePropertySetter("ToolbarSearchField", "PlaceholderText", (_, args) =>
            {
                var data = Require(args[0]);
                var value = ControlMethods.RequireStringPropertyValue(args[1], "ToolbarSearchField", "PlaceholderText");
                Dispatcher.UIThread.Invoke(() => data.View.PlaceholderText = value);
                return args[1];
            });

            vm.RegisterNativeProperty("ToolbarSearchField", "ReadOnly", (_, args) =>
            {
                var data = Require(args[0]);
                return Value.Bool(Dispatcher.UIThread.Invoke(() => data.View.IsReadOnly));
            });
            vm.RegisterNativePropertySetter("ToolbarSearchField", "ReadOnly", (_, args) =>
            {
                var data = Require(args[0]);
                var value = ControlMethods.RequireBoolPropertyValue(args[1], "ToolbarSearchField", "ReadOnly");
                Dispatcher.UIThread.Invoke(() => data.View.IsReadOnly = value);
                return args[1];
            });

            vm.RegisterNativeProperty("ToolbarSearchField", "HasClearButton",
                (_, args) => Value.Bool(Require(args[0])._hasClearButton));
            vm.RegisterNativePropertySetter("ToolbarSearchField", "HasClearButton", (_, args) =>
            {
                var data = Require(args[0]);
                var value = ControlMethods.RequireBoolPropertyValue(args[1], "ToolbarSearchField", "HasClearButton");
                Dispatcher.UIThread.Invoke(() =>
                {
                    // The option and the button refresh run together on the UI thread, so the
                    // button's visibility matches the new value.
                    data._hasClearButton = value;
                    data.UpdateClearButton();
                });
                return args[1];
            });

            TextBoxControlHelpers.RegisterMaximumCharactersAllowedProperty(vm, "ToolbarSearchField");
            TextBoxControlHelpers.RegisterTextSelectionProperties(vm, "ToolbarSearchField");
            // Routing this setter through ApplyEdit means any truncation caused by a lower limit
            // is handled like a programmatic edit.
            vm.RegisterNativePropertySetter("ToolbarSearchField", "MaximumCharactersAllowed", (_, args) =>
            {
                var maximum = ControlMethods.RequireIntPropertyValue(
                    args[1],
                    "ToolbarSearchField",
                    "MaximumCharactersAllowed");
                Require(args[0]).ApplyEdit(view
                    => TextBoxControlHelpers.SetMaximumCharactersAllowed(view, maximum));
                return args[1];
            });
            vm.RegisterNativePropertySetter("ToolbarSearchField", "SelectedText", (_, args) =>
            {
                var data = Require(args[0]);
                var value = ControlMethods.RequireStringPropertyValue(
                    args[1],
                    "ToolbarSearchField",
                    "SelectedText");
                // The inserted text is first fitted to the remaining capacity, then the whole text
                // is coerced to the limit.
                data.ApplyEdit(view =>
                {
                    view.SelectedText = TextBoxControlHelpers.ApplyMaximumCharactersAllowedToSelectedText(view, value);
                    TextBoxControlHelpers.CoerceTextToMaximumCharactersAllowed(view);
                });
                return args[1];
            });

            vm.RegisterNativeMethod("ToolbarSearchField", "Clear", 0, (_, args) =>
            {
                // Clearing from code goes through SetText, so it raises TextChanged only when
                // handlers exist, and never raises Cleared.
                Require(args[0]).SetText("");
                return Value.NothingValue;
            });
        }

        /// <summary>
        /// Expects a receiver built by the SearchField constructor, which is the only place Search
        /// is assigned.
        /// </summary>
        internal static ToolbarSearchFieldState Require(Value value)
            => ToolbarItemMethods.GetState(value.AsObject)!.Search!;
    }

    /// <summary>
    /// Built-in enum for toolbar Standard,Compact.
    /// </summary>
    internal static class ToolbarDensityMethods
    {
        /// <summary>
        /// These must match the field values declared in Register, which Normalise compares
        /// against.
        /// </summary>
        internal const int Standard = 0;
        internal const int Compact = 1;

        public static void Register(VM.VM vm)
        {
            var cls = new VM.TelsarenClass("ToolbarDensity") { IsAbstract = true, IsEnum = true };
            cls.AddDeclaredField("Standard", VM.Value.Int(0));
            cls.AddDeclaredField("Compact", VM.Value.Int(1));
            vm.RegisterBuiltInClass(cls);
        }

        /// <summary>
        /// Any value other than Compact (1) becomes Standard, so 5 maps to 0.
        /// </summary>
        internal static int Normalise(int value)
            => value == Compact ? Compact : Standard;
    }

    /// <summary>
    /// Built-in enum for toolbar item Overflow in the toolbar Automatic,Always,Never.
    /// </summary>
    internal static class ToolbarItemOverflowMethods
    {
        /// <summary>
        /// These must match the field values declared in Register.
        /// </summary>
        internal const int Automatic = 0;
        internal const int Always = 1;
        internal const int Never = 2;

        public static void Register(VM.VM vm)
        {
            var cls = new VM.TelsarenClass("ToolbarItemOverflow") { IsAbstract = true, IsEnum = true };
            cls.AddDeclaredField("Automatic", VM.Value.Int(0));
            cls.AddDeclaredField("Always", VM.Value.Int(1));
            cls.AddDeclaredField("Never", VM.Value.Int(2));
            vm.RegisterBuiltInClass(cls);
        }

        /// <summary>
        /// Only Always and Never are kept. Negative or unknown values fall back to Automatic.
        /// </summary>
        internal static int Normalise(int value)
            => value is Always or Never ? value : Automatic;
    }
}
