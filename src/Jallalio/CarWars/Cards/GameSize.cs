using Jallalio.CarWars.Rules;

namespace Jallalio.CarWars.Cards;

/// <summary>
/// Points of a game, or of a build.
/// </summary>
public class GameSize
{
    public int Armor { get; init; }
    public int Build { get; init; }
    public int Crew { get; init; }
    public GameSizeType Size { get; init; }
    public int? Number { get; init; }
    public string? DivisionString => Number?.X(o => $"Division {o}");

    /// <summary>
    /// Division n has n AP (at most 12), 5n - 4 BP and n CP: Division 4 is the small game of 16 BP
    /// and Division 8 the large one of 36 BP.
    /// </summary>
    public static IReadOnlyDictionary<int, GameSize> Division { get; } = Enumerable.Range(1, 20).ToDictionary(n => n, n => new GameSize
    {
        Number = n,
        Armor = Math.Min(n, 12),
        Build = 5 * n - 4,
        Crew = n,
        Size = n <= 4 ? GameSizeType.Small : GameSizeType.Large,
    });

    /// <summary>
    /// Points of the cards; the armor is that of the smallest division the build points fit.
    /// </summary>
    public static GameSize Cost(IEnumerable<Card> cards)
    {
        Card[] all = cards.ToArray();
        int build = all.Sum(o => o.BuildPointCost ?? 0);
        GameSize division = Division.Values.FirstOrDefault(o => o.Build >= build) ?? Division[20];
        return new GameSize { Armor = division.Armor, Build = build, Crew = all.Sum(o => o.CrewPointCost ?? 0), Size = division.Size };
    }

    public override string ToString() => $"{Armor} AP, {Build} BP, {Crew} CP";
}
