/*
 * Draws the preview window's caption buttons and builds the designer's own toolbar, then reapplies
 * the project theme to the design canvas. Caption buttons are drawn for display only: vector
 * strokes on a 14×14 canvas, scaled by a Viewbox and dimmed when the window state disables them.
 * BuildDesignerToolbar empties the toolbar panel and the enable-rule map, then re-adds the
 * appearance selector, toggle buttons and layout-command buttons. Each button that has a
 * canExecute predicate stores it in _toolbarEnableRules, keyed by its Border. A theme change runs
 * ApplyApplicationTheme, which resolves, compiles and installs the theme on the canvas.
 * OnApplicationThemeChanged then rebuilds the previews and this toolbar, whose brushes are read
 * only when it is built.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.AppThemes;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;
using System;
using System.Linq;

namespace Telsaren.Studio.Views
{
    public partial class WindowDesignerView : UserControl, IDesignerMenuHost
    {
        /// <summary>
        /// Builds a Windows-style caption cell with a fixed 34×30 size. Hit testing is off, so it
        /// only shows the button and never takes pointer input.
        /// </summary>
        private static Border CreateWindowsChromeButton(ChromeButtonIconKind iconKind, IBrush foreground, IBrush disabledForeground, bool isEnabled)
        {
            var icon = CreateChromeButtonIcon(iconKind);
            SetToolbarContentForeground(icon, isEnabled ? foreground : disabledForeground);
            // A disabled button is dimmed twice: it gets the disabled brush and also the reduced
            // DisabledChromeButtonOpacity.
            icon.Opacity = isEnabled ? 1.0 : DisabledChromeButtonOpacity;

            return new Border
            {
                Width = 34,
                Height = 30,
                Child = icon,
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// Does nothing when there is no title bar host. The title and the button stack share one
        /// single-cell Grid, so the title is centred across the whole bar and the buttons sit on
        /// top of it at the right.
        /// </summary>
        private void BuildLinuxTitleBar(TextBlock titleText, WindowChromeState chromeState)
        {
            if (_titleBar == null) return;

            titleText.HorizontalAlignment = HorizontalAlignment.Center;
            var foreground = GetBrush("DesignerWindowTitleText", Brushes.Black);
            var disabledForeground = GetBrush("SecondaryText", Brushes.Gray);

            var controls = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2
            };
            // Minimise and zoom follow the window's chrome state, but close is always drawn
            // enabled.
            controls.Children.Add(CreateLinuxChromeButton(ChromeButtonIconKind.Minimise, foreground, disabledForeground, chromeState.CanMinimise));
            controls.Children.Add(CreateLinuxChromeButton(ChromeButtonIconKind.Zoom, foreground, disabledForeground, chromeState.CanZoom));
            controls.Children.Add(CreateLinuxChromeButton(ChromeButtonIconKind.Close, foreground, disabledForeground, true));

            // Assigning Child replaces whatever the title bar held before, so calling this again
            // rebuilds the bar instead of adding to it.
            _titleBar.Child = new Grid
            {
                Children =
                {
                    titleText,
                    controls
                }
            };
        }

        /// <summary>
        /// Same as the Windows cell except for its size: a square ShelfIconSize cell with rounded
        /// corners.
        /// </summary>
        private static Border CreateLinuxChromeButton(ChromeButtonIconKind iconKind, IBrush foreground, IBrush disabledForeground, bool isEnabled)
        {
            var icon = CreateChromeButtonIcon(iconKind);
            SetToolbarContentForeground(icon, isEnabled ? foreground : disabledForeground);
            icon.Opacity = isEnabled ? 1.0 : DisabledChromeButtonOpacity;

            return new Border
            {
                Width = ShelfIconSize,
                Height = ShelfIconSize,
                CornerRadius = new CornerRadius(4),
                Child = icon,
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// Coordinates are in the canvas's 14×14 space, and the Viewbox scales them uniformly to
        /// its own size. A kind that no case matches gives an empty canvas.
        /// </summary>
        private static Viewbox CreateChromeButtonIcon(ChromeButtonIconKind iconKind)
        {
            var canvas = new Canvas
            {
                Width = 14,
                Height = 14,
                IsHitTestVisible = false
            };

            switch (iconKind)
            {
                case ChromeButtonIconKind.Minimise:
                    // Minimise is a single horizontal stroke from x 3.2 to 10.8 at y 8.7, which
                    // places it a little below the centre line at 7.
                    AddIconLine(canvas, 3.2, 8.7, 10.8, 8.7, 1.6);
                    break;
                case ChromeButtonIconKind.Zoom:
                    // Zoom is an outlined rounded square starting at 3.7 and 6.6 wide, so it ends
                    // at 10.3 and is centred on 7 in both axes.
                    AddIconRectangle(canvas, 3.7, 3.7, 6.6, 6.6, fill: false, strokeThickness: 0.8, radius: 1.5);
                    break;
                case ChromeButtonIconKind.Close:
                    // Close is two diagonals that cross at (7, 7); together they form an X.
                    AddIconLine(canvas, 4.2, 4.2, 9.8, 9.8, 1.6);
                    AddIconLine(canvas, 9.8, 4.2, 4.2, 9.8, 1.6);
                    break;
            }

            return new Viewbox
            {
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.Both,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                Child = canvas
            };
        }

        /// <summary>
        /// Rebuilds the whole toolbar. Clearing _toolbarEnableRules along with the children means
        /// no rule is left keyed to a Border that has been removed, so this can run again after a
        /// theme change.
        /// </summary>
        private void BuildDesignerToolbar()
        {
            if (_platformToolbar == null) return;
            _platformToolbar.Children.Clear();
            _toolbarEnableRules.Clear();

            // SelectedIndex is cast to and from DesignerPreviewAppearance, so this list must stay
            // in enum order. For example, index 2, "Light", becomes enum value 2.
            var appearanceSelector = new ComboBox
            {
                Name = "PreviewAppearanceSelector",
                ItemsSource = new[] { "Follow Project", "Follow Studio", "Light", "Dark" },
                SelectedIndex = (int)_designerPreviewAppearance,
                MinWidth = 150,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(appearanceSelector, "Preview appearance");
            ToolTip.SetTip(appearanceSelector, "Choose the light or dark preview of the project's selected theme");
            // The handler is attached after the initial SelectedIndex is set, so building the
            // toolbar does not trigger a refresh. An index of -1 (no selection) is ignored.
            appearanceSelector.SelectionChanged += (_, _) =>
            {
                if (appearanceSelector.SelectedIndex >= 0)
                    SetDesignerPreviewAppearance((DesignerPreviewAppearance)appearanceSelector.SelectedIndex);
            };

            _platformToolbar.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = "Preview appearance:", FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = GetStudioBrush("DesignerWindowTitleText", Brushes.Black) },
                    appearanceSelector
                }
            });

            // The theme name appears only when the project has a non-empty desktop appearance. If
            // no theme was compiled, it shows the fallback label.
            if (DataContext is ItemTabViewModel projectContextViewModel &&
                projectContextViewModel.Project is { } appearanceProject &&
                !appearanceProject.Metadata.DesktopAppearance.IsEmpty())
            {
                _platformToolbar.Children.Add(new TextBlock
                {
                    Text = _applicationTheme?.Definition.Name ?? "System (Telsaren Fluent)",
                    Margin = new Thickness(8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 11
                });
            }

            AddToolbarSeparator();
            // Lock applies only when at least one selected control is visual. After toggling, the
            // view model is read again and the toolbar state is refreshed so the buttons show the
            // new lock state.
            _lockSelectionButton = AddToolbarIconButton(
                "LockSelectionButton",
                DesignerToolbarIcons.CreateLockIcon(),
                "Lock or unlock the selected controls",
                () =>
                {
                    if (DataContext is ItemTabViewModel viewModel)
                        viewModel.ToggleSelectedDesignerControlsLocked();
                    if (DataContext is ItemTabViewModel refreshed)
                        UpdateDesignerToolbarState(refreshed);
                },
                canExecute: vm => vm.SelectedDesignerControls.Any(c => !c.IsNonVisual));

            // Works the same way as the lock button, but toggles mouse-drag locking instead of
            // full locking.
            _mouseDragLockSelectionButton = AddToolbarIconButton(
                "MouseDragLockSelectionButton",
                DesignerToolbarIcons.CreateAnchorIcon(),
                "Lock or unlock mouse dragging for the selected controls",
                () =>
                {
                    if (DataContext is ItemTabViewModel viewModel)
                        viewModel.ToggleSelectedDesignerControlsMouseDragLocked();
                    if (DataContext is ItemTabViewModel refreshed)
                        UpdateDesignerToolbarState(refreshed);
                },
                canExecute: vm => vm.SelectedDesignerControls.Any(c => !c.IsNonVisual));

            // The measurements toggle is view-only state. Turning it off clears the snap lines at
            // once so that old guides do not stay on the canvas. isSelected only sets the initial
            // colours when the button is built.
            _measurementsButton = AddToolbarIconButton(
                "MeasurementsButton",
                DesignerToolbarIcons.CreateRulerIcon(),
                "Show point measurements while dragging or resizing",
                () =>
                {
                    _showDragMeasurements = !_showDragMeasurements;
                    if (!_showDragMeasurements)
                        ClearSnapLines();
                    if (DataContext is ItemTabViewModel viewModel)
                        UpdateDesignerToolbarState(viewModel);
                },
                isSelected: _showDragMeasurements);

            // Tab-order mode is toggled through SetTabOrderModeActive, which receives the opposite
            // of the current flag.
            _tabOrderButton = AddToolbarIconButton(
                "TabOrderButton",
                DesignerToolbarIcons.CreateTabOrderIcon(),
                "Edit keyboard Tab order",
                () => SetTabOrderModeActive(!_isTabOrderModeActive),
                isSelected: _isTabOrderModeActive);

            // This button has no canExecute, so it gets no entry in _toolbarEnableRules.
            _resetTabOrderButton = AddToolbarIconButton(
                "ResetTabOrderButton",
                DesignerToolbarIcons.CreateResetIcon(),
                "Reset current scope to automatic Tab order",
                () =>
                {
                    if (DataContext is ItemTabViewModel viewModel)
                        ResetCurrentTabOrderScope(viewModel);
                });
            AddToolbarSeparator();

            // Each z-order button needs at least one selected control that is not locked.
            // RunDesignerLayoutCommand runs the command against the current view model.
            AddToolbarIconButton(
                "SendToBackButton",
                CreateZOrderIcon(DesignerZOrderDirection.Back),
                "Send selected controls to the back",
                () => RunDesignerLayoutCommand(vm => vm.OrderSelectedDesignerControls(DesignerZOrderDirection.Back)),
                canExecute: vm => vm.HasSelectedUnlockedDesignerControls);

            AddToolbarIconButton(
                "MoveBackwardButton",
                CreateZOrderIcon(DesignerZOrderDirection.Backward),
                "Move selected controls backward",
                () => RunDesignerLayoutCommand(vm => vm.OrderSelectedDesignerControls(DesignerZOrderDirection.Backward)),
                canExecute: vm => vm.HasSelectedUnlockedDesignerControls);

            AddToolbarIconButton(
                "MoveForwardButton",
                CreateZOrderIcon(DesignerZOrderDirection.Forward),
                "Move selected controls forward",
                () => RunDesignerLayoutCommand(vm => vm.OrderSelectedDesignerControls(DesignerZOrderDirection.Forward)),
                canExecute: vm => vm.HasSelectedUnlockedDesignerControls);

            AddToolbarIconButton(
                "BringToFrontButton",
                CreateZOrderIcon(DesignerZOrderDirection.Front),
                "Bring selected controls to the front",
                () => RunDesignerLayoutCommand(vm => vm.OrderSelectedDesignerControls(DesignerZOrderDirection.Front)),
                canExecute: vm => vm.HasSelectedUnlockedDesignerControls);
            AddToolbarSeparator();

            // The fill buttons stretch the selection along one axis to the parent's size, using
            // the same unlocked-selection rule.
            AddToolbarIconButton(
                "FillWidthButton",
                DesignerToolbarIcons.CreateFillIcon(DesignerLayoutAxis.Horizontal),
                "Fill the selected controls to their parent width",
                () => RunDesignerLayoutCommand(vm => vm.FillSelectedDesignerControls(DesignerLayoutAxis.Horizontal)),
                canExecute: vm => vm.HasSelectedUnlockedDesignerControls);

            AddToolbarIconButton(
                "FillHeightButton",
                DesignerToolbarIcons.CreateFillIcon(DesignerLayoutAxis.Vertical),
                "Fill the selected controls to their parent height",
                () => RunDesignerLayoutCommand(vm => vm.FillSelectedDesignerControls(DesignerLayoutAxis.Vertical)),
                canExecute: vm => vm.HasSelectedUnlockedDesignerControls);
            AddToolbarSeparator();

            // The four align buttons differ only in the edge they pass to
            // AlignSelectedDesignerControls.
            AddToolbarIconButton(
                "AlignLeftButton",
                CreateAlignIcon(DesignerLayoutAlignment.Left),
                "Align selected controls left",
                () => RunDesignerLayoutCommand(vm => vm.AlignSelectedDesignerControls(DesignerLayoutAlignment.Left)),
                canExecute: vm => vm.HasSelectedUnlockedDesignerControls);

            AddToolbarIconButton(
                "AlignRightButton",
                CreateAlignIcon(DesignerLayoutAlignment.Right),
                "Align selected controls right",
                () => RunDesignerLayoutCommand(vm => vm.AlignSelectedDesignerControls(DesignerLayoutAlignment.Right)),
                canExecute: vm => vm.HasSelectedUnlockedDesignerControls);

            AddToolbarIconButton(
                "AlignTopButton",
                CreateAlignIcon(DesignerLayoutAlignment.Top),
                "Align selected controls top",
                () => RunDesignerLayoutCommand(vm => vm.AlignSelectedDesignerControls(DesignerLayoutAlignment.Top)),
                canExecute: vm => vm.HasSelectedUnlockedDesignerControls);

            AddToolbarIconButton(
                "AlignBottomButton",
                CreateAlignIcon(DesignerLayoutAlignment.Bottom),
                "Align selected controls bottom",
                () => RunDesignerLayoutCommand(vm => vm.AlignSelectedDesignerControls(DesignerLayoutAlignment.Bottom)),
                canExecute: vm => vm.HasSelectedUnlockedDesignerControls);
            AddToolbarSeparator();

            // Spacing counts only selected controls that are visual and unlocked, and it needs at
            // least three. For example, two unlocked visual controls plus one locked one count as
            // 2, so the button is disabled.
            AddToolbarIconButton(
                "SpaceHorizontallyButton",
                CreateSpaceIcon(DesignerLayoutAxis.Horizontal),
                "Space selected controls evenly horizontally",
                () => RunDesignerLayoutCommand(vm => vm.SpaceSelectedDesignerControls(DesignerLayoutAxis.Horizontal)),
                canExecute: vm => vm.SelectedDesignerControls.Count(c => !c.IsNonVisual && !c.IsLocked) >= 3);

            AddToolbarIconButton(
                "SpaceVerticallyButton",
                CreateSpaceIcon(DesignerLayoutAxis.Vertical),
                "Space selected controls evenly vertically",
                () => RunDesignerLayoutCommand(vm => vm.SpaceSelectedDesignerControls(DesignerLayoutAxis.Vertical)),
                canExecute: vm => vm.SelectedDesignerControls.Count(c => !c.IsNonVisual && !c.IsLocked) >= 3);

            // These run only after every button exists, so the tab-order controls and the enabled
            // states match the current selection straight after a rebuild.
            UpdateTabOrderToolbar();
            if (DataContext is ItemTabViewModel stateViewModel)
                UpdateDesignerToolbarState(stateViewModel);
        }

        /// <summary>
        /// Brushes are looked up on each call, so a rebuild picks up the current theme. The
        /// fallback colours are used when a resource key is missing.
        /// </summary>
        private Border CreateToolbarIconButton(string name, Control icon, bool isSelected)
        {
            IBrush selectedBackground = GetStudioBrush("DesignerViewToggleSelected", Brushes.Blue);
            IBrush unselectedBackground = GetStudioBrush("DesignerViewToggleBackground", Brushes.LightGray);
            IBrush selectedForeground = GetStudioBrush("DesignerViewToggleSelectedText", Brushes.White);
            IBrush unselectedForeground = GetStudioBrush("DesignerWindowTitleText", Brushes.Black);
            // The icon's foreground has to contrast with the background picked on the next lines,
            // so both depend on isSelected.
            SetToolbarContentForeground(icon, isSelected ? selectedForeground : unselectedForeground);

            return new Border
            {
                Name = name,
                Width = ToolbarIconButtonWidth,
                Height = ToolbarIconButtonHeight,
                Background = isSelected ? selectedBackground : unselectedBackground,
                CornerRadius = new CornerRadius(4),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = icon
            };
        }

        /// <summary>
        /// Creates a button, registers it and adds it to the toolbar. It returns the Border so that
        /// callers can keep a reference for later state updates, even if there is no toolbar host.
        /// </summary>
        private Border AddToolbarIconButton(
            string name,
            Control icon,
            string tooltip,
            Action action,
            bool isSelected = false,
            Func<ItemTabViewModel, bool> canExecute = null)
        {
            var button = CreateToolbarIconButton(name, icon, isSelected);
            ToolTip.SetTip(button, tooltip);
            button.PointerPressed += (_, e) =>
            {
                // A press on a disabled button is marked handled without running the action, so
                // the toolbar's parents never see it.
                if (!button.IsEnabled)
                {
                    e.Handled = true;
                    return;
                }
                action();
                e.Handled = true;
            };
            // Only buttons given a predicate are added to the rule map. Buttons without one are
            // left out of it.
            if (canExecute != null)
                _toolbarEnableRules[button] = canExecute;
            _platformToolbar?.Children.Add(button);
            return button;
        }

        /// <summary>
        /// The separator is a 1×20 vertical rule. It reuses the disabled chrome opacity to look
        /// faint.
        /// </summary>
        private void AddToolbarSeparator()
        {
            _platformToolbar?.Children.Add(new Border
            {
                Width = 1,
                Height = 20,
                Margin = new Thickness(6, 0),
                Background = GetStudioBrush("DesignerControlBorder", Brushes.Gray),
                Opacity = DisabledChromeButtonOpacity
            });
        }

        /// <summary>
        /// Layout commands are ignored when there is no ItemTabViewModel to act on.
        /// </summary>
        private void RunDesignerLayoutCommand(Action<ItemTabViewModel> command)
        {
            if (DataContext is not ItemTabViewModel viewModel) return;
            command(viewModel);
        }

        private void ApplyApplicationTheme()
        {
            // Needs both the canvas, where the theme is installed, and a view model, which
            // supplies the project and platform.
            if (_canvas == null || DataContext is not ItemTabViewModel viewModel) return;

            // The window's designer platform picks the theme's platform; a window without one
            // follows the machine the Studio runs on.
            var platform = (viewModel.DesignerPlatform ?? DesignerPlatformHelper.Current) switch
            {
                DesignerPlatform.MacOS => AppThemePlatform.MacOS,
                DesignerPlatform.Linux => AppThemePlatform.Linux,
                _ => AppThemePlatform.Windows
            };

            // themeId is null when there is no project, and in that case no definition is
            // resolved.
            var themeId = viewModel.Project?.Metadata.DesktopAppearance.ResolveThemeId(platform);
            var project = viewModel.Project;
            var definition = project is null
                ? null
                : ThemeCompiler.ResolveDefinition(project.Themes, themeId);
            // If no definition resolves, no theme is compiled and _applicationTheme becomes null.
            // The install call and the preview update still run.
            _applicationTheme = definition == null ? null : ThemeCompiler.Compile(definition);
            _applicationThemeInstallation = Telsaren.StdLib.Desktop.DesktopThemeManager.Install(_canvas, _applicationTheme);
            // The preview theme is applied after the installation so that it sees the theme just
            // installed.
            ApplyDesignerPreviewTheme();
        }

        private void OnApplicationThemeChanged()
        {
            // Skipped while the view is detached from the visual tree.
            if (_isDetachedFromVisualTree || DataContext is not ItemTabViewModel viewModel) return;

            // The theme is applied first so that the size, controls, menu bar and toolbar previews
            // below are rebuilt with the new resources. The designer toolbar comes last because it
            // reads its brushes when it is built.
            ApplyApplicationTheme();
            UpdateWindowSize(viewModel);
            RebuildControlVisuals(viewModel);
            RebuildMenuBarPreview(viewModel);
            RebuildToolbarPreview(viewModel);
            BuildDesignerToolbar();
        }

        /// <summary>
        /// Setting the same appearance again does nothing. A change refreshes the theme without
        /// rebuilding the content.
        /// </summary>
        private void SetDesignerPreviewAppearance(WindowDesignerView.DesignerPreviewAppearance appearance)
        {
            if (_designerPreviewAppearance == appearance)
                return;
            _designerPreviewAppearance = appearance;
            RefreshAfterThemeChanged(rebuildContent: false);
        }
    }
}
