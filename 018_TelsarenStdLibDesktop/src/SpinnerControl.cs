/*
 * Draws a round-capped arc covering 270 degrees of a circle. It spins the arc by animating
 * RotationDegrees from 0 to 360 once per period, through a style keyed on the ":active"
 * pseudoclass. ReconcileAnimation is the one place that sets or clears that pseudoclass: it
 * compares the current request with ShouldAnimate and runs after IsActive, DesignerFrozen,
 * enabled, layout, attach and rotation changes, and from Render. When rotation stops, the current
 * angle is folded into _phaseOffset so the arc stays where it was. The pen and arc geometry are
 * cached between renders.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Telsaren.StdLib.Desktop;

/// <summary>Avalonia core for Telsaren Spinner - an indeterminate, rotating 270-degree arc.</summary>
[PseudoClasses(":active")]
internal class SpinnerControl : Control {
    internal static readonly TimeSpan RotationPeriod = TimeSpan.FromSeconds(1);
    /// <summary>
    /// The arc leaves this gap, so BuildArcGeometry sweeps 360 - 90 = 270 degrees.
    /// </summary>
    internal const double GapDegrees = 90;
    /// <summary>
    /// Multiplies the alpha byte in DimForDisabledPresentation.
    /// </summary>
    private const double DisabledPresentationOpacity = 0.5;

    /// <summary>
    /// Driven by the active style's animation; Render adds it to _phaseOffset to get the drawn
    /// angle.
    /// </summary>
    public static readonly StyledProperty<double> RotationDegreesProperty =
        AvaloniaProperty.Register<SpinnerControl, double>(nameof(RotationDegrees));

    private bool _isActive;
    private bool _designerFrozen;
    /// <summary>
    /// Resting angle of the arc, added to RotationDegrees when drawing; it also backs
    /// FrozenPhaseDegrees.
    /// </summary>
    private double _phaseOffset;
    /// <summary>
    /// The pen is cached together with the colour and thickness it was built for.
    /// </summary>
    private Pen? _pen;
    private uint _penColour;
    private double _penThickness;
    /// <summary>
    /// The arc geometry is cached with the radius, thickness and centre it was built for.
    /// </summary>
    private StreamGeometry? _arcGeometry;
    private double _arcRadius;
    private double _arcThickness;
    private double _arcCentreX;
    private double _arcCentreY;
    private bool _automationNameApplied;
    /// <summary>
    /// Blocks re-entry: setting the pseudoclass restarts the animation, whose RotationDegrees
    /// change calls back through OnPropertyChanged.
    /// </summary>
    private bool _reconciling;

    /// <summary>Builds the style that animates <see cref="RotationDegrees"/> through a full
    /// turn while the active pseudoclass is set.</summary>
    private static Style CreateActiveRotationStyle() => new(spinner =>
        spinner.OfType<SpinnerControl>().Class(":active")) {
        Animations = {
            new Animation {
                // Linear easing with infinite iterations gives constant speed, and the 360 end
                // matches the 0 start, so each loop joins without a jump.
                Duration = RotationPeriod,
                IterationCount = IterationCount.Infinite,
                Easing = new LinearEasing(),
                Children = {
                    new KeyFrame { Setters = { new Setter(RotationDegreesProperty, 0.0) } },
                    new KeyFrame { Cue = new Cue(1), Setters = { new Setter(RotationDegreesProperty, 360.0) } }
                }
            }
        }
    };

    static SpinnerControl() {
        // Each animation tick therefore triggers a redraw.
        AffectsRender<SpinnerControl>(RotationDegreesProperty);
        // Enabled-state changes start or stop the rotation.
        IsEffectivelyEnabledProperty.Changed.AddClassHandler<SpinnerControl>((sender, _) => sender.ReconcileAnimation());
    }

    public SpinnerControl() {
        // Each instance adds its own style, so rotation works without any theme setup.
        Styles.Add(CreateActiveRotationStyle());
        // LayoutUpdated covers size and visibility changes after construction.
        LayoutUpdated += (_, _) => ReconcileAnimation();
    }

    /// <summary>
    /// Records intent only; actual rotation also needs ShouldAnimate to hold.
    /// </summary>
    public bool IsActive {
        get => _isActive;
        set {
            if (_isActive == value) return;
            _isActive = value;
            ReconcileAnimation();
        }
    }

    /// <summary>Explicit ARGB colour; when null the theme accent colour is used.</summary>
    internal uint? ExplicitColourArgb { get; set; }

    /// <summary>Designer-only static mode: freeze at <see cref="FrozenPhaseDegrees"/>
    /// without mutating the user-visible <see cref="IsActive"/> value.</summary>
    internal bool DesignerFrozen {
        get => _designerFrozen;
        set {
            if (_designerFrozen == value) return;
            _designerFrozen = value;
            ReconcileAnimation();
        }
    }

    /// <summary>Non-animated frozen phase, for designer previews and disabled/detached
    /// spinners. Values are normalised to 0..<c>&lt;360</c>.</summary>
    internal double FrozenPhaseDegrees {
        get => _phaseOffset;
        set {
            // Example: -30 is stored as 330 and 725 as 5.
            _phaseOffset = NormaliseDegrees(value);
            InvalidateVisual();
        }
    }

    /// <summary>True when the active pseudoclass is set.</summary>
    internal bool IsRotationRequested => PseudoClasses?.Contains(":active") ?? false;

    public double RotationDegrees {
        get => GetValue(RotationDegreesProperty);
        set => SetValue(RotationDegreesProperty, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
        base.OnPropertyChanged(change);
        // Every animation tick passes through here, which lets reconciliation notice state changes
        // that raise no event of their own.
        if (change.Property == RotationDegreesProperty) {
            ReconcileAnimation();
            InvalidateVisual();
        }
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        // Attaching makes VisualRoot non-null, which can let ShouldAnimate become true.
        ReconcileAnimation();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnDetachedFromVisualTree(e);
        // Keep the current phase and stop the rotation.
        if (IsRotationRequested) {
            // Example: offset 30 and rotation 100 give a frozen phase of 130.
            FrozenPhaseDegrees = _phaseOffset + RotationDegrees;
            PseudoClasses.Set(":active", false);
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Runs from every Render until a non-empty name is found, then sets it once.
    /// </summary>
    private void ApplyAutomationName() {
        if (_automationNameApplied) return;
        if (ControlMethods.GetControlSurfaceState(this)?.Name is not { Length: > 0 } name) return;
        AutomationProperties.SetName(this, name);
        _automationNameApplied = true;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new ControlAutomationPeer(this);

    internal void ReconcileAnimation() {
        // Off the UI thread it re-posts itself and returns, because pseudoclasses and visuals must
        // be touched on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess()) {
            Dispatcher.UIThread.Post(ReconcileAnimation);
            return;
        }

        var requested = IsRotationRequested;
        var shouldAnimate = ShouldAnimate;
        if (_reconciling) return;
        _reconciling = true;
        try {
            // Requested but no longer allowed: keep the angle and clear the pseudoclass. Allowed
            // but not requested: set it. If both agree, nothing changes.
            if (requested && !shouldAnimate) {
                FrozenPhaseDegrees = _phaseOffset + RotationDegrees;
                PseudoClasses.Set(":active", false);
            } else if (!requested && shouldAnimate) {
                PseudoClasses.Set(":active", true);
            }
            InvalidateVisual();
        } finally {
            // Clears the guard even if a step throws, so later reconciles are not skipped.
            _reconciling = false;
        }
    }

    /// <summary>The spinner rotates only while active, not frozen, attached, effectively
    /// visible and effectively enabled.</summary>
    private bool ShouldAnimate => _isActive && !_designerFrozen && VisualRoot is not null
        && IsEffectivelyVisible && IsEffectivelyEnabled;

    public override void Render(DrawingContext context) {
        ApplyAutomationName();
        // Backstop for state changes that reached neither an event nor LayoutUpdated.
        if (IsRotationRequested != ShouldAnimate) ReconcileAnimation();

        // A transparent background keeps the whole bounds hit-testable.
        context.DrawRectangle(Brushes.Transparent, null, new Rect(Bounds.Size));
        // A designer-frozen spinner still draws, at FrozenPhaseDegrees, even when inactive.
        if (!_isActive && !_designerFrozen) return;

        var geometry = ComputeGeometry(new Size(Bounds.Width, Bounds.Height));
        // Bounds too small or not finite give the default geometry, whose radius is 0.
        if (geometry.Radius <= 0) return;

        var colour = ResolveColour();
        // A disabled spinner is drawn at reduced opacity.
        if (!IsEffectivelyEnabled) colour = DimForDisabledPresentation(colour);
        // A 0.01 tolerance stops tiny floating-point differences from rebuilding the pen.
        if (_pen is null || _penColour != colour || Math.Abs(_penThickness - geometry.Thickness) > 0.01) {
            _penColour = colour;
            _penThickness = geometry.Thickness;
            _pen = new Pen(new SolidColorBrush(Color.FromUInt32(colour)), geometry.Thickness) {
                LineCap = PenLineCap.Round
            };
        }
        if (_arcGeometry is null || Math.Abs(_arcRadius - geometry.Radius) > 0.01
            || Math.Abs(_arcThickness - geometry.Thickness) > 0.01
            || Math.Abs(_arcCentreX - geometry.CentreX) > 0.01
            || Math.Abs(_arcCentreY - geometry.CentreY) > 0.01) {
            _arcCentreX = geometry.CentreX;
            _arcCentreY = geometry.CentreY;
            _arcRadius = geometry.Radius;
            _arcThickness = geometry.Thickness;
            _arcGeometry = BuildArcGeometry(geometry);
        }

        var phase = NormaliseDegrees(_phaseOffset + RotationDegrees);
        // Rotating the cached arc about the centre avoids rebuilding geometry on each frame.
        using var transform = context.PushTransform(Matrix.CreateRotation(
            phase * Math.PI / 180.0, new Point(geometry.CentreX, geometry.CentreY)));
        context.DrawGeometry(null, _pen, _arcGeometry);
    }

    /// <summary>
    /// An explicit colour overrides the theme accent colour.
    /// </summary>
    internal uint ResolveColour() => ExplicitColourArgb ?? this.GetThemeColour(ThemeColourRole.Accent).ToUInt32();

    private static uint DimForDisabledPresentation(uint argb) {
        // Example: alpha 0xFF gives 255 * 0.5 = 127.5, rounded away from zero to 128 (0x80); the
        // RGB bits are kept.
        var alpha = (byte)Math.Round((argb >> 24) * DisabledPresentationOpacity,
            MidpointRounding.AwayFromZero);
        return (argb & 0x00FF_FFFFu) | ((uint)alpha << 24);
    }

    internal static double NormaliseDegrees(double degrees) {
        // C# % keeps the sign of the left operand, so -30 stays -30 and the next line lifts it to
        // 330.
        degrees %= 360;
        if (degrees < 0) degrees += 360;
        return degrees;
    }

    internal readonly record struct SpinnerGeometry(
        double CentreX, double CentreY, double Radius, double Thickness);

    internal static SpinnerGeometry ComputeGeometry(Size bounds) {
        // The shorter side sets the diameter, so a 40x24 control gives a 24 circle.
        var diameter = Math.Max(0, Math.Min(bounds.Width, bounds.Height));
        if (!double.IsFinite(diameter) || diameter < 2) return default;
        // Example: diameter 24 gives thickness 3; 8 is clamped up to 2; 100 is clamped down to 8.
        var thickness = Math.Clamp(diameter / 8, 2, 8);
        // The radius reaches to the stroke's middle, so the stroke fits inside: 24 with thickness
        // 3 gives 10.5, whose outer edge is 12.
        var radius = (diameter - thickness) / 2;
        if (radius <= 0) return default;
        // The arc is centred in the bounds even when they are not square.
        return new SpinnerGeometry(bounds.Width / 2, bounds.Height / 2, radius, thickness);
    }
    private static StreamGeometry BuildArcGeometry(SpinnerGeometry geometry) {
        var result = new StreamGeometry();
        using var context = result.Open();
        var sweep = 360 - GapDegrees;
        // Starts at -90 degrees, the top, because y grows downward; the figure is open and
        // unfilled, so the round caps show at both ends.
        context.BeginFigure(PointOnCircle(geometry, -90), false);
        // Ends at 180 degrees (the left), going clockwise; the 270-degree sweep needs the
        // large-arc flag.
        context.ArcTo(PointOnCircle(geometry, -90 + sweep), new Size(geometry.Radius, geometry.Radius),
            0, sweep > 180, SweepDirection.Clockwise);
        context.EndFigure(false);
        return result;
    }
    private static Point PointOnCircle(SpinnerGeometry geometry, double degrees) {
        // With y pointing down, increasing angles move clockwise on screen.
        var radians = degrees * Math.PI / 180.0;
        return new Point(geometry.CentreX + geometry.Radius * Math.Cos(radians),
            geometry.CentreY + geometry.Radius * Math.Sin(radians));
    }
}
