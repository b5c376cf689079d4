/*
 * Builds a random car within a target game size. It first applies the filter options to the card
 * catalogue and gives each remaining card a weight once. It then keeps adding cards until none is
 * left that fits the remaining build and crew points, has copies left and has an allowed side.
 * Each pick passes the weights to RandomElementByWeight and puts the card on a uniformly random
 * allowed side. Verbose sends the weights and each pick to Out.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Jallalio.CarWars.Cards;

namespace Jallalio.CarWars.Services;

public class FilterOptions
{
    /// <summary>
    /// A null Search leaves every card included, since the resulting filter's Included is null;
    /// Ignore and the two flags can only remove cards.
    /// </summary>
    public string[]? Search { get; init; }
    public string[]? Ignore { get; init; }
    public bool ExcludeIncomplete { get; init; }
    public bool IncludeCustom { get; init; }
}

/// <summary>
/// Generates random builds within a game size, cards picked by weight.
/// </summary>
public class AutoBuild
{
    private CardBrowser Browser { get; }
    private CarBuilder Builder { get; }

    public AutoBuild(CardBrowser browser, CarBuilder builder)
    {
        Browser = browser;
        Builder = builder;
    }

    /// <summary>
    /// Read at the start of each build; a null Value means a FilterOptions with all defaults.
    /// </summary>
    public StrongBox<FilterOptions?> FilterOptions { get; } = new();
    /// <summary>
    /// Lifts the copies-per-color limit for weapon cards only.
    /// </summary>
    public bool IgnoreNumberPerColorLimit { get; set; }
    public bool IsBinderBuild { get; set; }
    public Action<string> Out { get; set; } = _ => { };
    public bool Verbose { get; set; }
    public string[]? Weight { get; set; }
    public bool WeightByNumberPerColor { get; set; }
    public bool WeightByPointCostSquared { get; set; }

    /// <summary>
    /// The -w values: "ID:WEIGHT" (wildcards * and ?) or "TLn:WEIGHT", split on ";".
    /// </summary>
    private (Func<Card, bool> Matches, double Weight)[] WeightRules() => (Weight ?? [])
        .SelectMany(o => o.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        .Select(o =>
        {
            // The weight follows the last colon, so "Core.*:2.5" gives pattern "Core.*" and weight
            // 2.5; at <= 0 refuses both a missing colon and an empty pattern.
            int at = o.LastIndexOf(':');
            if (at <= 0 || !double.TryParse(o[(at + 1)..], CultureInfo.InvariantCulture, out double weight))
                throw new FormatException($"Bad weight \"{o}\": expected <ID>:<WEIGHT> or <TECHLEVEL>:<WEIGHT>.");
            string pattern = o[..at];
            var level = Regex.Match(pattern, @"^TL(\d+)$", RegexOptions.IgnoreCase);
            Regex id = CardBrowser.ToPattern(pattern);
            // "TL3:4" matches cards of tech level 3; any other pattern is matched against the card
            // id as a wildcard pattern.
            Func<Card, bool> matches = level.Success ? c => (int)c.TechLevel == int.Parse(level.Groups[1].Value) : c => id.IsMatch(c.Id.Value);
            return (matches, weight);
        })
        .ToArray();

    /// <summary>
    /// The base weight is 1, times the copies per color (-wn), times (cost + 1) squared (-wc);
    /// matching -w values replace it with their average.
    /// </summary>
    private double Weigh(Card card, (Func<Card, bool> Matches, double Weight)[] rules)
    {
        double[] matches = rules.Where(o => o.Matches(card)).Select(o => o.Weight).ToArray();
        // For example, a card matched by "Core.*:2" and "TL1:4" weighs 3, whatever the -wn and -wc
        // flags say.
        if (matches.Length > 0) return matches.Average();
        // Null costs count as 0. With both flags, 2 copies per color, 3 build points and 0 crew
        // points give 2 * (3 + 0 + 1)^2 = 32.
        return (WeightByNumberPerColor ? card.NumberPerColor : 1)
             * (WeightByPointCostSquared ? Math.Pow((card.BuildPointCost ?? 0) + (card.CrewPointCost ?? 0) + 1, 2) : 1);
    }

    public CarConstruction AutoCreateCarConstruction(GameSize size)
    {
        FilterOptions options = FilterOptions.Value ?? new();
        var rules = WeightRules();
        // The dictionary's keys are the whole candidate pool for this build.
        var weights = Browser.Filtered(Browser.GetCardFilter(options.Search, options.Ignore, options.ExcludeIncomplete, options.IncludeCustom))
                             .ToDictionary(o => o, o => Weigh(o, rules));
        if (Verbose)
        {
            Out($"Target: {size}");
            foreach (var (card, weight) in weights.Where(o => o.Value != 1).OrderBy(o => o.Key.Id)) Out($"Weight {weight,8:0.###}: {card.Id}");
        }

        // Limit makes GetCost report the target's armor and size.
        var cc = new CarConstruction { Limit = size };
        while (true)
        {
            GameSize cost = GameSize.Cost(cc.Cards);
            // A local function that reads cc on each call, so the binder check counts the cards
            // placed so far on that side against the layout's slots.
            Sides[] Places(Card card) => Builder.AllowedSides(card).Where(o => !IsBinderBuild || BinderBuild.HasRoom(cc.Entries.Select(e => e.Key), o)).ToArray();
            // Build and crew points are checked separately against what remains of the target.
            Card? pick = weights.Keys
                .Where(o => (o.BuildPointCost ?? 0) <= size.Build - cost.Build && (o.CrewPointCost ?? 0) <= size.Crew - cost.Crew)
                .Where(o => (IgnoreNumberPerColorLimit && o.Type == CardType.Weapon) || cc.Cards.Count(c => c.Id == o.Id) < o.NumberPerColor)
                .Where(o => Places(o).Length > 0)
                .RandomElementByWeight(o => weights[o]);
            // A null pick ends the build.
            if (pick == null) break;
            Sides[] places = Places(pick);
            Sides side = places[Static<Random>.Do(r => r.Next(places.Length))];
            cc.Add(side, pick);
            if (Verbose) Out($"Picked {pick.Id}{Builder.PlacementString(side)?.Prepend(" (").Append(")")}: {GameSize.Cost(cc.Cards)}");
        }
        return cc;
    }
}
