/*
 * Defines three enum-like VM classes, for download policy, download state and download error, each
 * abstract with IsEnum set. Each is filled with integer fields and registered as a built-in class
 * before the next is built. The values count up from 0 in declaration order. Only the policy
 * values also exist as C# constants, and its fields take their numbers from those constants.
 */
using Avalonia;
using Avalonia.Controls;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Registers the HTMLViewer download enumerations with the VM.
/// </summary>
internal static class HTMLViewerDownloadPolicyMethods
{
    /// <summary>
    /// These numbers are the ones scripts read from the HTMLViewerDownloadPolicy fields. Changing a
    /// constant changes the script-visible value too.
    /// </summary>
    internal const int Ask = 0;
    internal const int DownloadsFolder = 1;
    internal const int Block = 2;

    public static void Register(Telsaren.VM.VM vm)
    {
        var policy = new TelsarenClass("HTMLViewerDownloadPolicy")
        {
            IsAbstract = true,
            IsEnum = true
        };
        policy.AddDeclaredField("Ask", Value.Int(Ask));
        policy.AddDeclaredField("DownloadsFolder", Value.Int(DownloadsFolder));
        policy.AddDeclaredField("Block", Value.Int(Block));
        vm.RegisterBuiltInClass(policy);

        var state = new TelsarenClass("HTMLViewerDownloadState")
        {
            IsAbstract = true,
            IsEnum = true
        };
        // State values are bare literals with no C# constant, so host code must match these
        // numbers directly, for example Completed is 2.
        state.AddDeclaredField("Pending", Value.Int(0));
        state.AddDeclaredField("Downloading", Value.Int(1));
        state.AddDeclaredField("Completed", Value.Int(2));
        state.AddDeclaredField("Cancelled", Value.Int(3));
        state.AddDeclaredField("Failed", Value.Int(4));
        vm.RegisterBuiltInClass(state);

        var error = new TelsarenClass("HTMLViewerDownloadError")
        {
            IsAbstract = true,
            IsEnum = true
        };
        // None is 0, so an integer error value of zero reads as None.
        error.AddDeclaredField("None", Value.Int(0));
        error.AddDeclaredField("Network", Value.Int(1));
        error.AddDeclaredField("AccessDenied", Value.Int(2));
        error.AddDeclaredField("DiskFull", Value.Int(3));
        error.AddDeclaredField("Interrupted", Value.Int(4));
        error.AddDeclaredField("InvalidDestination", Value.Int(5));
        error.AddDeclaredField("TooManyDownloads", Value.Int(6));
        error.AddDeclaredField("Unsupported", Value.Int(7));
        error.AddDeclaredField("Unknown", Value.Int(8));
        vm.RegisterBuiltInClass(error);
    }
}
