/*
 * Console entry point: passes the arguments to the shared command line and returns its exit code.
 */
namespace ZalvoDor.Cli.Console;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args) => ZalvoDor.Cli.Program.RunConsole(args);
}
