using Jallalio.CarWars.Cards;
using Jallalio.CarWars.Models;
using Jallalio.CarWars.Services;

namespace Jallalio.CarWars.Simulation;

public class CardState
{
    public required Card Card { get; init; }
    public int Durability { get; set; }
}

/// <summary>
/// The cards of a car in play, with what is left of their durability.
/// </summary>
public class CarState
{
    private readonly KeyValuePair<Sides, CardState>[] cards;

    public CarState(CarConstruction build)
    {
        cards = build.Entries.Select(o => KeyValuePair.Create(o.Key, new CardState { Card = o.Value, Durability = o.Value.Durability ?? 0 })).ToArray();
    }

    public IEnumerable<KeyValuePair<Sides, CardState>> AllCards() => cards;
}

/// <summary>
/// A player's car in a game: its build, dashboard and place on the table.
/// </summary>
public class Car
{
    public static readonly Color Red = Color.ParseHex("D62728");
    public static readonly Color Yellow = Color.ParseHex("F2C500");
    public static readonly Color Blue = Color.ParseHex("1F77B4");
    public static readonly Color Green = Color.ParseHex("2CA02C");
    public static readonly Color Orange = Color.ParseHex("FF7F0E");
    public static readonly Color Purple = Color.ParseHex("9467BD");
    public static readonly Color Brown = Color.ParseHex("8C564B");
    public static readonly Color Gray = Color.ParseHex("7F7F7F");

    public Car(BotPlayer player, Color color, CarConstruction build)
    {
        Player = player;
        Color = color;
        Build = build;
        State = new CarState(build);
    }

    public BotPlayer Player { get; }
    public Color Color { get; }
    public CarConstruction Build { get; }
    public Dashboard Dashboard { get; } = new();
    public CarState State { get; }

    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>Degrees clockwise from the table's +x axis (y grows downward).</summary>
    public double Heading { get; set; }
    public int BonusTokens { get; set; }

    /// <summary>A car is out when its power plant is gone.</summary>
    public bool IsOut => (int)Dashboard.PowerPlant <= 0;

    public int TotalArmor => (int)Dashboard.FrontArmor + (int)Dashboard.BackArmor + (int)Dashboard.LeftArmor + (int)Dashboard.RightArmor;

    public override string ToString() => $"{Player.Name} ({Player.Team.Name})";
}
