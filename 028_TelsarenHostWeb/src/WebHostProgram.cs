namespace Telsaren.Host.Web;

/// <summary>The web host's start: runs <see cref="WebHostEntryPoint"/> and returns its exit code.</summary>
public static class Program
{
    public static Task<int> Main(string[] args) => WebHostEntryPoint.RunAsync(args);
}
