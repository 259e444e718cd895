using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Shared <see cref="IValueConverter"/> instances used by the panel
/// XAML templates. View code can reference them via
/// <c>{x:Static vm:MemberNodeKindConverters.ToBold}</c>.
/// </summary>
public static class MemberNodeKindConverters
{
    /// <summary>
    /// Maps <see cref="MemberNodeKind"/> → bold for category headers, regular
    /// for everything else: only the root rows are bolded on the class outline tab.
    /// </summary>
    public static readonly IValueConverter ToBold =
        new FuncValueConverter<MemberNodeKind, FontWeight>(kind =>
            kind == MemberNodeKind.CategoryHeader ? FontWeight.Bold : FontWeight.Normal);
}
