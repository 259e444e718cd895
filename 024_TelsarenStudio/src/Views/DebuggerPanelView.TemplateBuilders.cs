/*
 * Builds in code the visual tree for one debugger variable entry. A Panel stacks two overlapping
 * children: a group heading and a four-column variable row. Their visibility is bound to IsGroup
 * and its negation, so only one shows at a time. Text comes from reflection bindings to Name, Type
 * and Value on the row's data context. Muted colours follow the SecondaryText resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace Telsaren.Studio.Views;

public partial class DebuggerPanelView : UserControl
{
    private partial class TemplateBuilders
    {
        public static object BuildVariableRow(IServiceProvider serviceProvider)
        {
            // Panel lays its children over each other in the same space, and MinHeight keeps a row
            // 20 tall even when every bound text is empty.
            var panel = new Panel { MinHeight = 20.0 };

            var groupName = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            groupName.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
            // The resource observable re-applies the brush whenever the SecondaryText resource
            // changes, which a fixed brush assigned once would not do.
            groupName.Bind(TextBlock.ForegroundProperty, groupName.GetResourceObservable("SecondaryText"));
            groupName.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsGroup"));
            panel.Children.Add(groupName);

            // Name and value share the width left after the fixed 80 for type and the equals
            // sign's own width, two parts to one: with 300 left, name gets 200 and value 100.
            var variableRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,80,Auto,*"),
                ColumnSpacing = 6.0
            };
            // The "!" negates IsGroup, so this row hides exactly when the group heading shows.
            variableRow.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsGroup"));
            panel.Children.Add(variableRow);

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameText, 0);
            nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
            variableRow.Children.Add(nameText);

            var typeText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(typeText, 1);
            typeText.Bind(TextBlock.TextProperty, new ReflectionBinding("Type"));
            typeText.Bind(TextBlock.ForegroundProperty, typeText.GetResourceObservable("SecondaryText"));
            variableRow.Children.Add(typeText);

            var equalsText = new TextBlock
            {
                Text = "=",
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(equalsText, 2);
            equalsText.Bind(TextBlock.ForegroundProperty, equalsText.GetResourceObservable("SecondaryText"));
            variableRow.Children.Add(equalsText);

            var valueText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(valueText, 3);
            valueText.Bind(TextBlock.TextProperty, new ReflectionBinding("Value"));
            variableRow.Children.Add(valueText);

            return panel;
        }
    }
}
