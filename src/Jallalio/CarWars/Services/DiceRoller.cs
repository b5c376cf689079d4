namespace Jallalio.CarWars.Services;

/// <summary>
/// Rolls dice with the shared random source.
/// </summary>
public class DiceRoller
{
    public RollResult Roll(RollRequest request) => Reroll(request, DiceSet.Empty(request.TotalDice));

    /// <summary>
    /// Re-rolls the marked dice only; the result has no dice marked.
    /// </summary>
    public RollResult Reroll(RollRequest request, DiceSet set)
    {
        DiceColor[] colors = request.Explain().ToArray();
        DieFace?[] faces = set.Faces.Select((f, i) => set.IsReRoll(i) ? colors[i].Faces()[Static<Random>.Do(r => r.Next(6))] : f).ToArray();
        var rolled = new DiceSet(faces, new bool[faces.Length]);
        return new RollResult { DiceSet = rolled, IconCount = GetIconCount(request, rolled) };
    }

    public IconCount GetIconCount(RollRequest request, DiceSet set) => request.GetKeptIcons(set);

    public IReadOnlyDictionary<IconCount, double> CalculateProbabilities(RollRequest request, DiceSet set) => request.GetDistribution(set);
}
