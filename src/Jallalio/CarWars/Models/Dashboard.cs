/*
 * Holds a car's dial values and turns them into a short text token and a boxed display, and back.
 * ToToken writes the eight digits from Digits plus a weighted check. Load parses and verifies such
 * a token before setting the dials. ToDisplayString draws the bars, the speed row and the armor
 * layout, then appends the token.
 */
using System.Text.RegularExpressions;
using Jallalio.CarWars.Simulation;

namespace Jallalio.CarWars.Models;

/// <summary>
/// The dials of a car. TCWD token: "tcwd", eight hex digits (power, front, back, left, right,
/// tires, speed with R as f, 0), "r", a two-digit check, "z".
/// </summary>
public class Dashboard
{
    public const int Full = 10;

    public PowerPlantLevel PowerPlant { get; set; } = (PowerPlantLevel)Full;
    public ArmorLevel FrontArmor { get; set; }
    public ArmorLevel BackArmor { get; set; }
    public ArmorLevel LeftArmor { get; set; }
    public ArmorLevel RightArmor { get; set; }
    public TiresLevel Tires { get; set; } = (TiresLevel)Full;
    public SpeedLevel Speed { get; set; }

    /// <summary>
    /// Speed is masked with 0xf, so reverse (-1) becomes 15 and is written as "f". The last digit
    /// is always 0.
    /// </summary>
    private int[] Digits() => [(int)PowerPlant, (int)FrontArmor, (int)BackArmor, (int)LeftArmor, (int)RightArmor, (int)Tires, (int)Speed & 0xf, 0];

    /// <summary>
    /// Each digit is weighted by its position counted from 1, and the sum is taken mod 100. For
    /// example, power 10, tires 10 and the rest 0 give 10*1 + 10*6 = 70, so the token is
    /// "tcwda0000a00r70z".
    /// </summary>
    private static string Check(IEnumerable<int> digits) => $"{digits.Select((d, i) => d * (i + 1)).Sum() % 100:00}";

    public string ToToken() => $"tcwd{string.Concat(Digits().Select(o => $"{o:x}"))}r{Check(Digits())}z";

    public void Load(string token)
    {
        var match = Regex.Match(token.Trim(), "^tcwd([0-9a-f]{8})r([0-9]{2})z$", RegexOptions.IgnoreCase);
        if (!match.Success) throw new FormatException($"Malformed TCWD dashboard \"{token}\": expected tcwd<8 hex digits>r<check>z.");
        int[] d = match.Groups[1].Value.Select(o => Convert.ToInt32($"{o}", 16)).ToArray();
        // The dials are set only after both the pattern and the check pass, so a bad token throws
        // and leaves the dashboard unchanged.
        if (Check(d) != match.Groups[2].Value) throw new FormatException($"TCWD dashboard \"{token}\" fails its check: it was mistyped or changed.");
        (PowerPlant, FrontArmor, BackArmor, LeftArmor, RightArmor, Tires) = ((PowerPlantLevel)d[0], (ArmorLevel)d[1], (ArmorLevel)d[2], (ArmorLevel)d[3], (ArmorLevel)d[4], (TiresLevel)d[5]);
        Speed = (SpeedLevel)(d[6] == 0xf ? -1 : d[6]);
    }

    /// <summary>
    /// The fill is clamped to 0..max, but the number shows the true value, so 12 out of 10 draws
    /// ten marks and "12".
    /// </summary>
    private static string Bar(int value, int max) => $"[{new string('#', Math.Clamp(value, 0, max)).PadRight(max, '.')}] {value,2}";

    public string ToDisplayString()
    {
        string speed = string.Join(" ", new[] { "R", "0", "1", "2", "3", "4", "5" }.Select((o, i) => i - 1 == (int)Speed ? $"[{o}]" : o));
        return Utility.Join(
            $"Power Plant {Bar((int)PowerPlant, Full)}",
            $"Tires       {Bar((int)Tires, Full)}",
            $"Speed       {speed}",
            "",
            $"Armor            Front {(int)FrontArmor,2}",
            $"         Left {(int)LeftArmor,2}         Right {(int)RightArmor,2}",
            $"                 Back  {(int)BackArmor,2}")
            .WrapBorder(Border.Box, header: ":Dashboard") + Env.NewLine + ToToken();
    }
}
