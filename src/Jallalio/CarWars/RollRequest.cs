namespace Jallalio.CarWars;

/// <summary>
/// The dice of a roll, grouped by colour in the order the colours first appear, plus automatic
/// hits.
/// </summary>
public class RollRequest
{
    private readonly DiceColor[] dice;

    private RollRequest(IEnumerable<DiceColor> dice, int automaticHits)
    {
        this.dice = dice.GroupBy(o => o).SelectMany(o => o).ToArray();
        AutomaticHits = automaticHits;
    }

    public int AutomaticHits { get; }

    public int TotalDice => dice.Length;

    public int this[DiceColor color] => dice.Count(o => o == color);

    public static RollRequest Create(IEnumerable<Counter<DiceColor>> counters, int automaticHits = 0) =>
        new(counters.SelectMany(o => Enumerable.Repeat(o.Value, o.Count)), automaticHits);

    /// <summary>
    /// Reads "3dB + 1dK", "2+3R+2W+2B" (a bare number is that many automatic hits), "yyygyrw" and
    /// "b2rk" (a number counts the die after it).
    /// </summary>
    public static RollRequest Parse(string text)
    {
        var dice = new List<DiceColor>();
        int hits = 0;
        foreach (string term in text.Replace(" ", "").ToUpperInvariant().Split('+', StringSplitOptions.RemoveEmptyEntries))
        {
            if (term.All(char.IsDigit))
            {
                hits += int.Parse(term);
                continue;
            }
            int? count = null;
            foreach (char c in term)
            {
                if (char.IsDigit(c)) count = (count ?? 0) * 10 + (c - '0');
                else if (c == 'D' && count != null) continue;
                else
                {
                    DiceColor color = Enum.GetValues<DiceColor>().FirstOrDefault(o => o.ToDisplayValue() == $"{c}", (DiceColor)(-1));
                    if (color < 0) throw new FormatException($"Unknown die '{c}' in \"{text}\". Use R, Y, G, B, K, W or O.");
                    dice.AddRange(Enumerable.Repeat(color, count ?? 1));
                    count = null;
                }
            }
            if (count != null) throw new FormatException($"A count without a die in \"{text}\".");
        }
        return new RollRequest(dice, hits);
    }

    /// <summary>
    /// The colour of each die, in order.
    /// </summary>
    public IEnumerable<DiceColor> Explain() => dice;

    /// <summary>
    /// The face of each die, null when not rolled.
    /// </summary>
    public IEnumerable<DieFace?> Explain(DiceSet set) => set.Faces;

    /// <summary>
    /// Icons of the kept (unmarked) faces plus the automatic hits.
    /// </summary>
    public IconCount GetKeptIcons(DiceSet set) =>
        set.Faces.Where((f, i) => f != null && !set.IsReRoll(i)).Aggregate(new IconCount(Hit: AutomaticHits), (a, f) => a + f!.Value.ToIconCount());

    /// <summary>
    /// The exact chance of each icon count: the marked dice rolled, the kept faces fixed.
    /// </summary>
    public IReadOnlyDictionary<IconCount, double> GetDistribution(DiceSet? set = null)
    {
        set ??= DiceSet.Empty(TotalDice);
        var result = new Dictionary<IconCount, double> { [GetKeptIcons(set)] = 1 };
        foreach (int i in set.ReRollIndicies)
        {
            var next = new Dictionary<IconCount, double>();
            foreach (var (icons, p) in result)
                foreach (DieFace face in dice[i].Faces())
                {
                    IconCount key = icons + face.ToIconCount();
                    next[key] = next.GetValueOrDefault(key) + p / 6;
                }
            result = next;
        }
        return result;
    }

    public Icon<Statistics> GetQuickStatistics()
    {
        Statistics Quick(Func<IconCount, int> icon) => new()
        {
            Mean = (float)(dice.Sum(d => d.Faces().Average(f => icon(f.ToIconCount()))) + icon(new IconCount(Hit: AutomaticHits))),
            Min = dice.Sum(d => d.Faces().Min(f => icon(f.ToIconCount()))) + icon(new IconCount(Hit: AutomaticHits)),
            Max = dice.Sum(d => d.Faces().Max(f => icon(f.ToIconCount()))) + icon(new IconCount(Hit: AutomaticHits)),
        };
        return new() { Hit = Quick(o => o.Hit), SkidShield = Quick(o => o.SkidShield), Wrench = Quick(o => o.Wrench) };
    }

    public Icon<Statistics> GetStatistics()
    {
        var distribution = GetDistribution();
        Statistics Of(Func<IconCount, int> icon) => Statistics.Of(distribution.Select(o => KeyValuePair.Create(icon(o.Key), o.Value)));
        return new() { Hit = Of(o => o.Hit), SkidShield = Of(o => o.SkidShield), Wrench = Of(o => o.Wrench) };
    }

    public override string ToString() => string.Join(" + ",
        dice.GroupBy(o => o).Select(o => $"{o.Count()}d{o.Key.ToDisplayValue()}").Prepend(AutomaticHits > 0 ? $"{AutomaticHits}" : null).WhereNotNull());
}
