/*
 * Declares an empty Avalonia Application subclass for the test host.
 */
namespace Telsaren.TestHost;

using Avalonia;

internal sealed class TestHostApplication : Application;
