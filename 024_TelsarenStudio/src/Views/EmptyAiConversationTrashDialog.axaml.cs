/*
 * Shows a confirmation window for permanently emptying the local AI conversation trash; Confirmed
 * stays false unless the Empty button closed it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Telsaren.Studio.Views
{
    public partial class EmptyAiConversationTrashDialog : Window
    {
        public bool Confirmed { get; private set; }

        /// <summary>
        /// Delegates with a count of zero, which yields the plural wording.
        /// </summary>
        public EmptyAiConversationTrashDialog()
            : this(0)
        {
        }

        public EmptyAiConversationTrashDialog(int conversationCount)
        {
            InitializeComponent();
            this.FindControl<TextBlock>("MessageText")!.Text = conversationCount == 1
                ? "Permanently delete the conversation in Studio's local AI conversation trash?"
                : $"Permanently delete all {conversationCount} conversations in Studio's local AI conversation trash?";
            this.FindControl<Button>("EmptyButton")!.Click += (_, _) =>
            {
                // Set before Close so a caller reading it after the window closes sees the choice.
                Confirmed = true;
                Close();
            };
            this.FindControl<Button>("CancelButton")!.Click += (_, _) => Close();
        }
    }
}
