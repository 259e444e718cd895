/*
 * Declares the small nested types the inspector view uses to carry designer state. These cover a
 * splitter's shape, window size limits, per-property overrides, tab drag targets and colour
 * editing. Most are immutable records or record structs, so instances with equal fields compare
 * equal and can be compared as whole snapshots.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Avalonia.Controls;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class ControlInspectorView : UserControl, IInspectorSectionExpansion
{
    internal readonly partial struct SplitterDesignerShapeState : IEquatable<SplitterDesignerShapeState>
    {
        private readonly string fpw;
        private readonly double fpx;
        private readonly double fpy;

        public SplitterDesignerShapeState(string Orientation, double Width, double Height)
        {
            fpw = Orientation;
            fpx = Width;
            fpy = Height;
        }

        public string Orientation => fpw;
        public double Width => fpx;
        public double Height => fpy;

        /// <summary>
        /// Produces text such as "Orientation = Vertical, Width = 4, Height = 120". The doubles use
        /// the current culture's format.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Orientation = ").Append(Orientation)
                .Append(", Width = ").Append(Width.ToString())
                .Append(", Height = ").Append(Height.ToString());
            return true;
        }

        public static bool operator !=(SplitterDesignerShapeState left, SplitterDesignerShapeState right) => !(left == right);

        public static bool operator ==(SplitterDesignerShapeState left, SplitterDesignerShapeState right) => left.Equals(right);

        /// <summary>
        /// Starts from the orientation's hash, which is zero when it is null. It then folds in
        /// Width and Height by multiply-and-add, matching the three fields that Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = EqualityComparer<string>.Default.GetHashCode(fpw);
            hash = hash * -1521134295 + EqualityComparer<double>.Default.GetHashCode(fpx);
            return hash * -1521134295 + EqualityComparer<double>.Default.GetHashCode(fpy);
        }

        public override bool Equals(object? obj) => obj is SplitterDesignerShapeState other && Equals(other);

        /// <summary>
        /// The default double comparer uses double.Equals, so two states whose Width is NaN still
        /// count as equal, unlike the == result on the raw doubles.
        /// </summary>
        public bool Equals(SplitterDesignerShapeState other) =>
            EqualityComparer<string>.Default.Equals(fpw, other.fpw)
            && EqualityComparer<double>.Default.Equals(fpx, other.fpx)
            && EqualityComparer<double>.Default.Equals(fpy, other.fpy);

        public void Deconstruct(out string Orientation, out double Width, out double Height)
        {
            Orientation = this.Orientation;
            Width = this.Width;
            Height = this.Height;
        }
    }

    private readonly record struct WindowSizeConstraintState(
        int MinimumWidth,
        int MinimumHeight,
        int MaximumWidth,
        int MaximumHeight) : IEquatable<WindowSizeConstraintState>;

    private readonly record struct DesignerPropertyOverrideState<T>(
        T Value,
        bool IsExplicit) : IEquatable<DesignerPropertyOverrideState<T>>;

    private sealed record TabDragTarget(string ControlName, int TabIndex);

    /// <summary>
    /// Pairs a preview callback taking the colour int with a commit callback whose bool result is
    /// passed back to the caller.
    /// </summary>
    internal sealed class ColourEditTransaction(
        Action<int> preview,
        Func<int, bool> commit)
    {
        public Action<int> Preview { get; } = preview;
        public Func<int, bool> Commit { get; } = commit;
    }

    /// <summary>
    /// Reads, writes and defaults a colour on a control view model through delegates. The flag name
    /// and its getter and setter are optional and null unless given.
    /// </summary>
    private sealed record DesignerColourProperty(
        string Name,
        Func<DesignerControlViewModel, int> Get,
        Action<DesignerControlViewModel, int> Set,
        Func<DesignerControlViewModel, int> Default,
        string? FlagName = null,
        Func<DesignerControlViewModel, bool>? GetFlag = null,
        Action<DesignerControlViewModel, bool>? SetFlag = null,
        bool RetainValueOnReset = false);

    /// <summary>
    /// Snapshot of one control's colour value and flag, together with whether each is tracked.
    /// </summary>
    private readonly record struct DesignerColourState(
        DesignerControlViewModel Control,
        int Value,
        bool Flag,
        bool PropertyTracked,
        bool FlagTracked) : IEquatable<DesignerColourState>;
}
