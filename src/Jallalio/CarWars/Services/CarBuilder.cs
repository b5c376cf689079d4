using Jallalio.CarWars.Cards;

namespace Jallalio.CarWars.Services;

/// <summary>
/// Builds cars from cards: tokens, placement, and the displays of a build.
/// </summary>
public class CarBuilder
{
    private const int CardWidth = 30;

    private CardBrowser Browser { get; }

    public CarBuilder(CardBrowser browser)
    {
        Browser = browser;
    }

    /// <summary>
    /// Reads a TCWB token; a malformed token, a wrong check or an unknown code is refused.
    /// </summary>
    public CarConstruction ParseToken(string token)
    {
        var match = CarConstruction.TokenPattern.Match(token.Trim());
        if (!match.Success) throw new FormatException($"Malformed TCWB build \"{token}\": expected tcwb<codes>r<check>z<name>.");
        string body = match.Groups[1].Value.ToLowerInvariant();
        string[] sections = body.Split('x');
        if (sections.Length != CarConstruction.TokenSides.Length || sections.Any(o => o.Length % 4 != 0))
            throw new FormatException($"Malformed TCWB build \"{token}\": expected five sections of 4-digit card codes.");
        if (CarConstruction.Check(body) != match.Groups[2].Value.ToLowerInvariant())
            throw new FormatException($"TCWB build \"{token}\" fails its check: it was mistyped or changed.");

        var cc = new CarConstruction();
        foreach (var (side, section) in CarConstruction.TokenSides.Zip(sections))
            foreach (string code in section.Chunk(4).Select(o => new string(o)))
                cc.Add(side, Browser.TryGetByCode(code, out Card card) ? card : throw new FormatException($"TCWB build \"{token}\" has an unknown card code \"{code}\"."));
        cc.SetName(match.Groups[3].Value);
        return cc;
    }

    public CarConstruction ToCarConstruction(BinderBuild build)
    {
        var cc = new CarConstruction();
        foreach (var (side, id) in build.Entries()) cc.Add(side, Browser[id]);
        return cc;
    }

    public IEnumerable<KeyValuePair<Sides, Card>> Cards(CarConstruction cc) => cc.Sorted();

    /// <summary>
    /// The sides a card may go on: weapons on any side unless restricted (a turret on none),
    /// accessories on none unless restricted, every other card on none.
    /// </summary>
    public Sides[] AllowedSides(Card card)
    {
        Restriction[] r = card.Restrictions ?? [];
        if (r.Contains(Restriction.Turret) || (card.Type != CardType.Weapon && (card.Type != CardType.Accessory || r.Length == 0))) return [Sides.None];
        if (r.Length == 0) return [Sides.Front, Sides.Right, Sides.Rear, Sides.Left];
        return CarConstruction.TokenSides.Where(o => (o == Sides.Front && r.Contains(Restriction.Front)) || (o == Sides.Rear && r.Contains(Restriction.Rear))
                                                 || (o is Sides.Left or Sides.Right && r.Contains(Restriction.Side))).ToArray();
    }

    private static int CopiesLeft(CarConstruction cc, Card card) => card.NumberPerColor - cc.Cards.Count(o => o.Id == card.Id);

    /// <summary>
    /// Adds the card on the sides chosen (asking only when there is a choice), within its copies
    /// per color; says what it did, or null when cancelled.
    /// </summary>
    public async Task<IEnumerable<string>?> AddCard(CarConstruction cc, Card card, Func<Sides[], Func<Sides, string>, Task<Sides[]?>> selectSides)
    {
        string limit = $"{card.NameTitleString}: the limit of {card.NumberPerColor} per color is reached.";
        if (CopiesLeft(cc, card) <= 0) return [limit];
        Sides[] options = AllowedSides(card);
        Sides[]? chosen = options.Length == 1 ? options : await selectSides(options, o => $"{o}");
        if (chosen == null || chosen.Length == 0) return null;

        var lines = new List<string>();
        foreach (Sides side in chosen)
        {
            if (CopiesLeft(cc, card) <= 0)
            {
                lines.Add(limit);
                break;
            }
            cc.Add(side, card);
            lines.Add($"Added {card.NameTitleString.Prepend(SideStringPrefix(side, false))}.");
        }
        return lines;
    }

    /// <summary>
    /// Cards of the search that the filter lets through and that have copies left.
    /// </summary>
    public Card[] GetAdditionalCardOptions(CarConstruction cc, IEnumerable<Id<Card>>? included, IEnumerable<Id<Card>>? excluded, string search) =>
        Browser.DefaultSort(Browser.Search(search)
                                   .Where(o => (included?.Contains(o.Id) ?? true) && !(excluded?.Contains(o.Id) ?? false) && CopiesLeft(cc, o) > 0))
               .ToArray();

    public string? PlacementString(Sides side) => side == Sides.None ? null : $"{side}";

    public string SideStringPrefix(Sides side, bool abbreviate) => side switch
    {
        Sides.None => "",
        _ when abbreviate => $"{side}".Replace("Rear", "B")[..1] + ": ",
        _ => $"{side}: ",
    };

    /// <summary>
    /// The .tcwb file: the build in # comment lines, then its token.
    /// </summary>
    public IEnumerable<string> ToFileContentLines(CarConstruction cc) =>
        new[] { $"\"{cc.GetLabelWithFallbackName()}\"", $"{cc.GetCost()}" }
            .Concat(Cards(cc).Select(o => $"{SideStringPrefix(o.Key, false)}{o.Value.NameString} ({o.Value.SetString}) {o.Value.TypeString} {o.Value.CostString}"))
            .Select(o => "# " + o)
            .Append(cc.ToTokenWithFallbackName());

    public string ToCardDisplay(Id<Card>? id, Sides side, bool detail, TechDisplay techDisplay, bool code)
    {
        string text = id == null ? "(empty)".PadRight(26) : Browser[id.Value].ToTextCard(detail, techDisplay, code);
        return text.WrapBorder(Border.Box, aside: side == Sides.None ? null : $":{side}:");
    }

    /// <summary>
    /// The cards as text cards, labelled with their sides, in rows as wide as the console.
    /// </summary>
    public string ToTextDisplay(CarConstruction cc, bool detail, TechDisplay techDisplay, bool code)
    {
        string[] cards = Cards(cc).Select(o => ToCardDisplay(o.Value.Id, o.Key, detail, techDisplay, code)).ToArray();
        int perRow = (Safe.Invoke(() => Console.WindowWidth).NullIfDefault() ?? 120) / CardWidth;
        return cards.Chunk(MathUtility.BalancedChunkSize(cards.Length, perRow)).SelectMany(o => o.ToTable().ToCellLines(true)).Join();
    }

    public IEnumerable<string> ToVehicleGuideTableText(CarConstruction cc, bool code) =>
        Cards(cc).Select(o => new[] { PlacementString(o.Key) ?? "", (code ? $"[{o.Value.Code}] " : "") + o.Value.NameString, o.Value.TypeString, o.Value.CostString, o.Value.Durability?.X(d => $"<{d}>") ?? "" })
            .Prepend(["Placement", "Card", "Type", "Cost", "Durability"])
            .Append(["", "Total", "", $"{cc.GetCost()}", ""])
            .ToTable()
            .ToCellLines(false, Border.Box);

    /// <summary>
    /// Build and crew points of the cards, a card counted once for each time its id appears.
    /// </summary>
    public GameSize GetBuildPointCount(IEnumerable<Id<Card>> ids) => GameSize.Cost(ids.Select(o => Browser[o]));
}
