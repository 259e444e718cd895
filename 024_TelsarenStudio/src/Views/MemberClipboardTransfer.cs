using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Copies the members selected in a code tab's member sidebar to the clipboard as source text:
/// each member's opener, body and closer, members separated by a blank line. The set is the one
/// that Cut then deletes (ItemTabViewModel.CutSelectedMemberSidebarSelection).
/// </summary>
internal static class MemberClipboardTransfer
{
    internal static async Task<bool> WriteSelectionAsync(IClipboard clipboard, ItemTabViewModel tab)
    {
        var members = tab.GetMemberSidebarSelection();
        if (members.Count == 0)
            return false;
        var text = string.Join("\n\n", members.Select(member =>
            string.Join("\n", new[] { member.OpenerText, member.Body, member.CloserText }.Where(part => part.Length > 0))));
        await clipboard.SetTextAsync(text);
        return true;
    }
}
