/*
 * Builds a car dashboard, optionally restores it from a saved state string, then applies any level
 * options from the command line before showing it. Without interactive mode the dashboard is
 * printed once and written as a PNG only when an output file is named. With it, a menu loop
 * redraws the dashboard and lets each level be changed or an image be saved until the user quits.
 * Rendering goes through the injected Renderer, and OutFile is the single path used for every
 * saved image.
 */
using System.Text;
using McMaster.Extensions.CommandLineUtils;
using Jallalio.CarWars.Models;
using Jallalio.CarWars.Services;
using Jallalio.CarWars.Simulation;

namespace Jallalio.CarWars.Commands;

[Command("dashboard", Description = """
Basic management of dashboard values. The interactive option here could be useful.

""", ResponseFileHandling = ResponseFileHandling.ParseArgsAsSpaceSeparated)]
public class DashboardProgram : ConsoleCommand
{
    /// <summary>
    /// Draws the dashboard to an image file; used by both the interactive image action and the
    /// non-interactive output path.
    /// </summary>
    Renderer Renderer { get; }
    public DashboardProgram(Renderer renderer, IConsole console) : base(console)
    {
        Renderer = renderer;
    }

    [Option("-o|--output <FILE>", Description = """
Output PNG file (e.g., `./foo/example.png`).

""")]
    public string? OutFile { get; set; }
    
    /// <summary>
    /// Hidden from help. The state is loaded before any other option is applied, so explicit level
    /// options override the loaded values.
    /// </summary>
    [Option("-l|--load <TCWD>", ShowInHelpText = false, Description = """
Load a TCWD dashboard state (e.g., tcwd00000000r00z).

""")]
    public string? LoadState { get; set; }
    
    /// <summary>
    /// AllowedValues checks the raw text against the listed levels before it is converted to the
    /// enum, so out-of-range command-line values are rejected rather than clamped.
    /// </summary>
    [Option("-P|--power-plant <VALUE>", Description = "Set Power Plant level to value.")]
    [AllowedValues(StringComparison.OrdinalIgnoreCase, "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10")]
    public PowerPlantLevel? Power { get; set; }
    
    [Option("-A|--all-armor <VALUE>", Description = "Set all armor levels to value.")]
    [AllowedValues(StringComparison.OrdinalIgnoreCase, "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12")]
    public ArmorLevel? Armor { get; set; }
    
    [Option("-F|--front-armor <VALUE>", Description = "Set Front Armor level to value.")]
    [AllowedValues(StringComparison.OrdinalIgnoreCase, "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12")]
    public ArmorLevel? Front { get; set; }
    
    [Option("-B|--back-armor <VALUE>", Description = "Set Back Armor level to value.")]
    [AllowedValues(StringComparison.OrdinalIgnoreCase, "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12")]
    public ArmorLevel? Back { get; set; }
    
    [Option("-L|--left-armor <VALUE>", Description = "Set Left Armor level to value.")]
    [AllowedValues(StringComparison.OrdinalIgnoreCase, "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12")]
    public ArmorLevel? Left { get; set; }
    
    [Option("-R|--right-armor <VALUE>", Description = "Set Right Armor level to value.")]
    [AllowedValues(StringComparison.OrdinalIgnoreCase, "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12")]
    public ArmorLevel? Right { get; set; }
    
    [Option("-T|--tires <VALUE>", Description = "Set Tires level to value.")]
    [AllowedValues(StringComparison.OrdinalIgnoreCase, "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10")]
    public TiresLevel? Tires { get; set; }
    
    /// <summary>
    /// Speed also accepts R alongside 0-5.
    /// </summary>
    [Option("-S|--speed <VALUE>", Description = "Set Speed to value.")]
    [AllowedValues(StringComparison.OrdinalIgnoreCase, "R", "0", "1", "2", "3", "4", "5")]
    public SpeedLevel? Speed { get; set; }

    protected override Task RunAsync()
    {
        // A fresh dashboard keeps its own defaults for any level that is neither loaded nor set.
        var dashboard = new Dashboard();
        if (LoadState != null)
        {
            dashboard.Load(LoadState);
        }

        if (Power.HasValue)
        {
            dashboard.PowerPlant = Power.Value;
        }

        // All-armor is applied before the individual sides, so a side option wins: -A 5 -F 8
        // leaves front at 8 and the other three sides at 5.
        if (Armor.HasValue)
        {
            dashboard.FrontArmor = Armor.Value;
            dashboard.BackArmor = Armor.Value;
            dashboard.LeftArmor = Armor.Value;
            dashboard.RightArmor = Armor.Value;
        }
        
        // Each side option is independent; any side left unset keeps its loaded, all-armor or
        // default value.
        if (Front.HasValue)
        {
            dashboard.FrontArmor = Front.Value;
        }
        
        if (Back.HasValue)
        {
            dashboard.BackArmor = Back.Value;
        }
        
        if (Left.HasValue)
        {
            dashboard.LeftArmor = Left.Value;
        }
        
        if (Right.HasValue)
        {
            dashboard.RightArmor = Right.Value;
        }

        if (Tires.HasValue)
        {
            dashboard.Tires = Tires.Value;
        }

        if (Speed.HasValue)
        {
            dashboard.Speed = Speed.Value;
        }

        // Interactive is checked only after every option has been applied, so the loop starts from
        // the configured dashboard.
        if (Interactive)
        {
            var exit = false;
            // When this check returns true, a notice is shown and exit is set before the loop, so
            // the loop body never runs and the command ends.
            if (RedactedUtility.IfRedacted(false, true))
            {
                var message = $"Is interactive mode for a virtual dashboard an appropriate \"game aid?\" I'm not a lawyer, so only the non-interactive flavor is available...for now.{Environment.NewLine}{Environment.NewLine}{Program.Advertisement}";
                Out(message.WrapLinesInCell(64, Border.Clear));
                exit = true;
            }
            while (!exit)
            {
                // The dashboard is redrawn on every pass, including after unrecognised input.
                Out(dashboard.ToDisplayString() ?? "");
                // Input is upper-cased, so lower-case keys also work; unknown input and the
                // bracketed side keys shown in parentheses match only their own letters, and
                // anything else just redraws the dashboard; no answer (or end of input) quits.
                var action = Prompt.GetString($"{new[] { "[S]peed [T]ires [P]ower [A]rmor ([F]ront [B]ack [L]eft [R]ight) | [I]mage | [Q]uit" }.Join().WrapBorder(Border.Box, default, ":Actions")}{Environment.NewLine}:")?.ToUpperInvariant(); 
                switch (action)
                {
                    case "I" :
                        // Path.ChangeExtension returns null for a null OutFile, so the image falls
                        // back to dashboard.png; a given name keeps its folder but gets a .png
                        // extension, e.g. ./foo/example.jpg becomes ./foo/example.png. Every image
                        // action in one session targets the same path.
                        Renderer.Render(dashboard, ColorUtility.To6(Car.Red), Path.ChangeExtension(OutFile, ".png") ??
                            "dashboard.png");
                        break;
                    case "A" :
                        // Input is clamped to 0-12, so out-of-range numbers become the nearest
                        // limit.
                        // Each prompt defaults to the current level (front armor here), so an
                        // empty answer or end of input keeps it instead of asking forever.
                        ArmorLevel armor = (ArmorLevel) MathUtility.Bound(Prompt.GetInt("All Armor [0-12]:", (int) dashboard.FrontArmor), 0, 12);
                        dashboard.FrontArmor = armor;
                        dashboard.BackArmor = armor;
                        dashboard.LeftArmor = armor;
                        dashboard.RightArmor = armor;
                        break;
                    case "F" :
                        // Each side prompt defaults to that side's own current level, so an empty
                        // answer leaves the side unchanged.
                        dashboard.FrontArmor = (ArmorLevel) MathUtility.Bound(Prompt.GetInt("Front Armor [0-12]:", (int) dashboard.FrontArmor), 0, 12);
                        break;
                    case "B" :
                        dashboard.BackArmor = (ArmorLevel) MathUtility.Bound(Prompt.GetInt("Back Armor [0-12]:", (int) dashboard.BackArmor), 0, 12);
                        break;
                    case "L" :
                        dashboard.LeftArmor = (ArmorLevel) MathUtility.Bound(Prompt.GetInt("Left Armor [0-12]:", (int) dashboard.LeftArmor), 0, 12);
                        break;
                    case "R" :
                        dashboard.RightArmor = (ArmorLevel) MathUtility.Bound(Prompt.GetInt("Right Armor [0-12]:", (int) dashboard.RightArmor), 0, 12);
                        break;
                    case "T" :
                        // Tires and power are clamped to 0-10, so entering 15 for tires stores 10
                        // and -3 stores 0.
                        dashboard.Tires = (TiresLevel) MathUtility.Bound(Prompt.GetInt("Tires [0-10]:", (int) dashboard.Tires), 0, 10);
                        break;
                    case "S" :
                        // The lower bound is -1 rather than the prompted 0, so -1 can select the
                        // reverse speed level.
                        dashboard.Speed = (SpeedLevel) MathUtility.Bound(Prompt.GetInt("Speed [0-5]:", (int) dashboard.Speed), -1, 5);
                        break;
                    case "P" :
                        dashboard.PowerPlant = (PowerPlantLevel) MathUtility.Bound(Prompt.GetInt("Power [0-10]:", (int) dashboard.PowerPlant), 0, 10);
                        break;
                    case null:
                    case "Q" :
                        exit = true;
                        break;
                }
            }
        }
        else
        {
            Out(dashboard.ToDisplayString() ?? "");
            // Here the image is written only when an output file was named, and its extension is
            // still forced to .png.
            if (OutFile != null)
                Renderer.Render(dashboard, ColorUtility.To6(Car.Red), Path.ChangeExtension(OutFile, ".png") ??
                    "dashboard.png");
        }
        return Task.CompletedTask;
    }
}
