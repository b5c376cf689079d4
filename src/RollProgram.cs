/*
 * Implements the "roll" console command. It either draws one random internal damage card for a
 * game size, or parses the dice arguments into a roll request, optionally prints quick statistics
 * and target probabilities, and shows a roll. The injected DiceRoller does the rolling,
 * re-rolling, icon counting and probability work, while this class orders the steps and formats
 * the tables. In interactive mode a prompt loop keeps the latest RollResult as shared state, and
 * each action either reprints it or replaces it with a re-rolled or re-marked dice set.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using McMaster.Extensions.CommandLineUtils;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Jallalio.CarWars.Rules;
using Jallalio.CarWars.Services;

namespace Jallalio.CarWars.Commands;

[Command("roll", Description = "Simulate dice rolls, re-rolls, and damage card draws. Use interactive mode (-i) for re-roll options.\n",
         ResponseFileHandling=ResponseFileHandling.ParseArgsAsSpaceSeparated)]
public class RollProgram
    : ConsoleCommand
{
    /// <summary>
    /// Supplied through the constructor and used for every roll, re-roll, icon count and
    /// probability lookup.
    /// </summary>
    private DiceRoller DiceRoller { get; }

    public RollProgram(DiceRoller diceRoller, IConsole console)
        : base(console)
    {
        DiceRoller = diceRoller;
    }

    [Option("-d|--damage <SIZE>", Description = "Draw an internal damage card (instead of rolling dice).\n")]
    [AllowedValues(StringComparison.OrdinalIgnoreCase, "SMALL", "A", "LARGE", "B")]
    public GameSizeType?    Damage { get; set; }
    
    [Argument(0, "DICE", Description = "Dice to analyze and/or roll. Many patterns are supported."
                                     + "\n\nDice Types\n----------------\nR = Red\nY = Yellow\nG = Green\nB = Blue\nK = Black\nW = White"
                                     + "\n\nExamples\n----------------\n\"3dB + 1dK\"\n\"2+3R+2W+2B\"\n\"yyygyrw\"\n\"b2rk\"")]
    public string[] Dice { get; }

    [Option("-s|--stats", Description = "Show simple statistics of requested roll.\n")]
    public bool         Stats { get; set; }

    [Option("-t|--target", Description = "Optional target result for roll and re-roll comparisons."
                                       + "\n\nResult Types\n----------------\n* = Star\n$ = Skid/Shield\nX = Wrench"
                                       + "\n\nExamples\n----------------\n\"3* + 1$\"\n\"****X\"\n\"*2$x\"")]
    public string       Target { get; set; }

    [Option("-p|--probability", Description = "Show probability of requested roll meeting or exceeding target.\n")]
    public bool         Probability { get; set; }

    /// <summary>
    /// Damage takes precedence: when it is set, the dice, stats, target and probability options are
    /// never read.
    /// </summary>
    protected override Task RunAsync()
    {
        if (Damage is not null)
        {
            // Filters the card list to the requested size, shuffles it and takes the first card,
            // giving one random card of that size.
            InternalDamageCard card = InternalDamageCard.Cards
                .Where(o => o.GameSize == Damage.Value)
                .Shuffle()
                .First();

            Out(card.ToTextCard().ToTable());

            return Task.CompletedTask;
        }

        // The dice arguments are joined with no separator, so "3dB", "+", "1dK" becomes "3dB+1dK".
        // A null argument array is treated as no arguments, so the request goes on to the
        // zero-dice check.
        RollRequest request = RollRequest.Parse(string.Join("", Dice ?? Array.Empty<string>()));

        if (request.TotalDice == 0)
        {
            Out("No dice. (Specify some dice to roll!)");
            return Task.CompletedTask;
        }
        // Sixteen dice is the largest accepted request; 17 or more stops here with a message,
        // before any statistics or rolls are computed.
        if (request.TotalDice > 16)
        {
            Out("Too many dice. (Could you REALLY roll THAT many dice?)");
            return Task.CompletedTask;
        }

        Out($"Rolling {request.TotalDice}d: {request}");

        if (Stats)
        {
            Out();
            OutStats(request);
        }

        // The target is parsed only when the option was given. Otherwise it stays null, and later
        // calls fall back to IconCount.None, which stands for no target.
        IconCount? target = Target?.X(o => IconCount.Parse(o));
        
        if (Probability)
        {
            Out();
            // Probabilities are computed against an empty dice set sized to the request, the same
            // kind of set the analysis-only result below starts from.
            OutProbability(request, DiceSet.Empty(request.TotalDice), target ?? IconCount.None);
        }

        // When stats or probability were requested, DiceRoller.Roll is not called: the result
        // starts from an empty dice set with no icons, so an interactive session can roll it later
        // with R.
        RollResult result = Stats || Probability
                          ? new() { DiceSet = DiceSet.Empty(request.TotalDice), IconCount = IconCount.None }
                          : DiceRoller.Roll(request);

        // A result whose dice are all marked for re-roll is not printed before the prompt loop.
        if (!result.DiceSet.IsAllReRoll)
        {
            Out(request, result);
        }

        if (Interactive)
        {
            int reRollCount = 0;

            // The loop ends only on Q or a null answer from the prompt. Any other input either
            // acts or is ignored, and then the prompt repeats.
            for (bool end = false; !end; )
            {
                Out();
                // The toggle hints appear only when the dice set is not empty, and the "-[N]"
                // range suffix only when more than one die was requested. The answer is
                // upper-cased so that lower-case keys match the cases below.
                string? option = Prompt.GetString(
                        Utility.WrapBorder(Utility.Join(new[] { $"{((result.DiceSet.IsEmpty) ? null : $"[T]oggle re-roll [1]{((request.TotalDice > 1) ? $"-[{request.TotalDice}]" : "")} | ")}[R]oll | [P]robability | [S]tats | [Q]uit" }), 
                                           Border.Box,
                                           header: ":Actions")
                        + Environment.NewLine
                        + ":")?.ToUpperInvariant();

                switch (option)
                {
                    case "P":
                        Out();
                        OutProbability(request, result.DiceSet, target ?? IconCount.None);
                        break;
                    case null:
                    case "Q":
                        end = true;
                        break;
                    case "R":
                        // Reroll receives the current dice set, so which dice change depends on
                        // the marks previously set with T or a die number.
                        result = DiceRoller.Reroll(request, result.DiceSet);
                        ++reRollCount;
                        Out();
                        Out(request, result);
                        break;
                    case "S":
                        Out();
                        OutStats(request);
                        break;
                    case "T":
                        // An empty dice set has nothing to toggle, so continue goes straight back
                        // to the prompt.
                        if (result.DiceSet.IsEmpty) continue;
                        // Toggling is all-or-nothing: if every die is marked, all marks are
                        // cleared; otherwise every die is marked. The icon count is then
                        // recomputed for the new marks so the printed result matches them.
                        var toggled = result.DiceSet.IsAllReRoll ? result.DiceSet.SetNoneForReRoll() : result.DiceSet.SetAllForReRoll();
                        result = new RollResult { DiceSet = toggled, IconCount = DiceRoller.GetIconCount(request, toggled) };
                        Out(request, result);
                        break;
                    default:
                        // A die number that passes the range check toggles one die. It is
                        // converted to a zero-based index, so input 3 toggles index 2. Any other
                        // input does nothing.
                        if ( !result.DiceSet.IsEmpty 
                          && int.TryParse(option, out int indexSeq) 
                          && indexSeq.IsBetween(1, request.TotalDice))
                        {
                            DiceSet toggledDie = result.DiceSet.ToggleReRoll(indexSeq - 1);
                            result = new RollResult { DiceSet = toggledDie, IconCount = DiceRoller.GetIconCount(request, toggledDie) };
                            Out(request, result);
                        }
                        break;
                }
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Prints the icon total, then a table with one column per die. Its rows are the dice
    /// explanation, the boxed rolled faces and, in interactive mode, the 1-based die numbers used
    /// for toggling.
    /// </summary>
    private void Out(RollRequest request, RollResult result)
    {
        Out();
        Out($"Result: {result.IconCount}");

        // A hash set keeps the per-die membership checks below cheap.
        HashSet<int> reRollIndicies = result.DiceSet.ReRollIndicies.ToHashSet();
        // A die marked for re-roll gets a ":/|\:" header on its face box. When any die is marked,
        // unmarked boxes get a leading newline instead, and a missing face shows as three spaces.
        // The null third row in non-interactive mode is dropped by WhereNotNull.
        IEnumerable<IEnumerable<string?>> textRows = new IEnumerable<string?>?[]
        {
            request.Explain().Select(o => o.ToDisplayValue()),
            request.Explain(result.DiceSet)
                   .Indexed()
                   .Select(o => Utility.WrapBorder(o.Value.ToDisplayValue() ?? "   ",
                                                   Border.MinimalBox,
                                                   ContentAlign.Center,
                                                   reRollIndicies.Contains(o.Index) ? ":/|\\:" : "")
                                       .Prepend((!reRollIndicies.Any() || reRollIndicies.Contains(o.Index)) ? null : Environment.NewLine)),
            Interactive ? Enumerable.Range(1, request.TotalDice).Select(o => $"{o}") : null
        }.WhereNotNull();

        Out();
        Out(textRows.ToTable().ToCellLines(true, Border.None, ContentAlign.Center));
    }

    /// <summary>
    /// Groups outcome probabilities by how each outcome matches the target, then prints one row per
    /// group with its exact probability and its at-least probability.
    /// </summary>
    private void OutProbability(RollRequest request, DiceSet dice, IconCount target)
    {
        if (!target.IsNone)
        {
            Out("Targeting: " + target.ToCountString());
        }

        IReadOnlyDictionary<IconCount, double> probabilities = DiceRoller.CalculateProbabilities(request, dice);
        // Outcomes that map to the same ToMatched key under the target are merged, and their
        // probabilities are summed.
        var aggregated = probabilities
                .GroupBy(o => o.Key.ToMatched(target), o => o.Value)
                .Select(o => KeyValuePair.Create(o.Key, o.Sum()))
                .ToArray()
        ;

        // More sums every key that IsMatchOrMore counts as meeting this key; a None key gets NaN,
        // which is printed as a blank cell. Rows sort by exact probability, then by More (or the
        // exact value when More is NaN), then by hit, skid/shield and wrench counts.
        var orderedProbabilities = aggregated
                .Select(o => new
                {
                    Match = o,
                    More = (o.Key.IsNone) ? double.NaN : aggregated.Where(oo => oo.Key.IsMatchOrMore(o.Key)).Sum(oo => oo.Value),
                })
                .OrderByDescending(o => o.Match.Value)
                .ThenByDescending(o => double.IsNaN(o.More) ? o.Match.Value : o.More)
                .ThenByDescending(o => o.Match.Key.Hit)
                .ThenByDescending(o => o.Match.Key.SkidShield)
                .ThenByDescending(o => o.Match.Key.Wrench)
                ;

        // With a target, only the icon columns the target asks for are shown; with no target, all
        // three are shown.
        Icon<bool> show = new()
        {
            Hit = target.Hit > 0 || target.IsNone,
            SkidShield = target.SkidShield > 0 || target.IsNone,
            Wrench = target.Wrench > 0 || target.IsNone,
        };
        // The "#;-;-" format prints a positive count as digits and a zero or negative count as a
        // dash. The NaN case becomes a null double, which formats as an empty cell.
        var textTable = orderedProbabilities
                .Select(o => new[]
                    {
                        $"{o.Match.Value:P}",
                        show.Hit ? $"{o.Match.Key.Hit:#;-;-}" : null,
                        show.SkidShield ? $"{o.Match.Key.SkidShield:#;-;-}" : null,
                        show.Wrench ? $"{o.Match.Key.Wrench:#;-;-}" : null,
                        $"{(double.IsNaN(o.More) ? (double?)null : o.More):P}"
                    }
                    .WhereNotNull().ToArray())
                .Prepend(new[]
                {
                    "==",
                    show.Hit ? "[*]" : null,
                    show.SkidShield ? "[$]" : null,
                    show.Wrench ? "[X]" : null,
                    ">="
                }.WhereNotNull().ToArray())
                .ToArray();

        Out(textTable.ToCellLines(true, Border.InnerLineNoVert, ContentAlign.Center).Join().WrapBorder(Border.MinimalBox));
    }

    /// <summary>
    /// Builds a fixed three-row table: a header with the dice count, then the average and the
    /// maximum for each icon type. A missing mean string becomes an empty cell.
    /// </summary>
    private void OutStats(RollRequest request)
    {
        Icon<Statistics> stats = request.GetQuickStatistics();

        string[][] textTable = new[]
        {
            new[] { $"{request.TotalDice}d", "[*]", "[$]", "[X]" },
            new[] { "Avg", stats.Hit.MeanString ?? "", stats.SkidShield.MeanString ?? "", stats.Wrench.MeanString ?? "" },
            new[] { "Max", $"{stats.Hit.Max}", $"{stats.SkidShield.Max}", $"{stats.Wrench.Max}" }
        };

        Out(textTable.ToCellLines(true, Border.Box, ContentAlign.Center));
    }
}
