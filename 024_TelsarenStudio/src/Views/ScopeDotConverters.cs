using System.Linq;
using Avalonia.Data.Converters;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The navigator row's scope dots: a dot shows while its row is selected and the row's
/// declaration has that scope. The values are the row's IsSelected and its DeclarationScope.
/// </summary>
internal static class ScopeDotConverters
{
    public static readonly IMultiValueConverter IsPrivateSelected = ForScope(MemberScope.Private);

    public static readonly IMultiValueConverter IsProtectedSelected = ForScope(MemberScope.Protected);

    private static IMultiValueConverter ForScope(MemberScope scope) =>
        new FuncMultiValueConverter<object?, bool>(values =>
        {
            var valueList = values.ToList();
            return valueList.Count >= 2 && valueList[0] is true && valueList[1] is MemberScope actual && actual == scope;
        });
}
