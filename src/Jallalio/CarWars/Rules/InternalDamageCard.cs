using System.ComponentModel.DataAnnotations;

namespace Jallalio.CarWars.Rules;

/// <summary>
/// Game sizes; A and B are the other names of Small and Large.
/// </summary>
public enum GameSizeType
{
    [Display(Name = "Small", Description = "small game")] Small,
    [Display(Name = "Small", Description = "small game")] A = Small,
    [Display(Name = "Large", Description = "large game")] Large,
    [Display(Name = "Large", Description = "large game")] B = Large,
}

/// <summary>
/// A card drawn when damage gets past the armor; the dial losses are what the sim applies. The
/// texts are this program's own.
/// </summary>
public record InternalDamageCard(string Name, GameSizeType GameSize, string Effect, int PowerPlant = 0, int Tires = 0, int Speed = 0)
{
    public static IReadOnlyList<InternalDamageCard> Cards { get; } =
    [
        new("Oil Leak", GameSizeType.Small, "Lose 1 Power Plant.", PowerPlant: 1),
        new("Flat Tire", GameSizeType.Small, "Lose 1 Tires.", Tires: 1),
        new("Loose Steering", GameSizeType.Small, "Lose 1 Speed.", Speed: 1),
        new("Cracked Block", GameSizeType.Small, "Lose 1 Power Plant and 1 Tires.", PowerPlant: 1, Tires: 1),
        new("Engine Fire", GameSizeType.Large, "Lose 2 Power Plant.", PowerPlant: 2),
        new("Blowout", GameSizeType.Large, "Lose 2 Tires and 1 Speed.", Tires: 2, Speed: 1),
        new("Bent Axle", GameSizeType.Large, "Lose 1 Power Plant and 2 Tires.", PowerPlant: 1, Tires: 2),
        new("Spin Out", GameSizeType.Large, "Speed drops to 0.", Speed: 5),
    ];

    public string ToTextCard() =>
        Utility.Join(Name.ToUpperInvariant(), "", Effect.Wrap(22) ?? "", "", $"Internal damage, {GameSize.ToDisplayValue()}")
               .WrapBorder(Border.Box);
}
