/*
 * Base of every subcommand: it holds the shared options, seeds the shared random generator from
 * --seed before the command's own RunAsync, and writes lines and tables to the injected console.
 */
namespace Jallalio.CarWars.Commands;

/// <summary>
/// Base of every command: the shared options and the output helpers, written to the injected
/// console.
/// </summary>
[HelpOption("-?|-h|--help")]
public abstract class ConsoleCommand
{
    private readonly IConsole console;

    protected ConsoleCommand(IConsole console)
    {
        this.console = console;
    }

    [Option("-i|--interactive", Description = "Interactive mode.\n")]
    public bool Interactive { get; set; }

    [Option("-v|--verbose", Description = "Verbose output.\n")]
    public bool Verbose { get; set; }

    /// <summary>
    /// The default is the first 8 hex characters of a new GUID, so each run differs unless a seed
    /// is given.
    /// </summary>
    [Option("--seed <SEED>", Description = "Seed for everything random, so a run can be replayed. (Default is a fresh random seed.)\n")]
    public string RandomSeed { get; set; } = Guid.NewGuid().ToString("N")[..8];

    protected abstract Task RunAsync();

    public async Task OnExecuteAsync()
    {
        // This runs before RunAsync, so the command's randomness comes from this seed, and the
        // same seed string hashes to the same Int32.
        Static<Random>.Init(() => new Random(StringUtility.ToMD5HashInt32(RandomSeed)));
        await RunAsync();
    }

    protected void Out() => console.Out.WriteLine();

    protected void Out(string text) => console.Out.WriteLine(text);

    protected void Out(IEnumerable<string> lines)
    {
        foreach (string line in lines) console.Out.WriteLine(line);
    }

    protected void Out(IEnumerable<IEnumerable<string?>> table) => Out(table.ToCellLines());
}
