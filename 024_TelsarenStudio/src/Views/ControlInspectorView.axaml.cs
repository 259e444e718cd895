/*
 * Declares small nested state types for an inspector view: a deconstructible splitter shape,
 * window size limits, a value paired with an explicit flag, a tab drag target, a colour edit
 * holding preview and commit callbacks, and colour property descriptors with their captured state.
 */
using System;
using Avalonia.Controls;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class ControlInspectorView : UserControl, IInspectorSectionExpansion
{
    internal readonly partial struct SplitterDesignerShapeState : IEquatable<SplitterDesignerShapeState>
    {
        /// <summary>
        /// Lets a state be unpacked tuple-style, e.g. var (orientation, width, height) = shape.
        /// </summary>
        public void Deconstruct(out string Orientation, out double Width, out double Height)
        {
            Orientation = this.Orientation;
            Width = this.Width;
            Height = this.Height;
        }
    }

    private readonly record struct WindowSizeConstraintState(int MinimumWidth, int MinimumHeight, int MaximumWidth, int MaximumHeight);

    private readonly record struct DesignerPropertyOverrideState<T>(T Value, bool IsExplicit);

    private sealed record TabDragTarget(string ControlName, int TabIndex);

    internal sealed class ColourEditTransaction
    {
        /// <summary>
        /// Preview returns nothing while Commit returns a bool, so only the commit step can report
        /// acceptance.
        /// </summary>
        public ColourEditTransaction(Action<int> preview, Func<int, bool> commit)
        {
            Preview = preview;
            Commit = commit;
        }

        public Action<int> Preview { get; }
        public Func<int, bool> Commit { get; }
    }
    /// <summary>
    /// The three flag members default to null, so a colour property may have no companion flag, and
    /// callers must check before invoking GetFlag or SetFlag.
    /// </summary>
    private sealed record DesignerColourProperty(
        string Name,
        Func<DesignerControlViewModel, int> Get,
        Action<DesignerControlViewModel, int> Set,
        Func<DesignerControlViewModel, int> Default,
        string? FlagName = null,
        Func<DesignerControlViewModel, bool>? GetFlag = null,
        Action<DesignerControlViewModel, bool>? SetFlag = null);

    private readonly record struct DesignerColourState(
        DesignerControlViewModel? Control,
        int Value,
        bool Flag,
        bool PropertyTracked,
        bool FlagTracked);
}
