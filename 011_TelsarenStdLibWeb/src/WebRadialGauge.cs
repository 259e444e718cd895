/*
 * Links radial gauge natives to the web session. Each snapshot is encoded as JSON, stored as the
 * control's "GaugeState" property and queued for the active control. There are three callbacks: an
 * initialising one that registers a finalizer once, an update-only one, and a theme-based
 * default-colour resolver.
 */
using System.Globalization;
using System.Text.Json;
using Telsaren.StdLib.Web.Controls;
using Telsaren.VM;

namespace Telsaren.StdLib.Web;

internal static class WebRadialGauge
{
    /// <summary>
    /// The angles, value and colours pass through as they are; unset colours serialise as null.
    /// </summary>
    internal static string Encode(RadialGaugeSnapshot s) =>
        JsonSerializer.Serialize(new
        {
            s.Minimum,
            s.Maximum,
            s.Value,
            s.Fraction,
            s.StartAngle,
            s.SweepAngle,
            s.Thickness,
            s.ShowValue,
            s.DisplayValue,
            s.Caption,
            fillColour = Css(s.EffectiveFillColour),
            trackColour = Css(s.TrackColour),
            textColour = Css(s.TextColour)
        });

    /// <summary>
    /// Example: 0xFF00FF00 becomes "#00FF00FF", with alpha moved to the end for CSS #RRGGBBAA.
    /// </summary>
    private static string? Css(uint? argb) => argb is null
        ? null
        : $"#{argb.Value & 0xffffffu:X6}{argb.Value >> 24:X2}";

    public static void Register(VM.VM vm, WebRuntimeSession session)
    {
        RadialGaugeNatives.Register(vm,
            (instance, snapshot) =>
            {
                WebControlState state = session.GetOrCreateState(instance);
                state.Initialise("RadialGauge");
                // Guards against registering a second finalizer when the callback runs again for
                // the same instance.
                if (!state.NativeFinalizerRegistered)
                {
                    state.NativeFinalizerRegistered = true;
                    vm.RegisterNativeFinalizer(instance,
                        (owner, _) => state.ReleaseNativeValues(owner));
                }
                WebPropertyValue value =
                    WebPropertyValue.String(Encode(snapshot), 64 * 1024);
                state.SetProperty("GaugeState", value);
                session.EnqueueRadialGaugeSnapshotForActiveControl(
                    instance, value);
            },
            (instance, snapshot) =>
            {
                // Unlike the first callback, this one does not initialise state or register a
                // finalizer.
                WebPropertyValue value =
                    WebPropertyValue.String(Encode(snapshot), 64 * 1024);
                session.GetOrCreateState(instance)
                    .SetProperty("GaugeState", value);
                session.EnqueueRadialGaugeSnapshotForActiveControl(
                    instance, value);
            },
            (_, name) =>
            {
                WebThemeTokens theme = WebThemeTokens.ForMode(
                    session.Deployment.Appearance?.ThemeMode == "Dark"
                        ? WebThemeMode.Dark : WebThemeMode.Light,
                    session.ResolveAccentColour());
                // A name other than FillColour or TrackColour falls to the foreground token. The
                // hex is parsed after its first character and combined with full alpha.
                string hex = name == "FillColour" ? theme.Accent
                    : name == "TrackColour" ? theme.Border
                    : theme.Foreground;
                return 0xff000000u |
                    uint.Parse(hex.AsSpan(1), NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture);
            });
    }
}
