namespace Jallalio.CarWars.Commands;

public partial class ListProgram
{
    /// <summary>
    /// The six sides of each of the game's dice.
    /// </summary>
    private void DisplayDice()
    {
        Out(Enum.GetValues<DiceColor>()
            .Where(o => o != DiceColor.Orange)
            .Select(o => new[] { $"[{o.ToDisplayValue()}]", $"{o}" }.Concat(o.Faces().Select(f => $"[{f.ToDisplayValue()}]")))
            .ToTable()
            .ToCellLines(border: Border.NoVertical));
    }
}
