/*
 * A modal editor turns a serialised MeterBar threshold or segment list into editable rows, and OK
 * returns the re-serialised text as the dialog result. Each row holds text only and is parsed when
 * OK is pressed. Every add, move or remove rebuilds the whole grid from _items. Threshold mode
 * hides the tag box and the reorder buttons.
 */
using System; using System.Collections.Generic; using System.Linq; using Avalonia.Controls; using Avalonia.Layout; using Telsaren.Studio.Services; using Telsaren.StdLib; using System.Globalization; namespace Telsaren.Studio.Views;
internal sealed class MeterBarItemsDialog:Window{private readonly List<Row>_items;private readonly StackPanel _rows=new StackPanel{Spacing=8};private readonly TextBlock _error=new TextBlock{TextWrapping=Avalonia.Media.TextWrapping.Wrap};private readonly bool _thresholds;
 /// <summary>
 /// Parse errors from any row are caught here and shown in _error, so the dialog stays open. Only
 /// on success does Close(result) hand the serialised string back. Add is ignored once 32 rows
 /// exist.
 /// </summary>
 internal MeterBarItemsDialog(string value,bool thresholds){_thresholds=thresholds;_items=thresholds?MeterBarLayout.Thresholds(value).Select(t=>Create(t.Minimum,t.Colour,t.Label,"")).ToList():MeterBarLayout.Segments(value).Select(s=>Create(s.Amount,s.Colour,s.Label,s.Tag)).ToList();Title=thresholds?"MeterBar Thresholds":"MeterBar Segments";Width=800;Height=480;MinWidth=650;MinHeight=280;WindowStartupLocation=WindowStartupLocation.CenterOwner;var root=new DockPanel{Margin=new Avalonia.Thickness(16)};var footer=new StackPanel{Spacing=8};footer.Children.Add(_error);var actions=new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,Spacing=8,HorizontalAlignment=HorizontalAlignment.Right};var add=new Button{Content="Add Item",Name="AddMeterItem"};add.Click+=(_,_)=>{if(_items.Count<32){_items.Add(new Row());Rebuild();}};var cancel=new Button{Content="Cancel",IsCancel=true};cancel.Click+=(_,_)=>Close();var ok=new Button{Content="OK",IsDefault=true};ok.Click+=(_,_)=>{try{Close(_thresholds?MeterBarLayout.SerialiseThresholds(_items.Select(r=>new MeterThreshold(Number(r),Colour(r),r.Label))):MeterBarLayout.SerialiseSegments(_items.Select(r=>new MeterSegment(Number(r),Colour(r),r.Label,r.Tag))));}catch(Exception error)when(error is FormatException or OverflowException or Telsaren.VM.RuntimeError){_error.Text=error.Message;}};
 actions.Children.Add(add);actions.Children.Add(cancel);actions.Children.Add(ok);footer.Children.Add(actions);DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);root.Children.Add(new ScrollViewer{Content=_rows});Content=root;Rebuild();}
 /// <summary>
 /// The colour uint keeps alpha in its top byte, so it is written as RGB then alpha. For example,
 /// 0xFF2563EB gives "#2563EBFF". "R" with the invariant culture keeps the number round-trippable.
 /// </summary>
 private static Row Create(double number,uint colour,string label,string tag)=>new Row{Number=number.ToString("R",CultureInfo.InvariantCulture),Colour=$"#{colour&0xFFFFFFu:X6}{colour>>24:X2}",Label=label,Tag=tag};
 /// <summary>
 /// The controls are rebuilt from _items each time, so row indices in names and closures always
 /// match list positions.
 /// </summary>
 private void Rebuild(){_rows.Children.Clear();_rows.Children.Add(new TextBlock{Text=_thresholds?"Inclusive lower bound    Colour    Severity label":"Amount    Colour    Label    String tag    Order"});
 // i is a per-iteration copy for the click closures below. Using index itself would capture the
 // loop variable's final value.
 for(int index=0;index<_items.Count;index++){int i=index;var item=_items[index];var row=new Grid{ColumnDefinitions=new ColumnDefinitions("*,*,2*,2*,100"),ColumnSpacing=8};
 // Edits are written straight back to the Row, so typed text survives the next Rebuild.
 var number=new TextBox{Text=item.Number,Name="MeterAmount"+index};number.PropertyChanged+=(_,change)=>{if(change.Property==TextBox.TextProperty)item.Number=number.Text??"";};
 var colour=new TextBox{Text=item.Colour,Name="MeterColour"+index,MaxLength=9};colour.PropertyChanged+=(_,change)=>{if(change.Property==TextBox.TextProperty)item.Colour=colour.Text??"";};
 var label=new TextBox{Text=item.Label,Name="MeterLabel"+index,MaxLength=128};label.PropertyChanged+=(_,change)=>{if(change.Property==TextBox.TextProperty)item.Label=label.Text??"";};
 var tag=new TextBox{Text=item.Tag,MaxLength=128,IsVisible=!_thresholds};tag.PropertyChanged+=(_,change)=>{if(change.Property==TextBox.TextProperty)item.Tag=tag.Text??"";};
 // Reorder buttons are disabled at the list ends, so the i-1 and i+1 swaps below stay in range.
 var tools=new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,Spacing=2};var up=new Button{Content="↑",Padding=new Avalonia.Thickness(5),IsEnabled=index>0,IsVisible=!_thresholds};var down=new Button{Content="↓",Padding=new Avalonia.Thickness(5),IsEnabled=index+1<_items.Count,IsVisible=!_thresholds};var remove=new Button{Content="×",Padding=new Avalonia.Thickness(5)};
 up.Click+=(_,_)=>{var previous=_items[i-1];_items[i-1]=_items[i];_items[i]=previous;Rebuild();};down.Click+=(_,_)=>{var next=_items[i+1];_items[i+1]=_items[i];_items[i]=next;Rebuild();};remove.Click+=(_,_)=>{_items.RemoveAt(i);Rebuild();};
 tools.Children.Add(up);tools.Children.Add(down);tools.Children.Add(remove);Control[] cells={number,colour,label,tag,tools};for(int c=0;c<cells.Length;c++){Grid.SetColumn(cells[c],c);row.Children.Add(cells[c]);}_rows.Children.Add(row);}}
 /// <summary>
 /// Bad text throws FormatException, which the OK handler reports.
 /// </summary>
 private static double Number(Row row)=>double.Parse(row.Number,NumberStyles.Float,CultureInfo.InvariantCulture);
 /// <summary>
 /// Only the shape is checked here: a leading '#' and a length of 7 or 9. Any other form is
 /// rejected before ParseCss is called.
 /// </summary>
 private static uint Colour(Row row){if(row.Colour.Length is not (7 or 9)||row.Colour[0]!='#')throw new FormatException("Use #RRGGBB or #RRGGBBAA colours.");return RadialGaugeLayout.ParseCss(row.Colour);}
 /// <summary>
 /// New rows start at 0 with an opaque blue.
 /// </summary>
 private sealed class Row{public string Number="0",Colour="#2563EBFF",Label="",Tag="";}}
