using Telsaren.VM;

namespace Telsaren.StdLib;

internal static class WebPageMethods
{
    public static void Register(VM.VM vm)
    {
        // The native hooks cast Self to WebPage, so they assume they run only on WebPage
        // instances.
        vm.RegisterNativeProperty("WebPage", "Title", _ => new TelsarenString(((WebPage)vm.Self!).Title));
        vm.RegisterNativePropertySetter("WebPage", "Title", args =>
        {
            ((WebPage)vm.Self!).Title = ((TelsarenString)args[0]).Value;
            // The setter returns null because an assignment gives back no value.
            return null;
        });
        vm.RegisterNativeMethod("WebPage", "Show", 0, _ => ((WebPage)vm.Self!).Show());
    }
}
