/*
 * Implements the "rules" console command. When a build token is given through --load, the injected
 * CarBuilder parses it into a car construction, and the CardBrowser turns that construction's
 * cards into a rule table that is printed. Without the option the command prints nothing.
 */
using System.Threading.Tasks;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.Extensions.DependencyInjection;
using Jallalio.CarWars.Rules;
using Jallalio.CarWars.Services;

namespace Jallalio.CarWars.Commands;

[Command("rules", Description = "Display rules for builds. Mostly obfuscated for you.\n",
         ResponseFileHandling=ResponseFileHandling.ParseArgsAsSpaceSeparated)]
public class RulesProgram
    : ConsoleCommand
{
    private GameService Service { get; }
    private CardBrowser Browser { get; }
    private CarBuilder  Builder { get; }

    [Option("-l|--load <TCWB>", Description = "Load a TCWB car configuration build (e.g., tcwbxxxxrbez). You can also load a build from a *.tcwb text file"
                                            + " containing the build by using an \"@<FILE>\" argument (e.g., \"@mybuild.tcwb\") that references the file.\n")]
    public string? LoadBuild { get; set; }

    public RulesProgram(GameService service, CardBrowser browser, CarBuilder builder, IConsole console) : base(console)
    {
        Service = service;
        Browser = browser;
        Builder = builder;
    }

    protected override Task RunAsync()
    {
        if (LoadBuild is not null)
        {
            // The parsed construction's card list drives the rule display, which is printed as a
            // left-aligned boxed table.
            CarConstruction construction = Builder.ParseToken(LoadBuild);
            string?[][] textTable = Browser.ToRuleDisplayTable(construction.Cards);

            Out(textTable.ToCellLines(true, Border.Box, ContentAlign.Left));
        }

        return Task.CompletedTask;
    }
}
