using System.ComponentModel.DataAnnotations;

namespace Jallalio.CarWars;

/// <summary>
/// Die colours; the display value is the one-letter code used in rolls.
/// </summary>
public enum DiceColor
{
    [Display(Name = "Red", Description = "R")] Red,
    [Display(Name = "Yellow", Description = "Y")] Yellow,
    [Display(Name = "Green", Description = "G")] Green,
    [Display(Name = "Blue", Description = "B")] Blue,
    [Display(Name = "Black", Description = "K")] Black,
    [Display(Name = "White", Description = "W")] White,
    [Display(Name = "Orange", Description = "O")] Orange,
}

/// <summary>
/// A rolled face; the display value is how the face is drawn in its box.
/// </summary>
public enum DieFace
{
    [Display(Description = " $ ")] SkidShield,
    [Display(Description = "$ $")] DoubleSkidShield,
    [Display(Description = " X ")] Wrench,
    [Display(Description = "X X")] DoubleWrench,
    [Display(Description = " * ")] Hit,
    [Display(Description = "* *")] DoubleHit,
}

/// <summary>
/// What an attack came to; the statistics of a weapon are for a plain attack.
/// </summary>
public enum AttackResult
{
    None,
}

public static class Dice
{
    private const DieFace S = DieFace.SkidShield, SS = DieFace.DoubleSkidShield, X = DieFace.Wrench, XX = DieFace.DoubleWrench, H = DieFace.Hit, HH = DieFace.DoubleHit;

    // Sides 1..6 of each die. Orange is not one of the game's published dice: its faces here are
    // this program's own, for the bag that StatsProgram counts.
    private static readonly Dictionary<DiceColor, DieFace[]> faces = new()
    {
        [DiceColor.Red] = [S, S, S, X, H, H],
        [DiceColor.Yellow] = [S, S, H, H, H, HH],
        [DiceColor.Green] = [S, X, X, H, HH, HH],
        [DiceColor.Blue] = [S, S, S, H, H, H],
        [DiceColor.Black] = [S, X, X, X, X, H],
        [DiceColor.White] = [S, SS, X, XX, H, HH],
        [DiceColor.Orange] = [S, S, X, H, HH, HH],
    };

    public static IReadOnlyList<DieFace> Faces(this DiceColor color) => faces[color];

    public static IconCount ToIconCount(this DieFace face) => face switch
    {
        DieFace.SkidShield => new(SkidShield: 1),
        DieFace.DoubleSkidShield => new(SkidShield: 2),
        DieFace.Wrench => new(Wrench: 1),
        DieFace.DoubleWrench => new(Wrench: 2),
        DieFace.Hit => new(Hit: 1),
        _ => new(Hit: 2),
    };
}

public class Icon<T>
{
    public T Hit { get; init; } = default!;
    public T SkidShield { get; init; } = default!;
    public T Wrench { get; init; } = default!;
}

public class Statistics
{
    public float Mean { get; init; }
    public string? MeanString => $"{Mean:0.00}";
    public int Min { get; init; }
    public int Max { get; init; }
    public int Median { get; init; }
    public float Deviation { get; init; }

    public override string ToString() => $"{Mean:0.00} ±{Deviation:0.00} [{Min}..{Max}] ~{Median}";

    /// <summary>
    /// The statistics of a distribution of values.
    /// </summary>
    public static Statistics Of(IEnumerable<KeyValuePair<int, double>> distribution)
    {
        var values = distribution.GroupBy(o => o.Key, o => o.Value).Select(o => (Value: o.Key, P: o.Sum())).OrderBy(o => o.Value).ToArray();
        double mean = values.Sum(o => o.Value * o.P);
        double cumulative = 0;
        return new Statistics
        {
            Mean = (float)mean,
            Min = values.First().Value,
            Max = values.Last().Value,
            Median = values.First(o => (cumulative += o.P) >= 0.5 - 1e-9).Value,
            Deviation = (float)Math.Sqrt(values.Sum(o => o.P * (o.Value - mean) * (o.Value - mean))),
        };
    }
}

/// <summary>
/// Counts of each icon; equal counts are equal keys.
/// </summary>
public record IconCount(int Hit = 0, int SkidShield = 0, int Wrench = 0)
{
    public static IconCount None { get; } = new();

    public bool IsNone => Hit == 0 && SkidShield == 0 && Wrench == 0;

    public static IconCount operator +(IconCount a, IconCount b) => new(a.Hit + b.Hit, a.SkidShield + b.SkidShield, a.Wrench + b.Wrench);

    /// <summary>
    /// Reads "3* + 1$", "****X" or "*2$x": a number counts the symbol after it.
    /// </summary>
    public static IconCount Parse(string text)
    {
        IconCount result = None;
        int? count = null;
        foreach (char c in text.Replace(" ", "").Replace("+", ""))
        {
            if (char.IsDigit(c))
            {
                count = (count ?? 0) * 10 + (c - '0');
                continue;
            }
            int n = count ?? 1;
            result += char.ToUpperInvariant(c) switch
            {
                '*' => new IconCount(Hit: n),
                '$' => new IconCount(SkidShield: n),
                'X' => new IconCount(Wrench: n),
                _ => throw new FormatException($"Unknown result symbol '{c}' in \"{text}\". Use * (hit), $ (skid/shield) or X (wrench)."),
            };
            count = null;
        }
        return result;
    }

    public string ToCountString() => IsNone
        ? "-"
        : string.Join(" + ", new[] { (Hit, "*"), (SkidShield, "$"), (Wrench, "X") }.Where(o => o.Item1 > 0).Select(o => $"{o.Item1}{o.Item2}"));

    public override string ToString() => ToCountString();

    /// <summary>
    /// Each count capped at the target's; itself when the target is none.
    /// </summary>
    public IconCount ToMatched(IconCount target) => target.IsNone
        ? this
        : new(Math.Min(Hit, target.Hit), Math.Min(SkidShield, target.SkidShield), Math.Min(Wrench, target.Wrench));

    public bool IsMatchOrMore(IconCount other) => Hit >= other.Hit && SkidShield >= other.SkidShield && Wrench >= other.Wrench;
}

/// <summary>
/// The faces of a roll and which dice are marked for re-roll; a null face is not rolled yet.
/// </summary>
public class DiceSet
{
    private readonly DieFace?[] faces;
    private readonly bool[] reRoll;

    public DiceSet(DieFace?[] faces, bool[] reRoll)
    {
        this.faces = faces;
        this.reRoll = reRoll;
    }

    public static DiceSet Empty(int count) => new(new DieFace?[count], Enumerable.Repeat(true, count).ToArray());

    public IReadOnlyList<DieFace?> Faces => faces;

    public bool IsEmpty => faces.All(o => o == null);

    public bool IsAllReRoll => reRoll.All(o => o);

    public bool IsReRoll(int index) => reRoll[index];

    public IEnumerable<int> ReRollIndicies => Enumerable.Range(0, reRoll.Length).Where(i => reRoll[i]);

    public DiceSet SetAllForReRoll() => new(faces, reRoll.Select(_ => true).ToArray());

    public DiceSet SetNoneForReRoll() => new(faces, reRoll.Select(_ => false).ToArray());

    public DiceSet ToggleReRoll(int index) => new(faces, reRoll.Select((o, i) => i == index ? !o : o).ToArray());
}

public class RollResult
{
    public DiceSet DiceSet { get; init; } = DiceSet.Empty(0);
    public IconCount IconCount { get; init; } = IconCount.None;
}
