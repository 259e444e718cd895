/*
 * Replaces the Objective-C implementations of showWindowMenuWithAppMenu and showAppMenuOnly on
 * AvnWindow and AvnPanel with managed thunks. Each thunk passes the call to
 * MacOSMenuTransitionCoordinator instead of running it at once. Each request restarts a
 * DispatcherTimer, and its tick calls ApplyPending, which runs the saved original implementation.
 * NativeHost gives the coordinator the shared application's key window, main menu, active flag,
 * window menus and retain/release.
 */
using System.Runtime.InteropServices;
using Avalonia.Threading;

namespace Telsaren.Studio.Services;

/// <summary>
/// Delivers every Avalonia-native menu op on the framework's own thread, but
/// suppresses Cocoa's focus-recalculation churn: ops landing inside a coalescing
/// window collapse to one latest-wins apply, and only that apply recalculates.
/// </summary>
internal static class MacOSNativeMenuTransitions
{
	/// <summary>
	/// Matches a "v@:" method (receiver and selector, void return), so a delegate can act as its
	/// implementation and call the original one.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void NativeMethod(nint receiver, nint selector);

	// Delegates are native callback thunks, not handles; keep them alive.
	private static readonly List<NativeMethod> Callbacks = [];
	/// <summary>
	/// Also marks Install as done.
	/// </summary>
	private static MacOSMenuTransitionCoordinator? s_coordinator;
	private static DispatcherTimer? s_timer;
	/// <summary>
	/// Receiver whose original implementation is currently running through the coordinator; zero
	/// when none is.
	/// </summary>
	private static nint s_applyingWindow;

	[DllImport("/usr/lib/libobjc.dylib", EntryPoint = "class_getInstanceMethod")]
	private static extern nint class_getInstanceMethod(nint cls, nint selector);

	[DllImport("/usr/lib/libobjc.dylib", EntryPoint = "class_getInstanceVariable")]
	private static extern nint class_getInstanceVariable(
		nint cls,
		[MarshalAs(UnmanagedType.LPUTF8Str)] string name);

	[DllImport("/usr/lib/libobjc.dylib")]
	private static extern nint object_getClass(nint obj);

	[DllImport("/usr/lib/libobjc.dylib")]
	private static extern nint object_getIvar(nint obj, nint ivar);

	[DllImport("/usr/lib/libobjc.dylib")]
	private static extern nint method_getImplementation(nint method);

	[DllImport("/usr/lib/libobjc.dylib")]
	private static extern nint method_setImplementation(nint method, nint implementation);

	[DllImport("/usr/lib/libobjc.dylib", CharSet = CharSet.Ansi)]
	private static extern nint method_getTypeEncoding(nint method);

	[DllImport("/usr/lib/libobjc.dylib")]
	private static extern uint method_getNumberOfArguments(nint method);

	internal static void Install()
	{
		// Returns early off macOS or on a second call. All checks below run before any state is
		// set, so a throw leaves nothing patched.
		if (!OperatingSystem.IsMacOS() || s_coordinator is not null) return;

		var menuOperations = new List<(nint Method, bool WindowMenu)>();
		foreach (var className in new[] { "AvnWindow", "AvnPanel" })
		{
			var cls = MacOSMenuNative.objc_getClass(className);
			// The _menu instance variable is required because NativeHost.GetWindowMenu reads it.
			if (cls == 0 || class_getInstanceVariable(cls, "_menu") == 0)
				throw new InvalidOperationException(
					$"Unsupported Avalonia native menu contract: {className}._menu.");

			foreach (var (selectorName, windowMenu) in new[]
				     { ("showWindowMenuWithAppMenu", true), ("showAppMenuOnly", false) })
			{
				var method = class_getInstanceMethod(
					cls,
					MacOSMenuNative.sel_registerName(selectorName));
				var encoding = method == 0
					? null
					: Marshal.PtrToStringUTF8(method_getTypeEncoding(method));
				// `v@:`: void return, receiver, selector has no arguments.
				if (method == 0 ||
				    method_getNumberOfArguments(method) != 2 ||
				    encoding?.StartsWith('v') != true)
					throw new InvalidOperationException(
						$"Unsupported Avalonia native menu contract: {className}.{selectorName}.");
				menuOperations.Add((method, windowMenu));
			}
		}

		s_timer = new DispatcherTimer { Interval = MacOSMenuTransitionCoordinator.SettlingInterval };

		s_coordinator = new MacOSMenuTransitionCoordinator(
			new NativeHost(),
			() => { s_timer.Stop(); s_timer.Start(); });
		// Stopping on tick makes one apply per burst of requests.
		s_timer.Tick += (_, _) => { s_timer.Stop(); s_coordinator.ApplyPending(); };

		foreach (var operation in menuOperations)
		{
			var method = operation.Method;
			// The original implementation is captured before it is replaced, so the thunk can
			// still call it.
			var original = Marshal.GetDelegateForFunctionPointer<NativeMethod>(
				method_getImplementation(method));
			var windowMenu = operation.WindowMenu;
			NativeMethod replacement = (receiver, selector) =>
			{
				// While an apply runs for a window, an app-menu-only call on that same window runs
				// immediately instead of being queued again.
				if (!windowMenu && s_applyingWindow == receiver)
				{
					original(receiver, selector);
					return;
				}
				s_coordinator.Request(receiver, windowMenu, () =>
				{
					// The previous value is restored afterwards, so a nested apply leaves the
					// outer one's receiver in place.
					var previous = s_applyingWindow;
					s_applyingWindow = receiver;
					try { original(receiver, selector); }
					finally { s_applyingWindow = previous; }
				});
			};

			Callbacks.Add(replacement);
			method_setImplementation(
				method,
				Marshal.GetFunctionPointerForDelegate(replacement));
		}
	}

	private sealed class NativeHost : IMacOSMenuTransitionHost
	{
		/// <summary>
		/// Looked up on every access instead of being cached.
		/// </summary>
		private static nint Application => MacOSMenuNative.Get(
			MacOSMenuNative.objc_getClass("NSApplication"),
			"sharedApplication");

		public nint KeyWindow => MacOSMenuNative.Get(Application, "keyWindow");

		public nint MainMenu => MacOSMenuNative.Get(Application, "mainMenu");

		public bool IsActive => MacOSMenuNative.GetBool(Application, "isActive");

		public nint GetWindowMenu(nint window)
		{
			// The instance variable is resolved from the window's own runtime class.
			var ivar = class_getInstanceVariable(object_getClass(window), "_menu");
			return object_getIvar(window, ivar);
		}

		public void Retain(nint window) => MacOSMenuNative.Send(window, "retain");

		public void Release(nint window) => MacOSMenuNative.Send(window, "release");

		public void ClearApplicationItemOffset(nint menu)
		{
			var selector = MacOSMenuNative.sel_registerName("setHasGlobalMenuItem:");
			// The setter is sent only to menus that implement it.
			if (MacOSMenuNative.RespondsTo(menu, selector))
				MacOSMenuNative.SetBool(menu, selector, false);
		}
	}
}
