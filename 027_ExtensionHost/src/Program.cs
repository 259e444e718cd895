/*
 * Hands the arguments to ExtensionHostProgram.RunAsync and returns its exit code.
 */
using Telsaren.Studio.ExtensionHost;

internal class Program
{
    private static async Task<int> Main(string[] args)
        => await ExtensionHostProgram.RunAsync(args);
}
