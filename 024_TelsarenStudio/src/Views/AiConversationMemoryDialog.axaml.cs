/*
 * Shows an Avalonia window where a conversation summary is reviewed or edited, and hands the
 * accepted text back through ResultSummary. The mode picks the title, the primary button's label
 * and its accessible name. A counter tracks the text length as the user types. The primary button
 * rejects blank or over-long text with an inline message; otherwise it stores the text and closes.
 * Cancel closes without setting a result.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Telsaren.Studio.Views
{
    public partial class AiConversationMemoryDialog : Window
    {
        /// <summary>
        /// Shared by the live counter and by the length check, so both show the same limit.
        /// </summary>
        private const int MaximumSummaryCharacters = 16000;

        /// <summary>
        /// Stays null unless the primary button accepts the text, so a caller can treat null as
        /// cancelled.
        /// </summary>
        public string? ResultSummary { get; private set; }

        public AiConversationMemoryDialog()
        {
            InitializeComponent();
        }

        internal AiConversationMemoryDialog(
            string summary,
            AiConversationMemoryDialogMode mode)
            : this()
        {
            // The null-forgiving lookups assume these names exist in the XAML; a missing one
            // throws on first use.
            var summaryBox = this.FindControl<TextBox>("SummaryBox")!;
            var primaryButton = this.FindControl<Button>("PrimaryButton")!;
            summaryBox.Text = summary;
            Title = mode == AiConversationMemoryDialogMode.ReviewForSend
                ? "Review Compact Summary"
                : "Edit Compact Summary";
            primaryButton.Content = mode == AiConversationMemoryDialogMode.ReviewForSend
                ? "Apply and send"
                : "Save";
            AutomationProperties.SetName(
                primaryButton,
                mode == AiConversationMemoryDialogMode.ReviewForSend
                    ? "Apply conversation summary and send"
                    : "Save conversation summary");
            // Fills the counter for the initial text, since the handler below only reacts to later
            // edits.
            UpdateCharacterCount(summaryBox.Text);
            summaryBox.PropertyChanged += (_, args) =>
            {
                if (args.Property == TextBox.TextProperty)
                    UpdateCharacterCount(summaryBox.Text);
            };
            primaryButton.Click += (_, _) =>
            {
                var editedSummary = summaryBox.Text ?? "";
                var validation = this.FindControl<TextBlock>("ValidationMessage")!;
                if (string.IsNullOrWhiteSpace(editedSummary))
                {
                    validation.Text = "The conversation summary cannot be empty.";
                    validation.IsVisible = true;
                    return;
                }
                // Length counts UTF-16 characters, so 16000 passes and 16001 is rejected.
                if (editedSummary.Length > MaximumSummaryCharacters)
                {
                    validation.Text =
                        $"The conversation summary cannot exceed {MaximumSummaryCharacters:N0} characters.";
                    validation.IsVisible = true;
                    return;
                }
                ResultSummary = editedSummary;
                Close();
            };
            this.FindControl<Button>("CancelButton")!.Click +=
                (_, _) => Close();
        }

        private void UpdateCharacterCount(string? text)
        {
            var counter = this.FindControl<TextBlock>("CharacterCount")!;
            // Null text shows as "0 / 16,000", with the digit grouping set by the current culture.
            counter.Text = $"{text?.Length ?? 0:N0} / {MaximumSummaryCharacters:N0}";
        }
    }
}
