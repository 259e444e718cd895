using Telsaren.VM;

namespace Telsaren.StdLib;

internal static class WebPageMethods
{
    public static void Register(VM.VM vm)
    {
        // The title is kept on the page instance; Show makes the page the active one.
        vm.RegisterNativeProperty("WebPage", "Title", (_, args) => args[0].AsObject.TryGetField("$title", out var title) ? title : Value.Str(""));
        vm.RegisterNativePropertySetter("WebPage", "Title", (_, args) =>
        {
            args[0].AsObject.SetField("$title", Value.Str(args[1].AsString));
            // The setter returns Nothing because an assignment gives back no value.
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod("WebPage", "Show", 0, (v, args) => { v.ShowWebPage(args[0].AsObject); return Value.NothingValue; });
    }
}
