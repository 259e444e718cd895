/*
 * Draws the preview chrome for the mobile page designer and handles the selection gestures on its
 * canvas. The status bar or vertical navigation bar, the large title and the keyboard are built as
 * controls and positioned on `_editorSurface` through `Place`. The notice list is rebuilt from the
 * view model's current notices. Pointer handlers on controls pick, toggle, open menus or start a
 * reorder drag. A press on bare page space starts a lasso whose state lives in `_lassoStart`,
 * `_lassoEnd`, `_lassoPointer` and `_lassoOriginalSelection`, and each move recomputes the
 * selection from the rectangle.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Shapes;
using Avalonia.Styling;
using Telsaren.Compiler;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Telsaren.Studio.Views;

public sealed partial class MobilePageDesignerView:UserControl
{
	private void DrawStatusBar()
	{
		MobileDesignerScenario scenario=_viewModel.EditingScenario;
		// Any placement other than horizontal gets the side bar instead, so a scenario shows a
		// status bar or a vertical bar, never both.
		if(scenario.NavigationBarPlacement!=MobileNavigationBarPlacement.Horizontal)
		{
			DrawVerticalBar();
			return;
		}

		// The bar is sized from the top safe inset, capped at the viewport height; insets under 20
		// or viewports narrower than 240 get no bar at all.
		double height=Math.Min(scenario.SafeInsetTop,scenario.ViewportHeight);
		if(height<20||scenario.ViewportWidth<240)
		{
			return;
		}

		Grid surface=new();
		surface.Name="MobileStatusBar";
		surface.ColumnDefinitions=new ColumnDefinitions("*,Auto,*");
		surface.IsHitTestVisible=false;
		surface.ClipToBounds=true;
		// One observable drives every text and icon colour, so all of them follow the dark or
		// light resource while the resource updates.
		IObservable<object?> foreground=surface.GetResourceObservable(scenario.IsDarkMode
			?"MobileDesignerStatusOnDark"
			:"MobileDesignerStatusOnLight");

		TextBlock Label(string text,string name)
		{
			TextBlock label=new();
			label.Name=name;
			label.Text=text;
			label.FontSize=14;
			label.VerticalAlignment=VerticalAlignment.Center;
			label.Bind(TextBlock.ForegroundProperty,foreground);
			return label;
		}

		SystemSymbolIcon Symbol(string symbol,double width)
		{
			SystemSymbolIcon icon=new()
			{
				Symbol=symbol,
				Width=width,
				Height=14,
				VerticalAlignment=VerticalAlignment.Center
			};
			icon.Bind(SystemSymbolIcon.ForegroundProperty,foreground);
			return icon;
		}

		StackPanel leading=new()
		{
			Orientation=Orientation.Horizontal,
			Spacing=5
		};
		leading.Children.Add(Label("Carrier","MobileStatusCarrier"));
		leading.Children.Add(Symbol("WiFiMedium",15));
		surface.Children.Add(leading);

		TextBlock clock=Label("9:41","MobileStatusClock");
		clock.FontWeight=FontWeight.SemiBold;
		Grid.SetColumn(clock,1);
		surface.Children.Add(clock);

		SystemSymbolIcon battery=Symbol("BatteryHigh",25);
		battery.HorizontalAlignment=HorizontalAlignment.Right;
		Grid.SetColumn(battery,2);
		surface.Children.Add(battery);

		// The 20-high strip is inset 24 on each side and centred in the top inset, e.g. inset 47
		// and width 390 give top 13.5 and width 342.
		Place(_editorSurface,
			surface,
			new MobileLayoutRect(24,(height-20)/2,scenario.ViewportWidth-48,20));
		_editorSurface.Children.Add(surface);
	}

	private void DrawVerticalBar()
	{
		MobileDesignerScenario scenario=_viewModel.EditingScenario;
		bool trailing=scenario.NavigationBarPlacement==MobileNavigationBarPlacement.Vertical;
		// The bar width comes from the physical side: in left-to-right the trailing side uses the
		// trailing inset, while right-to-left swaps the two insets.
		double barWidth=scenario.Direction==MobileLayoutDirection.LeftToRight
			?(trailing?scenario.SafeInsetTrailing:scenario.SafeInsetLeading)
			:(trailing?scenario.SafeInsetLeading:scenario.SafeInsetTrailing);

		MobileNavigationNode? navigation=_viewModel.Project?.Metadata.MobileNavigation?.Root;
		// A tabs root contributes one item per child; any other root becomes a single item, and no
		// root gives an empty list.
		List<MobileNavigationNode> items=navigation is not null&&
										 navigation.Kind==MobileNavigationNodeKind.Tabs
			?navigation.Children
			:navigation is null
				?new List<MobileNavigationNode>()
				:[navigation];
		Guid? currentId=_viewModel.Document?.PageId;
		// A snapshot for the page being edited, with an empty id; every stack below starts with it
		// as its only page.
		MobilePageSnapshot current=new(
			Guid.Empty,
			currentId,
			"",
			0L)
		{
			ToolbarActions=_viewModel.Document
				?.ToolbarActions.ToArray()??Array.Empty<MobileToolbarAction>(),
			ToolbarPlacement=_viewModel.Document?.ToolbarPlacement??
				MobileToolbarPlacement.Top
		};

		int selectedIndex=items.FindIndex(node=>Contains(node,currentId));
		// When no item matches the current page, the item whose id equals the root's initial tab
		// is selected; if none matches, index 0 is used, which is also what an empty list falls
		// back to.
		if(selectedIndex<0)
		{
			selectedIndex=Math.Max(0,items.FindIndex(node=>
				node.Id==navigation?.InitialTabId));
		}

		List<MobileStackSnapshot> stacks=items.Select(node=>
		{
			MobileTabIconSnapshot? icon=MobileNavigationIcons.TryGetSymbol(
				node.Icon,
				out SystemSymbolDefinition symbol)
				?new MobileTabIconSnapshot(symbol.Value,null)
				:null;
			return new MobileStackSnapshot(
				node.Id,
				node.Header,
				[current],
				icon);
		}).ToList();
		// An empty item list still gets one placeholder stack, so index 0 chosen above stays valid
		// for the bar.
		if(stacks.Count==0)
		{
			stacks.Add(new MobileStackSnapshot(
				Guid.Empty,
				"",
				[current],
				null));
		}

		// Follows the first child down until it reaches a page node and yields that page's source
		// id, or null when a branch has no children.
		Guid? RootSource(MobileNavigationNode node)=>
			node.Kind==MobileNavigationNodeKind.Page
				?node.SourceId
				:node.Children.Count>0
					?RootSource(node.Children[0])
					:null;
		Guid? selectedSource=items.Count>0?RootSource(items[selectedIndex]):null;
		// If the selected item's root page is not the edited page, the root is put in front of it,
		// so that stack holds two pages with the root first.
		if(selectedSource!=currentId&&selectedSource is not null)
		{
			stacks[selectedIndex]=stacks[selectedIndex] with
			{
				Pages=[
				new MobilePageSnapshot(Guid.Empty,selectedSource,"",0L),
				stacks[selectedIndex].Pages[0]]
			};
		}

		MobilePreviewVerticalBar bar=new();
		// The scope pins the light or dark variant of the scenario, independent of the studio's
		// own theme, and is not hit-testable so clicks pass to the canvas.
		ThemeVariantScope container=new()
		{
			Child=bar,
			IsHitTestVisible=false,
			RequestedThemeVariant=scenario.IsDarkMode
				?ThemeVariant.Dark
				:ThemeVariant.Light
		};
		container.Styles.Add(new Cupertino.Themes.CupertinoTheme());
		bar.Present(new MobileNavigationSnapshot(
				stacks,
				selectedIndex,
				navigation?.Kind==MobileNavigationNodeKind.Tabs,
				items.Any(node=>node.Kind==MobileNavigationNodeKind.Stack)),
			scenario.PresetId=="iphone-duo",
			scenario.ViewportWidth>scenario.ViewportHeight);
		// A trailing bar sits at the right edge, e.g. width 844 and bar 47 give x 797; its height
		// stops above the bottom inset and is clamped at zero.
		Place(_editorSurface,
			container,
			new MobileLayoutRect(
				trailing?scenario.ViewportWidth-barWidth:0,
				0,
				barWidth,
				Math.Max(0,scenario.ViewportHeight-scenario.SafeInsetBottom)));
		_editorSurface.Children.Add(container);

		// A large title is drawn only for a document with the large title style and a non-empty
		// header, beside the bar and below the top inset.
		if(_viewModel.Document is
			{ TitleStyle: MobilePageTitleStyle.Large } page&&
		   page.Header is { Length: >0 })
		{
			TextBlock title=MobilePreviewNavigationChrome.CreateLargeTitle();
			title.Text=page.Header;
			title.FlowDirection=scenario.Direction==MobileLayoutDirection.RightToLeft
				?FlowDirection.RightToLeft
				:FlowDirection.LeftToRight;
			ThemeVariantScope titleContainer=new()
			{
				Child=title,
				IsHitTestVisible=false,
				RequestedThemeVariant=container.RequestedThemeVariant
			};
			titleContainer.Styles.Add(new Cupertino.Themes.CupertinoTheme());
			Place(_editorSurface,
				titleContainer,
				new MobileLayoutRect(
					trailing?0:barWidth,
					scenario.SafeInsetTop,
					scenario.ViewportWidth-barWidth,
					80));
			_editorSurface.Children.Add(titleContainer);
		}
	}

	private void DrawKeyboard()
	{
		Canvas surface=_editorSurface;
		MobileDesignerScenario scenario=_viewModel.EditingScenario;
		// No keyboard is drawn when the classification is None or the height is not positive.
		if(scenario.KeyboardClassification==MobileKeyboardClassification.None||
		   scenario.KeyboardHeight<=0)
		{
			return;
		}

		Border keyboard=new()
		{
			Name="MobileKeyboardPreview",
			BorderThickness=new Thickness(1),
			IsHitTestVisible=scenario.KeyboardClassification==
							 MobileKeyboardClassification.Kept,
			Child=new TextBlock
			{
				Text="Keyboard",
				FontSize=12,
				HorizontalAlignment=HorizontalAlignment.Center,
				VerticalAlignment=VerticalAlignment.Center
			}
		};
		keyboard.Bind(Border.BackgroundProperty,
			keyboard.GetResourceObservable("MobileDesignerKeyboardFill"));
		keyboard.Bind(Border.BorderBrushProperty,
			keyboard.GetResourceObservable("MobileDesignerContentBorder"));
		((TextBlock)keyboard.Child).Bind(TextBlock.ForegroundProperty,
			keyboard.GetResourceObservable("DesignerControlText"));
		// Only a kept keyboard is hit-testable and draggable; a press stores where inside the
		// keyboard it was grabbed and captures the pointer on the surface.
		if(scenario.KeyboardClassification==MobileKeyboardClassification.Kept)
		{
			keyboard.Cursor=new Cursor(StandardCursorType.SizeAll);
			keyboard.PointerPressed+=(_,args)=>
			{
				_keyboardGrabOffset=args.GetPosition(surface)-
					new Point(scenario.KeyboardX,scenario.KeyboardY);
				args.Pointer.Capture(surface);
				args.Handled=true;
			};
		}

		Place(surface,keyboard,new MobileLayoutRect(
			scenario.KeyboardX,
			scenario.KeyboardY,
			scenario.KeyboardWidth,
			scenario.KeyboardHeight));
		surface.Children.Add(keyboard);
	}

	private void RenderNotices()
	{
		_noticeList.Children.Clear();
		// Each button closes over its own index, so a click asks the view model to select from the
		// notice at that position; notices without a control id are shown disabled.
		foreach((MobilePageDesignerViewModel.MobileDesignerNoticeText notice,int index)
			in _viewModel.CurrentNotices.Select((notice,index)=>(notice,index)))
		{
			Button item=new()
			{
				Content=notice.Text,
				FontSize=11,
				Padding=new Thickness(4,1),
				HorizontalAlignment=HorizontalAlignment.Left,
				IsEnabled=notice.ControlId.HasValue
			};
			item.Click+=(_,_)=>_viewModel?.SelectControlFromNotice(index);
			_noticeList.Children.Add(item);
		}
	}

	/// <summary>
	/// Sets the canvas position and clamps negative sizes to zero, since a negative width or height
	/// is not a valid size for a control.
	/// </summary>
	private static void Place(Canvas surface,Control control,MobileLayoutRect bounds)
	{
		Canvas.SetLeft(control,bounds.X);
		Canvas.SetTop(control,bounds.Y);
		control.Width=Math.Max(0,bounds.Width);
		control.Height=Math.Max(0,bounds.Height);
	}

	/// <summary>
	/// A right button press, or on macOS a left press with Control held, counts as a context click.
	/// </summary>
	private static bool IsContextClick(PointerPressedEventArgs args,Control target)
	{
		PointerPoint point=args.GetCurrentPoint(target);
		return point.Properties.IsRightButtonPressed||
			   (OperatingSystem.IsMacOS()&&
				point.Properties.IsLeftButtonPressed&&
				args.KeyModifiers.HasFlag(KeyModifiers.Control));
	}

	private static bool IsAdditive(KeyModifiers modifiers)=>
		(modifiers&(KeyModifiers.Shift|KeyModifiers.Control|KeyModifiers.Meta))!=
		KeyModifiers.None;

	private async Task OnControlPointerPressedAsync(
		Control target,
		Guid id,
		PointerPressedEventArgs args)
	{
		// While an inspector edit is pending, the press is swallowed so the selection cannot
		// change under it.
		if(_viewModel is null||_viewModel.HasPendingInspectorEdit)
		{
			args.Handled=true;
			return;
		}

		// A context click on a control opens that control's own menu; a click
		// on empty page space is handled by `OnSurfacePointerPressed` instead.
		if(IsContextClick(args,target))
		{
			// A context click on an unselected control selects it first, so the menu acts on the
			// control that was clicked.
			if(!_viewModel.IsSelected(id))
			{
				_viewModel.SelectControl(id);
			}

			ContextMenu? menu=MobileControlEventActivation.CreateContextMenu(
				this,
				_viewModel,
				id);
			if(menu is not null)
			{
				((Control)_editorSurface).ContextMenu=menu;
				menu.Open(_editorSurface);
			}
		}
		else if(args.GetCurrentPoint(target).Properties.IsLeftButtonPressed)
		{
			// A plain click on an already-selected control keeps the current
			// selection; only a click on an unselected control replaces it, and
			// Shift/Control/Command toggle the control in the existing selection.
			if(IsAdditive(args.KeyModifiers))
			{
				_viewModel.ToggleControlInSelection(id);
			}
			else if(!_viewModel.IsSelected(id))
			{
				_viewModel.SelectControl(id);
			}

			// The event is marked handled before the await, because the routing of the event
			// continues once the method yields; a double click returns without arming the reorder
			// drag.
			if(args.ClickCount>=2&&!IsAdditive(args.KeyModifiers))
			{
				args.Handled=true;
				await MobileControlEventActivation.DoubleClickAsync(this,_viewModel,id);
				return;
			}

			ArmReorderDrag(id,args);
		}

		args.Handled=true;
	}

	private void OnSurfacePointerPressed(object? sender,PointerPressedEventArgs args)
	{
		// Only a press that lands directly on the page background (the
		// surface itself) is an empty-canvas gesture; presses on a control
		// come from its own handler with a different source and are skipped here.
		if(!ReferenceEquals(args.Source,_editorSurface)||_viewModel is null||
		   _viewModel.HasPendingInspectorEdit)
		{
			return;
		}

		if(IsContextClick(args,_editorSurface))
		{
			_viewModel.ClearSelection();
			ContextMenu? menu=MobileControlEventActivation.CreatePageContextMenu(
				this,
				_viewModel);
			if(menu is not null)
			{
				((Control)_editorSurface).ContextMenu=menu;
				menu.Open(_editorSurface);
			}

			args.Handled=true;
		}
		else if(args.GetCurrentPoint(_editorSurface).Properties.IsLeftButtonPressed)
		{
			// With a modifier held, the selection at the start is kept and merged with every lasso
			// hit; without one, the selection is cleared first.
			_lassoOriginalSelection=IsAdditive(args.KeyModifiers)
				?_viewModel.SelectedControlIds.ToArray()
				:Array.Empty<Guid>();
			if(!IsAdditive(args.KeyModifiers))
			{
				_viewModel.ClearSelection();
			}
			_viewModel.ClearInsertionTarget();
			// Start and end begin equal, giving a zero-size rectangle; capture keeps moves and the
			// release coming to the surface when the pointer leaves it.
			_lassoStart=_lassoEnd=args.GetPosition(_editorSurface);
			_lassoPointer=args.Pointer;
			args.Pointer.Capture(_editorSurface);
			DrawLasso();
			args.Handled=true;
		}
	}

	private void OnLassoPointerMoved(object? sender,PointerEventArgs args)
	{
		// A null start means no lasso is active, so moves and releases from other gestures pass
		// through untouched.
		if(_lassoStart is null)
		{
			return;
		}

		UpdateLasso(args.GetPosition(_editorSurface));
		args.Handled=true;
	}

	private void OnLassoPointerReleased(object? sender,PointerReleasedEventArgs args)
	{
		if(_lassoStart is null)
		{
			return;
		}

		// The release position is applied once more before the lasso ends, so the final selection
		// matches where the pointer was let go.
		UpdateLasso(args.GetPosition(_editorSurface));
		CancelLasso();
		args.Handled=true;
	}

	/// <summary>
	/// Normalises a drag in any direction, e.g. start (100,50) and end (40,80) give x 40, y 50,
	/// width 60, height 30; callers must have checked that the start is set.
	/// </summary>
	private Rect LassoBounds=>new(
		Math.Min(_lassoStart!.Value.X,_lassoEnd.X),
		Math.Min(_lassoStart.Value.Y,_lassoEnd.Y),
		Math.Abs(_lassoEnd.X-_lassoStart.Value.X),
		Math.Abs(_lassoEnd.Y-_lassoStart.Value.Y));

	private void UpdateLasso(Point position)
	{
		_lassoEnd=position;
		Rect rectangle=LassoBounds;
		// Hits are the Border children tagged with a Guid whose canvas rectangle intersects the
		// lasso, unioned with the selection kept at the start.
		HashSet<Guid> hits=_editorSurface.Children
			.OfType<Border>()
			.Where(row=>row.Tag is Guid&&
				rectangle.Intersects(new Rect(
					Canvas.GetLeft(row),
					Canvas.GetTop(row),
					row.Width,
					row.Height)))
			.Select(row=>(Guid)row.Tag!)
			.Concat(_lassoOriginalSelection)
			.ToHashSet();
		// Filtering the selectable ids keeps their order and drops tagged items that cannot be
		// selected; the view model is only updated when the result differs.
		Guid[] selection=_viewModel?.SelectableItemIds
			.Where(hits.Contains)
			.ToArray()??Array.Empty<Guid>();
		if(_viewModel is not null&&
		   !_viewModel.SelectedControlIds.SequenceEqual(selection))
		{
			_viewModel.SelectControls(selection);
		}

		DrawLasso();
	}
}
