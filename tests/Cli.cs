/*
 * Runs the program in-process for tests: Run points the process console's input at a reader over
 * the given answers and its output at a capture buffer, calls Program.Run with a console writing
 * to string buffers, then restores both streams. Because Console is shared by the whole process,
 * the assembly attribute turns off parallel test runs. Out wraps Run for commands that must
 * succeed.
 */
using Jallalio.CarWars;
using McMaster.Extensions.CommandLineUtils;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jallalio.Tests;

/// <summary>
/// Runs the program as its user does, through Program's own composition, with the console
/// captured and interactive answers fed as standard input.
/// </summary>
public static class Cli
{
    public static (int Code, string Out, string Error) Run(string? input, params string[] args)
    {
        var console = new CapturedConsole();
        TextReader stdin = Console.In;
        Console.SetIn(new StringReader(input ?? ""));
        TextWriter stdout = Console.Out;
        // Console.Out shares the IConsole's buffer, so text written either way lands in one
        // captured output.
        Console.SetOut(console.Out);
        try
        {
            int code = Program.Run(args, console);
            return (code, console.Out.ToString()!, console.Error.ToString()!);
        }
        finally
        {
            // Restoring in finally keeps later tests on the real console even when Program.Run
            // throws.
            Console.SetIn(stdin);
            Console.SetOut(stdout);
        }
    }

    public static string Out(params string[] args)
    {
        var (code, output, error) = Run(null, args);
        Assert.True(code == 0, error);
        return output;
    }

    private sealed class CapturedConsole : IConsole
    {
        public TextWriter Out { get; } = new StringWriter();
        public TextWriter Error { get; } = new StringWriter();
        public TextReader In => Console.In;
        public bool IsInputRedirected => true;
        public bool IsOutputRedirected => true;
        public bool IsErrorRedirected => true;
        public ConsoleColor ForegroundColor { get; set; }
        public ConsoleColor BackgroundColor { get; set; }
        public event ConsoleCancelEventHandler? CancelKeyPress { add { } remove { } }
        public void ResetColor() { }
    }
}
