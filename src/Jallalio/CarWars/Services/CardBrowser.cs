using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Jallalio.CarWars.Cards;

namespace Jallalio.CarWars.Services;

/// <summary>
/// Ids that a filter lets through; Included is null when no include pattern was given.
/// </summary>
public class CardFilter
{
    public Id<Card>[]? Included { get; init; }
    public Id<Card>[] Excluded { get; init; } = [];
    public string IncludedMessage => Included == null ? "Included: all cards" : $"Included ({Included.Length}): {string.Join(", ", Included)}";
    public string ExcludedMessage => $"Excluded ({Excluded.Length}): {string.Join(", ", Excluded)}";
}

/// <summary>
/// The card catalogue, read from the embedded cards.json.
/// </summary>
public class CardBrowser
{
    private readonly Dictionary<Id<Card>, Card> byId;
    private readonly Dictionary<string, Card> byCode;

    public CardBrowser()
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("cards.json")!;
        var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        Cards = JsonSerializer.Deserialize<CardData[]>(stream, options)!
            .Select(o => o.Dice != null ? new WeaponCard(o) : new Card(o))
            .ToArray();
        Unknown = new Card(new CardData(CardSet.None, "Unknown", "Unknown", CardType.None));
        byId = Cards.ToDictionary(o => o.Id);
        byCode = Cards.ToDictionary(o => o.Code);
    }

    public IReadOnlyList<Card> Cards { get; }

    /// <summary>
    /// The card shown for an unknown id or code.
    /// </summary>
    public Card Unknown { get; }

    public Card this[string code] => byCode.GetValueOrDefault(code) ?? Unknown;

    public Card this[Id<Card> id] => byId.GetValueOrDefault(id) ?? Unknown;

    public bool TryGetByCode(string code, out Card card) => byCode.TryGetValue(code, out card!);

    /// <summary>
    /// Cards whose id, name, type, subtype or cost holds the text; "" and "." match all.
    /// </summary>
    public IEnumerable<Card> Search(string text)
    {
        string term = text.Replace(" ", "").ToLowerInvariant();
        if (term is "" or ".") return Cards;
        bool Has(string? value) => value?.Replace(" ", "").ToLowerInvariant().Contains(term) == true;
        return Cards.Where(o => Has(o.Id.Value) || Has(o.NameString) || Has(o.TypeString)
                             || o.CostString.Replace(" ", "").Equals(term, StringComparison.OrdinalIgnoreCase)
                             || $"{o.BuildPointCost ?? o.CrewPointCost}" == term);
    }

    public IEnumerable<Card> DefaultSort(IEnumerable<Card> cards) => cards.OrderBy(o => o.Type).ThenBy(o => o.Subtype).ThenBy(o => o.NameString);

    private static Regex[] Patterns(IEnumerable<string>? patterns) => (patterns ?? [])
        .SelectMany(o => o.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        .Select(ToPattern)
        .ToArray();

    /// <summary>
    /// An id pattern with wildcards * and ?, matched whole and ignoring case.
    /// </summary>
    internal static Regex ToPattern(string pattern) =>
        new("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Include and exclude patterns (wildcards * and ?, split on ;), exclusions winning. Cards with
    /// incomplete rules go when asked; non-standard cards stay out unless asked for, or named by
    /// an include pattern that starts with a name rather than a wildcard.
    /// </summary>
    public CardFilter GetCardFilter(IEnumerable<string>? search, IEnumerable<string>? ignore, bool excludeIncomplete, bool includeCustom)
    {
        Regex[] include = Patterns(search), exclude = Patterns(ignore);
        bool OnPurpose(Card card) => include.Any(o => !o.ToString().StartsWith("^.") && o.IsMatch(card.Id.Value));
        Id<Card>[] excluded = Cards
            .Where(o => exclude.Any(p => p.IsMatch(o.Id.Value)) || (excludeIncomplete && o.HasIncompleteSimRule) || (o.IsCustom && !includeCustom && !OnPurpose(o)))
            .Select(o => o.Id)
            .ToArray();
        return new CardFilter
        {
            Excluded = excluded,
            Included = search == null ? null : Cards.Where(o => include.Any(p => p.IsMatch(o.Id.Value)) && !excluded.Contains(o.Id)).Select(o => o.Id).ToArray(),
        };
    }

    public IEnumerable<Card> Filtered(CardFilter filter) => Cards.Where(o => (filter.Included?.Contains(o.Id) ?? true) && !filter.Excluded.Contains(o.Id));

    public IEnumerable<Card> FilteredCards(IEnumerable<string>? filter, IEnumerable<string>? exclude) => Filtered(GetCardFilter(filter, exclude, false, false));

    /// <summary>
    /// One row per card kind of the build: name and count, type and cost, what the sim plays, and
    /// the rules text, obfuscated.
    /// </summary>
    public string?[][] ToRuleDisplayTable(IEnumerable<Card> cards) => cards
        .GroupBy(o => o.Id)
        .Select(o => new[]
        {
            $"{o.Count()}x {o.First().NameTitleString}",
            o.First().TypeString + Env.NewLine + o.First().CostString,
            ((o.First() as WeaponCard)?.GetAttackText().Prepend("Attack: ").Append(Env.NewLine) ?? "") + o.First().GetObfuscatedRules().Wrap(48),
        })
        .Prepend(["Card", "Type", "Rules"])
        .ToArray();

    public IEnumerable<(Id<Card> id, int height, int maxWidth)> TextCardCellMetrics(bool detail, TechDisplay techDisplay, bool code) => Cards
        .Select(o => o.ToTextCard(detail, techDisplay, code).Split('\n'))
        .Zip(Cards, (lines, card) => (card.Id, lines.Length, lines.Max(l => l.Length)));
}
