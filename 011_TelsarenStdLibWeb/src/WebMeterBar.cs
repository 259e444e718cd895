/*
 * Links meter bar natives to the web session. Each snapshot from the VM is encoded as JSON, stored
 * as the control's "MeterState" property and queued for the active control. Register hands
 * MeterBarNatives three callbacks. The first initialises state and registers a finalizer once. The
 * second only re-encodes, stores and queues. The third resolves a default colour from the current
 * theme.
 */
using System.Globalization;
using System.Text.Json;
using Telsaren.StdLib.Web.Controls;
using Telsaren.VM;

namespace Telsaren.StdLib.Web;

internal static class WebMeterBar
{
    /// <summary>
    /// Example: Minimum 0, Maximum 100 and segments totalling 120 give Overflow true; a
    /// non-segmented bar always sends Overflow false and an empty caption. Zip pairs segments with
    /// fractions by position and stops at the shorter list.
    /// </summary>
    internal static string Encode(MeterBarSnapshot s) =>
        JsonSerializer.Serialize(new
        {
            s.Minimum,
            s.Maximum,
            s.Value,
            s.Fraction,
            s.Thickness,
            LabelBelow = s.LabelPosition == "Below",
            s.ShowValue,
            s.DisplayValue,
            s.DisplayCaption,
            s.Segmented,
            CaptionA11y = s.Segmented
                ? string.Join(
                    "; ",
                    s.Segments.Select(item => item.Label + ": " +
                        MeterBarSnapshot.Number(item.Amount)))
                : "",
            Overflow = s.Segmented && s.TotalAmount > s.Maximum - s.Minimum,
            SegmentFractions = s.Segments.Zip(
                s.SegmentFractions(),
                (item, fraction) => new
                {
                    fraction,
                    colour = Css(item.Colour)
                }),
            fillColour = Css(s.EffectiveFillColour),
            trackColour = Css(s.TrackColour),
            textColour = Css(s.TextColour)
        });

    /// <summary>
    /// Moves alpha from the front to the end to form CSS #RRGGBBAA: 0x80FF0000 becomes "#FF000080".
    /// Null stays null in the JSON.
    /// </summary>
    private static string? Css(uint? argb) => argb is null
        ? null
        : $"#{argb.Value & 0xffffffu:X6}{argb.Value >> 24:X2}";

    public static void Register(VM.VM vm, WebRuntimeSession session)
    {
        MeterBarNatives.Register(vm,
            (instance, snapshot) =>
            {
                WebControlState state = session.GetOrCreateState(instance);
                state.Initialise("MeterBar");
                // The flag keeps repeated calls on one state from registering more than one
                // finalizer.
                if (!state.NativeFinalizerRegistered)
                {
                    state.NativeFinalizerRegistered = true;
                    vm.RegisterNativeFinalizer(instance,
                        (owner, _) => state.ReleaseNativeValues(owner));
                }
                WebPropertyValue value =
                    WebPropertyValue.String(Encode(snapshot), 64 * 1024);
                state.SetProperty("MeterState", value);
                session.EnqueueMeterBarSnapshotForActiveControl(
                    instance, value);
            },
            (instance, snapshot) =>
            {
                WebPropertyValue value = WebPropertyValue.String(
                    Encode(snapshot), 64 * 1024);
                session.GetOrCreateState(instance)
                    .SetProperty("MeterState", value);
                session.EnqueueMeterBarSnapshotForActiveControl(
                    instance, value);
            },
            (_, name) =>
            {
                // A missing appearance, or any mode other than "Dark", gives the light theme.
                WebThemeTokens theme = WebThemeTokens.ForMode(
                    session.Deployment.Appearance?.ThemeMode == "Dark"
                        ? WebThemeMode.Dark : WebThemeMode.Light,
                    session.ResolveAccentColour());
                // FillColour maps to the accent, TrackColour to the border, and any other name to
                // the foreground. The first character is skipped, the rest is parsed as hex, and
                // alpha is forced opaque: "#3366CC" yields 0xFF3366CC.
                string hex = name == "FillColour" ? theme.Accent
                    : name == "TrackColour" ? theme.Border
                    : theme.Foreground;
                return 0xff000000u |
                    uint.Parse(hex.AsSpan(1), NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture);
            });
    }
}
