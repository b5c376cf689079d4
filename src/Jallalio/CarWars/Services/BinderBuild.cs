using Jallalio.CarWars.Cards;

namespace Jallalio.CarWars.Services;

public record SlotKind(Sides Side);

public record BinderSlot(int Position, SlotKind Kind);

/// <summary>
/// A 16-card build laid out as a binder page of 4 rows of 4: front cards across the top, the side
/// cards down the edges, rear cards across the bottom, cards with no side in the middle and corners.
/// </summary>
public class BinderBuild
{
    private static readonly Sides[] Layout =
    [
        Sides.None, Sides.Front, Sides.Front, Sides.None,
        Sides.Left, Sides.None, Sides.None, Sides.Right,
        Sides.Left, Sides.None, Sides.None, Sides.Right,
        Sides.None, Sides.Rear, Sides.Rear, Sides.None,
    ];

    private readonly Id<Card>?[] cards = new Id<Card>?[Layout.Length];

    public IEnumerable<BinderSlot> Slots() => Layout.Select((o, i) => new BinderSlot(i, new SlotKind(o)));

    public Id<Card>? this[int position] => cards[position];

    /// <summary>
    /// Whether one more card fits on the side, beside the cards already placed.
    /// </summary>
    public static bool HasRoom(IEnumerable<Sides> placed, Sides side) => placed.Count(o => o == side) < Layout.Count(o => o == side);

    /// <summary>
    /// The cards in their slots; null when a side has more cards than slots.
    /// </summary>
    public static BinderBuild? From(IEnumerable<KeyValuePair<Sides, Id<Card>>> entries)
    {
        var build = new BinderBuild();
        foreach (var (side, id) in entries)
        {
            int slot = Enumerable.Range(0, Layout.Length).FirstOrDefault(i => Layout[i] == side && build.cards[i] == null, -1);
            if (slot < 0) return null;
            build.cards[slot] = id;
        }
        return build;
    }

    public static BinderBuild? From(IEnumerable<KeyValuePair<Sides, Card>> entries) => From(entries.Select(o => KeyValuePair.Create(o.Key, o.Value.Id)));

    public IEnumerable<KeyValuePair<Sides, Id<Card>>> Entries() => Slots().Where(o => cards[o.Position] != null).Select(o => KeyValuePair.Create(o.Kind.Side, cards[o.Position]!.Value));

    /// <summary>
    /// A 16-card build that fills every slot.
    /// </summary>
    public static BinderBuild Example { get; } = From(new (Sides, string)[]
    {
        (Sides.Front, "Core.MachineGun"), (Sides.Front, "Core.MachineGun"),
        (Sides.Left, "Core.Flamethrower"), (Sides.Left, "Core.MachineGun"),
        (Sides.Right, "Core.Flamethrower"), (Sides.Right, "Core.TireShredder"),
        (Sides.Rear, "Drop.Mines"), (Sides.Rear, "Drop.Spikes"),
        (Sides.None, "Core.HeavyArmor"), (Sides.None, "Core.RollCage"), (Sides.None, "Core.ReinforcedBumper"), (Sides.None, "Core.RacingTires"),
        (Sides.None, "Core.Driver"), (Sides.None, "Core.Gunner"), (Sides.None, "Core.Pistol"), (Sides.None, "Core.ArmoredBeerRefrigerator"),
    }.Select(o => KeyValuePair.Create(o.Item1, new Id<Card>(o.Item2))))!;
}
