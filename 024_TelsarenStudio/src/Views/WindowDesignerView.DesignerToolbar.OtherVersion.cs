/*
 * Builds the designer's platform toolbar: a preview appearance selector, an optional theme label
 * and icon buttons for locking, measurements, Tab order, z-order, fill, align and spacing. Each
 * icon button is a Border whose pointer press runs an action. Buttons with a canExecute predicate
 * are stored in _toolbarEnableRules, and UpdateDesignerToolbarState re-checks them against the
 * current ItemTabViewModel to set enabled state, opacity and toggle highlighting. Theme handling
 * compiles the project's theme for the designer platform, installs it on the canvas and derives
 * the preview theme variant. OnApplicationThemeChanged rebuilds the visuals and then calls
 * BuildDesignerToolbar again, which is why the toolbar is cleared before it is refilled.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using CommunityToolkit.Mvvm.Messaging;
using Telsaren.AppThemes;
using Telsaren.CompiledRuntime;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using SmartReader;
using System.Collections.Concurrent;
using ColorTextBlock.Avalonia;
using Markdown.Avalonia;

namespace Telsaren.Studio.Views;

public partial class WindowDesignerView : UserControl, IDesignerMenuHost
{
    private void BuildDesignerToolbar()
    {
		if (_platformToolbar is null) return;
        // The method runs again after every theme change, so old children must go; otherwise each
        // rebuild would append a second set of controls.
        _platformToolbar.Children.Clear();
        // Rules hold the old Border instances as keys; leaving them would make
        // UpdateDesignerToolbarState keep updating buttons that are no longer shown.
        _toolbarEnableRules.Clear();
		// The index is cast to and from DesignerPreviewAppearance, so the order of these four
		// strings must match the enum's numeric values.
		var appearanceSelector = new ComboBox
		{
			Name = "PreviewAppearanceSelector",
			ItemsSource = new[]
			{
				"Follow Project",
				"Follow Studio",
				"Light",
				"Dark"
			},
			SelectedIndex = (int)_designerPreviewAppearance,
			MinWidth = 150,
			FontSize = 11,
			VerticalAlignment = VerticalAlignment.Center
		};
		AutomationProperties.SetName(appearanceSelector, "Preview appearance");
		ToolTip.SetTip(appearanceSelector, "Choose the light or dark preview of the project's selected theme");
		appearanceSelector.SelectionChanged += (_, _) =>
		{
			// SelectedIndex is -1 when the selection is cleared, and casting that to the enum
			// would produce an undefined appearance.
			if (appearanceSelector.SelectedIndex >= 0)
				SetDesignerPreviewAppearance((DesignerPreviewAppearance)appearanceSelector.SelectedIndex);
		};
		_platformToolbar.Children.Add(new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6,
			Children =
			{
				new TextBlock
				{
					Text = "Preview appearance:",
					FontSize = 11,
					VerticalAlignment = VerticalAlignment.Center,
					Foreground = GetStudioBrush("DesignerWindowTitleText", Brushes.Black)
				},
				appearanceSelector
			}
		});
		// The theme label appears only when the project's desktop appearance is set; it shows the
		// compiled theme's name, or the fixed fallback text when no theme was compiled.
		var project = (DataContext as ItemTabViewModel)?.Project;
		if (project != null && !project.Metadata.DesktopAppearance.IsEmpty())
			_platformToolbar.Children.Add(new TextBlock
			{
				Text = _applicationTheme?.Definition.Name ?? "System (Telsaren Fluent)",
				Margin = new Thickness(8, 0),
				VerticalAlignment = VerticalAlignment.Center,
				FontSize = 11
			});

        AddToolbarSeparator();
		_lockSelectionButton = AddToolbarIconButton("LockSelectionButton", DesignerToolbarIcons.CreateLockIcon(), "Lock or unlock the selected controls",
			() =>
			{
				// The state is refreshed right after toggling so the highlight follows the new
				// lock state and buttons that need unlocked controls are re-evaluated.
				if (DataContext is ItemTabViewModel vm) vm.ToggleSelectedDesignerControlsLocked();
				if (DataContext is ItemTabViewModel tabVm) UpdateDesignerToolbarState(tabVm);
			},
			canExecute: vm => vm.SelectedDesignerControls.Any(c => !c.IsNonVisual));

		_mouseDragLockSelectionButton = AddToolbarIconButton("MouseDragLockSelectionButton", DesignerToolbarIcons.CreateAnchorIcon(), "Lock or unlock mouse dragging for the selected controls",
			() =>
			{
				if (DataContext is ItemTabViewModel vm) vm.ToggleSelectedDesignerControlsMouseDragLocked();
				if (DataContext is ItemTabViewModel tabVm) UpdateDesignerToolbarState(tabVm);
			},
			canExecute: vm => vm.SelectedDesignerControls.Any(c => !c.IsNonVisual));

		_measurementsButton = AddToolbarIconButton("MeasurementsButton", DesignerToolbarIcons.CreateRulerIcon(), "Show point measurements while dragging or resizing",
			() =>
			{
				// Turning measurements off also removes any snap lines already drawn, so none stay
				// on the canvas.
				_showDragMeasurements = !_showDragMeasurements;
				if (!_showDragMeasurements)
					ClearSnapLines();
				if (DataContext is ItemTabViewModel vm) UpdateDesignerToolbarState(vm);
			}, _showDragMeasurements);

		// This button has no canExecute, so it is never disabled; its highlight comes from
		// _isTabOrderModeActive when the toolbar is built.
		_tabOrderButton = AddToolbarIconButton("TabOrderButton", DesignerToolbarIcons.CreateTabOrderIcon(),
			"Edit keyboard Tab order",
			() => SetTabOrderModeActive(!_isTabOrderModeActive),
			_isTabOrderModeActive);

		_resetTabOrderButton = AddToolbarIconButton("ResetTabOrderButton", DesignerToolbarIcons.CreateResetIcon(),
			"Reset current scope to automatic Tab order",
			() =>
			{
				if (DataContext is ItemTabViewModel vm) ResetCurrentTabOrderScope(vm);
			});

		AddToolbarSeparator();
		// Every z-order, fill and align button shares the same rule: enabled only while
		// HasSelectedUnlockedDesignerControls is true.
		AddToolbarIconButton("SendToBackButton", CreateZOrderIcon(DesignerZOrderDirection.Back), "Send selected controls to the back",
			() => RunDesignerLayoutCommand(vm => vm.OrderSelectedDesignerControls(DesignerZOrderDirection.Back)),
			canExecute: vm => vm.HasSelectedUnlockedDesignerControls);
		AddToolbarIconButton("MoveBackwardButton", CreateZOrderIcon(DesignerZOrderDirection.Backward), "Move selected controls backward",
			() => RunDesignerLayoutCommand(vm => vm.OrderSelectedDesignerControls(DesignerZOrderDirection.Backward)),
			canExecute: vm => vm.HasSelectedUnlockedDesignerControls);
		AddToolbarIconButton("MoveForwardButton", CreateZOrderIcon(DesignerZOrderDirection.Forward), "Move selected controls forward",
			() => RunDesignerLayoutCommand(vm => vm.OrderSelectedDesignerControls(DesignerZOrderDirection.Forward)),
			canExecute: vm => vm.HasSelectedUnlockedDesignerControls);
		AddToolbarIconButton("BringToFrontButton", CreateZOrderIcon(DesignerZOrderDirection.Front), "Bring selected controls to the front",
			() => RunDesignerLayoutCommand(vm => vm.OrderSelectedDesignerControls(DesignerZOrderDirection.Front)),
			canExecute: vm => vm.HasSelectedUnlockedDesignerControls);

		AddToolbarSeparator();
		AddToolbarIconButton("FillWidthButton", DesignerToolbarIcons.CreateFillIcon(DesignerLayoutAxis.Horizontal), "Fill the selected controls to their parent width",
			() => RunDesignerLayoutCommand(vm => vm.FillSelectedDesignerControls(DesignerLayoutAxis.Horizontal)),
			canExecute: vm => vm.HasSelectedUnlockedDesignerControls);
		AddToolbarIconButton("FillHeightButton", DesignerToolbarIcons.CreateFillIcon(DesignerLayoutAxis.Vertical), "Fill the selected controls to their parent height",
			() => RunDesignerLayoutCommand(vm => vm.FillSelectedDesignerControls(DesignerLayoutAxis.Vertical)),
			canExecute: vm => vm.HasSelectedUnlockedDesignerControls);

		AddToolbarSeparator();
		AddToolbarIconButton("AlignLeftButton", CreateAlignIcon(DesignerLayoutAlignment.Left), "Align selected controls left",
			() => RunDesignerLayoutCommand(vm => vm.AlignSelectedDesignerControls(DesignerLayoutAlignment.Left)),
			canExecute: vm => vm.HasSelectedUnlockedDesignerControls);
		AddToolbarIconButton("AlignRightButton", CreateAlignIcon(DesignerLayoutAlignment.Right), "Align selected controls right",
			() => RunDesignerLayoutCommand(vm => vm.AlignSelectedDesignerControls(DesignerLayoutAlignment.Right)),
			canExecute: vm => vm.HasSelectedUnlockedDesignerControls);
		AddToolbarIconButton("AlignTopButton", CreateAlignIcon(DesignerLayoutAlignment.Top), "Align selected controls top",
			() => RunDesignerLayoutCommand(vm => vm.AlignSelectedDesignerControls(DesignerLayoutAlignment.Top)),
			canExecute: vm => vm.HasSelectedUnlockedDesignerControls);
		AddToolbarIconButton("AlignBottomButton", CreateAlignIcon(DesignerLayoutAlignment.Bottom), "Align selected controls bottom",
			() => RunDesignerLayoutCommand(vm => vm.AlignSelectedDesignerControls(DesignerLayoutAlignment.Bottom)),
			canExecute: vm => vm.HasSelectedUnlockedDesignerControls);

		AddToolbarSeparator();
		// Even spacing needs at least three visual, unlocked controls. For example, three selected
		// with one locked gives a count of 2, so the button is disabled.
		AddToolbarIconButton("SpaceHorizontallyButton", CreateSpaceIcon(DesignerLayoutAxis.Horizontal), "Space selected controls evenly horizontally",
			() => RunDesignerLayoutCommand(vm => vm.SpaceSelectedDesignerControls(DesignerLayoutAxis.Horizontal)),
			canExecute: vm => vm.SelectedDesignerControls.Count(c => !c.IsNonVisual && !c.IsLocked) >= 3);
		AddToolbarIconButton("SpaceVerticallyButton", CreateSpaceIcon(DesignerLayoutAxis.Vertical), "Space selected controls evenly vertically",
			() => RunDesignerLayoutCommand(vm => vm.SpaceSelectedDesignerControls(DesignerLayoutAxis.Vertical)),
			canExecute: vm => vm.SelectedDesignerControls.Count(c => !c.IsNonVisual && !c.IsLocked) >= 3);

		UpdateTabOrderToolbar();

		// Applies the enable rules right away so a fresh toolbar does not show every button as
		// enabled until the next selection change.
		if (DataContext is ItemTabViewModel tabViewModel)
			UpdateDesignerToolbarState(tabViewModel);
    }

    private Border CreateToolbarIconButton(string name, Control icon, bool isSelected)
    {
		// Each brush falls back to a fixed colour when the studio resource is missing.
		var selectedBackground = GetStudioBrush("DesignerViewToggleSelected", Brushes.Blue);
		var normalBackground = GetStudioBrush("DesignerViewToggleBackground", Brushes.LightGray);
		var selectedForeground = GetStudioBrush("DesignerViewToggleSelectedText", Brushes.White);
		var normalForeground = GetStudioBrush("DesignerWindowTitleText", Brushes.Black);
		// The icon's foreground is set before it is wrapped, using the same selected or normal
		// choice as the background.
		SetToolbarContentForeground(icon, isSelected ? selectedForeground : normalForeground);
        return new Border
        {
            Name = name,
            Width = ToolbarIconButtonWidth,
            Height = ToolbarIconButtonHeight,
            Background = isSelected ? selectedBackground : normalBackground,
            CornerRadius = new CornerRadius(4),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = icon
        };
    }

    private Border AddToolbarIconButton(string name, Control icon, string tooltip, Action action,
        bool isSelected = false, Func<ItemTabViewModel, bool>? canExecute = null)
    {
        var button = CreateToolbarIconButton(name, icon, isSelected);
        ToolTip.SetTip(button, tooltip);
        // A disabled button still swallows the press without running the action. Marking the event
        // handled in both branches keeps the press from reaching parent controls.
        button.PointerPressed += (_, e) =>
        {
            if (!button.IsEnabled)
            {
                e.Handled = true;
                return;
            }

            action();
            e.Handled = true;
        };
        // Buttons without a rule are never disabled or dimmed by UpdateDesignerToolbarState.
        if (canExecute is not null)
            _toolbarEnableRules[button] = canExecute;
        // With no toolbar host, the button is still built and returned but never shown.
        _platformToolbar?.Children.Add(button);
        return button;
    }

    private void AddToolbarSeparator()
    {
        if (_platformToolbar is null)
            return;
        // Separators use the disabled opacity so they read as subdued dividers.
        _platformToolbar.Children.Add(new Border
        {
            Width = 1,
            Height = 20,
            Margin = new Thickness(6, 0),
            Background = GetStudioBrush("DesignerControlBorder", Brushes.Gray),
            Opacity = DisabledChromeButtonOpacity
        });
    }

    /// <summary>
    /// Layout commands do nothing when the DataContext is not an ItemTabViewModel.
    /// </summary>
    private void RunDesignerLayoutCommand(Action<ItemTabViewModel> command)
    {
        if (DataContext is not ItemTabViewModel vm)
            return;
        command(vm);
    }

    private void ApplyApplicationTheme()
    {
		if (_canvas is null || DataContext is not ItemTabViewModel vm)
			return;
        // Mobile and Web map to their own theme platforms; any other designer platform uses
        // Desktop.
        var platform = vm.DesignerPlatform switch
        {
            DesignerPlatform.Mobile => AppThemePlatform.Mobile,
            DesignerPlatform.Web => AppThemePlatform.Web,
            _ => AppThemePlatform.Desktop
        };
        // The theme id always comes from the project's DesktopAppearance, resolved for the chosen
        // platform.
        var themeId = vm.Project?.Metadata.DesktopAppearance.ResolveThemeId(platform);
        // With no project, or no matching definition, _applicationTheme becomes null, and Install
        // is still called with that null theme.
        var definition = vm.Project is null
            ? null
            : ThemeCompiler.ResolveDefinition(vm.Project.Themes, themeId);
        _applicationTheme = definition is null ? null : ThemeCompiler.Compile(definition);
        _applicationThemeInstallation = DesktopThemeManager.Install(_canvas, _applicationTheme);
        // The preview variant is applied after installation so it takes effect on the newly
        // installed theme.
        ApplyDesignerPreviewTheme();
    }

    private void OnApplicationThemeChanged()
    {
		// A view detached from the visual tree skips theme updates entirely.
		if (_isDetachedFromVisualTree)
			return;
        if (DataContext is not ItemTabViewModel vm)
            return;
        // The theme is installed first so the rebuilt window, controls, menu bar and toolbar
        // preview pick up its brushes. The designer toolbar comes last because its label reads
        // _applicationTheme.
        ApplyApplicationTheme();
        UpdateWindowSize(vm);
        RebuildControlVisuals(vm);
        RebuildMenuBarPreview(vm);
        RebuildToolbarPreview(vm);
        BuildDesignerToolbar();
    }

	private void SetDesignerPreviewAppearance(DesignerPreviewAppearance appearance)
	{
		// Choosing the current appearance again does nothing, which avoids a needless full
		// refresh.
		if (_designerPreviewAppearance == appearance)
			return;
		_designerPreviewAppearance = appearance;
		RefreshAfterThemeChanged(false);
	}

	private void ApplyDesignerPreviewTheme()
	{
		// Light and Dark force a variant. FollowProject with a project uses the project's
		// appearance; when that is neither Light nor Dark, it follows the OS setting and uses
		// Light when no platform settings are available. Every other case, including FollowProject
		// without a project, uses the studio's variant.
		_designerPreviewThemeVariant = _designerPreviewAppearance switch
		{
			DesignerPreviewAppearance.Light => ThemeVariant.Light,
			DesignerPreviewAppearance.Dark => ThemeVariant.Dark,
			DesignerPreviewAppearance.FollowProject when DataContext is ItemTabViewModel vm &&
				vm.Project is not null => vm.Project.Metadata.DesktopAppearance.Appearance switch
				{
					AppThemeAppearance.Light => ThemeVariant.Light,
					AppThemeAppearance.Dark => ThemeVariant.Dark,
					_ => Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant ==
						PlatformThemeVariant.Dark
						? ThemeVariant.Dark
						: ThemeVariant.Light
				},
			_ => ResolveStudioThemeVariant()
		};
		// A null variant sets the scope to Default, so it inherits from its parent.
		if (_designerPreviewThemeScope is not null)
			_designerPreviewThemeScope.RequestedThemeVariant =
				_designerPreviewThemeVariant ?? ThemeVariant.Default;
		if (DataContext is ItemTabViewModel modelVm)
			modelVm.DesignerPreviewThemeVariant = _designerPreviewThemeVariant ?? ResolveStudioThemeVariant();
	}

    private void UpdateDesignerToolbarState(ItemTabViewModel vm)
    {
        // Each rule is evaluated against the current view model. Disabled buttons are dimmed as
        // well as blocked, because a Border shows no disabled look of its own.
        foreach (var (button, canExecute) in _toolbarEnableRules)
        {
            var enabled = canExecute(vm);
            button.IsEnabled = enabled;
            button.Opacity = enabled ? 1.0 : DisabledChromeButtonOpacity;
        }

        if (_measurementsButton is not null)
            SetToolbarButtonSelected(_measurementsButton, _showDragMeasurements);

        if (_lockSelectionButton is not null)
        {
            // Non-visual controls are ignored. The lock button is highlighted only when at least
            // one visual control is selected and all are locked; two selected with one locked
            // leaves it off.
            var selectedDesignerControls = vm.SelectedDesignerControls
                .Where(c => !c.IsNonVisual)
                .ToList();
            SetToolbarButtonSelected(_lockSelectionButton, selectedDesignerControls.Count > 0 &&
                selectedDesignerControls.All(c => c.IsLocked));
        }

        if (_mouseDragLockSelectionButton is not null)
        {
            // The drag-lock highlight follows the same all-selected rule, using IsMouseDragLocked.
            var selectedDesignerControls = vm.SelectedDesignerControls
                .Where(c => !c.IsNonVisual)
                .ToList();
            SetToolbarButtonSelected(_mouseDragLockSelectionButton, selectedDesignerControls.Count > 0 &&
                selectedDesignerControls.All(c => c.IsMouseDragLocked));
        }
    }
}
