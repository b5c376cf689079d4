using System.Text.RegularExpressions;
using Jallalio.CarWars.Cards;

namespace Jallalio.CarWars.Services;

/// <summary>
/// A build: cards, each on one side of the car or on none, and its name.
/// </summary>
public class CarConstruction
{
    // Token sections, in order; the last holds the cards with no side.
    internal static readonly Sides[] TokenSides = [Sides.Front, Sides.Right, Sides.Rear, Sides.Left, Sides.None];

    private readonly List<KeyValuePair<Sides, Card>> entries = [];

    public IEnumerable<Card> Cards => entries.Select(o => o.Value);

    public IReadOnlyList<KeyValuePair<Sides, Card>> Entries => entries;

    /// <summary>
    /// The game size the build was made for, when known.
    /// </summary>
    public GameSize? Limit { get; set; }

    public string? Label { get; private set; }

    public string? Comment => Label;

    public void SetName(string? name) => Label = name.NullIfWhitespace()?.Trim();

    public void Add(Sides side, Card card) => entries.Add(KeyValuePair.Create(side, card));

    public void Remove(Sides side, Card card)
    {
        int index = entries.FindIndex(o => o.Key == side && o.Value == card);
        if (index >= 0) entries.RemoveAt(index);
    }

    /// <summary>
    /// By placement (front, right, rear, left, then no side), then type and name.
    /// </summary>
    public IEnumerable<KeyValuePair<Sides, Card>> Sorted() => entries
        .OrderBy(o => Array.IndexOf(TokenSides, o.Key))
        .ThenBy(o => o.Value.Type)
        .ThenBy(o => o.Value.NameString);

    public GameSize GetCost() => GameSize.Cost(Cards).X(o => Limit == null ? o : new GameSize { Armor = Limit.Armor, Build = o.Build, Crew = o.Crew, Size = Limit.Size });

    public string GetNameSuggestion() =>
        $"{Cards.OrderByDescending(o => o.BuildPointCost ?? 0).FirstOrDefault()?.NameString ?? "Empty"} {GetCost().Build} BP".ToKebabForNonAlphaNumeric();

    public string GetLabelWithFallbackName() => Label ?? GetNameSuggestion();

    /// <summary>
    /// "tcwb", the card codes of each side with "x" between the sections, "r" and a check of two
    /// hex digits, "z", then the name in kebab case.
    /// </summary>
    private static string ToToken(IEnumerable<KeyValuePair<Sides, Card>> entries, string? name)
    {
        string body = string.Join("x", TokenSides.Select(side => string.Concat(entries.Where(o => o.Key == side).Select(o => o.Value.Code))));
        return $"tcwb{body}r{Check(body)}z{name?.ToKebabForNonAlphaNumeric()}";
    }

    // CRC-8 (polynomial 0xD5) of the body: every single mistyped character changes it, and the
    // empty build "xxxx" checks as "be".
    internal static string Check(string body) =>
        $"{body.Aggregate(0, (crc, c) => Enumerable.Range(0, 8).Aggregate(crc ^ c, (r, _) => ((r << 1) ^ ((r & 0x80) != 0 ? 0xD5 : 0)) & 0xFF)):x2}";

    internal static readonly Regex TokenPattern = new("^tcwb([0-9a-fx]*)r([0-9a-f]{2})z([A-Za-z0-9-]*)$", RegexOptions.IgnoreCase);

    public string ToToken() => ToToken(Sorted(), Label);

    // An empty build gets no made-up name: its token is the help's example, tcwbxxxxrbez.
    public string ToTokenWithFallbackName() => ToToken(Sorted(), entries.Count == 0 ? Label : GetLabelWithFallbackName());

    public string ToTokenFileNameSansExtension() => GetLabelWithFallbackName().ToKebabForNonAlphaNumeric();

    public BinderBuild? ToBinderBuild() => BinderBuild.From(entries);

    /// <summary>
    /// The tokens in a .tcwb file, skipping # comment lines; nothing when the path is no file.
    /// </summary>
    public static IEnumerable<string> TokensFromFile(string path) => !File.Exists(path)
        ? []
        : File.ReadLines(path)
              .Where(o => !o.TrimStart().StartsWith('#'))
              .SelectMany(o => o.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
              .Where(o => o.StartsWith("tcwb", StringComparison.OrdinalIgnoreCase))
              .ToArray();
}
