/*
 * Forwards command-line arguments to TelsarenCli.RunAsync and returns its result as the process
 * exit code.
 */
using System;
using System.Threading.Tasks;

internal class Program
{
    private static async Task<int> Main(string[] args) => await TelsarenCli.RunAsync(args);
}
