/*
 * Shows a window where the user picks one or more event definitions for a class and sees details
 * of the current selection. The constructor that takes a class name wires the list, the buttons,
 * Enter and double-tap. Each selection change recomputes SelectedEvents, which ConfirmSelection
 * checks before it closes the window. After the window closes, callers read Confirmed and
 * SelectedEvents.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Telsaren.Studio.Views
{
    public partial class EventHandlerPickerDialog : Window
    {
        /// <summary>
        /// Holds the caller's list, so GetSelectedEvents returns picks in list order rather than in
        /// click order.
        /// </summary>
        private List<EventDefinitionItem> _events = new();

        public bool Confirmed { get; private set; }
        /// <summary>
        /// Starts empty, so ConfirmSelection does nothing until a selection change fills this.
        /// </summary>
        public IReadOnlyList<EventDefinitionItem> SelectedEvents { get; private set; } = System.Array.Empty<EventDefinitionItem>();

        /// <summary>
        /// Only loads the XAML; with no handlers wired, the list and buttons do nothing.
        /// </summary>
        public EventHandlerPickerDialog()
        {
            InitializeComponent();
        }

        public EventHandlerPickerDialog(string className, List<EventDefinitionItem> events) : this()
        {
            _events = events;
            this.FindControl<TextBlock>("TitleText").Text = $"Add Event Handler to {className}";

            var listBox = this.FindControl<ListBox>("EventList");
            listBox.ItemsSource = events;

            var sigText = this.FindControl<TextBlock>("SignatureText");
            var sourceText = this.FindControl<TextBlock>("SourceText");
            var descText = this.FindControl<TextBlock>("DescriptionText");
            var okButton = this.FindControl<Button>("OkButton");

            // Give the selected list item focus once the dialog finishes opening.
            Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(
                () => listBox.ContainerFromIndex(listBox.SelectedIndex)?.Focus(),
                Avalonia.Threading.DispatcherPriority.Loaded);

            // Rebuilds SelectedEvents on every change, enables OK only when something is picked,
            // and shows full details for one item, a count for several, or blank text for none.
            listBox.SelectionChanged += (_, _) =>
            {
                SelectedEvents = GetSelectedEvents(listBox);
                okButton.IsEnabled = SelectedEvents.Count > 0;
                if (SelectedEvents.Count == 1)
                {
                    var ev = SelectedEvents[0];
                    sigText.Text = ev.Signature;
                    sourceText.Text = $"Defined in: {ev.Source}";
                    descText.Text = ev.Description ?? "";
                }
                else if (SelectedEvents.Count > 1)
                {
                    sigText.Text = $"{SelectedEvents.Count} events selected";
                    sourceText.Text = "";
                    descText.Text = "Handlers will be added for each selected event.";
                }
                else
                {
                    sigText.Text = "";
                    sourceText.Text = "";
                    descText.Text = "";
                }
            };

            okButton.Click += (_, _) => ConfirmSelection();
            // Confirmed is only ever set true by ConfirmSelection, so any other way of closing
            // leaves it false.
            this.FindControl<Button>("CancelButton").Click += (_, _) => { Confirmed = false; Close(); };

            // Confirm with Enter in the list
            listBox.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                // Only a bare Enter confirms. The handler uses the tunnel phase, so it runs before
                // the ListBox's own key handling, and marking the key handled keeps the list from
                // also acting on it.
                if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
                {
                    e.Handled = true;
                    ConfirmSelection();
                }
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

            // Allow double-click to confirm
            listBox.DoubleTapped += (_, _) => ConfirmSelection();

            // Select first item
            if (events.Count > 0)
                listBox.SelectedIndex = 0;
        }

        private void ConfirmSelection()
        {
            // With nothing selected, Enter or a double-tap leaves the dialog open.
            if (SelectedEvents.Count == 0) return;
            Confirmed = true;
            Close();
        }

        private List<EventDefinitionItem> GetSelectedEvents(ListBox listBox)
        {
            var selected = listBox.SelectedItems;
            if (selected == null) return new();

            // Items are matched by their type's equality. For list A, B, C with C then A selected,
            // the result is [A, C].
            var selectedSet = selected.OfType<EventDefinitionItem>().ToHashSet();
            return _events.Where(e => selectedSet.Contains(e)).ToList();
        }
    }
}
