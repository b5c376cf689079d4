namespace Jallalio.CarWars.Simulation;

/// <summary>
/// A player's car in a game.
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
}
