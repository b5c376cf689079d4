/*
 * Entry point of the command-line tool. Main sets UTF-8 output and passes the physical console to
 * Run. Run registers the services as singletons and configures the parser's conventions so that
 * commands receive those services through their constructors. It then executes the arguments and
 * turns any exception into its message and exit code 1. When no subcommand is named, OnExecute
 * prints either the About text or a short usage hint.
 */
using System.Reflection;
using System.Text;
using McMaster.Extensions.CommandLineUtils.Conventions;
using Microsoft.Extensions.DependencyInjection;
using Jallalio.CarWars.Commands;
using Jallalio.CarWars.Services;

namespace Jallalio.CarWars;

[Command("cwsim", Description = "A game aid for Car Wars (sixth edition): builds, cards, dice, dashboards, images and simulated games.")]
[Subcommand(typeof(BuildProgram), typeof(CardsProgram), typeof(DashboardProgram), typeof(ListProgram), typeof(RenderProgram), typeof(RollProgram), typeof(RulesProgram), typeof(SimProgram), typeof(StatsProgram), typeof(TestProgram))]
[HelpOption("-?|-h|--help")]
public class Program
{
    public const string Advertisement = "Car Wars is a game of Steve Jackson Games. Get the cards, dice and rules at www.sjgames.com and support its makers!";

    public const string About = """
cwsim: a game aid for Car Wars (sixth edition).

Tech display (-td) puts two indicators on full-size equipment cards:

  basic   The tech level, as "TL5" in the corner of the card. Tech levels rank how advanced a
          piece of equipment is; TL0 is every card that is not equipment (crew, structure).
          'cwsim list tech' lists them.
  detail  The tech level and the capabilities the equipment needs, one letter each
          (for example "[E C]"). 'cwsim list tech' lists the letters.

Rules text on cards is always obfuscated: play with the real cards!
""";

    [Option("--about", Description = "Show the ABOUT text.")]
    public bool ShowAbout { get; set; }

    public static int Main(string[] args)
    {
        // UTF-8 output lets characters outside ASCII, such as the ± in statistics, print
        // correctly.
        Console.OutputEncoding = Encoding.UTF8;
        return Run(args, PhysicalConsole.Singleton);
    }

    /// <summary>
    /// Composes the services and runs the command line; a failure prints its message and gives 1.
    /// </summary>
    public static int Run(string[] args, IConsole console)
    {
        // The IConsole given to Run is registered too, so commands and services share one console,
        // and a caller of Run can pass its own console to capture the output.
        ServiceProvider services = new ServiceCollection()
            .AddSingleton(console)
            .AddSingleton<DiceRoller>()
            .AddSingleton<CardBrowser>()
            .AddSingleton<CarBuilder>()
            .AddSingleton<AutoBuild>()
            .AddSingleton<Renderer>()
            .AddSingleton<MarkdownLogger>()
            .AddSingleton<GameService>()
            .BuildServiceProvider();

        using var app = new CommandLineApplication<Program>(console);
        try
        {
            // The default conventions, with the option attributes bound by CaseSensitiveOptionConvention.
            app.Conventions
               .AddConvention(new AttributeConvention()).UseCommandAttribute().UseVersionOptionFromMemberAttribute().UseVersionOptionAttribute()
               .UseHelpOptionAttribute().AddConvention(new CaseSensitiveOptionConvention()).UseArgumentAttributes().UseSubcommandAttributes()
               .SetAppNameFromEntryAssembly().SetRemainingArgsPropertyOnModel().SetSubcommandPropertyOnModel().SetParentPropertyOnModel()
               .UseOnExecuteMethodFromModel().UseOnValidateMethodFromModel().UseOnValidationErrorMethodFromModel()
               .UseConstructorInjection(services).UseDefaultHelpOption().UseCommandNameFromModelType();
            // Execute returns the exit code of the command that ran.
            return app.Execute(args);
        }
        catch (Exception ex)
        {
            while (ex is TargetInvocationException or AggregateException && ex.InnerException != null) ex = ex.InnerException;
            // Commands are invoked by reflection and may run as tasks, so the loop above unwraps
            // TargetInvocationException and AggregateException to reach the innermost exception
            // and print its message rather than a wrapper's.
            console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Runs only when no subcommand is named. With --about it prints the About text and the
    /// advertisement; otherwise it prints a hint to use --help or --about.
    /// </summary>
    private void OnExecute(IConsole console)
    {
        if (ShowAbout)
        {
            console.WriteLine(About);
            console.WriteLine(Program.Advertisement);
            return;
        }
        console.WriteLine("cwsim - Car Wars (sixth edition) game aid");
        console.WriteLine();
        console.WriteLine("Specify '--help' for available commands and options.");
        console.WriteLine("Specify '--about' for what the indicators on cards mean.");
    }
}
