/*
 * Lists cards from the injected CardBrowser, either as one weighted random card or as the results
 * of a text search narrowed by the filter options. Filters are chained as lazy Where clauses, so
 * every option given must match while the values within one option match if any one does. Nothing
 * is evaluated until DefaultSort and rendering enumerate the sequence. Output is either a compact
 * boxed table or full text cards set side by side in rows sized to the console width.
 */
using McMaster.Extensions.CommandLineUtils;
using Jallalio.CarWars.Cards;
using Jallalio.CarWars.Services;

namespace Jallalio.CarWars.Commands;

[Command("cards", Description = """
Browse and search cards by various attributes.

""", ResponseFileHandling = ResponseFileHandling.ParseArgsAsSpaceSeparated)]
public class CardsProgram : ConsoleCommand
{
    /// <summary>
    /// Supplies the card pool for random draws, the text search that starts each filtered query,
    /// and the ordering applied before display.
    /// </summary>
    CardBrowser CardBrowser { get; }
    
    public CardsProgram(CardBrowser cardBrowser, IConsole console) : base(console)
    {
        CardBrowser = cardBrowser;
    }

    [Argument(0, "SEARCH", Description = """
Search all cards by name and attributes. This is the same search used when adding cards to builds, if you want to practice.

""")]
    public string? Search { get; set; }
    
    [Option("-r|--random", Description = """
Draw a random card. (Abracadabra!)

""")]
    public bool Random { get; set; }
    
    [Option("-a|--table", Description = """
Display ID of cards with additional attributes in a table. (Boring, but useful.)

""")]
    public bool ListTable { get; set; }
    
    [Option("-t|--text", Description = """
Show full-size cards with some obfuscated rules. (Occasionally useful.)

""")]
    public bool Detail { get; set; }

    [Option("-td|--tech-display <OPTION>", Description = """
Show equipment tech level (basic) and capability requirements (detail) indicators on full-size cards. (GearGrinder's amazingly imaginative masterpiece. More info in ABOUT text.)

""")]
    public TechDisplay TechDisplay { get; set; }

    [Option("-c|--code", Description = """
Show build identifier codes for cards. Simple internal code used to uniquely identify cards. Not sure if SJG has one already, but I needed something! It's simply the first two bytes of the MD5 hash of the ID (Set.Name).

""")]
    public bool Code { get; set; }
    
    /// <summary>
    /// Each filter array stays null when its option is absent, which leaves that filter off;
    /// repeating the option adds values that are OR-ed together.
    /// </summary>
    [Option("-e|--set <SET>", Description = """
Filters to SET value. Multiple allowed.

""")]
    public CardSet[]? Sets { get; set; }
    
    [Option("-y|--type <TYPE>", Description = """
Filters to TYPE value. Multiple allowed.

""")]
    public CardType[]? Types { get; set; }
    
    [Option("-u|--subtype <SUBTYPE>", Description = """
Filters to SUBTYPE value. Multiple allowed.

""")]
    public CardSubtype[]? Subtypes { get; set; }
    
    [Option("-tl|--tech-level <TECHLEVEL>", Description = """
Filters to TECHLEVEL value. Multiple allowed.

""")]
    public TechLevel[]? TechLevels { get; set; }
    
    [Option("-tc|--tech-capability <TECHCAPABILITY>", Description = """
Filters to TECHCAPABILITY value. Multiple allowed.

""")]
    public TechCapabilities[]? TechCapabilities { get; set; }

    [Option("-bp|--build-points <BP>", Description = """
Filters to BP value. Multiple allowed.

""")]
    public int[]? BuildPoints { get; set; }
    
    [Option("-cp|--crew-points <CP>", Description = """
Filters to CP value. Multiple allowed.

""")]
    public int[]? CrewPoints { get; set; }

    /// <summary>
    /// Builds one row per card holding ID, type, comma-joined upper-case restrictions and cost,
    /// with single-space cells between them; null strings become empty cells. The rows are drawn as
    /// a table without vertical rules, flattened to lines and then boxed once as a whole.
    /// </summary>
    void RenderList(IEnumerable<Card> cards)
    {
        var render = cards
            .Select(o => new[] { $"{o.Id}", " ", o.TypeString ?? "", " ", o.Restrictions?.Select(a=> a.ToDisplayValue()?.ToUpperInvariant()).Join(",") ?? "", " ", o.CostString ?? "" })
            .ToTable()
            .ToCellLines(true, Border.NoVertical)
            .Join()
            .ToTable()
            .ToCell(true, Border.MinimalBox);
        Out(render);
    }

    protected override Task RunAsync()
    {
        // A random draw ignores the search text and every filter, and always renders the detailed
        // card face; if no card comes back nothing is printed.
        if (Random)
        {
            var card = CardBrowser.Cards.RandomElementByWeight();
            var lines = card?.ToTextCard(true, TechDisplay, Code).ToTable().ToCellLines(true, Border.Box);
            if (lines != null) Out(lines);
            return Task.CompletedTask;
        }

        // A missing search argument is passed as an empty string, so the filters below then apply
        // to whatever the search returns for it.
        IEnumerable<Card> search = CardBrowser.Search(Search ?? "");

        if (Sets != null)
            search = search.Where(o => Sets.Contains(o.Set));
        
        if (Types != null)
            search = search.Where(o => Types.Contains(o.Type));
        
        // Cards without a subtype are dropped whenever a subtype filter is given, just as cards
        // lacking a build or crew point cost are dropped by the point filters below.
        if (Subtypes != null)
            search = search.Where(o => o.Subtype != null && Subtypes.Contains(o.Subtype.Value));
        
        if (TechLevels != null)
            search = search.Where(o => TechLevels.Contains(o.TechLevel));
        
        // A card passes if its flag set holds at least one of the requested capabilities, not all
        // of them.
        if (TechCapabilities != null)
            search = search.Where(o => TechCapabilities.Any(oo=>o.TechCapabilities.HasFlag(oo)));

        if (BuildPoints != null)
            search = search.Where(o => o.BuildPointCost != null && BuildPoints.Contains(o.BuildPointCost.Value));
        
        if (CrewPoints != null)
            search = search.Where(o => o.CrewPointCost != null && CrewPoints.Contains(o.CrewPointCost.Value));

        // Table mode ignores the text, tech display and code options.
        if (ListTable)
        {
            RenderList(CardBrowser.DefaultSort(search));
            return Task.CompletedTask;
        }

        // Integer division of the width by 30 gives the approximate cards per row: a 120-column
        // console gives 4, and the 72 fallback, used when the width comes back as the default
        // value, gives 2.
        var width = Safe.Invoke(() => Console.WindowWidth).NullIfDefault() ?? 72;
        var approx = width / 30;
        var cards = CardBrowser.DefaultSort(search).Select(o=>o.ToTextCard(Detail, TechDisplay, Code).WrapBorder()).ToArray();
        // Each chunk is printed as one row of bordered cards placed side by side, with chunk sizes
        // balanced over the card count around the approximate row size.
        foreach (var chunk in cards.Chunk(MathUtility.BalancedChunkSize(cards.Length, approx)))
            Out(chunk.ToTable().ToCellLines(true, Border.None));
        return Task.CompletedTask;
    }
}
