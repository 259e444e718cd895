#pragma warning disable 1591

namespace Telsaren.Studio.Views {
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;

    public partial class ChatPanelView : UserControl {
        private static Control BuildTitleItem() {
            var root = new StackPanel();
            root.MaxWidth = 250;
            root.HorizontalAlignment = HorizontalAlignment.Left;

            var title = new TextBlock();
            root.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontSize = 12;
            title.FontWeight = FontWeight.DemiBold;
            title.TextTrimming = TextTrimming.CharacterEllipsis;

            var subtitle = new TextBlock();
            root.Children.Add(subtitle);
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitle.FontSize = 10;
            subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("SecondaryText"));
            subtitle.TextTrimming = TextTrimming.CharacterEllipsis;

            return root;
        }

        private static Control BuildDescriptionItem() {
            var root = new StackPanel();
            root.MaxWidth = 190;
            root.Bind(ToolTip.TipProperty, new Binding("Name"));

            var name = new TextBlock();
            root.Children.Add(name);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.FontSize = 12;
            name.FontWeight = FontWeight.DemiBold;
            name.TextTrimming = TextTrimming.CharacterEllipsis;

            var description = new TextBlock();
            root.Children.Add(description);
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.FontSize = 10;
            description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("SecondaryText"));
            description.TextTrimming = TextTrimming.CharacterEllipsis;

            return root;
        }
    }
}
#pragma warning restore 1591
