namespace Jallalio.CarWars.Simulation;

public class Team
{
    public string Name { get; init; } = "";
}

public class BotPlayer
{
    public int Number { get; init; }
    public string Name { get; init; } = "";
    public Team Team { get; init; } = new();
    public BotRules BotRules { get; init; }
}

/// <summary>
/// Bot rules: the base rules, the bonus token rule, and the personalities a bot picks from each
/// round (by its situation with Standard, evenly without).
/// </summary>
[Flags]
public enum BotRules
{
    None = 0,
    /// <summary>Pick the nearest enemy, turn toward it and fire every weapon that bears.</summary>
    BaseRules = 1,
    /// <summary>An attack that rolls no hit gives a bonus token: one more die on the next attack.</summary>
    BonusToken = 2,
    /// <summary>Pick the personality by the situation: desperate when armor is gone, otherwise by health.</summary>
    Standard = 4,
    /// <summary>Full speed at the weakest enemy.</summary>
    Desperate = 8,
    /// <summary>Speed up toward the nearest enemy.</summary>
    Aggressive = 16,
    /// <summary>Medium speed toward the nearest enemy.</summary>
    Balanced = 32,
    /// <summary>Slow down and keep away while armor is low.</summary>
    Defensive = 64,
    /// <summary>Go that way really fast; turn only when something is in the way.</summary>
    CharlesDeMar = 128,
    /// <summary>Sit and fire.</summary>
    GoodDog = 256,
}

/// <summary>
/// The area the cars drive on; none is the default table.
/// </summary>
public enum GameTableSize { None, Playmat, Table }

/// <summary>
/// The phases of a round.
/// </summary>
public enum RoundSequence { ModificationsAndFinance, Movement, Combat }

/// <summary>
/// What a card does in a phase of the round.
/// </summary>
public record CardRules(int ExtraArmor = 0, int ExtraDefenseDice = 0, int ExtraAttackDice = 0)
{
    public static CardRules None { get; } = new();
}

/// <summary>
/// Plain stand-in for keeping the machine awake during long batches: this OS offers no call for
/// it here, so it does nothing.
/// </summary>
public sealed class KeepAwake : IDisposable
{
    public void Nudge() { }

    public void Dispose() { }
}
