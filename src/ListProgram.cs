/*
 * Prints one of several reference listings, chosen by the TYPE argument. RunAsync dispatches on
 * Type to a single Display method, and any value not matched by another case falls through to the
 * ID listing. The ID, card-type and set listings read the Cards property, which applies the filter
 * and exclude patterns through the CardBrowser. The damage, division, symbol, dice and tech
 * listings read static data and ignore those options. The CarBuilder is used only to total points
 * in the ID listing, and all output is written synchronously through Out.
 */
using System.Diagnostics.CodeAnalysis;
using McMaster.Extensions.CommandLineUtils;
using Jallalio;
using Jallalio.CarWars.Cards;
using Jallalio.CarWars.Rules;
using Jallalio.CarWars.Services;

namespace Jallalio.CarWars.Commands;

[Command(Name = "list", Description = "Provides numerous lists. Useful for discovering card ID values when defining weights for auto-generated builds." + Env.NewLine, ResponseFileHandling = ResponseFileHandling.ParseArgsAsSpaceSeparated)]
public partial class ListProgram : ConsoleCommand
{
    /// <summary>
    /// Card source, used both for filtered enumeration in Cards and for the lookup by code in
    /// GetId.
    /// </summary>
    CardBrowser Browser { get; }
    /// <summary>
    /// Consulted only when Points is set, to turn the listed card IDs into build and crew point
    /// totals.
    /// </summary>
    CarBuilder Builder { get; }

    /// <summary>
    /// Both services arrive by constructor injection, and the console is passed to the base class.
    /// </summary>
    public ListProgram(CardBrowser browser, CarBuilder builder, IConsole console) : base(console)
    {
        Browser = browser;
        Builder = builder;
    }


    /// <summary>
    /// The help text is built from nameof values, so each label stays tied to the matching ListType
    /// member name.
    /// </summary>
    [Argument(0, "TYPE", "Type of listing to display." +
        Env.NewLine +
        Env.NewLine + nameof(ListType.ID) + " : ID values of cards (Useful for build weights and exclude lists.)" +
        Env.NewLine +
        Env.NewLine + nameof(ListType.SET) +      " : Metadata from card sets" +
        Env.NewLine +
        Env.NewLine + nameof(ListType.SYMBOL) + " : Symbols used in program output (I know some look funny in ASCII.)" +
        Env.NewLine +
        Env.NewLine + nameof(ListType.DICE) +   " : Dice sides (Roll results of colors in blac[K]-and-[W]hite!)" +
        Env.NewLine +
        Env.NewLine + nameof(ListType.DAMAGE) + " : Internal damage cards for big and small games (Mine are not scrambled.)" +
        Env.NewLine +
        Env.NewLine + nameof(ListType.DIVISION) + " : Standard build divisions and costs (No math needed.)" +
        Env.NewLine +
        Env.NewLine + nameof(ListType.TECH) + " : Equipment tech levels and capability details (Thanks to @GearGrinder!)" +
        Env.NewLine +
        Env.NewLine)]
    public ListType Type { get; set; }

    /// <summary>
    /// Affects only the ID listing, switching from one ID per line to a table that adds type, cost
    /// and copies per color.
    /// </summary>
    [Option("-a|--table", Description = "Display ID with additional attributes in table." + Env.NewLine)]
    public bool ListTable { get; set; }

    /// <summary>
    /// Passed with Exclude to Browser.FilteredCards, so it narrows only the ID, card-type and set
    /// listings.
    /// </summary>
    [Option("-f|--filter <ID>", "Filter by card ID. When specified, ONLY these cards are considered for inclusion (e.g., -f \"Core.*\"). Wildcards (*, ?) are supported. Use `-f \"*\"` for all cards. Multiple allowed." + Env.NewLine, CommandOptionType.MultipleValue)]
    public string[] Filter { get; set; }

    [Option("-x|--exclude <ID>", "Exclude by card ID. When specified, these cards are ALWAYS excluded (e.g., -x \"Core.ArmoredBeerRefrigerator\" -x \"Drop.*\"). Wildcards (*, ?) are supported.  Multiple allowed." + Env.NewLine, CommandOptionType.MultipleValue)]
    public string[] Exclude { get; set; }

    /// <summary>
    /// Read in GetId, where it prefixes each ID with its bracketed code.
    /// </summary>
    [Option("-c|--code", Description = "Show build identifier codes for cards. Simple internal code used to uniquely identify cards. Not sure if SJG has one already, but I needed something! It's simply the first two bytes of the MD5 hash of the ID (Set.Name)." + Env.NewLine)]
    public bool Code { get; set; }

    /// <summary>
    /// Checked only in DisplayIds, so card-type and set counts still include cards whose rules are
    /// complete.
    /// </summary>
    [Option("--incomplete", Description = "Limit ID list to cards with incomplete simulation rules. (Yep, I'm lazy.) These cards are still useful for constructing builds, but might behave weird or have no effect in simulation runs. If there is a priority in this list where you want the rules implemented, let me know." + Env.NewLine)]
    public bool HasIncompleteSimRule { get; set; }

    /// <summary>
    /// Checked only in DisplayIds, after the IDs are printed.
    /// </summary>
    [Option("-p|--points", Description = "Calculate total points of all included cards. (Useful because...I don't even remember.)" + Env.NewLine)]
    public bool Points { get; set; }

    /// <summary>
    /// The default label sits beside ID, so any Type value without its own case prints the ID list.
    /// </summary>
    protected override Task RunAsync()
    {
        switch (Type)
        {
            case ListType.DAMAGE:
                DisplayDamage();
                break;

            case ListType.DIVISION:
                DisplayDivisions();
                break;

            case ListType.SET:
                DisplaySets();
                break;

            case ListType.CARDTYPE:
                DisplayCardTypes();
                break;

            case ListType.SYMBOL:
                DisplaySymbols();
                break;

            case ListType.DICE:
                DisplayDice();
                break;
            
            case ListType.TECH:
                DisplayTech();
                break;

            default:
            case ListType.ID:
                DisplayIds();
                break;
        }

        // Nothing is awaited, so an already completed task satisfies the async signature.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Prints two framed tables. The first holds every TechLevel except None; the second holds only
    /// single-bit TechCapabilities values, so combined masks are not repeated. Descriptions wrap at
    /// 42 columns, and the ?? "" fallbacks keep null cells out of the table.
    /// </summary>
    private void DisplayTech()
    {
        //Regular
        Out(
            new string[]
            {
                Enum.GetValues<TechLevel>()
                .Where(o => o != TechLevel.None)
                .Select(o => new string[]
                {
                    $"{o:G}",
                    o.ToNameValue() ?? "",
                    o.ToDisplayValue().Wrap(42) ?? ""
                })
                .ToArray()
                .ToCell(border: Border.Box)
                .WrapBorder(Border.Minimal, ContentAlign.Left, ":Tech Levels")
            }
            .ToTable()
            .ToCellLines(border: Border.NoVertical)
        );

        //Bitmask
        Out(
            new string[]
            {
                Enum.GetValues<TechCapabilities>()
                .Where(o => o.IsSingleBit())
                .Select(o => new string[]
                {
                    o.ToKeyValue() ?? "",
                    o.ToNameValue() ?? "",
                    o.ToDisplayValue().Wrap(42) ?? ""
                })
                .ToArray()
                .ToCell(border: Border.Box)
                .WrapBorder(Border.Minimal, ContentAlign.Left, ":Tech Capability Attributes")
            }
            .ToTable()
            .ToCellLines(border: Border.NoVertical)
        );
    }

    /// <summary>
    /// Only the dice glyphs come from DiceColor.ToDisplayValue; the result, token and damage
    /// symbols are literal strings. The four boxed groups are combined into one table.
    /// </summary>
    private void DisplaySymbols()
    {
        //Symbols
        Out(
            new string[]
            {
                new string[][]
                {
                    new string[] { $"[{DiceColor.Red.ToDisplayValue()}]", nameof(DiceColor.Red) },
                    new string[] { $"[{DiceColor.Yellow.ToDisplayValue()}]", nameof(DiceColor.Yellow) },
                    new string[] { $"[{DiceColor.Green.ToDisplayValue()}]", nameof(DiceColor.Green) },
                    new string[] { $"[{DiceColor.Blue.ToDisplayValue()}]", nameof(DiceColor.Blue) },
                    new string[] { $"[{DiceColor.Black.ToDisplayValue()}]", nameof(DiceColor.Black) },
                    new string[] { $"[{DiceColor.White.ToDisplayValue()}]", nameof(DiceColor.White) },
                }.ToCell(border: Border.Minimal).WrapBorder(Border.Box, ContentAlign.Left, ":Dice"),
                new string[][]
                {
                    new string[] { "[*]", "Hit" },
                    new string[] { "[$]", "Skid/Shield" },
                    new string[] { "[X]", "Wrench" }
                }.ToCell(border: Border.Minimal).WrapBorder(Border.Box, ContentAlign.Left, ":Results"),
                new string[][]
                {
                    new string[] { "[A]", "Ace" },
                    new string[] { "[#]", "Control" },
                    new string[] { "[!]", "Damage" }
                }.ToCell(border: Border.Minimal).WrapBorder(Border.Box, ContentAlign.Left, ":Tokens"),
                new string[][]
                {
                    new string[] { "[*]", "Basic" },
                    new string[] { "[T]", "Tire" },
                    new string[] { "[&]", "Fire" },
                    new string[] { "[@]", "Explosion" },
                    new string[] { "[P]", "Paint" },
                }.ToCell(border: Border.Minimal).WrapBorder(Border.Box, ContentAlign.Left, ":Damage")
            }
            .ToTable().ToCellLines(border: Border.NoVertical)
        );
    }

    private void DisplayDamage()
    {
        // GroupBy keeps groups in the order each GameSize first appears in
        // InternalDamageCard.Cards, so headings follow that order.
        foreach (IGrouping<GameSizeType, InternalDamageCard> game in InternalDamageCard.Cards.GroupBy(o => o.GameSize))
        {
            Out(game.Key.ToDisplayValue().ToUpperTitle() ?? "");
            // Chunk(3) splits each group's text cards into rows of at most three; for example, 7
            // cards give rows of 3, 3 and 1.
            Out(
                game.Select(o => o.ToTextCard()).Chunk(3)
                .ToTable()
            );
        }
    }

    private void DisplayDivisions()
    {
        // Divisions with more than 12 crew are dropped, and the rest are sorted by Size. Each row
        // shows the division string, armor, build and crew points with their units, then the size
        // label.
        string[][] table =
            GameSize.Division.Values
            .Where(o => o.Crew <= 12) // Too many body parts™! :(
            .OrderBy(o => o.Size)
            .Select(o => new string[] { o.DivisionString, $"{o.Armor} AP", $"{o.Build} BP", $"{o.Crew} CP", o.Size.ToDisplayValue() })
            .ToTable();

        Out(table.ToCellLines());
    }

    /// <summary>
    /// Re-evaluated on every access, so each listing filters the cards anew.
    /// </summary>
    private IEnumerable<Card> Cards => Browser.FilteredCards(Filter, Exclude);
    private void DisplayIds()
    {
        // When --incomplete is off, the predicate is true for every card. Ordering is by set, then
        // by ID. The query is deferred, so the points total enumerates it a second time.
        IOrderedEnumerable<Card> cards = Cards
            .Where(o => !HasIncompleteSimRule || o.HasIncompleteSimRule)
            .OrderBy(o => o.Set)
            .ThenBy(o => o.Id)
            ;
        
        if (ListTable)
        {
            string[][] table = cards
                .Select(o => new string[] { GetId(o), o.TypeString, o.CostString, $"{o.NumberPerColor}" })
                .ToTable();

            Out(table.ToCellLines());
        }
        else
        {
            foreach (Card o in cards)
            {
                Out(GetId(o));
            }
        }

        if (Points)
        {
            // Totals come from the listed `cards`, so the --incomplete restriction applies here
            // too; each ID is repeated NumberPerColor times so multi-copy
            // cards count once per copy, e.g. a card with NumberPerColor 2 adds its ID twice.
            GameSize size = Builder.GetBuildPointCount(cards.SelectMany(o => Enumerable.Repeat(o.Id, o.NumberPerColor)));
            Out($"Total Cost: {size.Build} BP, {size.Crew} CP");
        }
    }


    /// <summary>
    /// The card is looked up again in the browser by its code, so the printed Id and Code come from
    /// the browser's entry for that code, not from the instance passed in.
    /// </summary>
    private string GetId(Card c)
    {
        c = Browser[c.Code];
        if (Code)
            return $"[{c.Code}] {c.Id}";

        return $"{c.Id}"; //Also handles null
    }

    private void DisplayCardTypes()
    {
        // Counts the filtered cards for each distinct Type and Subtype pair, then orders the rows
        // by type and then subtype.
        string[][] table = Cards
            .GroupBy(o => new { o.Type, o.Subtype })
            .Select(o => new { Value = o.Key, Count = o.Count() })
            .OrderBy(o => o.Value.Type)
            .ThenBy(o => o.Value.Subtype)
            .Select(o => new string[] { $"{o.Value.Type}", $"{o.Value.Subtype}", $"{o.Count}" })
            .ToTable();

        Out(table.ToCellLines());
    }

    private void DisplaySets()
    {
        // Builds one row per set, ordered by the set value. The columns are the enum name, the
        // quoted name value with its numeric value, the display title, the number of distinct
        // cards, and the total copies. For example, if a set's NumberPerColor values sum to 5, the
        // last column reads "20 (5 per color)", because the sum is multiplied by four.
        string[][] table = Cards
            .GroupBy(o => o.Set)
            .OrderBy(o => o.Key)
            .Select(o => new string[] {
                $"{o.Key}",
                $"\"{o.Key.ToNameValue()}\" ({o.Key:D})",
                $"{o.Key.ToDisplayValue()?.ToUpperTitle() ?? ""}",
                $"{o.Count()}",
                o.Sum(oo => oo.NumberPerColor).X(perColor => $"{perColor * 4} ({perColor} per color)") ?? ""

              })
            .ToTable();

        Out(table.ToCellLines());
    }
}
