/*
 * Registers six native Chart methods on the VM, each forwarding to the WebChartData that the
 * session holds for the receiving instance. The receiver arrives in args[0], and the declared
 * parameters follow from args[1]. Script arrays are converted to numbers or strings, and integer
 * colours are converted to hex strings before being passed on. Each method returns Nothing, and
 * any validation error from WebChartData propagates as a RuntimeError.
 */
using Telsaren.VM;
using Telsaren.Compiler;

namespace Telsaren.StdLib.Web.Chart;

internal static class WebChartMethods
{
    public static void Register(Telsaren.VM.VM vm, WebRuntimeSession session)
    {
        vm.RegisterNativeMethod("Chart", "AddSeries", 2, (_, args) =>
        {
            Data(session, args[0].AsObject).AddSeries(args[1].AsString, args[2].AsArray.Select(value => value.AsNumber).ToArray());
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Chart", "RemoveSeries", 1, (_, args) =>
        {
            Data(session, args[0].AsObject).RemoveSeries(args[1].AsString);
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Chart", "ClearSeries", 0, (_, args) =>
        {
            Data(session, args[0].AsObject).ClearSeries();
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Chart", "SetLabels", 1, (_, args) =>
        {
            Data(session, args[0].AsObject).SetLabels(args[1].AsArray.Select(value => value.AsString).ToArray());
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Chart", "SetSeriesColour", 2, (_, args) =>
        {
            Data(session, args[0].AsObject).SetSeriesColour(args[1].AsString, ToWebColour(args[2].AsInt));
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("Chart", "Refresh", 0, (_, args) =>
        {
            Data(session, args[0].AsObject).Refresh();
            return Value.NothingValue;
        });
    }

    /// <summary>
    /// Throws when the instance's state is not marked as a chart or its chart data is missing.
    /// </summary>
    private static WebChartData Data(WebRuntimeSession session, TelsarenInstance instance)
    {
        var state = session.GetOrCreateState(instance);
        return state.IsChart && state.ChartData is not null
            ? state.ChartData
            : throw new RuntimeError("Chart has not been initialised.", SourceLocation.None, ErrorCategory.InvalidArgument);
    }

    /// <summary>
    /// The input is read with alpha in the top byte and rewritten as RGBA hex. Only the low 32 bits
    /// are kept. For example, 0x80FF0000 gives red FF, green 00, blue 00 and alpha 80, producing
    /// "#FF000080".
    /// </summary>
    private static string ToWebColour(long colour)
    {
        var rgba = unchecked((uint)colour);
        var red = (rgba >> 16) & 0xFF;
        var green = (rgba >> 8) & 0xFF;
        var blue = rgba & 0xFF;
        var alpha = (rgba >> 24) & 0xFF;
        return $"#{red:X2}{green:X2}{blue:X2}{alpha:X2}";
    }
}
